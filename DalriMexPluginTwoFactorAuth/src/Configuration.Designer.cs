namespace DalriMex.Plugin.TwoFactorAuth
{
	using System.Windows.Forms;
	using DalriMex.Shared.Configuration;
	using System.Drawing;

    public partial class Configuration
    {
        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Configuration));
            this.saveButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.FACConfigGroupBox = new System.Windows.Forms.GroupBox();
            this.FACAdminTB = new System.Windows.Forms.TextBox();
            this.FACAdminLbl = new System.Windows.Forms.Label();
            this.ServerSubjNameTextBox = new System.Windows.Forms.TextBox();
            this.ServerSubjNameLabel = new System.Windows.Forms.Label();
            this.VerifyCACertCheckBox = new System.Windows.Forms.CheckBox();
            this.CACertFileBrowseButton = new System.Windows.Forms.Button();
            this.CACertFileTextBox = new System.Windows.Forms.TextBox();
            this.CACertFileLabel = new System.Windows.Forms.Label();
            this.RestAPIKeyTextBox = new System.Windows.Forms.TextBox();
            this.RestAPIKeyLabel = new System.Windows.Forms.Label();
            this.FACNameIPTextBox = new System.Windows.Forms.TextBox();
            this.FACNameIPLabel = new System.Windows.Forms.Label();
            this.RetriesTextBox = new System.Windows.Forms.TextBox();
            this.TimeoutTextBox = new System.Windows.Forms.TextBox();
            this.RetryLabel = new System.Windows.Forms.Label();
            this.TimeoutLabel = new System.Windows.Forms.Label();
            this.TFAConfigTabControl = new System.Windows.Forms.TabControl();
            this.FACConfigTab = new System.Windows.Forms.TabPage();
            this.SecondaryFacCheckBox = new System.Windows.Forms.CheckBox();
            this.InnerFACConfigTabControl = new System.Windows.Forms.TabControl();
            this.PrimaryFacTabPage = new System.Windows.Forms.TabPage();
            this.SecondaryFacTabPage = new System.Windows.Forms.TabPage();
            this.FACConfigGroupBox2 = new System.Windows.Forms.GroupBox();
            this.FACAdminTB2 = new System.Windows.Forms.TextBox();
            this.FACAdminLbl2 = new System.Windows.Forms.Label();
            this.ServerSubjNameTextBox2 = new System.Windows.Forms.TextBox();
            this.ServerSubjNameLabel2 = new System.Windows.Forms.Label();
            this.VerifyCACertCheckBox2 = new System.Windows.Forms.CheckBox();
            this.CACertFileBrowseButton2 = new System.Windows.Forms.Button();
            this.CACertFileTextBox2 = new System.Windows.Forms.TextBox();
            this.CACertFileLabel2 = new System.Windows.Forms.Label();
            this.RestAPIKeyTextBox2 = new System.Windows.Forms.TextBox();
            this.RestAPIKeyLabel2 = new System.Windows.Forms.Label();
            this.FACNameIPTextBox2 = new System.Windows.Forms.TextBox();
            this.FACNameIPLabel2 = new System.Windows.Forms.Label();
            this.AuthConfigTab = new System.Windows.Forms.TabPage();
            this.AdminORGrpBox = new System.Windows.Forms.GroupBox();
            this.AdminORList = new System.Windows.Forms.DataGridView();
            this.Administrators = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.AllowAdminORCB = new System.Windows.Forms.CheckBox();
            this.OptionsConfBox = new System.Windows.Forms.GroupBox();
            this.RealmBasedCheckBox = new System.Windows.Forms.CheckBox();
            this.checkPush = new System.Windows.Forms.CheckBox();
            this.OfflineConfigTab = new System.Windows.Forms.TabPage();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.OfflineRealmList = new System.Windows.Forms.DataGridView();
            this.OfflineDomain = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.OfflineRealm = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.cachedCredGB = new System.Windows.Forms.GroupBox();
            this.CacheCredPeriodTB = new System.Windows.Forms.TextBox();
            this.cacheCredValidLbl = new System.Windows.Forms.Label();
            this.AuthFailBlockRB = new System.Windows.Forms.RadioButton();
            this.AuthFailAllowRB = new System.Windows.Forms.RadioButton();
            this.AuthFailActionLbl = new System.Windows.Forms.Label();
            this.OfflineGB = new System.Windows.Forms.GroupBox();
            this.SharedSecretTextBox = new System.Windows.Forms.TextBox();
            this.OfflineSecretLbl = new System.Windows.Forms.Label();
            this.EnableOfflineCB = new System.Windows.Forms.CheckBox();
            this.DomainConfigTab = new System.Windows.Forms.TabPage();
            this.DefaultDomainGB = new System.Windows.Forms.GroupBox();
            this.DDSpecificComboBox = new System.Windows.Forms.ComboBox();
            this.DDSpecificRB = new System.Windows.Forms.RadioButton();
            this.DDMostRecentRB = new System.Windows.Forms.RadioButton();
            this.DDNoneRB = new System.Windows.Forms.RadioButton();
            this.DefaultDomainLbl = new System.Windows.Forms.Label();
            this.domainsGB = new System.Windows.Forms.GroupBox();
            this.domSendLBtn = new System.Windows.Forms.Button();
            this.domSendRBtn = new System.Windows.Forms.Button();
            this.IncDomDG = new System.Windows.Forms.DataGridView();
            this.Domain2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.TFADomainsLbl = new System.Windows.Forms.Label();
            this.AvailDomLbl = new System.Windows.Forms.Label();
            this.AvailDomDG = new System.Windows.Forms.DataGridView();
            this.Domain = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ExemptUsersTab = new System.Windows.Forms.TabPage();
            this.ExemptUserGB = new System.Windows.Forms.GroupBox();
            this.lblLocalUser = new System.Windows.Forms.Label();
            this.tbLocalUser = new System.Windows.Forms.TextBox();
            this.UserGroupCacheTB = new System.Windows.Forms.TextBox();
            this.UserGroupCacheCB = new System.Windows.Forms.CheckBox();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.ExUserLbl = new System.Windows.Forms.Label();
            this.ExUserDG = new System.Windows.Forms.DataGridView();
            this.User = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ExGroupLbl = new System.Windows.Forms.Label();
            this.ExGroupDG = new System.Windows.Forms.DataGridView();
            this.Group = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.RmExUserBtn = new System.Windows.Forms.Button();
            this.AddExUserBtn = new System.Windows.Forms.Button();
            this.ExUserDomBrowser = new MultiSelectTreeview();
            this.ExUserDomLbl = new System.Windows.Forms.Label();
            this.ExUserDomDD = new System.Windows.Forms.ComboBox();
            this.applyButton = new System.Windows.Forms.Button();
            this.FACConfigGroupBox.SuspendLayout();
            this.TFAConfigTabControl.SuspendLayout();
            this.FACConfigTab.SuspendLayout();
            this.InnerFACConfigTabControl.SuspendLayout();
            this.SecondaryFacTabPage.SuspendLayout();
            this.FACConfigGroupBox2.SuspendLayout();
            this.AuthConfigTab.SuspendLayout();
            this.AdminORGrpBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.AdminORList)).BeginInit();
            this.OptionsConfBox.SuspendLayout();
            this.OfflineConfigTab.SuspendLayout();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.OfflineRealmList)).BeginInit();
            this.cachedCredGB.SuspendLayout();
            this.OfflineGB.SuspendLayout();
            this.DomainConfigTab.SuspendLayout();
            this.DefaultDomainGB.SuspendLayout();
            this.domainsGB.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.IncDomDG)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.AvailDomDG)).BeginInit();
            this.ExemptUsersTab.SuspendLayout();
            this.ExemptUserGB.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ExUserDG)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ExGroupDG)).BeginInit();
            this.SuspendLayout();
            // 
            // saveButton
            // 
            this.saveButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.saveButton.Location = new System.Drawing.Point(397, 367);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(75, 23);
            this.saveButton.TabIndex = 8;
            this.saveButton.Text = "OK";
            this.saveButton.UseVisualStyleBackColor = true;
            this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(478, 367);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 9;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // FACConfigGroupBox
            // 
            this.FACConfigGroupBox.Controls.Add(this.FACAdminTB);
            this.FACConfigGroupBox.Controls.Add(this.FACAdminLbl);
            this.FACConfigGroupBox.Controls.Add(this.ServerSubjNameTextBox);
            this.FACConfigGroupBox.Controls.Add(this.ServerSubjNameLabel);
            this.FACConfigGroupBox.Controls.Add(this.VerifyCACertCheckBox);
            this.FACConfigGroupBox.Controls.Add(this.CACertFileBrowseButton);
            this.FACConfigGroupBox.Controls.Add(this.CACertFileTextBox);
            this.FACConfigGroupBox.Controls.Add(this.CACertFileLabel);
            this.FACConfigGroupBox.Controls.Add(this.RestAPIKeyTextBox);
            this.FACConfigGroupBox.Controls.Add(this.RestAPIKeyLabel);
            this.FACConfigGroupBox.Controls.Add(this.FACNameIPTextBox);
            this.FACConfigGroupBox.Controls.Add(this.FACNameIPLabel);
            this.FACConfigGroupBox.Location = new System.Drawing.Point(6, 14);
            this.FACConfigGroupBox.Name = "FACConfigGroupBox";
            this.FACConfigGroupBox.Size = new System.Drawing.Size(605, 194);
            this.FACConfigGroupBox.TabIndex = 5;
            this.FACConfigGroupBox.TabStop = false;
            this.FACConfigGroupBox.Text = "FortiAuthenticator Configuration";
            // 
            // FACAdminTB
            // 
            this.FACAdminTB.Location = new System.Drawing.Point(146, 52);
            this.FACAdminTB.Name = "FACAdminTB";
            this.FACAdminTB.Size = new System.Drawing.Size(313, 20);
            this.FACAdminTB.TabIndex = 2;
            this.FACAdminTB.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // FACAdminLbl
            // 
            this.FACAdminLbl.AutoSize = true;
            this.FACAdminLbl.Location = new System.Drawing.Point(6, 55);
            this.FACAdminLbl.Name = "FACAdminLbl";
            this.FACAdminLbl.Size = new System.Drawing.Size(101, 13);
            this.FACAdminLbl.TabIndex = 15;
            this.FACAdminLbl.Text = "Administrator Name:";
            // 
            // ServerSubjNameTextBox
            // 
            this.ServerSubjNameTextBox.Location = new System.Drawing.Point(146, 136);
            this.ServerSubjNameTextBox.Name = "ServerSubjNameTextBox";
            this.ServerSubjNameTextBox.Size = new System.Drawing.Size(313, 20);
            this.ServerSubjNameTextBox.TabIndex = 5;
            this.ServerSubjNameTextBox.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // ServerSubjNameLabel
            // 
            this.ServerSubjNameLabel.AutoSize = true;
            this.ServerSubjNameLabel.Location = new System.Drawing.Point(6, 139);
            this.ServerSubjNameLabel.Name = "ServerSubjNameLabel";
            this.ServerSubjNameLabel.Size = new System.Drawing.Size(111, 13);
            this.ServerSubjNameLabel.TabIndex = 13;
            this.ServerSubjNameLabel.Text = "Server Subject Name:";
            // 
            // VerifyCACertCheckBox
            // 
            this.VerifyCACertCheckBox.AutoSize = true;
            this.VerifyCACertCheckBox.Location = new System.Drawing.Point(9, 113);
            this.VerifyCACertCheckBox.Name = "VerifyCACertCheckBox";
            this.VerifyCACertCheckBox.Size = new System.Drawing.Size(136, 17);
            this.VerifyCACertCheckBox.TabIndex = 4;
            this.VerifyCACertCheckBox.Text = "Verify Server Certificate";
            this.VerifyCACertCheckBox.UseVisualStyleBackColor = true;
            this.VerifyCACertCheckBox.CheckedChanged += new System.EventHandler(this.VerifyCACertCheckBox_CheckedChanged);
            // 
            // CACertFileBrowseButton
            // 
            this.CACertFileBrowseButton.Location = new System.Drawing.Point(465, 160);
            this.CACertFileBrowseButton.Name = "CACertFileBrowseButton";
            this.CACertFileBrowseButton.Size = new System.Drawing.Size(75, 23);
            this.CACertFileBrowseButton.TabIndex = 7;
            this.CACertFileBrowseButton.Text = "Browse";
            this.CACertFileBrowseButton.UseVisualStyleBackColor = true;
            this.CACertFileBrowseButton.Click += new System.EventHandler(this.CACertFileBrowseButton_Click);
            // 
            // CACertFileTextBox
            // 
            this.CACertFileTextBox.Location = new System.Drawing.Point(146, 162);
            this.CACertFileTextBox.Name = "CACertFileTextBox";
            this.CACertFileTextBox.Size = new System.Drawing.Size(313, 20);
            this.CACertFileTextBox.TabIndex = 6;
            this.CACertFileTextBox.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // CACertFileLabel
            // 
            this.CACertFileLabel.AutoSize = true;
            this.CACertFileLabel.Location = new System.Drawing.Point(6, 165);
            this.CACertFileLabel.Name = "CACertFileLabel";
            this.CACertFileLabel.Size = new System.Drawing.Size(93, 13);
            this.CACertFileLabel.TabIndex = 9;
            this.CACertFileLabel.Text = "CA Certificate File:";
            // 
            // RestAPIKeyTextBox
            // 
            this.RestAPIKeyTextBox.Location = new System.Drawing.Point(146, 78);
            this.RestAPIKeyTextBox.Name = "RestAPIKeyTextBox";
            this.RestAPIKeyTextBox.Size = new System.Drawing.Size(313, 20);
            this.RestAPIKeyTextBox.TabIndex = 3;
            this.RestAPIKeyTextBox.UseSystemPasswordChar = true;
            this.RestAPIKeyTextBox.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // RestAPIKeyLabel
            // 
            this.RestAPIKeyLabel.AutoSize = true;
            this.RestAPIKeyLabel.Location = new System.Drawing.Point(6, 81);
            this.RestAPIKeyLabel.Name = "RestAPIKeyLabel";
            this.RestAPIKeyLabel.Size = new System.Drawing.Size(73, 13);
            this.RestAPIKeyLabel.TabIndex = 4;
            this.RestAPIKeyLabel.Text = "Rest API Key:";
            // 
            // FACNameIPTextBox
            // 
            this.FACNameIPTextBox.Location = new System.Drawing.Point(146, 26);
            this.FACNameIPTextBox.Name = "FACNameIPTextBox";
            this.FACNameIPTextBox.Size = new System.Drawing.Size(313, 20);
            this.FACNameIPTextBox.TabIndex = 1;
            this.FACNameIPTextBox.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // FACNameIPLabel
            // 
            this.FACNameIPLabel.AutoSize = true;
            this.FACNameIPLabel.Location = new System.Drawing.Point(6, 29);
            this.FACNameIPLabel.Name = "FACNameIPLabel";
            this.FACNameIPLabel.Size = new System.Drawing.Size(139, 13);
            this.FACNameIPLabel.TabIndex = 0;
            this.FACNameIPLabel.Text = "FortiAuthenticator Name/IP:";
            // 
            // RetriesTextBox
            // 
            this.RetriesTextBox.Location = new System.Drawing.Point(151, 52);
            this.RetriesTextBox.Name = "RetriesTextBox";
            this.RetriesTextBox.Size = new System.Drawing.Size(100, 20);
            this.RetriesTextBox.TabIndex = 3;
            this.RetriesTextBox.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // TimeoutTextBox
            // 
            this.TimeoutTextBox.Location = new System.Drawing.Point(151, 26);
            this.TimeoutTextBox.Name = "TimeoutTextBox";
            this.TimeoutTextBox.Size = new System.Drawing.Size(100, 20);
            this.TimeoutTextBox.TabIndex = 1;
            this.TimeoutTextBox.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // RetryLabel
            // 
            this.RetryLabel.AutoSize = true;
            this.RetryLabel.Location = new System.Drawing.Point(6, 55);
            this.RetryLabel.Name = "RetryLabel";
            this.RetryLabel.Size = new System.Drawing.Size(43, 13);
            this.RetryLabel.TabIndex = 2;
            this.RetryLabel.Text = "Retries:";
            // 
            // TimeoutLabel
            // 
            this.TimeoutLabel.AutoSize = true;
            this.TimeoutLabel.Location = new System.Drawing.Point(6, 29);
            this.TimeoutLabel.Name = "TimeoutLabel";
            this.TimeoutLabel.Size = new System.Drawing.Size(62, 13);
            this.TimeoutLabel.TabIndex = 0;
            this.TimeoutLabel.Text = "Timeout (s):";
            // 
            // TFAConfigTabControl
            // 
            this.TFAConfigTabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.TFAConfigTabControl.Controls.Add(this.FACConfigTab);
            this.TFAConfigTabControl.Controls.Add(this.AuthConfigTab);
            this.TFAConfigTabControl.Controls.Add(this.OfflineConfigTab);
            this.TFAConfigTabControl.Controls.Add(this.DomainConfigTab);
            this.TFAConfigTabControl.Controls.Add(this.ExemptUsersTab);
            this.TFAConfigTabControl.Location = new System.Drawing.Point(12, 12);
            this.TFAConfigTabControl.Name = "TFAConfigTabControl";
            this.TFAConfigTabControl.SelectedIndex = 0;
            this.TFAConfigTabControl.Size = new System.Drawing.Size(626, 349);
            this.TFAConfigTabControl.TabIndex = 11;
            // 
            // FACConfigTab
            // 
            this.FACConfigTab.Controls.Add(this.FACConfigGroupBox);
            this.FACConfigTab.Controls.Add(this.SecondaryFacCheckBox);
            this.FACConfigTab.Controls.Add(this.InnerFACConfigTabControl);
            this.FACConfigTab.Location = new System.Drawing.Point(4, 22);
            this.FACConfigTab.Name = "FACConfigTab";
            this.FACConfigTab.Padding = new System.Windows.Forms.Padding(3);
            this.FACConfigTab.Size = new System.Drawing.Size(618, 323);
            this.FACConfigTab.TabIndex = 0;
            this.FACConfigTab.Text = "General";
            this.FACConfigTab.UseVisualStyleBackColor = true;
            // 
            // SecondaryFacCheckBox
            // 
            this.SecondaryFacCheckBox.AutoSize = true;
            this.SecondaryFacCheckBox.Location = new System.Drawing.Point(6, 300);
            this.SecondaryFacCheckBox.Name = "SecondaryFacCheckBox";
            this.SecondaryFacCheckBox.Size = new System.Drawing.Size(371, 17);
            this.SecondaryFacCheckBox.TabIndex = 7;
            this.SecondaryFacCheckBox.Text = "Configure a secondary FortiAuthenticator (during retries, servers alternate)";
            this.SecondaryFacCheckBox.UseVisualStyleBackColor = true;
            this.SecondaryFacCheckBox.CheckedChanged += new System.EventHandler(this.SecondaryFacCheckBox_CheckedChanged);
            // 
            // InnerFACConfigTabControl
            // 
            this.InnerFACConfigTabControl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.InnerFACConfigTabControl.Controls.Add(this.PrimaryFacTabPage);
            this.InnerFACConfigTabControl.Controls.Add(this.SecondaryFacTabPage);
            this.InnerFACConfigTabControl.Location = new System.Drawing.Point(6, 14);
            this.InnerFACConfigTabControl.Multiline = true;
            this.InnerFACConfigTabControl.Name = "InnerFACConfigTabControl";
            this.InnerFACConfigTabControl.SelectedIndex = 0;
            this.InnerFACConfigTabControl.Size = new System.Drawing.Size(609, 232);
            this.InnerFACConfigTabControl.TabIndex = 6;
            this.InnerFACConfigTabControl.Visible = false;
            // 
            // PrimaryFacTabPage
            // 
            this.PrimaryFacTabPage.Location = new System.Drawing.Point(4, 22);
            this.PrimaryFacTabPage.Name = "PrimaryFacTabPage";
            this.PrimaryFacTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.PrimaryFacTabPage.Size = new System.Drawing.Size(601, 206);
            this.PrimaryFacTabPage.TabIndex = 0;
            this.PrimaryFacTabPage.Text = "Primary";
            this.PrimaryFacTabPage.UseVisualStyleBackColor = true;
            // 
            // SecondaryFacTabPage
            // 
            this.SecondaryFacTabPage.Controls.Add(this.FACConfigGroupBox2);
            this.SecondaryFacTabPage.Location = new System.Drawing.Point(4, 22);
            this.SecondaryFacTabPage.Name = "SecondaryFacTabPage";
            this.SecondaryFacTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.SecondaryFacTabPage.Size = new System.Drawing.Size(601, 206);
            this.SecondaryFacTabPage.TabIndex = 1;
            this.SecondaryFacTabPage.Text = "Secondary";
            this.SecondaryFacTabPage.UseVisualStyleBackColor = true;
            // 
            // FACConfigGroupBox2
            // 
            this.FACConfigGroupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.FACConfigGroupBox2.Controls.Add(this.FACAdminTB2);
            this.FACConfigGroupBox2.Controls.Add(this.FACAdminLbl2);
            this.FACConfigGroupBox2.Controls.Add(this.ServerSubjNameTextBox2);
            this.FACConfigGroupBox2.Controls.Add(this.ServerSubjNameLabel2);
            this.FACConfigGroupBox2.Controls.Add(this.VerifyCACertCheckBox2);
            this.FACConfigGroupBox2.Controls.Add(this.CACertFileBrowseButton2);
            this.FACConfigGroupBox2.Controls.Add(this.CACertFileTextBox2);
            this.FACConfigGroupBox2.Controls.Add(this.CACertFileLabel2);
            this.FACConfigGroupBox2.Controls.Add(this.RestAPIKeyTextBox2);
            this.FACConfigGroupBox2.Controls.Add(this.RestAPIKeyLabel2);
            this.FACConfigGroupBox2.Controls.Add(this.FACNameIPTextBox2);
            this.FACConfigGroupBox2.Controls.Add(this.FACNameIPLabel2);
            this.FACConfigGroupBox2.Location = new System.Drawing.Point(7, 6);
            this.FACConfigGroupBox2.Name = "FACConfigGroupBox2";
            this.FACConfigGroupBox2.Size = new System.Drawing.Size(588, 194);
            this.FACConfigGroupBox2.TabIndex = 6;
            this.FACConfigGroupBox2.TabStop = false;
            this.FACConfigGroupBox2.Text = "FortiAuthenticator Configuration";
            // 
            // FACAdminTB2
            // 
            this.FACAdminTB2.Location = new System.Drawing.Point(146, 52);
            this.FACAdminTB2.Name = "FACAdminTB2";
            this.FACAdminTB2.Size = new System.Drawing.Size(313, 20);
            this.FACAdminTB2.TabIndex = 2;
            this.FACAdminTB2.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // FACAdminLbl2
            // 
            this.FACAdminLbl2.AutoSize = true;
            this.FACAdminLbl2.Location = new System.Drawing.Point(6, 55);
            this.FACAdminLbl2.Name = "FACAdminLbl2";
            this.FACAdminLbl2.Size = new System.Drawing.Size(101, 13);
            this.FACAdminLbl2.TabIndex = 15;
            this.FACAdminLbl2.Text = "Administrator Name:";
            // 
            // ServerSubjNameTextBox2
            // 
            this.ServerSubjNameTextBox2.Location = new System.Drawing.Point(146, 136);
            this.ServerSubjNameTextBox2.Name = "ServerSubjNameTextBox2";
            this.ServerSubjNameTextBox2.Size = new System.Drawing.Size(313, 20);
            this.ServerSubjNameTextBox2.TabIndex = 5;
            this.ServerSubjNameTextBox2.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // ServerSubjNameLabel2
            // 
            this.ServerSubjNameLabel2.AutoSize = true;
            this.ServerSubjNameLabel2.Location = new System.Drawing.Point(6, 139);
            this.ServerSubjNameLabel2.Name = "ServerSubjNameLabel2";
            this.ServerSubjNameLabel2.Size = new System.Drawing.Size(111, 13);
            this.ServerSubjNameLabel2.TabIndex = 13;
            this.ServerSubjNameLabel2.Text = "Server Subject Name:";
            // 
            // VerifyCACertCheckBox2
            // 
            this.VerifyCACertCheckBox2.AutoSize = true;
            this.VerifyCACertCheckBox2.Location = new System.Drawing.Point(9, 113);
            this.VerifyCACertCheckBox2.Name = "VerifyCACertCheckBox2";
            this.VerifyCACertCheckBox2.Size = new System.Drawing.Size(136, 17);
            this.VerifyCACertCheckBox2.TabIndex = 4;
            this.VerifyCACertCheckBox2.Text = "Verify Server Certificate";
            this.VerifyCACertCheckBox2.UseVisualStyleBackColor = true;
            this.VerifyCACertCheckBox2.CheckedChanged += new System.EventHandler(this.VerifyCACertCheckBox2_CheckedChanged);
            // 
            // CACertFileBrowseButton2
            // 
            this.CACertFileBrowseButton2.Location = new System.Drawing.Point(465, 160);
            this.CACertFileBrowseButton2.Name = "CACertFileBrowseButton2";
            this.CACertFileBrowseButton2.Size = new System.Drawing.Size(75, 23);
            this.CACertFileBrowseButton2.TabIndex = 7;
            this.CACertFileBrowseButton2.Text = "Browse";
            this.CACertFileBrowseButton2.UseVisualStyleBackColor = true;
            this.CACertFileBrowseButton2.Click += new System.EventHandler(this.CACertFileBrowseButton_Click);
            // 
            // CACertFileTextBox2
            // 
            this.CACertFileTextBox2.Location = new System.Drawing.Point(146, 162);
            this.CACertFileTextBox2.Name = "CACertFileTextBox2";
            this.CACertFileTextBox2.Size = new System.Drawing.Size(313, 20);
            this.CACertFileTextBox2.TabIndex = 6;
            this.CACertFileTextBox2.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // CACertFileLabel2
            // 
            this.CACertFileLabel2.AutoSize = true;
            this.CACertFileLabel2.Location = new System.Drawing.Point(6, 165);
            this.CACertFileLabel2.Name = "CACertFileLabel2";
            this.CACertFileLabel2.Size = new System.Drawing.Size(93, 13);
            this.CACertFileLabel2.TabIndex = 9;
            this.CACertFileLabel2.Text = "CA Certificate File:";
            // 
            // RestAPIKeyTextBox2
            // 
            this.RestAPIKeyTextBox2.Location = new System.Drawing.Point(146, 78);
            this.RestAPIKeyTextBox2.Name = "RestAPIKeyTextBox2";
            this.RestAPIKeyTextBox2.Size = new System.Drawing.Size(313, 20);
            this.RestAPIKeyTextBox2.TabIndex = 3;
            this.RestAPIKeyTextBox2.UseSystemPasswordChar = true;
            this.RestAPIKeyTextBox2.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // RestAPIKeyLabel2
            // 
            this.RestAPIKeyLabel2.AutoSize = true;
            this.RestAPIKeyLabel2.Location = new System.Drawing.Point(6, 81);
            this.RestAPIKeyLabel2.Name = "RestAPIKeyLabel2";
            this.RestAPIKeyLabel2.Size = new System.Drawing.Size(73, 13);
            this.RestAPIKeyLabel2.TabIndex = 4;
            this.RestAPIKeyLabel2.Text = "Rest API Key:";
            // 
            // FACNameIPTextBox2
            // 
            this.FACNameIPTextBox2.Location = new System.Drawing.Point(146, 26);
            this.FACNameIPTextBox2.Name = "FACNameIPTextBox2";
            this.FACNameIPTextBox2.Size = new System.Drawing.Size(313, 20);
            this.FACNameIPTextBox2.TabIndex = 1;
            this.FACNameIPTextBox2.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // FACNameIPLabel2
            // 
            this.FACNameIPLabel2.AutoSize = true;
            this.FACNameIPLabel2.Location = new System.Drawing.Point(6, 29);
            this.FACNameIPLabel2.Name = "FACNameIPLabel2";
            this.FACNameIPLabel2.Size = new System.Drawing.Size(139, 13);
            this.FACNameIPLabel2.TabIndex = 0;
            this.FACNameIPLabel2.Text = "FortiAuthenticator Name/IP:";
            // 
            // AuthConfigTab
            // 
            this.AuthConfigTab.Controls.Add(this.AdminORGrpBox);
            this.AuthConfigTab.Controls.Add(this.OptionsConfBox);
            this.AuthConfigTab.Location = new System.Drawing.Point(4, 22);
            this.AuthConfigTab.Name = "AuthConfigTab";
            this.AuthConfigTab.Padding = new System.Windows.Forms.Padding(3);
            this.AuthConfigTab.Size = new System.Drawing.Size(618, 323);
            this.AuthConfigTab.TabIndex = 1;
            this.AuthConfigTab.Text = "Authentication";
            this.AuthConfigTab.UseVisualStyleBackColor = true;
            // 
            // AdminORGrpBox
            // 
            this.AdminORGrpBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.AdminORGrpBox.Controls.Add(this.AdminORList);
            this.AdminORGrpBox.Controls.Add(this.AllowAdminORCB);
            this.AdminORGrpBox.Location = new System.Drawing.Point(6, 105);
            this.AdminORGrpBox.Name = "AdminORGrpBox";
            this.AdminORGrpBox.Size = new System.Drawing.Size(606, 212);
            this.AdminORGrpBox.TabIndex = 1;
            this.AdminORGrpBox.TabStop = false;
            this.AdminORGrpBox.Text = "Administrator Override";
            // 
            // AdminORList
            // 
            this.AdminORList.AllowUserToOrderColumns = true;
            this.AdminORList.AllowUserToResizeRows = false;
            this.AdminORList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.AdminORList.BackgroundColor = System.Drawing.SystemColors.ControlLightLight;
            this.AdminORList.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.AdminORList.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Administrators});
            this.AdminORList.GridColor = System.Drawing.SystemColors.ControlLight;
            this.AdminORList.Location = new System.Drawing.Point(227, 19);
            this.AdminORList.Name = "AdminORList";
            this.AdminORList.RowHeadersVisible = false;
            this.AdminORList.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.AdminORList.Size = new System.Drawing.Size(373, 187);
            this.AdminORList.TabIndex = 1;
            this.AdminORList.CellValuePushed += new System.Windows.Forms.DataGridViewCellValueEventHandler(this.GenericSetting_Changed);
            this.AdminORList.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.AdminORList_KeyPress);
            // 
            // Administrators
            // 
            this.Administrators.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.Administrators.HeaderText = "FortiAuthenticator Override Users";
            this.Administrators.Name = "Administrators";
            // 
            // AllowAdminORCB
            // 
            this.AllowAdminORCB.AutoSize = true;
            this.AllowAdminORCB.Location = new System.Drawing.Point(7, 29);
            this.AllowAdminORCB.Name = "AllowAdminORCB";
            this.AllowAdminORCB.Size = new System.Drawing.Size(214, 17);
            this.AllowAdminORCB.TabIndex = 0;
            this.AllowAdminORCB.Text = "Allow user logins with Administrator OTP";
            this.AllowAdminORCB.UseVisualStyleBackColor = true;
            this.AllowAdminORCB.CheckedChanged += new System.EventHandler(this.AllowAdminORCB_CheckedChanged);
            // 
            // OptionsConfBox
            // 
            this.OptionsConfBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.OptionsConfBox.Controls.Add(this.RealmBasedCheckBox);
            this.OptionsConfBox.Controls.Add(this.checkPush);
            this.OptionsConfBox.Controls.Add(this.TimeoutTextBox);
            this.OptionsConfBox.Controls.Add(this.TimeoutLabel);
            this.OptionsConfBox.Controls.Add(this.RetriesTextBox);
            this.OptionsConfBox.Controls.Add(this.RetryLabel);
            this.OptionsConfBox.Location = new System.Drawing.Point(6, 14);
            this.OptionsConfBox.Name = "OptionsConfBox";
            this.OptionsConfBox.Size = new System.Drawing.Size(606, 85);
            this.OptionsConfBox.TabIndex = 0;
            this.OptionsConfBox.TabStop = false;
            this.OptionsConfBox.Text = "Options";
            // 
            // RealmBasedCheckBox
            // 
            this.RealmBasedCheckBox.AutoSize = true;
            this.RealmBasedCheckBox.Location = new System.Drawing.Point(314, 29);
            this.RealmBasedCheckBox.Name = "RealmBasedCheckBox";
            this.RealmBasedCheckBox.Size = new System.Drawing.Size(186, 17);
            this.RealmBasedCheckBox.TabIndex = 4;
            this.RealmBasedCheckBox.Text = "Use Realm-based Authentication";
            this.RealmBasedCheckBox.UseVisualStyleBackColor = true;
            this.RealmBasedCheckBox.Visible = false;
            // 
            // checkPush
            // 
            this.checkPush.AutoSize = true;
            this.checkPush.Location = new System.Drawing.Point(314, 54);
            this.checkPush.Name = "checkPush";
            this.checkPush.Size = new System.Drawing.Size(149, 17);
            this.checkPush.TabIndex = 5;
            this.checkPush.Text = "Allow Push Authentication";
            this.checkPush.UseVisualStyleBackColor = true;
            this.checkPush.CheckedChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // OfflineConfigTab
            // 
            this.OfflineConfigTab.Controls.Add(this.groupBox1);
            this.OfflineConfigTab.Controls.Add(this.cachedCredGB);
            this.OfflineConfigTab.Controls.Add(this.OfflineGB);
            this.OfflineConfigTab.Location = new System.Drawing.Point(4, 22);
            this.OfflineConfigTab.Name = "OfflineConfigTab";
            this.OfflineConfigTab.Padding = new System.Windows.Forms.Padding(3);
            this.OfflineConfigTab.Size = new System.Drawing.Size(618, 323);
            this.OfflineConfigTab.TabIndex = 4;
            this.OfflineConfigTab.Text = "Offline";
            this.OfflineConfigTab.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.OfflineRealmList);
            this.groupBox1.Location = new System.Drawing.Point(6, 197);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(606, 120);
            this.groupBox1.TabIndex = 11;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Realms for Domains";
            // 
            // OfflineRealmList
            // 
            this.OfflineRealmList.AllowUserToAddRows = false;
            this.OfflineRealmList.AllowUserToDeleteRows = false;
            this.OfflineRealmList.AllowUserToResizeRows = false;
            this.OfflineRealmList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.OfflineRealmList.BackgroundColor = System.Drawing.SystemColors.ControlLightLight;
            this.OfflineRealmList.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.OfflineRealmList.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.OfflineDomain,
            this.OfflineRealm});
            this.OfflineRealmList.GridColor = System.Drawing.SystemColors.ControlLight;
            this.OfflineRealmList.Location = new System.Drawing.Point(7, 20);
            this.OfflineRealmList.MultiSelect = false;
            this.OfflineRealmList.Name = "OfflineRealmList";
            this.OfflineRealmList.RowHeadersVisible = false;
            this.OfflineRealmList.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect;
            this.OfflineRealmList.Size = new System.Drawing.Size(593, 94);
            this.OfflineRealmList.TabIndex = 0;
            this.OfflineRealmList.CellEndEdit += new System.Windows.Forms.DataGridViewCellEventHandler(this.OfflineRealmList_CellEndEdit);
            // 
            // OfflineDomain
            // 
            this.OfflineDomain.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.OfflineDomain.HeaderText = "Domain";
            this.OfflineDomain.MaxInputLength = 255;
            this.OfflineDomain.Name = "OfflineDomain";
            this.OfflineDomain.ReadOnly = true;
            this.OfflineDomain.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            // 
            // OfflineRealm
            // 
            this.OfflineRealm.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.OfflineRealm.HeaderText = "Realm";
            this.OfflineRealm.MaxInputLength = 255;
            this.OfflineRealm.Name = "OfflineRealm";
            this.OfflineRealm.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            // 
            // cachedCredGB
            // 
            this.cachedCredGB.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cachedCredGB.Controls.Add(this.CacheCredPeriodTB);
            this.cachedCredGB.Controls.Add(this.cacheCredValidLbl);
            this.cachedCredGB.Controls.Add(this.AuthFailBlockRB);
            this.cachedCredGB.Controls.Add(this.AuthFailAllowRB);
            this.cachedCredGB.Controls.Add(this.AuthFailActionLbl);
            this.cachedCredGB.Location = new System.Drawing.Point(6, 105);
            this.cachedCredGB.Name = "cachedCredGB";
            this.cachedCredGB.Size = new System.Drawing.Size(606, 85);
            this.cachedCredGB.TabIndex = 10;
            this.cachedCredGB.TabStop = false;
            this.cachedCredGB.Text = "Cached Credentials";
            // 
            // CacheCredPeriodTB
            // 
            this.CacheCredPeriodTB.Location = new System.Drawing.Point(335, 52);
            this.CacheCredPeriodTB.Name = "CacheCredPeriodTB";
            this.CacheCredPeriodTB.Size = new System.Drawing.Size(100, 20);
            this.CacheCredPeriodTB.TabIndex = 11;
            // 
            // cacheCredValidLbl
            // 
            this.cacheCredValidLbl.AutoSize = true;
            this.cacheCredValidLbl.Location = new System.Drawing.Point(7, 55);
            this.cacheCredValidLbl.Name = "cacheCredValidLbl";
            this.cacheCredValidLbl.Size = new System.Drawing.Size(264, 13);
            this.cacheCredValidLbl.TabIndex = 10;
            this.cacheCredValidLbl.Text = "Cached Credential Validity Period (days; Unlimited = 0):";
            // 
            // AuthFailBlockRB
            // 
            this.AuthFailBlockRB.AutoSize = true;
            this.AuthFailBlockRB.Location = new System.Drawing.Point(426, 27);
            this.AuthFailBlockRB.Name = "AuthFailBlockRB";
            this.AuthFailBlockRB.Size = new System.Drawing.Size(52, 17);
            this.AuthFailBlockRB.TabIndex = 9;
            this.AuthFailBlockRB.TabStop = true;
            this.AuthFailBlockRB.Text = "Block";
            this.AuthFailBlockRB.UseVisualStyleBackColor = true;
            // 
            // AuthFailAllowRB
            // 
            this.AuthFailAllowRB.AutoSize = true;
            this.AuthFailAllowRB.Location = new System.Drawing.Point(335, 27);
            this.AuthFailAllowRB.Name = "AuthFailAllowRB";
            this.AuthFailAllowRB.Size = new System.Drawing.Size(50, 17);
            this.AuthFailAllowRB.TabIndex = 8;
            this.AuthFailAllowRB.TabStop = true;
            this.AuthFailAllowRB.Text = "Allow";
            this.AuthFailAllowRB.UseVisualStyleBackColor = true;
            this.AuthFailAllowRB.CheckedChanged += new System.EventHandler(this.AuthFailAllowRB_CheckedChanged);
            // 
            // AuthFailActionLbl
            // 
            this.AuthFailActionLbl.AutoSize = true;
            this.AuthFailActionLbl.Location = new System.Drawing.Point(6, 29);
            this.AuthFailActionLbl.Name = "AuthFailActionLbl";
            this.AuthFailActionLbl.Size = new System.Drawing.Size(294, 13);
            this.AuthFailActionLbl.TabIndex = 7;
            this.AuthFailActionLbl.Text = "Action to take on authentication failure (timeout/unavailable):";
            // 
            // OfflineGB
            // 
            this.OfflineGB.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.OfflineGB.Controls.Add(this.SharedSecretTextBox);
            this.OfflineGB.Controls.Add(this.OfflineSecretLbl);
            this.OfflineGB.Controls.Add(this.EnableOfflineCB);
            this.OfflineGB.Location = new System.Drawing.Point(6, 14);
            this.OfflineGB.Name = "OfflineGB";
            this.OfflineGB.Size = new System.Drawing.Size(606, 85);
            this.OfflineGB.TabIndex = 0;
            this.OfflineGB.TabStop = false;
            this.OfflineGB.Text = "Offline Token Validation";
            // 
            // SharedSecretTextBox
            // 
            this.SharedSecretTextBox.Location = new System.Drawing.Point(335, 52);
            this.SharedSecretTextBox.Name = "SharedSecretTextBox";
            this.SharedSecretTextBox.Size = new System.Drawing.Size(265, 20);
            this.SharedSecretTextBox.TabIndex = 4;
            this.SharedSecretTextBox.UseSystemPasswordChar = true;
            this.SharedSecretTextBox.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // OfflineSecretLbl
            // 
            this.OfflineSecretLbl.AutoSize = true;
            this.OfflineSecretLbl.Location = new System.Drawing.Point(7, 55);
            this.OfflineSecretLbl.Name = "OfflineSecretLbl";
            this.OfflineSecretLbl.Size = new System.Drawing.Size(305, 13);
            this.OfflineSecretLbl.TabIndex = 1;
            this.OfflineSecretLbl.Text = "Shared Secret for token cache - must match FortiAuthenticator:";
            // 
            // EnableOfflineCB
            // 
            this.EnableOfflineCB.AutoSize = true;
            this.EnableOfflineCB.Location = new System.Drawing.Point(6, 29);
            this.EnableOfflineCB.Name = "EnableOfflineCB";
            this.EnableOfflineCB.Size = new System.Drawing.Size(242, 17);
            this.EnableOfflineCB.TabIndex = 0;
            this.EnableOfflineCB.Text = "Enable offline token validation when available";
            this.EnableOfflineCB.UseVisualStyleBackColor = true;
            this.EnableOfflineCB.CheckedChanged += new System.EventHandler(this.EnableOfflineCB_CheckedChanged);
            // 
            // DomainConfigTab
            // 
            this.DomainConfigTab.Controls.Add(this.DefaultDomainGB);
            this.DomainConfigTab.Controls.Add(this.domainsGB);
            this.DomainConfigTab.Location = new System.Drawing.Point(4, 22);
            this.DomainConfigTab.Name = "DomainConfigTab";
            this.DomainConfigTab.Padding = new System.Windows.Forms.Padding(3);
            this.DomainConfigTab.Size = new System.Drawing.Size(618, 323);
            this.DomainConfigTab.TabIndex = 2;
            this.DomainConfigTab.Text = "Domains";
            this.DomainConfigTab.UseVisualStyleBackColor = true;
            // 
            // DefaultDomainGB
            // 
            this.DefaultDomainGB.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.DefaultDomainGB.Controls.Add(this.DDSpecificComboBox);
            this.DefaultDomainGB.Controls.Add(this.DDSpecificRB);
            this.DefaultDomainGB.Controls.Add(this.DDMostRecentRB);
            this.DefaultDomainGB.Controls.Add(this.DDNoneRB);
            this.DefaultDomainGB.Controls.Add(this.DefaultDomainLbl);
            this.DefaultDomainGB.Location = new System.Drawing.Point(6, 14);
            this.DefaultDomainGB.Name = "DefaultDomainGB";
            this.DefaultDomainGB.Size = new System.Drawing.Size(606, 61);
            this.DefaultDomainGB.TabIndex = 0;
            this.DefaultDomainGB.TabStop = false;
            this.DefaultDomainGB.Text = "Default Domain";
            // 
            // DDSpecificComboBox
            // 
            this.DDSpecificComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.DDSpecificComboBox.FormattingEnabled = true;
            this.DDSpecificComboBox.Location = new System.Drawing.Point(434, 26);
            this.DDSpecificComboBox.Name = "DDSpecificComboBox";
            this.DDSpecificComboBox.Size = new System.Drawing.Size(165, 21);
            this.DDSpecificComboBox.TabIndex = 4;
            this.DDSpecificComboBox.SelectedIndexChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // DDSpecificRB
            // 
            this.DDSpecificRB.AutoSize = true;
            this.DDSpecificRB.Location = new System.Drawing.Point(414, 29);
            this.DDSpecificRB.Name = "DDSpecificRB";
            this.DDSpecificRB.Size = new System.Drawing.Size(14, 13);
            this.DDSpecificRB.TabIndex = 3;
            this.DDSpecificRB.TabStop = true;
            this.DDSpecificRB.UseVisualStyleBackColor = true;
            this.DDSpecificRB.CheckedChanged += new System.EventHandler(this.DDRBtn_CheckedChanged);
            // 
            // DDMostRecentRB
            // 
            this.DDMostRecentRB.AutoSize = true;
            this.DDMostRecentRB.Location = new System.Drawing.Point(293, 27);
            this.DDMostRecentRB.Name = "DDMostRecentRB";
            this.DDMostRecentRB.Size = new System.Drawing.Size(86, 17);
            this.DDMostRecentRB.TabIndex = 2;
            this.DDMostRecentRB.TabStop = true;
            this.DDMostRecentRB.Text = "Most Recent";
            this.DDMostRecentRB.UseVisualStyleBackColor = true;
            this.DDMostRecentRB.CheckedChanged += new System.EventHandler(this.DDRBtn_CheckedChanged);
            // 
            // DDNoneRB
            // 
            this.DDNoneRB.AutoSize = true;
            this.DDNoneRB.Location = new System.Drawing.Point(216, 27);
            this.DDNoneRB.Name = "DDNoneRB";
            this.DDNoneRB.Size = new System.Drawing.Size(51, 17);
            this.DDNoneRB.TabIndex = 1;
            this.DDNoneRB.TabStop = true;
            this.DDNoneRB.Text = "None";
            this.DDNoneRB.UseVisualStyleBackColor = true;
            this.DDNoneRB.CheckedChanged += new System.EventHandler(this.DDRBtn_CheckedChanged);
            // 
            // DefaultDomainLbl
            // 
            this.DefaultDomainLbl.AutoSize = true;
            this.DefaultDomainLbl.Location = new System.Drawing.Point(6, 29);
            this.DefaultDomainLbl.Name = "DefaultDomainLbl";
            this.DefaultDomainLbl.Size = new System.Drawing.Size(165, 13);
            this.DefaultDomainLbl.TabIndex = 0;
            this.DefaultDomainLbl.Text = "Default Domain at Logon Screen:";
            // 
            // domainsGB
            // 
            this.domainsGB.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.domainsGB.Controls.Add(this.domSendLBtn);
            this.domainsGB.Controls.Add(this.domSendRBtn);
            this.domainsGB.Controls.Add(this.IncDomDG);
            this.domainsGB.Controls.Add(this.TFADomainsLbl);
            this.domainsGB.Controls.Add(this.AvailDomLbl);
            this.domainsGB.Controls.Add(this.AvailDomDG);
            this.domainsGB.Location = new System.Drawing.Point(6, 81);
            this.domainsGB.Name = "domainsGB";
            this.domainsGB.Size = new System.Drawing.Size(606, 236);
            this.domainsGB.TabIndex = 1;
            this.domainsGB.TabStop = false;
            this.domainsGB.Text = "Configure";
            // 
            // domSendLBtn
            // 
            this.domSendLBtn.Image = global::DalriMex.Plugin.TwoFactorAuth.Properties.Resources.arrow_left_3;
            this.domSendLBtn.Location = new System.Drawing.Point(285, 164);
            this.domSendLBtn.Name = "domSendLBtn";
            this.domSendLBtn.Size = new System.Drawing.Size(36, 34);
            this.domSendLBtn.TabIndex = 5;
            this.domSendLBtn.UseVisualStyleBackColor = true;
            this.domSendLBtn.Click += new System.EventHandler(this.domSendLBtn_Click);
            // 
            // domSendRBtn
            // 
            this.domSendRBtn.Image = global::DalriMex.Plugin.TwoFactorAuth.Properties.Resources.arrow_right_3;
            this.domSendRBtn.Location = new System.Drawing.Point(285, 112);
            this.domSendRBtn.Name = "domSendRBtn";
            this.domSendRBtn.Size = new System.Drawing.Size(36, 34);
            this.domSendRBtn.TabIndex = 4;
            this.domSendRBtn.UseVisualStyleBackColor = true;
            this.domSendRBtn.Click += new System.EventHandler(this.domSendRBtn_Click);
            // 
            // IncDomDG
            // 
            this.IncDomDG.AllowUserToAddRows = false;
            this.IncDomDG.AllowUserToDeleteRows = false;
            this.IncDomDG.AllowUserToResizeRows = false;
            this.IncDomDG.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.IncDomDG.BackgroundColor = System.Drawing.SystemColors.ControlLightLight;
            this.IncDomDG.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.IncDomDG.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Domain2});
            this.IncDomDG.GridColor = System.Drawing.SystemColors.ControlLight;
            this.IncDomDG.Location = new System.Drawing.Point(340, 45);
            this.IncDomDG.Name = "IncDomDG";
            this.IncDomDG.ReadOnly = true;
            this.IncDomDG.RowHeadersVisible = false;
            this.IncDomDG.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.IncDomDG.Size = new System.Drawing.Size(260, 185);
            this.IncDomDG.TabIndex = 3;
            // 
            // Domain2
            // 
            this.Domain2.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.Domain2.HeaderText = "Domain";
            this.Domain2.Name = "Domain2";
            this.Domain2.ReadOnly = true;
            // 
            // TFADomainsLbl
            // 
            this.TFADomainsLbl.AutoSize = true;
            this.TFADomainsLbl.Location = new System.Drawing.Point(337, 29);
            this.TFADomainsLbl.Name = "TFADomainsLbl";
            this.TFADomainsLbl.Size = new System.Drawing.Size(184, 13);
            this.TFADomainsLbl.TabIndex = 2;
            this.TFADomainsLbl.Text = "Include in Two Factor Authentication:";
            // 
            // AvailDomLbl
            // 
            this.AvailDomLbl.AutoSize = true;
            this.AvailDomLbl.Location = new System.Drawing.Point(6, 29);
            this.AvailDomLbl.Name = "AvailDomLbl";
            this.AvailDomLbl.Size = new System.Drawing.Size(97, 13);
            this.AvailDomLbl.TabIndex = 1;
            this.AvailDomLbl.Text = "Available Domains:";
            // 
            // AvailDomDG
            // 
            this.AvailDomDG.AllowUserToAddRows = false;
            this.AvailDomDG.AllowUserToDeleteRows = false;
            this.AvailDomDG.AllowUserToResizeRows = false;
            this.AvailDomDG.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.AvailDomDG.BackgroundColor = System.Drawing.SystemColors.ControlLightLight;
            this.AvailDomDG.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.AvailDomDG.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Domain});
            this.AvailDomDG.GridColor = System.Drawing.SystemColors.ControlLight;
            this.AvailDomDG.Location = new System.Drawing.Point(9, 45);
            this.AvailDomDG.Name = "AvailDomDG";
            this.AvailDomDG.ReadOnly = true;
            this.AvailDomDG.RowHeadersVisible = false;
            this.AvailDomDG.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.AvailDomDG.Size = new System.Drawing.Size(259, 185);
            this.AvailDomDG.TabIndex = 0;
            // 
            // Domain
            // 
            this.Domain.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.Domain.HeaderText = "Domain";
            this.Domain.Name = "Domain";
            this.Domain.ReadOnly = true;
            // 
            // ExemptUsersTab
            // 
            this.ExemptUsersTab.Controls.Add(this.ExemptUserGB);
            this.ExemptUsersTab.Location = new System.Drawing.Point(4, 22);
            this.ExemptUsersTab.Name = "ExemptUsersTab";
            this.ExemptUsersTab.Padding = new System.Windows.Forms.Padding(3);
            this.ExemptUsersTab.Size = new System.Drawing.Size(618, 323);
            this.ExemptUsersTab.TabIndex = 3;
            this.ExemptUsersTab.Text = "Exempt Users";
            this.ExemptUsersTab.UseVisualStyleBackColor = true;
            // 
            // ExemptUserGB
            // 
            this.ExemptUserGB.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ExemptUserGB.Controls.Add(this.lblLocalUser);
            this.ExemptUserGB.Controls.Add(this.tbLocalUser);
            this.ExemptUserGB.Controls.Add(this.UserGroupCacheTB);
            this.ExemptUserGB.Controls.Add(this.UserGroupCacheCB);
            this.ExemptUserGB.Controls.Add(this.splitContainer1);
            this.ExemptUserGB.Controls.Add(this.RmExUserBtn);
            this.ExemptUserGB.Controls.Add(this.AddExUserBtn);
            this.ExemptUserGB.Controls.Add(this.ExUserDomBrowser);
            this.ExemptUserGB.Controls.Add(this.ExUserDomLbl);
            this.ExemptUserGB.Controls.Add(this.ExUserDomDD);
            this.ExemptUserGB.Location = new System.Drawing.Point(6, 14);
            this.ExemptUserGB.Name = "ExemptUserGB";
            this.ExemptUserGB.Size = new System.Drawing.Size(606, 303);
            this.ExemptUserGB.TabIndex = 0;
            this.ExemptUserGB.TabStop = false;
            this.ExemptUserGB.Text = "User Selection";
            // 
            // lblLocalUser
            // 
            this.lblLocalUser.AutoSize = true;
            this.lblLocalUser.Location = new System.Drawing.Point(6, 60);
            this.lblLocalUser.Name = "lblLocalUser";
            this.lblLocalUser.Size = new System.Drawing.Size(60, 20);
            this.lblLocalUser.TabIndex = 2;
            this.lblLocalUser.Text = "User name:";
            this.lblLocalUser.Visible = false;
            // 
            // tbLocalUser
            // 
            this.tbLocalUser.Location = new System.Drawing.Point(70, 60);
            this.tbLocalUser.Name = "tbLocalUser";
            this.tbLocalUser.Size = new System.Drawing.Size(121, 21);
            this.tbLocalUser.TabIndex = 3;
            this.tbLocalUser.Visible = false;
            this.tbLocalUser.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // UserGroupCacheTB
            // 
            this.UserGroupCacheTB.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.UserGroupCacheTB.Location = new System.Drawing.Point(566, 278);
            this.UserGroupCacheTB.Name = "UserGroupCacheTB";
            this.UserGroupCacheTB.Size = new System.Drawing.Size(31, 20);
            this.UserGroupCacheTB.TabIndex = 9;
            this.UserGroupCacheTB.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // UserGroupCacheCB
            // 
            this.UserGroupCacheCB.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.UserGroupCacheCB.AutoSize = true;
            this.UserGroupCacheCB.Location = new System.Drawing.Point(340, 280);
            this.UserGroupCacheCB.Name = "UserGroupCacheCB";
            this.UserGroupCacheCB.Size = new System.Drawing.Size(220, 17);
            this.UserGroupCacheCB.TabIndex = 8;
            this.UserGroupCacheCB.Text = "Cache User Groups (days; Unlimited = 0):";
            this.UserGroupCacheCB.UseVisualStyleBackColor = true;
            this.UserGroupCacheCB.CheckedChanged += new System.EventHandler(this.UserGroupCacheCB_CheckedChanged);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.splitContainer1.IsSplitterFixed = true;
            this.splitContainer1.Location = new System.Drawing.Point(327, 19);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.ExUserLbl);
            this.splitContainer1.Panel1.Controls.Add(this.ExUserDG);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.ExGroupLbl);
            this.splitContainer1.Panel2.Controls.Add(this.ExGroupDG);
            this.splitContainer1.Size = new System.Drawing.Size(273, 253);
            this.splitContainer1.SplitterDistance = 130;
            this.splitContainer1.TabIndex = 7;
            // 
            // ExUserLbl
            // 
            this.ExUserLbl.AutoSize = true;
            this.ExUserLbl.Location = new System.Drawing.Point(10, 10);
            this.ExUserLbl.Name = "ExUserLbl";
            this.ExUserLbl.Size = new System.Drawing.Size(75, 13);
            this.ExUserLbl.TabIndex = 0;
            this.ExUserLbl.Text = "Exempt Users:";
            // 
            // ExUserDG
            // 
            this.ExUserDG.AllowUserToAddRows = false;
            this.ExUserDG.AllowUserToResizeColumns = false;
            this.ExUserDG.AllowUserToResizeRows = false;
            this.ExUserDG.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ExUserDG.BackgroundColor = System.Drawing.SystemColors.ControlLightLight;
            this.ExUserDG.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.ExUserDG.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.User});
            this.ExUserDG.GridColor = System.Drawing.SystemColors.ControlLight;
            this.ExUserDG.Location = new System.Drawing.Point(13, 26);
            this.ExUserDG.Name = "ExUserDG";
            this.ExUserDG.ReadOnly = true;
            this.ExUserDG.RowHeadersVisible = false;
            this.ExUserDG.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.ExUserDG.Size = new System.Drawing.Size(257, 99);
            this.ExUserDG.TabIndex = 1;
            this.ExUserDG.SelectionChanged += new System.EventHandler(this.ExUserDG_SelectionChanged);
            // 
            // User
            // 
            this.User.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.User.HeaderText = "User";
            this.User.Name = "User";
            this.User.ReadOnly = true;
            // 
            // ExGroupLbl
            // 
            this.ExGroupLbl.AutoSize = true;
            this.ExGroupLbl.Location = new System.Drawing.Point(10, 1);
            this.ExGroupLbl.Name = "ExGroupLbl";
            this.ExGroupLbl.Size = new System.Drawing.Size(82, 13);
            this.ExGroupLbl.TabIndex = 7;
            this.ExGroupLbl.Text = "Exempt Groups:";
            // 
            // ExGroupDG
            // 
            this.ExGroupDG.AllowUserToAddRows = false;
            this.ExGroupDG.AllowUserToResizeColumns = false;
            this.ExGroupDG.AllowUserToResizeRows = false;
            this.ExGroupDG.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ExGroupDG.BackgroundColor = System.Drawing.SystemColors.ControlLightLight;
            this.ExGroupDG.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.ExGroupDG.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Group});
            this.ExGroupDG.GridColor = System.Drawing.SystemColors.ControlLight;
            this.ExGroupDG.Location = new System.Drawing.Point(13, 17);
            this.ExGroupDG.Name = "ExGroupDG";
            this.ExGroupDG.ReadOnly = true;
            this.ExGroupDG.RowHeadersVisible = false;
            this.ExGroupDG.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.ExGroupDG.Size = new System.Drawing.Size(257, 99);
            this.ExGroupDG.TabIndex = 8;
            this.ExGroupDG.SelectionChanged += new System.EventHandler(this.ExGroupDG_SelectionChanged);
            // 
            // Group
            // 
            this.Group.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.Group.HeaderText = "Group";
            this.Group.Name = "Group";
            this.Group.ReadOnly = true;
            // 
            // RmExUserBtn
            // 
            this.RmExUserBtn.Image = global::DalriMex.Plugin.TwoFactorAuth.Properties.Resources.arrow_left_3;
            this.RmExUserBtn.Location = new System.Drawing.Point(285, 164);
            this.RmExUserBtn.Name = "RmExUserBtn";
            this.RmExUserBtn.Size = new System.Drawing.Size(36, 34);
            this.RmExUserBtn.TabIndex = 6;
            this.RmExUserBtn.UseVisualStyleBackColor = true;
            this.RmExUserBtn.Click += new System.EventHandler(this.RmExUserBtn_Click);
            // 
            // AddExUserBtn
            // 
            this.AddExUserBtn.Image = global::DalriMex.Plugin.TwoFactorAuth.Properties.Resources.arrow_right_3;
            this.AddExUserBtn.Location = new System.Drawing.Point(285, 112);
            this.AddExUserBtn.Name = "AddExUserBtn";
            this.AddExUserBtn.Size = new System.Drawing.Size(36, 34);
            this.AddExUserBtn.TabIndex = 5;
            this.AddExUserBtn.UseVisualStyleBackColor = true;
            this.AddExUserBtn.Click += new System.EventHandler(this.AddExUserBtn_Click);
            // 
            // ExUserDomBrowser
            // 
            this.ExUserDomBrowser.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.ExUserDomBrowser.Location = new System.Drawing.Point(9, 53);
            this.ExUserDomBrowser.Name = "ExUserDomBrowser";
            this.ExUserDomBrowser.SelectedNodes = ((System.Collections.Generic.List<System.Windows.Forms.TreeNode>)(resources.GetObject("ExUserDomBrowser.SelectedNodes")));
            this.ExUserDomBrowser.Size = new System.Drawing.Size(259, 244);
            this.ExUserDomBrowser.TabIndex = 2;
            this.ExUserDomBrowser.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.ExUserDomBrowser_AfterExpand);
            // 
            // ExUserDomLbl
            // 
            this.ExUserDomLbl.AutoSize = true;
            this.ExUserDomLbl.Location = new System.Drawing.Point(6, 29);
            this.ExUserDomLbl.Name = "ExUserDomLbl";
            this.ExUserDomLbl.Size = new System.Drawing.Size(46, 13);
            this.ExUserDomLbl.TabIndex = 1;
            this.ExUserDomLbl.Text = "Domain:";
            // 
            // ExUserDomDD
            // 
            this.ExUserDomDD.FormattingEnabled = true;
            this.ExUserDomDD.Location = new System.Drawing.Point(70, 26);
            this.ExUserDomDD.Name = "ExUserDomDD";
            this.ExUserDomDD.Size = new System.Drawing.Size(121, 21);
            this.ExUserDomDD.TabIndex = 0;
            this.ExUserDomDD.SelectedIndexChanged += new System.EventHandler(this.ExUserDomDD_SelectedIndexChanged);
            // 
            // applyButton
            // 
            this.applyButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.applyButton.Location = new System.Drawing.Point(559, 367);
            this.applyButton.Name = "applyButton";
            this.applyButton.Size = new System.Drawing.Size(75, 23);
            this.applyButton.TabIndex = 10;
            this.applyButton.Text = "Apply";
            this.applyButton.UseVisualStyleBackColor = true;
            this.applyButton.Click += new System.EventHandler(this.applyButton_Click);
            // 
            // Configuration
            // 
            this.AcceptButton = this.saveButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(650, 402);
            this.Controls.Add(this.applyButton);
            this.Controls.Add(this.TFAConfigTabControl);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.saveButton);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Configuration";
            this.Text = "Two Factor Authentication Configuration";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Configuration_FormClosed);
            this.FACConfigGroupBox.ResumeLayout(false);
            this.FACConfigGroupBox.PerformLayout();
            this.TFAConfigTabControl.ResumeLayout(false);
            this.FACConfigTab.ResumeLayout(false);
            this.FACConfigTab.PerformLayout();
            this.InnerFACConfigTabControl.ResumeLayout(false);
            this.SecondaryFacTabPage.ResumeLayout(false);
            this.FACConfigGroupBox2.ResumeLayout(false);
            this.FACConfigGroupBox2.PerformLayout();
            this.AuthConfigTab.ResumeLayout(false);
            this.AdminORGrpBox.ResumeLayout(false);
            this.AdminORGrpBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.AdminORList)).EndInit();
            this.OptionsConfBox.ResumeLayout(false);
            this.OptionsConfBox.PerformLayout();
            this.OfflineConfigTab.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.OfflineRealmList)).EndInit();
            this.cachedCredGB.ResumeLayout(false);
            this.cachedCredGB.PerformLayout();
            this.OfflineGB.ResumeLayout(false);
            this.OfflineGB.PerformLayout();
            this.DomainConfigTab.ResumeLayout(false);
            this.DefaultDomainGB.ResumeLayout(false);
            this.DefaultDomainGB.PerformLayout();
            this.domainsGB.ResumeLayout(false);
            this.domainsGB.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.IncDomDG)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.AvailDomDG)).EndInit();
            this.ExemptUsersTab.ResumeLayout(false);
            this.ExemptUserGB.ResumeLayout(false);
            this.ExemptUserGB.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.ExUserDG)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ExGroupDG)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

    }
}
