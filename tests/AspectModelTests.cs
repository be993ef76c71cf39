/*
 * Builds presentation states for one shared test image and checks the aspect model that
 * DICOMPresentationModel.Create returns for each. The states carry modality trafos, graphic layers
 * and annotations, shutters, displayed areas, mixing, blending and filter items. Each test makes a
 * fresh state through NewState and adds items through AddItem or codec properties. It then casts
 * one aspect (ModalityLut, Gfx, Shutters, Transformation, Mixing, Blending or Filter) to its
 * concrete model type and asserts on its fields.
 */
using System.Drawing;
using Xunit;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.Display.Model;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tests {
	public class AspectModelTests {
		/// <summary>
		/// One image is shared by every test in the class; each state is created for it and passed
		/// together with it to DICOMPresentationModel.Create.
		/// </summary>
		private static IDataObject image = PIIMTestImageFactory.Create("GRADIENT");

		private static IDataObject NewState() {
			return PresentationCodec.CreatePresentationstate(image);
		}

		/// <summary>
		/// Sets a new item of the given type as the only element of the sequence on owner, then
		/// returns a codec on that item so the caller can fill in its attributes after it is
		/// attached.
		/// </summary>
		private static DICOMCodec AddItem(IDataObject owner, uint sequence, string type) {
			IDataObject item = DICOMCodec.CreateDataObject(type, PIIMCodec.DEFAULT_BROKER_CONTEXT);
			new DICOMCodec(owner).SetObjectArray(sequence, new[] { item });
			return new DICOMCodec(item);
		}

		[Fact]
		public void ModalityModelIsLinearForARescaleAndNotForATable() {
			IDataObject rescaled = NewState();
			DICOM.ModalityGLTrafo line = new DICOM.ModalityGLTrafo();
			line.RescaleSlope = 2;
			line.RescaleIntercept = -100;
			new PIIMCodec(rescaled).ModalityGLTrafos = new[] { line };
			IDataObject tabled = NewState();
			DICOM.ModalityGLTrafo table = new DICOM.ModalityGLTrafo();
			// A two-entry 8-bit table starting at index 0; a lookup table, rather than slope and
			// intercept, is what the test expects to make the model non-linear.
			table.AddLut(new DICOM.Lut { LutData = new byte[] { 0, 255 }, FirstIndex = 0, Depth = 8 });
			new PIIMCodec(tabled).ModalityGLTrafos = new[] { table };

			ModalityLutModel linear = (ModalityLutModel)DICOMPresentationModel.Create(rescaled, image).ModalityLut;
			ModalityLutModel lookup = (ModalityLutModel)DICOMPresentationModel.Create(tabled, image).ModalityLut;

			// Linear is read through IsTrue and IsFalse, so each case checks its own flag instead
			// of negating one.
			Assert.True(linear.Linear.IsTrue);
			Assert.True(lookup.Linear.IsFalse);
		}

		[Fact]
		public void GfxModelPutsAnnotationLayersAboveTheOverlays() {
			IDataObject ps = NewState();
			DICOMCodec layer = AddItem(ps, PIIMCodec.GFX_LAYER_SEQUENCE, "GraphicLayer");
			layer.SetString(PIIMCodec.GRAPHIC_LAYER, "MARKS");
			// Order number 3 of the layer is expected to come back as level 203 below.
			layer.SetInt32(PIIMCodec.LAYERED_CONTAINER_ORDER_NUMBER, 3);
			DICOMCodec annotation = AddItem(ps, PIIMCodec.GRAPHIC_ANNOTATION_SEQUENCE, "GraphicAnnotation");
			annotation.SetString(PIIMCodec.GRAPHIC_LAYER, "MARKS");
			DICOMCodec line = AddItem(annotation.DataObject, PIIMCodec.GRAPHIC_OBJECT_SEQUENCE, "POLYLINE");
			line.SetString(PIIMCodec.GRAPHIC_TYPE, "POLYLINE");
			line.SetUInt16(PIIMCodec.NR_OF_COORDINATE_DIMENSIONS, 2);
			line.SetUInt16(PIIMCodec.NR_OF_COORDINATES, 2);
			// Two coordinates of two dimensions each: one polyline segment from (10,10) to
			// (100,100).
			line.SetSingleArray(PIIMCodec.GRAPHIC_COORDINATES_DATA, new float[] { 10, 10, 100, 100 });

			GfxModel gfx = (GfxModel)DICOMPresentationModel.Create(ps, image).Gfx;

			Assert.NotNull(gfx["MARKS"]);
			Assert.Equal(203, gfx.GetLevel("MARKS"));
		}

		[Fact]
		public void ShutterModelHoldsTheShuttersOnTheBottomLayer() {
			IDataObject ps = NewState();
			DICOM.Shutter shutter = new DICOM.Shutter();
			shutter.SetCoordinates(new float[] { 10, 10, 200, 10, 200, 200, 10, 200 }, "RECTANGULAR");
			DICOM.Shutters shutters = new DICOM.Shutters();
			shutters.Add(shutter);
			new DICOMCodec(ps).Shutters = shutters;

			GfxModel model = (GfxModel)DICOMPresentationModel.Create(ps, image).Shutters;

			Assert.NotNull(model["ShutterLayer"]);
			// The shutter layer is expected at level 0, beneath the annotation level 203 seen in
			// the gfx test.
			Assert.Equal(0, model.GetLevel("ShutterLayer"));
		}

		[Fact]
		public void TransformationModelCentresOnTheDisplayedAreaAndZooms() {
			IDataObject ps = NewState();
			PIIMCodec codec = new PIIMCodec(ps);
			DICOM.DisplayedArea area = new DICOM.DisplayedArea();
			area.TopLeftHandCorner = new Point(1, 1);
			area.BottomRightHandCorner = new Point(128, 64);
			area.ZoomMode = "MAGNIFY";
			area.ZoomFactor = 2;
			codec.DisplayedAreas = new[] { area };

			TransformationModel model = (TransformationModel)DICOMPresentationModel.Create(ps, image).Transformation;

			Assert.Equal(new PointF(64f / 256, 32f / 256), model.Center);
			Assert.Equal(TransformationMode.MAGNIFY, model.ScaleMode);
			Assert.Equal(2f, model.ZoomFactor);
		}

		[Fact]
		public void MixingModelTakesTheMaskAndSwapsTheShift() {
			IDataObject ps = NewState();
			DICOMCodec mixing = AddItem(ps, 0x2001106Fu, "Mixing");
			mixing.SetString(0x200110D5u, "IDENTITY");
			mixing.SetSingleArray(0x200110D9u, new float[] { 32, 16 });
			DICOMCodec mask = AddItem(mixing.DataObject, 0x200110D4u, "ImageReference");
			mask.SetString(0x00081150u, "1.2.840.10008.5.1.4.1.1.7");
			mask.SetString(0x00081155u, "1.2.3");
			mask.SetInt32StringArray(0x00081160u, new[] { 2 });

			MixingModel model = (MixingModel)DICOMPresentationModel.Create(ps, image).Mixing;

			Assert.True(model.Enabled);
			// The mask reference is keyed as its referenced instance UID "1.2.3" joined by '#' to
			// frame number 2.
			Assert.Equal(new[] { "1.2.3#2" }, model.MaskUids);
			// The stored shift {32, 16} is expected back as the size (1, 2).
			Assert.Equal(new SizeF(1, 2), model.ShiftA);
		}

		[Fact]
		public void BlendModelIsEmptyWithoutBlendingAndDecodedWithIt() {
			IDataObject plain = NewState();
			IDataObject blended = NewState();
			DICOMCodec blending = AddItem(blended, 0x00700402u, "Blending");
			blending.SetSingle(0x00700403u, 0.25f);
			blending.SetString(0x00700405u, "SUPERIMPOSED");

			BlendModel empty = (BlendModel)DICOMPresentationModel.Create(plain, image).Blending;
			BlendModel model = (BlendModel)DICOMPresentationModel.Create(blended, image).Blending;

			// Without a blending item, the model is the shared BlendModel.Empty instance itself,
			// checked by reference.
			Assert.Same(BlendModel.Empty, empty);
			Assert.Equal(0.25f, model.Alpha);
			Assert.True(model.Underlying.IsFalse);
		}

		[Fact]
		public void FilterModelChainsHarmonizationBehindEdgeEnhancement() {
			IDataObject ps = NewState();
			DICOMCodec edge = AddItem(ps, 0x2001106Bu, "EdgeEnhancement");
			edge.SetSingle(0x200110CBu, 0.5f);
			edge.SetString(0x200110CFu, "NONADAPTIVE");
			DICOMCodec harmonization = AddItem(ps, 0x20011079u, "Harmonization");
			harmonization.SetSingle(0x200110D1u, 0.75f);

			SpatialEnhancementModel model = (SpatialEnhancementModel)DICOMPresentationModel.Create(ps, image).Filter;

			Assert.Equal(FilterType.SPATIAL_ENHANCEMENT, model.FilterType);
			Assert.Equal(0.5f, model.Gain);
			// Harmonization is reached as the Predecessor of the edge-enhancement model, even
			// though its item was added to the state after the edge item.
			Assert.Equal(FilterType.HARMONIZATION, ((SpatialEnhancementModel)model.Predecessor).FilterType);
			Assert.Equal(0.75f, ((SpatialEnhancementModel)model.Predecessor).ConvolutionFactor);
		}
	}
}
