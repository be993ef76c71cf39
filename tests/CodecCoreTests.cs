/*
 * Exercises DICOMCodec and its helpers. It covers opening data objects from files, URIs, streams,
 * arrays and XML; typed reads with fallback to a parent; frame geometry; pixel alignment and
 * frames; bulk data; trafos, palettes, overlays, shutters and references; DICOM file round trips;
 * image export and converters; tree utilities and frame conversions; and a URL byte stream. Test
 * images are built in memory through NewImage, NewByteImage and ImageWithFrame. Files go into one
 * per-run temporary directory through TempFile, which ChartTests uses too. The assembly attribute
 * turns off parallel test runs, so threads appear only where a test starts them, as in the
 * concurrent bulk read.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;
using Zentevik.EvvaVex.Private.Base.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

// Mono's WinForms does not bear controls built on several threads at once: tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tests {
	public class CodecCoreTests {
		// One directory of this run's own, so that two runs on one machine do not meet.
		private static readonly string Dir = Path.Combine(Path.GetTempPath(), "display-adapter-tests-" + Guid.NewGuid().ToString("N"));

		/// <summary>
		/// Creates the run directory on every call, which does nothing once it exists, and returns
		/// the path; the file itself is not created.
		/// </summary>
		internal static string TempFile(string name) {
			Directory.CreateDirectory(Dir);
			return Path.Combine(Dir, name);
		}

		/// <summary>
		/// A single-sample MONOCHROME2 image of 2x2 pixels in 16 allocated bits; bitsStored and
		/// highBit decide where the stored values sit within those bits.
		/// </summary>
		private static DICOMCodec NewImage(int bitsStored, int highBit, ushort[] pixels) {
			DICOMCodec codec = new DICOMCodec(DICOMCodec.CreateDataObject("Image", DICOMCodec.DEFAULT_BROKER_CONTEXT));
			codec.SOPClassUID = "1.2.840.10008.5.1.4.1.1.7";
			codec.SOPInstanceUID = "1.2.3.4";
			codec.Size = new Size(2, 2);
			codec.SamplesPerPixel = 1;
			codec.PhotometricInterpretation = "MONOCHROME2";
			codec.BitsAllocated = 16;
			codec.BitsStored = bitsStored;
			codec.HighBit = highBit;
			codec.Pixels = pixels;
			return codec;
		}

		/// <summary>A functional group item holding one item of sequenceTag that holds tag = values.</summary>
		private static IDataObject FunctionalGroup(uint sequenceTag, uint tag, double[] values) {
			DICOMCodec inner = new DICOMCodec(DICOMCodec.CreateDataObject(null, DICOMCodec.DEFAULT_BROKER_CONTEXT));
			inner.SetDoubleStringArray(tag, values);
			DICOMCodec group = new DICOMCodec(DICOMCodec.CreateDataObject(null, DICOMCodec.DEFAULT_BROKER_CONTEXT));
			group.SetObjectArray(sequenceTag, new IDataObject[] { inner.DataObject });
			return group.DataObject;
		}

		/// <summary>A hierarchical image with one child of frameType: the image's codec, and the frame's.</summary>
		private static DICOMCodec[] ImageWithFrame(string frameType) {
			IDataObject image = DICOMCodec.CreateHierarchicalDataObject("Image", DICOMCodec.DEFAULT_BROKER_CONTEXT);
			IDataObject frame = DICOMCodec.CreateHierarchicalDataObject(frameType, DICOMCodec.DEFAULT_BROKER_CONTEXT);
			DICOMCodecUtils.AddChild(frame, image);
			return new[] { new DICOMCodec(image), new DICOMCodec(frame) };
		}

		/// <summary>
		/// One row of width pixels at 8 bits per sample; pixels is set as given, so its layout must
		/// match samples and the interleave the test chooses.
		/// </summary>
		private static DICOMCodec NewByteImage(int width, int samples, string photometric, byte[] pixels) {
			DICOMCodec codec = new DICOMCodec(DICOMCodec.CreateDataObject("Image", DICOMCodec.DEFAULT_BROKER_CONTEXT));
			codec.Size = new Size(width, 1);
			codec.SamplesPerPixel = samples;
			codec.PhotometricInterpretation = photometric;
			codec.BitsAllocated = 8;
			codec.BitsStored = 8;
			codec.HighBit = 7;
			codec.Pixels = pixels;
			return codec;
		}

		// 1. Open a data object

		[Fact]
		public void OpensTheSameImageFromPathUriStreamArrayAndXml() {
			DICOMCodec image = NewImage(12, 11, new ushort[] { 1, 2, 3, 4 });
			string dcm = TempFile("open.dcm");
			string xml = TempFile("open.xml");
			image.WriteDICOMFile(dcm);
			image.WriteXMLFile(xml);
			Assert.Equal("1.2.3.4", new DICOMCodec(dcm).SOPInstanceUID);
			Assert.Equal("1.2.3.4", new DICOMCodec(new Uri(dcm)).SOPInstanceUID);
			Assert.Equal("1.2.3.4", new DICOMCodec(new Uri(xml)).SOPInstanceUID);
			using (Stream stream = File.OpenRead(dcm)) {
				Assert.Equal(new ushort[] { 1, 2, 3, 4 }, new DICOMCodec(stream).Pixels);
			}
			// A codec built on a data object keeps that very object, checked by reference.
			Assert.Same(image.DataObject, new DICOMCodec(image.DataObject).DataObject);
			DICOMCodec patient = new DICOMCodec(DICOMCodec.CreateDataObject("Patient", DICOMCodec.DEFAULT_BROKER_CONTEXT));
			patient.PatientName = "Doe^John";
			// An array of sources is merged into one object: the file gives the UID, the patient
			// object gives the name, and the object type is expected to stay "Image".
			DICOMCodec merged = new DICOMCodec(new object[] { dcm, patient.DataObject });
			Assert.Equal("1.2.3.4", merged.SOPInstanceUID);
			Assert.Equal("Doe^John", merged.PatientName);
			Assert.Equal("Image", merged.ObjectType);
		}

		[Fact]
		public void OpeningAMissingFileRaisesAnIOExceptionNamingIt() {
			string missing = TempFile("missing.dcm");
			IOException e = Assert.Throws<IOException>(() => new DICOMCodec(missing).DataObject);
			Assert.Contains(missing, e.Message);
		}

		// 2. Typed attributes and the parent lookup

		[Fact]
		public void MissingAttributesComeFromTheParentExceptGroup0028OfAnImage() {
			IDataObject series = DICOMCodec.CreateHierarchicalDataObject("Series", DICOMCodec.DEFAULT_BROKER_CONTEXT);
			IDataObject image = DICOMCodec.CreateHierarchicalDataObject("Image", DICOMCodec.DEFAULT_BROKER_CONTEXT);
			DICOMCodecUtils.AddChild(image, series);
			DICOMCodec parent = new DICOMCodec(series);
			parent.SetString(0x00100010U, "Doe^Jane");
			parent.SetUInt16(0x00280010U, 512);
			DICOMCodec child = new DICOMCodec(image);
			Assert.Equal("Doe^Jane", child.GetString(0x00100010U));
			Assert.True(child.OpOk);
			// The group 0028 tag is not taken from the parent: the read yields 0 and clears OpOk,
			// whereas the string read above found the parent's value and set OpOk. Ok is expected
			// false afterwards as well.
			Assert.Equal(0, child.GetUInt16(0x00280010U));
			Assert.False(child.OpOk);
			Assert.False(child.Ok);
		}

		// 3. Named properties, layout and geometry

		[Fact]
		public void EnhancedFrameTakesItsPositionFromItsOwnPerFrameGroup() {
			DICOMCodec frame = ImageWithFrame("EnhancedFrame")[1];
			// The frame's own per-frame sequence holds one functional group whose inner item
			// carries the position, returned unchanged.
			frame.SetObjectArray(0x52009230U, new IDataObject[] { FunctionalGroup(0x00209113U, 0x00200032U, new double[] { 1, 2, 30 }) });
			Assert.Equal(new double[] { 1, 2, 30 }, frame.ImagePosition);
		}

		[Fact]
		public void FrameWithoutAFrameNumberGetsTheImagePositionUnmoved() {
			DICOMCodec[] codecs = ImageWithFrame("Frame");
			DICOMCodec codec = codecs[0];
			codec.SetDoubleStringArray(0x00200032U, new double[] { 1, 2, 3 });
			codec.SetDoubleStringArray(0x00200037U, new double[] { 1, 0, 0, 0, 1, 0 });
			codec.NumberOfFrames = 2;
			// The parent has two frames and a frame-pointer array, but the frame object has no
			// frame number, so the parent's position (1,2,3) is returned and Ok turns false.
			codec.SetUInt16Array(0x00540080U, new ushort[] { 1, 2 });
			DICOMCodec frameCodec = codecs[1];
			Assert.Equal(new double[] { 1, 2, 3 }, frameCodec.ImagePosition);
			Assert.False(frameCodec.Ok);
		}

		[Fact]
		public void FrameWithoutFramePointersIsMovedByItsFrameNumber() {
			DICOMCodec[] codecs = ImageWithFrame("Frame");
			DICOMCodec codec = codecs[0];
			codec.SetDoubleStringArray(0x00200032U, new double[] { 0, 0, 10 });
			codec.SetDoubleStringArray(0x00200037U, new double[] { 1, 0, 0, 0, 1, 0 });
			codec.SetDoubleStringArray(0x00180088U, new double[] { 2.5 });
			codec.NumberOfFrames = 4;
			DICOMCodec frameCodec = codecs[1];
			frameCodec.SetUInt32(0x2001107CU, 4);
			// frame 4: 10 + 3 * 2.5 along the normal (0,0,1)
			Assert.Equal(new double[] { 0, 0, 17.5 }, frameCodec.ImagePosition);
		}

		[Fact]
		public void EnhancedFrameWithoutItsOwnGroupTakesTheSharedGroupNotFrameOne() {
			DICOMCodec[] codecs = ImageWithFrame("EnhancedFrame");
			DICOMCodec codec = codecs[0];
			IDataObject[] perFrame = new IDataObject[4];
			// Per-frame item k places frame k at z = 10k, so item 1 would give 10 and item 4 would
			// give 40.
			for (int k = 1; k <= 4; k++) {
				perFrame[k - 1] = FunctionalGroup(0x00209113U, 0x00200032U, new double[] { 0, 0, 10 * k });
			}
			codec.SetObjectArray(0x52009230U, perFrame);
			codec.SetObjectArray(0x52009229U, new IDataObject[] { FunctionalGroup(0x00209113U, 0x00200032U, new double[] { 1, 2, 3 }) });
			codecs[1].SetUInt32(0x2001107CU, 4);
			// The frame object has no per-frame group of its own, so the parent's shared group
			// (1,2,3) is expected rather than any per-frame item.
			Assert.Equal(new double[] { 1, 2, 3 }, codecs[1].ImagePosition);
		}

		[Fact]
		public void EnhancedFrameMovesTheParentPositionWithTheSharedOrientation() {
			DICOMCodec[] codecs = ImageWithFrame("EnhancedFrame");
			DICOMCodec codec = codecs[0];
			codec.SetDoubleStringArray(0x00200032U, new double[] { 5, 5, 0 });
			codec.SetDoubleStringArray(0x00180088U, new double[] { 2 });
			// Only the orientation comes from the shared group; the position is the parent's own
			// (5,5,0), moved along the normal.
			codec.SetObjectArray(0x52009229U, new IDataObject[] { FunctionalGroup(0x00209116U, 0x00200037U, new double[] { 1, 0, 0, 0, 1, 0 }) });
			codecs[1].SetUInt32(0x2001107CU, 4);
			// frame 4: 0 + 3 * 2 along the normal (0,0,1)
			Assert.Equal(new double[] { 5, 5, 6 }, codecs[1].ImagePosition);
		}

		[Fact]
		public void PixelAspectRatioWithoutSpacingOrRatioIsOneAndKeepsOk() {
			DICOMCodec image = NewImage(12, 11, new ushort[4]);
			Assert.True(image.Ok);
			// With no spacing and no ratio, the result is 1.0 and the codec is not marked as
			// failed, unlike the parent lookup above.
			Assert.Equal(1.0, image.PixelAspectRatio);
			Assert.True(image.Ok);
		}

		[Fact]
		public void NamedPropertiesAndGeometryReadTheirTags() {
			DICOMCodec image = NewImage(12, 11, new ushort[4]);
			image.SetDoubleStringArray(0x00280030U, new double[] { 0.5, 0.25 });
			image.SetDoubleStringArray(0x00200037U, new double[] { 1, 0, 0, 0, 1, 0 });
			image.SetDoubleStringArray(0x00200032U, new double[] { 10, 20, 30 });
			Assert.Equal(new Size(2, 2), image.Geometry.Size);
			Assert.Equal(12, image.Geometry.BitsStored);
			// Spacing (0.5, 0.25) gives a ratio of 0.5 / 0.25 = 2.
			Assert.Equal(2.0, image.PixelAspectRatio);
			// UID is the SOP instance UID followed by '#', with nothing after it here.
			Assert.Equal("1.2.3.4#", image.UID);
			Assert.Equal(10f, image.Plane.Origin.X);
			Assert.Equal(30f, image.Plane.Origin.Z);
		}

		// 4. Pixels

		[Fact]
		public void PixelsAreAlignedToTheHighBitAndSignedSamplesMovedToUnsigned() {
			DICOMCodec image = NewImage(8, 9, new ushort[] { 0x0004, 0x03FC, 0, 0 });
			// 8 stored bits with high bit 9 sit two bits up: 0x0004 >> 2 = 0x01 and 0x03FC >> 2 =
			// 0xFF.
			Assert.Equal(new ushort[] { 0x01, 0xFF, 0, 0 }, image.GetPixels(0));
			Assert.Equal(new ushort[] { 0x0004, 0x03FC, 0, 0 }, image.GetUnalignedPixels(0));
			// Raw pixels keep the stored words unaligned, as little-endian byte pairs.
			Assert.Equal(new byte[] { 4, 0, 0xFC, 3, 0, 0, 0, 0 }, image.GetRawPixels(0, 0x7FE00010U));
			image.SignedPixels = true;
			// Signed samples are moved by 0x80: 1 becomes 0x81, 0xFF (-1) becomes 0x7F and 0
			// becomes 0x80.
			Assert.Equal(new ushort[] { 0x81, 0x7F, 0x80, 0x80 }, image.GetPixels(0));
		}

		[Fact]
		public void AddFrameKeepsTheStoredValuesOfEarlierFrames() {
			DICOMCodec image = NewImage(8, 9, new ushort[] { 0x0004, 0x03FC, 0, 0 });
			image.NumberOfFrames = 1;
			// AddFrame appends frame 1 and raises NumberOfFrames to 2, while frame 0 keeps its
			// unaligned stored words.
			image.AddFrame(new ushort[] { 0x0008, 0, 0, 0 });
			Assert.Equal(2, image.NumberOfFrames);
			Assert.Equal(new ushort[] { 0x0004, 0x03FC, 0, 0 }, image.GetUnalignedPixels(0));
			Assert.Equal(new ushort[] { 0x0008, 0, 0, 0 }, image.GetUnalignedPixels(1));
		}

		[Fact]
		public void EightStoredBitsInSixteenAreMinimizedToBytes() {
			DICOMCodec image = NewImage(8, 9, new ushort[] { 0x0004, 0x03FC, 0, 0 });
			// The returned Array is expected to be a byte array holding the aligned values 0x01
			// and 0xFF.
			Array pixels = image.GetPixels(0, 16, 8, 9, 0x7FE00010U, true, true);
			Assert.Equal(new byte[] { 0x01, 0xFF, 0, 0 }, pixels);
		}

		[Fact]
		public void BulkDataIsInitializedOnceAndReadsSegments() {
			BulkData bulk = new BulkData();
			bulk.Init(new byte[] { 1, 2, 3 });
			// A BulkData initialized with bytes refuses a second Init, here the length form.
			Assert.Throws<InvalidOperationException>(() => bulk.Init(2));
			byte[] buffer = new byte[2];
			// Reading 2 bytes from offset 1 of {1,2,3} fills buffer from index 0 with {2,3} and
			// returns the count 2.
			Assert.Equal(2, bulk.GetBulkSegment(1, 2, ref buffer, 0));
			Assert.Equal(new byte[] { 2, 3 }, buffer);
		}

		/// <summary>Stream bulk whose first open waits, up to half a second, until another reader is done.</summary>
		private class SlowStreamBulk : IBulkDataStreamAccess, IDataAttributeValue {
			private readonly byte[] bytes;
			/// <summary>
			/// Set by the first OpenStream; the test waits on it to know that one reader is inside
			/// the open.
			/// </summary>
			internal readonly ManualResetEventSlim Opened = new ManualResetEventSlim();
			internal readonly ManualResetEventSlim OtherReaderDone = new ManualResetEventSlim();

			internal SlowStreamBulk(byte[] bytes) {
				this.bytes = bytes;
			}

			public Stream OpenStream() {
				// Only the first open blocks; the 500 ms timeout keeps it from hanging the test if
				// the other reader never gets through.
				if (!Opened.IsSet) {
					Opened.Set();
					OtherReaderDone.Wait(500);
				}
				return new MemoryStream(bytes);
			}

			/// <summary>
			/// The remaining members throw or return fixed values; only OpenStream, Size and
			/// NrOfElements give real answers.
			/// </summary>
			public void Init(long length) { throw new NotSupportedException(); }
			public void Init(byte[] bulk) { throw new NotSupportedException(); }
			public long Size { get { return bytes.Length; } }
			public void InitFrom(IDataAttributeValue dataAttributeValue) { throw new NotSupportedException(); }
			public int NrOfElements { get { return 1; } }
			public CompareResult Compare(IDataAttributeValue compareValue) { return CompareResult.CouldNotBeCompared; }
		}

		[Fact]
		public void TwoCodecsReadingOneStreamBulkAtOnceBothGetItsBytes() {
			SlowStreamBulk bulk = new SlowStreamBulk(new byte[] { 1, 2, 3, 4 });
			DICOMCodec first = new DICOMCodec(DICOMCodec.CreateDataObject("Image", DICOMCodec.DEFAULT_BROKER_CONTEXT));
			DICOMCodec second = new DICOMCodec(DICOMCodec.CreateDataObject("Image", DICOMCodec.DEFAULT_BROKER_CONTEXT));
			// Both codecs hold the same bulk object as their pixel value, so both reads go through
			// one OpenStream.
			first.SetAttributeValue(0x7FE00010U, 21, 13, bulk);
			second.SetAttributeValue(0x7FE00010U, 21, 13, bulk);
			byte[] firstBytes = null;
			Thread reader = new Thread(() => firstBytes = first.GetRawPixels(-1, 0x7FE00010U));
			reader.Start();
			// Waits until the first reader sits inside OpenStream before the second read starts,
			// so that the two reads overlap.
			Assert.True(bulk.Opened.Wait(5000));
			byte[] secondBytes = second.GetRawPixels(-1, 0x7FE00010U);
			// Releases the first reader only after the second read has returned.
			bulk.OtherReaderDone.Set();
			reader.Join();
			Assert.Equal(new byte[] { 1, 2, 3, 4 }, firstBytes);
			Assert.Equal(new byte[] { 1, 2, 3, 4 }, secondBytes);
		}

		// 5. Transforms, palettes, overlays, shutters and references

		[Fact]
		public void TransformsAndPaletteRoundTrip() {
			DICOMCodec image = NewImage(12, 11, new ushort[4]);
			image.RescaleSlope = 2;
			image.RescaleIntercept = -1024;
			image.WindowCenter = new double[] { 40 };
			image.WindowWidth = new double[] { 400 };
			// Rescale and window values set as properties are expected back in the first modality
			// trafo and the first VOI trafo.
			DICOM.ModalityGLTrafo modality = image.ModalityGLTrafos[0];
			Assert.Equal(2, modality.RescaleSlope);
			Assert.Equal(-1024, modality.RescaleIntercept);
			DICOM.VOIGLTrafo voi = image.VOIGLTrafos[0];
			Assert.Equal(new double[] { 40 }, voi.WindowCenter);
			Assert.Equal(new double[] { 400 }, voi.WindowWidth);
			DICOM.ColorPalette palette = new DICOM.ColorPalette();
			// Three tables of two entries each, read as red, green and blue as the palette colour
			// test below shows.
			palette.PaletteData = new ushort[][] { new ushort[] { 0, 0xFFFF }, new ushort[] { 0, 0 }, new ushort[] { 0xFFFF, 0 } };
			image.ColorPalette = palette;
			Assert.Equal(new ushort[] { 0xFFFF, 0 }, image.ColorPalette.PaletteData[2]);
		}

		[Fact]
		public void RescaleSlopeOfZeroIsForcedAwayFromZero() {
			DICOM.ModalityGLTrafo modality = new DICOM.ModalityGLTrafo();
			modality.RescaleSlope = 0;
			// A zero slope is replaced by some non-zero value; the test does not fix which.
			Assert.NotEqual(0, modality.RescaleSlope);
		}

		[Fact]
		public void OverlaysKeepTheirOwnDescriptionAndLabel() {
			DICOMCodec image = NewImage(12, 11, new ushort[4]);
			for (int index = 0; index < 2; index++) {
				DICOM.Overlay overlay = new DICOM.Overlay();
				// Each overlay gets a different set bit: 0x80 for index 0 and 0x40 for index 1.
				overlay.Bitmap = new OverlayBitMap(new byte[] { (byte)(0x80 >> index) }, 2, 2);
				overlay.Graphics = true;
				overlay.Description = "description " + index;
				overlay.Label = "label " + index;
				image.SetOverlay(overlay, index, 0);
			}
			// GetOverlay is called with "G" and with null as its second argument; each read
			// returns that overlay's own label and description.
			DICOM.Overlay first = image.GetOverlay(0, "G");
			DICOM.Overlay second = image.GetOverlay(1, null);
			Assert.Equal("label 0", first.Label);
			Assert.Equal("description 1", second.Description);
			Assert.Equal("label 1", second.Label);
			Assert.True(image.HasOverlays());
		}

		[Fact]
		public void ShuttersAreWrittenAsIntegerStringsAndReadBack() {
			DICOMCodec image = NewImage(12, 11, new ushort[4]);
			DICOM.Shutter shutter = new DICOM.Shutter();
			shutter.SetCoordinates(new float[] { 1, 2, 30, 2, 30, 40, 1, 40 }, "RECTANGULAR");
			shutter.SetCoordinates(new float[] { 5, 6, 7 }, "CIRCULAR");
			image.Shutter = shutter;
			// All three shutter tags are expected to be written with representation 9, the
			// integer-string form the test name refers to.
			Assert.Equal(9, image.GetAttribute(0x00181602U).DICOMRepresentation);
			Assert.Equal(9, image.GetAttribute(0x00181610U).DICOMRepresentation);
			Assert.Equal(9, image.GetAttribute(0x00181612U).DICOMRepresentation);
			DICOM.Shutter read = image.Shutter;
			Assert.Equal(new float[] { 1, 2, 30, 2, 30, 40, 1, 40 }, read.GetCoordinates("RECTANGULAR"));
			Assert.Equal(new float[] { 5, 6, 7 }, read.GetCoordinates("CIRCULAR"));
		}

		[Fact]
		public void ReferencesRoundTripAndReadingAllImagesLeavesEachSeriesAlone() {
			DICOMCodec ps = new DICOMCodec(DICOMCodec.CreateDataObject("PresentationState", DICOMCodec.DEFAULT_BROKER_CONTEXT));
			DICOM.SeriesReferences refs = new DICOM.SeriesReferences();
			for (int s = 1; s <= 2; s++) {
				DICOM.SeriesReference series = new DICOM.SeriesReference("1.9." + s);
				series.ImageReferences = new DICOM.ImageReferences();
				series.ImageReferences.Add(new DICOM.ImageReference("1.9." + s + ".1", "1.2.840.10008.5.1.4.1.1.7", null));
				refs.Add(series);
			}
			ps.SeriesReferences = refs;
			DICOM.SeriesReferences read = ps.SeriesReferences;
			// ImageReferences of the whole set gathers the images of both series, 2 in all, while
			// each series still lists only its own one.
			Assert.Equal(2, read.ImageReferences.AsArray.Length);
			Assert.Single(read.AsArray[0].ImageReferences.AsArray);
			Assert.Equal("1.9.2.1", read.AsArray[1].ImageReferences.AsArray[0].SOPInstanceUID);
		}

		// 6. DICOM file, XML form and text

		[Fact]
		public void WritesADicomFileWithMetaHeaderAndReadsItBack() {
			DICOMCodec image = NewImage(12, 11, new ushort[] { 1, 2, 3, 0xFFF });
			image.PatientName = "Doe^John";
			string dcm = TempFile("roundtrip.dcm");
			image.WriteDICOMFile(dcm);
			byte[] bytes = File.ReadAllBytes(dcm);
			// A DICOM Part 10 file carries "DICM" right after its 128-byte preamble.
			Assert.Equal("DICM", System.Text.Encoding.ASCII.GetString(bytes, 128, 4));
			DICOMCodec read = new DICOMCodec(image.ReadDICOMStream(dcm));
			Assert.Equal("Doe^John", read.PatientName);
			Assert.Equal(new ushort[] { 1, 2, 3, 0xFFF }, read.Pixels);
			// The meta-header tag is expected to be absent from the data set that is read back.
			Assert.False(read.HasAttribute(0x00020010U));
			Assert.Contains("Doe^John", image.ToDICOMString());
		}

		// 7. Export a frame as an image

		[Fact]
		public void ExportsAYbrFullFrameAsAnRgbPng() {
			// planar: Y Y, Cb Cb, Cr Cr; pixel 0 is pure red, pixel 1 mid grey
			DICOMCodec image = NewByteImage(2, 3, "YBR_FULL", new byte[] { 76, 128, 85, 128, 255, 128 });
			// BandInterleaved true marks the planar layout given above, as the converter test
			// below confirms.
			image.BandInterleaved = true;
			string png = TempFile("ybr.png");
			using (FileStream output = File.Create(png)) {
				image.WritePngStream(0, output);
			}
			using (Bitmap bitmap = new Bitmap(png)) {
				Color red = bitmap.GetPixel(0, 0);
				Color grey = bitmap.GetPixel(1, 0);
				// With full-range YBR, Y 76, Cb 85, Cr 255 comes out near pure red and Y 128 with
				// neutral chroma near mid grey, hence the tolerance ranges.
				Assert.InRange(red.R, 250, 255);
				Assert.InRange(red.G, 0, 5);
				Assert.InRange(grey.G, 126, 130);
			}
		}

		[Fact]
		public void PaletteColorFrameBecomesTheColoursOfItsPalette() {
			DICOMCodec image = NewByteImage(2, 1, "PALETTE COLOR", new byte[] { 0, 1 });
			DICOM.ColorPalette palette = new DICOM.ColorPalette();
			palette.PaletteData = new ushort[][] { new ushort[] { 0xFFFF, 0 }, new ushort[] { 0, 0 }, new ushort[] { 0, 0xFFFF } };
			image.ColorPalette = palette;
			using (Bitmap bitmap = image.CreateBitmap(0)) {
				// Pixel value 0 takes entry 0 of each table, where only red is 0xFFFF; value 1
				// takes entry 1, where only blue is 0xFFFF; full 16-bit entries come out as 255.
				Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
				Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), bitmap.GetPixel(1, 0).ToArgb());
			}
		}

		[Fact]
		public void ConvertersRewriteTheImageAndIgnoreCaseOfTheTarget() {
			DICOMCodec image = NewByteImage(2, 3, "RGB", new byte[] { 1, 2, 3, 4, 5, 6 });
			// "rgb" matches the current RGB despite its case, so there is nothing to convert and
			// false is returned.
			Assert.False(new PhotometricConverter(image).ConvertTo("rgb"));
			Assert.True(new PlanarConverter(image).ConvertTo(1));
			Assert.True(image.BandInterleaved);
			// Interleaved pixels (1,2,3) and (4,5,6) become the planes R 1 4, G 2 5, B 3 6.
			Assert.Equal(new byte[] { 1, 4, 2, 5, 3, 6 }, image.Pixels);
			// The converter also accepts the data object itself; afterwards there is one sample
			// per pixel.
			Assert.True(new PhotometricConverter(image.DataObject).ConvertTo("MONOCHROME2"));
			Assert.Equal("MONOCHROME2", image.PhotometricInterpretation);
			Assert.Equal(1, image.SamplesPerPixel);
		}

		// 8. Tree utilities and frame conversions

		[Fact]
		public void UnionCopyAndParentChildUtilities() {
			IDataObject image = DICOMCodec.CreateHierarchicalDataObject("Image", DICOMCodec.DEFAULT_BROKER_CONTEXT);
			IDataObject frame = DICOMCodec.CreateHierarchicalDataObject("Frame", DICOMCodec.DEFAULT_BROKER_CONTEXT);
			DICOMCodecUtils.AddChild(frame, image);
			Assert.Same(image, DICOMCodecUtils.GetParent(frame));
			Assert.Equal(1, DICOMCodecUtils.GetNumberOfChildrenOfType(image, "Frame"));
			DICOMCodec a = new DICOMCodec(image);
			a.PatientName = "A";
			a.PatientID = "1";
			DICOMCodec b = new DICOMCodec(DICOMCodec.CreateDataObject(null, DICOMCodec.DEFAULT_BROKER_CONTEXT));
			b.PatientName = "B";
			b.StudyID = "7";
			// Union keeps b's own PatientName and adds only what b lacks, here PatientID; Copy
			// then overwrites b's name with the image's.
			DICOMCodecUtils.Union(b.DataObject, image);
			Assert.Equal("B", b.PatientName);
			Assert.Equal("1", b.PatientID);
			DICOMCodecUtils.Copy(b.DataObject, image);
			Assert.Equal("A", b.PatientName);
			// The deep copy is independent: renaming it leaves b as it was.
			IDataObject copy = DICOMCodecUtils.DeepCopyDataObject(b.DataObject, DICOMCodec.DEFAULT_BROKER_CONTEXT);
			new DICOMCodec(copy).PatientName = "C";
			Assert.Equal("A", b.PatientName);
			// One value is replaced, the StudyID "7".
			Assert.Equal(1, DICOMCodecUtils.ReplaceAll(copy, "7", "8"));
			Assert.Equal("8", new DICOMCodec(copy).StudyID);
		}

		[Fact]
		public void ImageAndFrameRoidsComeFromTheRepositoryOrAreComposed() {
			DataRepositoryConnection repository = new DataRepositoryConnection();
			IDataObject image = DICOMCodec.CreatePersistentDataObject("Image", DICOMCodec.DEFAULT_BROKER_CONTEXT);
			new DICOMCodec(image).SOPInstanceUID = "1.2.3.13";
			DICOMCodecUtils.SetROID(image, "image-roid");
			for (uint nr = 1; nr <= 2; nr++) {
				IDataObject frame = DICOMCodec.CreatePersistentDataObject("Frame", DICOMCodec.DEFAULT_BROKER_CONTEXT);
				new DICOMCodec(frame).SetUInt32(0x2001107Cu, nr);
				DICOMCodecUtils.SetROID(frame, "frame-roid-" + nr);
				DICOMCodecUtils.AddChild(frame, image);
			}
			repository.Store(image);
			// A UID stored in the repository returns the ROID set on it; frame 2 is found among
			// the image's children by its frame number.
			Assert.Equal("image-roid", DICOMCodecUtils.GetImageRoid(repository, "1.2.3.13", "1.2", "1", "p"));
			Assert.Equal("frame-roid-2", DICOMCodecUtils.GetFrameRoid(repository, 2, "1.2.3.13", "1.2", "1", "p"));
			// An unknown UID "1.2.3" returns a ROID composed from the patient, study, series and
			// image arguments, with "FRAME+2+" in front for the frame.
			Assert.Equal("IMAGE+<PATIENT>p<STUDY>1<SERIES>1.2<IMAGE>1.2.3", DICOMCodecUtils.GetImageRoid(repository, "1.2.3", "1.2", "1", "p"));
			Assert.Equal("FRAME+2+<PATIENT>p<STUDY>1<SERIES>1.2<IMAGE>1.2.3", DICOMCodecUtils.GetFrameRoid(repository, 2, "1.2.3", "1.2", "1", "p"));
		}

		[Fact]
		public void FrameConvertedToImageGetsAValidSeriesUidAndItsPixels() {
			DICOMCodec source = NewImage(12, 11, new ushort[] { 1, 2, 3, 4 });
			IDataObject image = DICOMCodec.CreateHierarchicalDataObject("Image", DICOMCodec.DEFAULT_BROKER_CONTEXT);
			DICOMCodecUtils.Copy(image, source.DataObject);
			// The image is turned into frame 1 and rebuilt as a hierarchical frame under it before
			// being converted back.
			IDataObject frame = FrameUtilities.ConvertImageToFrame(image, 1);
			new DICOMCodec(frame).SOPInstanceUID = "1.2.3.4.1";
			frame = FrameUtilities.CreateHierarchicalFrame(frame, image);
			Assert.True(FrameUtilities.IsFrame(frame));
			IDataObject converted = FrameUtilities.ConvertFrameToImage(frame);
			DICOMCodec codec = new DICOMCodec(converted);
			// The converted image is expected to take the frame's SOP instance UID "1.2.3.4.1" as
			// its series UID.
			Assert.Equal("1.2.3.4.1", codec.SeriesInstanceUID);
			Assert.Equal(new ushort[] { 1, 2, 3, 4 }, codec.Pixels);
		}

		[Fact]
		public void PiimMultiFrameImageKeepsEveryFrame() {
			DICOMCodec source = NewImage(12, 11, new ushort[] { 1, 2, 3, 4, 5, 6, 7, 8 });
			source.NumberOfFrames = 2;
			// Eight values over two frames of 2x2 pixels, so frame 1 holds 5..8.
			IDataObject piim = FrameUtilities.ConvertToPIIMMFImage(source.DataObject);
			DICOMCodec codec = new DICOMCodec(piim);
			Assert.Equal(2, codec.NumberOfFrames);
			Assert.Equal(new ushort[] { 5, 6, 7, 8 }, codec.GetPixels(1));
		}

		[Fact]
		public void EmrImageHoldsEveryFrameAsAnImage() {
			DICOMCodec source = NewImage(12, 11, new ushort[] { 1, 2, 3, 4, 5, 6, 7, 8 });
			source.NumberOfFrames = 2;

			// The per-frame images come back as an object array under one tag of the converted
			// object.
			IDataObject[] images = new DICOMCodec(FrameUtilities.ConvertToEMRImage(source.DataObject)).GetObjectArray(0x10011011u);

			Assert.Equal(2, images.Length);
			Assert.Equal(new ushort[] { 5, 6, 7, 8 }, new DICOMCodec(images[1]).GetPixels(0));
			string uid0 = new DICOMCodec(images[0]).SOPInstanceUID;
			Assert.NotNull(uid0);
			// Each image gets a new SOP instance UID, different from the source's and from each
			// other's.
			Assert.NotEqual("1.2.3.4", uid0);
			Assert.NotEqual(uid0, new DICOMCodec(images[1]).SOPInstanceUID);
		}

		// 9. URLRandomAccessByteInputStream

		[Fact]
		public void UrlStreamReadsToTheEndAndRewindReopens() {
			string file = TempFile("url.bin");
			File.WriteAllBytes(file, new byte[] { 9, 8, 7 });
			using (URLRandomAccessByteInputStream stream = new URLRandomAccessByteInputStream(new Uri(file))) {
				MemoryStream copy = new MemoryStream();
				stream.CopyTo(copy);
				Assert.Equal(new byte[] { 9, 8, 7 }, copy.ToArray());
				// After the end a read returns 0; setting Position back to 1 then reads byte 8
				// again.
				Assert.Equal(0, stream.Read(new byte[4], 0, 4));
				stream.Position = 1;
				Assert.Equal(8, stream.ReadByte());
			}
		}

		/// <summary>Answers every address of its scheme with Bytes through a stream that cannot seek, as a web response does.</summary>
		private class ForwardOnlyRequest : WebRequest, IWebRequestCreate {
			internal static readonly byte[] Bytes = { 9, 8, 7 };

			/// <summary>
			/// Any URI of the registered scheme gets a new request that answers the same bytes.
			/// </summary>
			public WebRequest Create(Uri uri) {
				return new ForwardOnlyRequest();
			}

			public override WebResponse GetResponse() {
				return new ForwardOnlyResponse();
			}
		}

		private class ForwardOnlyResponse : WebResponse {
			public override Stream GetResponseStream() {
				return new ForwardOnlyStream(ForwardOnlyRequest.Bytes);
			}
		}

		/// <summary>
		/// Reports CanSeek false and throws on Length and Position, so the data can only be read
		/// forward, as with a network response.
		/// </summary>
		private class ForwardOnlyStream : MemoryStream {
			public ForwardOnlyStream(byte[] bytes) : base(bytes) {}
			public override bool CanSeek { get { return false; } }
			public override long Length { get { throw new NotSupportedException(); } }
			public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		}

		[Fact]
		public void UrlStreamFromAWebAddressReadsToTheEndAndRewindReopens() {
			// RegisterPrefix is process-wide, so the scheme stays registered for the rest of the
			// run.
			WebRequest.RegisterPrefix("forward-only", new ForwardOnlyRequest());
			using (URLRandomAccessByteInputStream stream = new URLRandomAccessByteInputStream(new Uri("forward-only://host/url.bin"))) {
				MemoryStream copy = new MemoryStream();
				stream.CopyTo(copy);
				Assert.Equal(ForwardOnlyRequest.Bytes, copy.ToArray());
				Assert.Equal(0, stream.Read(new byte[4], 0, 4));
				// The response stream cannot seek, so reading at position 1 relies on the stream
				// fetching the bytes again.
				stream.Position = 1;
				Assert.Equal(8, stream.ReadByte());
			}
		}
	}
}
