/*
 * Tests the presentation model built from a presentation state and an image. They check that
 * Create decodes each aspect into its model type and that the LUT gets a window normalized to the
 * image depth. They also check that an activated model reports state changes through Changed.
 * WindowedState writes a window into a fresh state through a codec, and WaitFor polls for notices
 * that arrive asynchronously. The second class checks how the LUT model reads inversion, chained
 * tables, presentation tables and colour scales, and how ApplyContrastBrightness writes a window
 * back into the state.
 */
using System;
using System.Drawing;
using System.Threading;
using Xunit;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Function;
using Zentevik.EvvaVex.Private.Viewing.Display.Model;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool;
using Zentevik.EvvaVex.Public.Applications.DataAccess.ImageInformationModel;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tests {
	public class DICOMPresentationModelTests {
		/// <summary>
		/// Builds a presentation state for the image and writes one window centre and width through
		/// a codec over that same state, so the state returned already carries the window.
		/// </summary>
		internal static IDataObject WindowedState(IDataObject image, double center, double width) {
			IDataObject ps = PresentationCodec.CreatePresentationstate(image);
			PresentationCodec codec = new PresentationCodec(ps);
			codec.WindowCenter = new double[] { center };
			codec.WindowWidth = new double[] { width };
			return ps;
		}

		/// <summary>
		/// Polls the condition up to 100 times 20 ms apart, about two seconds in all, then checks
		/// once more so a change that lands during the last sleep still counts.
		/// </summary>
		internal static bool WaitFor(Func<bool> condition) {
			for (int i = 0; i < 100 && !condition(); i++) {
				Thread.Sleep(20);
			}
			return condition();
		}

		[Fact]
		public void CreateDecodesEveryAspectFromTheState() {
			IDataObject image = PIIMTestImageFactory.Create("GRADIENT");
			DICOMPresentationModel model = DICOMPresentationModel.Create(WindowedState(image, 1024, 512), image);

			Assert.IsType<DICOMGfxModel>(model.Gfx);
			Assert.IsType<DICOMShutterModel>(model.Shutters);
			Assert.IsType<DICOMTransformationModel>(model.Transformation);
			Assert.IsType<DICOMModalityLutModel>(model.ModalityLut);
			Assert.IsType<DICOMFilterModel>(model.Filter);
			Assert.IsType<DICOMMixingModel>(model.Mixing);
			Assert.IsType<DICOMSceneModel>(model.Scene);
			Assert.NotNull(model.Blending);
			LutModel lut = Assert.IsType<DICOMLutModel>(model.Lut);
			// The window is normalized to the 12-bit image: centre 1024 of 4095 is about 0.2501,
			// width 512 of 4096 is 0.125.
			Assert.Equal(1024f / 4095, lut.WindowCenter, 4);
			Assert.Equal(512f / 4096, lut.WindowWidth, 4);
		}

		[Fact]
		public void WindowChangeOnTheStateDropsTheLutAndNotifiesOnceCollapsed() {
			IDataObject image = PIIMTestImageFactory.Create("GRADIENT");
			IDataObject ps = WindowedState(image, 1024, 512);
			DICOMPresentationModel model = DICOMPresentationModel.Create(ps, image);
			int notices = 0;
			object args = null;
			// The handler is attached and Activate called before any write, since the test counts
			// notices raised by later writes; before keeps the old LUT to show that it gets
			// replaced.
			model.Changed += (sender, a) => { notices++; args = a; };
			model.Activate();
			object before = model.Lut;

			PresentationCodec codec = new PresentationCodec(ps);
			// The collapse period is shortened to 200 ms and restored in finally, so later tests
			// get the default even if the wait fails.
			int period = DICOMPresentationModel.CollapsePeriod;
			DICOMPresentationModel.CollapsePeriod = 200;
			try {
				// Two writes, centre then width, fall inside one collapse period and must give one
				// notice.
				codec.WindowCenter = new double[] { 2048 };
				codec.WindowWidth = new double[] { 100 };
				Assert.True(WaitFor(() => notices > 0));
			} finally {
				DICOMPresentationModel.CollapsePeriod = period;
			}
			// Waiting 300 ms, longer than the 200 ms period, would let a second notice through if
			// the two writes were not merged.
			Thread.Sleep(300);
			Assert.Equal(1, notices);
			Assert.True(((AspectArgs)args).Contains(Conditions.AnyData));
			Assert.NotSame(before, model.Lut);
			// The new LUT holds the new window: 2048 of 4095 is about 0.5001.
			Assert.Equal(2048f / 4095, ((LutModel)model.Lut).WindowCenter, 4);
		}

		[Fact]
		public void ActiveModelHearsAStateAssignedAfterActivation() {
			IDataObject image = PIIMTestImageFactory.Create("GRADIENT");
			DICOMPresentationModel model = DICOMPresentationModel.Create(WindowedState(image, 1024, 512), image);
			int notices = 0;
			model.Changed += (sender, a) => notices++;
			model.Activate();
			IDataObject next = WindowedState(image, 100, 50);
			// Assigning a state after Activate must move the model's listening onto it, so a write
			// to next, not to the first state, raises Changed.
			model.PresentationState = next;

			new PresentationCodec(next).WindowCenter = new double[] { 200 };

			Assert.True(WaitFor(() => notices > 0));
		}

		[Fact]
		public void SceneNoticeWithoutAnImageGeometryStillPublishes() {
			// A state with no image and a null image leave the model without an image geometry.
			IDataObject ps = PresentationCodec.CreatePresentationstate();
			DICOMPresentationModel model = DICOMPresentationModel.Create(ps, (IDataObject)null);
			int notices = 0;
			model.Changed += (sender, a) => notices++;
			model.Activate();
			// A 400 by 300 frame geometry inside a scene view geometry, with a 200 by 100 display,
			// forms a scene that is set on the state in one write.
			IDataObject frame = DICOMCodec.CreateDataObject("FrameGeometry", null);
			new SceneCodec(frame).FrameExtent = new SizeF(400, 300);
			SceneCodec scene = new SceneCodec(DICOMCodec.CreateDataObject("Scene", null));
			scene.SetObjectArray(TagFactory.TagSceneViewGeometry, new IDataObject[] { frame });
			scene.DisplayColumns = 200;
			scene.DisplayRows = 100;

			new SceneCodec(ps).Scene = scene.DataObject;

			Assert.True(WaitFor(() => notices > 0));
		}
	}

	public class DICOMLutModelTests {
		[Fact]
		public void InverseShapeInvertsTheWindowedModel() {
			IDataObject image = PIIMTestImageFactory.Create("GRADIENT");
			IDataObject ps = DICOMPresentationModelTests.WindowedState(image, 1024, 512);
			// Writing INVERSE under this tag of the state is expected to turn on Invert in the LUT
			// model decoded from it.
			new DICOMCodec(ps).SetString(0x20500020u, "INVERSE");

			LutModel lut = (LutModel)DICOMPresentationModel.Create(ps, image).Lut;

			Assert.True(lut.Invert);
		}

		[Fact]
		public void ChainedVoiTablesTakeTheDepthOfTheTableBefore() {
			IDataObject image = PIIMTestImageFactory.Create("GRADIENT");
			IDataObject ps = PresentationCodec.CreatePresentationstate(image);
			// The first table has 4096 entries mapping i to i / 16, so its outputs fill 0 to 255,
			// the 8-bit depth it declares; the second is an identity over 256 entries.
			byte[] first = new byte[4096];
			for (int i = 0; i < first.Length; i++) {
				first[i] = (byte)(i / 16);
			}
			byte[] second = new byte[256];
			for (int i = 0; i < second.Length; i++) {
				second[i] = (byte)i;
			}
			DICOM.VOIGLTrafo trafo = new DICOM.VOIGLTrafo();
			trafo.AddLut(new DICOM.Lut { LutData = first, FirstIndex = 0, Depth = 8 });
			trafo.AddLut(new DICOM.Lut { LutData = second, FirstIndex = 0, Depth = 8 });
			new PIIMCodec(ps).VOIGLTrafos = new[] { trafo };

			LutModel lut = (LutModel)DICOMPresentationModel.Create(ps, image).Lut;

			SampledFunction[] functions = lut.Functions;
			Assert.Equal(2, functions.Length);
			// Input 0.5 reaches about entry 2048 of the first table, giving 128 of 255; the second
			// table takes the first one's 8-bit depth as its input range, so 0.5 reaches about
			// entry 128 of its 256 and again gives about 0.5.
			Assert.Equal(0.5f, functions[0][0.5f], 1);
			Assert.Equal(0.5f, functions[1][0.5f], 1);
		}

		[Fact]
		public void PresentationTableFollowsTheWindowAndTheColourScaleIsTaken() {
			IDataObject image = PIIMTestImageFactory.Create("GRADIENT");
			IDataObject ps = DICOMPresentationModelTests.WindowedState(image, 1024, 512);
			DICOM.PresentationGLTrafo presentation = new DICOM.PresentationGLTrafo();
			// A two-entry presentation table of 255 then 0 inverts the output: 0 maps to 1 and 1
			// maps to 0.
			presentation.AddLut(new DICOM.Lut { LutData = new byte[] { 255, 0 }, FirstIndex = 0, Depth = 8 });
			new PIIMCodec(ps).PresentationGLTrafo = presentation;
			IDataObject scale = DICOMCodec.CreateDataObject("ColorScale", PIIMCodec.DEFAULT_BROKER_CONTEXT);
			new DICOMCodec(scale).SetSingleArray(0x200110C9u, new float[] { 0, 0, 0, 0, 1, 1, 0, 0 });
			// The colour scale item goes into a private sequence of the state; the last assertion
			// expects pure red at position 1 from its eight samples.
			new DICOMCodec(ps).SetObjectArray(0x20071F01u, new[] { scale });

			LutModel lut = (LutModel)DICOMPresentationModel.Create(ps, image).Lut;

			SampledFunction[] functions = lut.Functions;
			Assert.Single(functions);
			Assert.Equal(1f, functions[0][0f], 3);
			Assert.Equal(0f, functions[0][1f], 3);
			// The window stays 512 of 4096 alongside the presentation table rather than being
			// replaced by it.
			Assert.Equal(512f / 4096, lut.WindowWidth, 4);
			Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), lut.ColorScale[1f].ToArgb());
		}

		[Fact]
		public void NormalizedFunctionMapsTheTableOntoUnitRanges() {
			// Two entries starting at index 100 cover only input values 100 and 101 of the 8-bit
			// range.
			DICOM.Lut table = new DICOM.Lut { LutData = new byte[] { 0, 255 }, FirstIndex = 100, Depth = 8 };

			SampledFunction function = DICOMLutModel.GetNormalizedFunction(table, 8, false);

			// Input 50 of 255 lies below the first index and yields the first entry, 0; input 200
			// lies above the last index and yields the last entry, 255, which is 1.
			Assert.Equal(0f, function[50f / 255], 3);
			Assert.Equal(1f, function[200f / 255], 3);
		}

		[Fact]
		public void ApplyContrastBrightnessWritesAWindowIntoTheState() {
			IDataObject image = PIIMTestImageFactory.Create("GRADIENT");
			IDataObject ps = PresentationCodec.CreatePresentationstate(image);

			DICOMLutModel.ApplyContrastBrightness(ps, 12, false, 0f, 0f, true);

			DICOM.VOIGLTrafo[] trafos = new PIIMCodec(ps).VOIGLTrafos;
			// The window written covers the whole 12-bit range 0 to 4095: centre 4095 / 2 =
			// 2047.5, width 4096.
			Assert.Equal(2047.5, trafos[0].WindowCenter[0], 0);
			Assert.Equal(4096, trafos[0].WindowWidth[0], 0);
		}
	}
}
