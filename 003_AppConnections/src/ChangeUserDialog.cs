using System.Resources;
using System.Windows.Forms;

namespace App.Connections {
	/// <summary>
	/// Asks for the user name and password of the account to switch to.
	/// </summary>
	internal class ChangeUserDialog : Form {
		internal TextBox UserNameTextBox = new TextBox();
		internal TextBox PasswordTextBox = new TextBox();
		private Label userLabel = new Label(), passwordLabel = new Label();

		public ChangeUserDialog() {
			userLabel.Name = "UserNameLabel"; userLabel.Text = "User name:"; userLabel.SetBounds(12, 15, 80, 20);
			passwordLabel.Name = "PasswordLabel"; passwordLabel.Text = "Password:"; passwordLabel.SetBounds(12, 43, 80, 20);
			UserNameTextBox.Name = "UserNameTextBox"; UserNameTextBox.SetBounds(96, 12, 206, 20);
			PasswordTextBox.Name = "PasswordTextBox"; PasswordTextBox.UseSystemPasswordChar = true; PasswordTextBox.SetBounds(96, 40, 206, 20);
			PasswordPromptDialog.Arrange(this, "ChangeUserDialog", "Change User", 74, userLabel, UserNameTextBox, passwordLabel, PasswordTextBox);
		}

		/// <summary>
		/// Takes the texts "&lt;control name&gt;.Text" (and "ChangeUserDialog.Text" for the title)
		/// from the owner's resources where they have them; null keeps the built-in texts.
		/// </summary>
		public void SetResources(ResourceManager resources) {
			if(resources == null) return;
			Text = resources.GetString(Name + ".Text") ?? Text;
			foreach(Control c in Controls)
				c.Text = resources.GetString(c.Name + ".Text") ?? c.Text;
		}

		public string GetUserName() {
			return UserNameTextBox.Text;
		}

		public string GetPassword() {
			return PasswordTextBox.Text;
		}
	}
}
