using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Zentevik.EvvaVex.Private.Viewing.Display;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Function;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Chart
{
    /// <summary>
    /// Represents a function with a range of style and marker types to be used 
    /// in chartplane.
    /// </summary>
    public class ChartFunction : SampledFunction
    {
        /// <summary>
        /// Defines the fill mode between a graph and the minimum, maximum or zero.
        /// </summary>
        public enum FillMode
        {
            None,
            ToOrigin,
            ToMinimum,
            ToMaximum
        }

        /// <summary>
        /// The interpolation method between points
        /// </summary>
        public enum Style
        {
            None,
            Bar,
            Step,
            Linear,
            Smoothed,
            Points
        }

        /// <summary>
        /// Returns the name of the function.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Returns the style of the graph
        /// </summary>
        public Style FunctionStyle
        {
            get { return functionStyle; }
            set { functionStyle = value; }
        }

        /// <summary>
        /// Default constructor for the function called chart
        /// </summary>
        public ChartFunction()
            : this(null)
        {
        }

        /// <summary>
        /// Creates a <code>Function</code> with a description.
        /// </summary>
        /// <param name="name">name of the <tt>Function</tt></param>
        public ChartFunction(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Specifies the style of the line 
        /// </summary>
        private Style functionStyle = Style.Linear;

        /// <summary>
        /// Set and get the fillmode between a graph and the minimum, maximum or zero
        /// </summary>
        public FillMode FunctionFillMode
        {
            get { return fillMode; }
            set { fillMode = value; }
        }

        /// <summary>
        /// Defines the pen used to draw the chart function.
        /// </summary>
        private Pen functionPen = Pens.Black;

        /// <summary>
        /// Defines the color of the fill.
        /// </summary>
        private Color fillColor = Color.Empty;

        /// <summary>
        /// Defines the fillmode.
        /// </summary>
        private FillMode fillMode = FillMode.ToOrigin;

        /// <summary>
        /// The types of marker available.
        /// </summary>
        private LineCap markerType = LineCap.NoAnchor;

        /// <summary>
        /// Gets and sets the linecap.
        /// </summary>
        public LineCap Marker
        {
            get { return markerType; }
            set { markerType = value; }
        }

        /// <summary>
        /// Gets and sets the fill color.
        /// </summary>
        public Color FillColor
        {
            get { return fillColor; }
            set { fillColor = value; }
        }

        /// <summary>
        /// Gets and sets the pen.
        /// </summary>
        public Pen Pen
        {
            get { return functionPen; }
            set { functionPen = value; }
        }

        /// <summary>
        /// This method initializes a ChartFunction with a sampled function
        /// </summary>
        /// <param name="sampledFunction">The sampled function</param>
        public void Initialize(SampledFunction sampledFunction)
        {
            // Existing samples are dropped first, so the result holds only the copied points;
            // samples with an equal X collapse to the last Y written.
            Clear();

            // copying the values
            for (int i = 0; i < sampledFunction.Size; i++)
            {
                PointF point = sampledFunction.Samples[i];
                this[point.X] = point.Y;
            }
        }

        /// <summary>
        /// This method checks if two ChartFunction are equal
        /// </summary>
        /// <param name="obj">The object to be compared</param>
        public override bool Equals(object obj)
        {
            bool retVal = false;
            ChartFunction other = obj as ChartFunction;

            // Ordinal comparison treats two null names as equal, so unnamed functions with the
            // same samples compare equal.
            if (other != null && string.CompareOrdinal(this.Name, other.Name) == 0 && base.Equals(obj))
            {
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Compute the hash code of a ChartFunction object (needed by recent C#
        /// compilers if Equals is overridden)
        /// </summary>
        public override int GetHashCode()
        {
            // Combines the same two parts Equals checks, so equal functions share a hash code; a
            // null name adds nothing.
            int hash = base.GetHashCode();

            if (Name != null)
            {
                hash ^= Name.GetHashCode();
            }

            return hash;
        }

        /// <summary>
        /// This is the method that handles the painting
        /// </summary>
        /// <param name="graphics"> The graphics object</param>
        /// <param name="functionArea">The area where the function will be painted</param>
        /// <param name="chartArea">The area of the chart</param>
        /// <param name="xAxis"> The xaxis</param>
        /// <param name="yAxis"> The yaxis</param>
        /// <param name="normalized">the flag true/false</param>
        /// <param name="ps">the ps object</param>
        internal void Paint(IDataObject ps, Graphics graphics, RectangleF functionArea, RectangleF chartArea, ChartAxis xAxis, 
                            ChartAxis yAxis, bool normalized)
        {
            //  paint only if the function style is set and size greater than 0
            if (this.FunctionStyle == Style.None || this.Size == 0)
            {
                // With no samples there is no first or last point to build a contour or bar from,
                // so painting stops here.
                return;
            }

            // Get horizontal and vertical domain
            Range hDomain = xAxis.Domain;
            Range vDomain = yAxis.Domain;

            if (hDomain.IsEmpty || vDomain.IsEmpty)
            {
                // An empty domain leaves nothing to map samples onto, so nothing is drawn.
                return;
            }

            // This painter is used to paint the function within the given functionArea
            Painter painter;
            if (ps != null)
            {
                // Output goes into the stored layer of the data object instead of the screen
                // whenever one is given; the graphics argument is then not used.
                painter = new Painter(ps, "ChartFunctionLayer", ChartConstants.FUNCTION_LAYER_LEVEL, normalized);
            }
            else
            {
                painter = new Painter(graphics);
            }

            // Transient is set for the whole paint and reset at the end, so every shape below is
            // emitted under the same codec setting.
            painter.Transient = true;

            // Compute where the chart x axis is
            Range yRange = yAxis.Domain;
            // Offset of the zero line from the bottom of the area, as a fraction of the domain
            // span times the height. Example: domain -10..30 and height 200 give (-10/40)*200 =
            // -50, so zero sits 50 pixels above the bottom edge.
            float baseY = (yRange.Low / (yRange.High - yRange.Low)) * functionArea.Height;

            // Transform the samples from sample coordinates to graphic coordinates
            PointF[] funcPoints = new PointF[this.Size];

            for (int j = 0; j < this.Size; ++j)
            {
                // X grows from Left to Right; Y maps Low to Bottom and High to Top, because screen
                // Y grows downward.
                funcPoints[j].X = Scale.Transform(
                    this.Samples[j].X, xAxis.Domain, new Range(functionArea.Left, functionArea.Right),
                    xAxis.Logarithmic);
                funcPoints[j].Y = Scale.Transform(
                    this.Samples[j].Y, yAxis.Domain, new Range(functionArea.Bottom, functionArea.Top),
                    yAxis.Logarithmic);
            }

            // Draw the actual line
            if (FunctionStyle == Style.Smoothed || FunctionStyle == Style.Linear)
            {
                // First the fill, if required
                if (FunctionFillMode != FillMode.None && !fillColor.IsEmpty)
                {
                    // Five extra points on each side hold the contour edge at the fill baseline
                    // and the curve ends, so a smoothed fill runs straight down to the baseline
                    // instead of curving past the ends.
                    PointF[] contourPoints = new PointF[funcPoints.Length + 10];
                    float fillFixedY = 0.0f;

                    switch (FunctionFillMode)
                    {
                        case FillMode.ToMinimum:
                            fillFixedY = functionArea.Y + functionArea.Height;
                            break;
                        case FillMode.ToMaximum:
                            fillFixedY = functionArea.Y;
                            break;
                        default:
                            // ToOrigin and any other mode fill to the zero line found from baseY.
                            fillFixedY = baseY + functionArea.Y + functionArea.Height;
                            break;
                    }

                    contourPoints[0] = new PointF(funcPoints[0].X, fillFixedY);
                    contourPoints[1] = new PointF(funcPoints[0].X, fillFixedY);
                    contourPoints[2] = new PointF(funcPoints[0].X, fillFixedY);
                    contourPoints[3] = funcPoints[0];
                    contourPoints[4] = funcPoints[0];

                    for (int j = 0; j < funcPoints.Length; ++j)
                    {
                        contourPoints[j + 5] = funcPoints[j];
                    }

                    // The loop fills indices 5 up to Length+4; these last five overwrite nothing
                    // from it and close the shape at the last sample.
                    contourPoints[contourPoints.Length - 5] = funcPoints[funcPoints.Length - 1];
                    contourPoints[contourPoints.Length - 4] = funcPoints[funcPoints.Length - 1];
                    contourPoints[contourPoints.Length - 3] = new PointF(funcPoints[funcPoints.Length - 1].X, fillFixedY);
                    contourPoints[contourPoints.Length - 2] = new PointF(funcPoints[funcPoints.Length - 1].X, fillFixedY);
                    contourPoints[contourPoints.Length - 1] = new PointF(funcPoints[funcPoints.Length - 1].X, fillFixedY);

                    painter.FillPath(this.fillColor, contourPoints, FunctionStyle == Style.Smoothed);
                }

                painter.DrawPath(Pen, funcPoints, FunctionStyle == Style.Smoothed);
            }
            else if (FunctionStyle == Style.Step)
            {
                // Create an array with additional points to make a step function
                var basePoints = new System.Collections.Generic.List<PointF>();

                for (int j = 0; j < funcPoints.Length; ++j)
                {
                    basePoints.Add(funcPoints[j]);

                    if (j + 1 < funcPoints.Length)
                    {
                        // Each step changes level halfway between two samples, so every sample
                        // sits at the centre of its flat segment.
                        float newX = funcPoints[j].X + (funcPoints[j + 1].X - funcPoints[j].X) / 2.0f;
                        basePoints.Add(new PointF(newX, funcPoints[j].Y));
                        basePoints.Add(new PointF(newX, funcPoints[j + 1].Y));
                    }
                }

                PointF[] stepPoints = basePoints.ToArray();

                // First the fill, if required
                if (FunctionFillMode != FillMode.None && !fillColor.IsEmpty)
                {
                    PointF[] contourPoints = new PointF[stepPoints.Length + 2];
                    float fillFixedY = 0.0f;

                    switch (FunctionFillMode)
                    {
                        case FillMode.ToMinimum:
                            fillFixedY = functionArea.Y + functionArea.Height;
                            break;
                        case FillMode.ToMaximum:
                            fillFixedY = functionArea.Y;
                            break;
                        default:
                            fillFixedY = baseY + functionArea.Y + functionArea.Height;
                            break;
                    }

                    contourPoints[0] = new PointF(stepPoints[0].X, fillFixedY);
                    contourPoints[contourPoints.Length - 1] = new PointF(stepPoints[stepPoints.Length - 1].X, fillFixedY);

                    for (int j = 0; j < stepPoints.Length; ++j)
                    {
                        contourPoints[j + 1] = stepPoints[j];
                    }

                    // The step outline is always straight, so this bezier flag is always false
                    // here.
                    painter.FillPath(this.fillColor, contourPoints, FunctionStyle == Style.Smoothed);
                }

                painter.DrawPath(Pen, stepPoints, false);
            }
            else if (FunctionStyle == Style.Bar)
            {
                float fillFixedY = 0.0f;

                switch (FunctionFillMode)
                {
                    case FillMode.ToMinimum:
                        fillFixedY = functionArea.Y + functionArea.Height;
                        break;
                    case FillMode.ToMaximum:
                        fillFixedY = functionArea.Y;
                        break;
                    default:
                        fillFixedY = baseY + functionArea.Y + functionArea.Height;
                        break;
                }

                // With no fill mode each bar is drawn as an outline only.
                var barColor = (FunctionFillMode == FillMode.None) ? Color.Empty : this.fillColor;

                for (int j = 0; j < funcPoints.Length; ++j)
                {
                    float leftGap;
                    float rightGap;

                    if (j > 0)
                    {
                        leftGap = funcPoints[j].X - funcPoints[j - 1].X;
                    }
                    else
                    {
                        // The first bar borrows the width of the gap to its right, the last bar
                        // the gap to its left; a function with a single sample has no neighbour, so
                        // its bar takes the width of the function area.
                        leftGap = funcPoints.Length > 1 ? funcPoints[j + 1].X - funcPoints[j].X : functionArea.Width;
                    }

                    if (j + 1 < funcPoints.Length)
                    {
                        rightGap = funcPoints[j + 1].X - funcPoints[j].X;
                    }
                    else
                    {
                        rightGap = funcPoints.Length > 1 ? funcPoints[j].X - funcPoints[j - 1].X : functionArea.Width;
                    }

                    // Each bar spans half the gap to each neighbour and runs from the sample to
                    // the fill baseline, whichever of the two is higher on screen.
                    RectangleF rect = new RectangleF(funcPoints[j].X - (leftGap / 2.0f),
                                                     Math.Min(funcPoints[j].Y, fillFixedY), (leftGap + rightGap) / 2.0f,
                                                     Math.Abs(funcPoints[j].Y - fillFixedY));

                    painter.DrawRectangle(Pen, rect.X, rect.Y, rect.Width, rect.Height, barColor);
                }
            }

            // Markers are drawn last, so they lie above fills, lines and bars.
            if (this.Marker != LineCap.NoAnchor)
            {
                for (int j = 0; j < funcPoints.Length; ++j)
                {
                    float markerX = funcPoints[j].X;
                    float markerY = funcPoints[j].Y;

                    painter.DrawMarker(Pen, markerX, markerY, Marker);
                }
            }

            painter.Transient = false;
        }
    }
}
