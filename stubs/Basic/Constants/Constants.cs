// Stand-in for the framework's Display.Basic.Constants: the enumerations shared by codecs, models
// and charts, and the ViewMode rendering choices.
namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants {
	/// <summary>
	/// Line-end and point markers. ARROWHEAD is another name for Arrow.
	/// </summary>
	public enum Marker {
		None,
		Arrow,
		ARROWHEAD = Arrow,
		Dot,
		Triangle,
		FilledRectangle,
		FilledDiamond,
		FilledBox,
		Cross,
		ClosedCross,
		Ring
	}

	/// <summary>
	/// Direction in which text runs. Two naming sets share values: Normal is Horizontal,
	/// Left2Bottom is LeftRightAndDown (box x-inverted) and Right2Top is RightLeftAndDown
	/// (box y-inverted), as the graphics codec and the gfx model map box corners the same way.
	/// </summary>
	public enum TextDirection {
		Horizontal,
		Normal = Horizontal,
		Up,
		Down,
		Right,
		LeftRightAndDown,
		Left2Bottom = LeftRightAndDown,
		RightLeftAndDown,
		Right2Top = RightLeftAndDown
	}

	/// <summary>
	/// Where a chart axis is drawn.
	/// </summary>
	public enum ScalePosition {
		Bottom,
		Top,
		Left,
		Right,
		At0
	}

	/// <summary>
	/// How the samples of a pixel are laid out: none (one sample), pixel or band interleaved;
	/// SINGLE is one sample per pixel.
	/// </summary>
	public enum SampleMode {
		none,
		SINGLE = none,
		pixel,
		band
	}

	/// <summary>
	/// Kind of image content.
	/// </summary>
	public enum ImageType {
		MONO1,
		MONO2,
		RGB,
		RGB_banded,
		HEMOxyMapSymmetric,
		RGB565Palette16Bit,
		FINE,
		COARSE
	}

	public enum MaskOperation {
		IDENTITY
	}

	public enum MixOperation {
		PIXEL_SHADING
	}

	public enum SubtractionType {
	}

	public enum FilterType {
		SPATIAL_ENHANCEMENT,
		HARMONIZATION
	}

	/// <summary>
	/// The rendering back ends a viewer can use, each with a persistent id.
	/// </summary>
	public sealed class ViewMode {
		public static readonly ViewMode Software = new ViewMode("Software");
		public static readonly ViewMode Gdi = new ViewMode("Gdi");
		public static readonly ViewMode Direct3D = new ViewMode("Direct3D");

		readonly string id;

		ViewMode(string id) {
			this.id = id;
		}

		public string Id {
			get { return id; }
		}

		public override string ToString() {
			return id;
		}
	}
}
