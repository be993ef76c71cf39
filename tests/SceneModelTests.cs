/*
 * Checks that the DICOM display models decode a presentation state's scene and follow a volume
 * while it loads. DICOMSceneModel takes geometry, display size and ambient light from a scene item
 * written straight into the state. DICOMVolumeModel counts slices added to a MemoryVolume after
 * activation, including one that arrives while the model subscribes.
 */
using System;
using System.Drawing;
using Xunit;
using Zentevik.EvvaVex.Private.Interfaces.Viewing.Volume;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Scene;
using Zentevik.EvvaVex.Private.Viewing.Display.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Viewing.Foundation.Types.Geometric;
using Viz = Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.VizRenderPresentationStatePublicTags;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tests {
	public class DICOMSceneModelTests {
		/// <summary>
		/// Each scene item is created in PIIMCodec's default broker context and wrapped in a
		/// DICOMCodec for setting attributes.
		/// </summary>
		private static DICOMCodec Item(string type) {
			return new DICOMCodec(DICOMCodec.CreateDataObject(type, PIIMCodec.DEFAULT_BROKER_CONTEXT));
		}

		[Fact]
		public void SceneModelTakesGeometryDisplayAndLightsFromTheState() {
			IDataObject image = PIIMTestImageFactory.Create("GRADIENT");
			IDataObject ps = PresentationCodec.CreatePresentationstate(image);
			DICOMCodec frame = Item("FrameGeometry");
			frame.SetString(Viz.FrameType, "PLANAR");
			frame.SetDoubleArray(Viz.FrameOrigin, new double[] { 1, 2, 3 });
			frame.SetDoubleArray(Viz.FrameExtent, new double[] { 200, 100 });
			frame.SetDoubleArray(Viz.FrameAxes, new double[] { 1, 0, 0, 0, 1, 0 });
			DICOMCodec visual = Item("ShadedOpacityBlend");
			DICOMCodec ambient = Item("AmbientLight");
			ambient.SetDouble(Viz.Intensity, 0.5);
			ambient.SetString(Viz.LightAnchor, "PATIENT");
			DICOMCodec scene = Item("Scene");
			scene.SetObjectArray(Viz.ViewGeometrySequence, new[] { frame.DataObject });
			scene.SetObjectArray(Viz.VisualSequence, new[] { visual.DataObject });
			scene.SetObjectArray(Viz.LightSourceSequence, new[] { ambient.DataObject });
			scene.SetUInt16(Viz.DisplayRows, 100);
			scene.SetUInt16(Viz.DisplayColumns, 200);
			new DICOMCodec(ps).SetObjectArray(Viz.SceneSequence, new[] { scene.DataObject });

			// The scene is reached through the presentation model built from state and image, and
			// the cast requires it to be a DICOMSceneModel.
			DICOMSceneModel model = (DICOMSceneModel)DICOMPresentationModel.Create(ps, image).Scene;

			FrameGeometry geometry = Assert.IsType<FrameGeometry>(model.ViewGeometry);
			Assert.Equal(new Point3F(1, 2, 3), geometry.Origin);
			Assert.Equal(new SizeF(200, 100), geometry.Extent);
			Assert.Equal(100, model.DisplayRows);
			Assert.Equal(200, model.DisplayColumns);
			Assert.Equal(0.5, model.AmbientLight.Intensity);
		}
	}

	public class DICOMVolumeModelTests {
		/// <summary>A volume whose next slice finishes loading just before a handler is subscribed.</summary>
		private sealed class LateVolume : MemoryVolume, IVolumePartialLoad {
			/// <summary>
			/// Same dimensions, bit settings and frame of reference UID as the plain MemoryVolume
			/// in the first test.
			/// </summary>
			public LateVolume(Brick3d brick)
				: base("1.2.3", new Size3i(4, 2, 3), brick, 16, 12, 1, false, "1.2.9", null) {
			}

			/// <summary>
			/// Subscribing through IVolumePartialLoad first adds a slice and only then hooks the
			/// handler to the inherited event. That slice's progress therefore never reaches the
			/// new handler.
			/// </summary>
			event EventHandler IVolumePartialLoad.LoadProgressChanged {
				add { AddSlice(new ushort[8]); LoadProgressChanged += value; }
				remove { LoadProgressChanged -= value; }
			}
		}

		[Fact]
		public void ActiveVolumeModelGrowsAsSlicesLoad() {
			// A 4 by 2 by 3 volume: each slice holds 4 * 2 = 8 values and three fill it, hence
			// Capacity 3. The asserted z axis is the normal of the brick's x axis (1,0,0) and y
			// axis (0,1,0).
			Brick3d brick = new Brick3d(new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(0, 1, 0), new Point3d(4, 2, 3));
			using (MemoryVolume volume = new MemoryVolume("1.2.3", new Size3i(4, 2, 3), brick, 16, 12, 1, false, "1.2.9", null)) {
				volume.AddSlice(new ushort[8]);
				DICOMVolumeModel model = DICOMVolumeModel.Create(volume);
				model.Activate();

				// Added after Activate, so a count of 2 shows the active model follows load
				// progress.
				volume.AddSlice(new ushort[8]);

				Assert.Equal(2, model.Count);
				Assert.Equal(3, model.Capacity);
				Assert.Equal(new Point3F(0, 0, 1), model.AxisZ);
				Assert.Equal("1.2.9", model.FrameOfReferenceUid);
			}
		}

		[Fact]
		public void SliceLoadedWhileTheModelSubscribesIsAdded() {
			Brick3d brick = new Brick3d(new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(0, 1, 0), new Point3d(4, 2, 3));
			using (LateVolume volume = new LateVolume(brick)) {
				volume.AddSlice(new ushort[8]);
				DICOMVolumeModel model = DICOMVolumeModel.Create(volume);

				// The slice added during subscription still shows up, giving a count of 2, so it
				// is not lost between subscribing and reading the count.
				model.Activate();

				Assert.Equal(2, model.Count);
			}
		}
	}
}
