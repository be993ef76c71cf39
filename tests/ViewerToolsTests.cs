using System;
using System.Drawing;
using System.Drawing.Imaging;
using Xunit;
using Zentevik.EvvaVex.Private.Interfaces.ProcessingService;
using Zentevik.EvvaVex.Private.Interfaces.Viewing.DataSelection;
using Zentevik.EvvaVex.Private.Interfaces.Viewing.Volume;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Forms;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using Zentevik.EvvaVex.Private.Viewing.Display.UserInterface.Model;
using Zentevik.EvvaVex.Private.Viewing.Display.View.Host;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.IPDC;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.Volume;
using Zentevik.EvvaVex.Public.Viewing.Foundation.Types.Geometric;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tests {
	public class ViewerToolsTests {
		// A 64 x 32 MONO2 image, 12 bits stored, lying in the patient's x-y plane at (10, 20, 30)
		// with 0.5 mm pixels.
		private static IDataObject CreatePicture() {
			IDataObject picture = PIIMTestImageFactory.Create(ImageType.MONO2, 12, new Size(64, 32), 0, null);
			PIIMCodec codec = new PIIMCodec(picture);
			// The three arrays give the position, row and column directions, and pixel spacing
			// that the geometry tests rely on. One pixel step is therefore 0.5 mm along patient x
			// or y from (10, 20, 30).
			codec.SetDoubleStringArray(0x00200032u, new double[] { 10, 20, 30 });
			codec.SetDoubleStringArray(0x00200037u, new double[] { 1, 0, 0, 0, 1, 0 });
			codec.SetDoubleStringArray(0x00280030u, new double[] { 0.5, 0.5 });
			return picture;
		}

		/// <summary>
		/// Replaces the state's blending list with one item whose position string is given;
		/// CellToolsOrdersTwoWiresByBlendingAndReadsAPin uses it to mark a wire as drawn on top.
		/// </summary>
		private static void SetBlendingPosition(IDataObject ps, string position) {
			IDataObject item = DICOMCodec.CreateDataObject("Blending", PIIMCodec.DEFAULT_BROKER_CONTEXT);
			new PIIMCodec(item).SetString(0x00700405u, position);
			new PIIMCodec(ps).SetObjectArray(0x00700402u, new IDataObject[] { item });
		}

		// A 2 x 1 viewer of 200 x 100 pixels whose cells show the picture with its presentation
		// state on the pin "bottom".
		private static StandInViewer CreateViewer(IDataObject picture, IDataObject ps) {
			StandInViewer viewer = new StandInViewer(new Size(2, 1));
			viewer.Size = new Size(200, 100);
			// Only cells get their data through this one data view, so every cell of the viewer
			// sees the same picture and state.
			viewer.Attach("DEFAULT", new StandInDataView(picture, ps), "bottom");
			return viewer;
		}

		/// <summary>
		/// Counts ReBuild calls without calling the base, so a test can check that rebuilding all
		/// cells reaches this control exactly once.
		/// </summary>
		private class CountingRetainedControl : RetainedControl {
			public int Rebuilds;

			public override void ReBuild() {
				Rebuilds++;
			}
		}

		/// <summary>
		/// PipelineId stays Guid.Empty unless set, which lets a test tell the cell 1 pipeline from
		/// the one attached to cell 0.
		/// </summary>
		private class Pipeline : IProcessingNode {
			public Guid PipelineId { get; set; }
		}

		private class Accessory {
		}

		// The host's data view of one volume.
		private class VolumeDataView : IVolumeDataView {
			private readonly IVolume volume;
			private readonly IDataObject presentationState;

			public VolumeDataView(IVolume volume, IDataObject presentationState) {
				this.volume = volume;
				this.presentationState = presentationState;
			}

			/// <summary>
			/// The point is ignored: every location in the view gets the same state and the same
			/// single volume.
			/// </summary>
			public IDataObject PresentationState(IPoint point) {
				return presentationState;
			}

			public IVolume[] Volumes(IPoint point) {
				return new[] { volume };
			}
		}

		// The host's data view, found by SOP instance UID.
		private class DataViewExt : IDataViewExt {
			private readonly IDataObject[] images;

			public DataViewExt(params IDataObject[] images) {
				this.images = images;
			}

			/// <summary>
			/// The frame is ignored. Array.Find yields null when no image has the UID, which the
			/// cast passes on for a reference T.
			/// </summary>
			public T GetData<T>(string sopInstanceUid, int frame) {
				return (T)(object)Array.Find(images, image => new PIIMCodec(image).SOPInstanceUID == sopInstanceUid);
			}
		}

		[Fact]
		public void CellToolsOrdersTwoWiresByBlendingAndReadsAPin() {
			IDataObject bottom = CreatePicture();
			IDataObject top = CreatePicture();
			IDataObject bottomPs = PresentationCodec.CreatePresentationstate(bottom);
			IDataObject topPs = PresentationCodec.CreatePresentationstate(top);
			// Only the top state gets a blending position; the bottom state keeps none.
			SetBlendingPosition(topPs, "SUPERIMPOSED");
			StandInViewer viewer = new StandInViewer(new Size(2, 1));
			// The top wire is attached first on purpose, so the expected order bottom, top below
			// cannot come from attachment order.
			viewer.Attach("DEFAULT", new StandInDataView(top, topPs), "top");
			viewer.Attach("DEFAULT", new StandInDataView(bottom, bottomPs), "bottom");

			Assert.Equal(new[] { bottom, top }, CellTools.GetPictures(viewer, 1));
			Assert.Equal(new[] { bottomPs, topPs }, CellTools.GetPresentationStates(viewer, 1));
			Assert.Same(bottom, CellTools.GetBottomPicture(viewer, 1));
			Assert.Same(top, CellTools.GetPicture(viewer, 1, "top"));
			Assert.Same(topPs, CellTools.GetPresentationState(viewer, 1, "top"));
		}

		[Fact]
		public void CellToolsFindsTheCellOfAControlAndItsPipeline() {
			StandInViewer viewer = new StandInViewer(new Size(2, 1));
			viewer.Size = new Size(200, 100);
			CountingRetainedControl pin = new CountingRetainedControl { Bounds = new Rectangle(10, 10, 20, 20) };
			viewer[1].Controls.Add(pin);
			Pipeline pipeline = new Pipeline { PipelineId = Guid.NewGuid() };
			// A second pipeline on cell 0 makes sure the lookup for cell 1 picks by cell and not
			// by attachment order.
			viewer.Attach("ProcessingPipeline", new Pipeline(), CellTools.CreateCellPinName(0));
			viewer.Attach("ProcessingPipeline", pipeline, CellTools.CreateCellPinName(1));

			CellTools.ReBuildAllCells(viewer);

			// The pin was added to cell 1's controls, so the viewer and cell number are found from
			// the control itself.
			Assert.Same(viewer, CellTools.GetViewer(pin));
			Assert.Equal(1, CellTools.GetCell(pin));
			Assert.Equal(1, pin.Rebuilds);
			Assert.Same(pipeline, CellTools.GetPipeline<Pipeline>(viewer, 1));
			Assert.Equal(pipeline.PipelineId, CellTools.GetPipelineGuid(viewer, 1));
		}

		[Fact]
		public void CellToolsShowTheFirstImageOfAVolumeOnceItLoads() {
			IDataObject picture = CreatePicture();
			IDataObject ps = PresentationCodec.CreatePresentationstate(picture);
			MemoryVolume volume = new MemoryVolume("1.2.3", new Size3i(64, 32, 2), null, 16, 12, 1, false, "1.2", new[] { picture });
			StandInViewer viewer = new StandInViewer();
			// The volume's images are reached through the data view rather than attached as a
			// picture.
			viewer.Attach("DEFAULT", new VolumeDataView(volume, ps), "bottom");

			// The volume declares 2 slices but holds none yet, so no picture is shown until a
			// slice arrives.
			Assert.Null(CellTools.GetPicture(viewer, 0, "bottom"));
			// One slice of 64 x 32 values matches the volume's declared slice size.
			volume.AddSlice(new ushort[64 * 32]);
			Assert.Same(picture, CellTools.GetPicture(viewer, 0, "bottom"));
			Assert.Same(ps, CellTools.GetPresentationState(viewer, 0, "bottom"));
			Assert.Equal(new IVolume[] { volume }, CellTools.GetVolumes(viewer, 0));
		}

		[Fact]
		public void CellPinNameWithoutANumberHasNoCell() {
			// The text after the slash is not a number, so the cell number falls back to -1.
			Assert.Equal(-1, CellTools.GetCell("cell/abc"));
		}

		[Fact]
		public void GfxPluginToolsFindTheWireAndStatesOfThePluginCell() {
			IDataObject picture = CreatePicture();
			IDataObject ps = PresentationCodec.CreatePresentationstate(picture);
			StandInViewer viewer = CreateViewer(picture, ps);
			AbstractGfxPlugin plugin = new AbstractGfxPlugin { Bounds = new Rectangle(10, 10, 20, 20) };
			viewer[1].Controls.Add(plugin);
			Accessory other = new Accessory();
			Accessory accessory = new Accessory();
			// One accessory per cell pin; the plugin sits in cell 1, so only the second one must
			// be returned.
			viewer.Attach("#Role.Accessory", other, "cell/0");
			viewer.Attach("#Role.Accessory", accessory, "cell/1");
			GammaCorrection gamma = new GammaCorrection();
			viewer.GammaCorrection = gamma;

			Assert.Same(accessory, GfxPluginTools.GetAccessory<Accessory>(plugin));
			Assert.Equal(new[] { ps }, GfxPluginTools.GetPresentationStates(plugin));
			Assert.Equal(new[] { picture }, GfxPluginTools.GetPictures(plugin));
			Assert.Same(gamma, GfxPluginTools.GetGammaCorrection(plugin));
		}

		[Fact]
		public void GfxPluginToolsReadTheGfxFlagsAndOutlineTheText() {
			StandInViewer viewer = new StandInViewer();
			// HasContrastedGfx stays false because only the outline flag is set in the control
			// model.
			viewer.ControlModel = DICOMCodec.CreateDataObject("ViewerControl", PIIMCodec.DEFAULT_BROKER_CONTEXT);
			new ViewerControlCodec(viewer.ControlModel).OutlinedGfx = true;
			AbstractGfxPlugin plugin = new AbstractGfxPlugin();
			viewer[0].Controls.Add(plugin);

			Assert.True(GfxPluginTools.HasOutlinedGfx(plugin));
			Assert.False(GfxPluginTools.HasContrastedGfx(plugin));
			using (Bitmap bitmap = new Bitmap(40, 30, PixelFormat.Format32bppArgb))
			using (Graphics g = Graphics.FromImage(bitmap))
			using (Font font = new Font(FontFamily.GenericSansSerif, 14)) {
				// no shadow given: the outline is the contrast of red, white
				GfxPluginTools.DrawString(plugin, new RenderEventArgs(g), Color.Red, font, "I", new RectangleF(5, 2, 30, 26), StringFormat.GenericDefault, Color.Empty, Color.Empty);
				// The bitmap is saved to a temp file so the drawn text can be inspected by eye.
				bitmap.Save(CodecCoreTests.TempFile("viewertools-outline.png"));
				int red = 0, white = 0;
				for (int y = 0; y < bitmap.Height; y++) {
					for (int x = 0; x < bitmap.Width; x++) {
						Color c = bitmap.GetPixel(x, y);
						// Red counts opaque pixels of the text colour; white counts opaque pixels
						// of the outline. Both must occur, so the outline is drawn around the
						// glyph and does not cover it.
						if (c.A == 255 && c.R > 200 && c.G < 50) red++;
						if (c.A == 255 && c.R > 200 && c.G > 200 && c.B > 200) white++;
					}
				}
				Assert.True(red > 0);
				Assert.True(white > 0);
			}
		}

		[Fact]
		public void GeometryToolsMapPatientToCellAndMeasureTheCell() {
			IDataObject picture = CreatePicture();
			IDataObject ps = PresentationCodec.CreatePresentationstate(picture);
			StandInViewer viewer = CreateViewer(picture, ps);
			// cell 1 shows the image magnified 2 times, moved by (5, 6) view pixels
			viewer[1].SetCluster("bottom", new float[] { 2, 0, 0, 2, 5, 6 }, null, null, DICOMImageModel.Create(picture));

			// Rows 0 to 2 of the matrix weight patient x, y and z and row 3 is the translation, as
			// the sums below use it.
			Matrix3D m = GeometryTools.GetPatientToCell(viewer, 1, "bottom");
			// patient (11, 21, 30) is image pixel (2, 2), so view pixel (9, 10)
			Assert.Equal(9f, 11 * m[0, 0] + 21 * m[1, 0] + 30 * m[2, 0] + m[3, 0], 3);
			Assert.Equal(10f, 11 * m[0, 1] + 21 * m[1, 1] + 30 * m[2, 1] + m[3, 1], 3);
			// The 200 x 100 viewer split 2 x 1 gives 100 x 100 cells. At magnification 2 that is
			// 50 image pixels, and 50 * 0.5 mm = 25 mm each way.
			Assert.Equal(new SizeF(25, 25), GeometryTools.GetCellSizeInImageMM(viewer, 1));
			// View (0, 0) maps back to ((0 - 5) / 2, (0 - 6) / 2) = (-2.5, -3), and 100 view
			// pixels span 50 image pixels.
			Assert.Equal(new RectangleF(-2.5f, -3, 50, 50), GeometryTools.GetVisibleImageRect(viewer, 1, "bottom"));
			Assert.Equal(new Size(64, 32), GeometryTools.GetInputGrid(viewer, 1, "bottom").Size);
			Assert.Equal(new Size(100, 100), GeometryTools.GetOutputGrid(viewer, 1).Size);
			// without a layout in its control model the viewer counts as 1 x 1
			GeometryTools.Flush(viewer, true);
			// Flushing the whole viewer counts once on the viewer and once on cell 0, its only
			// cell under the 1 x 1 fallback.
			Assert.Equal(1, viewer.FlushCount);
			Assert.Equal(1, viewer[0].FlushCount);
		}

		[Fact]
		public void PresentationToolsResetAndExtendTheAreaAndMakeTheVoiDynamic() {
			IDataObject picture = CreatePicture();
			IDataObject ps = PresentationCodec.CreatePresentationstate(picture);
			StandInViewer viewer = CreateViewer(picture, ps);
			PIIMCodec codec = new PIIMCodec(ps);
			// The state's displayed areas are cleared first, so the reset below must create the
			// area from the picture alone.
			codec.DisplayedAreas = null;

			PresentationTools.ResetDisplayedArea(ps, picture);
			DICOM.DisplayedArea area = codec.DisplayedAreas[0];
			// The reset area runs from (1, 1) to the picture's width and height, 64 x 32.
			Assert.Equal(new Point(1, 1), area.TopLeftHandCorner);
			Assert.Equal(new Point(64, 32), area.BottomRightHandCorner);
			// cell 1 shows image pixels -2.5 to 47.5 across and -3 to 47 down
			viewer[1].SetCluster("bottom", new float[] { 2, 0, 0, 2, 5, 6 }, null, null, null);
			// Extending only grows the area to take in the cell: across, the cell ends before
			// pixel 64, so 64 stays; down, it reaches 47, past 32.
			PresentationTools.ExtendDisplayedAeaToCell(viewer, 1);
			area = codec.DisplayedAreas[0];
			Assert.Equal(new Point(-1, -1), area.TopLeftHandCorner);
			Assert.Equal(new Point(64, 47), area.BottomRightHandCorner);

			PresentationTools.ApplyDynamicLinearVoi(viewer, 1, "bottom");
			Assert.True(PresentationTools.HasDynamicLinearVoi(ps));
			DICOM.VOIGLTrafo voi = codec.VOIGLTrafos[0];
			// With 12 bits stored the values run from 0 to 4095. The window covers 4096 values and
			// centres at (0 + 4095) / 2 = 2047.5.
			Assert.Equal(4096, voi.WindowWidth[0], 3);
			Assert.Equal(2047.5, voi.WindowCenter[0], 3);
		}

		[Fact]
		public void PresentationToolsStretchTheContrastOfThePinAndFreezeItIntoTheState() {
			IDataObject picture = CreatePicture();
			IDataObject ps = PresentationCodec.CreatePresentationstate(picture);
			IDataObject privatePs = PresentationCodec.CreatePresentationstate(picture);
			StandInViewer viewer = CreateViewer(picture, ps);
			// Stretch is switched on for cell 1 only; cell 0 has no value for the pin at all,
			// hence null rather than false.
			PresentationTools.ApplyContrastStretch(viewer, 1, "bottom", true);
			Assert.True(viewer[1].GetAppliedContrastStretch("bottom"));
			Assert.Null(viewer[0].GetAppliedContrastStretch("bottom"));
			PresentationTools.ApplyDynamicLinearVoi(viewer, 1, "bottom");
			// These stretch values are what consolidating must turn into a fixed window.
			viewer[1].SetContrastStretchValues("bottom", new float[] { 0, 0.5f });

			// The result is written into a separate state, so the checks below read privatePs and
			// not the viewer's own state.
			PresentationTools.ConsolidateDynamicLinearVoi(viewer, 1, "bottom", privatePs);

			DICOM.VOIGLTrafo voi = new PIIMCodec(privatePs).VOIGLTrafos[0];
			Assert.Equal(4096, voi.WindowWidth[0], 3);
			Assert.Equal(0, voi.WindowCenter[0], 3);
		}
	
		[Fact]
		public void PresentationToolsPickTheImageThatIsNoMask() {
			IDataObject mask = CreatePicture();
			IDataObject contrast = CreatePicture();
			IDataObject ps = PresentationCodec.CreatePresentationstate(new[] { mask, contrast });
			IDataObject maskItem = DICOMCodec.CreateDataObject("ImageReference", PIIMCodec.DEFAULT_BROKER_CONTEXT);
			new PIIMCodec(maskItem).ImageReference = new PIIMCodec(mask).CreateImageReference();
			IDataObject mixingItem = DICOMCodec.CreateDataObject("Mixing", PIIMCodec.DEFAULT_BROKER_CONTEXT);
			// The mixing item lists the mask's image reference; the contrast picture is the
			// referenced image that is not listed there.
			new PIIMCodec(mixingItem).SetObjectArray(0x200110D4u, new[] { maskItem });
			new PIIMCodec(ps).SetObjectArray(0x2001106Fu, new[] { mixingItem });

			Assert.Same(contrast, PresentationTools.GetContrastPicture(ps, new DataViewExt(mask, contrast)));
		}

		[Fact]
		public void PresentationToolsTakeTheFirstImageWithoutAMixing() {
			IDataObject first = CreatePicture();
			IDataObject second = CreatePicture();
			IDataObject ps = PresentationCodec.CreatePresentationstate(new[] { first, second });

			// With no mixing item in the state, the first referenced image is returned.
			Assert.Same(first, PresentationTools.GetContrastPicture(ps, new DataViewExt(first, second)));
		}
	}
}
