// Stand-in for the framework's text box (Display.Basic.Draw.TextArea).
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw {
	/// <summary>
	/// A text in a box: the box (Bounds), the text, its alignment along the reading direction,
	/// its direction, wrapping, colours and font. Draw paints the back colour over the box, then
	/// the text with an optional one-pixel drop shadow. Text that does not fit is drawn with a
	/// smaller font.
	/// Directions: Up, Left2Bottom and LeftRightAndDown read from top to bottom (turned 90 degrees
	/// clockwise); Down, Right2Top and RightLeftAndDown read from bottom to top; all others
	/// (Horizontal, Normal, Right) read from left to right.
	/// </summary>
	public class TextArea : ICloneable {
		private RectangleF bounds;

		public TextArea() {
			StringAlignment = StringAlignment.Center;
			TextDirection = TextDirection.Horizontal;
			ForeColor = Color.Black;
			BackColor = Color.Empty;
			ShadowColor = Color.Empty;
		}

		public RectangleF Bounds {
			get { return bounds; }
			set { bounds = value; }
		}

		public SizeF Size {
			get { return bounds.Size; }
			set { bounds.Size = value; }
		}

		public float X {
			get { return bounds.X; }
			set { bounds.X = value; }
		}

		public float Y {
			get { return bounds.Y; }
			set { bounds.Y = value; }
		}

		public float Width {
			get { return bounds.Width; }
		}

		public float Height {
			get { return bounds.Height; }
		}

		public float Right {
			get { return bounds.Right; }
		}

		public float Bottom {
			get { return bounds.Bottom; }
		}

		public string Text { get; set; }

		/// <summary>Alignment along the reading direction (Near = where reading starts).</summary>
		public StringAlignment StringAlignment { get; set; }

		public TextDirection TextDirection { get; set; }

		public bool Wrap { get; set; }

		public Color ForeColor { get; set; }

		/// <summary>Fills the box before the text is drawn; empty means no fill.</summary>
		public Color BackColor { get; set; }

		/// <summary>Colour of the text drawn one pixel down and right under it; empty means none.</summary>
		public Color ShadowColor { get; set; }

		/// <summary>The font; null means the system default font.</summary>
		public Font Font { get; set; }

		public object Clone() {
			return MemberwiseClone();
		}

		public void Draw(Graphics g) {
			if (bounds.Width <= 0 || bounds.Height <= 0) {
				return;
			}
			if (!BackColor.IsEmpty) {
				using (Brush back = new SolidBrush(BackColor)) {
					g.FillRectangle(back, bounds);
				}
			}
			if (string.IsNullOrEmpty(Text)) {
				return;
			}
			int rotation = Rotation(TextDirection);
			// The layout box in the text's own frame: a turned text runs along the box height.
			SizeF layout = rotation == 0 ? bounds.Size : new SizeF(bounds.Height, bounds.Width);
			GraphicsState state = g.Save();
			Font font = Font ?? SystemFonts.DefaultFont;
			Font fitted = null;
			try {
				g.TranslateTransform(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
				if (rotation != 0) {
					g.RotateTransform(rotation);
				}
				RectangleF box = new RectangleF(-layout.Width / 2, -layout.Height / 2, layout.Width, layout.Height);
				using (StringFormat format = new StringFormat()) {
					format.Alignment = StringAlignment;
					format.LineAlignment = StringAlignment.Center;
					format.Trimming = StringTrimming.None;
					if (!Wrap) {
						format.FormatFlags |= StringFormatFlags.NoWrap;
					}
					fitted = FitFont(g, font, box, format);
					Font use = fitted ?? font;
					g.TextRenderingHint = TextRenderingHint.AntiAlias;
					if (!ShadowColor.IsEmpty) {
						using (Brush shadow = new SolidBrush(ShadowColor)) {
							RectangleF shadowBox = box;
							shadowBox.Offset(1, 1);
							g.DrawString(Text, use, shadow, shadowBox, format);
						}
					}
					using (Brush fore = new SolidBrush(ForeColor)) {
						g.DrawString(Text, use, fore, box, format);
					}
				}
			} finally {
				g.Restore(state);
				if (fitted != null) {
					fitted.Dispose();
				}
			}
		}

		private static int Rotation(TextDirection direction) {
			if (direction == TextDirection.Up || direction == TextDirection.Left2Bottom || direction == TextDirection.LeftRightAndDown) {
				return 90;
			}
			if (direction == TextDirection.Down || direction == TextDirection.Right2Top || direction == TextDirection.RightLeftAndDown) {
				return 270;
			}
			return 0;
		}

		/// <summary>
		/// A smaller copy of the font when the text measured in the box needs more room than the
		/// box gives, else null (the font fits).
		/// </summary>
		private Font FitFont(Graphics g, Font font, RectangleF box, StringFormat format) {
			SizeF need = g.MeasureString(Text, font, new SizeF(Wrap ? box.Width : float.MaxValue, float.MaxValue), format);
			float scale = 1f;
			if (need.Width > box.Width && need.Width > 0) {
				scale = Math.Min(scale, box.Width / need.Width);
			}
			if (need.Height > box.Height && need.Height > 0) {
				scale = Math.Min(scale, box.Height / need.Height);
			}
			if (scale >= 1f) {
				return null;
			}
			// Wrapped text reflows when the font shrinks, so it is measured again at each smaller
			// size until all its lines fit the box.
			float size = font.Size;
			while (size > 1f) {
				size = Math.Max(1f, size * (Wrap ? 0.9f : scale));
				Font smaller = new Font(font.FontFamily, size, font.Style, font.Unit);
				need = g.MeasureString(Text, smaller, new SizeF(Wrap ? box.Width : float.MaxValue, float.MaxValue), format);
				if (!Wrap || (need.Width <= box.Width && need.Height <= box.Height)) {
					return smaller;
				}
				smaller.Dispose();
			}
			return new Font(font.FontFamily, 1f, font.Style, font.Unit);
		}
	}
}
