// Stand-in for the framework's resolution conversions (Display.Basic.Draw.Resolution).
using System;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw {
	public static class Resolution {
		private const float MillimetersPerInch = 25.4f;
		private const float PointsPerInch = 72f;

		/// <summary>Dots per inch for a pixel of the given size: 0.5 mm gives 50.8 dpi.</summary>
		public static float PixelSizeInMillimetersToDpi(float pixelSizeInMillimeters) {
			if (pixelSizeInMillimeters <= 0) {
				throw new ArgumentOutOfRangeException("pixelSizeInMillimeters", pixelSizeInMillimeters, "pixel size must be positive");
			}
			return MillimetersPerInch / pixelSizeInMillimeters;
		}

		/// <summary>Pixels for a length in points (1/72 inch) at the given dpi: 12 pt at 96 dpi gives 16.</summary>
		public static double PointsToPixels(float points, float dpi) {
			return (double)points * dpi / PointsPerInch;
		}
	}
}
