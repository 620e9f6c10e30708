/*
 * Lets the user pick a certificate or key from one of several sources: the user or machine
 * certificate stores, a PFX file, a PEM or PPK file, an X.509 public key, or an SSH public key.
 * The form passes itself to CertificateBackend and implements ICertificateEvents. The backend's
 * listing calls report store names and certificates back through FireStoreList and FireCertList,
 * which fill scratch lists that the caller reads once the call returns. Whichever tab is in use,
 * the chosen item ends up in selectedEntry, and OK and Clear are enabled while a choice is shown.
 * Integer store type codes tie the tabs, SelectStore, the CertificateEntry constructors and the
 * SelectedEntry setter together.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace App.Connections
{
	/// <summary>
	/// Also serves as the backend's event sink, so certificate and store callbacks land on this
	/// instance's fields rather than on a separate listener.
	/// </summary>
	internal class CertificateSelectorForm : System.Windows.Forms.Form, ICertificateEvents
	{
		protected System.Windows.Forms.CheckBox ShowPasswordCheckBox;

		/// <summary>
		/// Parses the backend's expiration strings independently of the user's culture, so the
		/// month abbreviation in the "MMM" field reads the same on every machine.
		/// </summary>
		private static IFormatProvider InvariantFormat = System.Globalization.CultureInfo.InvariantCulture;

		/// <summary>
		/// Accepts only the exact "dd-MMM-yyyy HH:mm:ss" layout and returns the current culture's
		/// short date. Any other layout throws FormatException, which aborts the ListCertificates
		/// loop that calls it.
		/// </summary>
		private static string FormatDate(string date)
		{
			return DateTime.ParseExact(date, "dd-MMM-yyyy HH:mm:ss", InvariantFormat).ToShortDateString();
		}

		/// <summary>
		/// The default form is the public-key selector: every tab is kept and certificates without
		/// a private key are still listed.
		/// </summary>
		public CertificateSelectorForm() : this(false) {}

		/// <summary>
		/// The form's result. It is null when nothing is chosen and is set by list clicks,
		/// SelectCertificate and the Show* methods.
		/// </summary>
		private CertificateEntry selectedEntry = null;
		private CertificateBackend backend = null;
		private UserAccountManager userManager = null;

		/// <summary>
		/// Scratch buffer that FireCertList fills during backend.ListCertificates. ListCertificates
		/// empties it before and after each listing, so it holds nothing between calls.
		/// </summary>
		private System.Collections.ArrayList certificates = new System.Collections.ArrayList();
		/// <summary>
		/// Scratch buffer that FireStoreList fills during a backend store listing; LoadStoreList
		/// empties it before and after use.
		/// </summary>
		private System.Collections.ArrayList storeNames = new System.Collections.ArrayList();

		/// <summary>
		/// When true, FireCertList drops certificates that lack a private key, and the two
		/// public-key tabs are removed.
		/// </summary>
		private bool privateKeyMode = false;

		public CertificateSelectorForm(bool selectPrivateKey) 
		{
			privateKeyMode = selectPrivateKey;

			// Runs before the backend is created and before the tab logic below, because both of
			// those touch the controls built here.
			InitializeComponent();

			backend = new CertificateBackend(this, this);
			userManager = new UserAccountManager();

			// am I publickeyselector or privatekeyselecor form?
			if(privateKeyMode)
			{
				this.Name = "PrivateKeySelectorForm";
				this.Text = "Select a Private Key";
				// Only the store, PFX, PEM and PPK tabs remain in this mode.
				Tabs.TabPages.Remove(PublicKeyTab);
				Tabs.TabPages.Remove(SshPublicKeyTab);
			}

			Tabs.SelectedTab = UserStoreTab;
			// Called directly so the user store list and its certificates are loaded as soon as
			// the form is built.
			Tabs_SelectedIndexChanged(null, null);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Event wiring to note: the PFX "Open" button goes to BrowseButton_Click, not
		/// OpenButton_Click, while the PEM, PPK, public key and SSH Open buttons go to
		/// OpenButton_Click. All three certificate lists share CertificatesList_Click. OK and Clear
		/// start disabled.
		/// </summary>
		private void InitializeComponent()
		{
			this.CancelButton = new System.Windows.Forms.Button();
			this.OkButton = new System.Windows.Forms.Button();
			this.ClearButton = new System.Windows.Forms.Button();
			this.FileDialog = new System.Windows.Forms.OpenFileDialog();
			this.Tabs = new System.Windows.Forms.TabControl();
			this.UserStoreTab = new System.Windows.Forms.TabPage();
			this.UserAccountGroup = new System.Windows.Forms.GroupBox();
			this.CurrentUserLabel = new System.Windows.Forms.Label();
			this.ChangeUserButton = new System.Windows.Forms.Button();
			this.UserCertificatesGroup = new System.Windows.Forms.GroupBox();
			this.UserCertificatesList = new System.Windows.Forms.ListView();
			this.UserIssuedToHeader = new System.Windows.Forms.ColumnHeader();
			this.UserIssuedByHeader = new System.Windows.Forms.ColumnHeader();
			this.UserExpirationHeader = new System.Windows.Forms.ColumnHeader();
			this.UserStoreGroup = new System.Windows.Forms.GroupBox();
			this.UserStoreComboBox = new System.Windows.Forms.ComboBox();
			this.SystemStoreTab = new System.Windows.Forms.TabPage();
			this.SystemCertificatesGroup = new System.Windows.Forms.GroupBox();
			this.SystemCertificatesList = new System.Windows.Forms.ListView();
			this.SystemIssuedToHeader = new System.Windows.Forms.ColumnHeader();
			this.SystemIssuedByHeader = new System.Windows.Forms.ColumnHeader();
			this.SystemExpirationHeader = new System.Windows.Forms.ColumnHeader();
			this.SystemStoreGroup = new System.Windows.Forms.GroupBox();
			this.SystemStoreComboBox = new System.Windows.Forms.ComboBox();
			this.PfxFileTab = new System.Windows.Forms.TabPage();
			this.PfxCertificatesGroup = new System.Windows.Forms.GroupBox();
			this.PfxCertificatesList = new System.Windows.Forms.ListView();
			this.PfxIssuedToHeader = new System.Windows.Forms.ColumnHeader();
			this.PfxIssuedByHeader = new System.Windows.Forms.ColumnHeader();
			this.PfxExpirationHeader = new System.Windows.Forms.ColumnHeader();
			this.PfxFileGroup = new System.Windows.Forms.GroupBox();
			this.ShowPasswordCheckBox = new System.Windows.Forms.CheckBox();
			this.PfxPasswordLabel = new System.Windows.Forms.Label();
			this.PfxFileTextBox = new System.Windows.Forms.TextBox();
			this.PfxPasswordTextBox = new System.Windows.Forms.TextBox();
			this.PfxOpenButton = new System.Windows.Forms.Button();
			this.PfxFileLocationLabel = new System.Windows.Forms.Label();
			this.PemTab = new System.Windows.Forms.TabPage();
			this.PemFileGroup = new System.Windows.Forms.GroupBox();
			this.PemPasswordLabel = new System.Windows.Forms.Label();
			this.PemPasswordTextBox = new System.Windows.Forms.TextBox();
			this.PemFileLocationLabel = new System.Windows.Forms.Label();
			this.PemOpenButton = new System.Windows.Forms.Button();
			this.PemFileTextBox = new System.Windows.Forms.TextBox();
			this.PemBrowseButton = new System.Windows.Forms.Button();
			this.PemKeyGroup = new System.Windows.Forms.GroupBox();
			this.PemKeyTextBox = new System.Windows.Forms.TextBox();
			this.PpkTab = new System.Windows.Forms.TabPage();
			this.PpkFileGroup = new System.Windows.Forms.GroupBox();
			this.PpkPasswordLabel = new System.Windows.Forms.Label();
			this.PpkPasswordTextBox = new System.Windows.Forms.TextBox();
			this.PpkFileLocationLabel = new System.Windows.Forms.Label();
			this.PpkOpenButton = new System.Windows.Forms.Button();
			this.PpkFileTextBox = new System.Windows.Forms.TextBox();
			this.PpkBrowseButton = new System.Windows.Forms.Button();
			this.PpkKeyGroup = new System.Windows.Forms.GroupBox();
			this.PpkKeyTextBox = new System.Windows.Forms.TextBox();
			this.PublicKeyTab = new System.Windows.Forms.TabPage();
			this.PublicKeyDataGroup = new System.Windows.Forms.GroupBox();
			this.PublicKeyDataTextBox = new System.Windows.Forms.TextBox();
			this.PublicKeyGroup = new System.Windows.Forms.GroupBox();
			this.PublicKeyOpenButton = new System.Windows.Forms.Button();
			this.PublicKeyFileTextBox = new System.Windows.Forms.TextBox();
			this.PublicKeyBrowseButton = new System.Windows.Forms.Button();
			this.SshPublicKeyTab = new System.Windows.Forms.TabPage();
			this.SshKeyGroup = new System.Windows.Forms.GroupBox();
			this.SshKeyTextBox = new System.Windows.Forms.TextBox();
			this.SshPublicKeyGroup = new System.Windows.Forms.GroupBox();
			this.SshOpenButton = new System.Windows.Forms.Button();
			this.SshPublicKeyFileTextBox = new System.Windows.Forms.TextBox();
			this.SshBrowseButton = new System.Windows.Forms.Button();
			this.Tabs.SuspendLayout();
			this.UserStoreTab.SuspendLayout();
			this.UserAccountGroup.SuspendLayout();
			this.UserCertificatesGroup.SuspendLayout();
			this.UserStoreGroup.SuspendLayout();
			this.SystemStoreTab.SuspendLayout();
			this.SystemCertificatesGroup.SuspendLayout();
			this.SystemStoreGroup.SuspendLayout();
			this.PfxFileTab.SuspendLayout();
			this.PfxCertificatesGroup.SuspendLayout();
			this.PfxFileGroup.SuspendLayout();
			this.PemTab.SuspendLayout();
			this.PemFileGroup.SuspendLayout();
			this.PemKeyGroup.SuspendLayout();
			this.PpkTab.SuspendLayout();
			this.PpkFileGroup.SuspendLayout();
			this.PpkKeyGroup.SuspendLayout();
			this.PublicKeyTab.SuspendLayout();
			this.PublicKeyDataGroup.SuspendLayout();
			this.PublicKeyGroup.SuspendLayout();
			this.SshPublicKeyTab.SuspendLayout();
			this.SshKeyGroup.SuspendLayout();
			this.SuspendLayout();
			// 
			// CancelButton
			// 
			this.CancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
			this.CancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CancelButton.Location = new System.Drawing.Point(525, 334);
			this.CancelButton.Name = "CancelButton";
			this.CancelButton.Size = new System.Drawing.Size(75, 23);
			this.CancelButton.TabIndex = 6;
			this.CancelButton.Text = "Cancel";
			// 
			// OkButton
			// 
			this.OkButton.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
			this.OkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.OkButton.Location = new System.Drawing.Point(444, 334);
			this.OkButton.Name = "OkButton";
			this.OkButton.Size = new System.Drawing.Size(75, 23);
			this.OkButton.TabIndex = 5;
			this.OkButton.Text = "OK";
			this.OkButton.Enabled = false;
			// 
			// ClearButton
			// 
			this.ClearButton.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
			this.ClearButton.Location = new System.Drawing.Point(12, 334);
			this.ClearButton.Name = "ClearButton";
			this.ClearButton.Size = new System.Drawing.Size(75, 23);
			this.ClearButton.TabIndex = 6;
			this.ClearButton.Text = "Clear";
			this.ClearButton.Click += new System.EventHandler(this.ClearButton_Click);
			this.ClearButton.Enabled = false;
			// 
			// Tabs
			// 
			this.Tabs.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			   | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right));
			this.Tabs.Controls.Add(this.SystemStoreTab);
			this.Tabs.Controls.Add(this.UserStoreTab);
			this.Tabs.Controls.Add(this.PfxFileTab);
			this.Tabs.Controls.Add(this.PemTab);
			this.Tabs.Controls.Add(this.PpkTab);
			this.Tabs.Controls.Add(this.PublicKeyTab);
			this.Tabs.Controls.Add(this.SshPublicKeyTab);
			this.Tabs.Location = new System.Drawing.Point(12, 12);
			this.Tabs.Name = "Tabs";
			this.Tabs.SelectedIndex = 0;
			this.Tabs.Size = new System.Drawing.Size(588, 316);
			this.Tabs.TabIndex = 7;
			this.Tabs.SelectedIndexChanged += new System.EventHandler(this.Tabs_SelectedIndexChanged);
			// 
			// SystemStoreTab
			// 
			this.SystemStoreTab.Controls.Add(this.SystemCertificatesGroup);
			this.SystemStoreTab.Controls.Add(this.SystemStoreGroup);
			this.SystemStoreTab.Location = new System.Drawing.Point(4, 22);
			this.SystemStoreTab.Name = "SystemStoreTab";
			this.SystemStoreTab.Size = new System.Drawing.Size(580, 290);
			this.SystemStoreTab.TabIndex = 0;
			this.SystemStoreTab.Text = "System Store";
			// 
			// SystemCertificatesGroup
			// 
			this.SystemCertificatesGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			   | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right)));
			this.SystemCertificatesGroup.Controls.Add(this.SystemCertificatesList);
			this.SystemCertificatesGroup.Location = new System.Drawing.Point(3, 55);
			this.SystemCertificatesGroup.Name = "SystemCertificatesGroup";
			this.SystemCertificatesGroup.Size = new System.Drawing.Size(574, 232);
			this.SystemCertificatesGroup.TabIndex = 1;
			this.SystemCertificatesGroup.TabStop = false;
			this.SystemCertificatesGroup.Text = "Certificates";
			// 
			// SystemCertificatesList
			// 
			this.SystemCertificatesList.AllowColumnReorder = true;
			this.SystemCertificatesList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			   | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right)));
			this.SystemCertificatesList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			  this.SystemIssuedToHeader,
			  this.SystemIssuedByHeader,
			  this.SystemExpirationHeader});
			this.SystemCertificatesList.Location = new System.Drawing.Point(6, 19);
			this.SystemCertificatesList.Name = "SystemCertificatesList";
			this.SystemCertificatesList.MultiSelect = false;
			this.SystemCertificatesList.HideSelection = false;
			this.SystemCertificatesList.FullRowSelect = true;
			this.SystemCertificatesList.Size = new System.Drawing.Size(562, 207);
			this.SystemCertificatesList.TabIndex = 0;
			this.SystemCertificatesList.View = System.Windows.Forms.View.Details;
			this.SystemCertificatesList.Click += new System.EventHandler(this.CertificatesList_Click);
			// 
			// SystemIssuedToHeader
			// 
			this.SystemIssuedToHeader.Text = "Issued To";
			this.SystemIssuedToHeader.Width = 204;
			// 
			// SystemIssuedByHeader
			// 
			this.SystemIssuedByHeader.Text = "Issued By";
			this.SystemIssuedByHeader.Width = 204;
			// 
			// SystemExpirationHeader
			// 
			this.SystemExpirationHeader.Text = "Expiration Date";
			this.SystemExpirationHeader.Width = 150;
			// 
			// SystemStoreGroup
			// 
			this.SystemStoreGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right));
			this.SystemStoreGroup.Controls.Add(this.SystemStoreComboBox);
			this.SystemStoreGroup.Location = new System.Drawing.Point(3, 3);
			this.SystemStoreGroup.Name = "SystemStoreGroup";
			this.SystemStoreGroup.Size = new System.Drawing.Size(574, 46);
			this.SystemStoreGroup.TabIndex = 0;
			this.SystemStoreGroup.TabStop = false;
			this.SystemStoreGroup.Text = "Store";
			// 
			// SystemStoreComboBox
			// 
			this.SystemStoreComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right));
			this.SystemStoreComboBox.Location = new System.Drawing.Point(6, 19);
			this.SystemStoreComboBox.Name = "SystemStoreComboBox";
			this.SystemStoreComboBox.Size = new System.Drawing.Size(562, 21);
			this.SystemStoreComboBox.TabIndex = 0;
			this.SystemStoreComboBox.SelectedIndexChanged += new System.EventHandler(this.SystemStoreComboBox_SelectedIndexChanged);
			// 
			// UserStoreTab
			// 
			this.UserStoreTab.Controls.Add(this.UserAccountGroup);
			this.UserStoreTab.Controls.Add(this.UserCertificatesGroup);
			this.UserStoreTab.Controls.Add(this.UserStoreGroup);
			this.UserStoreTab.Location = new System.Drawing.Point(4, 22);
			this.UserStoreTab.Name = "UserStoreTab";
			this.UserStoreTab.Size = new System.Drawing.Size(580, 290);
			this.UserStoreTab.TabIndex = 1;
			this.UserStoreTab.Text = "User Store";
			// 
			// UserAccountGroup
			// 
			this.UserAccountGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.UserAccountGroup.Controls.Add(this.CurrentUserLabel);
			this.UserAccountGroup.Controls.Add(this.ChangeUserButton);
			this.UserAccountGroup.Location = new System.Drawing.Point(329, 3);
			this.UserAccountGroup.Name = "UserAccountGroup";
			this.UserAccountGroup.Size = new System.Drawing.Size(248, 46);
			this.UserAccountGroup.TabIndex = 1;
			this.UserAccountGroup.TabStop = false;
			this.UserAccountGroup.Text = "User Account";
			// 
			// CurrentUserLabel
			// 
			this.CurrentUserLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right));
			this.CurrentUserLabel.Location = new System.Drawing.Point(6, 22);
			this.CurrentUserLabel.Name = "CurrentUserLabel";
			this.CurrentUserLabel.Size = new System.Drawing.Size(155, 18);
			this.CurrentUserLabel.TabIndex = 0;
			this.CurrentUserLabel.Text = "Current User";
			// 
			// ChangeUserButton
			// 
			this.ChangeUserButton.Location = new System.Drawing.Point(167, 17);
			this.ChangeUserButton.Name = "ChangeUserButton";
			this.ChangeUserButton.Size = new System.Drawing.Size(75, 23);
			this.ChangeUserButton.TabIndex = 1;
			this.ChangeUserButton.Text = "Change...";
			this.ChangeUserButton.Click += new System.EventHandler(this.ChangeUserButton_Click);
			// 
			// UserCertificatesGroup
			// 
			this.UserCertificatesGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			   | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right)));
			this.UserCertificatesGroup.Controls.Add(this.UserCertificatesList);
			this.UserCertificatesGroup.Location = new System.Drawing.Point(3, 55);
			this.UserCertificatesGroup.Name = "UserCertificatesGroup";
			this.UserCertificatesGroup.Size = new System.Drawing.Size(574, 232);
			this.UserCertificatesGroup.TabIndex = 2;
			this.UserCertificatesGroup.TabStop = false;
			this.UserCertificatesGroup.Text = "Certificates";
			// 
			// UserCertificatesList
			// 
			this.UserCertificatesList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			   | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right)));
			this.UserCertificatesList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			  this.UserIssuedToHeader,
			  this.UserIssuedByHeader,
			  this.UserExpirationHeader});
			this.UserCertificatesList.Location = new System.Drawing.Point(6, 19);
			this.UserCertificatesList.Name = "UserCertificatesList";
			this.UserCertificatesList.MultiSelect = false;
			this.UserCertificatesList.HideSelection = false;
			this.UserCertificatesList.FullRowSelect = true;
			this.UserCertificatesList.Size = new System.Drawing.Size(562, 207);
			this.UserCertificatesList.TabIndex = 0;
			this.UserCertificatesList.View = System.Windows.Forms.View.Details;
			this.UserCertificatesList.Click += new System.EventHandler(this.CertificatesList_Click);
			// 
			// UserIssuedToHeader
			// 
			this.UserIssuedToHeader.Text = "Issued To";
			this.UserIssuedToHeader.Width = 204;
			// 
			// UserIssuedByHeader
			// 
			this.UserIssuedByHeader.Text = "Issued By";
			this.UserIssuedByHeader.Width = 204;
			// 
			// UserExpirationHeader
			// 
			this.UserExpirationHeader.Text = "Expiration Date";
			this.UserExpirationHeader.Width = 150;
			// 
			// UserStoreGroup
			// 
			this.UserStoreGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right));
			this.UserStoreGroup.Controls.Add(this.UserStoreComboBox);
			this.UserStoreGroup.Location = new System.Drawing.Point(3, 3);
			this.UserStoreGroup.Name = "UserStoreGroup";
			this.UserStoreGroup.Size = new System.Drawing.Size(320, 46);
			this.UserStoreGroup.TabIndex = 0;
			this.UserStoreGroup.TabStop = false;
			this.UserStoreGroup.Text = "Store";
			// 
			// UserStoreComboBox
			// 
			this.UserStoreComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right));
			this.UserStoreComboBox.Location = new System.Drawing.Point(6, 19);
			this.UserStoreComboBox.Name = "UserStoreComboBox";
			this.UserStoreComboBox.Size = new System.Drawing.Size(308, 21);
			this.UserStoreComboBox.TabIndex = 0;
			this.UserStoreComboBox.SelectedIndexChanged += new System.EventHandler(this.UserStoreComboBox_SelectedIndexChanged);
			// 
			// PfxFileTab
			// 
			this.PfxFileTab.Controls.Add(this.PfxCertificatesGroup);
			this.PfxFileTab.Controls.Add(this.PfxFileGroup);
			this.PfxFileTab.Location = new System.Drawing.Point(4, 22);
			this.PfxFileTab.Name = "PfxFileTab";
			this.PfxFileTab.Size = new System.Drawing.Size(580, 290);
			this.PfxFileTab.TabIndex = 2;
			this.PfxFileTab.Text = "PFX File";
			// 
			// PfxCertificatesGroup
			// 
			this.PfxCertificatesGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			   | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right)));
			this.PfxCertificatesGroup.Controls.Add(this.PfxCertificatesList);
			this.PfxCertificatesGroup.Location = new System.Drawing.Point(3, 83);
			this.PfxCertificatesGroup.Name = "PfxCertificatesGroup";
			this.PfxCertificatesGroup.Size = new System.Drawing.Size(574, 204);
			this.PfxCertificatesGroup.TabIndex = 1;
			this.PfxCertificatesGroup.TabStop = false;
			this.PfxCertificatesGroup.Text = "Certificates";
			// 
			// PfxCertificatesList
			// 
			this.PfxCertificatesList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			   | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right)));
			this.PfxCertificatesList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			  this.PfxIssuedToHeader,
			  this.PfxIssuedByHeader,
			  this.PfxExpirationHeader});
			this.PfxCertificatesList.Location = new System.Drawing.Point(6, 19);
			this.PfxCertificatesList.Name = "PfxCertificatesList";
			this.PfxCertificatesList.MultiSelect = false;
			this.PfxCertificatesList.HideSelection = false;
			this.PfxCertificatesList.FullRowSelect = true;
			this.PfxCertificatesList.Size = new System.Drawing.Size(562, 179);
			this.PfxCertificatesList.TabIndex = 0;
			this.PfxCertificatesList.View = System.Windows.Forms.View.Details;
			this.PfxCertificatesList.Click += new System.EventHandler(this.CertificatesList_Click);
			// 
			// PfxIssuedToHeader
			// 
			this.PfxIssuedToHeader.Text = "Issued To";
			this.PfxIssuedToHeader.Width = 204;
			// 
			// PfxIssuedByHeader
			// 
			this.PfxIssuedByHeader.Text = "Issued By";
			this.PfxIssuedByHeader.Width = 204;
			// 
			// PfxExpirationHeader
			// 
			this.PfxExpirationHeader.Text = "Expiration Date";
			this.PfxExpirationHeader.Width = 150;
			// 
			// PfxFileGroup
			// 
			this.PfxFileGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right));
			this.PfxFileGroup.Controls.Add(this.ShowPasswordCheckBox);
			this.PfxFileGroup.Controls.Add(this.PfxPasswordLabel);
			this.PfxFileGroup.Controls.Add(this.PfxFileTextBox);
			this.PfxFileGroup.Controls.Add(this.PfxPasswordTextBox);
			this.PfxFileGroup.Controls.Add(this.PfxOpenButton);
			this.PfxFileGroup.Controls.Add(this.PfxFileLocationLabel);
			this.PfxFileGroup.Location = new System.Drawing.Point(3, 3);
			this.PfxFileGroup.Name = "PfxFileGroup";
			this.PfxFileGroup.Size = new System.Drawing.Size(574, 74);
			this.PfxFileGroup.TabIndex = 0;
			this.PfxFileGroup.TabStop = false;
			this.PfxFileGroup.Text = "PFX File";
			// 
			// ShowPasswordCheckBox
			// 
			this.ShowPasswordCheckBox.AutoSize = true;
			this.ShowPasswordCheckBox.Location = new System.Drawing.Point(466, 49);
			this.ShowPasswordCheckBox.Name = "ShowPasswordCheckBox";
			this.ShowPasswordCheckBox.Size = new System.Drawing.Size(102, 17);
			this.ShowPasswordCheckBox.TabIndex = 5;
			this.ShowPasswordCheckBox.Text = "Show Password";
			this.ShowPasswordCheckBox.UseVisualStyleBackColor = true;
			this.ShowPasswordCheckBox.CheckedChanged += new System.EventHandler(this.ShowPasswordCheckBox_CheckedChanged);
			// 
			// PfxPasswordLabel
			// 
			this.PfxPasswordLabel.Location = new System.Drawing.Point(6, 50);
			this.PfxPasswordLabel.Name = "PfxPasswordLabel";
			this.PfxPasswordLabel.Size = new System.Drawing.Size(120, 13);
			this.PfxPasswordLabel.TabIndex = 3;
			this.PfxPasswordLabel.Text = "Password (Optional):";
			// 
			// PfxFileTextBox
			// 
			this.PfxFileTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right));
			this.PfxFileTextBox.Location = new System.Drawing.Point(132, 18);
			this.PfxFileTextBox.Name = "PfxFileTextBox";
			this.PfxFileTextBox.Size = new System.Drawing.Size(328, 20);
			this.PfxFileTextBox.TabIndex = 1;
			// 
			// PfxPasswordTextBox
			// 
			this.PfxPasswordTextBox.Location = new System.Drawing.Point(132, 47);
			this.PfxPasswordTextBox.Name = "PfxPasswordTextBox";
			this.PfxPasswordTextBox.Size = new System.Drawing.Size(328, 20);
			this.PfxPasswordTextBox.TabIndex = 4;
			this.PfxPasswordTextBox.UseSystemPasswordChar = true;
			// 
			// PfxOpenButton
			// 
			this.PfxOpenButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.PfxOpenButton.Location = new System.Drawing.Point(466, 16);
			this.PfxOpenButton.Name = "PfxOpenButton";
			this.PfxOpenButton.Size = new System.Drawing.Size(75, 23);
			this.PfxOpenButton.TabIndex = 2;
			this.PfxOpenButton.Text = "Open";
			this.PfxOpenButton.Click += new System.EventHandler(this.BrowseButton_Click);
			// 
			// PfxFileLocationLabel
			// 
			this.PfxFileLocationLabel.Location = new System.Drawing.Point(6, 21);
			this.PfxFileLocationLabel.Name = "PfxFileLocationLabel";
			this.PfxFileLocationLabel.Size = new System.Drawing.Size(120, 13);
			this.PfxFileLocationLabel.TabIndex = 0;
			this.PfxFileLocationLabel.Text = "PFX File Location:";
			// 
			// PemTab
			// 
			this.PemTab.Controls.Add(this.PemFileGroup);
			this.PemTab.Controls.Add(this.PemKeyGroup);
			this.PemTab.Location = new System.Drawing.Point(4, 22);
			this.PemTab.Name = "PemTab";
			this.PemTab.Size = new System.Drawing.Size(580, 290);
			this.PemTab.TabIndex = 3;
			this.PemTab.Text = "PEM";
			// 
			// PemFileGroup
			// 
			this.PemFileGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right));
			this.PemFileGroup.Controls.Add(this.PemPasswordLabel);
			this.PemFileGroup.Controls.Add(this.PemPasswordTextBox);
			this.PemFileGroup.Controls.Add(this.PemFileLocationLabel);
			this.PemFileGroup.Controls.Add(this.PemOpenButton);
			this.PemFileGroup.Controls.Add(this.PemFileTextBox);
			this.PemFileGroup.Controls.Add(this.PemBrowseButton);
			this.PemFileGroup.Location = new System.Drawing.Point(3, 3);
			this.PemFileGroup.Name = "PemFileGroup";
			this.PemFileGroup.Size = new System.Drawing.Size(574, 74);
			this.PemFileGroup.TabIndex = 0;
			this.PemFileGroup.TabStop = false;
			this.PemFileGroup.Text = "PEM File";
			// 
			// PemPasswordLabel
			// 
			this.PemPasswordLabel.Location = new System.Drawing.Point(6, 50);
			this.PemPasswordLabel.Name = "PemPasswordLabel";
			this.PemPasswordLabel.Size = new System.Drawing.Size(120, 13);
			this.PemPasswordLabel.TabIndex = 3;
			this.PemPasswordLabel.Text = "Password (Optional):";
			// 
			// PemPasswordTextBox
			// 
			this.PemPasswordTextBox.Location = new System.Drawing.Point(132, 47);
			this.PemPasswordTextBox.Name = "PemPasswordTextBox";
			this.PemPasswordTextBox.Size = new System.Drawing.Size(200, 20);
			this.PemPasswordTextBox.TabIndex = 4;
			this.PemPasswordTextBox.UseSystemPasswordChar = true;
			// 
			// PemFileLocationLabel
			// 
			this.PemFileLocationLabel.Location = new System.Drawing.Point(6, 21);
			this.PemFileLocationLabel.Name = "PemFileLocationLabel";
			this.PemFileLocationLabel.Size = new System.Drawing.Size(120, 13);
			this.PemFileLocationLabel.TabIndex = 0;
			this.PemFileLocationLabel.Text = "PEM File Location:";
			// 
			// PemOpenButton
			// 
			this.PemOpenButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.PemOpenButton.Location = new System.Drawing.Point(493, 45);
			this.PemOpenButton.Name = "bPEMOpen";
			this.PemOpenButton.Size = new System.Drawing.Size(75, 23);
			this.PemOpenButton.TabIndex = 5;
			this.PemOpenButton.Text = "Open";
			this.PemOpenButton.Click += new System.EventHandler(this.OpenButton_Click);
			// 
			// PemFileTextBox
			// 
			this.PemFileTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right));
			this.PemFileTextBox.Location = new System.Drawing.Point(132, 18);
			this.PemFileTextBox.Name = "PemFileTextBox";
			this.PemFileTextBox.Size = new System.Drawing.Size(355, 20);
			this.PemFileTextBox.TabIndex = 1;
			// 
			// PemBrowseButton
			// 
			this.PemBrowseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.PemBrowseButton.Location = new System.Drawing.Point(493, 16);
			this.PemBrowseButton.Name = "bPEMBrowse";
			this.PemBrowseButton.Size = new System.Drawing.Size(75, 23);
			this.PemBrowseButton.TabIndex = 2;
			this.PemBrowseButton.Text = "Browse...";
			this.PemBrowseButton.Click += new System.EventHandler(this.BrowseButton_Click);
			// 
			// PemKeyGroup
			// 
			this.PemKeyGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			   | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right)));
			this.PemKeyGroup.Controls.Add(this.PemKeyTextBox);
			this.PemKeyGroup.Location = new System.Drawing.Point(3, 83);
			this.PemKeyGroup.Name = "PemKeyGroup";
			this.PemKeyGroup.Size = new System.Drawing.Size(574, 204);
			this.PemKeyGroup.TabIndex = 1;
			this.PemKeyGroup.TabStop = false;
			this.PemKeyGroup.Text = "PEM-Encoded Key";
			// 
			// PemKeyTextBox
			// 
			this.PemKeyTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			   | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right)));
			this.PemKeyTextBox.Font = new System.Drawing.Font("Courier New", 8.25F);
			this.PemKeyTextBox.Location = new System.Drawing.Point(6, 19);
			this.PemKeyTextBox.Multiline = true;
			this.PemKeyTextBox.Name = "PemKeyTextBox";
			this.PemKeyTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.PemKeyTextBox.Size = new System.Drawing.Size(562, 179);
			this.PemKeyTextBox.TabIndex = 0;
			// 
			// PpkTab
			// 
			this.PpkTab.Controls.Add(this.PpkFileGroup);
			this.PpkTab.Controls.Add(this.PpkKeyGroup);
			this.PpkTab.Location = new System.Drawing.Point(4, 22);
			this.PpkTab.Name = "PpkTab";
			this.PpkTab.Size = new System.Drawing.Size(580, 290);
			this.PpkTab.TabIndex = 3;
			this.PpkTab.Text = "PPK";
			// 
			// PpkFileGroup
			// 
			this.PpkFileGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right));
			this.PpkFileGroup.Controls.Add(this.PpkPasswordLabel);
			this.PpkFileGroup.Controls.Add(this.PpkPasswordTextBox);
			this.PpkFileGroup.Controls.Add(this.PpkFileLocationLabel);
			this.PpkFileGroup.Controls.Add(this.PpkOpenButton);
			this.PpkFileGroup.Controls.Add(this.PpkFileTextBox);
			this.PpkFileGroup.Controls.Add(this.PpkBrowseButton);
			this.PpkFileGroup.Location = new System.Drawing.Point(3, 3);
			this.PpkFileGroup.Name = "PpkFileGroup";
			this.PpkFileGroup.Size = new System.Drawing.Size(574, 74);
			this.PpkFileGroup.TabIndex = 0;
			this.PpkFileGroup.TabStop = false;
			this.PpkFileGroup.Text = "PPK File";
			// 
			// PpkPasswordLabel
			// 
			this.PpkPasswordLabel.Location = new System.Drawing.Point(6, 50);
			this.PpkPasswordLabel.Name = "PpkPasswordLabel";
			this.PpkPasswordLabel.Size = new System.Drawing.Size(120, 13);
			this.PpkPasswordLabel.TabIndex = 3;
			this.PpkPasswordLabel.Text = "Password (Optional):";
			// 
			// PpkPasswordTextBox
			// 
			this.PpkPasswordTextBox.Location = new System.Drawing.Point(132, 47);
			this.PpkPasswordTextBox.Name = "PpkPasswordTextBox";
			this.PpkPasswordTextBox.Size = new System.Drawing.Size(200, 20);
			this.PpkPasswordTextBox.TabIndex = 4;
			this.PpkPasswordTextBox.UseSystemPasswordChar = true;
			// 
			// PpkFileLocationLabel
			// 
			this.PpkFileLocationLabel.Location = new System.Drawing.Point(6, 21);
			this.PpkFileLocationLabel.Name = "PpkFileLocationLabel";
			this.PpkFileLocationLabel.Size = new System.Drawing.Size(120, 13);
			this.PpkFileLocationLabel.TabIndex = 0;
			this.PpkFileLocationLabel.Text = "PPK File Location:";
			// 
			// PpkOpenButton
			// 
			this.PpkOpenButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.PpkOpenButton.Location = new System.Drawing.Point(493, 45);
			this.PpkOpenButton.Name = "bPPKOpen";
			this.PpkOpenButton.Size = new System.Drawing.Size(75, 23);
			this.PpkOpenButton.TabIndex = 5;
			this.PpkOpenButton.Text = "Open";
			this.PpkOpenButton.Click += new System.EventHandler(this.OpenButton_Click);
			// 
			// PpkFileTextBox
			// 
			this.PpkFileTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right));
			this.PpkFileTextBox.Location = new System.Drawing.Point(132, 18);
			this.PpkFileTextBox.Name = "PpkFileTextBox";
			this.PpkFileTextBox.Size = new System.Drawing.Size(355, 20);
			this.PpkFileTextBox.TabIndex = 1;
			// 
			// PpkBrowseButton
			// 
			this.PpkBrowseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.PpkBrowseButton.Location = new System.Drawing.Point(493, 16);
			this.PpkBrowseButton.Name = "bPPKBrowse";
			this.PpkBrowseButton.Size = new System.Drawing.Size(75, 23);
			this.PpkBrowseButton.TabIndex = 2;
			this.PpkBrowseButton.Text = "Browse...";
			this.PpkBrowseButton.Click += new System.EventHandler(this.BrowseButton_Click);
			// 
			// PpkKeyGroup
			// 
			this.PpkKeyGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			   | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right)));
			this.PpkKeyGroup.Controls.Add(this.PpkKeyTextBox);
			this.PpkKeyGroup.Location = new System.Drawing.Point(3, 83);
			this.PpkKeyGroup.Name = "PpkKeyGroup";
			this.PpkKeyGroup.Size = new System.Drawing.Size(574, 204);
			this.PpkKeyGroup.TabIndex = 1;
			this.PpkKeyGroup.TabStop = false;
			this.PpkKeyGroup.Text = "PEM-Encoded Key";
			// 
			// PpkKeyTextBox
			// 
			this.PpkKeyTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			   | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right)));
			this.PpkKeyTextBox.Font = new System.Drawing.Font("Courier New", 8.25F);
			this.PpkKeyTextBox.Location = new System.Drawing.Point(6, 19);
			this.PpkKeyTextBox.Multiline = true;
			this.PpkKeyTextBox.Name = "PpkKeyTextBox";
			this.PpkKeyTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.PpkKeyTextBox.Size = new System.Drawing.Size(562, 179);
			this.PpkKeyTextBox.TabIndex = 0;
			// 
			// PublicKeyTab
			// 
			this.PublicKeyTab.Controls.Add(this.PublicKeyDataGroup);
			this.PublicKeyTab.Controls.Add(this.PublicKeyGroup);
			this.PublicKeyTab.Location = new System.Drawing.Point(4, 22);
			this.PublicKeyTab.Name = "PublicKeyTab";
			this.PublicKeyTab.Size = new System.Drawing.Size(580, 290);
			this.PublicKeyTab.TabIndex = 4;
			this.PublicKeyTab.Text = "Public Key / Certificate";
			// 
			// PublicKeyDataGroup
			// 
			this.PublicKeyDataGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			   | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right)));
			this.PublicKeyDataGroup.Controls.Add(this.PublicKeyDataTextBox);
			this.PublicKeyDataGroup.Location = new System.Drawing.Point(3, 55);
			this.PublicKeyDataGroup.Name = "PublicKeyDataGroup";
			this.PublicKeyDataGroup.Size = new System.Drawing.Size(574, 232);
			this.PublicKeyDataGroup.TabIndex = 1;
			this.PublicKeyDataGroup.TabStop = false;
			this.PublicKeyDataGroup.Text = "Public Key Data";
			// 
			// PublicKeyDataTextBox
			// 
			this.PublicKeyDataTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			   | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right)));
			this.PublicKeyDataTextBox.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.PublicKeyDataTextBox.Location = new System.Drawing.Point(6, 19);
			this.PublicKeyDataTextBox.Multiline = true;
			this.PublicKeyDataTextBox.Name = "PublicKeyDataTextBox";
			this.PublicKeyDataTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.PublicKeyDataTextBox.Size = new System.Drawing.Size(562, 207);
			this.PublicKeyDataTextBox.TabIndex = 0;
			this.PublicKeyDataTextBox.ModifiedChanged += new System.EventHandler(this.PublicKeyDataTextBox_ModifiedChanged);
			// 
			// PublicKeyGroup
			// 
			this.PublicKeyGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right));
			this.PublicKeyGroup.Controls.Add(this.PublicKeyOpenButton);
			this.PublicKeyGroup.Controls.Add(this.PublicKeyFileTextBox);
			this.PublicKeyGroup.Controls.Add(this.PublicKeyBrowseButton);
			this.PublicKeyGroup.Location = new System.Drawing.Point(3, 3);
			this.PublicKeyGroup.Name = "PublicKeyGroup";
			this.PublicKeyGroup.Size = new System.Drawing.Size(574, 46);
			this.PublicKeyGroup.TabIndex = 0;
			this.PublicKeyGroup.TabStop = false;
			this.PublicKeyGroup.Text = "Public Key";
			// 
			// PublicKeyOpenButton
			// 
			this.PublicKeyOpenButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.PublicKeyOpenButton.Location = new System.Drawing.Point(493, 17);
			this.PublicKeyOpenButton.Name = "PublicKeyOpenButton";
			this.PublicKeyOpenButton.Size = new System.Drawing.Size(75, 23);
			this.PublicKeyOpenButton.TabIndex = 2;
			this.PublicKeyOpenButton.Text = "Open";
			this.PublicKeyOpenButton.Click += new System.EventHandler(this.OpenButton_Click);
			// 
			// PublicKeyFileTextBox
			// 
			this.PublicKeyFileTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right));
			this.PublicKeyFileTextBox.Location = new System.Drawing.Point(6, 19);
			this.PublicKeyFileTextBox.Name = "PublicKeyFileTextBox";
			this.PublicKeyFileTextBox.Size = new System.Drawing.Size(400, 20);
			this.PublicKeyFileTextBox.TabIndex = 0;
			// 
			// PublicKeyBrowseButton
			// 
			this.PublicKeyBrowseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.PublicKeyBrowseButton.Location = new System.Drawing.Point(412, 17);
			this.PublicKeyBrowseButton.Name = "PublicKeyBrowseButton";
			this.PublicKeyBrowseButton.Size = new System.Drawing.Size(75, 23);
			this.PublicKeyBrowseButton.TabIndex = 1;
			this.PublicKeyBrowseButton.Text = "Browse...";
			this.PublicKeyBrowseButton.Click += new System.EventHandler(this.BrowseButton_Click);
			// 
			// SshPublicKeyTab
			// 
			this.SshPublicKeyTab.Controls.Add(this.SshPublicKeyGroup);
			this.SshPublicKeyTab.Controls.Add(this.SshKeyGroup);
			this.SshPublicKeyTab.Location = new System.Drawing.Point(4, 22);
			this.SshPublicKeyTab.Name = "SshPublicKeyTab";
			this.SshPublicKeyTab.Size = new System.Drawing.Size(580, 290);
			this.SshPublicKeyTab.TabIndex = 5;
			this.SshPublicKeyTab.Text = "SSH Public Key";
			// 
			// SshKeyGroup
			// 
			this.SshKeyGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			   | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right)));
			this.SshKeyGroup.Controls.Add(this.SshKeyTextBox);
			this.SshKeyGroup.Location = new System.Drawing.Point(3, 55);
			this.SshKeyGroup.Name = "SshKeyGroup";
			this.SshKeyGroup.Size = new System.Drawing.Size(574, 232);
			this.SshKeyGroup.TabIndex = 1;
			this.SshKeyGroup.TabStop = false;
			this.SshKeyGroup.Text = "SSH Public Key Data";
			// 
			// SshKeyTextBox
			// 
			this.SshKeyTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			   | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right)));
			this.SshKeyTextBox.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.SshKeyTextBox.Location = new System.Drawing.Point(6, 19);
			this.SshKeyTextBox.Multiline = true;
			this.SshKeyTextBox.Name = "SshKeyTextBox";
			this.SshKeyTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.SshKeyTextBox.Size = new System.Drawing.Size(562, 207);
			this.SshKeyTextBox.TabIndex = 0;
			this.SshKeyTextBox.ModifiedChanged += new System.EventHandler(this.SshKeyTextBox_ModifiedChanged);
			// 
			// SshPublicKeyGroup
			// 
			this.SshPublicKeyGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right));
			this.SshPublicKeyGroup.Controls.Add(this.SshOpenButton);
			this.SshPublicKeyGroup.Controls.Add(this.SshPublicKeyFileTextBox);
			this.SshPublicKeyGroup.Controls.Add(this.SshBrowseButton);
			this.SshPublicKeyGroup.Location = new System.Drawing.Point(3, 3);
			this.SshPublicKeyGroup.Name = "SshPublicKeyGroup";
			this.SshPublicKeyGroup.Size = new System.Drawing.Size(574, 46);
			this.SshPublicKeyGroup.TabIndex = 0;
			this.SshPublicKeyGroup.TabStop = false;
			this.SshPublicKeyGroup.Text = "SSH Public Key";
			// 
			// SshOpenButton
			// 
			this.SshOpenButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.SshOpenButton.Location = new System.Drawing.Point(493, 17);
			this.SshOpenButton.Name = "SshOpenButton";
			this.SshOpenButton.Size = new System.Drawing.Size(75, 23);
			this.SshOpenButton.TabIndex = 2;
			this.SshOpenButton.Text = "Open";
			this.SshOpenButton.Click += new System.EventHandler(this.OpenButton_Click);
			// 
			// SshPublicKeyFileTextBox
			// 
			this.SshPublicKeyFileTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			   | System.Windows.Forms.AnchorStyles.Right));
			this.SshPublicKeyFileTextBox.Location = new System.Drawing.Point(6, 19);
			this.SshPublicKeyFileTextBox.Name = "SshPublicKeyFileTextBox";
			this.SshPublicKeyFileTextBox.Size = new System.Drawing.Size(400, 20);
			this.SshPublicKeyFileTextBox.TabIndex = 0;
			// 
			// SshBrowseButton
			// 
			this.SshBrowseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.SshBrowseButton.Location = new System.Drawing.Point(412, 17);
			this.SshBrowseButton.Name = "SshBrowseButton";
			this.SshBrowseButton.Size = new System.Drawing.Size(75, 23);
			this.SshBrowseButton.TabIndex = 1;
			this.SshBrowseButton.Text = "Browse...";
			this.SshBrowseButton.Click += new System.EventHandler(this.BrowseButton_Click);
			// 
			// CertificateSelectorForm
			// 
			this.AcceptButton = this.OkButton;
			base.CancelButton = this.CancelButton;
			this.ClientSize = new System.Drawing.Size(612, 369);
			this.Controls.Add(this.Tabs);
			this.Controls.Add(this.OkButton);
			this.Controls.Add(this.ClearButton);
			this.Controls.Add(this.CancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "CertificateSelectorForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Select a Public Key or Certificate";
			this.Tabs.ResumeLayout(false);
			this.UserStoreTab.ResumeLayout(false);
			this.UserAccountGroup.ResumeLayout(false);
			this.UserCertificatesGroup.ResumeLayout(false);
			this.UserStoreGroup.ResumeLayout(false);
			this.SystemStoreTab.ResumeLayout(false);
			this.SystemCertificatesGroup.ResumeLayout(false);
			this.SystemStoreGroup.ResumeLayout(false);
			this.PfxFileTab.ResumeLayout(false);
			this.PfxCertificatesGroup.ResumeLayout(false);
			this.PfxFileGroup.ResumeLayout(false);
			this.PfxFileGroup.PerformLayout();
			this.PemTab.ResumeLayout(false);
			this.PemFileGroup.ResumeLayout(false);
			this.PemFileGroup.PerformLayout();
			this.PemKeyGroup.ResumeLayout(false);
			this.PemKeyGroup.PerformLayout();
			this.PpkTab.ResumeLayout(false);
			this.PpkFileGroup.ResumeLayout(false);
			this.PpkFileGroup.PerformLayout();
			this.PpkKeyGroup.ResumeLayout(false);
			this.PpkKeyGroup.PerformLayout();
			this.PublicKeyTab.ResumeLayout(false);
			this.PublicKeyDataGroup.ResumeLayout(false);
			this.PublicKeyDataGroup.PerformLayout();
			this.PublicKeyGroup.ResumeLayout(false);
			this.PublicKeyGroup.PerformLayout();
			this.SshPublicKeyTab.ResumeLayout(false);
			this.SshKeyGroup.ResumeLayout(false);
			this.SshKeyGroup.PerformLayout();
			this.SshPublicKeyGroup.ResumeLayout(false);
			this.SshPublicKeyGroup.PerformLayout();
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// Hides Form.CancelButton with a button field. Inside the class, this.CancelButton means
		/// the field and base.CancelButton means the form property, which InitializeComponent sets
		/// to this same button.
		/// </summary>
		protected new System.Windows.Forms.Button CancelButton;
		protected System.Windows.Forms.Button OkButton;
		protected System.Windows.Forms.Button ClearButton;
		protected System.Windows.Forms.TabControl Tabs;
		protected System.Windows.Forms.TabPage SystemStoreTab;
		protected System.Windows.Forms.TabPage UserStoreTab;
		protected System.Windows.Forms.TabPage PfxFileTab;
		protected System.Windows.Forms.TabPage PemTab;
		protected System.Windows.Forms.TabPage PpkTab;
		protected System.Windows.Forms.TabPage PublicKeyTab;
		protected System.Windows.Forms.TabPage SshPublicKeyTab;

		protected System.Windows.Forms.GroupBox SystemStoreGroup;
		protected System.Windows.Forms.GroupBox SystemCertificatesGroup;
		protected System.Windows.Forms.ComboBox SystemStoreComboBox;
		protected System.Windows.Forms.ListView SystemCertificatesList;
		protected System.Windows.Forms.ColumnHeader SystemIssuedToHeader;
		protected System.Windows.Forms.ColumnHeader SystemIssuedByHeader;
		protected System.Windows.Forms.ColumnHeader SystemExpirationHeader;

		//user store tab
		protected System.Windows.Forms.GroupBox UserCertificatesGroup;
		protected System.Windows.Forms.ListView UserCertificatesList;
		protected System.Windows.Forms.ColumnHeader UserIssuedToHeader;
		protected System.Windows.Forms.ColumnHeader UserIssuedByHeader;
		protected System.Windows.Forms.ColumnHeader UserExpirationHeader;
		protected System.Windows.Forms.GroupBox UserStoreGroup;
		protected System.Windows.Forms.ComboBox UserStoreComboBox;

		protected System.Windows.Forms.GroupBox UserAccountGroup;
		protected System.Windows.Forms.GroupBox PfxCertificatesGroup;
		protected System.Windows.Forms.ListView PfxCertificatesList;
		protected System.Windows.Forms.ColumnHeader PfxIssuedToHeader;
		protected System.Windows.Forms.ColumnHeader PfxIssuedByHeader;
		protected System.Windows.Forms.ColumnHeader PfxExpirationHeader;
		protected System.Windows.Forms.GroupBox PfxFileGroup;
		protected System.Windows.Forms.Button PfxOpenButton;

		protected System.Windows.Forms.GroupBox PemKeyGroup;
		protected System.Windows.Forms.TextBox PemKeyTextBox;
		protected System.Windows.Forms.GroupBox PpkKeyGroup;
		protected System.Windows.Forms.TextBox PpkKeyTextBox;
		protected System.Windows.Forms.TextBox PfxFileTextBox;

		protected System.Windows.Forms.GroupBox PublicKeyDataGroup;
		protected System.Windows.Forms.TextBox PublicKeyDataTextBox;
		protected System.Windows.Forms.GroupBox PublicKeyGroup;
		protected System.Windows.Forms.Button PublicKeyOpenButton;
		protected System.Windows.Forms.Button PublicKeyBrowseButton;
		protected System.Windows.Forms.TextBox PublicKeyFileTextBox;

		protected System.Windows.Forms.OpenFileDialog FileDialog;
		protected System.Windows.Forms.Label CurrentUserLabel;
		protected System.Windows.Forms.Button ChangeUserButton;

		protected System.Windows.Forms.Label PfxPasswordLabel;
		protected System.Windows.Forms.TextBox PfxPasswordTextBox;
		protected System.Windows.Forms.Label PfxFileLocationLabel;
		protected System.Windows.Forms.GroupBox PemFileGroup;
		protected System.Windows.Forms.Label PemPasswordLabel;
		protected System.Windows.Forms.TextBox PemPasswordTextBox;
		protected System.Windows.Forms.Label PemFileLocationLabel;
		protected System.Windows.Forms.Button PemOpenButton;
		protected System.Windows.Forms.TextBox PemFileTextBox;
		protected System.Windows.Forms.Button PemBrowseButton;
		protected System.Windows.Forms.GroupBox PpkFileGroup;
		protected System.Windows.Forms.Label PpkPasswordLabel;
		protected System.Windows.Forms.TextBox PpkPasswordTextBox;
		protected System.Windows.Forms.Label PpkFileLocationLabel;
		protected System.Windows.Forms.Button PpkOpenButton;
		protected System.Windows.Forms.TextBox PpkFileTextBox;
		protected System.Windows.Forms.Button PpkBrowseButton;

		//sshkey tab
		protected System.Windows.Forms.GroupBox SshKeyGroup;
		protected System.Windows.Forms.TextBox SshKeyTextBox;
		protected System.Windows.Forms.GroupBox SshPublicKeyGroup;
		protected System.Windows.Forms.Button SshOpenButton;
		protected System.Windows.Forms.Button SshBrowseButton;
		protected System.Windows.Forms.TextBox SshPublicKeyFileTextBox;
		#region Functions

		/// <summary>
		/// Clears the selection in the three certificate lists only and drops selectedEntry. The
		/// file and key text boxes on the other tabs keep their contents.
		/// </summary>
		private void ClearButton_Click(object sender, System.EventArgs e)
		{
			this.SystemCertificatesList.SelectedItems.Clear();
			UserCertificatesList.SelectedItems.Clear();
			PfxCertificatesList.SelectedItems.Clear();
			this.selectedEntry = null;
			ClearButton.Enabled = false;
		}

		// event handlers
		private void Tabs_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Keeps the designer from calling into the backend while the form is edited.
			if(this.DesignMode)
				return;

			// Each tab change starts with OK disabled; it is enabled again only when something is
			// chosen on the new tab.
			OkButton.Enabled = false;

			// Only the two store tabs load anything on entry; the file-based tabs stay as they are
			// until a file is opened or text is edited.
			if(Tabs.SelectedTab == this.SystemStoreTab)
				LoadStoreList(1, SystemStoreComboBox);
				else if(Tabs.SelectedTab == UserStoreTab)
					ShowCurrentUserStores();
		}

		/// <summary>
		/// Chain, key-list and error callbacks from the backend are accepted and ignored by this
		/// form.
		/// </summary>
		void ICertificateEvents.FireCertChain(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber, int trustStatus, int trustInfo)
		{
		
		}

		void ICertificateEvents.FireCertList(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber, bool hasPrivateKey)
		{
			// In private key mode, certificates without a private key never reach the list view.
			if(privateKeyMode && !hasPrivateKey) return;

			// The entry takes the backend's current store type, store and password, set beforehand
			// by SelectStore, plus the subject. SelectCertificate later matches rows by that
			// subject.
			this.certificates.Add
			(
				new CertificateEntry
				(
					this.backend.GetStoreType(), this.backend.GetStore(), this.backend.GetStorePassword(), certSubject
				)
			);
		}

		void ICertificateEvents.FireKeyList(string keyContainer, int keyType, string algId, int keyLen)
		{

        }

		void ICertificateEvents.FireError(int errorCode, string description)
		{

		}
		void ICertificateEvents.FireStoreList(string certStore)
		{
			// Collected only while LoadStoreList has a listing call in progress.
			storeNames.Add(certStore);
		}
		#endregion


		/// <summary>
		/// Setting this restores a saved choice in two passes. First the tab is picked from the
		/// store type, with null meaning the system tab and an unknown code leaving the tab as it
		/// is. Then that tab is reset and its source is reopened so the entry can be found again.
		/// Any exception is shown in a message box and not rethrown.
		/// </summary>
		protected CertificateEntry SelectedEntry
		{
			get
			{
				return this.selectedEntry;
			}
			set
			{
				try
				{
					if(value != null)
					{
						// These store type codes must stay in step with the switch below and with
						// the codes passed to SelectStore and to the CertificateEntry constructors.
						switch(value.GetStoreType())
						{
							//user store
							case 0: 
								Tabs.SelectedTab = UserStoreTab;
								break;
							case 1:
								Tabs.SelectedTab = this.SystemStoreTab;
								break;
							//pfx file
							case 2:
								Tabs.SelectedTab = PfxFileTab;
								break;
							//pem file
							case 6:
								Tabs.SelectedTab = PemTab;
								break;
							//ssh private key file
							case 14:
								Tabs.SelectedTab = PpkTab;
								break;
							//x509
							case 8:
							case 9:
								Tabs.SelectedTab = PublicKeyTab;
								break;
							//public ssh key
							case 10:
							case 13:
								Tabs.SelectedTab = SshPublicKeyTab;
								break;
						}
					}
					else
					{
						Tabs.SelectedTab = this.SystemStoreTab;
					}

					// this resets the controls and fills the combobox with the available (for this page) certificate stores
					Tabs_SelectedIndexChanged(null, null);

					if(value != null)
					{
						switch(value.GetStoreType())
						{
							// if user cert store: choosing its store in the combo box opens and lists it
							case 0:
								// Setting SelectedItem raises
								// UserStoreComboBox_SelectedIndexChanged, which opens the store
								// and lists it, selecting the first row. SelectCertificate then
								// moves the selection to the matching subject.
								UserStoreComboBox.SelectedItem = CertificateEncoding.FromUtf8Bytes(value.GetStore());
								SelectCertificate(UserCertificatesList, value);
								break;
							// if system cert store
							case 1:
								SystemStoreComboBox.SelectedItem = CertificateEncoding.FromUtf8Bytes(value.GetStore());
								SelectCertificate(this.SystemCertificatesList, value);
								break;
							// if pfx file
							case 2:
								// PFX has no combo box to trigger loading, so the file and
								// password are put back and the store is opened and listed
								// explicitly.
								PfxFileTextBox.Text = CertificateEncoding.FromUtf8Bytes(value.GetStore());
								PfxPasswordTextBox.Text = value.GetStorePassword();
								SelectStore(2, PfxFileTextBox.Text, PfxPasswordTextBox.Text);
								ListCertificates(PfxCertificatesList);
								SelectCertificate(PfxCertificatesList, value);
								break;
							// if PEM file
							case 6:
								ShowPemKey(value);
								break;
							// if PPK file
							case 14:
								ShowPpkKey(value);
								break;
							// if x509 certificate
							case 8:
							case 9:
								ShowPublicKey(value);
								break;
							// if ssh public key or key pair
							case 10:
							case 13:
								ShowSshPublicKey(value);
								break;
						}
					}
				}
				catch(System.Exception ex)
				{
					MessageBox.Show(this, ex.Message, "Error Reloading Certificate", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}

		/// <summary>
		/// Labels the account as domain and name joined by a backslash, or the name alone when the
		/// domain string is empty, then reloads the user store list.
		/// </summary>
		private void ShowCurrentUserStores()
		{
			string domain = System.Environment.UserDomainName;
			string user = System.Environment.UserName;

			if(domain.Length > 0)
				CurrentUserLabel.Text = domain + "\\" + user;
			else
				CurrentUserLabel.Text = user;

			LoadStoreList(0, UserStoreComboBox);
		}

		/// <summary>
		/// Store type 0 lists user stores and 1 lists machine stores; any other code leaves the
		/// combo box empty. Selecting index 0 raises the combo's SelectedIndexChanged, which opens
		/// that store and fills its certificate list.
		/// </summary>
		private void LoadStoreList(int storeType, System.Windows.Forms.ComboBox comboBox)
		{
			// clear store list
			storeNames.Clear();
			comboBox.Items.Clear();

			backend.SetStoreType(storeType);

			switch(storeType)
			{
				case 0:
					backend.ListUserStores();
					break;
				case 1:
					backend.ListMachineStores();
					break;
			}

			// Reads the names that FireStoreList collected during the listing call above.
			foreach(string storeName in storeNames)
				comboBox.Items.Add(storeName);

			if(comboBox.Items.Count > 0) 
				comboBox.SelectedIndex = 0;

			// clear store list
			storeNames.Clear();
		}

		/// <summary>
		/// Points the backend at a store before ListCertificates. The store name is handed over as
		/// UTF-8 bytes, and the password may be empty.
		/// </summary>
		private void SelectStore(int storeType, string store, string password)
		{
			// select store so that we can display it's certificates
			backend.SetStoreType(storeType);

			backend.SetStorePassword(password);
			backend.SetStore(CertificateEncoding.ToUtf8Bytes(store));
		}

		private void UserStoreComboBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// User and system stores are always opened with an empty password.
			SelectStore(0, (string)((System.Windows.Forms.ComboBox)sender).SelectedItem, "");
			ListCertificates(UserCertificatesList);
		}

		private void SystemStoreComboBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			SelectStore(1, (string)((System.Windows.Forms.ComboBox)sender).SelectedItem, "");
			ListCertificates(this.SystemCertificatesList);
		}

		/// <summary>
		/// Each row shows subject, issuer and formatted expiry, and its Tag holds the entry for
		/// later selection. When at least one row exists, the first is selected, which sets
		/// selectedEntry and enables OK and Clear.
		/// </summary>
		private void ListCertificates(System.Windows.Forms.ListView listView)
		{
			// clear listview
			listView.Items.Clear();

			// focus to update UI
			listView.Focus();

			// clear cert list
			certificates.Clear();

			// display certs
			backend.ListCertificates();

			// display on UI
			foreach(CertificateEntry entry in certificates)
			{
				System.Windows.Forms.ListViewItem item = new System.Windows.Forms.ListViewItem();
				item.Text = entry.GetSubject();
				item.SubItems.Add(entry.GetIssuer());
				item.SubItems.Add(FormatDate(entry.GetExpirationDate()));
				item.Tag = entry;
				listView.Items.Add(item);
			}
			// clear cert list
			certificates.Clear();

			// select first item
			if(listView.Items.Count > 0)
			{
				SelectCertificate(listView, (CertificateEntry)listView.Items[0].Tag);
			}
		}

		private void CertificatesList_Click(object sender, System.EventArgs e)
		{
			System.Windows.Forms.ListView listView = sender as System.Windows.Forms.ListView;

			// With MultiSelect off, SelectedItems holds at most one row, so index 0 is the clicked
			// row.
			if(listView == null || listView.SelectedItems.Count <= 0)
				return ;
			else
			{
				this.selectedEntry = (CertificateEntry)listView.SelectedItems[0].Tag;
				// The backend is also told which certificate was chosen, in addition to the form's
				// own selectedEntry.
				backend.SetCertificate(this.selectedEntry);

				ClearButton.Enabled = OkButton.Enabled = true;
			}
		}

		/// <summary>
		/// Matches rows by subject only. If several rows share a subject, each match is selected in
		/// turn and selectedEntry ends as the last one. With no match, the list is left unselected
		/// while selectedEntry and the buttons keep their previous state.
		/// </summary>
		private void SelectCertificate(System.Windows.Forms.ListView listView, CertificateEntry entry)
		{
			listView.SelectedItems.Clear();
			listView.Focus();

			foreach(System.Windows.Forms.ListViewItem item in listView.Items)
			{
				CertificateEntry itemEntry = (CertificateEntry)item.Tag;

				if(CertificateEncoding.AreEqual(entry.GetSubject(), itemEntry.GetSubject()))
				{
					item.Selected = true;
					item.Focused = true;
					this.selectedEntry = itemEntry;
					ClearButton.Enabled = OkButton.Enabled = true;
				}
			}
		}

		private void BrowseButton_Click(object sender, System.EventArgs e)
		{
			// The PFX Open button lands here: after a file is picked, the store is opened at once.
			// Any failure, such as a missing or wrong password, leads to the password prompt.
			if(sender == PfxOpenButton)
			{
				if(BrowseForFile(PfxFileTextBox, "PFX Files (*.pfx;*.p12)|*.pfx;*.p12"))
				{
					try
					{
						SelectStore(2, PfxFileTextBox.Text, PfxPasswordTextBox.Text);
						ListCertificates(PfxCertificatesList);
					}
					catch(System.Exception)
					{
						PromptForPfxPassword();
					}
				}
			}
			else if(sender == PublicKeyBrowseButton)
				BrowseForFile(PublicKeyFileTextBox, "Certificate Files (*.cer;*.der)|*.cer;*.der");
			else if(sender == this.SshBrowseButton)
				BrowseForFile(this.SshPublicKeyFileTextBox, "SSH Public Key Files (*)|*");
			else if(sender == PpkBrowseButton)
				BrowseForFile(this.PpkFileTextBox, "PuTTY Private Key Files (*.ppk)|*.ppk");
			else
			{
				// This final branch handles the PEM browse button and any other sender. The filter
				// offered depends on the mode.
				if(privateKeyMode)
					BrowseForFile(this.PemFileTextBox, "Private Key Files (*.pem;*.priv)|*.pem;*.priv");
				else
					BrowseForFile(this.PemFileTextBox, "Public Key Files (*.pem;*.pub)|*.pem;*.pub|Private Key Files (*.priv)|*.priv");
			}
		}

		/// <summary>
		/// Re-shows the dialog after each failed open until the file loads or the user cancels.
		/// Only a successful password is copied into PfxPasswordTextBox, so the box keeps a working
		/// password.
		/// </summary>
		private void PromptForPfxPassword()
		{
			// show password dialog for pfx
			PasswordPromptDialog dialog = new PasswordPromptDialog();

			bool opened = false;

			do
			{
				try
				{
					if(DialogResult.OK == dialog.ShowDialog(this))
					{
						SelectStore(2, PfxFileTextBox.Text, dialog.GetPassword());
						ListCertificates(PfxCertificatesList);

						opened = true;
					}
					else
						break;
				}
				catch {opened = false;}
			} while (!opened);

			if(opened) PfxPasswordTextBox.Text = dialog.GetPassword();

			dialog.Dispose();
		}

		/// <summary>
		/// Every filter gains an "All Files" choice; for example, the PFX filter becomes "PFX Files
		/// (*.pfx;*.p12)|*.pfx;*.p12|All Files (*.*)|*.*". Cancelling returns false and leaves the
		/// text box unchanged.
		/// </summary>
		private bool BrowseForFile(System.Windows.Forms.TextBox textBox, string filter)
		{
			FileDialog.Filter = filter + "|All Files (*.*)|*.*";

			if(FileDialog.ShowDialog() == DialogResult.OK)
			{
				textBox.Text = FileDialog.FileName;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Shows the key text, followed on a new line by the encoded data when that is non-empty,
		/// and makes the entry the current choice.
		/// </summary>
		private void ShowPemKey(CertificateEntry entry)
		{
			this.PemFileTextBox.Text = CertificateEncoding.FromUtf8Bytes(entry.GetStore());
			PemPasswordTextBox.Text = entry.GetStorePassword();
			PemKeyTextBox.Text = entry.GetKeyText();
			string encoded = CertificateEncoding.FromUtf8Bytes(entry.GetEncoded());
			if(encoded.Length > 0)
			{
				PemKeyTextBox.Text += "\r\n" + encoded;
			}
			this.selectedEntry = entry;
			ClearButton.Enabled = OkButton.Enabled = true;
		}

		private void ShowPpkKey(CertificateEntry entry)
		{
			this.PpkFileTextBox.Text = CertificateEncoding.FromUtf8Bytes(entry.GetStore());
			this.PpkPasswordTextBox.Text = entry.GetStorePassword();
			PpkKeyTextBox.Text = entry.GetKeyText();
			string encoded = CertificateEncoding.FromUtf8Bytes(entry.GetEncoded());
			if(encoded.Length > 0)
			{
				PpkKeyTextBox.Text += "\r\n" + encoded;
			}
			this.selectedEntry = entry;
			ClearButton.Enabled = OkButton.Enabled = true;
		}

		/// <summary>
		/// Acts only when Modified turns on, meaning the user edited the text. ShowPublicKey turns
		/// it off again, so its own Text assignment does not trigger another parse. Empty text
		/// clears the choice.
		/// </summary>
		private void PublicKeyDataTextBox_ModifiedChanged(object sender, System.EventArgs e)
		{
			if(PublicKeyDataTextBox.Modified)
			{
				try
				{
					string text = PublicKeyDataTextBox.Text;
					if(text.Length == 0)
					{
						ShowPublicKey(null);
					}
					else
					{
						ShowPublicKey(new CertificateEntry(CertificateEncoding.ToUtf8Bytes(text)));
					}
				}
				catch(System.Exception ex)
				{
					MessageBox.Show(this, ex.Message, "Error Parsing Public Key Data", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}

		private void ShowPublicKey(CertificateEntry entry)
		{
			if(entry != null)
			{
				// For type 8, the store holds the file name and the data box shows the encoded
				// bytes. For other types, the store bytes themselves are shown as data and no file
				// name is shown.
				if(entry.GetStoreType() == 8)
				{
					PublicKeyFileTextBox.Text = CertificateEncoding.FromUtf8Bytes(entry.GetStore());
					PublicKeyDataTextBox.Text = CertificateEncoding.FromUtf8Bytes(entry.GetEncoded());
				}
				else
				{
					PublicKeyFileTextBox.Text = "";
					PublicKeyDataTextBox.Text = CertificateEncoding.FromUtf8Bytes(entry.GetStore());
				}

				ClearButton.Enabled = OkButton.Enabled = true;
			}
			else
			{
				ClearButton.Enabled = OkButton.Enabled = false;
			}

			PublicKeyDataTextBox.Modified = false;
			this.selectedEntry = entry;
		}

		private void SshKeyTextBox_ModifiedChanged(object sender, System.EventArgs e)
		{
			if(SshKeyTextBox.Modified)
			{
				try
				{
					string text = SshKeyTextBox.Text;
					if(text.Length == 0)
					{
						ShowSshPublicKey(null);
					}
					else
					{
						// Pasted SSH text becomes a type 10 entry with no password and "*" as the
						// subject argument.
						ShowSshPublicKey(new CertificateEntry(10, CertificateEncoding.ToUtf8Bytes(text), "", "*"));
					}
				}
				catch(System.Exception ex)
				{
					MessageBox.Show(this, ex.Message, "Error Parsing SSH Public Key Data", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}

		private void ShowSshPublicKey(CertificateEntry entry)
		{
			if(entry != null)
			{
				SshKeyTextBox.Text = CertificateEncoding.FromUtf8Bytes(entry.GetEncoded());
				ClearButton.Enabled = OkButton.Enabled = true;
			}
			else
			{
				ClearButton.Enabled = OkButton.Enabled = false;
			}

			// Reset so the next user edit raises ModifiedChanged again.
			SshKeyTextBox.Modified = false;
			this.selectedEntry = entry;
		}

		/// <summary>
		/// Builds an entry from the tab's file and password fields: 6 for PEM, 14 for PPK and 13
		/// for an SSH key file. If construction fails, the message box appears before selectedEntry
		/// is touched, so the previous choice stays.
		/// </summary>
		private void OpenButton_Click(object sender, System.EventArgs e)
		{
			try
			{
				if(sender == PemOpenButton)
				{
					ShowPemKey(new CertificateEntry(6, this.PemFileTextBox.Text, PemPasswordTextBox.Text, "*"));
				}
				else if(sender == PpkOpenButton)
				{
					ShowPpkKey(new CertificateEntry(14, this.PpkFileTextBox.Text, this.PpkPasswordTextBox.Text, "*"));
				}
				else if(sender == PublicKeyOpenButton)
				{
					ShowPublicKey(new CertificateEntry(PublicKeyFileTextBox.Text));
				}
				else if(sender == this.SshOpenButton)
				{
					ShowSshPublicKey(new CertificateEntry(13, this.SshPublicKeyFileTextBox.Text, "", "*"));
				}
			}
			catch(System.Exception ex)
			{
				MessageBox.Show(this, ex.Message, "Error Opening File", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void ChangeUserButton_Click(object sender, System.EventArgs e)
		{
			try
			{
				ChangeUserDialog dialog = new ChangeUserDialog();
				dialog.SetResources(Resources);

				if(dialog.ShowDialog(this) == DialogResult.OK)
				{
					// The user stores are listed again only after ChangeUser returns without
					// error.
					this.userManager.ChangeUser(dialog.GetUserName(), dialog.GetPassword());
					ShowCurrentUserStores();
				}
			}
			catch(System.Exception ex)
			{
				// Undoes a partial account switch after any failure, including a failure in
				// ShowCurrentUserStores after the change itself succeeded.
				this.userManager.RevertUser();
				MessageBox.Show(this, ex.Message, "Failed User Change", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void ShowPasswordCheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			// Only the PFX password box is toggled; the PEM and PPK password boxes stay masked.
			if(sender == ShowPasswordCheckBox)
				PfxPasswordTextBox.UseSystemPasswordChar = !ShowPasswordCheckBox.Checked;

		}

		/// <summary>
		/// Passed to ChangeUserDialog in ChangeUserButton_Click.
		/// </summary>
		public System.Resources.ResourceManager Resources
		{
			get
			{
				return this.resources;
			}
		}
		private System.Resources.ResourceManager resources;
	}

}
