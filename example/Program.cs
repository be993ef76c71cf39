/*
 * Main either opens the DICOM file named by its first argument or builds a 64 x 32 monochrome
 * image in memory, then prints the header values the codec reads. It writes frame 0 as PNG and
 * prints the aspect types of a presentation model made for a new presentation state. Last, it
 * counts the pixels of frame 0 into 64 bins and saves that histogram as a bar chart in a second
 * PNG.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Zentevik.EvvaVex.Private.Viewing.Display.Model;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Chart;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Example {
	/// <summary>
	/// Opens a DICOM file (or, with no argument, builds a small image through the library), prints
	/// what the codec reads from it and writes frame 0 as PNG next to it.
	/// </summary>
	public static class Program {
		public static int Main(string[] args) {
			DICOMCodec codec;
			string png;
			if (args.Length > 0) {
				codec = new DICOMCodec(args[0]);
				png = Path.ChangeExtension(args[0], ".png");
			} else {
				codec = new DICOMCodec(DICOMCodec.CreateDataObject("Image", DICOMCodec.DEFAULT_BROKER_CONTEXT));
				codec.SOPClassUID = "1.2.840.10008.5.1.4.1.1.7";
				codec.CreateSOPInstanceUID();
				codec.SeriesInstanceUID = DICOMCodecUtils.GetDicomUID();
				// These pixel settings describe 12 stored bits in 16 allocated, high bit 11, so
				// values run from 0 to 4095.
				codec.Size = new Size(64, 32);
				codec.SamplesPerPixel = 1;
				codec.PhotometricInterpretation = "MONOCHROME2";
				codec.BitsAllocated = 16;
				codec.BitsStored = 12;
				codec.HighBit = 11;
				ushort[] pixels = new ushort[64 * 32];
				for (int i = 0; i < pixels.Length; i++) {
					// Each row is the same ramp: column c holds c * 64, so column 63 gives 4032,
					// which fits in 12 bits.
					pixels[i] = (ushort)((i % 64) * 64);
				}
				codec.Pixels = pixels;
				// Center 2048 and width 4096 cover the whole 12-bit range.
				codec.WindowCenter = new double[] { 2048 };
				codec.WindowWidth = new double[] { 4096 };
				png = "example.png";
			}
			Console.WriteLine("type:        " + codec.ObjectType);
			Console.WriteLine("size:        " + codec.Size.Width + " x " + codec.Size.Height + ", frames " + codec.NumberOfFrames);
			Console.WriteLine("bits:        " + codec.BitsAllocated + " allocated, " + codec.BitsStored + " stored");
			Console.WriteLine("photometric: " + codec.PhotometricInterpretation);
			// Window values may be null; Join prints them as "-".
			Console.WriteLine("window:      " + Join(codec.WindowCenter) + " / " + Join(codec.WindowWidth));
			Console.WriteLine("rescale:     " + codec.RescaleSlope + " * x + " + codec.RescaleIntercept);
			using (FileStream output = File.Create(png)) {
				codec.WritePngStream(0, output);
			}
			Console.WriteLine("frame 0:     " + png);

			// The presentation model of a new presentation state for the image, aspect by aspect.
			IDataObject ps = PresentationCodec.CreatePresentationstate(codec.DataObject);
			DICOMPresentationModel model = DICOMPresentationModel.Create(ps, codec.DataObject);
			LutModel lut = model.Lut as LutModel;
			Console.WriteLine("presentation: lut " + model.Lut.GetType().Name + (lut == null ? "" : " (window " + lut.WindowCenter + " / " + lut.WindowWidth + ")"));
			Console.WriteLine("              modality " + model.ModalityLut.GetType().Name + ", gfx " + model.Gfx.GetType().Name
				+ ", shutters " + model.Shutters.GetType().Name + ", transformation " + model.Transformation.GetType().Name);
			Console.WriteLine("              filter " + model.Filter.GetType().Name + ", mixing " + model.Mixing.GetType().Name
				+ ", scene " + model.Scene.GetType().Name + ", blending " + model.Blending.GetType().Name);

			// A histogram of frame 0 as a bar chart.
			Array pixels0 = codec.GetPixels(0);
			int[] counts = new int[64];
			// With 12 bits stored, max is 4095.
			int max = (1 << codec.BitsStored) - 1;
			foreach (object value in pixels0) {
				// The bin is value * 63 / max in integer arithmetic, so 4032 lands in bin 62 and
				// 4095 in bin 63.
				counts[Convert.ToInt32(value) * (counts.Length - 1) / max]++;
			}
			Chart.Chart chart = new Chart.Chart("Histogram of frame 0");
			ChartFunction histogram = new ChartFunction("pixels");
			histogram.FunctionStyle = ChartFunction.Style.Bar;
			for (int i = 0; i < counts.Length; i++) {
				// Bin i is plotted at x = i * max / 63, putting bin 63 at 4095.
				histogram[(float)i * max / (counts.Length - 1)] = counts[i];
			}
			chart.Functions.Add(histogram);
			// For "example.png" this gives "example.histogram.png".
			string chartPng = Path.ChangeExtension(png, ".histogram.png");
			using (Bitmap bitmap = new Bitmap(480, 320)) {
				using (Graphics g = Graphics.FromImage(bitmap)) {
					chart.Paint(g, bitmap.Size);
				}
				bitmap.Save(chartPng, ImageFormat.Png);
			}
			Console.WriteLine("histogram:   " + chartPng);
			return 0;
		}

		private static string Join(double[] values) {
			// Multiple values are joined with a backslash, the DICOM value separator.
			return values == null ? "-" : string.Join("\\", values);
		}
	}
}
