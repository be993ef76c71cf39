/*
 * Draws one chart axis inside a function area: the axis line, major and minor ticks, tick labels,
 * grid lines and a caption holding the name and units. The range, tick sampling and label
 * formatting come from Scale. Paint is the entry point. It finds the axis's low end with
 * GetAxisMinimumPosition, picks the side the ticks point to, and samples ticks. It then draws grid
 * lines, ticks and labels, and the axis line last. A Position other than the two edges that fit
 * the orientation makes the axis cross PerpendicularAxis at zero; without a PerpendicularAxis it
 * falls back to the bottom or left edge.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using FontFactory = Zentevik.EvvaVex.Private.Viewing.Display.Basic.FontFactory;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Chart
{
    public class ChartAxis : Scale
    {
        /// <summary>
        /// Which edge the axis sits on. For a horizontal axis, any value other than Bottom or Top
        /// is the zero-crossing case; for a vertical axis, any value other than Left or Right.
        /// </summary>
        private ScalePosition axisPosition = ScalePosition.Bottom;
        /// <summary>
        /// Pen for the axis line and ticks, whose colour is also used for labels and caption. When
        /// it is null, Paint skips ticks, labels, caption and axis line but still draws grid lines.
        /// </summary>
        private Pen axisPen = DrawUtil.CreatePen(Color.Black, DashStyle.Solid, 1.4f);
        /// <summary>
        /// When this is null, no grid painter is created and no grid lines are drawn.
        /// </summary>
        private Pen gridPen = DrawUtil.CreatePen(Color.Gray, DashStyle.Dot, 1.0f);
        /// <summary>
        /// Fixed at construction. Horizontal positions run left to right along X; vertical
        /// positions run bottom to top, so they are subtracted from screen Y.
        /// </summary>
        private Orientation orientation;
        private Font nameFont;
        private Font unitsFont;
        private Font tickFont;
        private TextDirection tickDirection;
        /// <summary>
        /// Rotation of the tick labels. Paint also chooses the label alignment from it.
        /// </summary>
        public TextDirection TickDirection
        {
            get
            {
                return tickDirection;
            }
            set
            {
                tickDirection = value;
            }
        }
        public Pen Pen
        {
            get { return this.axisPen; }
            set { this.axisPen = value; }
        }
        /// <summary>
        /// When true and the axis pen exists, tick labels and the caption get a shadow colour
        /// derived from the axis pen colour.
        /// </summary>
        public bool TextShadow { get; set; }
        public Pen GridPen
        {
            get { return this.gridPen; }
            set { this.gridPen = value; }
        }
        public ScalePosition Position
        {
            get { return this.axisPosition; }
            set { this.axisPosition = value; }
        }
        /// <summary>
        /// The other axis of the chart. Its Domain decides where a zero-crossing axis lies, and its
        /// location decides which end of this axis the caption goes to.
        /// </summary>
        internal ChartAxis PerpendicularAxis { get; set; }
        public string Units { get; set; }
        /// <summary>
        /// Composite format appended to the units when ExponentValue is not 1. For example, units
        /// "m" with ExponentValue 100 give "m x 100".
        /// </summary>
        private const string DEFAULT_EXPONENT_FORMAT = " x {0:G3}";
        private string exponentFormat = DEFAULT_EXPONENT_FORMAT;
        public string ExponentFormat
        {
            get { return this.exponentFormat; }
            set { this.exponentFormat = value; }
        }
        /// <summary>
        /// Created lazily on first read, so a font assigned earlier is kept and never replaced.
        /// </summary>
        public Font TickFont
        {
            get
            {
                if (this.tickFont == null)
                {
                    this.tickFont = FontFactory.Create(FontFactory.PreferredFontName, FontFactory.GetPreferredFontSize(-1),
                                                       FontStyle.Regular);
                }
                return this.tickFont;
            }
            set { this.tickFont = value; }
        }
        public Font UnitsFont
        {
            get
            {
                if (this.unitsFont == null)
                {
                    this.unitsFont = FontFactory.Create(FontFactory.PreferredFontName,
                                                        FontFactory.GetPreferredFontSize(-1), FontStyle.Regular);
                }
                return this.unitsFont;
            }
            set { this.unitsFont = value; }
        }
        public string Name { get; set; }
        /// <summary>
        /// Bold, and created with a different preferred-size argument from the tick and units
        /// fonts. It is lazily created like them.
        /// </summary>
        public Font NameFont
        {
            get
            {
                if (this.nameFont == null)
                {
                    this.nameFont = FontFactory.Create(FontFactory.PreferredFontName, FontFactory.GetPreferredFontSize(0),
                                                       FontStyle.Bold);
                }
                return this.nameFont;
            }
            set { this.nameFont = value; }
        }
        public ChartAxis(Orientation anOrientation)
        {
            this.orientation = anOrientation;
        }
        /// <summary>
        /// Returns the screen point of the axis's low end: the left end of a horizontal axis or the
        /// bottom end of a vertical one. An area with zero width or height returns its top-left
        /// corner.
        /// </summary>
        internal PointF GetAxisMinimumPosition(RectangleF functionArea)
        {
            if (Compare.Equals(functionArea.Width, 0) || Compare.Equals(functionArea.Height, 0))
            {
                return functionArea.Location;
            }
            PointF axisLocation = new PointF();
            if (this.orientation == Orientation.Horizontal)
            {
                axisLocation.X = functionArea.X;
                // Screen Y grows downward, so the bottom edge is Y + Height.
                switch (Position)
                {
                    case ScalePosition.Bottom:
                        axisLocation.Y = functionArea.Y + functionArea.Height;
                        break;
                    case ScalePosition.Top:
                        axisLocation.Y = functionArea.Y;
                        break;
                    default:
                        // Falls back to an edge when the zero crossing can't lie inside the area.
                        // No perpendicular axis, a zero-width domain (which would divide by zero
                        // below) or a domain wholly above zero gives the bottom edge; a domain
                        // wholly below zero gives the top edge.
                        if (PerpendicularAxis == null || Compare.Floats(PerpendicularAxis.Domain.Low, PerpendicularAxis.Domain.High) == 0 || PerpendicularAxis.Domain.Low > 0)
                        {
                            goto case ScalePosition.Bottom;
                        }
                        if (PerpendicularAxis.Domain.High < 0)
                        {
                            goto case ScalePosition.Top;
                        }
                        // Share of the perpendicular range below zero, times the height. A domain
                        // of -2..8 in a 100-pixel-high area gives 2/10*100 = 20, so the axis lies
                        // 20 pixels above the bottom edge. A Low of exactly 0 gives 0, which is
                        // the bottom edge.
                        float verticalPos = -PerpendicularAxis.Domain.Low/(PerpendicularAxis.Domain.High -
                                                                           PerpendicularAxis.Domain.Low)*
                                            functionArea.Height;
                        axisLocation.Y = functionArea.Y + functionArea.Height - verticalPos;
                        break;
                }
            }
            else
            {
                // A vertical axis always starts at the area's bottom; only X depends on Position.
                axisLocation.Y = functionArea.Y + functionArea.Height;
                switch (Position)
                {
                    case ScalePosition.Left:
                        axisLocation.X = functionArea.X;
                        break;
                    case ScalePosition.Right:
                        axisLocation.X = functionArea.X + functionArea.Width;
                        break;
                    default:
                        // Same fallbacks as in the horizontal case, mapped to the Left and Right
                        // edges.
                        if (PerpendicularAxis == null || Compare.Floats(PerpendicularAxis.Domain.Low, PerpendicularAxis.Domain.High) == 0 || PerpendicularAxis.Domain.Low > 0)
                        {
                            goto case ScalePosition.Left;
                        }
                        if (PerpendicularAxis.Domain.High < 0)
                        {
                            goto case ScalePosition.Right;
                        }
                        // For example, a domain of -5..15 over a 200-pixel width gives 5/20*200 =
                        // 50, so the axis sits 50 pixels right of the left edge.
                        float horizontalPos = -PerpendicularAxis.Domain.Low/(PerpendicularAxis.Domain.High -
                                                                             PerpendicularAxis.Domain.Low)*
                                              functionArea.Width;
                        axisLocation.X = functionArea.X + horizontalPos;
                        break;
                }
            }
            return axisLocation;
        }
        /// <summary>
        /// Draws grid lines on their own layer, below the axis layer that holds ticks, labels and
        /// the axis line. Nothing is drawn for an empty area, an empty domain, or when both pens
        /// are null; without an axis pen only the grid is drawn.
        /// </summary>
        internal void Paint(IDataObject ps, Graphics graphics, RectangleF functionArea, RectangleF chartArea, bool normalized)
        {
            if (Compare.Equals(functionArea.Width, 0) || Compare.Equals(functionArea.Height, 0) ||
                Compare.Equals(chartArea.Width, 0) || Compare.Equals(chartArea.Height, 0) ||
                Domain.IsEmpty)
            {
                return;
            }
            if (this.Pen == null && this.GridPen == null)
            {
                return; //nothing to draw
            }
            // With a data object, axis and grid are drawn into separate named layers at their
            // level constants; without one, both painters draw straight onto graphics. Both stay
            // Transient until every element is drawn and are reset at the end of this method.
            Painter painter = ps != null ? new Painter(ps, "ChartAxisLayer", ChartConstants.AXIS_LAYER_LEVEL, normalized) : new Painter(graphics);
            painter.Transient = true;
            Painter gridPainter = null;
            if (this.GridPen != null)
            {
                gridPainter = ps != null ? new Painter(ps, "ChartGridLayer", ChartConstants.GRID_LAYER_LEVEL, normalized) : new Painter(graphics);
                gridPainter.Transient = true;
            }

            PointF axisLocation = GetAxisMinimumPosition(functionArea);
            // +1 points ticks down (horizontal) or right (vertical); -1 points them up or left.
            float tickDirectionSign;
            float axisLength;
            if (this.orientation == Orientation.Horizontal)
            {
                axisLength = functionArea.Width;
                switch (Position)
                {
                    case ScalePosition.Bottom:
                        tickDirectionSign = +1;
                        break;
                    case ScalePosition.Top:
                        tickDirectionSign = -1;
                        break;
                    default:
                        // Repeats the fallbacks of GetAxisMinimumPosition, so ticks on an edge
                        // point out of the area. A horizontal axis crossing at zero points its
                        // ticks down.
                        if (PerpendicularAxis == null || Compare.Floats(PerpendicularAxis.Domain.Low, PerpendicularAxis.Domain.High) == 0 || PerpendicularAxis.Domain.Low > 0)
                        {
                            goto case ScalePosition.Bottom;
                        }
                        if (PerpendicularAxis.Domain.High < 0)
                        {
                            goto case ScalePosition.Top;
                        }
                        tickDirectionSign = +1;
                        break;
                }
            }
            else
            {
                axisLength = functionArea.Height;
                switch (Position)
                {
                    case ScalePosition.Left:
                        tickDirectionSign = -1;
                        break;
                    case ScalePosition.Right:
                        tickDirectionSign = +1;
                        break;
                    default:
                        // A vertical axis crossing at zero points its ticks left, the same as the
                        // Left edge.
                        if (PerpendicularAxis == null || Compare.Floats(PerpendicularAxis.Domain.Low, PerpendicularAxis.Domain.High) == 0 || PerpendicularAxis.Domain.Low > 0)
                        {
                            goto case ScalePosition.Left;
                        }
                        if (PerpendicularAxis.Domain.High < 0)
                        {
                            goto case ScalePosition.Right;
                        }
                        tickDirectionSign = -1;
                        break;
                }
            }
            // Formats both domain ends and keeps the larger width and height as the size of every
            // tick label. Labels between the ends are not measured.
            string endLabel = FormatFull(this.TickLabelFormat, Domain.High);
            SizeF tickMaxSize = Painter.GetTextArea(endLabel, functionArea.Size, this.tickDirection);
            endLabel = FormatFull(this.TickLabelFormat, Domain.Low);
            SizeF tickMinSize = Painter.GetTextArea(endLabel, functionArea.Size, this.tickDirection);
            SizeF tickSize = new SizeF(Math.Max(tickMaxSize.Width, tickMinSize.Width), Math.Max(tickMaxSize.Height,
                                                                                               tickMinSize.Height));
            // Tick length scales with the function area's width for both orientations.
            float tickLength = functionArea.Width*ChartConstants.TICK_SIZE;
            IList<Tick> ticks;
            if (this.orientation == Orientation.Horizontal)
            {
                // Resolution is the area's pixel length when painting to a Graphics, and a fixed
                // guess otherwise. The last argument is the label extent along the axis plus 10%;
                // labels 40 wide give 44 on a horizontal axis.
                ticks = this.SampleForDisplay(axisLength, graphics != null ? (int) functionArea.Width : ChartConstants.DefaultResolutionGuess,
                                              tickSize.Width*1.1f);
            }
            else
            {
                ticks = this.SampleForDisplay(axisLength, graphics != null ? (int) functionArea.Height : ChartConstants.DefaultResolutionGuess,
                                              tickSize.Height*1.1f);
            }
            // Collects the regions handed to every DrawTextArea call below, starting with the
            // caption.
            RectangleFList tickLabelRegions = new RectangleFList();
            // The caption is drawn only when the axis pen exists, because DrawNameAndUnits reads
            // axisPen.Color.
            if (this.axisPen != null)
            {
                DrawNameAndUnits(axisLocation, axisLength, painter, functionArea, chartArea, tickLabelRegions);
            }

            // One TextArea is reused for every tick label; only its text, alignment and position
            // change per tick.
            TextArea textArea = new TextArea();
            textArea.Size = tickSize;
            textArea.TextDirection = tickDirection;
            textArea.ForeColor = axisPen?.Color ?? Color.Empty;
            textArea.ShadowColor = TextShadow && axisPen != null ? ColorUtils.CreateShadowColor(axisPen.Color) : Color.Empty;
            textArea.Font = TickFont;
            for (int i = 0; i < ticks.Count; i++)
            {
                Tick tick = ticks[i];
                // Labelled ticks are major and get a grid line, a full-length tick and a label.
                // Unlabelled ticks get only a half-length tick.
                if (tick.Label != null)
                {
                    textArea.Text = tick.Label;
                    if (gridPainter != null) //draw grid
                    {
                        //assume chart grid extends in + x or y direction
                        PointF gridOrigin; //assume origin at minimum x, y
                        PointF gridEnd;
                        if (this.orientation == Orientation.Horizontal)
                        {
                            // tick.Position is the offset from the axis's low end. Vertical grid
                            // lines span the full height; horizontal ones span the full width and
                            // are measured up from Bottom.
                            gridOrigin = new PointF(functionArea.Left + tick.Position, functionArea.Y);
                            gridEnd = new PointF(gridOrigin.X, gridOrigin.Y + functionArea.Height);
                        }
                        else
                        {
                            gridOrigin = new PointF(functionArea.X, functionArea.Bottom - tick.Position);
                            gridEnd = new PointF(gridOrigin.X + functionArea.Width, gridOrigin.Y);
                        }
                        gridPainter.DrawLine(this.GridPen, gridOrigin.X, gridOrigin.Y, gridEnd.X, gridEnd.Y);

                    }
                    // Without an axis pen, major ticks produce grid lines only.
                    if (this.axisPen == null)
                    {
                        continue;
                    }
                    //draw tick
                    LineF line = new LineF();
                    if (this.orientation == Orientation.Horizontal)
                    {
                        line.X1 = axisLocation.X + tick.Position;
                        line.Y1 = axisLocation.Y;
                        line.X2 = line.X1;
                        line.Y2 = line.Y1 + tickDirectionSign*tickLength;
                    }
                    else
                    {
                        line.X1 = axisLocation.X;
                        // Subtracted because vertical positions count upward from the bottom while
                        // screen Y grows downward.
                        line.Y1 = axisLocation.Y - tick.Position;
                        line.X2 = line.X1 + tickDirectionSign*tickLength;
                        line.Y2 = line.Y1;
                    }
                    painter.DrawLine(this.axisPen, line.X1, line.Y1, line.X2, line.Y2);
                    //draw label
                    if (this.orientation == Orientation.Horizontal)
                    {
                        // For rotated labels, Near and Far swap when the ticks point the other
                        // way, and Up and Down text use opposite choices. Unrotated text is
                        // centred.
                        if(tickDirection == TextDirection.Up)
                        {
                            textArea.StringAlignment = tickDirectionSign>0?StringAlignment.Near:StringAlignment.Far;
                        }
                        else if(tickDirection == TextDirection.Down)
                        {
                            textArea.StringAlignment = tickDirectionSign>0?StringAlignment.Far:StringAlignment.Near;
                        }
                        else
                        {
                            textArea.StringAlignment = StringAlignment.Center;
                        }
                        PointF tickEnd = new PointF(axisLocation.X + tick.Position, axisLocation.Y + tickDirectionSign*tickLength);
                        // Labels of upward ticks (top edge) sit above the tick end, others below
                        // it, centred on the tick.
                        if (tickDirectionSign < 0)
                        {
                            textArea.X = tickEnd.X - textArea.Width/2;
                            textArea.Y = tickEnd.Y - textArea.Height;
                        }
                        else
                        {
                            textArea.X = tickEnd.X - textArea.Width/2;
                            textArea.Y = tickEnd.Y;
                        }
                    }
                    else
                    {
                        // Only text running Right gets Near or Far by tick side; any other
                        // direction is centred.
                        if(this.tickDirection == TextDirection.Right)
                        {
                            textArea.StringAlignment = tickDirectionSign > 0 ? StringAlignment.Near : StringAlignment.Far;
                        }
                        else
                        {
                            textArea.StringAlignment = StringAlignment.Center;
                        }
                        PointF tickEnd = new PointF(axisLocation.X + tickDirectionSign*tickLength, axisLocation.Y - tick.Position);
                        // Labels of rightward ticks (right edge) start at the tick end; others end
                        // there, centred vertically on the tick.
                        if (tickDirectionSign > 0)
                        {
                            textArea.X = tickEnd.X;
                            textArea.Y = tickEnd.Y - textArea.Height/2;
                        }
                        else
                        {
                            textArea.X = tickEnd.X - textArea.Width;
                            textArea.Y = tickEnd.Y - textArea.Height / 2;
                        }
                    }
                    painter.DrawTextArea(textArea, tickLabelRegions);
                }
                else if (this.axisPen != null)
                {
                    LineF line = new LineF();
                    if (this.orientation == Orientation.Horizontal)
                    {
                        line.X1 = axisLocation.X + tick.Position;
                        line.Y1 = axisLocation.Y;
                        line.X2 = line.X1;
                        // Minor ticks are half the major tick length and lie on the same side.
                        line.Y2 = line.Y1 + tickDirectionSign*tickLength/2;
                    }
                    else
                    {
                        line.X1 = axisLocation.X;
                        line.Y1 = axisLocation.Y - tick.Position;
                        line.X2 = line.X1 + tickDirectionSign*tickLength/2;
                        line.Y2 = line.Y1;
                    }
                    painter.DrawLine(this.axisPen, line.X1, line.Y1, line.X2, line.Y2);
                }
            }
            // The axis line is drawn after the ticks so it lies over their bases. It is skipped
            // for a zero-width pen.
            if (Pen != null && 0 < Pen.Width)
            {
                if (this.orientation == Orientation.Horizontal)
                {
                    painter.DrawLine(this.axisPen, axisLocation.X, axisLocation.Y, axisLocation.X + axisLength, axisLocation.Y);
                }
                else
                {
                    // A vertical axis runs upward from its low end, so its end Y is smaller.
                    painter.DrawLine(this.axisPen, axisLocation.X, axisLocation.Y, axisLocation.X, axisLocation.Y - axisLength);
                }
            }

            // Reset only after every element has been drawn on both layers.
            painter.Transient = false;
            if (gridPainter != null)
            {
                gridPainter.Transient = false;
            }
        }
        /// <summary>
        /// Builds the caption from Name and Units (plus any exponent) as one or two text areas near
        /// an end of the axis. It clamps them into chartArea while keeping them together and adds
        /// both to labelRegions. Requires a non-null axisPen.
        /// </summary>
        private void DrawNameAndUnits(PointF axisOrigin, float axisLength, Painter painter, RectangleF functionArea, RectangleF chartArea, RectangleFList labelRegions)
        {
            string units = Units ?? "";
            // ExponentValue comes from Scale; when it is 1, no factor is appended.
            if (ExponentValue != 1.0)
            {
                units += String.Format(this.ExponentFormat, ExponentValue);
            }
            TextArea nameUnitsArea = new TextArea();
            nameUnitsArea.Font = NameFont;
            nameUnitsArea.Text = Name;
            nameUnitsArea.ForeColor = axisPen.Color;
            nameUnitsArea.ShadowColor = TextShadow ? ColorUtils.CreateShadowColor(axisPen.Color) : Color.Empty;
            // With no name, the units become the only caption in the units font. units is then
            // cleared so no second area is made. With neither name nor units, nothing is drawn.
            if (String.IsNullOrEmpty(Name))
            {
                if (String.IsNullOrEmpty(units))
                {
                    return; //nothing to draw
                }
                nameUnitsArea.Text = units;
                nameUnitsArea.Font = UnitsFont;
                units = null;
            }

            if (this.orientation == Orientation.Horizontal)
            {
                // By default the caption goes past the axis's right end and reads upward.
                bool rightOfY = true;

                nameUnitsArea.TextDirection = TextDirection.Up;

                if (PerpendicularAxis != null)
                {
                    PointF perpLoc = PerpendicularAxis.GetAxisMinimumPosition(functionArea);
                    // If the vertical axis sits in the right quarter of the area, the caption
                    // moves left of the axis start and reads downward. For example, with area X 0
                    // and width 400 the threshold is 300, so a vertical axis at 350 moves it.
                    if (perpLoc.X > functionArea.X + functionArea.Width*3/4)
                    {
                        rightOfY = false;
                        nameUnitsArea.TextDirection = TextDirection.Down;
                    }
                }
                // Measured after the direction is final, because the size depends on the rotation.
                nameUnitsArea.Size = Painter.GetTextArea(nameUnitsArea.Text, functionArea.Size, nameUnitsArea.TextDirection);
                if (rightOfY)
                {
                    nameUnitsArea.X = axisOrigin.X + axisLength;
                    // Centred vertically on the axis line.
                    nameUnitsArea.Y = axisOrigin.Y - nameUnitsArea.Height/2;
                    nameUnitsArea.StringAlignment = StringAlignment.Far;
                }
                else
                {
                    nameUnitsArea.X = axisOrigin.X - nameUnitsArea.Width;
                    nameUnitsArea.Y = axisOrigin.Y - nameUnitsArea.Height/2;
                    nameUnitsArea.StringAlignment = StringAlignment.Near;
                }
            }
            else
            {
                bool aboveX = true;
                nameUnitsArea.TextDirection = TextDirection.Right;
                // The direction never changes here, so the size can be measured before the
                // placement check.
                nameUnitsArea.Size = Painter.GetTextArea(nameUnitsArea.Text, functionArea.Size, nameUnitsArea.TextDirection);
                if (PerpendicularAxis != null)
                {
                    PointF perpLoc = PerpendicularAxis.GetAxisMinimumPosition(functionArea);
                    // If the horizontal axis lies in the top quarter of the area, the caption goes
                    // below the axis's low end instead of above its top end. For example, with
                    // area Y 0 and height 200 the threshold is 50, so a horizontal axis at Y 40
                    // moves it.
                    if (perpLoc.Y < functionArea.Y + functionArea.Height/4)
                    {
                        aboveX = false;
                    }
                }
                if (aboveX)
                {
                    nameUnitsArea.X = axisOrigin.X - nameUnitsArea.Width/2;
                    nameUnitsArea.Y = axisOrigin.Y - axisLength - nameUnitsArea.Height;
                    nameUnitsArea.StringAlignment = StringAlignment.Near;
                }
                else
                {
                    nameUnitsArea.X = axisOrigin.X - nameUnitsArea.Width/2;
                    nameUnitsArea.Y = axisOrigin.Y;
                    nameUnitsArea.StringAlignment = StringAlignment.Near;
                }
            }
            TextArea unitsArea = null;

            if (!String.IsNullOrEmpty(units))
            {
                // The units copy the caption's position and direction, then move past the name by
                // 10% of its extent: below it for Up text, above it for Down text, to its right
                // otherwise. For example, a name 60 high reading Up puts the units 66 lower.
                unitsArea = (TextArea) nameUnitsArea.Clone();
                unitsArea.Font = UnitsFont;
                unitsArea.Text = units;
                unitsArea.Size = Painter.GetTextArea(units, functionArea.Size, unitsArea.TextDirection);
                switch (unitsArea.TextDirection)
                {
                    case TextDirection.Up:
                        unitsArea.Y += nameUnitsArea.Height*1.1f;
                        unitsArea.StringAlignment = StringAlignment.Near;
                        break;
                    case TextDirection.Down:
                        unitsArea.Y -= unitsArea.Height + nameUnitsArea.Height*0.1f;
                        unitsArea.StringAlignment = StringAlignment.Near;
                        break;
                    default:
                        unitsArea.X += nameUnitsArea.Width*1.1f;
                        unitsArea.StringAlignment = StringAlignment.Near;
                        break;
                }
            }
            float shift;
            // Clamps the name into chartArea and moves the units by the same shift. It then clamps
            // the units and moves the name by that second shift, so their spacing is kept. For
            // example, a name pushed down 5 moves the units down 5; if the units then overflow the
            // bottom by 3, both move up 3.
            switch (nameUnitsArea.TextDirection)
            {
                case TextDirection.Up:
                case TextDirection.Down:
                    shift = AdjustVertical(nameUnitsArea, chartArea);
                    if (unitsArea != null)
                    {
                        unitsArea.Y += shift;
                        shift = AdjustVertical(unitsArea, chartArea);
                        nameUnitsArea.Y += shift;
                    }
                    break;
                default:
                    shift = AdjustHorizontal(nameUnitsArea, chartArea);
                    if (unitsArea != null)
                    {
                        unitsArea.X += shift;
                        shift = AdjustHorizontal(unitsArea, chartArea);
                        nameUnitsArea.X += shift;
                    }
                    break;
            }

            painter.DrawTextArea(nameUnitsArea, labelRegions);
            painter.DrawTextArea(unitsArea, labelRegions);
        }
        /// <summary>
        /// Adjust area.Y so that area fits in chartArea
        /// </summary>
        /// <param name="area"></param>
        /// <param name="chartArea"></param>
        /// <returns>area.Y - original area.Y</returns>
        private static float AdjustVertical(TextArea area, RectangleF chartArea)
        {
            // Top is checked before bottom, so an area taller than chartArea ends flush with its
            // bottom and overhangs its top. For example, with a chart spanning 0..100, an area at
            // Y -10 with height 30 moves to 0 and returns 10.
            float originalY = area.Y;
            //check for top
            float shift = chartArea.Y - area.Y;
            if (shift > 0)
            {
                area.Y += shift;
            }
            //check for bottom
            shift = area.Bottom - chartArea.Bottom;
            if (shift > 0)
            {
                area.Y -= shift;
            }
            return area.Y - originalY;
        }
        /// <summary>
        /// Adjust area.X so that area fits in chartArea
        /// </summary>
        /// <param name="area"></param>
        /// <param name="chartArea"></param>
        /// <returns>area.X - original area.X</returns>
        private static float AdjustHorizontal(TextArea area, RectangleF chartArea)
        {
            // Left is checked before right, so an area wider than chartArea ends flush with its
            // right edge and overhangs its left.
            float originalX = area.X;
            //check for left
            float shift = chartArea.X - area.X;
            if (shift > 0)
            {
                area.X += shift;
            }
            //check for right
            shift = area.Right - chartArea.Right;
            if (shift > 0)
            {
                area.X -= shift;
            }
            return area.X - originalX;
        }
    }
}
