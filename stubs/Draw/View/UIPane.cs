// Stand-in for the framework's event-routing pane (Display.View.UIPane).
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Forms;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.IPDC;

namespace Zentevik.EvvaVex.Private.Viewing.Display.View {
	/// <summary>
	/// A control that hands its own mouse and key events to HandleEvent, together with the
	/// EventInfo of the Control event (MouseDown, MouseMove, KeyDown, ...). When HandleEvent
	/// consumes an event, the control's ordinary event is not raised; otherwise it is.
	/// The view of each cluster is placed at ViewLocation and mapped by GetViewMatrix; this pane
	/// renders nothing; the matrix and projection plane are those of the view area (cell) it sits in,
	/// else the identity and no plane, unless a derived pane says otherwise.
	/// </summary>
	public class UIPane : Control {
		private static readonly EventInfo MouseDownEvent = typeof(Control).GetEvent("MouseDown");
		private static readonly EventInfo MouseUpEvent = typeof(Control).GetEvent("MouseUp");
		private static readonly EventInfo MouseMoveEvent = typeof(Control).GetEvent("MouseMove");
		private static readonly EventInfo MouseWheelEvent = typeof(Control).GetEvent("MouseWheel");
		private static readonly EventInfo MouseEnterEvent = typeof(Control).GetEvent("MouseEnter");
		private static readonly EventInfo MouseLeaveEvent = typeof(Control).GetEvent("MouseLeave");
		private static readonly EventInfo MouseClickEvent = typeof(Control).GetEvent("MouseClick");
		private static readonly EventInfo MouseDoubleClickEvent = typeof(Control).GetEvent("MouseDoubleClick");
		private static readonly EventInfo KeyDownEvent = typeof(Control).GetEvent("KeyDown");
		private static readonly EventInfo KeyUpEvent = typeof(Control).GetEvent("KeyUp");
		private static readonly EventInfo KeyPressEvent = typeof(Control).GetEvent("KeyPress");

		/// <summary>The object that receives events first (e.g. an interactor that grabbed the input).</summary>
		public object EventHandler { get; set; }

		/// <summary>Whether a derived pane passes events on to this base even when it has its own handlers.</summary>
		public bool PropagateEvents { get; set; }

		/// <summary>Where the view's origin lies in the pane.</summary>
		public Point ViewLocation { get; set; }

		/// <summary>The matrix from the cluster's image pixels to view pixels: the one of the view area (cell) the pane sits in, else the identity.</summary>
		public virtual Matrix2D GetViewMatrix(string cluster) {
			IViewArea area = FormUtil.FindParent(this, typeof(IViewArea)) as IViewArea;
			return area != null ? area.GetMatrix(cluster) : new Matrix2D();
		}

		/// <summary>The projection plane of the cluster (3D data) in the view area the pane sits in, or null for 2D.</summary>
		public virtual IImagePlane GetProjectionPlane(string cluster) {
			IViewArea area = FormUtil.FindParent(this, typeof(IViewArea)) as IViewArea;
			return area != null ? area.GetProjectionPlane(cluster) : null;
		}

		/// <summary>
		/// Handles a UI event of this control; true when consumed. The base consumes nothing, so
		/// the control's ordinary event is raised.
		/// </summary>
		protected virtual bool HandleEvent(EventInfo info, EventArgs args) {
			return false;
		}

		protected override void OnMouseDown(MouseEventArgs e) {
			if (!HandleEvent(MouseDownEvent, e)) {
				base.OnMouseDown(e);
			}
		}

		protected override void OnMouseUp(MouseEventArgs e) {
			if (!HandleEvent(MouseUpEvent, e)) {
				base.OnMouseUp(e);
			}
		}

		protected override void OnMouseMove(MouseEventArgs e) {
			if (!HandleEvent(MouseMoveEvent, e)) {
				base.OnMouseMove(e);
			}
		}

		protected override void OnMouseWheel(MouseEventArgs e) {
			if (!HandleEvent(MouseWheelEvent, e)) {
				base.OnMouseWheel(e);
			}
		}

		protected override void OnMouseEnter(EventArgs e) {
			if (!HandleEvent(MouseEnterEvent, e)) {
				base.OnMouseEnter(e);
			}
		}

		protected override void OnMouseLeave(EventArgs e) {
			if (!HandleEvent(MouseLeaveEvent, e)) {
				base.OnMouseLeave(e);
			}
		}

		protected override void OnMouseClick(MouseEventArgs e) {
			if (!HandleEvent(MouseClickEvent, e)) {
				base.OnMouseClick(e);
			}
		}

		protected override void OnMouseDoubleClick(MouseEventArgs e) {
			if (!HandleEvent(MouseDoubleClickEvent, e)) {
				base.OnMouseDoubleClick(e);
			}
		}

		protected override void OnKeyDown(KeyEventArgs e) {
			if (HandleEvent(KeyDownEvent, e)) {
				e.Handled = true;
			} else {
				base.OnKeyDown(e);
			}
		}

		protected override void OnKeyUp(KeyEventArgs e) {
			if (HandleEvent(KeyUpEvent, e)) {
				e.Handled = true;
			} else {
				base.OnKeyUp(e);
			}
		}

		protected override void OnKeyPress(KeyPressEventArgs e) {
			if (HandleEvent(KeyPressEvent, e)) {
				e.Handled = true;
			} else {
				base.OnKeyPress(e);
			}
		}
	}
}
