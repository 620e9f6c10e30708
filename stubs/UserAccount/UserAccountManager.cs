// Stand-in for the Windows account switch (log on with a user name and password, then run as that
// account) behind the certificate selector's "Change User" button. Windows accounts are not here:
// ChangeUser checks that the account exists on this system (`id -u NAME`) and remembers it as the
// current one; the process keeps running as its own user and the password is not checked.
// RevertUser goes back to the account before the last change.
using System.Diagnostics;

namespace App.Connections {
	internal class UserAccountManager {
		private string current = null, previous = null;

		public void ChangeUser(string userName, string password) {
			if(userName == null || userName.Trim().Length == 0) throw new ScpException(1326, "Logon failure: no user name given.");
			ProcessStartInfo info = new ProcessStartInfo("id", "-u \"" + userName.Replace("\"", "") + "\"");
			info.UseShellExecute = false;
			info.RedirectStandardOutput = info.RedirectStandardError = true;
			using(Process process = Process.Start(info)) {
				process.StandardOutput.ReadToEnd();
				process.StandardError.ReadToEnd();
				process.WaitForExit();
				if(process.ExitCode != 0) throw new ScpException(1326, "Logon failure: unknown user name \"" + userName + "\".");
			}
			previous = current;
			current = userName;
		}

		public void RevertUser() {
			current = previous;
			previous = null;
		}
	}
}
