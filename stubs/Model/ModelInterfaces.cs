// Stand-in for the framework's display model interfaces (Display.Model.Interfaces): the aspect
// interfaces of a presentation, the graphics model interfaces, the image and volume model
// interfaces and the scene enums.
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces {
	/// <summary>Grey-level (VOI and presentation) table of a presentation.</summary>
	public interface ILutModel {
	}

	/// <summary>Modality table of a presentation.</summary>
	public interface IModalityLutModel {
		/// <summary>True for a rescale line, False for lookup tables, Undefined when unknown.</summary>
		ThreeState Linear { get; }
	}

	/// <summary>Spatial filter of a presentation.</summary>
	public interface IFilterModel {
	}

	/// <summary>Mixing (subtraction) parameters of a presentation.</summary>
	public interface IMixingModel {
		/// <summary>True when no mixing takes place.</summary>
		bool IsEmpty { get; }

		/// <summary>The masks, each as "sopInstanceUid#frame".</summary>
		string[] MaskUids { get; }
	}

	/// <summary>Volume rendering scene of a presentation.</summary>
	public interface ISceneModel {
	}

	/// <summary>Displayed area and spatial transformation of a presentation.</summary>
	public interface ITransformationModel {
	}

	/// <summary>Graphics (annotation layers or shutters) of a presentation.</summary>
	public interface IGfxModel {
	}

	/// <summary>Blending of a presentation onto the one beneath it.</summary>
	public interface IBlendModel {
		/// <summary>True when this presentation is the underlying one.</summary>
		ThreeState Underlying { get; }
	}

	/// <summary>The pixel format of a volume.</summary>
	public interface IVolumeModel {
		int BitsStored { get; }

		int BitsAllocated { get; }

		bool SignedPixels { get; }
	}

	/// <summary>Something placed in a patient frame of reference.</summary>
	public interface IFrameOfReference {
		string FrameOfReferenceUid { get; set; }
	}

	/// <summary>A graphic object: its outline, points and fill.</summary>
	public interface IGfxGenericModel {
		bool Closed { get; set; }

		Color Color { get; set; }

		DashStyle LineStyle { get; set; }

		Marker BeginPointStyle { get; set; }

		Marker EndPointStyle { get; set; }

		Marker ControlMarker { get; set; }

		float LineWidth { get; set; }

		Color FillColor { get; set; }

		bool Visible { get; set; }
	}

	/// <summary>A 2D graphic object that can hold child objects.</summary>
	public interface IGfxGeneric2DModel : IGfxGenericModel {
		/// <summary>True when the coordinates are relative to the image size ([0..1]).</summary>
		bool ImageRelative { get; set; }

		void AddChild(IGfxGenericModel child);
	}

	/// <summary>A named graphics layer, optionally backed by an overlay bitmap.</summary>
	public interface IGfxLayerModel : IGfxGeneric2DModel {
		string Name { get; set; }

		OverlayBitMap BackBitMap { get; set; }
	}

	/// <summary>A graphic object that shows a text.</summary>
	public interface IGfxStringModel {
		string Text { get; set; }

		Font Font { get; set; }

		Color TextBackColor { get; set; }

		Color TextShadowColor { get; set; }
	}

	/// <summary>An image: pixels and their geometry.</summary>
	public interface IImageModel {
		/// <summary>Keeps the pixels available until the matching DeAccess.</summary>
		void Access();

		void DeAccess();

		string UID { get; }

		Size Size { get; }

		float CellWidth { get; }

		float CellHeight { get; }

		float CellSizeRatio { get; }

		ImageType ImageType { get; }

		Array Pixels { get; }

		int BitsAllocated { get; }

		int BitsStored { get; }

		int NrOfSamples { get; }

		/// <summary>Where the image lies in patient space, or null.</summary>
		IImagePlane ImagePlane { get; }
	}

	/// <summary>An ordered list of images (e.g. contrast and mask images).</summary>
	public interface IImageListModel : IImageModel, IEnumerable {
		int Count { get; }

		IImageModel this[int index] { get; }
	}

	/// <summary>How an image is presented; only its mixing aspect is read through this interface.</summary>
	public interface IPresentationModel {
		IMixingModel Mixing { get; }
	}

	/// <summary>How a volume visual is rendered.</summary>
	public enum VisualType {
		Generic,
		Average,
		Maximum,
		Minimum,
		IsoSurface,
		ShadedOpacityBlend,
		OpacityBlend,
		SummedIntensity,
		Mesh
	}

	/// <summary>Fading of a rendering with depth.</summary>
	public enum DepthCueFunction {
		Off,
		None,
		Linear
	}

	/// <summary>How a scene is composed with what lies beneath it.</summary>
	public enum RenderPolicy {
		Opaque,
		Default,
		Translucent
	}

	/// <summary>Sampling of voxels between grid points.</summary>
	public enum InterpolationMode {
		Nearest,
		Trilinear
	}
}
