/*
 * Decrypts a chosen file and either shows the plain text or saves it to a second file. A Windows
 * Forms dialog takes the In path from a browse button or from a file dropped on the box, and the
 * Out path from a save button. cmdGo_Click reads the whole In file and decrypts it with Blowfish
 * through the Crypt component, using a key derived from a fixed passphrase. With Out empty, the
 * result appears in a modal Output window; otherwise the raw bytes are written to the Out path.
 * The control properties attach event handlers when InitializeComponent assigns the controls, so
 * the buttons and drag-drop work only after it runs.
 */
using System;
using Chilkat;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Text;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Windu
{
	public class frmMain : System.Windows.Forms.Form
	{
		
		/// <summary>
		/// Windows Forms needs a single-threaded apartment for the common file dialogs and for OLE
		/// drag-and-drop, which this form uses.
		/// </summary>
		[STAThread]
		public static void Main()
		{
            Application.Run(new frmMain());
		}
		
		public frmMain()
		{
            // Each control is assigned through its property here, and the property setters are
            // what subscribe the click and drag handlers.
            InitializeComponent();
		}
		
		//Form overrides dispose to clean up the component list.
		protected override void Dispose(bool disposing)
		{
			// Only a managed dispose releases the designer container; a finalizer call skips
			// straight to the base class.
			if (disposing) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		
		//Required by the Windows Form Designer
		private System.ComponentModel.IContainer components;
		
		//NOTE: The following procedure is required by the Windows Form Designer
		//It can be modified using the Windows Form Designer.  
		//Do not modify it using the code editor.

        internal virtual OpenFileDialog OpenFileDialog1 {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return _OpenFileDialog1; }
            [System.Diagnostics.DebuggerStepThrough()]
            [MethodImpl(MethodImplOptions.Synchronized)]
            set { _OpenFileDialog1 = value; }
        }

        internal virtual SaveFileDialog SaveFileDialog1 {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return _SaveFileDialog1; }
            [System.Diagnostics.DebuggerStepThrough()]
            [MethodImpl(MethodImplOptions.Synchronized)]
            set { _SaveFileDialog1 = value; }
        }

        internal virtual TextBox txtIn {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return _txtIn; }
            [System.Diagnostics.DebuggerStepThrough()]
            [MethodImpl(MethodImplOptions.Synchronized)]
            set {
                // A newly created delegate compares equal to one made earlier from the same target
                // and method, so the -= below removes the handler that was attached when the
                // previous control was set.
                DragEventHandler DragEnterEventHandler = new DragEventHandler(this.txtIn_DragEnter);
                DragEventHandler DragDropEventHandler = new DragEventHandler(this.txtIn_DragDrop);
                // Unhooking the old control first keeps a replaced control from still calling into
                // this form.
                if (_txtIn != null) {
                    _txtIn.DragEnter -= DragEnterEventHandler;
                    _txtIn.DragDrop -= DragDropEventHandler;
                }
                _txtIn = value;
                if (_txtIn != null) {
                    _txtIn.DragEnter += DragEnterEventHandler;
                    _txtIn.DragDrop += DragDropEventHandler;
                }
            }
        }

        internal virtual Label Label1 {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return _Label1; }
            [System.Diagnostics.DebuggerStepThrough()]
            [MethodImpl(MethodImplOptions.Synchronized)]
            set { _Label1 = value; }
        }

        internal virtual Label Label2 {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return _Label2; }
            [System.Diagnostics.DebuggerStepThrough()]
            [MethodImpl(MethodImplOptions.Synchronized)]
            set { _Label2 = value; }
        }

        internal virtual TextBox txtOut {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return _txtOut; }
            [System.Diagnostics.DebuggerStepThrough()]
            [MethodImpl(MethodImplOptions.Synchronized)]
            set { _txtOut = value; }
        }

        internal virtual Button cmdIn {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return _cmdIn; }
            [System.Diagnostics.DebuggerStepThrough()]
            [MethodImpl(MethodImplOptions.Synchronized)]
            set {
                // Same swap as for txtIn: detach from the old button, store the new one, then
                // attach, so each button has at most one handler.
                EventHandler ClickEventHandler = new EventHandler(this.cmdIn_Click);
                if (_cmdIn != null) {
                    _cmdIn.Click -= ClickEventHandler;
                }
                _cmdIn = value;
                if (_cmdIn != null) {
                    _cmdIn.Click += ClickEventHandler;
                }
            }
        }

        internal virtual Button cmdOut {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return _cmdOut; }
            [System.Diagnostics.DebuggerStepThrough()]
            [MethodImpl(MethodImplOptions.Synchronized)]
            set {
                EventHandler ClickEventHandler = new EventHandler(this.cmdOut_Click);
                if (_cmdOut != null) {
                    _cmdOut.Click -= ClickEventHandler;
                }
                _cmdOut = value;
                if (_cmdOut != null) {
                    _cmdOut.Click += ClickEventHandler;
                }
            }
        }

        internal virtual Button cmdGo {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return _cmdGo; }
            [System.Diagnostics.DebuggerStepThrough()]
            [MethodImpl(MethodImplOptions.Synchronized)]
            set {
                EventHandler ClickEventHandler = new EventHandler(this.cmdGo_Click);
                if (_cmdGo != null) {
                    _cmdGo.Click -= ClickEventHandler;
                }
                _cmdGo = value;
                if (_cmdGo != null) {
                    _cmdGo.Click += ClickEventHandler;
                }
            }
        }

        private OpenFileDialog _OpenFileDialog1;
        private SaveFileDialog _SaveFileDialog1;
        private TextBox _txtIn;
        private Label _Label1;
        private Label _Label2;
        private TextBox _txtOut;
        private Button _cmdIn;
        private Button _cmdOut;
        private Button _cmdGo;
		[System.Diagnostics.DebuggerStepThrough()]private void InitializeComponent()
		{
            this.OpenFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.SaveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.txtIn = new System.Windows.Forms.TextBox();
            this.Label1 = new System.Windows.Forms.Label();
            this.Label2 = new System.Windows.Forms.Label();
            this.txtOut = new System.Windows.Forms.TextBox();
            this.cmdIn = new System.Windows.Forms.Button();
            this.cmdOut = new System.Windows.Forms.Button();
            this.cmdGo = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // txtIn
            // 
            this.txtIn.AllowDrop = true;
            this.txtIn.Location = new System.Drawing.Point(48, 32);
            this.txtIn.Name = "txtIn";
            this.txtIn.Size = new System.Drawing.Size(384, 20);
            this.txtIn.TabIndex = 0;
            this.txtIn.Text = "";
            // 
            // Label1
            // 
            this.Label1.Location = new System.Drawing.Point(16, 32);
            this.Label1.Name = "Label1";
            this.Label1.Size = new System.Drawing.Size(24, 23);
            this.Label1.TabIndex = 1;
            this.Label1.Text = "In:";
            // 
            // Label2
            // 
            this.Label2.Location = new System.Drawing.Point(16, 80);
            this.Label2.Name = "Label2";
            this.Label2.Size = new System.Drawing.Size(24, 23);
            this.Label2.TabIndex = 3;
            this.Label2.Text = "Out:";
            // 
            // txtOut
            // 
            this.txtOut.Location = new System.Drawing.Point(48, 80);
            this.txtOut.Name = "txtOut";
            this.txtOut.Size = new System.Drawing.Size(384, 20);
            this.txtOut.TabIndex = 2;
            this.txtOut.Text = "";
            // 
            // cmdIn
            // 
            this.cmdIn.Location = new System.Drawing.Point(432, 32);
            this.cmdIn.Name = "cmdIn";
            this.cmdIn.Size = new System.Drawing.Size(24, 24);
            this.cmdIn.TabIndex = 4;
            this.cmdIn.Text = "...";
            // 
            // cmdOut
            // 
            this.cmdOut.Location = new System.Drawing.Point(432, 80);
            this.cmdOut.Name = "cmdOut";
            this.cmdOut.Size = new System.Drawing.Size(24, 24);
            this.cmdOut.TabIndex = 5;
            this.cmdOut.Text = "...";
            // 
            // cmdGo
            // 
            this.cmdGo.Location = new System.Drawing.Point(488, 48);
            this.cmdGo.Name = "cmdGo";
            this.cmdGo.Size = new System.Drawing.Size(48, 32);
            this.cmdGo.TabIndex = 6;
            this.cmdGo.Text = "GO";
            // 
            // frmMain
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(552, 126);
            this.Controls.Add(this.cmdGo);
            this.Controls.Add(this.cmdOut);
            this.Controls.Add(this.cmdIn);
            this.Controls.Add(this.Label2);
            this.Controls.Add(this.txtOut);
            this.Controls.Add(this.Label1);
            this.Controls.Add(this.txtIn);
            this.Name = "frmMain";
            this.Text = "Main";
            this.ResumeLayout(false);

		}

        private void cmdIn_Click(object sender, System.EventArgs e)
        {
            // The path is copied only when the user confirms, so Cancel leaves the earlier In path
            // in place.
            if (OpenFileDialog1.ShowDialog() == DialogResult.OK) {
                txtIn.Text = OpenFileDialog1.FileName;
            }
        }

        private void cmdOut_Click(object sender, System.EventArgs e)
        {
            // The chosen Out path is only stored here; nothing is written until GO is pressed.
            if (SaveFileDialog1.ShowDialog() == DialogResult.OK) {
                txtOut.Text = SaveFileDialog1.FileName;
            }
        }

        /// <summary>
        /// Flow: check the In path, open and read the whole file, decrypt it, then show the result
        /// or write it to the Out path.
        /// </summary>
        private void cmdGo_Click(object sender, System.EventArgs e)
        {
            //  if no infile is selected then exit sub
            if (txtIn.Text.Length == 0) {
                Interaction.MsgBox("Please select an In file.", MsgBoxStyle.OkOnly, null);
                return;
            }

			byte[] original;
            Crypt myCrypt = new Crypt();
            System.IO.FileInfo ChangeFile = new System.IO.FileInfo(txtIn.Text);

            if (ChangeFile != null) {

                System.IO.FileStream myStream;
                try {
                    // If the file cannot be opened, the method returns before the Crypt component
                    // is set up.
                    myStream = ChangeFile.OpenRead();
                } catch (Exception ex) {
                    // A missing or unreadable In file is reported, not thrown.
                    Interaction.MsgBox(ex.Message, MsgBoxStyle.OkOnly, null);
                    return;
                }
                long lngSize = myStream.Length;
                // A zero-length In file is closed and then deleted from disk, and the method
                // returns with no message and no output.
                if (lngSize == 0) {
                    myStream.Close();
                    ChangeFile.Delete();
                    return;
                }
                // The buffer is sized to the whole stream, and the file is read in one call before
                // decryption.
                byte[] myData = new byte[lngSize];
                myStream.Read(myData, 0, (int)lngSize);
                // Order matters: unlock the component, choose Blowfish, then derive the key from
                // the passphrase, all before Decrypt. Decryption matches only data encrypted with
                // the same algorithm and passphrase.
                myCrypt.UnlockComponent("CHILKAT_UNLOCK_CODE_PLACEHOLDER");
                myCrypt.SetAlgorithmBlowfish();
                myCrypt.SetSecretKeyViaPassPhrase("SECRET_PASSPHRASE_PLACEHOLDER");
                original = myCrypt.Decrypt(myData);

                // The In stream is closed only after decryption, so the file stays open while the
                // bytes are decrypted.
                myStream.Close();
                //txtOut.Text contains a file path
                if (txtOut.Text.Length == 0) {
                    // An empty Out box means view only: a new Output window is built for each run
                    // and nothing is saved.
                    Output frmOutput = new Output();
					// The decrypted bytes are decoded as UTF-8, so plain ASCII and a '+' pass through.
					frmOutput.txtOutput.Text = Encoding.UTF8.GetString(original);
                    // Clearing the selection keeps the shown text from being selected, so a stray
                    // key press does not overwrite it.
                    frmOutput.txtOutput.SelectionLength = 0;
                    // ShowDialog blocks until the window closes, and only then does the click
                    // handler return.
                    frmOutput.ShowDialog();
				}
                else {
                    // Create replaces a file that already exists; the save dialog asks before one is
                    // chosen.
                    myStream = new System.IO.FileStream(txtOut.Text, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                    // The decrypted bytes are written unchanged, so this path keeps binary content
                    // that the text view would have decoded.
                    myStream.Write(original, 0, original.Length);
                    myStream.Close();
                }
            }
        }

        private void txtIn_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
        {
            try {
                // With FileDrop the data is an array of paths; only the first is used when several
                // files are dropped.
                string[] s = (string[])e.Data.GetData(DataFormats.FileDrop, false);
                txtIn.Text = s[0];
            }
            catch (Exception) {
            }
        }

        private void txtIn_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
        {
            // Accepting only file drops makes other dragged data show the no-drop cursor, and that
            // data never reaches txtIn_DragDrop.
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                e.Effect = DragDropEffects.All;
            } else {
                e.Effect = DragDropEffects.None;
            }
        }

    }
	
}
