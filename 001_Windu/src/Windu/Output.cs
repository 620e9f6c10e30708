using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Windu
{
    /// <summary>
    /// Viewer window for decrypted text. frmMain fills txtOutput and shows it modally.
    /// </summary>
    public class Output : System.Windows.Forms.Form
    {

        public Output()
        {
            InitializeComponent();
        }

        //Form overrides dispose to clean up the component list.
        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                if (components != null) {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        //Required by the Windows Form Designer
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Internal so frmMain can set the text directly. No events are attached, so the setter
        /// only stores the control.
        /// </summary>
        internal virtual TextBox txtOutput {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return _txtOutput; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set { _txtOutput = value; }
        }
        private TextBox _txtOutput;

        //NOTE: The following procedure is required by the Windows Form Designer
        //It can be modified using the Windows Form Designer.  
        //Do not modify it using the code editor.
        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            this.txtOutput  = new TextBox();
            this.SuspendLayout();
            // 
            // txtOutput
            // 
            this.txtOutput.Location = new Point(16, 16);
            this.txtOutput.Multiline = true;
            this.txtOutput.Name = "txtOutput";
            this.txtOutput.ScrollBars = ScrollBars.Both;
            this.txtOutput.Size = new Size(648, 456);
            this.txtOutput.TabIndex = 0;
            this.txtOutput.Text = "";
            // 
            // Output
            // 
            this.AutoScaleBaseSize = new Size(5, 13);
            this.ClientSize = new Size(680, 486);
            this.Controls.Add(this.txtOutput);
            this.Name = "Output";
            this.Text = "Output";
            this.ResumeLayout(false);

        }
    }
}
