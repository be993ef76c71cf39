/*
 * Covers the tool layer of the display adapter. ImageModelEncoder writes an image model into a
 * data object. PIIMTestImageFactory builds single-frame, multi-frame, per-frame and study
 * hierarchies. DAITools searches nested items, and DataObjectProxy relays changes of a
 * presentation state. Each test builds its data through the factories or codecs and checks it by
 * reading back through DICOMCodec or the other utilities.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Xunit;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Tool;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tests {
	public class ImageModelEncoderTests {
		[Fact]
		public void ToDicomWritesTheImageModelWithASeries() {
			// An 8 by 4 monochrome gradient. The HighBit of 11 read back below is one less than
			// the 12 passed here.
			IImageModel model = TestImageFactory.Create("GRADIENT", ImageType.MONO2, 12, 16, new Size(8, 4));
			IDataObject image = DICOMCodec.CreateDataObject("Image", PIIMCodec.DEFAULT_BROKER_CONTEXT);

			new ImageModelEncoder(image, model).ToDICOM(false);

			DICOMCodec codec = new DICOMCodec(image);
			Assert.Equal(new Size(8, 4), codec.Size);
			Assert.Equal("MONOCHROME2", codec.PhotometricInterpretation);
			Assert.Equal(11, codec.HighBit);
			// Pixels are read between Access and DeAccess, which bracket the model's pixel data.
			model.Access();
			Assert.Equal(model.Pixels, codec.GetPixels(0));
			model.DeAccess();
			Assert.NotNull(codec.SOPInstanceUID);
			Assert.NotNull(codec.SeriesInstanceUID);
		}

		[Fact]
		public void ToPiimWritesBandedRgbWithoutASeries() {
			IImageModel model = TestImageFactory.Create("CHECKER", ImageType.RGB_banded, 8, 8, new Size(4, 2));
			IDataObject image = DICOMCodec.CreateDataObject("Image", PIIMCodec.DEFAULT_BROKER_CONTEXT);

			// Unlike ToDICOM, ToPIIM leaves the series UID unset. Banded RGB is written with
			// BandInterleaved set.
			new ImageModelEncoder(image, model).ToPIIM(false);

			DICOMCodec codec = new DICOMCodec(image);
			Assert.Equal("RGB", codec.PhotometricInterpretation);
			Assert.True(codec.BandInterleaved);
			Assert.Null(codec.SeriesInstanceUID);
		}
	}

	public class PIIMTestImageFactoryTests {
		// A 256 x 256 frame unlike the CHECKER pattern: its pixels are their index modulo 4096.
		private static ushort[] Ramp() {
			ushort[] ramp = new ushort[256 * 256];
			for (int i = 0; i < ramp.Length; i++) {
				// 4096 values fill 65536 pixels sixteen times over.
				ramp[i] = (ushort)(i % 4096);
			}
			return ramp;
		}

		// CHECKER of 256 x 256: squares of 32 pixels, the first 0 and the next 4095.
		private static void AssertChecker(Array pixels) {
			Assert.Equal(new ushort[] { 0, 4095 }, new[] { ((ushort[])pixels)[0], ((ushort[])pixels)[32] });
		}

		[Fact]
		public void MultiFrameImageHoldsTheFramesAsked() {
			// Three checker frames plus the ramp give four. GetPixels counts from 0, so index 2 is
			// the last checker and index 3 the ramp.
			IDataObject image = PIIMTestImageFactory.CreateMultiFrame("CHECKER", 3);
			new PIIMCodec(image).AddFrame(Ramp());

			DICOMCodec codec = new DICOMCodec(image);
			Assert.Equal(4, codec.NumberOfFrames);
			AssertChecker(codec.GetPixels(2));
			Assert.Equal(Ramp(), codec.GetPixels(3));
		}

		[Fact]
		public void FramesAreTheNumberedChildrenOfTheMultiFrameImageWithItsPixels() {
			IDataObject[] frames = PIIMTestImageFactory.CreateFrames("CHECKER", 3);
			// The frames share one parent, the multi-frame image, to which the ramp is added as a
			// fourth frame.
			IDataObject image = DICOMCodecUtils.GetParent(frames[0]);
			new PIIMCodec(image).AddFrame(Ramp());

			Assert.Equal(3, frames.Length);
			for (int i = 0; i < frames.Length; i++) {
				// FrameUtilities.GetFrame counts from 1, so array index i matches frame i + 1.
				Assert.Same(frames[i], FrameUtilities.GetFrame(image, i + 1));
			}
			AssertChecker(DICOMImageModelTests.PixelsOf(DICOMImageModel.CreateNonShared(frames[2])));
			Assert.Equal(Ramp(), DICOMImageModelTests.PixelsOf(DICOMImageModel.CreateNonShared(FrameUtilities.GetFrame(image, 4))));
		}

		[Fact]
		public void StudyHoldsTheImageSeriesAndTheStateSeries() {
			IDataObject image = PIIMTestImageFactory.Create("GRADIENT");
			IDataObject ps = PresentationCodec.CreatePresentationstate(image);

			// The image and the state each end up in their own series, both under the returned
			// study item.
			IDataObject study = PIIMTestImageFactory.CreateStudy(image, ps);

			IDataObject imageSeries = DICOMCodecUtils.GetParent(image);
			IDataObject stateSeries = DICOMCodecUtils.GetParent(ps);
			Assert.Same(study, DICOMCodecUtils.GetParent(imageSeries));
			Assert.Same(study, DICOMCodecUtils.GetParent(stateSeries));
			// The image series item carries the image's series UID under 0x0020000Eu.
			Assert.Equal(new DICOMCodec(image).SeriesInstanceUID, new DICOMCodec(imageSeries).GetString(0x0020000Eu));
		}
	}

	public class DAIToolsTests {
		[Fact]
		public void FindsAttributesAndAspectsInNestedItems() {
			IDataObject ps = PresentationCodec.CreatePresentationstate(PIIMTestImageFactory.Create("GRADIENT"));
			IDataObject shutter = DICOMCodec.CreateDataObject("DisplayShutter", PIIMCodec.DEFAULT_BROKER_CONTEXT);
			new DICOMCodec(shutter).SetString(0x00181600u, "RECTANGULAR");
			new DICOMCodec(ps).SetObjectArray(0x20011069u, new[] { shutter });

			// FindAttribute reaches the shape set inside the shutter item, not on the state
			// itself.
			IDataAttribute shape = DAITools.FindAttribute(ps, 0x00181600u);
			// The lower-case name still finds the item created as DisplayShutter. A type with no
			// items gives null, not an empty array.
			IDataObject[] aspects = DAITools.GetAspects(ps, "displayshutter");

			Assert.Equal(0x00181600u, shape.Tag);
			Assert.Single(aspects);
			Assert.Equal("RECTANGULAR", new DICOMCodec(aspects[0]).GetString(0x00181600u));
			Assert.Null(DAITools.GetAspects(ps, "Graphic"));
		}
	}

	public class DataObjectProxyTests {
		[Fact]
		public void ActiveProxyRelaysAttributeAndItemChangesBatchedByAnUpdate() {
			IDataObject ps = PresentationCodec.CreatePresentationstate(PIIMTestImageFactory.Create("GRADIENT"));
			List<uint> tags = new List<uint>();
			DataObjectProxy proxy = new DataObjectProxy(false);
			// Collects the changed tags in the order the proxy reports them.
			proxy.Change += (obj, changed) => tags.AddRange(changed);
			proxy.Source = ps;
			proxy.Activate();
			DICOMCodec codec = new DICOMCodec(ps);

			((IUpdateTransaction)ps).BeginUpdate();
			// Inside the update transaction no change is reported yet; both tags arrive at
			// EndUpdate in the order they were set.
			codec.SetString(0x00281050u, "100");
			codec.SetString(0x00281051u, "50");
			Assert.Empty(tags);
			((IUpdateTransaction)ps).EndUpdate();
			Assert.Equal(new[] { 0x00281050u, 0x00281051u }, tags);

			IDataObject shutter = DICOMCodec.CreateDataObject("DisplayShutter", PIIMCodec.DEFAULT_BROKER_CONTEXT);
			codec.SetObjectArray(0x20011069u, new[] { shutter });
			// Cleared after the sequence is set so only the nested change remains. A change inside
			// the shutter item is reported as the parent's sequence tag 0x20011069u.
			tags.Clear();
			new DICOMCodec(shutter).SetString(0x00181600u, "CIRCULAR");
			Assert.Equal(new[] { 0x20011069u }, tags);

			// After DeActivate the proxy stops relaying, so the further change adds no tag.
			proxy.DeActivate();
			codec.SetString(0x00281050u, "200");
			Assert.Single(tags);
		}
	}
}
