/*
 * Tests certificate and key loading from PFX, PEM, PPK, X.509 and SSH public key files, the
 * certificate backend, and the certificate selector dialog. A class fixture, CertificateKeys, runs
 * openssl, ssh-keygen and puttygen once into a temporary directory, and every test reads those
 * files through its indexer. Different formats of the same RSA key must give equal PublicKey
 * values, so most tests compare against one reference key. Dialog tests drive the form through
 * CertSelector, which exposes its protected controls. Backend tests collect callbacks in
 * CertEvents. The user-store test adds a certificate to CurrentUser\My and always removes it
 * again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using App.Connections;
using PublicKey = App.Connections.PublicKey;
using Xunit;

namespace App.Connections.Tests
{
    // Keys and certificates made once per class with openssl, ssh-keygen and puttygen.
    public class CertificateKeys : IDisposable
    {
        /// <summary>
        /// A GUID-named directory keeps parallel or repeated runs from sharing or overwriting each
        /// other's key files.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "certs-" + Guid.NewGuid().ToString("N"));
        public string this[string name] { get { return Path.Combine(Dir, name); } }

        public CertificateKeys()
        {
            Directory.CreateDirectory(Dir);
            // The Keyed certificate and its private key are the reference pair that most
            // assertions compare against.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 30 -subj /CN=Keyed/O=Test");
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout other.key -out other.pem -days 30 -subj /CN=Other");
            // The PFX holds the Keyed certificate with its key plus the Other certificate without
            // a key, so listings see two certificates and only one of them is keyed.
            Run("openssl", "pkcs12 -export -in cert.pem -inkey key.pem -certfile other.pem -caname Other -out two.pfx -passout pass:secret");
            Run("openssl", "x509 -in cert.pem -outform DER -out cert.cer");
            // Rewrites the same key in the traditional RSA PEM layout, which must decode to the
            // same public key as key.pem.
            Run("openssl", "rsa -in key.pem -traditional -out pkcs1.pem");
            Run("openssl", "rsa -in key.pem -traditional -aes256 -passout pass:pempass -out enc.pem");
            Run("openssl", "pkcs8 -topk8 -in key.pem -passout pass:pempass -out p8enc.pem");
            Run("openssl", "rsa -in key.pem -pubout -out pub.pem");
            // Creates an unencrypted OpenSSH key whose comment, "ssh key", the PPK and SSH tests
            // later expect back as the subject.
            Run("ssh-keygen", "-q -t rsa -b 2048 -N \"\" -C \"ssh key\" -f id_rsa");
            // The RFC 4716 export goes to standard output, so it is captured and written to
            // id_rsa.rfc.
            Run("ssh-keygen", "-e -f id_rsa.pub", "id_rsa.rfc");
            Run("puttygen", "id_rsa -O private -o v3.ppk");
            Run("puttygen", "id_rsa -O private --ppk-param version=2 -o v2.ppk");
            // puttygen reads the new passphrase from this file's first line, so the trailing
            // newline is not part of the passphrase.
            File.WriteAllText(this["pass"], "ppkpass\n");
            Run("puttygen", "id_rsa -O private --new-passphrase pass -o v3enc.ppk");
            Run("puttygen", "id_rsa -O private --ppk-param version=2 --new-passphrase pass -o v2enc.ppk");
        }

        private void Run(string tool, string args, string output = null)
        {
            // Output is redirected so each tool's text can be captured, and so a tool's console
            // output cannot mix into the test run.
            ProcessStartInfo psi = new ProcessStartInfo(tool, args) { UseShellExecute = false, WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                // Both streams are drained before WaitForExit, and a non-zero exit code fails
                // fixture creation, which fails every test in the class.
                string text = p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                if (output != null) File.WriteAllText(this[output], text);
            }
        }

        /// <summary>
        /// Deletes the whole directory, including files that tests create there such as bad.ppk.
        /// </summary>
        public void Dispose() { Directory.Delete(Dir, true); }
    }

    // The dialog as an application uses it: SelectedEntry is protected, so it is read from a subclass.
    internal class CertSelector : CertificateSelectorForm
    {
        public CertSelector(bool privateKey) : base(privateKey) {}
        /// <summary>
        /// The setter lets a test load a saved entry into the dialog, and the getter returns the
        /// dialog's current choice.
        /// </summary>
        public CertificateEntry Entry { get { return SelectedEntry; } set { SelectedEntry = value; } }
        public TabControl TabsControl { get { return Tabs; } }
        public TabPage Pem { get { return PemTab; } }
        public TextBox PemFile { get { return PemFileTextBox; } }
        public TextBox PemPassword { get { return PemPasswordTextBox; } }
        public Button PemOpen { get { return PemOpenButton; } }
        public Button Ok { get { return OkButton; } }
        public ListView PfxList { get { return PfxCertificatesList; } }
    }

    internal class CertEvents : ICertificateEvents
    {
        public List<string> Stores = new List<string>(), Certs = new List<string>(), Errors = new List<string>();
        public void FireCertChain(byte[] e, string s, string i, string n, int t, int f) {}
        /// <summary>
        /// Appends " +key" when the certificate has a private key, so one string carries both the
        /// subject and the key flag.
        /// </summary>
        public void FireCertList(byte[] e, string s, string i, string n, bool key) { Certs.Add(s + (key ? " +key" : "")); }
        public void FireKeyList(string c, int t, string a, int l) {}
        public void FireError(int code, string text) { Errors.Add(text); }
        public void FireStoreList(string store) { Stores.Add(store); }
    }

    public class CertificateTests : IClassFixture<CertificateKeys>
    {
        private readonly CertificateKeys k;
        public CertificateTests(CertificateKeys keys) { k = keys; }

        /// <summary>
        /// Line endings are removed so the comparison ignores CRLF versus LF differences between
        /// the file and the generated text.
        /// </summary>
        private string PemOf(string file) { return Squash(File.ReadAllText(k[file])); }
        private static string Squash(string text) { return text.Replace("\r", "").Replace("\n", ""); }
        /// <summary>
        /// Builds an entry with subject "*" and returns its public key; the password defaults to
        /// none for unencrypted files.
        /// </summary>
        private PublicKey Key(int type, string file, string password = "") { return new CertificateEntry(type, k[file], password, "*").GetPublicKey(); }

        [Fact]
        public void DialogOpensEncryptedPemKeyAndReturnsItOnOk()
        {
            DialogResult result = DialogResult.None;
            CertificateEntry chosen = null;
            using (CertSelector form = new CertSelector(true))
            {
                // ShowDialog blocks until the form closes, so the timer queues the scripted clicks
                // onto the dialog's own message loop. The timer stops itself first so that it
                // fires only once.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) => {
                    timer.Stop();
                    form.TabsControl.SelectedTab = form.Pem;
                    form.PemFile.Text = k["enc.pem"];
                    form.PemPassword.Text = "pempass";
                    // The key must be opened before OK is clicked; otherwise the dialog has no
                    // entry to return.
                    form.PemOpen.PerformClick();
                    form.Ok.PerformClick();
                };
                timer.Start();
                result = form.ShowDialog();
                timer.Dispose();
                // The entry is read after ShowDialog returns but before the using block disposes
                // the form.
                chosen = form.Entry;
            }
            Assert.Equal(DialogResult.OK, result);
            Assert.Equal(6, chosen.GetStoreType());
            Assert.Equal("pempass", chosen.GetStorePassword());
            // An equal key text shows that the encrypted PEM was decrypted to the same key as
            // pub.pem.
            Assert.Equal(PemOf("pub.pem"), Squash(chosen.GetKeyText()));
        }

        [Fact]
        public void PfxWrongPasswordIsReportedAndRightOneListsEveryCertificate()
        {
            CertEvents events = new CertEvents();
            CertificateBackend backend = new CertificateBackend(events, null);
            backend.SetStoreType(2);
            backend.SetStore(Encoding.UTF8.GetBytes(k["two.pfx"]));
            backend.SetStorePassword("wrong");
            // A wrong password must throw, fire exactly one error, and list no certificate. The
            // same backend is then reused to show that a later correct password still works.
            Assert.Throws<ScpException>(() => backend.ListCertificates());
            Assert.Single(events.Errors);
            Assert.Empty(events.Certs);
            backend.SetStorePassword("secret");
            backend.ListCertificates();
            // Sorted because the test does not fix the listing order. The subjects appear with
            // their RDNs in the reverse of the -subj order.
            events.Certs.Sort();
            Assert.Equal(new[] { "CN=Other", "O=Test, CN=Keyed +key" }, events.Certs.ToArray());
            Assert.True(new CertificateEntry(2, k["two.pfx"], "secret", "O=Test, CN=Keyed").HasPrivateKey());
        }

        [Fact]
        public void PrivateKeyModeDropsCertificatesWithoutKey()
        {
            // Without private-key mode both PFX certificates are listed; in private-key mode only
            // the keyed one is. In both modes the "*" entry resolves to the Keyed certificate.
            foreach (bool privateMode in new[] { false, true })
                using (CertSelector form = new CertSelector(privateMode))
                {
                    form.Entry = new CertificateEntry(2, k["two.pfx"], "secret", "*");
                    Assert.Equal(privateMode ? 1 : 2, form.PfxList.Items.Count);
                    Assert.Equal("O=Test, CN=Keyed", form.Entry.GetSubject());
                }
        }

        [Fact]
        public void PemKeysInEveryFormAreTheSameKeyAndBadOnesThrow()
        {
            PublicKey key = Key(6, "key.pem");
            Assert.Equal(PemOf("pub.pem"), Squash(new CertificateEntry(6, k["key.pem"], "", "*").GetKeyText()));
            Assert.Equal(key, Key(6, "pkcs1.pem"));
            Assert.Equal(key, Key(6, "enc.pem", "pempass"));
            // Passes the encrypted PEM as bytes instead of a path, to show that in-memory data
            // decodes the same way.
            Assert.Equal(key, new CertificateEntry(6, File.ReadAllBytes(k["enc.pem"]), "pempass", "*").GetPublicKey());
            Assert.Equal(key, Key(6, "p8enc.pem", "pempass"));
            Assert.Equal(key, Key(6, "pub.pem"));
            // A certificate file yields the public key it certifies.
            Assert.Equal(key, Key(6, "cert.pem"));
            Assert.NotEqual(key, Key(6, "id_rsa"));
            // The OpenSSH private key read with type 6 must match its .pub file read with type 13,
            // while differing from the openssl key.
            Assert.Equal(Key(13, "id_rsa.pub"), Key(6, "id_rsa"));
            Assert.True(new CertificateEntry(6, k["enc.pem"], "pempass", "*").HasPrivateKey());
            Assert.ThrowsAny<Exception>(() => Key(6, "enc.pem", "bad"));
            Assert.ThrowsAny<Exception>(() => Key(6, "p8enc.pem", "bad"));
            // A public-only SSH file is rejected with type 6.
            Assert.ThrowsAny<Exception>(() => Key(6, "id_rsa.pub"));
        }

        [Fact]
        public void PpkVersionsAndEncryptionReadWithMacChecked()
        {
            PublicKey key = Key(13, "id_rsa.pub");
            foreach (string f in new[] { "v2.ppk", "v3.ppk" })
                Assert.Equal(key, Key(14, f));
            foreach (string f in new[] { "v2enc.ppk", "v3enc.ppk" })
            {
                CertificateEntry e = new CertificateEntry(14, k[f], "ppkpass", "*");
                Assert.Equal(key, e.GetPublicKey());
                Assert.Equal("ssh key", e.GetSubject());
                Assert.True(e.HasPrivateKey());
                // A wrong passphrase must fail with a "Wrong password" message rather than
                // returning a wrong key.
                Assert.Contains("Wrong password", Assert.Throws<ScpException>(() => Key(14, f, "bad")).Message);
            }
            // Changing only the comment leaves the stored MAC unchanged, so reading the file must
            // fail its MAC check and report damage.
            File.WriteAllText(k["bad.ppk"], File.ReadAllText(k["v3.ppk"]).Replace("Comment: ssh key", "Comment: ssh kez"));
            Assert.Contains("damaged", Assert.Throws<ScpException>(() => Key(14, "bad.ppk")).Message);
            Assert.Throws<ScpException>(() => Key(14, "key.pem"));
            // The key read from the PPK signs, and the public key from the SSH file verifies it.
            byte[] data = Encoding.ASCII.GetBytes("signed");
            // Signs with SHA-256 and PKCS#1 padding; verifying with the key from id_rsa.pub proves
            // the private and public halves match.
            byte[] sig = new CertificateEntry(14, k["v2.ppk"], "", "*").GetRsa().SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
            Assert.True(new CertificateEntry(13, k["id_rsa.pub"], "", "*").GetRsa().VerifyData(data, sig, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void X509FileAndDataInDerBase64AndPem()
        {
            PublicKey key = Key(6, "key.pem");
            byte[] der = File.ReadAllBytes(k["cert.cer"]);
            // Covers a DER file, a PEM file, raw DER bytes, PEM text bytes and bare Base64 of the
            // DER.
            foreach (CertificateEntry e in new[] { new CertificateEntry(k["cert.cer"]), new CertificateEntry(k["cert.pem"]), new CertificateEntry(der),
                new CertificateEntry(Encoding.ASCII.GetBytes(File.ReadAllText(k["cert.pem"]))), new CertificateEntry(Encoding.ASCII.GetBytes(Convert.ToBase64String(der))) })
            {
                Assert.Equal("O=Test, CN=Keyed", e.GetSubject());
                // The certificate is self-signed, so its issuer equals its subject.
                Assert.Equal("O=Test, CN=Keyed", e.GetIssuer());
                Assert.Equal(key, e.GetPublicKey());
                // GetEncoded must produce data that builds an equal certificate again.
                Assert.Equal(key, new CertificateEntry(e.GetEncoded()).GetPublicKey());
            }
            Assert.Equal(8, new CertificateEntry(k["cert.cer"]).GetStoreType());
            Assert.ThrowsAny<Exception>(() => new CertificateEntry(k["key.pem"]));
            Assert.ThrowsAny<Exception>(() => new CertificateEntry(Encoding.ASCII.GetBytes("not a certificate")));
            // A short malformed byte sequence must be rejected rather than parsed as a partial
            // certificate.
            Assert.ThrowsAny<Exception>(() => new CertificateEntry(new byte[] { 0x30, 3, 1, 2, 3 }));
        }

        [Fact]
        public void SshPublicKeyTextFileRfc4716AndWireBlobAreOneKey()
        {
            string line = File.ReadAllText(k["id_rsa.pub"]).Trim();
            // The second space-separated field of the .pub line is the Base64 wire blob.
            byte[] blob = Convert.FromBase64String(line.Split(' ')[1]);
            PublicKey key = Key(13, "id_rsa.pub");
            // Leading spaces and a trailing newline around the pasted line are tolerated.
            CertificateEntry pasted = new CertificateEntry(10, Encoding.UTF8.GetBytes("  " + line + "\n"), "", "*");
            Assert.Equal(key, pasted.GetPublicKey());
            Assert.Equal("ssh key", pasted.GetSubject());
            // GetEncoded returns the line without the surrounding whitespace.
            Assert.Equal(line, Encoding.UTF8.GetString(pasted.GetEncoded()));
            Assert.Equal(key, new CertificateEntry(10, blob, "", "").GetPublicKey());
            Assert.Equal(key, Key(13, "id_rsa.rfc"));
            // A leading option, as in an authorized_keys line, is skipped before the key type.
            Assert.Equal(key, new CertificateEntry(10, Encoding.ASCII.GetBytes("no-pty " + line), "", "*").GetPublicKey());
            // The ssh-dss type name with an RSA blob fails, as does a type name with no key data.
            Assert.Throws<ScpException>(() => new CertificateEntry(10, Encoding.ASCII.GetBytes(line.Replace("ssh-rsa", "ssh-dss")), "", "*"));
            Assert.Throws<ScpException>(() => new CertificateEntry(10, Encoding.ASCII.GetBytes("ssh-rsa"), "", "*"));
            Assert.ThrowsAny<Exception>(() => new CertificateEntry(10, Encoding.ASCII.GetBytes("ssh-rsa AAAA"), "", "*"));
        }

        [Fact]
        public void ExpirationDateIsInvariantUnderAnyCulture()
        {
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            try
            {
                // A German culture would localize month names, so the invariant-format string must
                // still match. The original culture is restored in finally.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                CertificateEntry e = new CertificateEntry(k["cert.cer"]);
                DateTime notAfter = new X509Certificate2(k["cert.cer"]).NotAfter;
                Assert.Equal(notAfter.ToString("dd-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture), e.GetExpirationDate());
                Assert.Equal(notAfter, DateTime.ParseExact(e.GetExpirationDate(), "dd-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture));
                // An SSH public key has no certificate, so its expiration is empty.
                Assert.Equal("", new CertificateEntry(13, k["id_rsa.pub"], "", "*").GetExpirationDate());
            }
            finally { Thread.CurrentThread.CurrentCulture = before; }
        }

        [Fact]
        public void UserStoreListsACertificateAddedToMy()
        {
            X509Certificate2 cert = new X509Certificate2(k["cert.cer"]);
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // The certificate is added without a private key and is always removed in finally,
            // even when an assertion fails.
            store.Add(cert);
            try
            {
                CertEvents events = new CertEvents();
                CertificateBackend backend = new CertificateBackend(events, null);
                backend.ListUserStores();
                Assert.Contains("My", events.Stores);
                backend.SetStoreType(0);
                backend.SetStore(Encoding.UTF8.GetBytes("My"));
                backend.ListCertificates();
                Assert.Contains("O=Test, CN=Keyed", events.Certs);
                Assert.Equal(Key(6, "key.pem"), new CertificateEntry(0, "My", "", "O=Test, CN=Keyed").GetPublicKey());
                // An unknown subject throws when the entry is constructed, not later.
                Assert.Throws<ScpException>(() => new CertificateEntry(0, "My", "", "CN=Nobody"));
                // The dialog restores a saved entry of a store that is not the first listed.
                using (CertSelector form = new CertSelector(false))
                {
                    // Show creates the window before the saved entry is assigned, as it would be
                    // for an open dialog.
                    form.Show();
                    form.Entry = new CertificateEntry(0, "My", "", "O=Test, CN=Keyed");
                    Assert.Equal("My", Encoding.UTF8.GetString(form.Entry.GetStore()));
                    Assert.Equal("O=Test, CN=Keyed", form.Entry.GetSubject());
                }
            }
            finally { store.Remove(cert); store.Close(); }
        }
    }
}
