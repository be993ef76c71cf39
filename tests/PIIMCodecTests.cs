/*
 * Tests that the PIIM codec reads each presentation aspect back from what was written, some
 * through its own setters and others through raw items appended to a private sequence with
 * AddItem. They cover graphics layers and texts, displayed area and spatial transforms, and
 * modality, presentation and colour-scale LUTs. They also cover filters, mixing, blending,
 * shutters, VOI windows with sub windows, and overlays, and check that ToDICOM moves private
 * shutters and overlays into their standard form. Each test starts from a bare state made by
 * NewState.
 */
using System;
using System.Drawing;
using Xunit;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.Display.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tests {
	public class PIIMCodecTests {
		private static IDataObject NewState() {
			// A presentation state with no image behind it, so each test writes every attribute it
			// reads.
			return DICOMCodec.CreateDataObject("PresentationState", DICOMCodec.DEFAULT_BROKER_CONTEXT);
		}
		// A VOI of centre 40, width 400 with a sub window of centre 100, width 200.
		private static DICOM.VOIGLTrafo SubWindowTrafo() {
			DICOM.VOIGLTrafo trafo = new DICOM.VOIGLTrafo();
			trafo.WindowCenter = new[] { 40.0 };
			trafo.WindowWidth = new[] { 400.0 };
			trafo.WindowCenterSub = new[] { 100.0 };
			trafo.WindowWidthSub = new[] { 200.0 };
			return trafo;
		}

		/// <summary>
		/// Appends a new item to a sequence of the state and gives a codec over it, for writing an
		/// aspect in its private form.
		/// </summary>
		private static PIIMCodec AddItem(PIIMCodec state, uint sequence) {
			IDataObject item = DICOMCodec.CreateDataObject("Item", DICOMCodec.DEFAULT_BROKER_CONTEXT);
			// The sequence is read when present or started empty, grown by one and written back
			// whole, so earlier items keep their places and the new one is last.
			IDataObject[] items = state.HasAttribute(sequence) ? state.GetObjectArray(sequence) : new IDataObject[0];
			Array.Resize(ref items, items.Length + 1);
			items[items.Length - 1] = item;
			state.SetObjectArray(sequence, items);
			return new PIIMCodec(item);
		}

		[Fact]
		public void GfxCodecLayersGraphicsAndTextsDecodeBackThroughGfxAnnotations() {
			IDataObject ps = NewState();
			GfxCodec writer = new GfxCodec(ps);
			writer.ActiveLayerName = "Measure";
			writer.ActiveLayerColor = Color.Yellow;
			// Graphics go into the layer named by ActiveLayerName at the time of drawing: the line
			// and circle into Measure, the text into Notes.
			writer.DrawLine(new Pen(Color.Red, 2f), 10f, 20f, 30f, 40f);
			writer.DrawCircle(new Pen(Color.Lime), 50f, 60f, 10f, Color.Blue);
			writer.ActiveLayerName = "Notes";
			writer.DrawString(Color.Cyan, new Font("Arial", 12f), "Hello", new RectangleF(5f, 6f, 100f, 30f),
				StringAlignment.Near, TextDirection.Horizontal, Color.Black, Color.White);

			DICOM.GfxAnnotations annotations = new PIIMCodec(ps).GfxAnnotations;

			DICOM.GfxLayer[] layers = annotations.Layers;
			// Layers come back in the order they were first used.
			Assert.Equal(new[] { "Measure", "Notes" }, Array.ConvertAll(layers, l => l.Name));
			Assert.Equal(Color.Yellow.ToArgb(), layers[0].Color.ToArgb());
			DICOM.GfxObject line = layers[0].GfxObjects[0];
			Assert.Equal("POLYLINE", line.Type);
			Assert.Equal(new[] { 10f, 20f, 30f, 40f }, line.Coordinates);
			Assert.Equal(Color.Red.ToArgb(), line.Color.ToArgb());
			Assert.Equal(2f, line.LineWidth);
			DICOM.GfxObject circle = layers[0].GfxObjects[1];
			Assert.Equal("CIRCLE", circle.Type);
			// The circle is stored as its centre and a point on it: the 10 given to DrawCircle
			// puts that point 5 to the right, at (55, 60).
			Assert.Equal(new[] { 50f, 60f, 55f, 60f }, circle.Coordinates);
			Assert.True(circle.Filled);
			Assert.Equal(Color.Blue.ToArgb(), circle.FillColor.ToArgb());
			DICOM.GfxText text = layers[1].GfxTexts[0];
			Assert.Equal("Hello", text.Text);
			Assert.Equal(new PointF(5f, 6f), text.TextBox.TopLeftHandCorner);
			// The text box corners come from the rectangle: (5 + 100, 6 + 30) = (105, 36).
			Assert.Equal(new PointF(105f, 36f), text.TextBox.BottomRightHandCorner);
			Assert.Equal(StringAlignment.Near, text.TextBox.Alignment);
			Assert.Equal(Color.Cyan.ToArgb(), text.ForeColor.ToArgb());
			Assert.Equal(Color.Black.ToArgb(), text.ShadowColor.ToArgb());
			Assert.Equal(Color.White.ToArgb(), text.BackColor.ToArgb());
			Assert.Equal(12f, text.Font.SizeInPoints);
		}

		[Fact]
		public void TransformationAspectsRoundTrip() {
			PIIMCodec state = new PIIMCodec(NewState());
			DICOM.DisplayedArea area = new DICOM.DisplayedArea();
			area.TopLeftHandCorner = new Point(3, 4);
			area.BottomRightHandCorner = new Point(300, 400);
			area.ZoomMode = "MAGNIFY";
			area.ZoomFactor = 2f;
			area.PixelWidth = 0.5f;
			area.PixelSizeRatio = 2f;
			state.DisplayedAreas = new[] { area };
			// The spatial transform is written raw into a private item as a rotation and a flip
			// flag, then read back through SpatialTrafos.
			PIIMCodec spatial = AddItem(state, 0x2001106AU);
			spatial.SetSingle(0x200110C6U, 90f);
			spatial.SetString(0x00700041U, "Y");

			DICOM.DisplayedArea readArea = state.DisplayedAreas[0];
			Assert.Equal(new Point(3, 4), readArea.TopLeftHandCorner);
			Assert.Equal(new Point(300, 400), readArea.BottomRightHandCorner);
			Assert.Equal("MAGNIFY", readArea.ZoomMode);
			Assert.Equal(2f, readArea.ZoomFactor);
			Assert.Equal(0.5f, readArea.PixelWidth);
			Assert.Equal(2f, readArea.PixelSizeRatio);
			DICOM.SpatialTrafo trafo = state.SpatialTrafos[0];
			Assert.Equal(90f, trafo.Rotation);
			Assert.True(trafo.Flipped);
		}

		[Fact]
		public void LutAspectsRoundTripInTheirPrivateForms() {
			PIIMCodec state = new PIIMCodec(NewState());
			DICOM.ModalityGLTrafo modality = new DICOM.ModalityGLTrafo();
			modality.RescaleIntercept = -1024;
			modality.RescaleSlope = 2;
			state.ModalityGLTrafos = new[] { modality };
			DICOM.PresentationGLTrafo presentation = new DICOM.PresentationGLTrafo();
			presentation.InverseSub = new ThreeState(true);
			state.PresentationGLTrafo = presentation;
			// The colour scale is written raw into a private item as a name and eight samples.
			PIIMCodec scale = AddItem(state, 0x20071F01U);
			scale.SetString(0x200110C7U, "HOT");
			scale.SetSingleArray(0x200110C9U, new[] { 0f, 0f, 0f, 0f, 1f, 1f, 0.5f, 0f });

			// Shows that the modality setter wrote its private form under this sequence.
			Assert.True(state.HasAttribute(0x20011068U));
			DICOM.ModalityGLTrafo readModality = state.ModalityGLTrafos[0];
			Assert.Equal(-1024, readModality.RescaleIntercept);
			Assert.Equal(2, readModality.RescaleSlope);
			Assert.True(state.PresentationGLTrafo.InverseSub.IsTrue);
			DICOM.ColorScale readScale = state.ColorScales[0];
			Assert.Equal("HOT", readScale.Name);
			Assert.Equal(new[] { 0f, 0f, 0f, 0f, 1f, 1f, 0.5f, 0f }, readScale.Samples);
		}

		[Fact]
		public void FilterAspectsReadFromTheirPrivateForms() {
			PIIMCodec state = new PIIMCodec(NewState());
			PIIMCodec edge = AddItem(state, 0x2001106BU);
			edge.SetSingle(0x200110CBU, 1.5f);
			edge.SetSingle(0x200110CCU, 0.5f);
			// A two-value array gives the kernel size as width then height, 7 by 5.
			edge.SetUInt16Array(0x200110CDU, new ushort[] { 7, 5 });
			edge.SetString(0x200110CFU, "SOFT");
			PIIMCodec harmonization = AddItem(state, 0x20011079U);
			harmonization.SetSingle(0x200110CBU, 0.8f);
			harmonization.SetSingle(0x200110D1U, 0.25f);
			harmonization.SetDouble(0x200110D2U, 12.5);
			harmonization.SetUInt16Array(0x200110CDU, new ushort[] { 31, 31 });

			DICOM.EdgeEnhancement readEdge = state.EdgeEnhancement;
			Assert.Equal(1.5f, readEdge.Gain);
			Assert.Equal(0.5f, readEdge.GainSub);
			Assert.Equal(new Size(7, 5), readEdge.KernelSize);
			Assert.Equal("SOFT", readEdge.TasteAdapt);
			DICOM.Harmonization readHarmonization = state.Harmonization;
			Assert.Equal(0.8f, readHarmonization.Gain);
			Assert.Equal(0.25f, readHarmonization.Factor);
			Assert.Equal(12.5, readHarmonization.Offset);
			Assert.Equal(new Size(31, 31), readHarmonization.KernelSize);
		}

		[Fact]
		public void MixingReadsItsMasksAndEnabledFlagFromThePrivateForm() {
			PIIMCodec state = new PIIMCodec(NewState());
			PIIMCodec mixing = AddItem(state, 0x2001106FU);
			// The enabled flag NO turns mixing off; once the flag is removed MixingEnabled is
			// true, so a missing flag counts as enabled.
			mixing.SetString(0x200110D3U, "NO");
			mixing.SetSingleArray(0x200110D9U, new[] { 1.5f, -2f });
			// The mask reference goes into a sequence nested inside the mixing item, not the
			// state.
			PIIMCodec mask = AddItem(mixing, 0x200110D4U);
			mask.ImageReference = new DICOM.ImageReference("1.2.3.4", "1.2.840.10008.5.1.4.1.1.12.1", null);

			DICOM.Mixing read = state.Mixings[0];
			Assert.False(state.MixingEnabled);
			Assert.Equal(new[] { 1.5f, -2f }, read.ShiftA);
			Assert.Equal("1.2.3.4", read.Masks.AsArray[0].SOPInstanceUID);
			mixing.RemoveTag(0x200110D3U);
			Assert.True(state.MixingEnabled);
		}

		[Fact]
		public void BlendingReadsOpacityPositionAndColorKey() {
			PIIMCodec state = new PIIMCodec(NewState());
			PIIMCodec blending = AddItem(state, 0x00700402U);
			blending.SetSingle(0x00700403U, 0.25f);
			// SUPERIMPOSED reads back as Underlying false; the colour key is stored as its ARGB
			// value in an unsigned integer.
			blending.SetString(0x00700405U, "SUPERIMPOSED");
			blending.SetUInt32(0x200110CAU, (uint)Color.Magenta.ToArgb());

			DICOM.Blending read = state.Blending[0];
			Assert.Equal(0.25f, read.Alpha);
			Assert.False(read.Underlying);
			Assert.Equal(Color.Magenta.ToArgb(), read.ColorKey.ToArgb());
		}

		[Fact]
		public void PrivateShuttersReadBackOnePerItemAndToDICOMMergesTheirShapes() {
			IDataObject ps = NewState();
			// The rectangle is given as left, top, width, height and comes back as its four
			// corners from the top left: 10 + 30 = 40 and 20 + 40 = 60.
			new ShutterCodec(ps).DrawRectangle(10f, 20f, 30f, 40f);
			DICOM.Shutter circle = new DICOM.Shutter();
			circle.SetCoordinates(new[] { 50f, 60f, 25f }, "CIRCULAR");
			AddItem(new PIIMCodec(ps), 0x20011069U).Shutter = circle;

			DICOM.Shutter[] shutters = new PIIMCodec(ps).Shutters.AsArray;
			// One shutter per source: the rectangle from the shutter codec and the circle from the
			// private item.
			Assert.Equal(2, shutters.Length);
			Assert.Equal(new[] { 10f, 20f, 40f, 20f, 40f, 60f, 10f, 60f }, shutters[0].GetCoordinates("RECTANGULAR"));
			// ToDICOM removes the private shutter sequence and merges both shapes into the one
			// standard shutter.
			new PresentationCodec(ps).ToDICOM(false);
			DICOM.Shutter standard = new PIIMCodec(ps).Shutter;
			Assert.False(new PIIMCodec(ps).HasAttribute(0x20011069U));
			Assert.Equal(new[] { 10f, 20f, 40f, 20f, 40f, 60f, 10f, 60f }, standard.GetCoordinates("RECTANGULAR"));
			Assert.Equal(new[] { 50f, 60f, 25f }, standard.GetCoordinates("CIRCULAR"));
		}

		[Fact]
		public void DynamicLinearVoiOfPresentationToolsIsReadBackFromTheSoftcopyVoiItem() {
			IDataObject ps = NewState();
			PIIMCodec picture = new PIIMCodec(DICOMCodec.CreateDataObject("Image", DICOMCodec.DEFAULT_BROKER_CONTEXT));
			// The picture carries 12 and 0 under two tags; the window set for it, centre 2047.5
			// and width 4096, covers values 0 to 4095.
			picture.SetUInt16(0x00280101U, 12);
			picture.SetUInt16(0x00280103U, 0);

			PresentationTools.ApplyDynamicLinearVoi(ps, picture.DataObject);

			PIIMCodec state = new PIIMCodec(ps);
			// The window goes into a single item of this sequence, with nothing written under the
			// second tag.
			Assert.Single(state.GetObjectArray(0x00283110U));
			Assert.False(state.HasAttribute(0x00281050U));
			DICOM.VOIGLTrafo trafo = state.VOIGLTrafos[0];
			Assert.True(trafo.DynamicLinearVoi);
			Assert.Equal(new[] { 2047.5 }, trafo.WindowCenter);
			Assert.Equal(new[] { 4096.0 }, trafo.WindowWidth);
		}

		[Fact]
		public void VoiTrafoKeepsItsSubWindowRoundingAndDynamicFlagInTheSoftcopyVoiSequence() {
			PIIMCodec state = new PIIMCodec(NewState());
			DICOM.VOIGLTrafo trafo = SubWindowTrafo();
			trafo.WindowRoundingFactor = 0.5f;
			trafo.DynamicLinearVoi = true;

			state.VOIGLTrafos = new[] { trafo };

			// The dynamic flag is kept in the first sequence item, and the whole transform, with
			// its sub window and its rounding factor of 0.5, reads back equal.
			Assert.True(new PIIMCodec(state.GetObjectArray(0x00283110U)[0]).DynamicLinearVoi);
			Assert.Equal(trafo, state.VOIGLTrafos[0]);
		}

		[Fact]
		public void ContrastBrightnessGoesToTheSubWindowOnlyWhileMixingIsEnabled() {
			PIIMCodec state = new PIIMCodec(NewState());
			DICOM.VOIGLTrafo trafo = SubWindowTrafo();
			state.VOIGLTrafos = new[] { trafo };
			// An empty mixing item has no enabled flag, so mixing counts as enabled.
			PIIMCodec mixing = AddItem(state, 0x2001106FU);

			DICOMLutModel.ApplyContrastBrightness(state.DataObject, 12, false, 0f, 0f, true);

			DICOM.VOIGLTrafo mixed = state.VOIGLTrafos[0];
			// With mixing enabled, the full-range window of 2047.5 and 4096 goes to the sub window
			// while the main centre stays 40.
			Assert.Equal(new[] { 40.0 }, mixed.WindowCenter);
			Assert.Equal(new[] { 2047.5 }, mixed.WindowCenterSub);
			Assert.Equal(new[] { 4096.0 }, mixed.WindowWidthSub);
			ImageGeometry geometry = new ImageGeometry();
			geometry.BitsStored = 12;
			// The LUT model reads the sub window in this case: 2047.5 of 4095 is 0.5.
			Assert.Equal(2047.5f / 4095f, new DICOMLutModel(state, geometry).WindowCenter, 5);
			mixing.SetString(0x200110D3U, "NO");
			// With mixing off, the same call writes the main window instead.
			DICOMLutModel.ApplyContrastBrightness(state.DataObject, 12, false, 0f, 0f, true);
			DICOM.VOIGLTrafo unmixed = state.VOIGLTrafos[0];
			Assert.Equal(new[] { 2047.5 }, unmixed.WindowCenter);
			Assert.Equal(new[] { 4096.0 }, unmixed.WindowWidth);
		}

		[Fact]
		public void PrivateOverlayIsFoundByItsOverlayIDAndToDICOMMovesItToGroup6000() {
			IDataObject ps = NewState();
			PIIMCodec item = AddItem(new PIIMCodec(ps), 0x20011065U);
			// The private overlay item carries OverlayID 2 and an 8 by 8 bitmap, 64 bits held in 8
			// bytes.
			item.OverlayID = 2;
			DICOM.Overlay overlay = new DICOM.Overlay();
			overlay.Bitmap = new OverlayBitMap(new byte[] { 0xFF, 0, 0, 0, 0, 0, 0, 0x81 }, 8, 8);
			overlay.Location = new Point(3, 4);
			overlay.Label = "ROI";
			item.SetOverlay(overlay, 0, 0);

			PIIMCodec state = new PIIMCodec(ps);
			// Lookup by index 0 gives nothing and index 1 gives the private overlay, which carries
			// OverlayID 2.
			Assert.Null(state.GetOverlay(0, "G"));
			Assert.Equal("ROI", state.GetOverlay(1, "G").Label);
			// ToDICOM removes the private overlay sequence and puts the overlay in standard form,
			// where index 0 finds it with the same location and bits.
			new PresentationCodec(ps).ToDICOM(false);
			Assert.False(state.HasAttribute(0x20011065U));
			DICOM.Overlay standard = state.GetOverlay(0, "G");
			Assert.Equal(new Point(3, 4), standard.Location);
			Assert.Equal(new byte[] { 0xFF, 0, 0, 0, 0, 0, 0, 0x81 }, standard.Bitmap.Bits);
		}
	}
}
