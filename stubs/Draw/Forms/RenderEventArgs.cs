// Stand-in for the framework's render event arguments (Display.Basic.Forms.RenderEventArgs).
using System;
using System.Drawing;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Forms {
	/// <summary>The target a plugin renders into.</summary>
	public class RenderEventArgs : EventArgs {
		private readonly Graphics graphics;

		public RenderEventArgs(Graphics graphics) {
			this.graphics = graphics;
		}

		public Graphics Graphics {
			get { return graphics; }
		}
	}
}
