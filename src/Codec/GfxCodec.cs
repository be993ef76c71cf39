using System;
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Render;
using System.Drawing;
using System.Drawing.Drawing2D;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	///<summary>
	/// The GfxCodec is used to create Presentation State annotation CompositeObjects.
	///</summary>
	/// <remarks>
	/// Particularities(because the PS is binary we cannot store 2 texts at teh same coordinates with the same alignment...in contrary with the
	/// graphics and the vector and the text, the user could set the texts so that they overlap )
	/// So the user interface is maximal and the processing is maximal too. The users are allowed to put any search areas (no condition anymmore ) the processing algorithm
	/// will perform accordingly. The only condition is to keep 2 same texts which makes no sense when they overlap(and are shown in the same place).
	/// I.E if we have 2 texts at the same coordinates with the same (center) alignment only one will be shown, but they will be processed as different at all time.
	/// BUT if one of the texts are displaced over the other's bounding box + tolerance they are processed as different.
	/// If user wants to remove 2 texts at the same coordinates and with the same alignment the 2 will be packed to a single CO and if he 
	/// want to remove one of the texts the 2 texts CO will be unpacked into single texts CO
	/// 
	/// </remarks>
    public class GfxCodec : PIIMCodec
    {
        #region members
        private bool normalized;
        private String activeLayerName;
        private readonly LayerInfo defaultLayerInfo = new LayerInfo("defaultLayer", 200, Color.Green);
        private struct LayerInfo
        {
            public LayerInfo(String aName, int aLevel, Color aColor)
            {
                name = aName;
                level = aLevel;
                color = aColor;
            }
            private String name;
            public String Name { get { return name; } set { name = value; } }
            private int level;
            public int Level { get { return level; } set { level = value; } }
            private Color color;
            public Color Color { get { return color; } set { color = value; } }

            /// <summary>
            /// Equality is by value over name, level and colour. SetActiveLayer relies on this to
            /// decide whether a stored layer must be rewritten.
            /// </summary>
            public override bool Equals(Object obj)
            {
                if (obj is LayerInfo)
                {
                    LayerInfo layer = (LayerInfo)obj;
                    return Zentevik.EvvaVex.Private.Viewing.Display.Basic.Compare.Equals(name, layer.name) &&
                        Zentevik.EvvaVex.Private.Viewing.Display.Basic.Compare.Equals(level, layer.level) &&
                        Zentevik.EvvaVex.Private.Viewing.Display.Basic.Compare.Equals(color, layer.color);
                }
                return false;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        private bool transient;
        private List<IDataObject> transientGfxObjects;
        private List<IDataObject> transientTextObjects;


        #endregion

        #region constructors
        public GfxCodec(IDataObject presState) : base(presState){}

        public bool Normalized
        {
            get { return normalized; }
            set { normalized = value; }
        }
        
        public bool Transient
        {
            set
            {
                // Only a change from true to false commits the buffered items. Setting false
                // again, or setting true, writes nothing.
                if (transient != value)
                {
                    transient = value;
                    if (!transient)
                    {
                        Flush();
                    }
                }
            }
        }
        /// <summary>
        /// Pending items are appended after the objects already stored, so drawing order is kept.
        /// They all go to the layer that is active at flush time, not the layer that was active
        /// when they were drawn. That is why changing the active layer flushes first.
        /// </summary>
        private void Flush()
        {
            if (transientGfxObjects != null && transientGfxObjects.Count > 0)
            {
                IDataObject activeAnnotation = ActiveAnnotation;
                PIIMCodec codec = new PIIMCodec(activeAnnotation);
                IDataObject[] old = codec.GetObjectArray(PIIMCodec.GRAPHIC_OBJECT_SEQUENCE);
                IDataObject[] toAdd = transientGfxObjects.ToArray();
                if (old == null)
                {
                    old = toAdd;
                }
                else
                {
                    old = (IDataObject[])ArrayFactory.Concatenate(old, toAdd);
                }
                codec.SetObjectArray(PIIMCodec.GRAPHIC_OBJECT_SEQUENCE, old);
                // The buffer is cleared only after the merged array has been written. The next
                // transient add starts a fresh list.
                transientGfxObjects = null;
            }
            if (transientTextObjects != null && transientTextObjects.Count > 0)
            {
                IDataObject activeAnnotation = ActiveAnnotation;
                PIIMCodec codec = new PIIMCodec(activeAnnotation);
                IDataObject[] old = codec.GetObjectArray(PIIMCodec.TEXT_OBJECT_SEQUENCE);
                IDataObject[] toAdd = transientTextObjects.ToArray();
                if (old == null)
                {
                    old = toAdd;
                }
                else
                {
                    old = (IDataObject[])ArrayFactory.Concatenate(old, toAdd);
                }
                codec.SetObjectArray(PIIMCodec.TEXT_OBJECT_SEQUENCE, old);
                transientTextObjects = null;
            }
        }
        ///<summary>
        /// Adds a gfx object to the active annotation of the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="gfxObject">
        /// The gfx object to add
        ///</param>
        public void AddGfxObject(IDataObject gfxObject)
        {
            // In transient mode the object is only buffered. The annotation stays unchanged until
            // Transient is set to false, the active layer changes, or a removal flushes it.
            if (transient)
            {
                if (transientGfxObjects == null)
                {
                    transientGfxObjects = new List<IDataObject>();
                }
                transientGfxObjects.Add(gfxObject);
                return;
            }
            IDataObject activeAnnotation = ActiveAnnotation;
            PIIMCodec codec = new PIIMCodec(activeAnnotation);
            IDataObject[] gfxObjects = codec.GetObjectArray(GRAPHIC_OBJECT_SEQUENCE);
            if (gfxObjects == null)
            {
                gfxObjects = new[] { gfxObject };
            }
            else
            {
                gfxObjects = (IDataObject[])ArrayFactory.AddElement(gfxObjects, gfxObject);
            }
            codec.SetObjectArray(GRAPHIC_OBJECT_SEQUENCE, gfxObjects);
        }
        ///<summary>
        /// Removes a gfx or text object from the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="gfxObject">
        /// The gfx or text object to remove
        ///</param>
        public void RemoveGfxObject(IDataObject gfxObject)
        {
            // Pending batched objects are written first so that they can be found below. Without
            // this, an object drawn in transient mode is not yet in any sequence and would be
            // logged as not found.
            Flush();
            string layerName = GetReferencedLayer(gfxObject);
            if (layerName == null)
            {
                JLog.Error = "gfxObject not found";
                return;
            }
            // Making the owning layer active is what makes ActiveAnnotation return that layer's
            // group. The active layer stays switched after the removal.
            ActiveLayerName = layerName;
            IDataObject annotation = ActiveAnnotation;
            PIIMCodec annotationCodec = new PIIMCodec(annotation);
            GfxCodec gfxCodec = new GfxCodec(gfxObject);
            if (gfxCodec.IsText)
            {
                IDataObject[] textObjects = annotationCodec.GetObjectArray(TEXT_OBJECT_SEQUENCE);
                if (textObjects != null)
                {
                    textObjects = (IDataObject[])ArrayFactory.RemoveElement(textObjects, gfxObject);
                    if (textObjects != null && textObjects.Length > 0)
                    {
                        annotationCodec.SetObjectArray(TEXT_OBJECT_SEQUENCE, textObjects);
                    }
                    else
                    {
                        annotationCodec.RemoveTag(TEXT_OBJECT_SEQUENCE);
                    }
                }
            }
            else
            {
                IDataObject[] gfxObjects = annotationCodec.GetObjectArray(GRAPHIC_OBJECT_SEQUENCE);
                if (gfxObjects != null)
                {
                    gfxObjects = (IDataObject[])ArrayFactory.RemoveElement(gfxObjects, gfxObject);
                    if (gfxObjects != null && gfxObjects.Length > 0)
                    {
                        annotationCodec.SetObjectArray(GRAPHIC_OBJECT_SEQUENCE, gfxObjects);
                    }
                    else
                    {
                        annotationCodec.RemoveTag(GRAPHIC_OBJECT_SEQUENCE);
                    }
                }
            }
            //Empty annotation, remove it
            if (!annotationCodec.HasAttribute(GRAPHIC_OBJECT_SEQUENCE) && !annotationCodec.HasAttribute(TEXT_OBJECT_SEQUENCE))
            {
                IDataObject[] annotations = GetObjectArray(GRAPHIC_ANNOTATION_SEQUENCE);
                annotations = (IDataObject[])ArrayFactory.RemoveElement(annotations, annotation);
                if (annotations != null && annotations.Length > 0)
                {
                    SetObjectArray(GRAPHIC_ANNOTATION_SEQUENCE, annotations);
                }
                else
                {
                    RemoveTag(GRAPHIC_ANNOTATION_SEQUENCE);
                }
            }
        }
        ///<summary>
        /// Adds a text object to the active annotation of the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="textObject">
        /// The text object to add
        ///</param>
        public void AddTextObject(IDataObject textObject)
        {
            // In transient mode text is buffered the same way as graphics and is committed
            // together with them.
            if (transient)
            {
                if (transientTextObjects == null)
                {
                    transientTextObjects = new List<IDataObject>();
                }
                transientTextObjects.Add(textObject);
                return;
            }
            IDataObject activeAnnotation = ActiveAnnotation;
            PIIMCodec codec = new PIIMCodec(activeAnnotation);
            IDataObject[] textObjects = codec.GetObjectArray(TEXT_OBJECT_SEQUENCE);
            if (textObjects == null)
            {
                textObjects = new[] { textObject };
            }
            else
            {
                textObjects = (IDataObject[])ArrayFactory.AddElement(textObjects, textObject);
            }
            codec.SetObjectArray(TEXT_OBJECT_SEQUENCE, textObjects);
        }
        #endregion

        #region getters and setters

        ///<summary>
        /// Gets the number of layers for the Presentation State IDataObject encapsulated in this codec.
        ///</summary>
        public int NrOfLayers
        {
            get
            {
                IDataObject[] layers = GetObjectArray(GFX_LAYER_SEQUENCE);
                if (layers == null)
                {
                    return 0;
                }
                return layers.Length;
            }
        }
        ///<summary>
        /// Gets the number of annotations for the Presentation State IDataObject encapsulated in this codec.
        ///</summary>
        public int NrOfAnnotations
        {
            get
            {
                IDataObject[] annotations = GetObjectArray(GRAPHIC_ANNOTATION_SEQUENCE);
                if (annotations == null)
                {
                    return 0;
                }
                return annotations.Length;
            }
        }
        ///<summary>
        /// Gets the number of gfx objects for the Presentation State IDataObject encapsulated in this codec.
        ///</summary>
        public int NrOfGfxObjects
        {
            // Only stored objects are counted. Items still buffered in transient mode are not
            // included.
            get
            {
                int nr = 0;
                IDataObject[] annotations = GetObjectArray(GRAPHIC_ANNOTATION_SEQUENCE);
                if (annotations != null)
                {
                    foreach (IDataObject anno in annotations)
                    {
                        PIIMCodec codec = new PIIMCodec(anno);
                        IDataObject[] gfxObjects = codec.GetObjectArray(GRAPHIC_OBJECT_SEQUENCE);
                        if (gfxObjects != null)
                        {
                            nr += gfxObjects.Length;
                        }
                    }
                }
                return nr;
            }
        }
        ///<summary>
        /// Gets the number of text for the Presentation State IDataObject encapsulated in this codec.
        ///</summary>
        public int NrOfTextObjects
        {
            get
            {
                int nr = 0;
                IDataObject[] annotations = GetObjectArray(GRAPHIC_ANNOTATION_SEQUENCE);
                if (annotations != null)
                {
                    foreach (IDataObject anno in annotations)
                    {
                        PIIMCodec codec = new PIIMCodec(anno);
                        IDataObject[] textObjects = codec.GetObjectArray(TEXT_OBJECT_SEQUENCE);
                        if (textObjects != null)
                        {
                            nr += textObjects.Length;
                        }
                    }
                }
                return nr;
            }
        }
        ///<summary>
        /// Gets/Sets the active layer name for the Presentation State IDataObject encapsulated in this codec.
        ///</summary>
        public String ActiveLayerName
        {
            get
            {
                // Reading the name lazily goes through the setter. If the default layer is missing
                // from the layer sequence, the setter adds it, so this getter can modify the data
                // object.
                if (activeLayerName == null)
                {
                    ActiveLayerName = defaultLayerInfo.Name;
                }
                return activeLayerName;
            }
            set
            {
                if (activeLayerName != value)
                {
                    if (activeLayerName != null)
                    {
                        // Pending objects belong to the layer that was active while they were
                        // drawn, so they are committed before the switch. On the very first
                        // assignment (from null) nothing is flushed. Items already pending then
                        // land in whichever layer is active at the next flush.
                        Flush();
                    }
                    activeLayerName = value;
                    if (!HasLayer(activeLayerName))
                    {
                        IDataObject[] layers = GetObjectArray(GFX_LAYER_SEQUENCE);
                        if (layers == null)
                        {
                            layers = new IDataObject[0];
                        }
                        // A layer created only by being activated gets the default level and
                        // colour. Use ActiveLayerLevel or ActiveLayerColor to change them
                        // afterwards.
                        IDataObject layer = CreateLayer(new LayerInfo(activeLayerName, defaultLayerInfo.Level, defaultLayerInfo.Color));
                        layers = (IDataObject[])ArrayFactory.AddElement(layers, layer);
                        SetObjectArray(GFX_LAYER_SEQUENCE, layers);
                    }
                }
            }
        }

        ///<summary>
        /// Sets the active layer level for the Presentation State IDataObject encapsulated in this codec.
        ///</summary>
        public int ActiveLayerLevel
        {
            set
            {
                // The getter on ActiveLayerName guarantees the layer exists, so GetLayerInfo does
                // not throw here. The changed copy is then written back through SetActiveLayer,
                // because LayerInfo is a struct and editing it alone changes nothing stored.
                LayerInfo info = GetLayerInfo(ActiveLayerName);
                info.Level = value;
                SetActiveLayer(info);
            }
            get
            {
                return GetLayerInfo(ActiveLayerName).Level;
            }
        }
        ///<summary>
        /// Gets/Sets the active layer color for the Presentation State IDataObject encapsulated in this codec.
        ///</summary>
        public Color ActiveLayerColor
        {
            get {
                return GetLayerInfo(ActiveLayerName).Color;
            }
            set
            {
                LayerInfo info = GetLayerInfo(ActiveLayerName);
                info.Color = value;
                SetActiveLayer(info);
            }
        }
        /// <summary>
        /// Returns the first annotation group whose layer name equals the active layer. If there is
        /// none, a new empty group is created and appended, so every read can leave an empty group
        /// behind.
        /// </summary>
        private IDataObject ActiveAnnotation
        {
            get
            {
                IDataObject[] pixelAnnotations = GetObjectArray(GRAPHIC_ANNOTATION_SEQUENCE);
                if (pixelAnnotations == null)
                {
                    pixelAnnotations = new IDataObject[0];
                }
                foreach (IDataObject annotation in pixelAnnotations)
                {
                    PIIMCodec codec = new PIIMCodec(annotation);
                    if (Zentevik.EvvaVex.Private.Viewing.Display.Basic.Compare.Equals(codec.GetString(GRAPHIC_LAYER), ActiveLayerName))
                    {
                        return annotation;
                    }
                }
                IDataObject pixelAnnotationGroup = DICOMCodec.CreateDataObject("GraphicAnnotation", PIIMCodec.DEFAULT_BROKER_CONTEXT);
                PIIMCodec pixelAnnotationGroupCodec = new PIIMCodec(pixelAnnotationGroup);
                pixelAnnotationGroupCodec.SetString(GRAPHIC_LAYER, ActiveLayerName);
                pixelAnnotations = (IDataObject[])ArrayFactory.AddElement(pixelAnnotations, pixelAnnotationGroup);
                SetObjectArray(GRAPHIC_ANNOTATION_SEQUENCE, pixelAnnotations);
                return pixelAnnotationGroup;
            }
        }
        #endregion

        #region drawing primitives
        //unusual line cap is 'Anchor' in action
        ///<summary>
        /// Draws a circle in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="pen">
        /// Dictates the border color, line width, line style and lines end caps (start=0 end=1)
        ///</param>
        ///<param name="x">
        /// Draw circle center x
        ///</param>
        ///<param name="y">
        /// Draw circle center y
        ///</param>
        ///<param name="diameter">
        /// Draw circle size
        ///</param>
        ///<param name="fillColor">
        /// Fill color
        ///</param>
        public IDataObject DrawCircle(Pen pen, float x, float y, float diameter, Color fillColor)
        {
            if (pen == null) pen = DrawUtil.CreatePen(Color.Empty);
            
            //We create a circle...
            IDataObject gfxObject = DICOMCodec.CreateDataObject("CIRCLE", this.BrokerContext);
            GfxCodec gfxCodec = new GfxCodec(gfxObject);

            //Proprietary information
            gfxCodec.SetString(WORKING_GFX_TYPE, "CIRCLE");
            
            //Standard DICOM conforming attributes.
            if (DICOM.IsDICOMGraphicType("CIRCLE"))
            {
                gfxCodec.SetString(GRAPHIC_TYPE, "CIRCLE");
            }
            if (Normalized)
            {
                gfxCodec.SetString(COORDINATE_UNITS, "DISPLAY");
            }
            else
            {
                gfxCodec.SetString(COORDINATE_UNITS, "PIXEL");
            }
            gfxCodec.SetUInt16(NR_OF_COORDINATE_DIMENSIONS, 2);
            // A circle is stored as its centre plus one point on its rim. For example, centre
            // (50,50) with diameter 10 is stored as (50,50),(55,50).
            gfxCodec.Coordinates = new[] { new PointF(x, y), new PointF(x + diameter / 2f, y) };
            // Only solid-colour pens carry a single colour. For other pen types, and for an empty
            // colour, no line colour is written.
            if(pen.PenType == PenType.SolidColor) //can be anything else, in which case we do not know about color and do nothing
            {
                if (!pen.Color.IsEmpty)
                {
                    gfxCodec.LineColor = pen.Color;
                }
            }
            gfxCodec.SetSingle(GRAPHIC_LINE_WEIGHT, pen.Width);
            String style;
            switch (pen.DashStyle)
            {
                case DashStyle.Solid:
                    style = "SOLID";
                    break;
                case DashStyle.Dot:
                    style = "DOTTED";
                    break;
                case DashStyle.Dash:
                    style = "DASHED";
                    break;
                case DashStyle.DashDot:
                    style = "DASHEDDOTTED";
                    break;
                // Dash styles with no stored equivalent, such as DashDotDot or Custom, are saved
                // as solid.
                default:
                    style = "SOLID";
                    break;
            }
            gfxCodec.SetString(GRAPHIC_LINE_STYLE, style);
            
            //Legacy for GE IR3 compatibility
            if (!fillColor.IsEmpty)
            {
                gfxCodec.SetString(FILL_ENABLED, "YES");
                gfxCodec.FillColor = fillColor;
            }
            else
            {
                gfxCodec.SetString(FILL_ENABLED, "NO");
            }
            AddGfxObject(gfxCodec.DataObject);
            return gfxCodec.DataObject;
        }
        ///<summary>
        /// Draws ellipse in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="pen">
        /// Dictates the border color, line width, line style and lines end caps (start=0 end=1)
        ///</param>
        ///<param name="majorStart">
        /// Major diameter start
        ///</param>
        ///<param name="majorEnd">
        /// Major diameter end
        ///</param>
        ///<param name="minorStart">
        /// Minor diameter start
        ///</param>
        ///<param name="minorEnd">
        /// Minor diameter end
        ///</param>
        ///<param name="fillColor">
        /// Fill color
        ///</param>
        public IDataObject DrawEllipse(Pen pen, PointF majorStart, PointF majorEnd, PointF minorStart, PointF minorEnd, Color fillColor)
        {
            if (pen == null) pen = DrawUtil.CreatePen(Color.Empty);
            IDataObject gfxObject = DICOMCodec.CreateDataObject("ELLIPSE", this.BrokerContext);
            GfxCodec gfxCodec = new GfxCodec(gfxObject);

            gfxCodec.SetString(WORKING_GFX_TYPE, "ELLIPSE");

            //Standard DICOM conforming
            if (DICOM.IsDICOMGraphicType("ELLIPSE"))
            {
                gfxCodec.SetString(GRAPHIC_TYPE, "ELLIPSE");
            }
            if (Normalized)
            {
                gfxCodec.SetString(COORDINATE_UNITS, "DISPLAY");
            }
            else
            {
                gfxCodec.SetString(COORDINATE_UNITS, "PIXEL");
            }
            gfxCodec.SetUInt16(NR_OF_COORDINATE_DIMENSIONS, 2);
            gfxCodec.Coordinates = new[] { majorStart, majorEnd, minorStart, minorEnd };
            if(pen.PenType == PenType.SolidColor)
            {
                if (!pen.Color.IsEmpty)
                {
                    gfxCodec.LineColor = pen.Color;
                }
            }
            gfxCodec.SetSingle(GRAPHIC_LINE_WEIGHT, pen.Width);
            String style;
            switch (pen.DashStyle)
            {
                case DashStyle.Solid:
                    style = "SOLID";
                    break;
                case DashStyle.Dot:
                    style = "DOTTED";
                    break;
                case DashStyle.Dash:
                    style = "DASHED";
                    break;
                case DashStyle.DashDot:
                    style = "DASHEDDOTTED";
                    break;
                default:
                    style = "SOLID";
                    break;
            }
            gfxCodec.SetString(GRAPHIC_LINE_STYLE, style);

            if (!fillColor.IsEmpty)
            {
                gfxCodec.SetString(FILL_ENABLED, "YES");
                gfxCodec.FillColor = fillColor;
            }
            else
            {
                gfxCodec.SetString(FILL_ENABLED, "NO");
            }
            AddGfxObject(gfxCodec.DataObject);
            return gfxCodec.DataObject;
        }
        ///<summary>
        /// Draws a line in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="pen">
        /// Dictates the border color, line width, line style and lines end caps (start=0 end=1)
        ///</param>
        ///<param name="x1">
        /// Start x
        ///</param>
        ///<param name="y1">
        /// Start y
        ///</param>
        ///<param name="x2">
        /// End x
        ///</param>
        ///<param name="y2">
        /// End y
        ///</param>
        public IDataObject DrawLine(Pen pen, float x1, float y1, float x2, float y2)
        {
            return DrawLine(pen, x1, y1, x2, y2, LineCap.NoAnchor);
        }
        ///<summary>
        /// Draws a line in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="pen">
        /// Dictates the border color, line width, line style and lines end caps (start=0 end=1)
        ///</param>
        ///<param name="x1">
        /// Start x
        ///</param>
        ///<param name="y1">
        /// Start y
        ///</param>
        ///<param name="x2">
        /// End x
        ///</param>
        ///<param name="y2">
        /// End y
        ///</param>
        ///<param name="lineCap">
        /// Options for the lines cap if no options are set in the LineCap given as argument will be used, if no options are given in the LineCap given as argument the
        /// Line end cap butt will be used
        ///</param>
        public IDataObject DrawLine(Pen pen, float x1, float y1, float x2, float y2, LineCap lineCap)
        {
            // with lineCaps
            // cap1 d1--------------------d2 cap2
            PointF[] path = new[] { new PointF(x1, y1), new PointF(x2, y2) };

            return DrawPath(pen, path, lineCap);
        }
        ///<summary>
        /// Draws a line in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="pen">
        /// Dictates the border color, line width, line style and lines end caps (start=0 end=1)
        ///</param>
        ///<param name="p1">
        /// Start point 
        ///</param>
        ///<param name="p2">
        /// End point
        ///</param>
        public IDataObject DrawLine(Pen pen, Point3F p1, Point3F p2)
        {
            Point3F[] path = new[] { p1, p2 };

            return DrawPath(pen, path);
        }
        ///<summary>
        /// Draws a rectangle in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="pen">
        /// Dictates the border color, line width, line style and lines end caps (start=0 end=1)
        ///</param>
        ///<param name="left">
        /// Left of rectangle
        ///</param>
        ///<param name="top">
        /// Top of rectangle
        ///</param>
        ///<param name="width">
        /// Width of rectangle
        ///</param>
        ///<param name="height">
        /// Height of rectangle
        ///</param>
        ///<param name="fillColor">
        /// Fill color
        ///</param>
        public IDataObject DrawRectangle(Pen pen, float left, float top, float width, float height, Color fillColor)
        {
            //             cap1
            // c0--------------------c1
            // |                      | 
            // |                      |
            // |                      |
            // |                      |
            // c3--------------------c2
            //               cap3
            // with lineCaps
            // cap1 d1--------------------d2 cap2
            //      |                      | 
            //  cap 0                   cap 4
            // d3--------------------d2 cap3
            PointF[] path = new[] 
            { 
                new PointF(left, top), 
                new PointF(left + width, top), 
                new PointF(left + width, top + height), 
                new PointF(left, top + height) 
            };

            return DrawPath(pen, path, LineCap.NoAnchor, "POLYGON", false, fillColor);
        }
        ///<summary>
        /// Draws a rectangle in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="pen">
        /// Dictates the border color, line width, line style and lines end caps (start=0 end=1)
        ///</param>
        ///<param name="left">
        /// Left of rectangle
        ///</param>
        ///<param name="top">
        /// Top of rectangle
        ///</param>
        ///<param name="width">
        /// Width of rectangle
        ///</param>
        ///<param name="height">
        /// Height of rectangle
        ///</param>
        ///<param name="cornerCap">
        /// Options for the rectangles cap if no options are set in the LineCap given as argument will be used, if no options are given in the LineCap given as argument the 
        /// Line end cap butt will be used
        ///</param>
        public IDataObject DrawRectangle(Pen pen, float left, float top, float width, float height, LineCap cornerCap)
        {
            //             cap1
            // c0--------------------c1
            // |                      | 
            // |                      |
            // |                      |
            // |                      |
            // c3--------------------c2
            //               cap3
            // with lineCaps
            // cap1 d1--------------------d2 cap2
            //      |                      | 
            //  cap 0                   cap 4
            // d3--------------------d2 cap3
            PointF[] path = new[] 
            { 
                new PointF(left, top), 
                new PointF(left + width, top), 
                new PointF(left + width, top + height), 
                new PointF(left, top + height) 
            };

            return DrawPath(pen, path, cornerCap, "POLYGON", false, Color.Empty);
        }
        ///<summary>
        /// Draws a rectangle in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="pen">
        /// Dictates the border color, line width, line style and lines end caps (start=0 end=1)
        ///</param>
        ///<param name="left">
        /// Left of rectangle
        ///</param>
        ///<param name="top">
        /// Top of rectangle
        ///</param>
        ///<param name="width">
        /// Width of rectangle
        ///</param>
        ///<param name="height">
        /// Height of rectangle
        ///</param>
        ///<param name="cornerCap">
        /// Options for the rectangles cap if no options are set in the LineCap given as argument will be used, if no options are given in the LineCap given as argument the 
        /// Line end cap butt will be used
        ///</param>
        ///<param name="fillColor">
        /// Fill color
        ///</param>
        public IDataObject DrawRectangle(Pen pen, float left, float top, float width, float height, LineCap cornerCap, Color fillColor)
        {
            //             cap1
            // c0--------------------c1
            // |                      | 
            // |                      |
            // |                      |
            // |                      |
            // c3--------------------c2
            //               cap3
            // with lineCaps
            // cap1 d1--------------------d2 cap2
            //      |                      | 
            //  cap 0                   cap 4
            // d3--------------------d2 cap3
            PointF[] path = new[] 
            { 
                new PointF(left, top), 
                new PointF(left + width, top), 
                new PointF(left + width, top + height), 
                new PointF(left, top + height) 
            };

            return DrawPath(pen, path, cornerCap, "POLYGON", false, fillColor);
        }
        ///<summary>
        /// Draws an image part of the rectangle in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="left">
        /// Left of rectangle
        ///</param>
        ///<param name="top">
        /// Top of rectangle
        ///</param>
        ///<param name="width">
        /// Width of rectangle
        ///</param>
        ///<param name="height">
        /// Height of rectangle
        ///</param>
        ///<param name="preserveAspectRatio">
        /// Preserve the aspect rato between the width and height
        ///</param>
        ///<param name="interpolated">
        /// Interpolated Yes/No
        ///</param>
        ///<param name="bitmap">
        /// The bitmap of the image part ,if empty we use a default image
        ///</param>
        ///<remarks>
        /// Implicit no lineCap
        ///</remarks>
        public IDataObject DrawImageRectangle(float left, float top, float width, float height, bool preserveAspectRatio, bool interpolated, Bitmap bitmap)
        {
            return DrawImageRectangle(null, left, top, width, height, LineCap.NoAnchor, preserveAspectRatio, interpolated, bitmap);
        }
        ///<summary>
        /// Draws an image part of the rectangle in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="pen">
        /// Line and cap style always ignored
        ///</param>
        ///<param name="left">
        /// Left of rectangle
        ///</param>
        ///<param name="top">
        /// Top of rectangle
        ///</param>
        ///<param name="width">
        /// Width of rectangle
        ///</param>
        ///<param name="height">
        /// Height of rectangle
        ///</param>
        ///<param name="cornerCap">
        /// Ignored
        ///</param>
        ///<param name="preserveAspectRatio">
        /// Preserve the aspect rato between the width and height
        ///</param>
        ///<param name="interpolated">
        /// Interpolated Yes/No
        ///</param>
        ///<param name="bitmap">
        /// The bitmap of the image part ,if empty we use a default image
        ///</param>
        public IDataObject DrawImageRectangle(Pen pen, float left, float top, float width, float height, LineCap cornerCap, bool preserveAspectRatio, bool interpolated, Bitmap bitmap)
        {
            byte[] rawPixels = null;
            Size imageSize = Size.Empty;
            if (bitmap != null)
            {
                // The bitmap is flattened to BGRA bytes. A null bitmap leaves the data null and
                // the size empty, so only the outline is drawn.
                rawPixels = BitmapUtils.GetBGRAPixels(bitmap);
                imageSize = bitmap.Size;
            }
            return DrawImageRectangle(pen, left, top, width, height, cornerCap, preserveAspectRatio, interpolated, rawPixels, imageSize);
        }
        ///<summary>
        /// Draws an image part of the rectangle in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="left">
        /// Left of rectangle
        ///</param>
        ///<param name="top">
        /// Top of rectangle
        ///</param>
        ///<param name="width">
        /// Width of rectangle
        ///</param>
        ///<param name="height">
        /// Height of rectangle
        ///</param>
        ///<param name="preserveAspectRatio">
        /// Preserve the aspect rato between the width and height
        ///</param>
        ///<param name="interpolated">
        /// Interpolated Yes/No
        ///</param>
        ///<param name="imageData">
        /// Pixel data of the image part
        ///</param>
        ///<param name="imageSize">
        /// Size of the image
        ///</param>
        ///<remarks>
        /// Implicit no lineCap
        ///</remarks>
        public IDataObject DrawImageRectangle(float left, float top, float width, float height, bool preserveAspectRatio, bool interpolated, byte[] imageData, Size imageSize)
        {
            return DrawImageRectangle(null, left, top, width, height, LineCap.NoAnchor, preserveAspectRatio, interpolated, imageData, imageSize);
        }
        ///<summary>
        /// Draws an image part of the rectangle in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="pen">
        /// Line and cap style always ignored
        ///</param>
        ///<param name="left">
        /// Left of rectangle
        ///</param>
        ///<param name="top">
        /// Top of rectangle
        ///</param>
        ///<param name="width">
        /// Width of rectangle
        ///</param>
        ///<param name="height">
        /// Height of rectangle
        ///</param>
        ///<param name="cornerCap">
        /// Ignored
        ///</param>
        ///<param name="preserveAspectRatio">
        /// Preserve the aspect rato between the width and height
        ///</param>
        ///<param name="interpolated">
        /// Interpolated Yes/No
        ///</param>
        ///<param name="imageData">
        /// Pixel data of the image part
        ///</param>
        ///<param name="imageSize">
        /// Size of the image
        ///</param>
        /// <remarks>
        /// Implicit no lineCap
        /// </remarks>
        public IDataObject DrawImageRectangle(Pen pen, float left, float top, float width, float height, LineCap cornerCap, bool preserveAspectRatio, bool interpolated, byte[] imageData, Size imageSize)
        {
            //             cap1
            // c0--------------------c1
            // |                      | 
            // |                      |
            // |                      |
            // |                      |
            // c3--------------------c2
            //               cap3
            // with lineCaps
            // cap1 d1--------------------d2 cap2
            //      |                      | 
            //  cap 0                   cap 4
            // d3--------------------d2 cap3
            PointF[] path = new[] 
            { 
                new PointF(left, top), 
                new PointF(left + width, top), 
                new PointF(left + width, top + height), 
                new PointF(left, top + height) 
            };
            // The object is already added, or buffered, by DrawPath. The image attributes below
            // are set on that same object afterwards, so they become part of the stored
            // annotation.
            IDataObject gfxObject = DrawPath(pen, path, cornerCap, "IMAGE_RECTANGLE", false, Color.Empty);
            GfxCodec gfxCodec = new GfxCodec(gfxObject);
            gfxCodec.SetString(WORKING_GFX_TYPE, "IMAGE_RECTANGLE");
            // Pixel data and its size are written only when both are present. Otherwise only the
            // rectangle outline is stored.
            if (imageData != null && !imageSize.IsEmpty)
            {
                //Image part geom
                gfxCodec.Size = imageSize;
                if (preserveAspectRatio)
                {
                    gfxCodec.SetString(IMAGE_PART_PRESERVE_ASPECT_RATIO, "YES");
                }
                if (interpolated)
                {
                    gfxCodec.SetString(IMAGE_PART_INTERPOLATED, "YES");
                }
                //Image part pixeldata
                gfxCodec.SetRawPixels(imageData, MIX_IP_DATA);
            }
            return gfxObject;
        }

        // Draw a polyline
        ///<summary>
        /// Draws a path in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="pen">
        /// Dictates the border color, line width, line style and lines end caps (start=0 end=1)
        ///</param>
        ///<param name="path">
        /// Points of the path
        ///</param>
        /// <remarks>
        /// Implicit no lineCap
        /// </remarks>
        public IDataObject DrawPath(Pen pen, Array path)
        {
            return DrawPath(pen, path, LineCap.NoAnchor, "POLYLINE", false, Color.Empty);
        }
        ///<summary>
        /// Draws a path in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="pen">
        /// Dictates the border color, line width, line style and lines end caps (start=0 end=1)
        ///</param>
        ///<param name="path">
        /// Points of the path
        ///</param>
        ///<param name="pathCap">
        /// Options for the path ends cap if no options are set in the LineCap given as argument will be used, if no options are given in the LineCap given as argument the 
        /// Line end cap butt will be used
        ///</param>
        /// <remarks>
        /// Implicit no lineCap
        /// </remarks>
        public IDataObject DrawPath(Pen pen, Array path, LineCap pathCap)
        {
            return DrawPath(pen, path, pathCap, "POLYLINE", false, Color.Empty);
        }
        ///<summary>
        /// Draws an open/bezier path in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="pen">
        /// Dictates the border color, line width, line style and lines end caps (start=0 end=1)
        ///</param>
        ///<param name="path">
        /// Points of the path
        ///</param>
        ///<param name="pathCap">
        /// Options for the path ends cap if no options are set in the LineCap given as argument will be used, if no options are given in the LineCap given as argument the 
        /// Line end cap butt will be used
        ///</param>
        ///<param name="bezier">
        /// Do we need to interpolate path { PointF(0,0), PointF(70,70), PointF(100,0), PointF(200,0) } with bezier polynomes (start point and three control points)
        ///</param>
        /// <remarks>
        /// Implicit no lineCap
        /// </remarks>
        public IDataObject DrawPath(Pen pen, Array path, LineCap pathCap, bool bezier)
        {
            return DrawPath(pen, path, pathCap, "POLYLINE", bezier, Color.Empty);
        }
        ///<summary>
        /// Draws a path in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="pen">
        /// Dictates the border color, line width, line style and line end caps, only the first argument is taken in account
        ///</param>
        ///<param name="path">
        /// Points of the path
        ///</param>
        public IDataObject DrawClosedPath(Pen pen, Array path)
        {
            return DrawPath(pen, path, LineCap.NoAnchor, "POLYGON", false, Color.Empty);
        }
        ///<summary>
        /// Draws a path in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="pen">
        /// Dictates the border color,  line width, line style and line end caps, only the second argument is taken in account
        ///</param>
        ///<param name="path">
        /// Points of the path
        ///</param>
        ///<param name="pathCap">
        /// Options for the path ends cap if no options are set in the LineCap given as argument will be used, if no options are given in the LineCap given as argument the 
        /// Line end cap butt will be used
        ///</param>
        /// <remarks>
        /// Implicit no lineCap
        /// </remarks>
        public IDataObject DrawClosedPath(Pen pen, Array path, LineCap pathCap)
        {
            return DrawPath(pen, path, pathCap, "POLYGON", false, Color.Empty);
        }
        ///<summary>
        /// Draws a closed bezier path in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="pen">
        /// Dictates the border color, line width, line style and lines end caps (start=0 end=1) only the first argument is taken in account
        ///</param>
        ///<param name="path">
        /// Points of the path
        ///</param>
        ///<param name="pathCap">
        /// Options for the path ends cap if no options are set in the LineCap given as argument will be used, if no options are given in the LineCap given as argument the 
        /// Line end cap butt will be used
        ///</param>
        ///<param name="bezier">
        /// Do we need to interpolate path { PointF(0,0), PointF(70,70), PointF(100,0), PointF(200,0) } with bezier polynomes (start point and three control points)
        ///</param>
        public IDataObject DrawClosedPath(Pen pen, Array path, LineCap pathCap, bool bezier)
        {
            return DrawPath(pen, path, pathCap, "POLYGON", bezier, Color.Empty);
        }
        ///<summary>
        /// Draws a closed bezier path in the Presentation State IDataObject encapsulated in this codec and fills it wit the given color
        ///</summary>
        ///<param name="pen">
        /// Dictates the border color, line width, line style and lines end caps (start=0 end=1) only the first argument is taken in account
        ///</param>
        ///<param name="path">
        /// Points of the path
        ///</param>
        ///<param name="pathCap">
        /// Options for the path ends cap if no options are set in the LineCap given as argument will be used, if no options are given in the LineCap given as argument the 
        /// Line end cap butt will be used
        ///</param>
        ///<param name="bezier">
        /// Do we need to interpolate path { PointF(0,0), PointF(70,70), PointF(100,0), PointF(200,0) } with bezier polynomes (start point and three control points)
        ///</param>
        ///<param name="fillColor">
        /// The color to fill the path with
        ///</param>
        public IDataObject DrawClosedPath(Pen pen, Array path, LineCap pathCap, bool bezier, Color fillColor)
        {
            return DrawPath(pen, path, pathCap, "POLYGON", bezier, fillColor);
        }
        ///<summary>
        /// Fills the path with the fillColor in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="fillColor">
        /// The color to fill the path with
        ///</param>
        ///<param name="path">
        /// Points of the path
        ///</param>
        ///<param name="bezier">
        /// Do we need to interpolate path { PointF(0,0), PointF(70,70), PointF(100,0), PointF(200,0) } with bezier polynomes (start point and three control points)
        ///</param>
        public IDataObject FillPath(Color fillColor, Array path, bool bezier)
        {
            return DrawPath(null, path, LineCap.NoAnchor, "POLYGON", bezier, fillColor);
        }
        private IDataObject DrawPath(Pen pen, Array path, LineCap pathCap, String type, bool bezier, Color fillColor)
        {
            //No path do not go further
            if (path == null || path.Length == 0)
            {
                JLog.Info = "Drawing empty path";
                return null;
            }
            //If no pen is given use a default intermediary member - does not influence the final result - just to prevent null exc
            if (pen == null) pen = DrawUtil.CreatePen(Color.Transparent);

            IDataObject gfxObject = DICOMCodec.CreateDataObject(type, this.BrokerContext);
            GfxCodec gfxCodec = new GfxCodec(gfxObject);

            gfxCodec.SetString(WORKING_GFX_TYPE, type);

            // The standard type attribute is written only for types the DICOM helper recognises.
            // The working type above is always written, and IsClosedGfx reads it first.
            if (DICOM.IsDICOMGraphicType(type))
            {
                gfxCodec.SetString(GRAPHIC_TYPE, type);
            }
            if (Normalized)
            {
                gfxCodec.SetString(COORDINATE_UNITS, "DISPLAY");
            }
            else
            {
                gfxCodec.SetString(COORDINATE_UNITS, "PIXEL");
            }
            // The Coordinates setter writes the dimension count itself, so it is not set
            // separately here.
            gfxCodec.Coordinates = path;

            if(pen.PenType == PenType.SolidColor)
            {
                if (!pen.Color.IsEmpty)
                {
                    gfxCodec.LineColor = pen.Color;
                }
            }
            gfxCodec.SetSingle(GRAPHIC_LINE_WEIGHT, pen.Width);
            String style;
            switch (pen.DashStyle)
            {
                case DashStyle.Solid:
                    style = "SOLID";
                    break;
                case DashStyle.Dot:
                    style = "DOTTED";
                    break;
                case DashStyle.Dash:
                    style = "DASHED";
                    break;
                case DashStyle.DashDot:
                    style = "DASHEDDOTTED";
                    break;
                default:
                    style = "SOLID";
                    break;
            }
            gfxCodec.SetString(GRAPHIC_LINE_STYLE, style);
            Marker startCap = GdiGraphicsUtil.LineCapToMarker(pen.StartCap);
            Marker endCap = GdiGraphicsUtil.LineCapToMarker(pen.EndCap);
            // Only arrow and dot map to start or end caps. Other markers from the pen leave those
            // attributes unwritten.
            if (startCap != Marker.None)
            {
                switch (startCap)
                {
                    case Marker.Arrow: gfxCodec.SetString(GRAPHIC_START_LINE_CAP, "ARROW", 3);
                        break;
                    case Marker.Dot: gfxCodec.SetString(GRAPHIC_START_LINE_CAP, "DOT", 3);
                        break;
                }
            }
            if (endCap != Marker.None)
            {
                switch (endCap)
                {
                    case Marker.Arrow: gfxCodec.SetString(GRAPHIC_END_LINE_CAP, "ARROW", 3);
                        break;
                    case Marker.Dot: gfxCodec.SetString(GRAPHIC_END_LINE_CAP, "DOT", 3);
                        break;
                }
            }
            gfxCodec.SetCoordMarkers(pathCap);
            // Only polylines and polygons get a path type. Image rectangles and other types get
            // none.
            if (Zentevik.EvvaVex.Private.Viewing.Display.Basic.Compare.EqualsIgnoreCase(type, "POLYLINE") ||
                Zentevik.EvvaVex.Private.Viewing.Display.Basic.Compare.EqualsIgnoreCase(type, "POLYGON")) //in legacy GE IR3 relies on an extra tag
            {
                if (bezier)
                {
                    gfxCodec.SetString(PATH_TYPE, "SMOOTH"); //[Bezier]
                }
                else
                {
                    gfxCodec.SetString(PATH_TYPE, "LINEAR"); //[Normal]
                }
            }

            // Fill attributes are written only for closed contour and polygon types. An image
            // rectangle never gets them, even when a colour is passed.
            if (Zentevik.EvvaVex.Private.Viewing.Display.Basic.Compare.EqualsIgnoreCase(type, "CONTOUR") || /*IR3*/
                Zentevik.EvvaVex.Private.Viewing.Display.Basic.Compare.EqualsIgnoreCase(type, "POLYGON"))
            {
                /*Legacy for GE IR3 compatibility*/
                if (!fillColor.IsEmpty)
                {
                    gfxCodec.SetString(FILL_ENABLED, "YES");
                    gfxCodec.FillColor = fillColor;
                }
                else
                {
                    gfxCodec.SetString(FILL_ENABLED, "NO");
                }
            }
            AddGfxObject(gfxCodec.DataObject);
            return gfxCodec.DataObject;
        }

        ///<summary>
        /// Draws a point in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="pen">
        /// Dictates the border color, line width and line style, only the first argument is taken in account
        ///</param>
        ///<param name="x">
        /// point x
        ///</param>
        ///<param name="y">
        /// point y
        ///</param>
        /// <remarks>
        /// Implicit no lineCap
        /// </remarks>
        public IDataObject DrawPoint(Pen pen, float x, float y)
        {
            return DrawPoint(pen, x, y, LineCap.NoAnchor);
        }
        ///<summary>
        /// Draws a point in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="pen">
        /// Dictates the border color, line width and line style, only the first argument is taken in account
        ///</param>
        ///<param name="x">
        /// point x
        ///</param>
        ///<param name="y">
        /// point y
        ///</param>
        ///<param name="pointCap">
        /// Options for the path ends cap if no options are set in the LineCap given as argument will be used, if no options are given in the LineCap given as argument the 
        /// Line end cap butt will be used
        ///</param>
        public IDataObject DrawPoint(Pen pen, float x, float y, LineCap pointCap)
        {
            IDataObject gfxObject = DICOMCodec.CreateDataObject("POINT", this.BrokerContext);
            GfxCodec gfxCodec = new GfxCodec(gfxObject);

            gfxCodec.SetString(WORKING_GFX_TYPE, "POINT");

            //DICOM conform...
            if (DICOM.IsDICOMGraphicType("POINT"))
            {
                gfxCodec.SetString(GRAPHIC_TYPE, "POINT");
            }
            if (Normalized)
            {
                gfxCodec.SetString(COORDINATE_UNITS, "DISPLAY");
            }
            else
            {
                gfxCodec.SetString(COORDINATE_UNITS, "PIXEL");
            }
            gfxCodec.SetUInt16(NR_OF_COORDINATE_DIMENSIONS, 2);
            gfxCodec.Coordinates = new[] { new PointF(x, y) };
            if(pen.PenType == PenType.SolidColor)
            {
                if (!pen.Color.IsEmpty)
                {
                    gfxCodec.LineColor = pen.Color;
                }
            }
            gfxCodec.SetSingle(GRAPHIC_LINE_WEIGHT, pen.Width);
            gfxCodec.SetCoordMarkers(pointCap);
            AddGfxObject(gfxCodec.DataObject);
            return gfxCodec.DataObject;
        }
        ///<summary>
        /// Draws a point in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="pen">
        /// Dictates the border color, line width and line style, only the first argument is taken in account
        ///</param>
        ///<param name="point">
        /// Point 
        ///</param>
        ///<param name="pointCap">
        /// Options for the path ends cap if no options are set in the LineCap given as argument will be used, if no options are given in the LineCap given as argument the 
        /// Line end cap butt will be used
        ///</param>
        public IDataObject DrawPoint(Pen pen, Point3F point, LineCap pointCap)
        {
            IDataObject gfxObject = DICOMCodec.CreateDataObject("POINT", this.BrokerContext);
            GfxCodec gfxCodec = new GfxCodec(gfxObject);

            gfxCodec.SetString(WORKING_GFX_TYPE, "POINT");

            //DICOM conform...
            if (DICOM.IsDICOMGraphicType("POINT"))
            {
                gfxCodec.SetString(GRAPHIC_TYPE, "POINT");
            }
            if (Normalized)
            {
                gfxCodec.SetString(COORDINATE_UNITS, "DISPLAY");
            }
            else
            {
                gfxCodec.SetString(COORDINATE_UNITS, "PIXEL");
            }
            gfxCodec.SetUInt16(NR_OF_COORDINATE_DIMENSIONS, 3);
            gfxCodec.Coordinates = new[] { point };
            if(pen.PenType == PenType.SolidColor)
            {
                if (!pen.Color.IsEmpty)
                {
                    gfxCodec.LineColor = pen.Color;
                }
            }
            gfxCodec.SetSingle(GRAPHIC_LINE_WEIGHT, pen.Width);
            gfxCodec.SetCoordMarkers(pointCap);
            AddGfxObject(gfxCodec.DataObject);
            return gfxCodec.DataObject;
        }
        ///<summary>
        /// Draws a text in the Presentation State IDataObject encapsulated in this codec with the current font
        ///</summary>
        ///<param name="color">
        /// Foreground color
        ///</param>
        ///<param name="str">
        /// Text to be displayed
        ///</param>
        ///<param name="position">
        /// Text position
        ///</param>
        public void DrawString(Color color, String str, PointF position)
        {
            DrawString(color, FontFactory.PreferredFont, str, position, Color.Empty);
        }
        ///<summary>
        /// Draws a text in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="textColor">
        /// Foreground color
        ///</param>
        ///<param name="font">
        /// Font to be used
        ///</param>
        ///<param name="str">
        /// Text to be displayed
        ///</param>
        ///<param name="position">
        /// Text position
        ///</param>
        public void DrawString(Color textColor, Font font, String str, PointF position, Color shadowColor)
        {
            DrawString(textColor, font, str, position, shadowColor, Color.Empty);
        }
        ///<summary>
        /// Draws a text in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="textColor">
        /// Foreground color
        ///</param>
        ///<param name="font">
        /// Font to be used
        ///</param>
        ///<param name="str">
        /// Text to be displayed
        ///</param>
        ///<param name="area">
        /// Position and in rect text will be displayed
        ///</param>
        ///<param name="shadowColor">
        /// Color of the shadow of the displayed text
        ///</param>
        public IDataObject DrawString(Color textColor, Font font, String str, RectangleF area, Color shadowColor)
        {
            return DrawString(textColor, font, str, area, StringAlignment.Center, TextDirection.Horizontal, shadowColor, Color.Empty);
        }

        public IDataObject DrawTextArea(TextArea textArea)
        {
            return DrawString(
                textArea.ForeColor,
                textArea.Font,
                textArea.Text,
                textArea.Bounds,
                textArea.StringAlignment,
                textArea.TextDirection,
                textArea.ShadowColor,
                textArea.BackColor);
        }

        ///<summary>
        /// Draws a text in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="textColor">
        /// Foreground color
        ///</param>
        ///<param name="font">
        /// Font to be used
        ///</param>
        ///<param name="str">
        /// Text to be displayed
        ///</param>
        ///<param name="area">
        /// Position and in rect text will be displayed
        ///</param>
        ///<param name="alignment">
        /// Text alignment
        ///</param>
        ///<param name="textDirection">
        /// The text direction in the block occupied by the text
        ///</param>
        ///<param name="shadowColor">
        /// Color of the shadow of the displayed text
        ///</param>
        ///<param name="background">
        /// Text background color if not set the default background color for the text displayed in the display will be used
        ///</param>
        public IDataObject DrawString(Color textColor, Font font, String str, RectangleF area, StringAlignment alignment, TextDirection textDirection, Color shadowColor, Color background)
        {
            IDataObject gfxObject = DICOMCodec.CreateDataObject("TEXT", this.BrokerContext);
            GfxCodec gfxCodec = new GfxCodec(gfxObject);
            // This marker groups text objects when they are packed or unpacked for display.
            gfxCodec.SetString(WORKING_TEXT_OBJECT, "TEXT", 15); //used to group the display in pack or unpack mode
            if (Normalized)
            {
                gfxCodec.SetString(0x00700003u, "DISPLAY");
            }
            else
            {
                gfxCodec.SetString(0x00700003u, "PIXEL");
            }
            //Coordinates of the text box
            gfxCodec.UnformattedText = str;
            PointF topLeft, bottomRight;
            // The two stored corners depend on the text direction. For example, area
            // (10,20,100,30) gives corners (110,20) and (10,50) for LeftRightAndDown, (10,50) and
            // (110,20) for RightLeftAndDown, and (10,20) and (110,50) otherwise.
            switch (textDirection)
            {
                case TextDirection.LeftRightAndDown:
                    {
                        topLeft = new PointF(area.X + area.Width, area.Y);
                        bottomRight = new PointF(area.X, area.Y + area.Height);
                        break;
                    }
                case TextDirection.RightLeftAndDown:
                    {
                        topLeft = new PointF(area.X, area.Y + area.Height);
                        bottomRight = new PointF(area.X + area.Width, area.Y);
                        break;
                    }
                default:
                    {
                        topLeft = area.Location;
                        bottomRight = new PointF(area.X + area.Width, area.Y + area.Height);
                        break;
                    }
            }
            float[] topLeftCoordinates = new[] { topLeft.X, topLeft.Y };
            float[] bottomRightCoordinates = new[] { bottomRight.X, bottomRight.Y };
            gfxCodec.SetSingleArray(BOUNDING_BOX_CORNER_0, topLeftCoordinates);
            gfxCodec.SetSingleArray(BOUNDING_BOX_CORNER_2, bottomRightCoordinates);

            //Show it be it is even empty
            gfxCodec.SetString(BOUNDING_BOX_ALWAYS_DISPLAY, "YES");
            //Text alignment in box
            if (alignment != StringAlignment.Center)
            {
                switch (alignment)
                {
                    case StringAlignment.Near:
                        {
                            gfxCodec.SetString(BOUNDING_BOX_TEXT_ALIGNMENT, "LEFT");
                            break;
                        }
                    case StringAlignment.Far:
                        {
                            gfxCodec.SetString(BOUNDING_BOX_TEXT_ALIGNMENT, "RIGHT");
                            break;
                        }
                }
            }
            //Colors
            if (!textColor.IsEmpty)
            {
                gfxCodec.TextColorForeground = textColor;
            }
            if (!shadowColor.IsEmpty)
            {
                gfxCodec.TextColorShadow = shadowColor;
            }
            if (!background.IsEmpty)
            {
                gfxCodec.TextColorBackground = background;
            }
            //Font
            if (font != null)
            {
                gfxCodec.Font = font;
            }
            AddTextObject(gfxCodec.DataObject);
            return gfxCodec.DataObject;
        }
        ///<summary>
        /// Sets the font encapsulated in this codec
        ///</summary>
        public Font Font 
        {
            set 
            {
                // The size stored is the size in points, whatever unit the font was created with.
                SetString(GRAPHIC_ANNOTATION_FONT_NAME, value.Name, 10);
                SetSingle(EXTENSION_TEXT_FONT_CAP_HEIGHT, value.SizeInPoints);
                string style;
                if (value.Bold && value.Italic && value.Underline)
                {
                    style = "BOLDITALICUNDERLINE";
                }
                else
                    if (value.Bold && value.Underline)
                    {
                        style = "BOLDUNDERLINE";
                    }
                    else
                        if (value.Bold && value.Italic)
                        {
                            style = "BOLDITALIC";
                        }
                        else
                            if (value.Bold)
                            {
                                style = "BOLD";
                            }
                            else
                                if (value.Italic && value.Underline)
                                {
                                    style = "ITALICUNDERLINE";
                                }
                                else
                                    if (value.Italic)
                                    {
                                        style = "ITALIC";
                                    }
                                    else
                                        if (value.Underline)
                                        {
                                            style = "UNDERLINE";
                                        }
                                        else
                                        {
                                            // A regular font writes no synthesis mode, so any mode
                                            // already on the object stays as it was.
                                            style = null;
                                        }
                if (style != null)
                {
                    SetString(GRAPHIC_ANNOTATION_FONT_SYNTHESIS_MODE, style, 10);
                }
            }
        }
        //Positioned text
        ///<summary>
        /// Draws a text in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="textColor">
        /// Foreground color
        ///</param>
        ///<param name="font">
        /// Font to be used
        ///</param>
        ///<param name="str">
        /// Text to be displayed
        ///</param>
        ///<param name="position">
        /// Text position
        ///</param>
        ///<param name="shadowColor">
        /// Color of the shadow of the displayed text
        ///</param>
        ///<param name="background">
        /// Text background color if not set the default background color for the text displayed in the display will be used
        ///</param>
        public IDataObject DrawString(Color textColor, Font font, String str, PointF position, Color shadowColor, Color background)
        {
            IDataObject gfxObject = DICOMCodec.CreateDataObject("TEXT", this.BrokerContext);
            GfxCodec gfxCodec = new GfxCodec(gfxObject);
            gfxCodec.SetString(WORKING_TEXT_OBJECT, "TEXT", 15);
            if (Normalized)
            {
                gfxCodec.SetString(0x00700004u, "DISPLAY");
            }
            else
            {
                gfxCodec.SetString(0x00700004u, "PIXEL");
            }
            //Coordinates at
            gfxCodec.UnformattedText = str;
            gfxCodec.SetSingleArray(GRAPHIC_ANNOTATION_ANCHOR_POINT, new[] { position.X, position.Y });
            gfxCodec.SetString(0x00700015u, "N");
            //Colors
            if (!textColor.IsEmpty)
            {
                gfxCodec.TextColorForeground = textColor;
            }
            if (!shadowColor.IsEmpty)
            {
                gfxCodec.TextColorShadow = shadowColor;
            }
            if (!background.IsEmpty)
            {
                gfxCodec.TextColorBackground = background;
            }
            //Font
            if (font != null)
            {
                gfxCodec.Font = font;
            }
            AddTextObject(gfxCodec.DataObject);
            return gfxCodec.DataObject;
        }
        ///<summary>
        /// Draws a text in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="textColor">
        /// Foreground color
        ///</param>
        ///<param name="font">
        /// Font to be used
        ///</param>
        ///<param name="str">
        /// Text to be displayed
        ///</param>
        ///<param name="position">
        /// Text position
        ///</param>
        public IDataObject DrawString(Color textColor, Font font, String str, Point3F position)
        {
            return DrawString(textColor, font, str, position, Color.Empty, Color.Empty);
        }
        ///<summary>
        /// Draws a text in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="textColor">
        /// Foreground color
        ///</param>
        ///<param name="font">
        /// Font to be used
        ///</param>
        ///<param name="str">
        /// Text to be displayed
        ///</param>
        ///<param name="position">
        /// Text position
        ///</param>
        ///<param name="shadowColor">
        /// Color of the shadow of the displayed text
        ///</param>
        ///<param name="background">
        /// Text background color if not set the default background color for the text displayed in the display will be used
        ///</param>
        public IDataObject DrawString(Color textColor, Font font, String str, Point3F position, Color shadowColor, Color background)
        {
            IDataObject gfxObject = DICOMCodec.CreateDataObject("TEXT", this.BrokerContext);
            GfxCodec gfxCodec = new GfxCodec(gfxObject);
            gfxCodec.SetString(WORKING_TEXT_OBJECT, "TEXT", 15);
            if (Normalized)
            {
                gfxCodec.SetString(0x00700004u, "DISPLAY");
            }
            else
            {
                gfxCodec.SetString(0x00700004u, "PIXEL");
            }
            //Coordinates at
            gfxCodec.UnformattedText = str;
            // Marking the text as 3D makes Translate(PointF) refuse it, while Translate(Point3F)
            // finds no coordinate count and moves nothing.
            gfxCodec.SetUInt16(NR_OF_COORDINATE_DIMENSIONS, 3);
            gfxCodec.SetSingleArray(GRAPHIC_ANNOTATION_ANCHOR_POINT, new[] { position.X, position.Y, position.Z });
            gfxCodec.SetString(0x00700015u, "N");
            //Colors
            if (!textColor.IsEmpty)
            {
                gfxCodec.TextColorForeground = textColor;
            }
            if (!shadowColor.IsEmpty)
            {
                gfxCodec.TextColorShadow = shadowColor;
            }
            if (!background.IsEmpty)
            {
                gfxCodec.TextColorBackground = background;
            }
            //Font
            if (font != null)
            {
                gfxCodec.Font = font;
            }
            AddTextObject(gfxCodec.DataObject);
            return gfxCodec.DataObject;
        }
        #endregion
        ///<summary>
        /// Sets the active layer
        ///</summary>
        ///<param name="layer">
        /// The active layer
        ///</param>
        private void SetActiveLayer(LayerInfo layer)
        {
            // Layers are matched by name. An identical entry is only activated. An entry with the
            // same name but a different level or colour is removed and re-created at the end of
            // the sequence, so changing a property moves the layer to the last position.
            IDataObject[] layers = GetObjectArray(GFX_LAYER_SEQUENCE);
            if (layers == null)
            {
                layers = new IDataObject[0];
            }
            for (int i = 0; i < layers.Length; i++)
            {
                LayerInfo anotherLayer = GetLayerInfo(layers[i]);
                if (Zentevik.EvvaVex.Private.Viewing.Display.Basic.Compare.Equals(layer.Name, anotherLayer.Name))
                {
                    if (anotherLayer.Equals(layer))
                    {
                        ActiveLayerName = layer.Name;
                        return;
                    }
                    else
                    {
                        layers = (IDataObject[]) ArrayFactory.RemoveElement(layers, i);
                    }
                    // At most one entry with the matching name is replaced. The loop stops at the
                    // first one.
                    break;
                }
            }
            // No such layer, create new.
            IDataObject newLayer = CreateLayer(layer);
            layers = (IDataObject[])ArrayFactory.AddElement(layers, newLayer);
            SetObjectArray(GFX_LAYER_SEQUENCE, layers);
            // The layer already exists at this point, so the setter only flushes and switches when
            // the name differs from the current active layer.
            ActiveLayerName = layer.Name;
        }
        ///<summary>
        /// Removes the given layer.
        ///</summary>
        public void RemoveLayer(string layerName)
        {
            Flush();
            // Only the first annotation group with this layer name is removed, and only the first
            // layer entry with it further down. The active layer name held by this codec is not
            // cleared, so a later draw on it recreates a group without a layer entry.
            IDataObject[] pixelAnnotations = GetObjectArray(GRAPHIC_ANNOTATION_SEQUENCE);
            if (pixelAnnotations != null)
            {
                for (int j = 0; j < pixelAnnotations.Length; j++)
                {
                    IDataObject annotation = pixelAnnotations[j];
                    PIIMCodec codec = new PIIMCodec(annotation);
                    if (Zentevik.EvvaVex.Private.Viewing.Display.Basic.Compare.Equals(codec.GetString(GRAPHIC_LAYER), layerName))
                    {
                        pixelAnnotations = (IDataObject[]) ArrayFactory.RemoveElement(pixelAnnotations, j);
                        if (pixelAnnotations != null && pixelAnnotations.Length > 0)
                        {
                            SetObjectArray(GRAPHIC_ANNOTATION_SEQUENCE, pixelAnnotations);
                        }
                        else
                        {
                            RemoveTag(GRAPHIC_ANNOTATION_SEQUENCE);
                        }
                        break;
                    }
                }
            }
            IDataObject[] layers = GetObjectArray(GFX_LAYER_SEQUENCE);
            if (layers == null)
            {
                // If there are no layer entries, only the annotation group is removed.
                return; // No layers, we are done
            }
            // Remove layer
            for (int i = 0; i < layers.Length; i++)
            {
                LayerInfo layer = GetLayerInfo(layers[i]);
                if (Zentevik.EvvaVex.Private.Viewing.Display.Basic.Compare.Equals(layerName, layer.Name))
                {
                    layers = (IDataObject[]) ArrayFactory.RemoveElement(layers, i);
                    if (layers != null && layers.Length > 0)
                    {
                        SetObjectArray(GFX_LAYER_SEQUENCE, layers);
                    }
                    else
                    {
                        RemoveTag(GFX_LAYER_SEQUENCE);
                    }
                    break;
                }
            }
        }
        ///<summary>
        /// Checks if the given layer name exists in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        public bool HasLayer(string layerName)
        {
            IDataObject[] layers = GetObjectArray(GFX_LAYER_SEQUENCE);
            if (layers == null)
            {
                return false;
            }
            for (int i = 0; i < layers.Length; i++)
            {
                LayerInfo layer = GetLayerInfo(layers[i]);
                if (Zentevik.EvvaVex.Private.Viewing.Display.Basic.Compare.Equals(layerName, layer.Name))
                {
                    return true;
                }
            }
            return false;
        }
        ///<summary>
        /// Gets the C01 layer name for the given argument
        ///</summary>
        public string GetReferencedLayer(IDataObject gfxObject)
        {
            IDataObject[] layers = GetObjectArray(GFX_LAYER_SEQUENCE);
            if (layers == null)
            {
                return null;
            }
            IDataObject[] annotations = GetObjectArray(GRAPHIC_ANNOTATION_SEQUENCE) ?? new IDataObject[0];
            for (int i = 0; i < layers.Length; i++)
            {
                LayerInfo layer = GetLayerInfo(layers[i]);
                // The layer's annotation group is only looked up, so a layer that has none yet
                // holds no object and the annotation sequence is left as it is.
                IDataObject annotation = Array.Find(annotations, a => Zentevik.EvvaVex.Private.Viewing.Display.Basic.Compare.Equals(new PIIMCodec(a).GetString(GRAPHIC_LAYER), layer.Name));
                if (annotation == null)
                {
                    continue;
                }
                PIIMCodec annotationCodec = new PIIMCodec(annotation);
                IDataObject[] gfxItems = annotationCodec.GetObjectArray(GRAPHIC_OBJECT_SEQUENCE);
                if (gfxItems != null)
                {
                    foreach (IDataObject item in gfxItems)
                    {
                        // Objects are matched by reference, so a copy with equal content is
                        // reported as not found.
                        if (ReferenceEquals(item, gfxObject))
                        {
                            return layer.Name;
                        }
                    }
                }
                IDataObject[] textItems = annotationCodec.GetObjectArray(TEXT_OBJECT_SEQUENCE);
                if (textItems != null)
                {
                    foreach (IDataObject item in textItems)
                    {
                        if (ReferenceEquals(item, gfxObject))
                        {
                            return layer.Name;
                        }
                    }
                }
            }
            return null;
        }
        #region line/path specific

        ///<summary>
        /// Gets/Sets the line style for the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        public DashStyle LineStyle
        {
            get
            {
                String style = GetString(GRAPHIC_LINE_STYLE);
                switch (style)
                {
                    case "SOLID":
                        return DashStyle.Solid;
                    case "DOTTED":
                        return DashStyle.Dot;
                    case "DASHED":
                        return DashStyle.Dash;
                    case "DASHEDDOTTED":
                        return DashStyle.DashDot;
                }
                // A missing or unknown style is read as solid, matching the fallback used when
                // writing.
                return DashStyle.Solid;
            }
            set
            {
                String style;
                switch (value)
                {
                    case DashStyle.Solid:
                        style = "SOLID";
                        break;
                    case DashStyle.Dot:
                        style = "DOTTED";
                        break;
                    case DashStyle.Dash:
                        style = "DASHED";
                        break;
                    case DashStyle.DashDot:
                        style = "DASHEDDOTTED";
                        break;
                    default:
                        style = "SOLID";
                        break;
                }
                SetString(GRAPHIC_LINE_STYLE, style);
            }
        }
        ///<summary>
        /// Gets/Sets the coordinates in the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        public Array Coordinates
        {
            // Three dimensions yield Point3F[]; any other value, including a missing attribute,
            // yields PointF[]. The result is null when there is no coordinate count. For example,
            // a count of 4 in 2D reads 8 floats as 4 points.
            get
            {
                if (GetUInt16(NR_OF_COORDINATE_DIMENSIONS) == 3)
                {
                    Point3F[] path = null;
                    if (HasAttribute(NR_OF_COORDINATES))
                    {
                        int nr = GetUInt16(NR_OF_COORDINATES);
                        float[] coordinates = GetSingleArray(GRAPHIC_COORDINATES_DATA, nr * 3);
                        path = new Point3F[nr];
                        for (int i = 0; i < nr; i++)
                        {
                            path[i] = new Point3F(coordinates[i * 3], coordinates[i * 3 + 1], coordinates[i * 3 + 2]);
                        }
                    }
                    return path;
                }
                else
                {
                    PointF[] path = null;
                    if (HasAttribute(NR_OF_COORDINATES))
                    {
                        int nr = GetUInt16(NR_OF_COORDINATES);
                        float[] coordinates = GetSingleArray(GRAPHIC_COORDINATES_DATA, nr * 2);
                        path = new PointF[nr];
                        for (int i = 0; i < nr; i++)
                        {
                            path[i] = new PointF(coordinates[i * 2], coordinates[i * 2 + 1]);
                        }
                    }
                    return path;
                }
            }
            set
            {
                // Null removes only the coordinate data. The coordinate count and dimension
                // attributes stay as they were.
                if (value == null)
                {
                    RemoveTag(GRAPHIC_COORDINATES_DATA);
                }
                else
                {
                    if (value is Point3F[])
                    {
                        Point3F[] path = value as Point3F[];
                        SetUInt16(NR_OF_COORDINATE_DIMENSIONS, 3);
                        int nr = path.Length;
                        float[] coordinates = new float[nr * 3];
                        for (int i = 0; i < nr; i++)
                        {
                            coordinates[i * 3] = path[i].X;
                            coordinates[i * 3 + 1] = path[i].Y;
                            coordinates[i * 3 + 2] = path[i].Z;
                        }
                        SetSingleArray(GRAPHIC_COORDINATES_DATA, coordinates);
                        // The count is stored as an unsigned 16-bit value, so paths longer than
                        // 65535 points do not keep their true count.
                        SetUInt16(NR_OF_COORDINATES, (ushort)nr);
                    }
                    else
                    {
                        if (value is PointF[])
                        {
                            PointF[] path = value as PointF[];
                            SetUInt16(NR_OF_COORDINATE_DIMENSIONS, 2);
                            int nr = path.Length;
                            float[] coordinates = new float[nr * 2];
                            for (int i = 0; i < nr; i++)
                            {
                                coordinates[i * 2] = path[i].X;
                                coordinates[i * 2 + 1] = path[i].Y;
                            }
                            SetSingleArray(GRAPHIC_COORDINATES_DATA, coordinates);
                            SetUInt16(NR_OF_COORDINATES, (ushort)nr);
                        }
                        else
                        {
                            // Only Point3F[] and PointF[] are accepted. Any other array type
                            // throws, including one passed to DrawPath.
                            throw new ArgumentException("illegal value:" + value.GetType().Name);
                        }
                    }
                }
            }
        }
        ///<summary>
        /// Does this codec handle a text gfxObject for the Presentation State IDataObject encapsulated in this codec?
        ///</summary>
        public bool IsText
        {
            get
            {
                // An object counts as text when it has an unformatted text value. RemoveGfxObject
                // uses this to choose which sequence to remove it from.
                return HasAttribute(UNFORMATTED_TEXT_VALUE);
            }
        }
        ///<summary>
        /// Does this codec handle a gfxObject that does not need to be closed, for the Presentation State IDataObject encapsulated in this codec?
        ///</summary>
        public bool IsClosedGfx
        {
            get
            {
                // The working type takes priority. The standard type is the fallback for objects
                // that have no working type.
                String type = GetString(WORKING_GFX_TYPE);
                if (type == null)
                {
                    type = GetString(GRAPHIC_TYPE);
                }
                return Zentevik.EvvaVex.Private.Viewing.Display.Basic.Compare.EqualsIgnoreCase(type, "CONTOUR") ||
                       Zentevik.EvvaVex.Private.Viewing.Display.Basic.Compare.EqualsIgnoreCase(type, "POLYGON") ||
                       Zentevik.EvvaVex.Private.Viewing.Display.Basic.Compare.EqualsIgnoreCase(type, "CIRCLE") ||
                       Zentevik.EvvaVex.Private.Viewing.Display.Basic.Compare.EqualsIgnoreCase(type, "ELLIPSE");
            }
        }
        ///<summary>
        /// Add another coordinate for the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="coord">
        /// Add coordinate
        ///</param>
        public void AddCoordinate(PointF coord)
        {
            // Only 2D paths that already have a count are extended; otherwise nothing happens. For
            // example, a count of 3 means 6 floats are read, 8 are written, and the count becomes
            // 4.
            if (HasAttribute(NR_OF_COORDINATES))
            {
                int nr = GetUInt16(NR_OF_COORDINATES);
                float[] readCoord = GetSingleArray(GRAPHIC_COORDINATES_DATA, nr * 2);
                float[] writeCoord = new float[readCoord.Length + 2];
                Array.Copy(readCoord, 0, writeCoord, 0, readCoord.Length);
                writeCoord[readCoord.Length] = coord.X;
                writeCoord[readCoord.Length + 1] = coord.Y;
                SetSingleArray(GRAPHIC_COORDINATES_DATA, writeCoord);
                SetUInt16(NR_OF_COORDINATES, (ushort)(writeCoord.Length / 2));
            }
        }
        ///<summary>
        /// Sets a coordinate for the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="index">
        /// Coordinate index 0
        ///</param>
        ///<param name="coord">
        /// Coordinate
        ///</param>
        public void SetCoordinate(int index, PointF coord)
        {
            // The index is not range-checked. An index at or beyond the count throws from the
            // array access.
            if (HasAttribute(NR_OF_COORDINATES))
            {
                int nr = GetUInt16(NR_OF_COORDINATES);
                float[] coordinates = GetSingleArray(GRAPHIC_COORDINATES_DATA, nr * 2);
                coordinates[index * 2] = coord.X;
                coordinates[index * 2 + 1] = coord.Y;
                SetSingleArray(GRAPHIC_COORDINATES_DATA, coordinates);
            }
        }
        ///<summary>
        /// Translate the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="delta">
        /// delta X and delta Y
        ///</param>
        public void Translate(PointF delta)
        {
            //Bounding box first
            if (HasAttribute(NR_OF_COORDINATE_DIMENSIONS) && GetUInt16(NR_OF_COORDINATE_DIMENSIONS) != 2)
            {
                JLog.Error = "Cannot apply 2D translation on 3D graphics";
                return;
            }
            //is there a graphic path? 
            if (HasAttribute(NR_OF_COORDINATES))
            {
                int nr = GetUInt16(NR_OF_COORDINATES);
                float[] coordinates = GetSingleArray(GRAPHIC_COORDINATES_DATA, nr * 2);
                for (int i = 0; i < coordinates.Length / 2; i++)
                {
                    coordinates[i * 2] += delta.X;
                    coordinates[i * 2 + 1] += delta.Y;
                }
                SetSingleArray(GRAPHIC_COORDINATES_DATA, coordinates);
            }
            else
            {
                // Objects without a coordinate path but with a bounding box (boxed text) move both
                // stored corners by the same delta. Objects with neither, such as anchored text,
                // are left unchanged.
                if (HasAttribute(BOUNDING_BOX_CORNER_0))
                {
                    float[] corner = GetSingleArray(BOUNDING_BOX_CORNER_0, 2);
                    corner[0] += delta.X;
                    corner[1] += delta.Y;
                    SetSingleArray(BOUNDING_BOX_CORNER_0, corner);
                    corner = GetSingleArray(BOUNDING_BOX_CORNER_2, 2);
                    corner[0] += delta.X;
                    corner[1] += delta.Y;
                    SetSingleArray(BOUNDING_BOX_CORNER_2, corner);
                }
            }
        }
        ///<summary>
        /// Translate the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="delta">
        /// delta X delta Y delta Z
        ///</param>
        public void Translate(Point3F delta)
        {
            // Unlike the 2D version, this requires the dimension attribute to be exactly 3. A
            // missing attribute counts as not 3D.
            if (GetUInt16(NR_OF_COORDINATE_DIMENSIONS) != 3)
            {
                JLog.Error = "Cannot apply 3D translation on 2D graphics";
                return;
            }

            if (HasAttribute(NR_OF_COORDINATES))
            {
                int nr = GetUInt16(NR_OF_COORDINATES);
                float[] coordinates = GetSingleArray(GRAPHIC_COORDINATES_DATA, nr * 3);
                for (int i = 0; i < coordinates.Length / 3; i++)
                {
                    coordinates[i * 3] += delta.X;
                    coordinates[i * 3 + 1] += delta.Y;
                    coordinates[i * 3 + 2] += delta.Z;
                }
                SetSingleArray(GRAPHIC_COORDINATES_DATA, coordinates);
            }
        }
        ///<summary>
        /// Translate the given coordinatee for the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="index">
        /// Coordinate index 0
        ///</param>
        ///<param name="delta">
        /// delta X and delta Y / (width and height: bounding box) for ellipse
        ///</param>
        ///<param name="imageToDevice">
        /// Image to device 2D transform used for ellipse
        ///</param>
        public void TranslateCoordinate(int index, PointF delta, Matrix2D imageToDevice)
        {
            //is there a graphic path? 
            if (HasAttribute(NR_OF_COORDINATES))
            {
                int nr = GetUInt16(NR_OF_COORDINATES);
                float[] coordinates = GetSingleArray(GRAPHIC_COORDINATES_DATA, nr * 2);
                coordinates[index * 2] += delta.X;
                coordinates[index * 2 + 1] += delta.Y;
                // For an ellipse, all four axis points are taken to device space. The axis
                // containing the moved point is kept as moved. The other axis is rebuilt
                // perpendicular to it, through the centre of the moved axis, and rescaled to its
                // previous length. The points are then mapped back to image space. This needs all
                // four points, so indexes 0..7 must exist.
                if (Zentevik.EvvaVex.Private.Viewing.Display.Basic.Compare.EqualsIgnoreCase(GetString(WORKING_GFX_TYPE), "ELLIPSE"))
                {
                    //Center of the ellipse, major and minor must be mutual orthogonal, major axis(at index 0) is  the one moved
                    if (imageToDevice == null)
                    {
                        // Without a transform, a default Matrix2D is used for the round trip.
                        imageToDevice = new Matrix2D();
                    }
                    PointF device1 = (new PointF(coordinates[0], coordinates[1])) * imageToDevice;
                    PointF device2 = (new PointF(coordinates[2], coordinates[3])) * imageToDevice;
                    PointF device3 = (new PointF(coordinates[4], coordinates[5])) * imageToDevice;
                    PointF device4 = (new PointF(coordinates[6], coordinates[7])) * imageToDevice;

                    switch (index)
                    {
                        case 0:
                        case 1:
                            {
                                PointF vector = device1.Subtract(device2);
                                LineF major = new LineF(device1, device2);
                                LineF minor = new LineF(device3, device4);
                                float size = minor.Size;
                                PointF centerRef = major.Center;
                                // Rotating the vector a-b by a quarter turn gives (-b.Y, a.X)
                                // style perpendicular offsets. For example, a major axis from
                                // (0,0) to (10,0) gives the vector (-10,0) and the centre (5,0).
                                // The minor axis then starts as (5,-10)-(5,10) before its length
                                // is restored.
                                device3 = centerRef.Add(new PointF(-vector.Y, vector.X));
                                device4 = centerRef.Subtract(new PointF(-vector.Y, vector.X));
                                LineF newMinor = new LineF(device3, device4);
                                newMinor.Size = size;
                                device3 = newMinor.P1;
                                device4 = newMinor.P2;
                            } break;
                        case 2:
                        case 3:
                            {
                                PointF vector = device3.Subtract(device4);
                                LineF minor = new LineF(device3, device4);
                                LineF major = new LineF(device1, device2);
                                float size = major.Size;
                                PointF centerRef = minor.Center;
                                device1 = centerRef.Add(new PointF(-vector.Y, vector.X));
                                device2 = centerRef.Subtract(new PointF(-vector.Y, vector.X));
                                LineF newMajor = new LineF(device1, device2);
                                newMajor.Size = size;
                                device1 = newMajor.P1;
                                device2 = newMajor.P2;
                            }
                            break;
                    }
                    // The inverse brings the corrected points back into stored image coordinates,
                    // so the stored values stay in the same units as before the move.
                    Matrix2D deviceToImage = imageToDevice.CreateInverse();
                    device1 = device1 * deviceToImage;
                    device2 = device2 * deviceToImage;
                    device3 = device3 * deviceToImage;
                    device4 = device4 * deviceToImage;
                    coordinates = new []{device1.X, device1.Y, device2.X, device2.Y, device3.X, device3.Y, device4.X, device4.Y};
                }
                SetSingleArray(GRAPHIC_COORDINATES_DATA, coordinates);
            }
        }

        #endregion
        ///<summary>
        /// Set the line/graphic end caps for the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="coordMarker">
        /// The line/graphic end caps
        ///</param>
        public void SetCoordMarkers(LineCap coordMarker)
        {
            Marker marker = GdiGraphicsUtil.LineCapToMarker(coordMarker);
            String markerVal;
            switch (marker)
            {
                case Marker.Dot: markerVal = "Dot";
                    break;
                case Marker.Triangle: markerVal = "Triangle";
                    break;
                case Marker.FilledRectangle: markerVal = "Square";
                    break;
                case Marker.FilledDiamond: markerVal = "Diamond";
                    break;
                case Marker.FilledBox: markerVal = "Box";
                    break;
                case Marker.Cross: markerVal = "Cross";
                    break;
                case Marker.ClosedCross: markerVal = "ClosedCross";
                    break;
                case Marker.Ring: markerVal = "Ring";
                    break;
                default: markerVal = null;
                    break;
            }
            // An unmapped cap, such as NoAnchor, removes any existing marker rather than leaving
            // an old one in place.
            if (markerVal != null)
            {
                SetString(COORD_MARKER_TYPE, markerVal, 10);
            }
            else
            {
                RemoveTag(COORD_MARKER_TYPE);
            }
        }

        ///<summary>
        /// Gets the layer according to name from the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="name">
        /// The name of the C01 layer
        ///</param>
        private LayerInfo GetLayerInfo(String name)
        {
            IDataObject[] layers = GetObjectArray(GFX_LAYER_SEQUENCE);
            if (layers != null)
            {
                for (int i = 0; i < layers.Length; i++)
                {
                    LayerInfo layerInfo = GetLayerInfo(layers[i]);
                    if (Zentevik.EvvaVex.Private.Viewing.Display.Basic.Compare.Equals(layerInfo.Name, name))
                    {
                        return layerInfo;
                    }
                }
            }
            // An unknown name throws. Callers go through ActiveLayerName first so that the layer
            // exists.
            throw new ArgumentException("Unknown layer:" + name);
        }

        //Static accessors on C01 layers
        ///<summary>
        /// Retrieves the layer info according to argument data object layer representation for the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="layerObject">
        /// The layer data object
        ///</param>
        private static LayerInfo GetLayerInfo(IDataObject layerObject)
        {
            PIIMCodec codec = new PIIMCodec(layerObject);
            int level = codec.GetInt32(LAYERED_CONTAINER_ORDER_NUMBER);
            String name = codec.GetString(GRAPHIC_LAYER);
            Color color = codec.LayerColor;
            return new LayerInfo(name, level, color);
        }
        ///<summary>
        /// Converts the LayerInfo instance to the layer IDataObject instance for the Presentation State IDataObject encapsulated in this codec
        ///</summary>
        ///<param name="layer">
        /// The layer
        ///</param>
        private static IDataObject CreateLayer(LayerInfo layer)
        {
            IDataObject layerObject = DICOMCodec.CreateDataObject("GraphicsLayer", PIIMCodec.DEFAULT_BROKER_CONTEXT);
            PIIMCodec codec = new PIIMCodec(layerObject);
            codec.SetInt32String(LAYERED_CONTAINER_ORDER_NUMBER, layer.Level);
            codec.SetString(GRAPHIC_LAYER, layer.Name);
            // An empty colour is not written, so reading the layer back returns whatever
            // LayerColor gives when the attribute is absent.
            if (!layer.Color.IsEmpty)
            {
                codec.LayerColor = layer.Color;
            }
            return codec.DataObject;
        }
    }
}
