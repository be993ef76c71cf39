using System.Drawing;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Constants = Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Chart
{
    /// <summary>
    /// Represents an annotation for a chart.
    /// </summary>
    public class ChartAnnotation
    {
        #region Private Members

        /// <summary>
        /// Fixed at construction; null or empty text makes Paint draw nothing.
        /// </summary>
        private readonly string annotation;
        private StringAlignment alignment = StringAlignment.Center;
        private System.Drawing.Font font;
        /// <summary>
        /// Left at the enum's default value unless set.
        /// </summary>
        private Constants.TextDirection textDirection;
        /// <summary>
        /// A fraction of the chart area; the default is a full-width strip over the bottom tenth.
        /// </summary>
        private RectangleF area = new RectangleF(0.0f, 0.9f, 1.0f, 0.1f);
        private Color backColor = Color.Empty;
        private Color foreColor = Color.Silver;

        #endregion Private Members

        #region Public Properties

        /// <summary>
        /// Gets or sets the font.
        /// </summary>
        /// <value>The font.</value>
        public System.Drawing.Font Font
        {
            get
            {
                if (font == null)
                {
                    font = FontFactory.PreferredFont;
                }

                return font;
            }
            set => font = value;
        }

        /// <summary>
        /// Gets or sets the text direction
        /// </summary>
        public Constants.TextDirection TextDirection
        {
            get => textDirection;
            set => textDirection = value;
        }

        /// <summary>
        /// Gets or sets the alignment.
        /// </summary>
        /// <value>The alignment.</value>
        public StringAlignment Alignment
        {
            get => alignment;
            set => alignment = value;
        }

        /// <summary>
        /// Gets or sets the area.
        /// </summary>
        /// <value>The area.</value>
        public RectangleF Area
        {
            get => area;
            set => area = value;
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

        #endregion Public Properties

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ChartAnnotation"/> class.
        /// </summary>
        /// <param name="anAnnotation">The annotation.</param>
        public ChartAnnotation(string anAnnotation)
        {
            annotation = anAnnotation;
        }

        #endregion Constructors

        #region Internal Methods

        /// <summary>
        /// For empty text nothing is created, not even a painter.
        /// </summary>
        internal void Paint(IDataObject ps, Graphics graphics, RectangleF chartArea, bool normalized)
        {
            if (!string.IsNullOrEmpty(annotation))
            {
                Painter painter = ps != null
                                      ? new Painter(ps, "ChartAnnotationLayer", ChartConstants.ANNOTATION_LAYER_LEVEL, normalized)
                                      : new Painter(graphics);

                // E.g. a chart area of (0, 0, 800, 600) with the default area gives bounds (0,
                // 540, 800, 60) before clipping.
                PointF thePosition = new PointF(chartArea.X + Area.X * chartArea.Width,
                    chartArea.Y + Area.Y * chartArea.Height);
                SizeF theSize = new SizeF(Area.Width * chartArea.Width, Area.Height * chartArea.Height);
                TextArea textArea = new TextArea();
                // Clipped so an area reaching past 1.0 cannot draw outside the chart area.
                textArea.Bounds = RectangleF.Intersect(new RectangleF(thePosition, theSize), chartArea);
                textArea.Text = annotation;
                textArea.StringAlignment = Alignment;
                textArea.TextDirection = textDirection;
                textArea.Wrap = true;
                textArea.ForeColor = foreColor;
                textArea.BackColor = backColor;
                // The shadow is derived from the fore color at paint time, so changing ForeColor
                // also changes the shadow.
                textArea.ShadowColor = ColorUtils.CreateShadowColor(foreColor);
                textArea.Font = Font;
                painter.DrawTextArea(textArea, null);
            }
        }

        #endregion Internal Methods
    }
}
