using System;
using System.Windows.Forms;

namespace App.Connections.Example {
	/// <summary>
	/// The "certs [--private]" verb: shows the certificate selector and, after OK, prints the
	/// chosen entry's store type, subject and key text. SelectedEntry is protected, so it is read
	/// from this subclass.
	/// </summary>
	internal class CertsVerb : CertificateSelectorForm {
		private CertsVerb(bool privateKey) : base(privateKey) {}

		internal static int Run(string[] args) {
			using(CertsVerb form = new CertsVerb(Array.IndexOf(args, "--private") >= 0)) {
				if(form.ShowDialog() != DialogResult.OK || form.SelectedEntry == null) {
					Console.WriteLine("No certificate selected.");
					return 1;
				}
				CertificateEntry entry = form.SelectedEntry;
				Console.WriteLine("type: " + entry.GetStoreType());
				Console.WriteLine("subject: " + entry.GetSubject());
				Console.WriteLine("key: " + entry.GetKeyText());
			}
			return 0;
		}
	}
}
