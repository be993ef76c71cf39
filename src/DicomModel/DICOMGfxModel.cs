/*
 * Turns the graphic annotations and overlay bitmaps carried by a PIIMCodec resource into layer
 * models held by this GfxModel. The two-argument constructor stores the resource and geometry and
 * then runs Initialize, which works once under a lock. Initialize builds one layer per annotation
 * layer and fills it with shapes through ComposeGfxObjects and with text boxes, arrows and strings
 * through ComposeGfxTexts. It then calls InitializeDICOMGfx, which attaches up to sixteen overlay
 * bitmaps to layers. Image-relative 2D coordinates are converted by Normalize against the image
 * size before they are stored.
 */
using Zentevik.EvvaVex.Private.Interfaces.Viewing.Display;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Forms;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.Codec;
using Zentevik.EvvaVex.Private.Viewing.Display.Model;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Gfx;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using static Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel
{
    /// <summary>
    /// Accepts only ICodec resources. Content is built only when a resource is passed to the
    /// two-argument constructor; the parameterless constructor leaves the model empty with the flag
    /// unset.
    /// </summary>
    public class DICOMGfxModel : GfxModel
    {
        /// <summary>
        /// Set in Initialize's finally block, so the build runs at most once and a build that fails
        /// partway is not retried.
        /// </summary>
        private bool initialized = false;
        /// <summary>
        /// Image size and bit depth used to scale image-relative coordinates and to place overlays.
        /// When it is null at build time, it is read from the codec or replaced by a 512x512 8-bit
        /// default.
        /// </summary>
        private ImageGeometry geometry;

        public override Object Resource
        {
            get
            {
                return base.Resource;
            }

            set
            {
                // Null is accepted so the resource can be cleared; any other value that is not an
                // ICodec is rejected before the base class stores it.
                if (value != null && !(value is ICodec))
                {
                    throw new ArgumentException("resource must be ICodec");
                }
                base.Resource = value;
            }
        }

        public DICOMGfxModel()
        {
        }

        /// <summary>
        /// Assigns through the Resource property so the ICodec check runs. The geometry is stored
        /// before Initialize because Initialize only asks the codec for one when none was supplied.
        /// </summary>
        public DICOMGfxModel(Object aResource, ImageGeometry aGeometry) : base()
        {
            Resource = aResource;
            this.geometry = aGeometry;
            Initialize();
        }

        private void Initialize()
        {
            // Locking on the instance and testing the flag inside the lock means repeated or
            // concurrent calls build the layers only once.
            lock (this)
            {
                if (!initialized)
                {
                    try
                    {
                        // A resource that is an ICodec but not a PIIMCodec produces no layers, yet
                        // the flag is still set.
                        if (Resource != null && Resource is PIIMCodec)
                        {
                            PIIMCodec codec = (PIIMCodec)Resource;
                            if (geometry == null)
                            {
                                // Ok is raised before Geometry is read and checked afterwards, so
                                // a failed read is detected and replaced by a 512x512 image with 8
                                // bits stored and 8 allocated.
                                codec.Ok = true;
                                geometry = codec.Geometry;
                                if (!codec.Ok)
                                {
                                    geometry = new ImageGeometry();
                                    geometry.Size = new Size(512, 512);
                                    geometry.BitsStored = 8;
                                    geometry.BitsAllocated = 8;
                                }
                            }

                            GfxAnnotations gfxAnnotations = codec.GfxAnnotations;
                            if (gfxAnnotations != null)
                            {
                                GfxLayer[] layers = gfxAnnotations.Layers;
                                // A missing layer array counts as zero layers.
                                int nrOfLayers = (layers != null ? layers.Length : 0);

                                // Stays null unless the presentation has a scene; 3D shapes and
                                // strings receive it as their view geometry.
                                IViewGeometry viewGeometry = null;

                                // The presentation codec wraps the same codec, and a scene model
                                // is built only to obtain its view geometry.
                                PresentationCodec presentationCodec = new PresentationCodec(codec);
                                if (presentationCodec.HasScene())
                                {
                                    DICOMSceneModel dicomSceneModel = new DICOMSceneModel(presentationCodec, geometry);
                                    viewGeometry = dicomSceneModel.ViewGeometry;
                                }

                                for (int i = 0; i < nrOfLayers; i++)
                                {
                                    GfxLayerModel layerModel = new GfxLayerModel();
                                    Color color = layers[i].Color;
                                    // An empty layer color falls back to the default graphics
                                    // color.
                                    layerModel.Color = (color.IsEmpty ? MIPColors.GFX_DEFAULT : color);
                                    String name = layers[i].Name;
                                    if (name == null || name.Length == 0)
                                    {
                                        // An unnamed layer takes the result of Utils.Id for its
                                        // new model as its name, so Put always has a non-empty
                                        // key.
                                        name = Utils.Id(layerModel);
                                    }
                                    layerModel.Name = name;
                                    // Annotation levels are shifted by 200, so level 3 becomes
                                    // 203. Overlay layers created later default to level 100.
                                    int level = layers[i].Level + 200;
                                    // Removing any layer already stored under this name lets the
                                    // new layer replace it.
                                    Remove(name);
                                    Put(layerModel, level);

                                    // A failure while composing one layer is logged and the loop
                                    // moves on to the next layer. The failed layer stays
                                    // registered, holding whatever children were added before the
                                    // failure.
                                    try
                                    {
                                        GfxObject[] gfxObjects = layers[i].GfxObjects;
                                        ComposeGfxObjects(gfxObjects, layerModel, geometry.Size, viewGeometry);

                                        GfxText[] gfxTexts = layers[i].GfxTexts;
                                        ComposeGfxTexts(gfxTexts, layerModel, geometry.Size, viewGeometry);
                                    }
                                    catch (Exception x)
                                    {
                                        JLog.Error = x;
                                    }
                                }
                            }

                            // Runs after the annotation layers exist, so an overlay that names one
                            // of them can attach its bitmap to that layer.
                            InitializeDICOMGfx(codec, geometry.Size);
                        }
                    }
                    finally
                    {
                        this.initialized = true;
                    }
                }
            }
        }

        /// <summary>
        /// Converts each graphic object into a shape model and adds it to the destination layer;
        /// objects without coordinates are skipped. The type picks the model: SMOOTH polylines and
        /// polygons and every INTERPOLATED object become Bezier models, and POINT,
        /// rectangle-constrained 2D POLYGON, 2D IMAGE_RECTANGLE, CIRCLE and ELLIPSE get dedicated
        /// models. Anything else falls back to a 2D or 3D polyline.
        /// </summary>
        private static void ComposeGfxObjects(GfxObject[] piimGfxObjects, IGfxGeneric2DModel destination,
                                              Size imageSize, IViewGeometry viewGeometry)
        {
            int nrOfGfxObjects = (piimGfxObjects != null ? piimGfxObjects.Length : 0);
            for (int i = 0; piimGfxObjects != null && i < nrOfGfxObjects; i++)
            {
                IGfxGenericModel modelGfxObject = null;
                GfxObject gfxObject = piimGfxObjects[i];
                int nrOfDimensions = gfxObject.Dimensions; /* 2 or 3 */
                float[] coords = gfxObject.Coordinates;
                if (coords != null)
                {
                    // Integer division of the flat coordinate array, so 10 values in 2D give 5
                    // points.
                    int nrOfPoints = coords.Length / nrOfDimensions;
                    String type = gfxObject.Type; /* DICOM specific */
                    String constraint = gfxObject.Constraint; /* DICOM specific */
                    bool closed = false;
                    if (type != null)
                    {
                        if (Compare.EqualsIgnoreCase(type, "POLYLINE"))
                        {
                            // A polyline whose last point repeats its first is closed and the
                            // duplicate is dropped, so 5 points with matching ends become a closed
                            // 4-point shape.
                            closed = IsClosedAccordingToDicom(coords, (nrOfDimensions == 2));
                            if (closed)
                            {
                                nrOfPoints--;
                            }
                            if (Compare.EqualsIgnoreCase("SMOOTH", gfxObject.InterpolationMethod))
                            {
                                modelGfxObject = CreateBezier(nrOfPoints, nrOfDimensions == 2);
                            }
                        }
                        else if (Compare.EqualsIgnoreCase(type, "INTERPOLATED"))
                        {
                            closed = IsClosedAccordingToDicom(coords, (nrOfDimensions == 2));
                            if (closed)
                            {
                                nrOfPoints--;
                            }
                            modelGfxObject = CreateBezier(nrOfPoints, nrOfDimensions == 2);
                        }
                        else if (Compare.EqualsIgnoreCase(type, "ANGLE"))
                        {
                            
                        }
                        else if (Compare.EqualsIgnoreCase(type, "POINT"))
                        {
                            if (nrOfDimensions == 2)
                            {
                                modelGfxObject = new GfxPointModel();
                            }
                            else
                            {
                                modelGfxObject = new GfxPoint3DModel();
                            }
                        }
                        else if (Compare.EqualsIgnoreCase(type, "CONTOUR"))
                        {
                            // A contour is closed but keeps every one of its points, and it falls
                            // through to the polyline model below.
                            closed = true;
                        }
                        else if (Compare.EqualsIgnoreCase(type, "POLYGON"))
                        {
                            closed = true;
                            // The rectangle constraint yields a rectangle model only in 2D; a 3D
                            // one falls back to a closed 3D polyline.
                            if (constraint != null && Compare.EqualsIgnoreCase(constraint, "RECTANGLE"))
                            {
                                if (nrOfDimensions == 2)
                                {
                                    modelGfxObject = new GfxRectangleModel();
                                }
                            }
                            else if (Compare.EqualsIgnoreCase("SMOOTH", gfxObject.InterpolationMethod))
                            {
                                modelGfxObject = CreateBezier(nrOfPoints, nrOfDimensions == 2);
                            }
                        }
                        else if (Compare.EqualsIgnoreCase(type, "IMAGE_RECTANGLE")) /* DICOM specific */
                        {
                            closed = true;
                            if (nrOfDimensions == 2)
                            {
                                GfxImageModel imageModel = new GfxImageModel();
                                // The image data and its size come from the object itself, while
                                // its coordinates are filled in later like any other 2D shape.
                                imageModel.SetImage(gfxObject.ImageData, gfxObject.ImageSize);
                                imageModel.PreserveAspectRatio = gfxObject.PreserveImageAspectRatio;
                                imageModel.Interpolated = gfxObject.ImageInterpolated;
                                modelGfxObject = imageModel;
                            }
                        }
                        else if (Compare.EqualsIgnoreCase(type, "CIRCLE"))
                        {
                            closed = true;
                            if (nrOfDimensions == 2)
                            {
                                modelGfxObject = new GfxCircleModel();
                            }
                            else
                            {
                                // This exception leaves ComposeGfxObjects and is caught per layer
                                // in Initialize. The remaining objects and the texts of that layer
                                // are then not composed.
                                throw new NotImplementedException("3D circle");
                            }
                        }
                        else if (Compare.EqualsIgnoreCase(type, "ELLIPSE"))
                        {
                            closed = true;
                            if (nrOfDimensions == 2)
                            {
                                modelGfxObject = new GfxEllipseModel();
                            }
                            else
                            {
                                throw new NotImplementedException("3D ellipse");
                            }
                        }
                    }
                    // Reached for a null or unknown type, ANGLE, CONTOUR, a non-smooth POLYLINE or
                    // POLYGON, and for 3D rectangles or image rectangles.
                    if (modelGfxObject == null)
                    {
                        if (nrOfDimensions == 2)
                        {
                            modelGfxObject = new GfxPolyLineModel(nrOfPoints);
                        }
                        else
                        {
                            modelGfxObject = new GfxPolyLine3DModel(nrOfPoints);
                        }
                    }

                    modelGfxObject.Closed = closed;

                    Color color = gfxObject.Color;
                    // An empty color keeps the model's own default.
                    if (!color.IsEmpty)
                    {
                        modelGfxObject.Color = color;
                    }

                    String lineStyle = gfxObject.LineStyle;
                    if (lineStyle != null)
                    {
                        // Unrecognised style names leave the model's default dash style.
                        if (Compare.EqualsIgnoreCase(lineStyle, "SOLID"))
                        {
                            modelGfxObject.LineStyle = DashStyle.Solid;
                        }
                        else if (Compare.EqualsIgnoreCase(lineStyle, "DOTTED"))
                        {
                            modelGfxObject.LineStyle = DashStyle.Dot;
                        }
                        else if (Compare.EqualsIgnoreCase(lineStyle, "DASHED"))
                        {
                            modelGfxObject.LineStyle = DashStyle.Dash;
                        }
                        else if (Compare.EqualsIgnoreCase(lineStyle, "DASHEDDOTTED"))
                        {
                            modelGfxObject.LineStyle = DashStyle.DashDot;
                        }
                    }

                    modelGfxObject.BeginPointStyle = gfxObject.BeginPointStyle;
                    modelGfxObject.EndPointStyle = gfxObject.EndPointStyle;


                    modelGfxObject.LineWidth = gfxObject.LineWidth;

                    modelGfxObject.ControlMarker = gfxObject.Marker;

                    if (gfxObject.Filled)
                    {
                        Color fillColor = gfxObject.FillColor;
                        if (fillColor.IsEmpty)
                        {
                            // A filled object with no fill color gets the model's current color at
                            // alpha 127, about half transparent.
                            fillColor = Color.FromArgb(127, modelGfxObject.Color);
                        }
                        modelGfxObject.FillColor = fillColor;
                    }

                    if (nrOfDimensions == 2)
                    {
                        GfxGeneric2DModel gfxObjModel = modelGfxObject as GfxGeneric2DModel;
                        gfxObjModel.ImageRelative = gfxObject.ImageRelative;
                        if (gfxObject.ImageRelative)
                        {
                            // Rewrites the coordinate array in place with the converter's values
                            // before points are built from it.
                            Normalize(coords, imageSize);
                        }

                        // Only the first nrOfPoints pairs are read, so the repeated end point of a
                        // closed polyline is left out.
                        PointF[] points = new PointF[nrOfPoints];
                        for (int j = 0; j < nrOfPoints; j++)
                        {
                            int index = j * 2;
                            points[j] = new PointF(coords[index + 0], coords[index + 1]);
                        }

                        gfxObjModel.Coords = points;
                    }
                    else
                    {
                        // 3D coordinates are never converted. They are stored as given, together
                        // with the scene's view geometry, which is null when there is no scene.
                        GfxGeneric3DModel gfxObjModel = modelGfxObject as GfxGeneric3DModel;
                        Point3F[] points = new Point3F[nrOfPoints];
                        for (int j = 0; j < nrOfPoints; j++)
                        {
                            int index = j * 3;
                            Point3F p = new Point3F(coords[index + 0], coords[index + 1], coords[index + 2]);
                            points[j] = p;
                        }
                        gfxObjModel.Coords = points;
                        gfxObjModel.ViewGeometry = viewGeometry;
                    }

                    modelGfxObject.Visible = gfxObject.Visible;

                    destination.AddChild(modelGfxObject);
                }
            }
        }

        /// <summary>
        /// Converts each text item into a model and adds it to the destination. With both a box and
        /// an anchor it builds a text box plus a separate arrow; with only a box it builds a text
        /// box. With only an anchor it builds a 2D arrow carrying the text, a plain string at the
        /// anchor, or a 3D string. With neither it builds a string at the origin. Text, font and
        /// colors are then applied through IGfxStringModel.
        /// </summary>
        private static void ComposeGfxTexts(GfxText[] piimGfxTexts, IGfxGeneric2DModel destination,
                                            Size imageSize, IViewGeometry viewGeometry)
        {
            int nrOfGfxTextObjects = (piimGfxTexts != null ? piimGfxTexts.Length : 0);
            for (int j = 0; piimGfxTexts != null && j < nrOfGfxTextObjects; j++)
            {
                IGfxGenericModel modelGfxObject;
                GfxText gfxText = piimGfxTexts[j];
                String text = gfxText.Text;
                Box box = gfxText.TextBox;
                Anchor anchor = gfxText.TextAnchor;

                if (anchor != null && box != null)
                {
                    PointF p1 = box.TopLeftHandCorner;
                    PointF p2 = box.BottomRightHandCorner;

                    /* Make sure p1 is top left and p2 bottom right */
                    if (p1.X > p2.X)
                    {
                        float tmp = p1.X;
                        p1.X = p2.X;
                        p2.X = tmp;
                    }
                    if (p1.Y > p2.Y)
                    {
                        float tmp = p1.Y;
                        p1.Y = p2.Y;
                        p2.Y = tmp;
                    }

                    // The corners are sorted before conversion, but GetTextDirection reads the box
                    // itself, so the original corner order still decides the text direction.
                    if (box.ImageRelative)
                    {
                        Normalize(ref p1, imageSize);
                        Normalize(ref p2, imageSize);
                    }
                    GfxTextBoxModel gfxText2DModel = new GfxTextBoxModel(p1, p2);
                    ThreeState state = box.RotatedTextAllowed;
                    // An undefined three-state value uses the class default rather than false.
                    if (state.IsDefined)
                    {
                        gfxText2DModel.AllowRotation = box.RotatedTextAllowed.IsTrue;
                    }
                    else
                    {
                        gfxText2DModel.AllowRotation = GfxTextBoxModel.AllowRotationByDefault;
                    }
						  
                    gfxText2DModel.TextDirection = GetTextDirection(box);

                    // Only the horizontal placement comes from the box; the text is always
                    // vertically centred.
                    if (box.Alignment == StringAlignment.Far)
                    {
                        gfxText2DModel.Alignment = ContentAlignment.MiddleRight;
                    }
                    else if (box.Alignment == StringAlignment.Near)
                    {
                        gfxText2DModel.Alignment = ContentAlignment.MiddleLeft;
                    }
                    else
                    {
                        gfxText2DModel.Alignment = ContentAlignment.MiddleCenter;
                    }
                    gfxText2DModel.ImageRelative = box.ImageRelative;

                    modelGfxObject = gfxText2DModel;

                    if (anchor.Visible)
                    {
                        /* Add arrow part */
                        PointF a1 = new PointF(anchor.Point[0], anchor.Point[1]);
                        if (anchor.ImageRelative)
                        {
                            Normalize(ref a1, imageSize);
                        }
                        // The arrow runs from the anchor to the connection point that Util2D picks
                        // on the rectangle spanned by the sorted corners. It is added before the
                        // text box itself.
                        PointF a2 = Util2D.GetConnectionPoint(new RectangleF(p1.X, p1.Y, (p2.X - p1.X), (p2.Y - p1.Y)), a1);
                        GfxArrowModel gfxArrowModel = new GfxArrowModel(a1, a2);
                        gfxArrowModel.ImageRelative = anchor.ImageRelative;
                        destination.AddChild(gfxArrowModel);
                    }
                }
                else if (box != null)
                {
                    PointF p1 = box.TopLeftHandCorner;
                    PointF p2 = box.BottomRightHandCorner;

					 /* Make sure p1 is top left and p2 bottom right */
                    if (p1.X > p2.X)
                    {
                        float tmp = p1.X;
                        p1.X = p2.X;
                        p2.X = tmp;
                    }
                    if (p1.Y > p2.Y)
                    {
                        float tmp = p1.Y;
                        p1.Y = p2.Y;
                        p2.Y = tmp;
                    }

                    if (box.ImageRelative)
                    {
                        Normalize(ref p1, imageSize);
                        Normalize(ref p2, imageSize);
                    }
                    GfxTextBoxModel gfxText2DModel = new GfxTextBoxModel(p1, p2);
                    ThreeState state = box.RotatedTextAllowed;
                    if (state.IsDefined)
                    {
                        gfxText2DModel.AllowRotation = box.RotatedTextAllowed.IsTrue;
                    }
                    else
                    {
                        gfxText2DModel.AllowRotation = GfxTextBoxModel.AllowRotationByDefault;
                    }
                    gfxText2DModel.TextDirection = GetTextDirection(box);

                    if (box.Alignment == StringAlignment.Near)
                    {
                        gfxText2DModel.Alignment = ContentAlignment.MiddleLeft;
                    }
                    else if (box.Alignment == StringAlignment.Far)
                    {
                        gfxText2DModel.Alignment = ContentAlignment.MiddleRight;
                    }
                    else
                    {
                        gfxText2DModel.Alignment = ContentAlignment.MiddleCenter;
                    }
                    gfxText2DModel.ImageRelative = box.ImageRelative;
                    modelGfxObject = gfxText2DModel;
                }
                else if (anchor != null)
                {
                    if (anchor.Dimensions == 2)
                    {
                        PointF a1 = new PointF(anchor.Point[0], anchor.Point[1]);
                        if (anchor.ImageRelative)
                        {
                            Normalize(ref a1, imageSize);
                        }
                        if (anchor.Visible)
                        {
                            /* Add arrow part */
                            float dx = a1.X;
                            // Moves the arrow's other end 0.1 toward 0.5 on each axis, so an
                            // anchor at (0.8, 0.3) gets its other end at (0.7, 0.4).
                            if (dx > 0.5)
                            {
                                dx -= 10 * 0.01F;
                            }
                            else
                            {
                                dx += 10 * 0.01F;
                            }
                            float dy = a1.Y;
                            if (dy > 0.5)
                            {
                                dy -= 10 * 0.01F;
                            }
                            else
                            {
                                dy += 10 * 0.01F;
                            }
                            modelGfxObject = new GfxTextArrowModel(a1, new PointF(dx, dy));
                        }
                        else
                        {
                            /* Anchor point only */
                            modelGfxObject = new GfxStringModel(a1);
                        }
                        (modelGfxObject as IGfxGeneric2DModel).ImageRelative = anchor.ImageRelative;
                    }
                    else
                    {
                        // A 3D anchor becomes a 3D string carrying the view geometry;
                        // image-relative conversion is not applied to it.
                        Point3F point = new Point3F(anchor.Point[0], anchor.Point[1], anchor.Point[2]);
                        modelGfxObject = new GfxString3DModel(point);
                        (modelGfxObject as GfxString3DModel).ViewGeometry = viewGeometry;
                    }
                }
                else
                {
                    // Text with neither a box nor an anchor is placed at (0, 0).
                    modelGfxObject = new GfxStringModel(new PointF(0, 0));
                }

                if (gfxText is GfxMeasurementText)  /* DICOM specific */
                {
                    // Units are appended after a space, so the text 12.5 with units mm becomes
                    // "12.5 mm".
                    String units = (gfxText as GfxMeasurementText).Units;
                    if (units != null)
                    {
                        text += (" " + units);
                    }
                }

                modelGfxObject.Visible = gfxText.Visible;

                if (modelGfxObject is IGfxStringModel)
                {
                    (modelGfxObject as IGfxStringModel).Text = text;
                    Font font = gfxText.Font;
                    if (font != null)
                    {
                        (modelGfxObject as IGfxStringModel).Font = font;
                    }
                    Color foreColor = gfxText.ForeColor;
                    if (!foreColor.IsEmpty)
                    {
                        // The foreground color becomes the model's main color. Here and below,
                        // empty colors leave the defaults in place.
                        modelGfxObject.Color = foreColor;
                    }
                    Color backColor = gfxText.BackColor;
                    if (!backColor.IsEmpty)
                    {
                        (modelGfxObject as IGfxStringModel).TextBackColor = backColor;
                    }
                    Color shadowColor = gfxText.ShadowColor;
                    if (!shadowColor.IsEmpty)
                    {
                        (modelGfxObject as IGfxStringModel).TextShadowColor = shadowColor;
                    }
                }
                else /* should not happen */
                {
                    throw new InvalidOperationException("gfxTextModel does not implement IText");
                }
                destination.AddChild(modelGfxObject);
            }
        }

        /// <summary>
        /// Recovers the reading direction from the unsorted box corners. Reversed x alone gives
        /// Left2Bottom, reversed y alone gives Right2Top, and both or neither give Normal. For
        /// example, corners (100, 10) and (20, 50) give Left2Bottom.
        /// </summary>
        private static TextDirection GetTextDirection(Box box)
        {
            TextDirection direction;
            PointF p1 = box.TopLeftHandCorner;
            PointF p2 = box.BottomRightHandCorner;
            int dirX = 1;
            int dirY = 1;
            if (p1.X > p2.X)
            {
                dirX = -1;
            }
            if (p1.Y > p2.Y)
            {
                dirY = -1;
            }

            if ((dirX == -1) && (dirY == 1))
            {
                direction = TextDirection.Left2Bottom;
            }
            else if ((dirX == 1) && (dirY == -1))
            {
                direction = TextDirection.Right2Top;
            }
            else
            {
                direction = TextDirection.Normal;
            }
            return direction;
        }
        
        /// <summary>
        /// Looks up overlays at indices 0 to 15. Each bitmap is fitted to the image through insets
        /// and attached as the back bitmap of a layer chosen from the overlay's layer name.
        /// </summary>
        private void InitializeDICOMGfx(PIIMCodec codec, Size imageSize)
        {
            
            for (int index = 0; index < 16; index++)
            {
                Overlay overlayInfo = codec.GetOverlay(index, null);
                if (overlayInfo != null)
                {
                    OverlayBitMap bitmap = overlayInfo.Bitmap;
                    Point origin = overlayInfo.Location;
                    Size bitmapSize = bitmap.Size;
                    // The overlay origin is 1-based, so a bitmap at (1, 1) with the image's size
                    // needs no insets. Otherwise the first two insets are the origin's offsets and
                    // the last two are the remaining vertical and horizontal margins. For example,
                    // a 256x256 bitmap at origin (1, 129) in a 512x512 image gives 128, 0, 128,
                    // 256.
                    if ((origin.X != 1 || origin.Y != 1) || bitmapSize.Width != imageSize.Width
                         || bitmapSize.Height != imageSize.Height)
                    {
                        Insets insets = new Insets(origin.Y - 1, origin.X - 1, 
                                                    imageSize.Height - bitmapSize.Height - (origin.Y - 1),
                                                    imageSize.Width - bitmapSize.Width - (origin.X - 1) );
                        bitmap.Insets = insets;
                    }

                    String destName = overlayInfo.Layer;
                    IGfxLayerModel layer = null;
                    // New overlay layers default to level 100.
                    int level = 100;
                    if (destName != null)
                    {
        			     layer = this[destName];
                        if (layer != null && layer.BackBitMap != null) /* There is already a BackBitMap on this layer */
                        {
                            // A named layer that already holds a bitmap is left alone. The overlay
                            // gets its own layer at that layer's level, named with the index
                            // appended, so layer A with index 2 gives A2.
                            level = GetLevel(destName);
                            destName = (destName + index);
                            layer = null;
                        }
                    }
                    // An unnamed overlay is named after its index, for example DICOM_OVERLAY_3.
                    if (destName == null)
                    {
                        destName = ("DICOM_OVERLAY_" + index);
                    }
                    // An existing named layer without a bitmap is reused and keeps its level.
                    // Otherwise a new layer replaces anything stored under the name.
                    if (layer == null)
                    {
                        layer = new GfxLayerModel();
                        layer.Name = destName;
                        Remove(destName); /* overwrite if existing */
                        Put(layer, level);
                    }
                    layer.Name = destName;
                    layer.BackBitMap = bitmap;
                    // Overlay layers are made visible regardless of any earlier state.
                    layer.Visible = true;
                }
            }
        }

        /// <summary>
        /// Treats the array as x, y pairs and converts each pair with a DICOMCoordConverter built
        /// from the image size, writing the results back in place. It expects an even length and
        /// serves 2D data only.
        /// </summary>
        private static void Normalize(float[] coords, Size size)
        {
            DICOMCoordConverter converter = new DICOMCoordConverter(size);
            int nrOfValues = coords.Length;
            for (int i = 0; i < nrOfValues; i += 2)
            {
                float x = coords[i + 0];
                float y = coords[i + 1];
                coords[i + 0] = converter.RelX(x);
                coords[i + 1] = converter.RelY(y);
            }
        }

        /// <summary>
        /// Wraps a single point in a two-element array so the same conversion applies, then copies
        /// the result back through the reference.
        /// </summary>
        private static void Normalize(ref PointF coord, Size size) /* For 2D only */
        {
            float[] coords = new float[] { coord.X, coord.Y };
            Normalize(coords, size);
            coord.X = coords[0];
            coord.Y = coords[1];
        }

        /// <summary>
        /// The first and last points must match, and more than 6 values in 2D or 9 in 3D are
        /// required, which means at least four points. A three-point line whose ends meet is
        /// therefore not treated as closed.
        /// </summary>
        private static bool IsClosedAccordingToDicom(float[] coords, bool twoD)
        {
            int nrOfValues = coords.Length;
            if (twoD)
            {
                if (nrOfValues > 6)
                {
                    float x0 = coords[0];
                    float y0 = coords[1];
                    float x1 = coords[nrOfValues - 2]; 
                    float y1 = coords[nrOfValues - 1]; 
                    return Compare.Equals(x0, x1) && Compare.Equals(y0, y1);
                }
            }
            else
            {
                if (nrOfValues > 9)
                {
                    float x0 = coords[0];
                    float y0 = coords[1];
                    float z0 = coords[2];
                    float x1 = coords[nrOfValues - 3];
                    float y1 = coords[nrOfValues - 2];
                    float z1 = coords[nrOfValues - 1];
                    return Compare.Equals(x0, x1) && Compare.Equals(y0, y1) && Compare.Equals(z0, z1);
                }
            }
            return false;
        }

        /// <summary>
        /// Picks the 2D or 3D Bezier variant, sized for the given number of points.
        /// </summary>
        private static IGfxGenericModel CreateBezier(int nrOfPoints, bool twoD)
        {
            IGfxGenericModel model;
            if (twoD)
            {
                model = new Bezier2D(nrOfPoints);
            }
            else
            {
                model = new Bezier3D(nrOfPoints);
            }
            return model;
        }

        /// <summary>
        /// A polyline that differs from its base only in Shape, which builds a new GfxShape with 1
        /// on every read. Bezier3D does the same for 3D polylines.
        /// </summary>
        class Bezier2D : GfxPolyLineModel
        {
            public Bezier2D(int nrOfPoints) : base(nrOfPoints) { }

            public override GfxShape Shape
            {
                get
                {
                    return new GfxShape(1);
                }
            }
        }

        class Bezier3D : GfxPolyLine3DModel
        {
            public Bezier3D(int nrOfPoints) : base(nrOfPoints) { }

            public override GfxShape Shape
            {
                get
                {
                    return new GfxShape(1);
                }
            }
        }
    }
}
