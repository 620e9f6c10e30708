/*
 * Drives the decryption form end to end. Each test gets a fresh temporary folder, encrypts known
 * text with the openssl command line, puts the input and output paths into the form's text boxes
 * and clicks Go. It then checks the output file, the viewer window or the error window. Tests that
 * expect a second window start a WinForms timer before clicking, because the click does not return
 * until that window closes. Only the timer's ticks, pumped while that window is open, can read it
 * and close it. The drag-and-drop test calls the form's private handlers through reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Windu.Tests
{
    public class FrmMainTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test has its own folder, and Dispose
        /// removes it with all its files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "windu-" + Guid.NewGuid().ToString("N"));

        public FrmMainTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        // Encrypts with the README's openssl command, so the documented way to make input is checked too.
        private string Encrypt(string plain)
        {
            string p = Path.Combine(dir, "plain.txt"), enc = Path.Combine(dir, "plain.enc");
            File.WriteAllText(p, plain);
            string key;
            // The key is the MD5 of the passphrase written as lowercase hex without dashes, which
            // is the hex form openssl's -K takes. With -nosalt and a fixed IV, the same text and
            // passphrase always encrypt to the same bytes.
            using (MD5 md5 = MD5.Create())
                key = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes("SECRET_PASSPHRASE_PLACEHOLDER"))).Replace("-", "").ToLower();
            // Blowfish (bf-cbc) sits in openssl's legacy provider, so that provider is loaded, and
            // -provider default keeps the usual algorithms available next to it.
            ProcessStartInfo psi = new ProcessStartInfo("openssl", "enc -bf-cbc -provider legacy -provider default -nosalt -K " + key + " -iv 0000000000000000 -in \"" + p + "\" -out \"" + enc + "\"") { UseShellExecute = false };
            using (Process proc = Process.Start(psi)) { proc.WaitForExit(); Assert.Equal(0, proc.ExitCode); }
            return enc;
        }

        private static frmMain Form(string inPath, string outPath)
        {
            frmMain f = new frmMain();
            f.txtIn.Text = inPath;
            f.txtOut.Text = outPath;
            f.Show(); // PerformClick only clicks a button that can be selected, so the form is shown
            return f;
        }

        [Fact]
        public void GoWritesDecryptedBytesToOut()
        {
            string outPath = Path.Combine(dir, "out.txt");
            using (frmMain f = Form(Encrypt("line one\r\nline two"), outPath))
                f.cmdGo.PerformClick();
            Assert.Equal("line one\r\nline two", File.ReadAllText(outPath));
        }

        [Fact]
        public void GoWithEmptyOutShowsTextInViewer()
        {
            string shown = null;
            // Polls every 50 ms for the Output window, reads txtOutput, then closes the window so
            // the click can return. The handler only runs while that window pumps messages, so the
            // viewer has to appear before the click finishes.
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) => {
                foreach (Form open in Application.OpenForms) {
                    if (open is Output o) { shown = o.txtOutput.Text; timer.Stop(); o.Close(); return; }
                }
            };
            timer.Start();
            using (frmMain f = Form(Encrypt("a+b plain"), ""))
                f.cmdGo.PerformClick();
            timer.Dispose();
            Assert.Equal("a+b plain", shown);
        }

        [Fact]
        public void ExistingOutFileIsReplaced()
        {
            string outPath = Path.Combine(dir, "out.txt");
            File.WriteAllText(outPath, "an older and longer text");
            using (frmMain f = Form(Encrypt("secret"), outPath))
                f.cmdGo.PerformClick();
            Assert.Equal("secret", File.ReadAllText(outPath));
        }

        [Fact]
        public void MissingInFileIsReportedNotThrown()
        {
            string outPath = Path.Combine(dir, "out.txt");
            bool reported = false;
            Timer timer = new Timer { Interval = 50 };
            using (frmMain f = Form(Path.Combine(dir, "missing.enc"), outPath))
            {
                timer.Tick += (s, e) => {
                    foreach (Form open in Application.OpenForms) {
                        // Any open form other than f counts as the report. Closing it lets
                        // PerformClick return.
                        if (open != f) { reported = true; timer.Stop(); open.Close(); return; }
                    }
                };
                timer.Start();
                f.cmdGo.PerformClick();
            }
            timer.Dispose();
            Assert.True(reported);
            Assert.False(File.Exists(outPath));
        }

        [Fact]
        public void EmptyInFileIsDeletedWithNoOutput()
        {
            string inPath = Path.Combine(dir, "empty.enc"), outPath = Path.Combine(dir, "out.txt");
            // A zero-length input file is expected to be deleted and to produce no output file at
            // all.
            File.WriteAllBytes(inPath, new byte[0]);
            using (frmMain f = Form(inPath, outPath))
                f.cmdGo.PerformClick();
            Assert.False(File.Exists(inPath));
            Assert.False(File.Exists(outPath));
        }

        [Fact]
        public void DropTakesFirstPathAndOnlyFileDropsAreAccepted()
        {
            using (frmMain f = Form("before", ""))
            {
                DataObject files = new DataObject(DataFormats.FileDrop, new[] { "/first/file", "/second/file" });
                DataObject text = new DataObject(DataFormats.Text, "not a file");
                // Text-only data must be refused at DragEnter (Effect None) and ignored at
                // DragDrop. For a file drop, only the first of the two paths is taken.
                DragEventArgs enter = new DragEventArgs(text, 0, 0, 0, DragDropEffects.All, DragDropEffects.All);
                Raise(f, "txtIn_DragEnter", enter);
                Assert.Equal(DragDropEffects.None, enter.Effect);
                Raise(f, "txtIn_DragDrop", new DragEventArgs(text, 0, 0, 0, DragDropEffects.All, DragDropEffects.All));
                Assert.Equal("before", f.txtIn.Text);
                Raise(f, "txtIn_DragDrop", new DragEventArgs(files, 0, 0, 0, DragDropEffects.All, DragDropEffects.All));
                Assert.Equal("/first/file", f.txtIn.Text);
            }
        }

        // The drag handlers are private and bound to txtIn's events; a test can't raise a TextBox's
        // DragDrop from outside, so it calls the bound handler the same way the event would.
        private static void Raise(frmMain f, string handler, DragEventArgs e)
        {
            // Passes txtIn as the sender, as the bound event would.
            typeof(frmMain).GetMethod(handler, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(f, new object[] { f.txtIn, e });
        }
    }
}
