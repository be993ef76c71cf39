/*
 * Tests the image model. They cover the shared instance registered by Create and the choice of the
 * first frame of a multi-frame image, whether its pixel data is an array or a bulk object. They
 * also check that palette and YBR colour images become three-sample RGB bytes. PixelsOf copies the
 * pixels inside an Access and DeAccess pair.
 */
using System;
using System.Drawing;
using Xunit;
using Zentevik.EvvaVex.Private.Base.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tests {
	public class DICOMImageModelTests {
		internal static Array PixelsOf(DICOMImageModel model) {
			// The pixels are cloned while access is held so the copy stays usable after DeAccess,
			// which the finally block runs even if the clone throws.
			model.Access();
			try {
				return (Array)model.Pixels.Clone();
			} finally {
				model.DeAccess();
			}
		}

		[Fact]
		public void SharedModelGivesThePixelsOfTheImage() {
			IDataObject image = PIIMTestImageFactory.Create("GRADIENT");

			DICOMImageModel model = DICOMImageModel.Create(image);

			// Create registers the model, so GetShared on the same image gives that very instance
			// back.
			Assert.Same(model, DICOMImageModel.GetShared(image));
			Assert.Equal(new Size(256, 256), model.Size);
			// the 12-bit diagonal ramp: (x + y) / 510 of 4095
			ushort[] pixels = (ushort[])PixelsOf(model);
			// pixels[255] is x 255, y 0: 255 / 510 of 4095 is 2047.5, read as 2048; the last pixel
			// is 510 / 510, the full 4095.
			Assert.Equal(new ushort[] { 0, 2048, 4095 }, new[] { pixels[0], pixels[255], pixels[256 * 256 - 1] });
		}

		[Fact]
		public void MultiFrameModelGivesOneFrame() {
			IDataObject image = PIIMTestImageFactory.CreateMultiFrame(ImageType.MONO2, 12, new Size(4, 2), 0, null, 3);
			DICOMCodec codec = new DICOMCodec(image);
			// The pixel data is replaced by three frames of 8 values each and the frame count set
			// to match, so only the first 8 values belong to the first frame.
			codec.Pixels = Frames();
			codec.NumberOfFrames = 3;

			Array pixels = PixelsOf(DICOMImageModel.CreateNonShared(image));

			Assert.Equal(FirstFrame(), pixels);
		}

		// Three 4 x 2 frames whose pixels are their index in the pixel data, and the first of them.
		private static ushort[] Frames() {
			ushort[] frames = new ushort[3 * 8];
			for (int i = 0; i < frames.Length; i++) {
				frames[i] = (ushort)i;
			}
			return frames;
		}

		private static ushort[] FirstFrame() {
			return new ushort[] { 0, 1, 2, 3, 4, 5, 6, 7 };
		}

		[Fact]
		public void MultiFrameModelOverBulkMemoryGivesOneFrame() {
			IDataObject image = PIIMTestImageFactory.CreateMultiFrame(ImageType.MONO2, 12, new Size(4, 2), 0, null, 3);
			ushort[] frames = Frames();
			BulkDataRandom bulk = new BulkDataRandom();
			// The 24 values take 48 bytes, which is the length handed to Init.
			bulk.Init(0, frames.Length * 2, new PrimitiveArray(frames));
			new DICOMCodec(image).SetAttributeValue(0x7FE00010u, bulk);

			Array pixels = PixelsOf(DICOMImageModel.CreateNonShared(image));

			Assert.Equal(FirstFrame(), pixels);
		}

		[Fact]
		public void PaletteAndYbrImagesBecomeRgbBytes() {
			foreach (string photometric in new[] { "PALETTE COLOR", "YBR_FULL", "YBR_FULL_422" }) {
				IDataObject converted = PIIMTestImageFactory.Create("CALIBRATE", ImageType.RGB, 8, new Size(12, 4), 0, photometric);
				// Two copies of the same test image: this one is converted to RGB here to give the
				// expected bytes, the other goes unconverted to the model.
				IDataObject rgb = PIIMTestImageFactory.Create("CALIBRATE", ImageType.RGB, 8, new Size(12, 4), 0, photometric);
				new PhotometricConverter(rgb).ConvertTo("RGB");

				DICOMImageModel model = DICOMImageModel.CreateNonShared(converted);

				Assert.Equal(3, model.NrOfSamples);
				Assert.Equal(new DICOMCodec(rgb).GetPixels(0), PixelsOf(model));
			}
		}
	}
}
