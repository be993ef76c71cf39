// Stand-in for the framework's retained-mode control (Display.UserInterface.Model.RetainedControl).
using System.Windows.Forms;

namespace Zentevik.EvvaVex.Private.Viewing.Display.UserInterface.Model {
	/// <summary>
	/// A control whose content is built once and kept (retained) until rebuilt.
	/// </summary>
	public class RetainedControl : Control {
		/// <summary>
		/// Builds the content again. The base keeps nothing but its painted surface, so
		/// rebuilding means repainting it and its children.
		/// </summary>
		public virtual void ReBuild() {
			Invalidate(true);
		}
	}
}
