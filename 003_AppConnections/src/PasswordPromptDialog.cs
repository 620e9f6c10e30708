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
			Button ok = new Button(), cancel = new Button();
			label.Text = "The password is wrong or missing. Password:";
			label.SetBounds(12, 12, 290, 20);
			PasswordTextBox.Name = "PasswordTextBox";
			PasswordTextBox.UseSystemPasswordChar = true;
			PasswordTextBox.SetBounds(12, 36, 290, 20);
			ok.Text = "OK"; ok.DialogResult = DialogResult.OK; ok.SetBounds(146, 68, 75, 23);
			cancel.Text = "Cancel"; cancel.DialogResult = DialogResult.Cancel; cancel.SetBounds(227, 68, 75, 23);
			Name = "PasswordPromptDialog";
			Text = "Enter Password";
			ClientSize = new Size(314, 103);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			AcceptButton = ok;
			CancelButton = cancel;
			Controls.AddRange(new Control[] { label, PasswordTextBox, ok, cancel });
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
