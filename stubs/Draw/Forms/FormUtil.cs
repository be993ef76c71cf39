// Stand-in for the framework's WinForms tree helpers (Display.Basic.Forms.FormUtil).
using System;
using System.Collections;
using System.Windows.Forms;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Forms {
	public static class FormUtil {
		/// <summary>
		/// The nearest ancestor of the control (its parent, the parent's parent, ...) that is an
		/// instance of the type (a class or an interface), or null. The control itself is not
		/// tested; a null control gives null.
		/// </summary>
		public static object FindParent(Control control, Type type) {
			if (control == null || type == null) {
				return null;
			}
			for (Control parent = control.Parent; parent != null; parent = parent.Parent) {
				if (type.IsInstanceOfType(parent)) {
					return parent;
				}
			}
			return null;
		}

		/// <summary>
		/// All descendants of the control (children, grandchildren, ..., depth first in child
		/// order) that are instances of the type. The control itself is not included; the list is
		/// empty when nothing matches.
		/// </summary>
		public static IList FindChildren(Control control, Type type) {
			ArrayList found = new ArrayList();
			if (control != null && type != null) {
				Collect(control, type, found);
			}
			return found;
		}

		private static void Collect(Control control, Type type, ArrayList found) {
			foreach (Control child in control.Controls) {
				if (type.IsInstanceOfType(child)) {
					found.Add(child);
				}
				Collect(child, type, found);
			}
		}
	}
}
