using System;
using System.Drawing;
using System.IO;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;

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
				codec.Size = new Size(64, 32);
				codec.SamplesPerPixel = 1;
				codec.PhotometricInterpretation = "MONOCHROME2";
				codec.BitsAllocated = 16;
				codec.BitsStored = 12;
				codec.HighBit = 11;
				ushort[] pixels = new ushort[64 * 32];
				for (int i = 0; i < pixels.Length; i++) {
					pixels[i] = (ushort)((i % 64) * 64);
				}
				codec.Pixels = pixels;
				codec.WindowCenter = new double[] { 2048 };
				codec.WindowWidth = new double[] { 4096 };
				png = "example.png";
			}
			Console.WriteLine("type:        " + codec.ObjectType);
			Console.WriteLine("size:        " + codec.Size.Width + " x " + codec.Size.Height + ", frames " + codec.NumberOfFrames);
			Console.WriteLine("bits:        " + codec.BitsAllocated + " allocated, " + codec.BitsStored + " stored");
			Console.WriteLine("photometric: " + codec.PhotometricInterpretation);
			Console.WriteLine("window:      " + Join(codec.WindowCenter) + " / " + Join(codec.WindowWidth));
			Console.WriteLine("rescale:     " + codec.RescaleSlope + " * x + " + codec.RescaleIntercept);
			using (FileStream output = File.Create(png)) {
				codec.WritePngStream(0, output);
			}
			Console.WriteLine("frame 0:     " + png);
			return 0;
		}

		private static string Join(double[] values) {
			return values == null ? "-" : string.Join("\\", values);
		}
	}
}
