// Stand-in for the framework's graphics plugin contracts and base control (Display.Basic.Forms).
using System;
using System.Drawing;
using System.Windows.Forms;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Forms {
	/// <summary>A graphics plugin: a control drawn over an image, possibly on behalf of an owner.</summary>
	public interface IGfxPlugin {
		/// <summary>The owner that hosts the plugin outside a viewer, or null.</summary>
		IGfxPluginOwner Owner { get; }
	}

	/// <summary>What hosts a graphics plugin outside a viewer: its data and its annotators.</summary>
	public interface IGfxPluginOwner {
		Annotator GetAnnotator<Annotator>() where Annotator : class;

		object PresentationData { get; }

		object ImageData { get; }
	}

	/// <summary>Something (usually a parent control) that holds a gamma correction.</summary>
	public interface IGammaCorrection {
		GammaCorrection GammaCorrection { get; }
	}

	/// <summary>
	/// Base of graphics plugin controls. The owner prints a plugin into its image through
	/// Print; shown on its own, the control prints itself when painted.
	/// </summary>
	public class AbstractGfxPlugin : Control, IGfxPlugin {
		public IGfxPluginOwner Owner { get; set; }

		/// <summary>
		/// Renders the plugin; the base fills the client area with the background, unless the
		/// background is empty.
		/// </summary>
		public virtual void Print(RenderEventArgs ev, Color background) {
			if (!background.IsEmpty) {
				using (Brush brush = new SolidBrush(background)) {
					ev.Graphics.FillRectangle(brush, ClientRectangle);
				}
			}
		}

		/// <summary>
		/// True for plugin types the viewer generates at run time (types of a dynamic assembly
		/// that derive from AbstractGfxPlugin).
		/// </summary>
		public static bool IsViewerBased(Type type) {
			return type != null && typeof(AbstractGfxPlugin).IsAssignableFrom(type) && type.Assembly.IsDynamic;
		}

		protected override void OnPaint(PaintEventArgs e) {
			base.OnPaint(e);
			Print(new RenderEventArgs(e.Graphics), Color.Empty);
		}
	}
}
