using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Zentevik.EvvaVex.Private.Viewing.Display;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Chart
{
    /// <summary>
    /// Painter class provides capability to draw chart shapes
    /// </summary>
    public class Painter
    {
        /// <summary>
        /// keeps the instance of the target graphics 
        /// </summary>
        private readonly Graphics graphics;

        /// <summary>
        /// codec object for combined drawing
        /// </summary>
        private readonly GfxCodec codec;

        /// <summary>
        /// Constructor for Painter class
        /// </summary>
        /// <param name="target">Specifies the target</param>
        public Painter(Graphics target)
        {
            this.graphics = target;
        }

        /// <summary>
        /// Constructor for Painter class
        /// </summary>
        /// <param name="target">Specifies the target</param>
        /// <param name="layer">Specifies the layer name</param>
        /// <param name="layerLevel">Specifies the layer level</param>
        /// <param name="normalized">Specifies whether normalized</param>
        public Painter(IDataObject target, string layer, int layerLevel, bool normalized)
        {
            // Without a layer name the codec keeps its own active layer; level and colour are then
            // not set either.
            this.codec = new GfxCodec(target) { Normalized = normalized };
            if (layer == null)
            {
                return;
            }
            this.codec.ActiveLayerName = layer;
            this.codec.ActiveLayerLevel = layerLevel;
        }

        /// <summary>
        /// Constructor for Painter class
        /// </summary>
        /// <param name="target">Specifies the target</param>
        /// <param name="layer">Specifies the layer name</param>
        /// <param name="layerLevel">Specifies the layer level</param>
        /// <param name="layerColor">Specifies the layer color</param>
        /// <param name="normalized">Specifies whether normalized</param>
        public Painter(IDataObject target, string layer, int layerLevel, Color layerColor, bool normalized)
        {
            this.codec = new GfxCodec(target) { Normalized = normalized };
            if (layer == null)
            {
                return;
            }
            this.codec.ActiveLayerName = layer;
            this.codec.ActiveLayerLevel = layerLevel;
            this.codec.ActiveLayerColor = layerColor;
        }

        /// <summary>
        /// Constructor for Painter class
        /// </summary>
        /// <param name="codec">Specifies the codec</param>
        public Painter(GfxCodec codec)
        {
            this.codec = codec;
        }

        /// <summary>
        /// Draws a filled rectangle
        /// </summary>
        /// <param name="fillColor">Specifies the fill color</param>
        /// <param name="left">Specifies the left</param>
        /// <param name="top">Specifies the top</param>
        /// <param name="width">Specifies the width</param>
        /// <param name="height">Specifies the height</param>
        public void FillRectangle(Color fillColor, float left, float top, float width, float height)
        {
            if (this.graphics != null)
            {
                // A new brush is created on every call and disposed after the fill.
                using Brush fillBrush = DrawUtil.CreateBrush(fillColor);
                GdiGraphicsUtil.FillRectangle(this.graphics, fillBrush, left, top, width, height);
            }
            else
            {
                this.codec.DrawRectangle(null, left, top, width, height, fillColor);
            }
        }

        /// <summary>
        /// Draws a rectangle
        /// </summary>
        /// <param name="pen">Specifies the pen object</param>
        /// <param name="left">Specifies the left</param>
        /// <param name="top">Specifies the top</param>
        /// <param name="width">Specifies the width</param>
        /// <param name="height">Specifies the height</param>
        /// <param name="fillColor">Specifies the fill color</param>
        public void DrawRectangle(Pen pen, float left, float top, float width, float height, Color fillColor)
        {
            if (this.graphics != null)
            {
                if (!fillColor.IsEmpty)
                {
                    using Brush fillBrush = DrawUtil.CreateBrush(fillColor);
                    GdiGraphicsUtil.FillRectangle(this.graphics, fillBrush, left, top, width,
                                                  height);
                }
                // The outline is drawn after the fill, so the fill never covers it.
                using Pen pixelPen = PixelPen(pen);
                GdiGraphicsUtil.DrawRectangle(this.graphics, pixelPen, left, top, width, height);
            }
            else
            {
                this.codec.DrawRectangle(pen, left, top, width, height, LineCap.NoAnchor, fillColor);
            }
        }

        /// <summary>
        /// Draws a marker
        /// </summary>
        /// <param name="pen">Specifies the pen instance</param>
        /// <param name="x">Specifies the x coordinate</param>
        /// <param name="y">Specifies the y coordinate</param>
        /// <param name="marker">Specifies the marker</param>
        public void DrawMarker(Pen pen, float x, float y, LineCap marker)
        {
            if (this.graphics != null)
            {
                // The marker is sized at twice the pen width, converted from points to pixels at
                // the target DPI.
                using Pen pixelPen = PixelPen(pen);
                GdiGraphicsUtil.DrawMarker(this.graphics,
                                           (float) Resolution.PointsToPixels(pen.Width*2, graphics.DpiX),
                                           pixelPen,
                                           GdiGraphicsUtil.LineCapToMarker(marker), new PointF(x, y));
            }
            else
            {
                this.codec.DrawPoint(pen, x, y, marker);
            }
        }

        /// <summary>
        /// Draws a line
        /// </summary>
        /// <param name="pen">Specifies the pen instance</param>
        /// <param name="x1">Specifies the first x coordinate</param>
        /// <param name="y1">Specifies the first y coordinate</param>
        /// <param name="x2">Specifies the second x coordinate</param>
        /// <param name="y2">Specifies the second y coordinate</param>
        public void DrawLine(Pen pen, float x1, float y1, float x2, float y2)
        {
            if (this.graphics != null)
            {
                using Pen pixelPen = PixelPen(pen);
                GdiGraphicsUtil.DrawLine(this.graphics, pixelPen, x1, y1, x2, y2);
            }
            else
            {
                this.codec.DrawLine(pen, x1, y1, x2, y2);
            }
        }

        /// <summary>
        /// Draw a line 
        /// </summary>
        /// <param name="pen">Specifies the pen instance</param>
        /// <param name="x1">Specifies the first x coordinate</param>
        /// <param name="y1">Specifies the first y coordinate</param>
        /// <param name="x2">Specifies the second x coordinate</param>
        /// <param name="y2">Specifies the second y coordinate</param>
        /// <param name="lineCap">Specifies the line cap type</param>
        public void DrawLine(Pen pen, float x1, float y1, float x2, float y2, LineCap lineCap)
        {
            if (this.graphics != null)
            {
                using Pen pixelPen = PixelPen(pen);
                GdiGraphicsUtil.DrawLine(this.graphics, pixelPen, x1, y1, x2, y2,
                                         GdiGraphicsUtil.LineCapToMarker(lineCap),
                                         GdiGraphicsUtil.LineCapToMarker(lineCap));
            }
            else
            {
                this.codec.DrawLine(pen, x1, y1, x2, y2, lineCap);
            }
        }

        /// <summary>
        /// Draws a path
        /// </summary>
        /// <param name="fillColor">Specifies the fill color</param>
        /// <param name="contourPoints">Specifies the array of points</param>
        /// <param name="bezier">Specifies whether curve is bezier</param>
        public void FillPath(Color fillColor, PointF[] contourPoints, bool bezier)
        {
            if (this.graphics != null)
            {
                GraphicsPath gpath = new GraphicsPath();
                // A bezier contour is added as a curve, as DrawPath draws its outline.
                if (bezier)
                {
                    gpath.AddCurve(contourPoints);
                }
                else
                {
                    gpath.AddLines(contourPoints);
                }
                // Closing the figure joins the last contour point back to the first, along the
                // fill baseline.
                gpath.CloseAllFigures();
                using Brush fillBrush = DrawUtil.CreateBrush(fillColor);
                GdiGraphicsUtil.FillPath(this.graphics, fillBrush, gpath);
                gpath.Dispose();
            }
            else
            {
                this.codec.FillPath(fillColor, contourPoints, bezier);
            }
        }

        /// <summary>
        /// Draws a path
        /// </summary>
        /// <param name="pen">Specifies the pen object</param>
        /// <param name="points">Specifies the array of points</param>
        /// <param name="bezier">Specifies whether curve is bezier</param>
        public void DrawPath(Pen pen, PointF[] points, bool bezier)
        {
            if (this.graphics != null)
            {
                GraphicsPath gpath = new GraphicsPath();

                if (bezier)
                {
                    gpath.AddCurve(points);
                }
                else
                {
                    gpath.AddLines(points);
                }

                using Pen pixelPen = PixelPen(pen);
                GdiGraphicsUtil.DrawPath(this.graphics, pixelPen, gpath);
                gpath.Dispose();
            }
            else
            {
                this.codec.DrawPath(pen, points, LineCap.NoAnchor, bezier);                
            }
        }

        /// <summary>
        /// Draws a text area
        /// </summary>
        /// <param name="textArea">Specifies the TextArea to draw</param>
        /// <param name="occupiedTextRegions">
        ///     Specifies the previously occupied text regions (can be used
        ///     to prevent that two text areas overlap)
        /// </param>
        public void DrawTextArea(TextArea textArea, RectangleFList occupiedTextRegions)
        {
            if ((textArea == null) || String.IsNullOrEmpty(textArea.Text))
            {
                return;
            }
            bool objectOverlapsAlready = false;
            if (occupiedTextRegions != null)
            {
                // A text area that overlaps an earlier one is skipped and not recorded, so the
                // first area drawn keeps its place.
                if (occupiedTextRegions.Overlaps(textArea.Bounds))
                {
                    objectOverlapsAlready = true;
                }
                else
                {
                    occupiedTextRegions.AddRectWithoutOverlap(textArea.Bounds);
                }
            }
            if (!objectOverlapsAlready)
            {
                if (this.graphics != null)
                {
                    textArea.Draw(this.graphics);
                }
                else
                {
                    this.codec.DrawTextArea(textArea);
                }
            }
        }

        /// <summary>
        /// Function to get pixel pen
        /// </summary>
        /// <param name="pointsPen">Specifies the pen with a width in points</param>
        /// <returns>Pen object</returns>
        private Pen PixelPen(Pen pointsPen)
        {
            // Pen widths are held in points; on screen they are converted to pixels at the target
            // horizontal DPI. Only valid on the graphics path, since graphics is null on codec
            // painters.
            return DrawUtil.CreatePen(pointsPen.Color, pointsPen.DashStyle,
                                      (float) Resolution.PointsToPixels(pointsPen.Width, graphics.DpiX));
        }

        /// <summary>
        /// Sets whether the output of the codec is transient or not
        /// </summary>
        public bool Transient
        {
            set
            {
                if (this.codec != null)
                {
                    this.codec.Transient = value;
                }
            }
        }

        /// <summary>
        /// This method returns a Text Area
        /// </summary>
        /// <param name="text"> The text that will be inside the Text Area</param>
        /// <param name="viewSize">The size of the view</param>
        /// <param name="textDirection">The direction of the text</param>
        /// <returns>SizeF - the TextArea size</returns>
        public static SizeF GetTextArea(string text, SizeF viewSize, TextDirection textDirection)
        {
            // The unit is 1/26 of the mean of view width and height. Example: an 800 x 400 view
            // gives 600/26 ≈ 23.1 for height, and each letter takes half of that.
            float adjustFactor = (viewSize.Height + viewSize.Width) / 2 * 1 / 26;
            float letterHeight = adjustFactor / 2;
            float textSize = text.Length * letterHeight;

            // Set the Text Area size to a minimum of one letterHeight.              
            if (textSize < adjustFactor)
            {
                // A text area is never shorter than one unit, even for empty or single-letter
                // text.
                textSize = adjustFactor;
            }

            if (textDirection == TextDirection.Horizontal)
            {
                return new SizeF( textSize, adjustFactor);
            }
            else
            {
                return new SizeF( adjustFactor, textSize);
            }
        }
    }
}
