using System;
using DORLEMEXSupport.Support;

namespace GSyncTest
{
    [global::Microsoft.VisualBasic.CompilerServices.DesignerGenerated()]
    public partial class Form1 : System.Windows.Forms.Form
    {
        //Form overrides dispose to clean up the component list.
        [System.Diagnostics.DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                {
                    components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        //Required by the Windows Form Designer
        private System.ComponentModel.IContainer components;

        //NOTE: The following procedure is required by the Windows Form Designer
        //It can be modified using the Windows Form Designer.  
        //Do not modify it using the code editor.
        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            this.cmdSync = new System.Windows.Forms.Button();
            txtWatch = new System.Windows.Forms.TextBox();
            cmdGetEvents = new System.Windows.Forms.Button();
            cmdGetCalendars = new System.Windows.Forms.Button();
            TabControl1 = new System.Windows.Forms.TabControl();
            TabPage1 = new System.Windows.Forms.TabPage();
            GroupBox3 = new System.Windows.Forms.GroupBox();
            cmdAuth = new System.Windows.Forms.Button();
            txtOriginalID = new System.Windows.Forms.TextBox();
            cboCreate = new System.Windows.Forms.ComboBox();
            cmdCreateEvent = new System.Windows.Forms.Button();
            TabPage2 = new System.Windows.Forms.TabPage();
            GroupBox1 = new System.Windows.Forms.GroupBox();
            Button1 = new System.Windows.Forms.Button();
            Label2 = new System.Windows.Forms.Label();
            Label1 = new System.Windows.Forms.Label();
            txtDelInput = new System.Windows.Forms.TextBox();
            txtDelResults = new System.Windows.Forms.TextBox();
            TabPage3 = new System.Windows.Forms.TabPage();
            GroupBox2 = new System.Windows.Forms.GroupBox();
            Label3 = new System.Windows.Forms.Label();
            txtDataStoreItem = new System.Windows.Forms.TextBox();
            cmdDetails = new System.Windows.Forms.Button();
            txtUserID = new System.Windows.Forms.TextBox();
            txtPassword = new System.Windows.Forms.TextBox();
            Label10 = new System.Windows.Forms.Label();
            Label12 = new System.Windows.Forms.Label();
            txtCalendarURL = new System.Windows.Forms.TextBox();
            Label14 = new System.Windows.Forms.Label();
            txtDetailInfo = new System.Windows.Forms.TextBox();
            TabControl1.SuspendLayout();
            TabPage1.SuspendLayout();
            GroupBox3.SuspendLayout();
            TabPage2.SuspendLayout();
            GroupBox1.SuspendLayout();
            TabPage3.SuspendLayout();
            GroupBox2.SuspendLayout();
            SuspendLayout();
            // 
            // cmdSync
            // 
            cmdSync.Location = new System.Drawing.Point(6, 397);
            cmdSync.Name = "cmdSync";
            cmdSync.Size = new System.Drawing.Size(76, 23);
            cmdSync.TabIndex = 0;
            cmdSync.Text = "Sync";
            cmdSync.UseVisualStyleBackColor = true;
            cmdSync.Click += new System.EventHandler(cmdSync_Click);
            // 
            // txtWatch
            // 
            txtWatch.Location = new System.Drawing.Point(6, 6);
            txtWatch.Multiline = true;
            txtWatch.Name = "txtWatch";
            txtWatch.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            txtWatch.Size = new System.Drawing.Size(656, 385);
            txtWatch.TabIndex = 1;
            // 
            // cmdGetEvents
            // 
            cmdGetEvents.Location = new System.Drawing.Point(182, 397);
            cmdGetEvents.Name = "cmdGetEvents";
            cmdGetEvents.Size = new System.Drawing.Size(75, 23);
            cmdGetEvents.TabIndex = 2;
            cmdGetEvents.Text = "Get Events";
            cmdGetEvents.UseVisualStyleBackColor = true;
            cmdGetEvents.Click += new System.EventHandler(cmdGetEvents_Click);
            // 
            // cmdGetCalendars
            // 
            cmdGetCalendars.Location = new System.Drawing.Point(88, 397);
            cmdGetCalendars.Name = "cmdGetCalendars";
            cmdGetCalendars.Size = new System.Drawing.Size(88, 23);
            cmdGetCalendars.TabIndex = 3;
            cmdGetCalendars.Text = "Get Calendars";
            cmdGetCalendars.UseVisualStyleBackColor = true;
            cmdGetCalendars.Click += new System.EventHandler(cmdGetCalendars_Click);
            // 
            // TabControl1
            // 
            TabControl1.Controls.Add(TabPage1);
            TabControl1.Controls.Add(TabPage2);
            TabControl1.Controls.Add(TabPage3);
            TabControl1.Location = new System.Drawing.Point(11, 47);
            TabControl1.Name = "TabControl1";
            TabControl1.SelectedIndex = 0;
            TabControl1.Size = new System.Drawing.Size(676, 514);
            TabControl1.TabIndex = 4;
            // 
            // TabPage1
            // 
            TabPage1.Controls.Add(GroupBox3);
            TabPage1.Controls.Add(txtOriginalID);
            TabPage1.Controls.Add(cboCreate);
            TabPage1.Controls.Add(cmdCreateEvent);
            TabPage1.Controls.Add(txtWatch);
            TabPage1.Controls.Add(cmdGetCalendars);
            TabPage1.Controls.Add(cmdGetEvents);
            TabPage1.Controls.Add(cmdSync);
            TabPage1.Location = new System.Drawing.Point(4, 22);
            TabPage1.Name = "TabPage1";
            TabPage1.Padding = new System.Windows.Forms.Padding(3);
            TabPage1.Size = new System.Drawing.Size(668, 488);
            TabPage1.TabIndex = 0;
            TabPage1.Text = "Tester";
            TabPage1.UseVisualStyleBackColor = true;
            // 
            // GroupBox3
            // 
            GroupBox3.Controls.Add(cmdAuth);
            GroupBox3.Location = new System.Drawing.Point(6, 427);
            GroupBox3.Name = "GroupBox3";
            GroupBox3.Size = new System.Drawing.Size(656, 55);
            GroupBox3.TabIndex = 8;
            GroupBox3.TabStop = false;
            GroupBox3.Text = "Using Protocol";
            // 
            // cmdAuth
            // 
            cmdAuth.Location = new System.Drawing.Point(6, 19);
            cmdAuth.Name = "cmdAuth";
            cmdAuth.Size = new System.Drawing.Size(75, 23);
            cmdAuth.TabIndex = 7;
            cmdAuth.Text = "Authenticate";
            cmdAuth.UseVisualStyleBackColor = true;
            cmdAuth.Click += new System.EventHandler(cmdAuth_Click);
            // 
            // txtOriginalID
            // 
            txtOriginalID.Location = new System.Drawing.Point(463, 397);
            txtOriginalID.Name = "txtOriginalID";
            txtOriginalID.Size = new System.Drawing.Size(177, 20);
            txtOriginalID.TabIndex = 6;
            // 
            // cboCreate
            // 
            cboCreate.FormattingEnabled = true;
            cboCreate.Items.AddRange(new object[] {
            "Single Event",
            "Recurring Event",
            "Exception"});
            cboCreate.Location = new System.Drawing.Point(296, 397);
            cboCreate.Name = "cboCreate";
            cboCreate.Size = new System.Drawing.Size(105, 21);
            cboCreate.TabIndex = 5;
            cboCreate.Text = "Choose One";
            // 
            // cmdCreateEvent
            // 
            cmdCreateEvent.Location = new System.Drawing.Point(407, 396);
            cmdCreateEvent.Name = "cmdCreateEvent";
            cmdCreateEvent.Size = new System.Drawing.Size(50, 23);
            cmdCreateEvent.TabIndex = 4;
            cmdCreateEvent.Text = "Create Event";
            cmdCreateEvent.UseVisualStyleBackColor = true;
            cmdCreateEvent.Click += new System.EventHandler(cmdCreateEvent_Click);
            // 
            // TabPage2
            // 
            TabPage2.Controls.Add(GroupBox1);
            TabPage2.Location = new System.Drawing.Point(4, 22);
            TabPage2.Name = "TabPage2";
            TabPage2.Padding = new System.Windows.Forms.Padding(3);
            TabPage2.Size = new System.Drawing.Size(668, 488);
            TabPage2.TabIndex = 1;
            TabPage2.Text = "Utilities";
            TabPage2.UseVisualStyleBackColor = true;
            // 
            // GroupBox1
            // 
            GroupBox1.Controls.Add(Button1);
            GroupBox1.Controls.Add(Label2);
            GroupBox1.Controls.Add(Label1);
            GroupBox1.Controls.Add(txtDelInput);
            GroupBox1.Controls.Add(txtDelResults);
            GroupBox1.Location = new System.Drawing.Point(6, 6);
            GroupBox1.Name = "GroupBox1";
            GroupBox1.Size = new System.Drawing.Size(614, 78);
            GroupBox1.TabIndex = 2;
            GroupBox1.TabStop = false;
            GroupBox1.Text = "Delete Event";
            // 
            // Button1
            // 
            Button1.Location = new System.Drawing.Point(524, 19);
            Button1.Name = "Button1";
            Button1.Size = new System.Drawing.Size(75, 23);
            Button1.TabIndex = 4;
            Button1.Text = "Delete";
            Button1.UseVisualStyleBackColor = true;
            Button1.Click += new System.EventHandler(Button1_Click);
            // 
            // Label2
            // 
            Label2.AutoSize = true;
            Label2.Location = new System.Drawing.Point(15, 49);
            Label2.Name = "Label2";
            Label2.Size = new System.Drawing.Size(40, 13);
            Label2.TabIndex = 3;
            Label2.Text = "Result:";
            // 
            // Label1
            // 
            Label1.AutoSize = true;
            Label1.Location = new System.Drawing.Point(21, 22);
            Label1.Name = "Label1";
            Label1.Size = new System.Drawing.Size(34, 13);
            Label1.TabIndex = 2;
            Label1.Text = "Input:";
            // 
            // txtDelInput
            // 
            txtDelInput.Location = new System.Drawing.Point(58, 19);
            txtDelInput.Name = "txtDelInput";
            txtDelInput.Size = new System.Drawing.Size(450, 20);
            txtDelInput.TabIndex = 0;
            // 
            // txtDelResults
            // 
            txtDelResults.Location = new System.Drawing.Point(58, 46);
            txtDelResults.Name = "txtDelResults";
            txtDelResults.Size = new System.Drawing.Size(450, 20);
            txtDelResults.TabIndex = 1;
            // 
            // TabPage3
            // 
            TabPage3.Controls.Add(GroupBox2);
            TabPage3.Controls.Add(Label3);
            TabPage3.Controls.Add(txtDataStoreItem);
            TabPage3.Controls.Add(cmdDetails);
            TabPage3.Location = new System.Drawing.Point(4, 22);
            TabPage3.Name = "TabPage3";
            TabPage3.Padding = new System.Windows.Forms.Padding(3);
            TabPage3.Size = new System.Drawing.Size(668, 488);
            TabPage3.TabIndex = 2;
            TabPage3.Text = "Detailed Info";
            TabPage3.UseVisualStyleBackColor = true;
            // 
            // GroupBox2
            // 
            GroupBox2.Controls.Add(txtDetailInfo);
            GroupBox2.Location = new System.Drawing.Point(9, 36);
            GroupBox2.Name = "GroupBox2";
            GroupBox2.Size = new System.Drawing.Size(572, 446);
            GroupBox2.TabIndex = 3;
            GroupBox2.TabStop = false;
            GroupBox2.Text = "DataStore";
            // 
            // Label3
            // 
            Label3.AutoSize = true;
            Label3.Location = new System.Drawing.Point(6, 12);
            Label3.Name = "Label3";
            Label3.Size = new System.Drawing.Size(66, 13);
            Label3.TabIndex = 2;
            Label3.Text = "DataStoreID";
            // 
            // txtDataStoreItem
            // 
            txtDataStoreItem.Location = new System.Drawing.Point(78, 10);
            txtDataStoreItem.Name = "txtDataStoreItem";
            txtDataStoreItem.Size = new System.Drawing.Size(503, 20);
            txtDataStoreItem.TabIndex = 1;
            // 
            // cmdDetails
            // 
            cmdDetails.Location = new System.Drawing.Point(587, 8);
            cmdDetails.Name = "cmdDetails";
            cmdDetails.Size = new System.Drawing.Size(75, 23);
            cmdDetails.TabIndex = 0;
            cmdDetails.Text = "Get Details";
            cmdDetails.UseVisualStyleBackColor = true;
            cmdDetails.Click += new System.EventHandler(cmdDetails_Click);
            // 
            // txtUserID
            // 
            txtUserID.Location = new System.Drawing.Point(57, 12);
            txtUserID.Name = "txtUserID";
            txtUserID.Size = new System.Drawing.Size(125, 20);
            txtUserID.TabIndex = 5;
            // 
            // txtPassword
            // 
            txtPassword.Location = new System.Drawing.Point(252, 12);
            txtPassword.Name = "txtPassword";
            txtPassword.Size = new System.Drawing.Size(135, 20);
            txtPassword.TabIndex = 6;
            // 
            // Label10
            // 
            Label10.AutoSize = true;
            Label10.Location = new System.Drawing.Point(8, 15);
            Label10.Name = "Label10";
            Label10.Size = new System.Drawing.Size(43, 13);
            Label10.TabIndex = 7;
            Label10.Text = "User ID";
            // 
            // Label12
            // 
            Label12.AutoSize = true;
            Label12.Location = new System.Drawing.Point(193, 15);
            Label12.Name = "Label12";
            Label12.Size = new System.Drawing.Size(53, 13);
            Label12.TabIndex = 8;
            Label12.Text = "Password";
            // 
            // txtCalendarURL
            // 
            txtCalendarURL.Location = new System.Drawing.Point(480, 12);
            txtCalendarURL.Name = "txtCalendarURL";
            txtCalendarURL.Size = new System.Drawing.Size(202, 20);
            txtCalendarURL.TabIndex = 9;
            // 
            // Label14
            // 
            Label14.AutoSize = true;
            Label14.Location = new System.Drawing.Point(405, 15);
            Label14.Name = "Label14";
            Label14.Size = new System.Drawing.Size(74, 13);
            Label14.TabIndex = 10;
            Label14.Text = "Calendar URL";
            // 
            // txtDetailInfo
            // 
            txtDetailInfo.Location = new System.Drawing.Point(9, 19);
            txtDetailInfo.Multiline = true;
            txtDetailInfo.Name = "txtDetailInfo";
            txtDetailInfo.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            txtDetailInfo.Size = new System.Drawing.Size(553, 421);
            txtDetailInfo.TabIndex = 4;
            // 
            // Form1
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6.0f, 13.0f);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(696, 564);
            Controls.Add(Label14);
            Controls.Add(txtCalendarURL);
            Controls.Add(Label12);
            Controls.Add(Label10);
            Controls.Add(txtPassword);
            Controls.Add(txtUserID);
            Controls.Add(TabControl1);
            Name = "Form1";
            Text = "Form1";
            TabControl1.ResumeLayout(false);
            TabPage1.ResumeLayout(false);
            TabPage1.PerformLayout();
            GroupBox3.ResumeLayout(false);
            TabPage2.ResumeLayout(false);
            GroupBox1.ResumeLayout(false);
            GroupBox1.PerformLayout();
            TabPage3.ResumeLayout(false);
            TabPage3.PerformLayout();
            GroupBox2.ResumeLayout(false);
            GroupBox2.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        internal System.Windows.Forms.Button cmdSync;

        internal System.Windows.Forms.TextBox txtWatch;
        internal System.Windows.Forms.Button cmdGetEvents;

        internal System.Windows.Forms.Button cmdGetCalendars;

        internal System.Windows.Forms.TabControl TabControl1;
        internal System.Windows.Forms.TabPage TabPage1;
        internal System.Windows.Forms.TabPage TabPage2;
        internal System.Windows.Forms.GroupBox GroupBox1;
        internal System.Windows.Forms.TextBox txtDelResults;
        internal System.Windows.Forms.TextBox txtDelInput;
        internal System.Windows.Forms.Button Button1;

        internal System.Windows.Forms.Label Label2;
        internal System.Windows.Forms.Label Label1;
        internal System.Windows.Forms.TabPage TabPage3;
        internal System.Windows.Forms.TextBox txtDataStoreItem;
        internal System.Windows.Forms.Button cmdDetails;

        internal System.Windows.Forms.Label Label3;
        internal System.Windows.Forms.GroupBox GroupBox2;
        internal System.Windows.Forms.Button cmdCreateEvent;

        internal System.Windows.Forms.ComboBox cboCreate;
        internal System.Windows.Forms.TextBox txtOriginalID;
        internal System.Windows.Forms.TextBox txtUserID;
        internal System.Windows.Forms.TextBox txtPassword;
        internal System.Windows.Forms.Label Label10;
        internal System.Windows.Forms.Label Label12;
        internal System.Windows.Forms.TextBox txtCalendarURL;
        internal System.Windows.Forms.Label Label14;
        internal System.Windows.Forms.GroupBox GroupBox3;
        internal System.Windows.Forms.Button cmdAuth;

        internal System.Windows.Forms.TextBox txtDetailInfo;
    }
}
