// Stand-in for the framework's quick input dialog (Display.Basic.Forms.EasyDialog).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Forms {
	/// <summary>
	/// A modal dialog that asks for the values of a HashMap: one row per entry, labelled with
	/// the key, a check box for a bool value and a text box for any other value, and an OK
	/// button (plus Cancel when cancelable). The constructor shows the dialog and returns when it
	/// is closed; Canceled and InputForm then give the outcome.
	/// </summary>
	public class EasyDialog : Form {
		private readonly List<string> keys = new List<string>();
		private readonly List<object> originals = new List<object>();
		private readonly List<Control> editors = new List<Control>();

		/// <param name="inputForm">The entries to ask for, with their current values.</param>
		/// <param name="title">The window title.</param>
		/// <param name="cancelable">Whether the dialog has a Cancel button.</param>
		/// <param name="okText">The text of the OK button (null: "OK").</param>
		/// <param name="owner">The owner window (an IWin32Window), or null.</param>
		public EasyDialog(HashMap inputForm, string title, bool cancelable, string okText, object owner) {
			Text = title ?? "";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = owner is IWin32Window ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;

			TableLayoutPanel table = new TableLayoutPanel();
			table.ColumnCount = 2;
			table.AutoSize = true;
			table.Dock = DockStyle.Fill;
			table.Padding = new Padding(8);
			foreach (object key in inputForm.Keys) {
				string name = Convert.ToString(key, CultureInfo.InvariantCulture);
				object value = inputForm[name];
				Control editor;
				if (value is bool) {
					CheckBox box = new CheckBox();
					box.Checked = (bool)value;
					box.AutoSize = true;
					editor = box;
				} else {
					TextBox box = new TextBox();
					box.Text = Convert.ToString(value, CultureInfo.CurrentCulture) ?? "";
					box.Width = 260;
					editor = box;
				}
				Label label = new Label();
				label.Text = name;
				label.AutoSize = true;
				label.Anchor = AnchorStyles.Left;
				table.Controls.Add(label);
				table.Controls.Add(editor);
				keys.Add(name);
				originals.Add(value);
				editors.Add(editor);
			}

			FlowLayoutPanel buttons = new FlowLayoutPanel();
			buttons.FlowDirection = FlowDirection.RightToLeft;
			buttons.AutoSize = true;
			buttons.Dock = DockStyle.Fill;
			if (cancelable) {
				Button cancel = new Button();
				cancel.Text = "Cancel";
				cancel.DialogResult = DialogResult.Cancel;
				buttons.Controls.Add(cancel);
				CancelButton = cancel;
			}
			Button ok = new Button();
			ok.Text = okText ?? "OK";
			ok.DialogResult = DialogResult.OK;
			buttons.Controls.Add(ok);
			AcceptButton = ok;
			table.Controls.Add(buttons);
			table.SetColumnSpan(buttons, 2);
			Controls.Add(table);

			DialogResult result = ShowDialog(owner as IWin32Window);
			Canceled = result != DialogResult.OK;
		}

		/// <summary>True unless the dialog was closed with OK.</summary>
		public bool Canceled { get; private set; }

		/// <summary>
		/// The entries with the values as entered: a bool for a check box; for a text box the
		/// text, converted back to the type of the original value when that was not a string
		/// (the original is kept when the text does not convert).
		/// </summary>
		public HashMap InputForm {
			get {
				HashMap map = new HashMap();
				for (int i = 0; i < keys.Count; i++) {
					CheckBox check = editors[i] as CheckBox;
					if (check != null) {
						map[keys[i]] = check.Checked;
						continue;
					}
					string text = editors[i].Text;
					object original = originals[i];
					if (original == null || original is string) {
						map[keys[i]] = text;
					} else {
						try {
							map[keys[i]] = Convert.ChangeType(text, original.GetType(), CultureInfo.CurrentCulture);
						} catch (Exception) {
							map[keys[i]] = original;
						}
					}
				}
				return map;
			}
		}
	}
}
