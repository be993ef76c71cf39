using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;
using Constants = Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Chart
{
    /// <summary>
    /// A chart is composed of functions from discrete samples. The number of samples can be heterogeneous for each
    /// function.
    /// </summary>
    public class Chart
    {
        #region Private Members

        /// <summary>
        /// All areas and positions here are fractions: ChartArea of the canvas, the name area,
        /// legend position and function area of the chart area.
        /// </summary>
        private RectangleF chartArea = new RectangleF(0.0f, 0.0f, 1.0f, 1.0f);
        private Font nameFont;
        private string name = string.Empty;
        private RectangleF nameArea = new RectangleF(0.25f, 0.0f, 0.5f, 0.06f);
        private bool showLegend = true;
        private PointF legendPosition = new PointF(0.3f, 0.75f);
        private Font legendFont;
        private RectangleF functionArea = new RectangleF(0.1f, 0.1f, 0.8f, 0.8f);
        /// <summary>
        /// Color.Empty or Transparent means no fill is painted.
        /// </summary>
        private Color functionAreaBackColor = Color.Empty;
        private Color backColor = Color.Empty;
        private Color foreColor = Color.Silver;
        private ChartAxis chartAxisX;
        private ChartAxis chartAxisY;
        private IList<ChartFunction> functions;
        private IList<ChartAnnotation> annotations;

        #endregion Private members

        #region Public Properties

        /// <summary>
        /// Gets or sets the chart area.
        /// </summary>
        /// <value>The chart area.</value>
        public RectangleF ChartArea
        {
            get => chartArea;
            set => chartArea = value;
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get => name;
            set => name = value;
        }

        /// <summary>
        /// Gets or sets the name font.
        /// </summary>
        /// <value>The name font.</value>
        public Font NameFont
        {
            // The preferred font is fetched on first read and then kept; setting null makes the
            // next read fetch it again.
            get
            {
                if (nameFont == null)
                {
                    nameFont = FontFactory.PreferredFont;
                }

                return nameFont;
            }
            set => nameFont = value;
        }

        /// <summary>
        /// Gets or sets the name area.
        /// </summary>
        /// <value>The name area.</value>
        public RectangleF NameArea
        {
            get => nameArea;
            set => nameArea = value;
        }

        /// <summary>
        /// Gets or sets the function area.
        /// </summary>
        /// <value>The function area.</value>
        public RectangleF FunctionArea
        {
            get => functionArea;
            set => functionArea = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [show legend].
        /// </summary>
        /// <value><c>true</c> if [show legend]; otherwise, <c>false</c>.</value>
        public bool ShowLegend
        {
            get => showLegend;
            set => showLegend = value;
        }

        /// <summary>
        /// Gets or sets the legend position.
        /// </summary>
        /// <value>The legend position.</value>
        public PointF LegendPosition
        {
            get => legendPosition;
            set => legendPosition = value;
        }

        /// <summary>
        /// Gets or sets the legend font.
        /// </summary>
        /// <value>The legend font.</value>
        public Font LegendFont
        {
            get
            {
                if (legendFont == null)
                {
                    legendFont = FontFactory.PreferredFont;
                }

                return legendFont;
            }
            set => legendFont = value;
        }

        /// <summary>
        /// Gets the functions.
        /// </summary>
        /// <value>The functions.</value>
        public IList<ChartFunction> Functions
        {
            // Never returns null. The list is created on first access and owned by the chart,
            // which offers no setter for it.
            get
            {
                if (functions == null)
                {
                    functions = new List<ChartFunction>();
                }

                return functions;
            }
        }

        /// <summary>
        /// Gets the annotations.
        /// </summary>
        /// <value>The annotations.</value>
        public IList<ChartAnnotation> Annotations
        {
            get
            {
                if (annotations == null)
                {
                    annotations = new List<ChartAnnotation>();
                }

                return annotations;
            }
        }

        /// <summary>
        /// Gets or sets the color of the function area back.
        /// </summary>
        /// <value>The color of the function area back.</value>
        public Color FunctionAreaBackColor
        {
            get => functionAreaBackColor;
            set => functionAreaBackColor = value;
        }

        /// <summary>
        /// Gets or sets the color of the fore.
        /// </summary>
        /// <value>The color of the fore.</value>
        public Color ForeColor
        {
            get => foreColor;
            set => foreColor = value;
        }

        /// <summary>
        /// Gets or sets the color of the back.
        /// </summary>
        /// <value>The color of the back.</value>
        public Color BackColor
        {
            get => backColor;
            set => backColor = value;
        }

        /// <summary>
        /// Gets or sets the x axis that can either be horizontal or vertical.
        /// </summary>
        /// <value>The X axis.</value>
        public ChartAxis XAxis
        {
            get
            {
                if (chartAxisX == null)
                {
                    // Assigned through the setter rather than the field, so a lazily created axis
                    // is linked to the other axis once both exist.
                    XAxis = new ChartAxis(Orientation.Horizontal);
                }

                return chartAxisX;
            }
            set
            {
                chartAxisX = value;
                // Axes are linked in both directions only when both are set; assigning null leaves
                // the other axis pointing at the previous one.
                if (chartAxisY != null && chartAxisX != null)
                {
                    chartAxisY.PerpendicularAxis = chartAxisX;
                    chartAxisX.PerpendicularAxis = chartAxisY;
                }
            }
        }

        /// <summary>
        /// Gets or sets the y axis that can either be horizontal or vertical.
        /// </summary>
        /// <value>The Y axis.</value>
        public ChartAxis YAxis
        {
            get
            {
                if (chartAxisY == null)
                {
                    YAxis = new ChartAxis(Orientation.Vertical);
                }

                return chartAxisY;
            }
            set
            {
                chartAxisY = value;
                if (chartAxisY != null && chartAxisX != null)
                {
                    chartAxisY.PerpendicularAxis = chartAxisX;
                    chartAxisX.PerpendicularAxis = chartAxisY;
                }
            }
        }

        #endregion Public Properties

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Chart"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public Chart(string name)
        {
            Name = name;
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Creates the best X axis and Y axis so that all function samples are shown.
        /// </summary>
        public void CreateBestAxis()
        {
            // Returns before the axes are touched, so a chart without functions keeps any previous
            // axis domains.
            if (Functions.Count == 0)
            {
                JLog.Info = "No functions. Cannot create axis";
                return;
            }

            // Seeded with the extreme floats so the first function sets all four bounds.
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;

            foreach (ChartFunction function in Functions)
            {
                // A function without samples counts as the single point (0, 0), which pulls both
                // ranges to include zero.
                Range rangeX = new Range(0, 0);
                Range rangeY = new Range(0, 0);
                if (function.Samples != null)
                {
                    rangeX = new Range(function.MinimumX, function.MaximumX);
                    rangeY = new Range(function.MinimumY, function.MaximumY);
                }

                if (minX > rangeX.Low)
                {
                    minX = rangeX.Low;
                }

                if (maxX < rangeX.High)
                {
                    maxX = rangeX.High;
                }

                if (minY > rangeY.Low)
                {
                    minY = rangeY.Low;
                }

                if (maxY < rangeY.High)
                {
                    maxY = rangeY.High;
                }
            }

            // Only linear spans wider than 4 are widened to whole numbers, e.g. 0.3..7.6 becomes
            // 0..8. On a logarithmic axis, flooring a minimum such as 0.5 would give 0.
            if (maxX - minX > 4 && !XAxis.Logarithmic)
            {
                minX = (float)Math.Floor(minX);
                maxX = (float)Math.Ceiling(maxX);
            }

            if (maxY - minY > 4 && !YAxis.Logarithmic)
            {
                minY = (float)Math.Floor(minY);
                maxY = (float)Math.Ceiling(maxY);
            }

            // A zero span would make the scale transform divide by zero. Y is widened one unit
            // each way (5..5 becomes 4..6), while X only grows upward (3..3 becomes 3..4).
            if (maxY - minY == 0)
            {
                minY--;
                maxY++;
            }

            if (maxX - minX == 0)
            {
                maxX++;
            }

            Range theRangeX = new Range(minX, maxX);
            Range theRangeY = new Range(minY, maxY);

            // Only auto-scaled axes take the computed domain; a fixed axis keeps its own.
            if (XAxis.AutoScale)
            {
                XAxis.Position = Constants.ScalePosition.At0;
                XAxis.Domain = theRangeX;
            }

            if (YAxis.AutoScale)
            {
                YAxis.Position = Constants.ScalePosition.At0;
                YAxis.Domain = theRangeY;
            }
        }

        /// <summary>
        /// Removes all charts.
        /// </summary>
        /// <param name="presState">The presentation state.</param>
        public static void RemoveAllCharts(IDataObject presState)
        {
            // These names must match the layers the chart's painters write into, such as
            // "ChartLayer" and "ChartAnnotationLayer", or old drawings survive a repaint.
            GfxCodec codec = new GfxCodec(presState);
            codec.BeginUpdate();
            try
            {
                codec.RemoveLayer("ChartLayer");
                codec.RemoveLayer("ChartAxisLayer");
                codec.RemoveLayer("ChartGridLayer");
                codec.RemoveLayer("ChartFunctionLayer");
                codec.RemoveLayer("ChartAnnotationLayer");
            }
            finally
            {
                // Runs even if a removal throws, keeping BeginUpdate and EndUpdate paired.
                codec.EndUpdate();
            }
        }

        /// <summary>
        /// Paints the chart onto the specified graphics by taking the available chart area as reference.
        /// </summary>
        /// <param name="g">The graphics.</param>
        /// <param name="controlSize">Size of the control.</param>
        public void Paint(Graphics g, Size controlSize)
        {
            // A null presentation state makes the private overload draw directly with the
            // graphics.
            Paint(null, g, controlSize);
        }

        /// <summary>
        /// Paints the chart on the specified presentation state.
        /// </summary>
        /// <param name="ps">The presentation state.</param>
        public void Paint(IDataObject ps)
        {
            // An empty size makes the chart paint in normalized coordinates, see GetCanvasSize.
            Paint(ps, Size.Empty);
        }

        /// <summary>
        /// Paints the chart onto the specified presentation state by taking the available chart area as reference.
        /// </summary>
        /// <param name="ps">The PS.</param>
        /// <param name="canvasSize">Size of the canvas where the chart will be drawn.</param>
        public void Paint(IDataObject ps, Size canvasSize)
        {
            // Transient state is entered before the update starts and left after it ends, so the
            // two brackets nest.
            GfxCodec codec = new GfxCodec(ps);
            codec.EnterTransientState();
            codec.BeginUpdate();
            try
            {
                // Earlier chart layers are removed first, so painting again replaces the chart
                // instead of stacking copies. This call opens its own nested update on a second
                // codec.
                RemoveAllCharts(ps);
                Paint(ps, null, canvasSize);
            }
            finally
            {
                codec.EndUpdate();
                codec.LeaveTransientState();
            }
        }

        /// <summary>
        /// Gets the chart area in absolute coordinates.
        /// </summary>
        /// <param name="canvasSize">Size of the canvas.</param>
        public RectangleF GetAbsChartArea(Size canvasSize)
        {
            // The chart area is a fraction of the canvas: the default (0, 0, 1, 1) on an 800×600
            // canvas gives (0, 0, 800, 600).
            return new RectangleF(
                ChartArea.X * canvasSize.Width,
                ChartArea.Y * canvasSize.Height,
                ChartArea.Width * canvasSize.Width,
                ChartArea.Height * canvasSize.Height);
        }

        /// <summary>
        /// Gets the absolute (non normalized) function area.
        /// </summary>
        /// <param name="canvasSize">Size of the canvas.</param>
        public RectangleF GetAbsFunctionArea(Size canvasSize)
        {
            // The function area is a fraction of the chart area: the default (0.1, 0.1, 0.8, 0.8)
            // inside (0, 0, 800, 600) gives (80, 60, 640, 480).
            RectangleF chartArea = GetAbsChartArea(canvasSize);

            return new RectangleF(
                chartArea.X + FunctionArea.X * chartArea.Width,
                chartArea.Y + FunctionArea.Y * chartArea.Height,
                FunctionArea.Width * chartArea.Width,
                FunctionArea.Height * chartArea.Height);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Gets the size of the canvas.
        /// </summary>
        /// <param name="canvasSize">Size of the canvas.</param>
        /// <param name="normalized">if set to <c>true</c> [normalized].</param>
        /// <returns>The size of the canvas to normalized</returns>
        public Size GetCanvasSize(Size canvasSize, out bool normalized)
        {
            normalized = false;
            // Only a size with both sides zero counts as empty. It becomes 1×1, so every area
            // stays a fraction between 0 and 1 and the painter is told the coordinates are
            // normalized. A size with one zero side is kept as given.
            if (canvasSize.IsEmpty)
            {
                normalized = true;
                canvasSize = new Size(1, 1);
            }

            return canvasSize;
        }

        private void Paint(IDataObject ps, Graphics graphics, Size canvasSize)
        {
            // Axes are fitted before anything is measured, so axis and function painting see the
            // new domains.
            if (XAxis.AutoScale || YAxis.AutoScale)
            {
                CreateBestAxis();
            }

            bool normalized;
            canvasSize = GetCanvasSize(canvasSize, out normalized);

            // With a presentation state, drawing goes into the "ChartLayer" layer; otherwise it
            // goes straight onto the graphics.
            Painter painter = ps != null
                                  ? new Painter(ps, "ChartLayer", ChartConstants.CHART_LAYER_LEVEL, BackColor, normalized)
                                  : new Painter(graphics);

            RectangleF chartAreaF = new RectangleF(ChartArea.X * canvasSize.Width, ChartArea.Y * canvasSize.Height,
                ChartArea.Width * canvasSize.Width, ChartArea.Height * canvasSize.Height);

            RectangleF functionArea = new RectangleF(chartAreaF.X + FunctionArea.X * chartAreaF.Width,
                chartAreaF.Y + FunctionArea.Y * chartAreaF.Height,
                FunctionArea.Width * chartAreaF.Width, FunctionArea.Height * chartAreaF.Height);

            if (!BackColor.IsEmpty &&
                !BackColor.Equals(Color.Transparent))
            {
                // The back color fills the whole canvas, not only the chart area.
                painter.FillRectangle(BackColor, 0, 0, canvasSize.Width, canvasSize.Height);
            }

            if (!FunctionAreaBackColor.IsEmpty &&
                !FunctionAreaBackColor.Equals(Color.Transparent))
            {
                painter.FillRectangle(FunctionAreaBackColor, functionArea.X,
                    functionArea.Y, functionArea.Width, functionArea.Height);
            }

            if (!string.IsNullOrEmpty(Name))
            {
                TextArea textArea = new TextArea();
                // Title bounds are clipped to the chart area, so a large name area cannot draw
                // outside it.
                textArea.Bounds = RectangleF.Intersect(
                    new RectangleF(chartAreaF.X + nameArea.X * chartAreaF.Width,
                                   chartAreaF.Y + nameArea.Y * chartAreaF.Height,
                                   nameArea.Width * chartAreaF.Width,
                                   nameArea.Height * chartAreaF.Height), chartAreaF);

                textArea.Text = Name;
                textArea.Wrap = true;
                textArea.StringAlignment = StringAlignment.Center;
                textArea.ForeColor = ForeColor;
                textArea.ShadowColor = ColorUtils.CreateShadowColor(ForeColor);
                textArea.Font = NameFont;
                painter.DrawTextArea(textArea, null);
            }

            // Drawing order is background, title, axes, functions, legend, then annotations; on a
            // graphics, later items cover earlier ones.
            XAxis.Paint(ps, graphics, functionArea, chartAreaF, normalized);
            YAxis.Paint(ps, graphics, functionArea, chartAreaF, normalized);

            foreach (ChartFunction function in Functions)
            {
                function.Paint(ps, graphics, functionArea, chartAreaF, XAxis, YAxis, normalized);
            }

            if (ShowLegend)
            {
                PointF thePosition = new PointF(chartAreaF.X + LegendPosition.X * chartAreaF.Width,
                    chartAreaF.Y + LegendPosition.Y * chartAreaF.Height);

                // Draw Markers
                foreach (ChartFunction function in Functions)
                {
                    // PointF is a value type, so moving beginPosition along the row leaves
                    // thePosition at the row start.
                    PointF beginPosition = thePosition;

                    string legend = function.Name;
                    LineCap marker = function.Marker;

                    // Unnamed functions get no legend entry and take no vertical space.
                    if (!string.IsNullOrEmpty(legend))
                    {
                        SizeF textAreaSize = Painter.GetTextArea(legend, functionArea.Size,
                                                                 Constants.TextDirection.Horizontal);
                        // The sample line is a twentieth of the chart width, e.g. 32 for a chart
                        // 640 wide, drawn at half the text height.
                        PointF endPosition = new PointF(beginPosition.X + chartAreaF.Width / 20,
                                                        beginPosition.Y + textAreaSize.Height / 2);
                        PointF origin;
                        // Point-style functions get a zero-length line at the end point, so only
                        // the marker shows.
                        if (function.FunctionStyle == ChartFunction.Style.Points)
                        {
                            origin = endPosition;
                        }
                        else
                        {
                            origin = new PointF(beginPosition.X, beginPosition.Y +
                                                                 textAreaSize.Height / 2);
                        }

                        painter.DrawLine(function.Pen, origin.X, origin.Y, endPosition.X, endPosition.Y, marker);
                        beginPosition.X += chartAreaF.Width / 20;

                        // Draw Text
                        TextArea textArea = new TextArea();
                        textArea.Bounds = RectangleF.Intersect(new RectangleF(
                                                                   beginPosition, textAreaSize), chartAreaF);
                        // The leading space separates the text from the sample line.
                        textArea.Text = " " + function.Name;
                        textArea.StringAlignment = StringAlignment.Near;
                        textArea.Wrap = true;
                        textArea.ForeColor = function.Pen.Color;
                        textArea.ShadowColor = Color.Empty;
                        textArea.Font = LegendFont;
                        painter.DrawTextArea(textArea, null);

                        // The next entry goes directly below this one.
                        thePosition.Y += textAreaSize.Height;
                    }
                }
            }

            foreach (ChartAnnotation annotation in Annotations)
            {
                annotation.Paint(ps, graphics, chartAreaF, normalized);
            }
        }

        #endregion Private Methods
    }
}
