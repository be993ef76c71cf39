// Stand-in for the framework's display gamma correction (Display.Basic.Draw.GammaCorrection).
namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw {
	/// <summary>A display gamma correction; src only passes it on.</summary>
	public class GammaCorrection {
	}
}
