/*
 * Paints charts built from ChartFunction samples into bitmaps, a presentation state, a Windows
 * Forms control and a plugin. Results are checked by counting pixels of given colours, in whole
 * bitmaps or in clipped regions. Function builds a sine curve around an offset, Painted renders a
 * chart at a size and CountColor counts matching pixels, so most assertions are thresholds on
 * those counts. Some bitmaps are also saved to the run's temporary directory through
 * CodecCoreTests.TempFile. The last two tests check Scale directly: transforms between domain and
 * pixel range, and the tick lists rendered as one string by Labels.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Xunit;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Forms;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Chart;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tests {
	// WinForms under Mono is not thread safe: test classes that create controls share one collection, so they never run in parallel.
	public class ChartTests {
		/// <summary>
		/// Builds 21 samples, x = 0..20, of offset + 10·sin(x/3), so each function swings about ±10
		/// around its offset; the fill uses the line colour at alpha 96.
		/// </summary>
		static ChartFunction Function(string name, ChartFunction.Style style, ChartFunction.FillMode fill, Color color, float offset) {
			ChartFunction f = new ChartFunction(name);
			f.FunctionStyle = style;
			f.FunctionFillMode = fill;
			f.FillColor = Color.FromArgb(96, color);
			f.Pen = new Pen(color, 1);
			for (int x = 0; x <= 20; x++) {
				f[x] = offset + 10 * (float)Math.Sin(x / 3.0);
			}
			return f;
		}

		/// <summary>
		/// Paints through a Graphics onto a new bitmap of the given size; the caller owns and
		/// disposes the bitmap.
		/// </summary>
		static Bitmap Painted(Chart.Chart chart, int width, int height) {
			Bitmap bmp = new Bitmap(width, height);
			using (Graphics g = Graphics.FromImage(bmp)) {
				chart.Paint(g, bmp.Size);
			}
			return bmp;
		}

		/// <summary>
		/// Visits every pixel of the bitmap with one GetPixel call each and counts those that
		/// satisfy match.
		/// </summary>
		static int CountColor(Bitmap bmp, Func<Color, bool> match) {
			int n = 0;
			for (int y = 0; y < bmp.Height; y++) {
				for (int x = 0; x < bmp.Width; x++) {
					if (match(bmp.GetPixel(x, y))) {
						n++;
					}
				}
			}
			return n;
		}

		[Fact]
		public void PaintsFunctionsOfEveryStyleWithAxesLegendAndAnnotation() {
			Chart.Chart chart = new Chart.Chart("Styles");
			chart.BackColor = Color.White;
			chart.Functions.Add(Function("bar", ChartFunction.Style.Bar, ChartFunction.FillMode.ToMinimum, Color.Blue, 0));
			chart.Functions.Add(Function("step", ChartFunction.Style.Step, ChartFunction.FillMode.ToOrigin, Color.Green, 20));
			chart.Functions.Add(Function("linear", ChartFunction.Style.Linear, ChartFunction.FillMode.ToMaximum, Color.Red, 40));
			chart.Functions.Add(Function("smooth", ChartFunction.Style.Smoothed, ChartFunction.FillMode.None, Color.Magenta, 60));
			ChartFunction points = Function("points", ChartFunction.Style.Points, ChartFunction.FillMode.None, Color.Orange, 80);
			points.Marker = LineCap.RoundAnchor;
			chart.Functions.Add(points);
			ChartAnnotation note = new ChartAnnotation("an annotation");
			note.Area = new RectangleF(0.6f, 0.02f, 0.35f, 0.1f);
			note.ForeColor = Color.Black;
			chart.Annotations.Add(note);
			chart.LegendPosition = new PointF(0.12f, 0.91f);
			using (Bitmap bmp = Painted(chart, 400, 300)) {
				bmp.Save(CodecCoreTests.TempFile("chart-styles.png"), ImageFormat.Png);
				// Offsets 0 to 80 with amplitude 10 give samples from about -10 to 90, and the Y
				// axis domain is expected to be exactly -10..90.
				Assert.Equal(new Range(-10, 90), chart.YAxis.Domain);
				Assert.True(CountColor(bmp, c => c.B > 200 && c.R < 100 && c.G < 100) > 50);
				// This predicate matches the orange point markers (R 255, G 165, B 0).
				Assert.True(CountColor(bmp, c => c.R > 200 && c.G > 100 && c.B < 60) > 10);
				// The legend position (0.12, 0.91) of 400x300 is (48, 273); the strip from x 70 to
				// 110 and y 272 to 286 is expected to hold blue, the bar function's colour.
				using (Bitmap legend = bmp.Clone(new RectangleF(70, 272, 40, 14), bmp.PixelFormat)) {
					Assert.True(CountColor(legend, c => c.B > 150 && c.R < 100 && c.G < 100) > 5);
				}
			}
		}
			[Fact]
		public void PaintsABarChartOfOneSample() {
			Chart.Chart chart = new Chart.Chart(null);
			ChartFunction bar = Function("one", ChartFunction.Style.Bar, ChartFunction.FillMode.ToMinimum, Color.Blue, 0);
			// Clear drops all 21 samples, so the bar chart holds a single sample, 7 at x = 3.
			bar.Clear();
			bar[3] = 7;
			chart.Functions.Add(bar);
			using (Bitmap bmp = Painted(chart, 200, 150)) {
				Assert.True(CountColor(bmp, c => c.B > 200 && c.R < 100 && c.G < 100) > 50);
			}
		}

		[Fact]
		public void PaintsTheGridOfAnAxisWithoutAPen() {
			Chart.Chart chart = LineChart();
			chart.BackColor = Color.White;
			// The line function is blue, so red pixels can come only from the grid pen once the
			// axis pen is null.
			chart.XAxis.Pen = null;
			chart.XAxis.GridPen = new Pen(Color.Red, 1);
			using (Bitmap bmp = Painted(chart, 400, 300)) {
				Assert.True(CountColor(bmp, c => c.R > 200 && c.G < 100 && c.B < 100) > 100);
			}
		}

		[Fact]
		public void AxesThatFallBackToTheTopAndRightEdgesLabelOutsideThePlot() {
			// Every sample lies left of and below zero, so the X axis falls back to the top edge of the
			// function area (40,30 320x240) and the Y axis to its right edge.
			Chart.Chart chart = new Chart.Chart(null);
			chart.BackColor = Color.White;
			chart.ShowLegend = false;
			ChartFunction f = Function("negative", ChartFunction.Style.Linear, ChartFunction.FillMode.None, Color.Blue, -30);
			f.Clear();
			for (int x = -25; x <= -5; x++) {
				f[x] = -30 + 10 * (float)Math.Sin(x / 3.0);
			}
			chart.Functions.Add(f);
			using (Bitmap bmp = Painted(chart, 400, 300)) {
				bmp.Save(CodecCoreTests.TempFile("chart-top-right-axes.png"), ImageFormat.Png);
				Func<Color, bool> dark = c => c.R < 100 && c.G < 100 && c.B < 100;
				// The function area, inset by a few pixels, must hold no dark pixel; the blue line
				// does not count as dark, so labels of both axes have to lie outside the area.
				using (Bitmap plot = bmp.Clone(new RectangleF(42, 33, 315, 235), bmp.PixelFormat)) {
					Assert.Equal(0, CountColor(plot, dark));
				}
				// Band above the function area's top edge at y = 30.
				using (Bitmap above = bmp.Clone(new RectangleF(40, 0, 320, 28), bmp.PixelFormat)) {
					Assert.True(CountColor(above, dark) > 20);
				}
				// Band from x = 363 to 400, right of the function area's right edge at 40 + 320 =
				// 360.
				using (Bitmap right = bmp.Clone(new RectangleF(363, 30, 37, 240), bmp.PixelFormat)) {
					Assert.True(CountColor(right, dark) > 20);
				}
			}
		}

		[Fact]
		public void PaintsChartLayersIntoAPresentationStateAndRemovesThem() {
			IDataObject image = DICOMCodec.CreateHierarchicalDataObject("Image", null);
			DICOMCodec imageCodec = new DICOMCodec(image);
			imageCodec.SOPInstanceUID = "1.1";
			imageCodec.SOPClassUID = "1.2.840.10008.5.1.4.1.1.4";
			imageCodec.SeriesInstanceUID = "9.9";
			imageCodec.StudyInstanceUID = "1.2.3";
			imageCodec.Size = new Size(64, 32);
			IDataObject ps = PresentationCodec.CreatePresentationstate(image);
			Chart.Chart chart = LineChart();
			chart.BackColor = Color.White;
			chart.Annotations.Add(new ChartAnnotation("note"));
			// Both Paint overloads write into the same state; the five layers checked next show
			// that painting a second time adds no layers.
			chart.Paint(ps);
			chart.Paint(ps, new Size(64, 32));
			GfxCodec gfx = new GfxCodec(ps);
			string[] layers = { "ChartLayer", "ChartGridLayer", "ChartFunctionLayer", "ChartAxisLayer", "ChartAnnotationLayer" };
			foreach (string layer in layers) {
				Assert.True(gfx.HasLayer(layer), layer);
			}
			Assert.Equal(5, gfx.NrOfLayers);
			Assert.True(gfx.NrOfGfxObjects > 0);
			// RemoveAllCharts is expected to leave no gfx layer at all, checked through a new
			// GfxCodec on the state.
			Chart.Chart.RemoveAllCharts(ps);
			Assert.Equal(0, new GfxCodec(ps).NrOfLayers);
		}

		static Chart.Chart LineChart() {
			Chart.Chart chart = new Chart.Chart("Line");
			chart.Functions.Add(Function("linear", ChartFunction.Style.Linear, ChartFunction.FillMode.None, Color.Blue, 0));
			return chart;
		}

		[Fact]
		public void ChartControlInAFormPaintsItsChartOverItsBackColor() {
			using (Form form = new Form()) {
				form.ClientSize = new Size(320, 240);
				ChartControl control = new ChartControl(LineChart());
				control.Dock = DockStyle.Fill;
				form.Controls.Add(control);
				form.Show();
				// Lets the shown form process its pending messages before DrawToBitmap runs.
				Application.DoEvents();
				using (Bitmap bmp = new Bitmap(control.Width, control.Height)) {
					control.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
					bmp.Save(CodecCoreTests.TempFile("chart-control.png"), ImageFormat.Png);
					Assert.True(CountColor(bmp, c => c.B > 200 && c.R < 100 && c.G < 100) > 50);
					// A corner pixel is expected in Beige, a colour LineChart never sets, so it
					// comes from the control behind the chart.
					Assert.Equal(Color.Beige.ToArgb(), bmp.GetPixel(2, 2).ToArgb());
				}
			}
		}

		[Fact]
		public void ChartPluginPrintsItsChart() {
			AbstractChartPlugin plugin = new AbstractChartPlugin();
			plugin.Chart = LineChart();
			plugin.ClientSize = new Size(200, 150);
			using (Bitmap bmp = new Bitmap(200, 150)) {
				using (Graphics g = Graphics.FromImage(bmp)) {
					plugin.Print(new RenderEventArgs(g), Color.Empty);
				}
				Assert.True(CountColor(bmp, c => c.B > 200 && c.R < 100 && c.G < 100) > 50);
			}
		}
			/// <summary>
			/// Renders ticks as "label@position" joined by spaces, with "-" for a tick without a
			/// label, so one string compares a whole tick list.
			/// </summary>
			static string Labels(System.Collections.Generic.IList<Scale.Tick> ticks) {
			System.Collections.Generic.List<string> labels = new System.Collections.Generic.List<string>();
			foreach (Scale.Tick t in ticks) {
				labels.Add(t.Label == null ? "-" : t.Label + "@" + t.Position);
			}
			return string.Join(" ", labels);
		}

		[Fact]
		public void ScaleTransformsBothWaysAndSamplesTicksWithAnExponent() {
			// Linear: 5 of 0..10 maps to 50 of 0..100. Logarithmic: 100 lies two of the three
			// decades into 1..1000, so it maps to 2/3 of 300 = 200, and back again.
			Assert.Equal(50f, Scale.Transform(5, new Range(0, 10), new Range(0, 100), false), 3);
			Assert.Equal(5f, Scale.InverseTransform(50, new Range(0, 10), new Range(0, 100), false), 3);
			Assert.Equal(200f, Scale.Transform(100, new Range(1, 1000), new Range(0, 300), true), 3);
			Assert.Equal(100f, Scale.InverseTransform(200, new Range(1, 1000), new Range(0, 300), true), 2);

			Scale linear = new Scale(new Range(0, 100000), 1, false);
			// 0..100000 over 500 pixels is labelled in units of ExponentValue 100: a major tick
			// every 100 pixels steps 20000, shown as 200, up to 1000 at pixel 500.
			string ticks = Labels(linear.SampleForDisplay(500, 10, 0));
			Assert.Equal(100f, linear.ExponentValue);
			Assert.Equal("0@0 200@100 400@200 600@300 800@400 1000@500", ticks);

			Scale log = new Scale(new Range(1, 1000), 1, false);
			log.Logarithmic = true;
			// The decades 1, 10, 100 and 1000 fall 100 pixels apart, followed by 24 ticks without
			// labels.
			Assert.Equal("1@0 10@100 100@200 1000@300" + string.Concat(System.Linq.Enumerable.Repeat(" -", 24)), Labels(log.SampleForDisplay(300, 10, 0)));
			// Setting a reversed domain, 2 to 1, throws.
			Assert.Throws<ArgumentException>(() => log.Domain = new Range(2, 1));
		}

		[Fact]
		public void ScaleRoundsTheMajorStepUpToKeepLabelsApart() {
			// 60 pixel labels on 100 pixels for 0..100 ask for a step of 66: 50 would let them overlap.
			Scale scale = new Scale(new Range(0, 100), 1, false);
			Assert.Equal("0@0 100@100", Labels(scale.SampleForDisplay(100, 10, 60)));
		}
	}
}
