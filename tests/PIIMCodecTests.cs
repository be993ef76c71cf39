using System;
using System.Drawing;
using Xunit;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tests {
	public class PIIMCodecTests {
		private static IDataObject NewState() {
			return DICOMCodec.CreateDataObject("PresentationState", DICOMCodec.DEFAULT_BROKER_CONTEXT);
		}

		[Fact]
		public void GfxCodecLayersGraphicsAndTextsDecodeBackThroughGfxAnnotations() {
			IDataObject ps = NewState();
			GfxCodec writer = new GfxCodec(ps);
			writer.ActiveLayerName = "Measure";
			writer.ActiveLayerColor = Color.Yellow;
			writer.DrawLine(new Pen(Color.Red, 2f), 10f, 20f, 30f, 40f);
			writer.DrawCircle(new Pen(Color.Lime), 50f, 60f, 10f, Color.Blue);
			writer.ActiveLayerName = "Notes";
			writer.DrawString(Color.Cyan, new Font("Arial", 12f), "Hello", new RectangleF(5f, 6f, 100f, 30f),
				StringAlignment.Near, TextDirection.Horizontal, Color.Black, Color.White);

			DICOM.GfxAnnotations annotations = new PIIMCodec(ps).GfxAnnotations;

			DICOM.GfxLayer[] layers = annotations.Layers;
			Assert.Equal(new[] { "Measure", "Notes" }, Array.ConvertAll(layers, l => l.Name));
			Assert.Equal(Color.Yellow.ToArgb(), layers[0].Color.ToArgb());
			DICOM.GfxObject line = layers[0].GfxObjects[0];
			Assert.Equal("POLYLINE", line.Type);
			Assert.Equal(new[] { 10f, 20f, 30f, 40f }, line.Coordinates);
			Assert.Equal(Color.Red.ToArgb(), line.Color.ToArgb());
			Assert.Equal(2f, line.LineWidth);
			DICOM.GfxObject circle = layers[0].GfxObjects[1];
			Assert.Equal("CIRCLE", circle.Type);
			Assert.Equal(new[] { 50f, 60f, 55f, 60f }, circle.Coordinates);
			Assert.True(circle.Filled);
			Assert.Equal(Color.Blue.ToArgb(), circle.FillColor.ToArgb());
			DICOM.GfxText text = layers[1].GfxTexts[0];
			Assert.Equal("Hello", text.Text);
			Assert.Equal(new PointF(5f, 6f), text.TextBox.TopLeftHandCorner);
			Assert.Equal(new PointF(105f, 36f), text.TextBox.BottomRightHandCorner);
			Assert.Equal(StringAlignment.Near, text.TextBox.Alignment);
			Assert.Equal(Color.Cyan.ToArgb(), text.ForeColor.ToArgb());
			Assert.Equal(Color.Black.ToArgb(), text.ShadowColor.ToArgb());
			Assert.Equal(Color.White.ToArgb(), text.BackColor.ToArgb());
			Assert.Equal(12f, text.Font.SizeInPoints);
		}
	}
}
