/*
 * Exercises the presentation-state codecs against in-memory DICOM data objects. GfxCodec,
 * ShutterCodec, PresentationCodec, SceneCodec and ViewerControlCodec read and write parts of a
 * presentation state. DICOMMerger, DICOMRepairUtil, ReferenceUtils, UIDManager and
 * DICOMCoordConverter combine, fill in, prune, renumber and convert that data. Most tests build
 * images with the Image helper and wrap them through PresentationCodec.CreatePresentationstate.
 * They then check results through a fresh codec over the same data object, so the assertions read
 * what the object itself now holds. One test drives a modal Windows Forms dialog from an
 * Application.Idle handler.
 */
using System;
using System.Drawing;
using Application = System.Windows.Forms.Application;
using Button = System.Windows.Forms.Button;
using Form = System.Windows.Forms.Form;
using Xunit;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Public.Applications.DataAccess.ImageInformationModel;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tests {
	public class PresentationCodecsTests {
		/// <summary>
		/// Builds a hierarchical Image object with the given SOP instance and series UIDs, the MR
		/// storage SOP class, a fixed study UID of 1.2.3, cols by rows pixels and MONOCHROME2.
		/// Tests that want images in one series pass the same series UID.
		/// </summary>
		static IDataObject Image(string sop, string series, int cols, int rows) {
			IDataObject image = DICOMCodec.CreateHierarchicalDataObject("Image", null);
			DICOMCodec codec = new DICOMCodec(image);
			codec.SOPInstanceUID = sop;
			codec.SOPClassUID = "1.2.840.10008.5.1.4.1.1.4";
			codec.SeriesInstanceUID = series;
			codec.StudyInstanceUID = "1.2.3";
			codec.Size = new Size(cols, rows);
			codec.PhotometricInterpretation = "MONOCHROME2";
			return image;
		}

		/// <summary>
		/// A reference to the whole image, since no frame list is given.
		/// </summary>
		static DICOM.ImageReference Ref(string sop) {
			return new DICOM.ImageReference(sop, "1.2.840.10008.5.1.4.1.1.4", null);
		}

		[Fact]
		public void GfxCodecDrawsItemsIntoLayersAndEditsThem() {
			IDataObject ps = PresentationCodec.CreatePresentationstate(Image("1.1", "9.9", 64, 32));
			GfxCodec gfx = new GfxCodec(ps);
			Pen pen = new Pen(Color.Red, 2);
			// Drawn before any layer is named, so the circle lands in defaultLayer, as checked
			// further down.
			IDataObject circle = gfx.DrawCircle(pen, 10, 10, 4, Color.Empty);
			gfx.DrawLine(pen, 0, 0, 5, 5);
			gfx.DrawString(Color.Yellow, "hello", new PointF(3, 4));
			// Naming a new active layer gives a second layer, which receives the rectangle and the
			// point.
			gfx.ActiveLayerName = "second";
			gfx.Transient = true;
			gfx.DrawRectangle(pen, 1, 1, 8, 8, Color.Blue);
			gfx.DrawPoint(pen, 2, 2);
			// The count is 2 while Transient is on, and 4 (circle, line, rectangle, point) once it
			// is off. The string is counted apart as a text object.
			Assert.Equal(2, gfx.NrOfGfxObjects);
			gfx.Transient = false;
			Assert.Equal(2, gfx.NrOfLayers);
			Assert.Equal(4, gfx.NrOfGfxObjects);
			Assert.Equal(1, gfx.NrOfTextObjects);
			Assert.Equal("defaultLayer", gfx.GetReferencedLayer(circle));
			// A GfxCodec over a single item edits that item: Translate by (1,2) moves its first
			// coordinate from (x,y) to (x+1,y+2).
			GfxCodec item = new GfxCodec(circle);
			PointF[] before = (PointF[])item.Coordinates;
			item.Translate(new PointF(1, 2));
			PointF[] moved = (PointF[])item.Coordinates;
			Assert.Equal(new PointF(before[0].X + 1, before[0].Y + 2), moved[0]);
			// Removing the circle and the whole second layer, which takes the rectangle and point
			// with it, leaves one layer holding only the line.
			gfx.RemoveGfxObject(circle);
			gfx.RemoveLayer("second");
			Assert.Equal(1, gfx.NrOfLayers);
			Assert.Equal(1, gfx.NrOfGfxObjects);
		}

		[Fact]
		public void GfxCodecRemovingAnObjectAddsNoAnnotationGroupsForOtherLayers() {
			// Only the last of the three layer names receives the line. Removing the line must
			// leave no annotation groups behind for first or second, so the count drops to 0.
			GfxCodec gfx = new GfxCodec(PresentationCodec.CreatePresentationstate());
			gfx.ActiveLayerName = "first";
			gfx.ActiveLayerName = "second";
			gfx.ActiveLayerName = "third";
			IDataObject line = gfx.DrawLine(new Pen(Color.Red), 0, 0, 5, 5);
			gfx.RemoveGfxObject(line);
			Assert.Equal(0, gfx.NrOfAnnotations);
		}

		[Fact]
		public void GfxCodecArrowEndCapIsDecodedAsArrowhead() {
			IDataObject ps = PresentationCodec.CreatePresentationstate();
			GfxCodec gfx = new GfxCodec(ps);
			Pen pen = new Pen(Color.Red);
			// The ArrowAnchor end cap is what must come back as an arrowhead once PIIMCodec
			// decodes the stored line into a GfxObject.
			pen.EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor;
			IDataObject line = gfx.DrawLine(pen, 0, 0, 5, 5);
			DICOM.GfxObject decoded = new PIIMCodec(line).GfxObject;
			Assert.Equal(Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants.Marker.ARROWHEAD, decoded.EndPointStyle);
		}

		[Fact]
		public void GfxCodecWritesAnchorVisibilityOfA3DTextAsN() {
			IDataObject ps = PresentationCodec.CreatePresentationstate();
			GfxCodec gfx = new GfxCodec(ps);
			// A string anchored at a Point3F rather than a PointF gets N written under
			// 0x00700015U.
			IDataObject text = gfx.DrawString(Color.White, SystemFonts.DefaultFont, "t", new Point3F(1, 2, 3), Color.Black, Color.Empty);
			Assert.Equal("N", new DICOMCodec(text).GetString(0x00700015U));
		}

		[Fact]
		public void PresentationCodecCreatesSplitsAndQueriesReferences() {
			IDataObject a = Image("1.1", "9.9", 64, 32);
			IDataObject b = Image("1.2", "9.9", 64, 32);
			IDataObject c = Image("1.3", "9.8", 64, 32);
			// The state starts with a and b, both in series 9.9. Image c, in series 9.8, is only
			// referenced after the Join below.
			IDataObject ps = PresentationCodec.CreatePresentationstate(new IDataObject[] { a, b });
			PresentationCodec codec = new PresentationCodec(ps);
			Assert.True(codec.References(a));
			Assert.False(codec.References(c));
			// After both images are listed explicitly, Split(false) yields one state per image,
			// and the first part refers to a alone.
			codec.SetExplicitImageReferences();
			Assert.Equal(2, codec.NrOfExplicitImageReferences);
			IDataObject[] parts = codec.Split(false);
			Assert.Equal(2, parts.Length);
			PresentationCodec first = new PresentationCodec(parts[0]);
			Assert.True(first.References(a));
			Assert.False(first.References(b));
			// Extracting b from series 9.9 gives a state that leaves a out.
			Assert.False(new PresentationCodec(codec.ExtractPresentation(b, "9.9")).References(a));
			IDataObject other = PresentationCodec.CreatePresentationstate(c);
			codec.Join(other);
			Assert.True(codec.References(c));
			// The shutter drawn here sits in the sequence under 0x20011069U. ToDICOM(false)
			// removes that sequence and writes RECTANGULAR under 0x00181600U instead.
			new ShutterCodec(ps).DrawRectangle(1, 2, 3, 4);
			codec.ToDICOM(false);
			Assert.False(codec.HasAttribute(0x20011069U));
			Assert.Equal("RECTANGULAR", codec.GetString(0x00181600U));
		}

		[Fact]
		public void PresentationCodecSqueezeRemovesEmptySequences() {
			IDataObject ps = PresentationCodec.CreatePresentationstate();
			PresentationCodec codec = new PresentationCodec(ps);
			// Two empty sequences set by hand. Squeeze drops each attribute whose sequence holds
			// no items.
			codec.SetObjectArray(0x00700001U, new IDataObject[0]);
			codec.SetObjectArray(0x00700060U, new IDataObject[0]);
			codec.Squeeze();
			Assert.False(codec.HasAttribute(0x00700001U));
			Assert.False(codec.HasAttribute(0x00700060U));
		}

		[Fact]
		public void PresentationCodecDecodesSceneWrittenBySceneCodec() {
			IDataObject ps = PresentationCodec.CreatePresentationstate();
			IDataObject scene = DICOMCodec.CreateDataObject("Scene", null);
			IDataObject frame = DICOMCodec.CreateDataObject("FrameGeometry", null);
			// A 400 by 300 PARALLEL frame goes into the scene's view geometry, and the 200 by 100
			// scene goes into the state through the Scene property. PresentationCodec.Scenes must
			// then decode what SceneCodec wrote.
			SceneCodec frameCodec = new SceneCodec(frame);
			frameCodec.FrameExtent = new SizeF(400, 300);
			frameCodec.FrameType = "PARALLEL";
			SceneCodec sceneCodec = new SceneCodec(scene);
			sceneCodec.SetObjectArray(TagFactory.TagSceneViewGeometry, new IDataObject[] { frame });
			sceneCodec.DisplayColumns = 200;
			sceneCodec.DisplayRows = 100;
			SceneCodec psCodec = new SceneCodec(ps);
			psCodec.Scene = scene;
			DICOM.Scene[] scenes = new PresentationCodec(ps).Scenes;
			DICOM.FrameGeometry geometry = (DICOM.FrameGeometry)scenes[0].Geometry;
			Assert.Equal(200, scenes[0].DisplayColumns);
			Assert.Equal(new SizeF(400, 300), geometry.Extent);
			Assert.Equal("PARALLEL", geometry.FrameType);
			// The grid divides frame extent by display size: cells are 400 / 200 = 2 wide and 300
			// / 100 = 3 high, so the ratio is 3 / 2 = 1.5.
			IGrid grid = psCodec.SceneResultGrid;
			Assert.Equal(2f, grid.CellWidth);
			Assert.Equal(1.5f, grid.CellSizeRatio);
		}

		[Fact]
		public void PresentationCodecGivesNoLightForAnUnsupportedLightType() {
			// Even with an intensity set, a SpotLight item yields no LightSource.
			PresentationCodec light = new PresentationCodec(DICOMCodec.CreateDataObject("SpotLight", null));
			light.SetDouble(TagFactory.TagSceneLightIntensity, 0.5);
			Assert.Null(light.LightSource);
		}

		[Fact]
		public void GrayLevelTrafosAreEqualBothWaysOrNeither() {
			// Equality compares settings. Two inverse trafos match, an inverse and a default one
			// do not, and a ModalityGLTrafo with a LUT differs from an empty one.
			DICOM.PresentationGLTrafo inverse = new DICOM.PresentationGLTrafo(), alsoInverse = new DICOM.PresentationGLTrafo();
			inverse.Inverse = true;
			alsoInverse.Inverse = true;
			Assert.True(inverse.Equals(alsoInverse));
			Assert.False(inverse.Equals(new DICOM.PresentationGLTrafo()));
			DICOM.ModalityGLTrafo withLut = new DICOM.ModalityGLTrafo();
			withLut.AddLut(new DICOM.Lut());
			Assert.False(withLut.Equals(new DICOM.ModalityGLTrafo()));
		}

		[Fact]
		public void SceneCodecMovesColorMapWidthAndLevel() {
			IDataObject map = DICOMCodec.CreateDataObject("ColorMap", null);
			SceneCodec codec = new SceneCodec(map);
			// Samples come in groups of four, each starting with its position. Positions 100 and
			// 300 give width 300 - 100 = 200 and level (100 + 300) / 2 = 200. Width 400 and then
			// level 500 move them to 500 - 200 = 300 and 500 + 200 = 700; the other values stay.
			codec.ColorMapSamples = new double[] { 100, 0, 0, 0, 300, 1, 1, 1 };
			Assert.Equal(200, codec.ColorMapWidth);
			Assert.Equal(200, codec.ColorMapLevel);
			codec.ColorMapWidth = 400;
			codec.ColorMapLevel = 500;
			Assert.Equal(new double[] { 300, 0, 0, 0, 700, 1, 1, 1 }, codec.ColorMapSamples);
		}

		[Fact]
		public void ShutterCodecDrawsTranslatesAndRemovesARectangleShutter() {
			IDataObject ps = PresentationCodec.CreatePresentationstate();
			ShutterCodec codec = new ShutterCodec(ps);
			// A rectangle at 10,20 of size 30 by 40 is stored as four corners, x then y: (10,20),
			// (40,20), (40,60), (10,60).
			IDataObject shutter = codec.DrawRectangle(10, 20, 30, 40);
			ShutterCodec one = new ShutterCodec(shutter);
			Assert.Equal(new int[] { 10, 20, 40, 20, 40, 60, 10, 60 }, one.GetCoordinates("RECTANGULAR"));
			// Translate moves only the shape it names, so the CIRCULAR shift leaves the corners
			// alone. Shapes the shutter lacks give null coordinates.
			one.Translate(new Size(1, 2), "RECTANGULAR");
			one.Translate(new Size(5, 5), "CIRCULAR");
			Assert.Equal(new int[] { 11, 22, 41, 22, 41, 62, 11, 62 }, one.GetCoordinates("RECTANGULAR"));
			Assert.Null(one.GetCoordinates("ELLIPSE"));
			Assert.Null(one.GetCoordinates("POLYGONAL"));
			// Removing the only shutter item drops the attribute itself rather than leaving an
			// empty sequence.
			Assert.Single(codec.GetObjectArray(0x20011069U));
			codec.RemoveShutterObject(shutter);
			Assert.False(codec.HasAttribute(0x20011069U));
		}

		/// <summary>
		/// Builds a flat ControlModel holding one Element marked #LayoutManager. With a layout
		/// string, that element also gets a LayoutConfig item carrying it; with null it gets none.
		/// </summary>
		static IDataObject ViewerControl(string layout) {
			IDataObject control = DICOMCodec.CreateFlatDataObject("ControlModel", null);
			IDataObject manager = DICOMCodec.CreateDataObject("Element", null);
			DAIUtil.SetStringValue(manager, 0x40075000U, "#LayoutManager");
			if (layout != null) {
				IDataObject config = DICOMCodec.CreateDataObject("LayoutConfig", null);
				DAIUtil.SetStringValue(config, 0x40075101U, layout);
				DAIUtil.SetDataObjectArrayValue(manager, 0x40075002U, new IDataObject[] { config });
			}
			DAIUtil.SetDataObjectArrayValue(control, 0x40075010U, new IDataObject[] { manager });
			return control;
		}

		[Fact]
		public void ViewerControlCodecReadsAndWritesSettingsAndLayout() {
			// The layout string 3x2/1 reads back as Size(3, 2), and BorderWidth reads 4 before
			// anything is set.
			ViewerControlCodec codec = new ViewerControlCodec(ViewerControl("3x2/1"));
			Assert.Equal(4, codec.BorderWidth);
			codec.BorderWidth = 7;
			codec.BackColor = Color.Navy;
			codec.AddGfxPlugin("ruler");
			codec.AddGfxPlugin("angle");
			codec.RemoveGfxPlugin("ruler");
			Assert.Equal(7, codec.BorderWidth);
			// Compared through ToArgb because Color equality also compares the known-color name,
			// so a color rebuilt from its components would not equal Color.Navy.
			Assert.Equal(Color.Navy.ToArgb(), codec.BackColor.ToArgb());
			Assert.Equal(new string[] { "angle" }, codec.GfxPlugins);
			Assert.Equal(new Size(3, 2), codec.Layout);
			codec.LayoutString = "2x2";
			Assert.Equal(new Size(2, 2), codec.Layout);
		}

		[Fact]
		public void ViewerControlCodecLayoutWithoutConfigIsOneByOne() {
			// Without a LayoutConfig item the layout reads 1x1, and a new string has nowhere to be
			// stored, so Layout stays 1 by 1.
			ViewerControlCodec codec = new ViewerControlCodec(ViewerControl(null));
			Assert.Equal("1x1", codec.LayoutString);
			codec.LayoutString = "2x2";
			Assert.Equal(new Size(1, 1), codec.Layout);
		}

		[Fact]
		public void DICOMMergerMergesObjectsAndReferencesAndSqueezesDuplicates() {
			// ps1 draws on the default layer and ps2 on other, so the merged state has two layers.
			// Merge returns a new object and ps1 keeps its single layer.
			IDataObject ps1 = PresentationCodec.CreatePresentationstate(Image("1.1", "9.9", 8, 8));
			IDataObject ps2 = PresentationCodec.CreatePresentationstate(Image("1.2", "9.9", 8, 8));
			new GfxCodec(ps1).DrawLine(new Pen(Color.Red), 0, 0, 1, 1);
			GfxCodec gfx2 = new GfxCodec(ps2);
			gfx2.ActiveLayerName = "other";
			gfx2.DrawLine(new Pen(Color.Red), 0, 0, 1, 1);
			IDataObject merged = DICOMMerger.Merge(ps1, ps2);
			Assert.Equal(2, new GfxCodec(merged).NrOfLayers);
			Assert.Equal(1, new GfxCodec(ps1).NrOfLayers);

			// refs1 holds series 9.9 with image 1.1. refs2 holds 9.9 with 1.1 and 1.2, plus an
			// empty series 9.8.
			DICOM.SeriesReferences refs1 = new DICOM.SeriesReferences();
			DICOM.SeriesReference s1 = new DICOM.SeriesReference("9.9");
			s1.ImageReferences = new DICOM.ImageReferences();
			s1.ImageReferences.Add(Ref("1.1"));
			refs1.Add(s1);
			DICOM.SeriesReferences refs2 = new DICOM.SeriesReferences();
			DICOM.SeriesReference s2 = new DICOM.SeriesReference("9.9");
			s2.ImageReferences = new DICOM.ImageReferences();
			s2.ImageReferences.Add(Ref("1.1"));
			s2.ImageReferences.Add(Ref("1.2"));
			refs2.Add(s2);
			refs2.Add(new DICOM.SeriesReference("9.8"));
			// Merge adds into refs1, joining series 9.9 rather than repeating it and not doubling
			// 1.1. The result is two series, with two images in 9.9.
			DICOMMerger.Merge(refs1, refs2);
			Assert.Equal(2, refs1.AsArray.Length);
			Assert.Equal(2, refs1.AsArray[0].ImageReferences.AsArray.Length);
			// A second 1.2 gives s2 three entries, and Squeeze collapses the duplicate to two.
			s2.ImageReferences.Add(Ref("1.2"));
			Assert.Equal(2, DICOMMerger.Squeeze(s2.ImageReferences, null).AsArray.Length);
		}

		[Fact]
		public void DICOMMergerLeavesTheSecondInputAsItWas() {
			IDataObject[] states = new IDataObject[2];
			for (int i = 0; i < 2; i++) {
				DICOM.DisplayedArea area = new DICOM.DisplayedArea();
				area.ImageReferences = new DICOM.ImageReferences();
				area.ImageReferences.Add(Ref("1." + (i + 1)));
				states[i] = PresentationCodec.CreatePresentationstate();
				new PIIMCodec(states[i]).DisplayedAreas = new DICOM.DisplayedArea[] { area };
			}
			// Each input state has one displayed area referring to image 1.1 or 1.2.
			IDataObject merged = DICOMMerger.Merge(states[0], states[1]);
			Assert.Equal(2, new PIIMCodec(merged).DisplayedAreas[0].ImageReferences.AsArray.Length);
			// The merged area holds both references, while the second input's area still holds
			// only 1.2.
			Assert.Equal("1.2", Assert.Single(new PIIMCodec(states[1]).DisplayedAreas[0].ImageReferences.AsArray).SOPInstanceUID);
		}

		[Fact]
		public void DICOMRepairUtilRepairsAnImageAndAPresentationState() {
			IDataObject image = Image("1.1", "9.9", 8, 8);
			// Removes the study instance UID so Repair must supply one. The modality and the
			// placeholder patient name it fills in are asserted below.
			new DICOMCodec(image).RemoveTag(0x0020000DU);
			new DICOMRepairUtil(image).Repair();
			DICOMCodec codec = new DICOMCodec(image);
			Assert.Equal("MR", codec.GetString(0x00080060U));
			Assert.Equal("John Doe", codec.GetString(0x00100010U));
			Assert.NotNull(codec.StudyInstanceUID);
			IDataObject ps = PresentationCodec.CreatePresentationstate();
			// AddMissingAttributes makes the empty state refer to the repaired image.
			// ConvertToPureDICOM then leaves a state that IsPureDicom accepts.
			new DICOMRepairUtil(ps).AddMissingAttributes(image, false);
			Assert.True(new PresentationCodec(ps).References(image));
			new DICOMRepairUtil(ps).ConvertToPureDICOM();
			Assert.True(DICOMRepairUtil.IsPureDicom(ps));
		}

		[Fact]
		public void DICOMRepairUtilGivesEveryRepairedImageItsOwnUIDs() {
			DICOMCodec a = new DICOMCodec(Image("1.1", "9.9", 8, 8)), b = new DICOMCodec(Image("1.2", "9.9", 8, 8));
			// Both images lose their SOP instance UID, so each Repair must generate one. The new
			// values differ from each other and from whatever is stored under 0x00200052U.
			a.RemoveTag(0x00080018U);
			b.RemoveTag(0x00080018U);
			new DICOMRepairUtil(a.DataObject).Repair();
			new DICOMRepairUtil(b.DataObject).Repair();
			Assert.NotEqual(a.SOPInstanceUID, b.SOPInstanceUID);
			Assert.NotEqual(a.SOPInstanceUID, a.GetString(0x00200052U));
		}

		[Fact]
		public void DICOMRepairUtilGivesSecondaryCaptureModalityOT() {
			IDataObject image = Image("1.1", "9.9", 8, 8);
			// With the secondary capture SOP class in place of MR, Repair sets the modality to OT.
			new DICOMCodec(image).SOPClassUID = "1.2.840.10008.5.1.4.1.1.7";
			new DICOMRepairUtil(image).Repair();
			Assert.Equal("OT", new DICOMCodec(image).GetString(0x00080060U));
		}

		[Fact]
		public void DICOMRepairUtilModifyPatientInfoTakesTheDialogInput() {
			IDataObject image = Image("1.1", "9.9", 8, 8);
			new DICOMCodec(image).SetString(0x00100010U, "Jane");
			// Declared null first so the anonymous method can refer to itself to unsubscribe.
			EventHandler confirm = null;
			// ModifyPatientInfo shows a modal Patient Settings dialog. Idle fires once its message
			// loop waits, and this handler presses the dialog's accept button. It unsubscribes
			// before clicking so it runs once and stays out of later tests.
			confirm = delegate {
				foreach (Form form in Application.OpenForms) {
					if (form.Text == "Patient Settings") {
						Application.Idle -= confirm;
						((Button)form.AcceptButton).PerformClick();
						return;
					}
				}
			};
			Application.Idle += confirm;
			// Accepting unchanged input returns true and keeps Jane as the name, with the modality
			// filled in as MR.
			Assert.True(new DICOMRepairUtil(image).ModifyPatientInfo());
			Assert.Equal("Jane", new DICOMCodec(image).GetString(0x00100010U));
			Assert.Equal("MR", new DICOMCodec(image).GetString(0x00080060U));
		}

		[Fact]
		public void ReferenceUtilsExcludesAnImageAndDropsTheEmptiedSeries() {
			DICOM.SeriesReferences refs = new DICOM.SeriesReferences();
			DICOM.SeriesReference s1 = new DICOM.SeriesReference("9.9");
			s1.ImageReferences = new DICOM.ImageReferences();
			s1.ImageReferences.Add(Ref("1.1"));
			s1.ImageReferences.Add(Ref("1.2"));
			DICOM.SeriesReference s2 = new DICOM.SeriesReference("9.8");
			s2.ImageReferences = new DICOM.ImageReferences();
			s2.ImageReferences.Add(Ref("1.3"));
			refs.Add(s1);
			refs.Add(s2);
			// Dropping 1.3 empties series 9.8, which is removed whole. Dropping 1.1 from that
			// result leaves 9.9 with only 1.2.
			DICOM.SeriesReferences left = ReferenceUtils.ExcludeImageReference(refs, Ref("1.3"));
			left = ReferenceUtils.ExcludeImageReference(left, Ref("1.1"));
			Assert.Single(left.AsArray);
			Assert.False(left.References(Ref("1.1"), null));
			Assert.True(left.References(Ref("1.2"), "9.9"));
		}

		[Fact]
		public void ImageReferencesKeepFramesAndWholeImagesAddedAfterFramesOfTheSameImage() {
			const string mr = "1.2.840.10008.5.1.4.1.1.4";
			DICOM.SeriesReferences refs = new DICOM.SeriesReferences();
			DICOM.SeriesReference s1 = new DICOM.SeriesReference("9.9");
			s1.ImageReferences = new DICOM.ImageReferences();
			// Both frame lists of 1.1 are kept, so frame 3 from the second list counts. For 1.2,
			// the whole-image entry added after frame 1 covers frame 2 as well.
			s1.ImageReferences.Add(new DICOM.ImageReference("1.1", mr, new[] { 1, 2 }));
			s1.ImageReferences.Add(new DICOM.ImageReference("1.1", mr, new[] { 2, 3 }));
			s1.ImageReferences.Add(new DICOM.ImageReference("1.2", mr, new[] { 1 }));
			s1.ImageReferences.Add(Ref("1.2"));
			refs.Add(s1);
			refs.Add(new DICOM.SeriesReference("9.8"));
			// Gathers the image references of every series; the empty 9.8 adds none.
			DICOM.ImageReferences all = refs.ImageReferences;
			Assert.True(all.References(new DICOM.ImageReference("1.1", mr, new[] { 3 })));
			Assert.True(all.References(new DICOM.ImageReference("1.2", mr, new[] { 2 })));
		}

		[Fact]
		public void UIDManagerAssignsNewUIDsAndRewritesReferences() {
			IDataObject image = Image("1.1", "9.9", 8, 8);
			IDataObject ps = PresentationCodec.CreatePresentationstate(image);
			// The first image keeps 1.1 and the call returns false. A second image with the same
			// UID is a duplicate, so it gets a new UID and the state's reference moves to it, no
			// longer matching the first image.
			UIDManager manager = new UIDManager(UIDManager.NEW_UID_WHEN_DUPLICATE);
			Assert.False(manager.AssignInstanceUID(image, new IDataObject[] { ps }));
			IDataObject copy = Image("1.1", "9.9", 8, 8);
			Assert.True(manager.AssignInstanceUID(copy, new IDataObject[] { ps }));
			Assert.False(new PresentationCodec(ps).References(image));
			Assert.True(new PresentationCodec(ps).References(copy));
		}

		[Fact]
		public void UIDManagerAlwaysLeavesOtherReferencesWhenTheTargetHadNoUID() {
			IDataObject image = Image("1.1", "9.9", 8, 8);
			IDataObject ps = PresentationCodec.CreatePresentationstate(image);
			// An image with no UID at all: it has no old UID to rewrite, so the state's reference
			// to 1.1 stays.
			IDataObject blank = DICOMCodec.CreateHierarchicalDataObject("Image", null);
			new UIDManager(UIDManager.NEW_UID_ALWAYS).AssignInstanceUIDAlways(blank, new IDataObject[] { ps });
			Assert.True(new PresentationCodec(ps).References(image));
		}

		[Fact]
		public void DICOMCoordConverterShiftsAndScalesCoordinates() {
			// Relative values scale by the size: 0.25 of 200 columns is 50, and 50 of 100 rows is
			// 0.5.
			DICOMCoordConverter converter = new DICOMCoordConverter(new Size(200, 100));
			Assert.Equal(50f, converter.AbsX(0.25f));
			Assert.Equal(0.5f, converter.RelY(50f));
			// FromDICOM takes x,y pairs and shifts them by half a pixel, 1.5,2.5 to 1,2, and
			// ToDICOM adds the half back.
			PointF[] image = DICOMCoordConverter.FromDICOM(new float[] { 1.5f, 2.5f });
			Assert.Equal(new PointF(1, 2), image[0]);
			Assert.Equal(new PointF(1.5f, 2.5f), DICOMCoordConverter.ToDICOM(image[0]));
		}
	}
}
