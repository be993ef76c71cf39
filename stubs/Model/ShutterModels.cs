// Stand-in for the framework's display shutter models (Display.Model.Shutter): the shapes that
// mask out the image outside them, drawn with a border colour and filled with the shutter colour.
using System.Drawing;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Gfx;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Model.Shutter {
	public static class ShutterConstants {
		/// <summary>Default colour of a shutter's border.</summary>
		public static readonly Color SHUTTER_BORDER_COLOR = Color.DarkGray;
	}

	/// <summary>The image stays visible inside the polygon through the points.</summary>
	public class PolygonalShutterModel : GfxGeneric2DModel {
		public PolygonalShutterModel(int nrOfPoints) : base(nrOfPoints) {
			Closed = true;
		}
	}

	/// <summary>The image stays visible inside the rectangle between two opposite corners.</summary>
	public class RectangularShutterModel : GfxGeneric2DModel {
		public RectangularShutterModel() : base(2) {
			Closed = true;
		}
	}

	/// <summary>The image stays visible inside the circle given by its centre and a point on it.</summary>
	public class CircularShutterModel : GfxGeneric2DModel {
		public CircularShutterModel() : base(2) {
			Closed = true;
		}
	}

	/// <summary>The image stays visible inside the ellipse through the given points.</summary>
	public class EllipticalShutterModel : GfxGeneric2DModel {
		public EllipticalShutterModel() {
			Closed = true;
		}
	}
}
