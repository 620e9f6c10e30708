using System.Drawing;
using System.Windows.Forms;

namespace App.Connections {
	/// <summary>
	/// Asks for a password (the PFX password when opening the file failed).
	/// </summary>
	internal class PasswordPromptDialog : Form {
		internal TextBox PasswordTextBox = new TextBox();

		public PasswordPromptDialog() {
			Label label = new Label();
			label.Text = "The password is wrong or missing. Password:";
			label.SetBounds(12, 12, 290, 20);
			PasswordTextBox.Name = "PasswordTextBox";
			PasswordTextBox.UseSystemPasswordChar = true;
			PasswordTextBox.SetBounds(12, 36, 290, 20);
			Arrange(this, "PasswordPromptDialog", "Enter Password", 68, label, PasswordTextBox);
		}

		/// <summary>
		/// Lays out a small fixed dialog of the given controls with OK and Cancel at the bottom right,
		/// their tops at buttonTop.
		/// </summary>
		internal static void Arrange(Form dialog, string name, string title, int buttonTop, params Control[] controls) {
			Button ok = new Button(), cancel = new Button();
			ok.Name = "OkButton"; ok.Text = "OK"; ok.DialogResult = DialogResult.OK; ok.SetBounds(146, buttonTop, 75, 23);
			cancel.Name = "CancelButton"; cancel.Text = "Cancel"; cancel.DialogResult = DialogResult.Cancel; cancel.SetBounds(227, buttonTop, 75, 23);
			dialog.Name = name;
			dialog.Text = title;
			dialog.ClientSize = new Size(314, buttonTop + 35);
			dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
			dialog.MaximizeBox = dialog.MinimizeBox = dialog.ShowInTaskbar = false;
			dialog.StartPosition = FormStartPosition.CenterParent;
			dialog.AcceptButton = ok;
			dialog.CancelButton = cancel;
			dialog.Controls.AddRange(controls);
			dialog.Controls.AddRange(new Control[] { ok, cancel });
		}

		/// <summary>Asked again after a wrong password, the old one is selected so typing replaces it.</summary>
		protected override void OnShown(System.EventArgs e) {
			base.OnShown(e);
			PasswordTextBox.Focus();
			PasswordTextBox.SelectAll();
		}

		public string GetPassword() {
			return PasswordTextBox.Text;
		}
	}
}
