// Stand-in for the framework's base WinForms control (Display.Basic.Forms.BasicControl).
using System.Windows.Forms;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Forms {
	/// <summary>Base of the framework's controls; a plain Control here.</summary>
	public class BasicControl : Control {
	}
}
