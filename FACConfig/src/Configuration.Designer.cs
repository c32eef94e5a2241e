namespace FAC_Config
{
    partial class Configuration
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Configuration));
            this.ExUserDomLbl = new System.Windows.Forms.Label();
            this.AuthFailBlockRB = new System.Windows.Forms.RadioButton();
            this.AuthFailAllowRB = new System.Windows.Forms.RadioButton();
            this.AuthFailActionLbl = new System.Windows.Forms.Label();
            this.DomainConfigTab = new System.Windows.Forms.TabPage();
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
            this.RmExUserBtn = new System.Windows.Forms.Button();
            this.AddExUserBtn = new System.Windows.Forms.Button();
            this.ExUserDG = new System.Windows.Forms.DataGridView();
            this.User = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ExUserLbl = new System.Windows.Forms.Label();
            this.ExUserDomBrowser = new System.Windows.Forms.TreeView();
            this.ExUserDomDD = new System.Windows.Forms.ComboBox();
            this.cancelButton = new System.Windows.Forms.Button();
            this.okButton = new System.Windows.Forms.Button();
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
            this.TimeoutTextBox = new System.Windows.Forms.TextBox();
            this.TimeoutLabel = new System.Windows.Forms.Label();
            this.RetriesTextBox = new System.Windows.Forms.TextBox();
            this.RetryLabel = new System.Windows.Forms.Label();
            this.OptionsConfBox = new System.Windows.Forms.GroupBox();
            this.PushTimeoutTextBox = new System.Windows.Forms.TextBox();
            this.PushTimeoutLabel = new System.Windows.Forms.Label();
            this.RealmBasedCheckBox = new System.Windows.Forms.CheckBox();
            this.NoTokenPanel = new System.Windows.Forms.Panel();
            this.AuthNoTokenAllowRB = new System.Windows.Forms.RadioButton();
            this.AuthNoTokenBlockRB = new System.Windows.Forms.RadioButton();
            this.AuthFailPanel = new System.Windows.Forms.Panel();
            this.AuthNoTokenActionLbl = new System.Windows.Forms.Label();
            this.TFAConfigTabControl = new System.Windows.Forms.TabControl();
            this.FACConfigTab = new System.Windows.Forms.TabPage();
            this.WebConfigGroupBox = new System.Windows.Forms.GroupBox();
            this.IntOWANameIPTextBox = new System.Windows.Forms.TextBox();
            this.IntOWANameIPLabel = new System.Windows.Forms.Label();
            this.ExchangeVerLabel = new System.Windows.Forms.Label();
            this.ExchangeVerComboBox = new System.Windows.Forms.ComboBox();
            this.Login2faPathTextBox = new System.Windows.Forms.TextBox();
            this.OWAPathTextBox = new System.Windows.Forms.TextBox();
            this.PubOWANameIPTextBox = new System.Windows.Forms.TextBox();
            this.Login2faPathLabel = new System.Windows.Forms.Label();
            this.OWAPathLabel = new System.Windows.Forms.Label();
            this.PubOWANameIPLabel = new System.Windows.Forms.Label();
            this.AuthConfigTab = new System.Windows.Forms.TabPage();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.DomainRealmList = new System.Windows.Forms.DataGridView();
            this.columnDomain = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.columnRealm = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Disable2FABox = new System.Windows.Forms.GroupBox();
            this.tbTestIP = new System.Windows.Forms.TextBox();
            this.rbDisable2FA_No = new System.Windows.Forms.RadioButton();
            this.rbDisable2FA_ExceptTest = new System.Windows.Forms.RadioButton();
            this.rbDisable2FA_All = new System.Windows.Forms.RadioButton();
            this.applyButton = new System.Windows.Forms.Button();
            this.cbHideOTP = new System.Windows.Forms.CheckBox();
            this.DomainConfigTab.SuspendLayout();
            this.domainsGB.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.IncDomDG)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.AvailDomDG)).BeginInit();
            this.ExemptUsersTab.SuspendLayout();
            this.ExemptUserGB.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ExUserDG)).BeginInit();
            this.FACConfigGroupBox.SuspendLayout();
            this.OptionsConfBox.SuspendLayout();
            this.NoTokenPanel.SuspendLayout();
            this.AuthFailPanel.SuspendLayout();
            this.TFAConfigTabControl.SuspendLayout();
            this.FACConfigTab.SuspendLayout();
            this.WebConfigGroupBox.SuspendLayout();
            this.AuthConfigTab.SuspendLayout();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.DomainRealmList)).BeginInit();
            this.Disable2FABox.SuspendLayout();
            this.SuspendLayout();
            // 
            // ExUserDomLbl
            // 
            this.ExUserDomLbl.AutoSize = true;
            this.ExUserDomLbl.Location = new System.Drawing.Point(9, 45);
            this.ExUserDomLbl.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.ExUserDomLbl.Name = "ExUserDomLbl";
            this.ExUserDomLbl.Size = new System.Drawing.Size(68, 20);
            this.ExUserDomLbl.TabIndex = 1;
            this.ExUserDomLbl.Text = "Domain:";
            // 
            // AuthFailBlockRB
            // 
            this.AuthFailBlockRB.AutoSize = true;
            this.AuthFailBlockRB.Location = new System.Drawing.Point(142, 5);
            this.AuthFailBlockRB.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.AuthFailBlockRB.Name = "AuthFailBlockRB";
            this.AuthFailBlockRB.Size = new System.Drawing.Size(73, 24);
            this.AuthFailBlockRB.TabIndex = 1;
            this.AuthFailBlockRB.TabStop = true;
            this.AuthFailBlockRB.Text = "Block";
            this.AuthFailBlockRB.UseVisualStyleBackColor = true;
            // 
            // AuthFailAllowRB
            // 
            this.AuthFailAllowRB.AutoSize = true;
            this.AuthFailAllowRB.Location = new System.Drawing.Point(10, 5);
            this.AuthFailAllowRB.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.AuthFailAllowRB.Name = "AuthFailAllowRB";
            this.AuthFailAllowRB.Size = new System.Drawing.Size(71, 24);
            this.AuthFailAllowRB.TabIndex = 0;
            this.AuthFailAllowRB.TabStop = true;
            this.AuthFailAllowRB.Text = "Allow";
            this.AuthFailAllowRB.UseVisualStyleBackColor = true;
            this.AuthFailAllowRB.CheckedChanged += new System.EventHandler(this.AuthFailAllowRB_CheckedChanged);
            // 
            // AuthFailActionLbl
            // 
            this.AuthFailActionLbl.AutoSize = true;
            this.AuthFailActionLbl.Location = new System.Drawing.Point(9, 103);
            this.AuthFailActionLbl.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.AuthFailActionLbl.Name = "AuthFailActionLbl";
            this.AuthFailActionLbl.Size = new System.Drawing.Size(435, 20);
            this.AuthFailActionLbl.TabIndex = 5;
            this.AuthFailActionLbl.Text = "Action to take on authentication failure (timeout/unavailable):";
            // 
            // DomainConfigTab
            // 
            this.DomainConfigTab.Controls.Add(this.domainsGB);
            this.DomainConfigTab.Location = new System.Drawing.Point(4, 29);
            this.DomainConfigTab.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.DomainConfigTab.Name = "DomainConfigTab";
            this.DomainConfigTab.Padding = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.DomainConfigTab.Size = new System.Drawing.Size(931, 549);
            this.DomainConfigTab.TabIndex = 2;
            this.DomainConfigTab.Text = "Domains";
            this.DomainConfigTab.UseVisualStyleBackColor = true;
            // 
            // domainsGB
            // 
            this.domainsGB.Controls.Add(this.domSendLBtn);
            this.domainsGB.Controls.Add(this.domSendRBtn);
            this.domainsGB.Controls.Add(this.IncDomDG);
            this.domainsGB.Controls.Add(this.TFADomainsLbl);
            this.domainsGB.Controls.Add(this.AvailDomLbl);
            this.domainsGB.Controls.Add(this.AvailDomDG);
            this.domainsGB.Location = new System.Drawing.Point(9, 22);
            this.domainsGB.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.domainsGB.Name = "domainsGB";
            this.domainsGB.Padding = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.domainsGB.Size = new System.Drawing.Size(909, 466);
            this.domainsGB.TabIndex = 0;
            this.domainsGB.TabStop = false;
            this.domainsGB.Text = "Configure";
            // 
            // domSendLBtn
            // 
            this.domSendLBtn.Image = global::FAC_Config.Properties.Resources.arrow_left_3;
            this.domSendLBtn.Location = new System.Drawing.Point(428, 252);
            this.domSendLBtn.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.domSendLBtn.Name = "domSendLBtn";
            this.domSendLBtn.Size = new System.Drawing.Size(54, 52);
            this.domSendLBtn.TabIndex = 3;
            this.domSendLBtn.UseVisualStyleBackColor = true;
            this.domSendLBtn.Click += new System.EventHandler(this.domSendLBtn_Click);
            // 
            // domSendRBtn
            // 
            this.domSendRBtn.Image = global::FAC_Config.Properties.Resources.arrow_right_3;
            this.domSendRBtn.Location = new System.Drawing.Point(428, 172);
            this.domSendRBtn.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.domSendRBtn.Name = "domSendRBtn";
            this.domSendRBtn.Size = new System.Drawing.Size(54, 52);
            this.domSendRBtn.TabIndex = 2;
            this.domSendRBtn.UseVisualStyleBackColor = true;
            this.domSendRBtn.Click += new System.EventHandler(this.domSendRBtn_Click);
            // 
            // IncDomDG
            // 
            this.IncDomDG.AllowUserToAddRows = false;
            this.IncDomDG.AllowUserToDeleteRows = false;
            this.IncDomDG.BackgroundColor = System.Drawing.SystemColors.ControlLightLight;
            this.IncDomDG.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.IncDomDG.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Domain2});
            this.IncDomDG.GridColor = System.Drawing.SystemColors.ControlLight;
            this.IncDomDG.Location = new System.Drawing.Point(510, 69);
            this.IncDomDG.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.IncDomDG.Name = "IncDomDG";
            this.IncDomDG.ReadOnly = true;
            this.IncDomDG.RowHeadersVisible = false;
            this.IncDomDG.RowHeadersWidth = 62;
            this.IncDomDG.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.IncDomDG.Size = new System.Drawing.Size(390, 388);
            this.IncDomDG.TabIndex = 4;
            // 
            // Domain2
            // 
            this.Domain2.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.Domain2.HeaderText = "Domain";
            this.Domain2.MinimumWidth = 8;
            this.Domain2.Name = "Domain2";
            this.Domain2.ReadOnly = true;
            // 
            // TFADomainsLbl
            // 
            this.TFADomainsLbl.AutoSize = true;
            this.TFADomainsLbl.Location = new System.Drawing.Point(506, 45);
            this.TFADomainsLbl.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.TFADomainsLbl.Name = "TFADomainsLbl";
            this.TFADomainsLbl.Size = new System.Drawing.Size(271, 20);
            this.TFADomainsLbl.TabIndex = 2;
            this.TFADomainsLbl.Text = "Include in Two Factor Authentication:";
            // 
            // AvailDomLbl
            // 
            this.AvailDomLbl.AutoSize = true;
            this.AvailDomLbl.Location = new System.Drawing.Point(9, 45);
            this.AvailDomLbl.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.AvailDomLbl.Name = "AvailDomLbl";
            this.AvailDomLbl.Size = new System.Drawing.Size(143, 20);
            this.AvailDomLbl.TabIndex = 1;
            this.AvailDomLbl.Text = "Available Domains:";
            // 
            // AvailDomDG
            // 
            this.AvailDomDG.AllowUserToAddRows = false;
            this.AvailDomDG.AllowUserToDeleteRows = false;
            this.AvailDomDG.BackgroundColor = System.Drawing.SystemColors.ControlLightLight;
            this.AvailDomDG.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.AvailDomDG.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Domain});
            this.AvailDomDG.GridColor = System.Drawing.SystemColors.ControlLight;
            this.AvailDomDG.Location = new System.Drawing.Point(14, 69);
            this.AvailDomDG.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.AvailDomDG.Name = "AvailDomDG";
            this.AvailDomDG.ReadOnly = true;
            this.AvailDomDG.RowHeadersVisible = false;
            this.AvailDomDG.RowHeadersWidth = 62;
            this.AvailDomDG.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.AvailDomDG.Size = new System.Drawing.Size(388, 388);
            this.AvailDomDG.TabIndex = 1;
            // 
            // Domain
            // 
            this.Domain.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.Domain.HeaderText = "Domain";
            this.Domain.MinimumWidth = 8;
            this.Domain.Name = "Domain";
            this.Domain.ReadOnly = true;
            // 
            // ExemptUsersTab
            // 
            this.ExemptUsersTab.Controls.Add(this.ExemptUserGB);
            this.ExemptUsersTab.Location = new System.Drawing.Point(4, 29);
            this.ExemptUsersTab.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.ExemptUsersTab.Name = "ExemptUsersTab";
            this.ExemptUsersTab.Padding = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.ExemptUsersTab.Size = new System.Drawing.Size(931, 549);
            this.ExemptUsersTab.TabIndex = 3;
            this.ExemptUsersTab.Text = "Exempt Users";
            this.ExemptUsersTab.UseVisualStyleBackColor = true;
            // 
            // ExemptUserGB
            // 
            this.ExemptUserGB.Controls.Add(this.RmExUserBtn);
            this.ExemptUserGB.Controls.Add(this.AddExUserBtn);
            this.ExemptUserGB.Controls.Add(this.ExUserDG);
            this.ExemptUserGB.Controls.Add(this.ExUserLbl);
            this.ExemptUserGB.Controls.Add(this.ExUserDomBrowser);
            this.ExemptUserGB.Controls.Add(this.ExUserDomLbl);
            this.ExemptUserGB.Controls.Add(this.ExUserDomDD);
            this.ExemptUserGB.Location = new System.Drawing.Point(9, 22);
            this.ExemptUserGB.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.ExemptUserGB.Name = "ExemptUserGB";
            this.ExemptUserGB.Padding = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.ExemptUserGB.Size = new System.Drawing.Size(909, 466);
            this.ExemptUserGB.TabIndex = 0;
            this.ExemptUserGB.TabStop = false;
            this.ExemptUserGB.Text = "User Selection";
            // 
            // RmExUserBtn
            // 
            this.RmExUserBtn.Image = global::FAC_Config.Properties.Resources.arrow_left_3;
            this.RmExUserBtn.Location = new System.Drawing.Point(428, 252);
            this.RmExUserBtn.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.RmExUserBtn.Name = "RmExUserBtn";
            this.RmExUserBtn.Size = new System.Drawing.Size(54, 52);
            this.RmExUserBtn.TabIndex = 4;
            this.RmExUserBtn.UseVisualStyleBackColor = true;
            this.RmExUserBtn.Click += new System.EventHandler(this.RmExUserBtn_Click);
            // 
            // AddExUserBtn
            // 
            this.AddExUserBtn.Image = global::FAC_Config.Properties.Resources.arrow_right_3;
            this.AddExUserBtn.Location = new System.Drawing.Point(428, 172);
            this.AddExUserBtn.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.AddExUserBtn.Name = "AddExUserBtn";
            this.AddExUserBtn.Size = new System.Drawing.Size(54, 52);
            this.AddExUserBtn.TabIndex = 3;
            this.AddExUserBtn.UseVisualStyleBackColor = true;
            this.AddExUserBtn.Click += new System.EventHandler(this.AddExUserBtn_Click);
            // 
            // ExUserDG
            // 
            this.ExUserDG.AllowUserToAddRows = false;
            this.ExUserDG.BackgroundColor = System.Drawing.SystemColors.ControlLightLight;
            this.ExUserDG.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.ExUserDG.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.User});
            this.ExUserDG.GridColor = System.Drawing.SystemColors.ControlLight;
            this.ExUserDG.Location = new System.Drawing.Point(513, 82);
            this.ExUserDG.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.ExUserDG.Name = "ExUserDG";
            this.ExUserDG.ReadOnly = true;
            this.ExUserDG.RowHeadersVisible = false;
            this.ExUserDG.RowHeadersWidth = 62;
            this.ExUserDG.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.ExUserDG.Size = new System.Drawing.Size(387, 375);
            this.ExUserDG.TabIndex = 5;
            // 
            // User
            // 
            this.User.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.User.HeaderText = "User";
            this.User.MinimumWidth = 8;
            this.User.Name = "User";
            this.User.ReadOnly = true;
            // 
            // ExUserLbl
            // 
            this.ExUserLbl.AutoSize = true;
            this.ExUserLbl.Location = new System.Drawing.Point(508, 45);
            this.ExUserLbl.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.ExUserLbl.Name = "ExUserLbl";
            this.ExUserLbl.Size = new System.Drawing.Size(113, 20);
            this.ExUserLbl.TabIndex = 3;
            this.ExUserLbl.Text = "Exempt Users:";
            // 
            // ExUserDomBrowser
            // 
            this.ExUserDomBrowser.Location = new System.Drawing.Point(14, 82);
            this.ExUserDomBrowser.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.ExUserDomBrowser.Name = "ExUserDomBrowser";
            this.ExUserDomBrowser.Size = new System.Drawing.Size(386, 373);
            this.ExUserDomBrowser.TabIndex = 2;
            // 
            // ExUserDomDD
            // 
            this.ExUserDomDD.FormattingEnabled = true;
            this.ExUserDomDD.Location = new System.Drawing.Point(87, 40);
            this.ExUserDomDD.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.ExUserDomDD.Name = "ExUserDomDD";
            this.ExUserDomDD.Size = new System.Drawing.Size(180, 28);
            this.ExUserDomDD.TabIndex = 1;
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(717, 609);
            this.cancelButton.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(112, 35);
            this.cancelButton.TabIndex = 2;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(596, 609);
            this.okButton.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(112, 35);
            this.okButton.TabIndex = 1;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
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
            this.FACConfigGroupBox.Location = new System.Drawing.Point(9, 22);
            this.FACConfigGroupBox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.FACConfigGroupBox.Name = "FACConfigGroupBox";
            this.FACConfigGroupBox.Padding = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.FACConfigGroupBox.Size = new System.Drawing.Size(909, 298);
            this.FACConfigGroupBox.TabIndex = 5;
            this.FACConfigGroupBox.TabStop = false;
            this.FACConfigGroupBox.Text = "FortiAuthenticator Configuration";
            // 
            // FACAdminTB
            // 
            this.FACAdminTB.Location = new System.Drawing.Point(219, 80);
            this.FACAdminTB.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.FACAdminTB.Name = "FACAdminTB";
            this.FACAdminTB.Size = new System.Drawing.Size(468, 26);
            this.FACAdminTB.TabIndex = 2;
            this.FACAdminTB.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // FACAdminLbl
            // 
            this.FACAdminLbl.AutoSize = true;
            this.FACAdminLbl.Location = new System.Drawing.Point(9, 85);
            this.FACAdminLbl.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.FACAdminLbl.Name = "FACAdminLbl";
            this.FACAdminLbl.Size = new System.Drawing.Size(153, 20);
            this.FACAdminLbl.TabIndex = 15;
            this.FACAdminLbl.Text = "Administrator Name:";
            // 
            // ServerSubjNameTextBox
            // 
            this.ServerSubjNameTextBox.Location = new System.Drawing.Point(219, 209);
            this.ServerSubjNameTextBox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.ServerSubjNameTextBox.Name = "ServerSubjNameTextBox";
            this.ServerSubjNameTextBox.Size = new System.Drawing.Size(468, 26);
            this.ServerSubjNameTextBox.TabIndex = 5;
            this.ServerSubjNameTextBox.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // ServerSubjNameLabel
            // 
            this.ServerSubjNameLabel.AutoSize = true;
            this.ServerSubjNameLabel.Location = new System.Drawing.Point(9, 214);
            this.ServerSubjNameLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.ServerSubjNameLabel.Name = "ServerSubjNameLabel";
            this.ServerSubjNameLabel.Size = new System.Drawing.Size(163, 20);
            this.ServerSubjNameLabel.TabIndex = 13;
            this.ServerSubjNameLabel.Text = "Server Subject Name:";
            // 
            // VerifyCACertCheckBox
            // 
            this.VerifyCACertCheckBox.AutoSize = true;
            this.VerifyCACertCheckBox.Location = new System.Drawing.Point(14, 174);
            this.VerifyCACertCheckBox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.VerifyCACertCheckBox.Name = "VerifyCACertCheckBox";
            this.VerifyCACertCheckBox.Size = new System.Drawing.Size(201, 24);
            this.VerifyCACertCheckBox.TabIndex = 4;
            this.VerifyCACertCheckBox.Text = "Verify Server Certificate";
            this.VerifyCACertCheckBox.UseVisualStyleBackColor = true;
            this.VerifyCACertCheckBox.CheckedChanged += new System.EventHandler(this.VerifyCACertCheckBox_CheckedChanged);
            // 
            // CACertFileBrowseButton
            // 
            this.CACertFileBrowseButton.Location = new System.Drawing.Point(698, 246);
            this.CACertFileBrowseButton.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.CACertFileBrowseButton.Name = "CACertFileBrowseButton";
            this.CACertFileBrowseButton.Size = new System.Drawing.Size(112, 35);
            this.CACertFileBrowseButton.TabIndex = 7;
            this.CACertFileBrowseButton.Text = "Browse";
            this.CACertFileBrowseButton.UseVisualStyleBackColor = true;
            this.CACertFileBrowseButton.Click += new System.EventHandler(this.CACertFileBrowseButton_Click);
            // 
            // CACertFileTextBox
            // 
            this.CACertFileTextBox.Location = new System.Drawing.Point(219, 249);
            this.CACertFileTextBox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.CACertFileTextBox.Name = "CACertFileTextBox";
            this.CACertFileTextBox.Size = new System.Drawing.Size(468, 26);
            this.CACertFileTextBox.TabIndex = 6;
            this.CACertFileTextBox.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // CACertFileLabel
            // 
            this.CACertFileLabel.AutoSize = true;
            this.CACertFileLabel.Location = new System.Drawing.Point(9, 254);
            this.CACertFileLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.CACertFileLabel.Name = "CACertFileLabel";
            this.CACertFileLabel.Size = new System.Drawing.Size(140, 20);
            this.CACertFileLabel.TabIndex = 9;
            this.CACertFileLabel.Text = "CA Certificate File:";
            // 
            // RestAPIKeyTextBox
            // 
            this.RestAPIKeyTextBox.Location = new System.Drawing.Point(219, 120);
            this.RestAPIKeyTextBox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.RestAPIKeyTextBox.Name = "RestAPIKeyTextBox";
            this.RestAPIKeyTextBox.Size = new System.Drawing.Size(468, 26);
            this.RestAPIKeyTextBox.TabIndex = 3;
            this.RestAPIKeyTextBox.UseSystemPasswordChar = true;
            this.RestAPIKeyTextBox.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // RestAPIKeyLabel
            // 
            this.RestAPIKeyLabel.AutoSize = true;
            this.RestAPIKeyLabel.Location = new System.Drawing.Point(9, 125);
            this.RestAPIKeyLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.RestAPIKeyLabel.Name = "RestAPIKeyLabel";
            this.RestAPIKeyLabel.Size = new System.Drawing.Size(107, 20);
            this.RestAPIKeyLabel.TabIndex = 4;
            this.RestAPIKeyLabel.Text = "Rest API Key:";
            // 
            // FACNameIPTextBox
            // 
            this.FACNameIPTextBox.Location = new System.Drawing.Point(219, 40);
            this.FACNameIPTextBox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.FACNameIPTextBox.Name = "FACNameIPTextBox";
            this.FACNameIPTextBox.Size = new System.Drawing.Size(468, 26);
            this.FACNameIPTextBox.TabIndex = 1;
            this.FACNameIPTextBox.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // FACNameIPLabel
            // 
            this.FACNameIPLabel.AutoSize = true;
            this.FACNameIPLabel.Location = new System.Drawing.Point(9, 45);
            this.FACNameIPLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.FACNameIPLabel.Name = "FACNameIPLabel";
            this.FACNameIPLabel.Size = new System.Drawing.Size(206, 20);
            this.FACNameIPLabel.TabIndex = 0;
            this.FACNameIPLabel.Text = "FortiAuthenticator Name/IP:";
            // 
            // TimeoutTextBox
            // 
            this.TimeoutTextBox.Location = new System.Drawing.Point(226, 26);
            this.TimeoutTextBox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.TimeoutTextBox.Name = "TimeoutTextBox";
            this.TimeoutTextBox.Size = new System.Drawing.Size(148, 26);
            this.TimeoutTextBox.TabIndex = 1;
            this.TimeoutTextBox.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // TimeoutLabel
            // 
            this.TimeoutLabel.AutoSize = true;
            this.TimeoutLabel.Location = new System.Drawing.Point(8, 31);
            this.TimeoutLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.TimeoutLabel.Name = "TimeoutLabel";
            this.TimeoutLabel.Size = new System.Drawing.Size(92, 20);
            this.TimeoutLabel.TabIndex = 0;
            this.TimeoutLabel.Text = "Timeout (s):";
            // 
            // RetriesTextBox
            // 
            this.RetriesTextBox.Location = new System.Drawing.Point(226, 62);
            this.RetriesTextBox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.RetriesTextBox.Name = "RetriesTextBox";
            this.RetriesTextBox.Size = new System.Drawing.Size(148, 26);
            this.RetriesTextBox.TabIndex = 3;
            this.RetriesTextBox.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // RetryLabel
            // 
            this.RetryLabel.AutoSize = true;
            this.RetryLabel.Location = new System.Drawing.Point(9, 66);
            this.RetryLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.RetryLabel.Name = "RetryLabel";
            this.RetryLabel.Size = new System.Drawing.Size(64, 20);
            this.RetryLabel.TabIndex = 2;
            this.RetryLabel.Text = "Retries:";
            // 
            // OptionsConfBox
            // 
            this.OptionsConfBox.Controls.Add(this.cbHideOTP);
            this.OptionsConfBox.Controls.Add(this.PushTimeoutTextBox);
            this.OptionsConfBox.Controls.Add(this.PushTimeoutLabel);
            this.OptionsConfBox.Controls.Add(this.RealmBasedCheckBox);
            this.OptionsConfBox.Controls.Add(this.NoTokenPanel);
            this.OptionsConfBox.Controls.Add(this.AuthFailPanel);
            this.OptionsConfBox.Controls.Add(this.AuthNoTokenActionLbl);
            this.OptionsConfBox.Controls.Add(this.TimeoutTextBox);
            this.OptionsConfBox.Controls.Add(this.TimeoutLabel);
            this.OptionsConfBox.Controls.Add(this.RetriesTextBox);
            this.OptionsConfBox.Controls.Add(this.RetryLabel);
            this.OptionsConfBox.Controls.Add(this.AuthFailActionLbl);
            this.OptionsConfBox.Location = new System.Drawing.Point(9, 5);
            this.OptionsConfBox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.OptionsConfBox.Name = "OptionsConfBox";
            this.OptionsConfBox.Padding = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.OptionsConfBox.Size = new System.Drawing.Size(909, 172);
            this.OptionsConfBox.TabIndex = 0;
            this.OptionsConfBox.TabStop = false;
            this.OptionsConfBox.Text = "Options";
            // 
            // PushTimeoutTextBox
            // 
            this.PushTimeoutTextBox.Location = new System.Drawing.Point(704, 62);
            this.PushTimeoutTextBox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.PushTimeoutTextBox.Name = "PushTimeoutTextBox";
            this.PushTimeoutTextBox.Size = new System.Drawing.Size(148, 26);
            this.PushTimeoutTextBox.TabIndex = 14;
            this.PushTimeoutTextBox.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // PushTimeoutLabel
            // 
            this.PushTimeoutLabel.AutoSize = true;
            this.PushTimeoutLabel.Location = new System.Drawing.Point(484, 66);
            this.PushTimeoutLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.PushTimeoutLabel.Name = "PushTimeoutLabel";
            this.PushTimeoutLabel.Size = new System.Drawing.Size(132, 20);
            this.PushTimeoutLabel.TabIndex = 13;
            this.PushTimeoutLabel.Text = "Push Timeout (s):";
            // 
            // RealmBasedCheckBox
            // 
            this.RealmBasedCheckBox.AutoSize = true;
            this.RealmBasedCheckBox.Location = new System.Drawing.Point(237, 5);
            this.RealmBasedCheckBox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.RealmBasedCheckBox.Name = "RealmBasedCheckBox";
            this.RealmBasedCheckBox.Size = new System.Drawing.Size(270, 24);
            this.RealmBasedCheckBox.TabIndex = 4;
            this.RealmBasedCheckBox.Text = "Use Realm-based Authentication";
            this.RealmBasedCheckBox.UseVisualStyleBackColor = true;
            this.RealmBasedCheckBox.Visible = false;
            this.RealmBasedCheckBox.CheckedChanged += new System.EventHandler(this.RealmBasedCheckBox_CheckedChanged);
            // 
            // NoTokenPanel
            // 
            this.NoTokenPanel.Controls.Add(this.AuthNoTokenAllowRB);
            this.NoTokenPanel.Controls.Add(this.AuthNoTokenBlockRB);
            this.NoTokenPanel.Location = new System.Drawing.Point(488, 134);
            this.NoTokenPanel.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.NoTokenPanel.Name = "NoTokenPanel";
            this.NoTokenPanel.Size = new System.Drawing.Size(300, 35);
            this.NoTokenPanel.TabIndex = 12;
            // 
            // AuthNoTokenAllowRB
            // 
            this.AuthNoTokenAllowRB.AutoSize = true;
            this.AuthNoTokenAllowRB.Location = new System.Drawing.Point(10, 5);
            this.AuthNoTokenAllowRB.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.AuthNoTokenAllowRB.Name = "AuthNoTokenAllowRB";
            this.AuthNoTokenAllowRB.Size = new System.Drawing.Size(71, 24);
            this.AuthNoTokenAllowRB.TabIndex = 0;
            this.AuthNoTokenAllowRB.TabStop = true;
            this.AuthNoTokenAllowRB.Text = "Allow";
            this.AuthNoTokenAllowRB.UseVisualStyleBackColor = true;
            this.AuthNoTokenAllowRB.CheckedChanged += new System.EventHandler(this.AuthNoTokenAllowRB_CheckedChanged);
            // 
            // AuthNoTokenBlockRB
            // 
            this.AuthNoTokenBlockRB.AutoSize = true;
            this.AuthNoTokenBlockRB.Location = new System.Drawing.Point(142, 5);
            this.AuthNoTokenBlockRB.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.AuthNoTokenBlockRB.Name = "AuthNoTokenBlockRB";
            this.AuthNoTokenBlockRB.Size = new System.Drawing.Size(73, 24);
            this.AuthNoTokenBlockRB.TabIndex = 1;
            this.AuthNoTokenBlockRB.TabStop = true;
            this.AuthNoTokenBlockRB.Text = "Block";
            this.AuthNoTokenBlockRB.UseVisualStyleBackColor = true;
            // 
            // AuthFailPanel
            // 
            this.AuthFailPanel.Controls.Add(this.AuthFailAllowRB);
            this.AuthFailPanel.Controls.Add(this.AuthFailBlockRB);
            this.AuthFailPanel.Location = new System.Drawing.Point(488, 94);
            this.AuthFailPanel.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.AuthFailPanel.Name = "AuthFailPanel";
            this.AuthFailPanel.Size = new System.Drawing.Size(300, 38);
            this.AuthFailPanel.TabIndex = 11;
            // 
            // AuthNoTokenActionLbl
            // 
            this.AuthNoTokenActionLbl.AutoSize = true;
            this.AuthNoTokenActionLbl.Location = new System.Drawing.Point(9, 142);
            this.AuthNoTokenActionLbl.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.AuthNoTokenActionLbl.Name = "AuthNoTokenActionLbl";
            this.AuthNoTokenActionLbl.Size = new System.Drawing.Size(410, 20);
            this.AuthNoTokenActionLbl.TabIndex = 6;
            this.AuthNoTokenActionLbl.Text = "Action to take when no token has been assigned to user:";
            // 
            // TFAConfigTabControl
            // 
            this.TFAConfigTabControl.Controls.Add(this.FACConfigTab);
            this.TFAConfigTabControl.Controls.Add(this.AuthConfigTab);
            this.TFAConfigTabControl.Controls.Add(this.DomainConfigTab);
            this.TFAConfigTabControl.Controls.Add(this.ExemptUsersTab);
            this.TFAConfigTabControl.Location = new System.Drawing.Point(18, 18);
            this.TFAConfigTabControl.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.TFAConfigTabControl.Name = "TFAConfigTabControl";
            this.TFAConfigTabControl.SelectedIndex = 0;
            this.TFAConfigTabControl.Size = new System.Drawing.Size(939, 582);
            this.TFAConfigTabControl.TabIndex = 9;
            // 
            // FACConfigTab
            // 
            this.FACConfigTab.Controls.Add(this.WebConfigGroupBox);
            this.FACConfigTab.Controls.Add(this.FACConfigGroupBox);
            this.FACConfigTab.Location = new System.Drawing.Point(4, 29);
            this.FACConfigTab.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.FACConfigTab.Name = "FACConfigTab";
            this.FACConfigTab.Padding = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.FACConfigTab.Size = new System.Drawing.Size(931, 549);
            this.FACConfigTab.TabIndex = 0;
            this.FACConfigTab.Text = "General";
            this.FACConfigTab.UseVisualStyleBackColor = true;
            // 
            // WebConfigGroupBox
            // 
            this.WebConfigGroupBox.Controls.Add(this.IntOWANameIPTextBox);
            this.WebConfigGroupBox.Controls.Add(this.IntOWANameIPLabel);
            this.WebConfigGroupBox.Controls.Add(this.ExchangeVerLabel);
            this.WebConfigGroupBox.Controls.Add(this.ExchangeVerComboBox);
            this.WebConfigGroupBox.Controls.Add(this.Login2faPathTextBox);
            this.WebConfigGroupBox.Controls.Add(this.OWAPathTextBox);
            this.WebConfigGroupBox.Controls.Add(this.PubOWANameIPTextBox);
            this.WebConfigGroupBox.Controls.Add(this.Login2faPathLabel);
            this.WebConfigGroupBox.Controls.Add(this.OWAPathLabel);
            this.WebConfigGroupBox.Controls.Add(this.PubOWANameIPLabel);
            this.WebConfigGroupBox.Location = new System.Drawing.Point(9, 329);
            this.WebConfigGroupBox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.WebConfigGroupBox.Name = "WebConfigGroupBox";
            this.WebConfigGroupBox.Padding = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.WebConfigGroupBox.Size = new System.Drawing.Size(909, 203);
            this.WebConfigGroupBox.TabIndex = 6;
            this.WebConfigGroupBox.TabStop = false;
            this.WebConfigGroupBox.Text = "Web Configuration";
            // 
            // IntOWANameIPTextBox
            // 
            this.IntOWANameIPTextBox.Location = new System.Drawing.Point(219, 69);
            this.IntOWANameIPTextBox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.IntOWANameIPTextBox.Name = "IntOWANameIPTextBox";
            this.IntOWANameIPTextBox.Size = new System.Drawing.Size(468, 26);
            this.IntOWANameIPTextBox.TabIndex = 2;
            this.IntOWANameIPTextBox.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // IntOWANameIPLabel
            // 
            this.IntOWANameIPLabel.AutoSize = true;
            this.IntOWANameIPLabel.Location = new System.Drawing.Point(9, 74);
            this.IntOWANameIPLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.IntOWANameIPLabel.Name = "IntOWANameIPLabel";
            this.IntOWANameIPLabel.Size = new System.Drawing.Size(195, 20);
            this.IntOWANameIPLabel.TabIndex = 8;
            this.IntOWANameIPLabel.Text = "Internal Server Hostname:";
            // 
            // ExchangeVerLabel
            // 
            this.ExchangeVerLabel.AutoSize = true;
            this.ExchangeVerLabel.Location = new System.Drawing.Point(714, 25);
            this.ExchangeVerLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.ExchangeVerLabel.Name = "ExchangeVerLabel";
            this.ExchangeVerLabel.Size = new System.Drawing.Size(142, 20);
            this.ExchangeVerLabel.TabIndex = 7;
            this.ExchangeVerLabel.Text = "Exchange Version:";
            this.ExchangeVerLabel.Visible = false;
            // 
            // ExchangeVerComboBox
            // 
            this.ExchangeVerComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ExchangeVerComboBox.FormattingEnabled = true;
            this.ExchangeVerComboBox.Items.AddRange(new object[] {
            "Exchange 2016",
            "Exchange 2013"});
            this.ExchangeVerComboBox.Location = new System.Drawing.Point(718, 49);
            this.ExchangeVerComboBox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.ExchangeVerComboBox.Name = "ExchangeVerComboBox";
            this.ExchangeVerComboBox.Size = new System.Drawing.Size(180, 28);
            this.ExchangeVerComboBox.TabIndex = 5;
            this.ExchangeVerComboBox.Visible = false;
            this.ExchangeVerComboBox.SelectedIndexChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // Login2faPathTextBox
            // 
            this.Login2faPathTextBox.Location = new System.Drawing.Point(219, 148);
            this.Login2faPathTextBox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.Login2faPathTextBox.Name = "Login2faPathTextBox";
            this.Login2faPathTextBox.Size = new System.Drawing.Size(468, 26);
            this.Login2faPathTextBox.TabIndex = 4;
            this.Login2faPathTextBox.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // OWAPathTextBox
            // 
            this.OWAPathTextBox.Location = new System.Drawing.Point(219, 108);
            this.OWAPathTextBox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.OWAPathTextBox.Name = "OWAPathTextBox";
            this.OWAPathTextBox.Size = new System.Drawing.Size(468, 26);
            this.OWAPathTextBox.TabIndex = 3;
            this.OWAPathTextBox.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // PubOWANameIPTextBox
            // 
            this.PubOWANameIPTextBox.Location = new System.Drawing.Point(219, 29);
            this.PubOWANameIPTextBox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.PubOWANameIPTextBox.Name = "PubOWANameIPTextBox";
            this.PubOWANameIPTextBox.Size = new System.Drawing.Size(468, 26);
            this.PubOWANameIPTextBox.TabIndex = 1;
            this.PubOWANameIPTextBox.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // Login2faPathLabel
            // 
            this.Login2faPathLabel.AutoSize = true;
            this.Login2faPathLabel.Location = new System.Drawing.Point(9, 152);
            this.Login2faPathLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.Login2faPathLabel.Name = "Login2faPathLabel";
            this.Login2faPathLabel.Size = new System.Drawing.Size(139, 20);
            this.Login2faPathLabel.TabIndex = 2;
            this.Login2faPathLabel.Text = "Garleto 2FA Path:";
            // 
            // OWAPathLabel
            // 
            this.OWAPathLabel.AutoSize = true;
            this.OWAPathLabel.Location = new System.Drawing.Point(9, 112);
            this.OWAPathLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.OWAPathLabel.Name = "OWAPathLabel";
            this.OWAPathLabel.Size = new System.Drawing.Size(88, 20);
            this.OWAPathLabel.TabIndex = 1;
            this.OWAPathLabel.Text = "OWA Path:";
            // 
            // PubOWANameIPLabel
            // 
            this.PubOWANameIPLabel.AutoSize = true;
            this.PubOWANameIPLabel.Location = new System.Drawing.Point(9, 34);
            this.PubOWANameIPLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.PubOWANameIPLabel.Name = "PubOWANameIPLabel";
            this.PubOWANameIPLabel.Size = new System.Drawing.Size(183, 20);
            this.PubOWANameIPLabel.TabIndex = 0;
            this.PubOWANameIPLabel.Text = "Public Server Hostname:";
            // 
            // AuthConfigTab
            // 
            this.AuthConfigTab.Controls.Add(this.groupBox1);
            this.AuthConfigTab.Controls.Add(this.Disable2FABox);
            this.AuthConfigTab.Controls.Add(this.OptionsConfBox);
            this.AuthConfigTab.Location = new System.Drawing.Point(4, 29);
            this.AuthConfigTab.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.AuthConfigTab.Name = "AuthConfigTab";
            this.AuthConfigTab.Padding = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.AuthConfigTab.Size = new System.Drawing.Size(931, 549);
            this.AuthConfigTab.TabIndex = 1;
            this.AuthConfigTab.Text = "Authentication";
            this.AuthConfigTab.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.DomainRealmList);
            this.groupBox1.Location = new System.Drawing.Point(9, 337);
            this.groupBox1.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.groupBox1.Size = new System.Drawing.Size(909, 198);
            this.groupBox1.TabIndex = 12;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Realms for Domains";
            // 
            // DomainRealmList
            // 
            this.DomainRealmList.AllowUserToResizeRows = false;
            this.DomainRealmList.BackgroundColor = System.Drawing.SystemColors.ControlLightLight;
            this.DomainRealmList.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.DomainRealmList.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.columnDomain,
            this.columnRealm});
            this.DomainRealmList.GridColor = System.Drawing.SystemColors.ControlLight;
            this.DomainRealmList.Location = new System.Drawing.Point(4, 29);
            this.DomainRealmList.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.DomainRealmList.MultiSelect = false;
            this.DomainRealmList.Name = "DomainRealmList";
            this.DomainRealmList.RowHeadersVisible = false;
            this.DomainRealmList.RowHeadersWidth = 62;
            this.DomainRealmList.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect;
            this.DomainRealmList.Size = new System.Drawing.Size(900, 172);
            this.DomainRealmList.TabIndex = 0;
            this.DomainRealmList.CellEndEdit += new System.Windows.Forms.DataGridViewCellEventHandler(this.DomainRealmList_CellEndEdit);
            this.DomainRealmList.VisibleChanged += new System.EventHandler(this.DomainRealmList_VisibleChanged);
            // 
            // columnDomain
            // 
            this.columnDomain.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.columnDomain.HeaderText = "Domain";
            this.columnDomain.MaxInputLength = 255;
            this.columnDomain.MinimumWidth = 8;
            this.columnDomain.Name = "columnDomain";
            this.columnDomain.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            // 
            // columnRealm
            // 
            this.columnRealm.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.columnRealm.HeaderText = "Realm";
            this.columnRealm.MaxInputLength = 255;
            this.columnRealm.MinimumWidth = 8;
            this.columnRealm.Name = "columnRealm";
            this.columnRealm.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            // 
            // Disable2FABox
            // 
            this.Disable2FABox.Controls.Add(this.tbTestIP);
            this.Disable2FABox.Controls.Add(this.rbDisable2FA_No);
            this.Disable2FABox.Controls.Add(this.rbDisable2FA_ExceptTest);
            this.Disable2FABox.Controls.Add(this.rbDisable2FA_All);
            this.Disable2FABox.Location = new System.Drawing.Point(9, 178);
            this.Disable2FABox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.Disable2FABox.Name = "Disable2FABox";
            this.Disable2FABox.Padding = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.Disable2FABox.Size = new System.Drawing.Size(909, 158);
            this.Disable2FABox.TabIndex = 1;
            this.Disable2FABox.TabStop = false;
            this.Disable2FABox.Text = "Disable 2FA Protection for Outlook Web Access without uninstalling the FortiAuthenticator IIS Agent";
            // 
            // tbTestIP
            // 
            this.tbTestIP.Location = new System.Drawing.Point(382, 74);
            this.tbTestIP.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.tbTestIP.Name = "tbTestIP";
            this.tbTestIP.Size = new System.Drawing.Size(469, 26);
            this.tbTestIP.TabIndex = 3;
            this.tbTestIP.TextChanged += new System.EventHandler(this.GenericSetting_Changed);
            // 
            // rbDisable2FA_No
            // 
            this.rbDisable2FA_No.AutoSize = true;
            this.rbDisable2FA_No.Checked = true;
            this.rbDisable2FA_No.Location = new System.Drawing.Point(12, 112);
            this.rbDisable2FA_No.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.rbDisable2FA_No.Name = "rbDisable2FA_No";
            this.rbDisable2FA_No.Size = new System.Drawing.Size(537, 24);
            this.rbDisable2FA_No.TabIndex = 2;
            this.rbDisable2FA_No.TabStop = true;
            this.rbDisable2FA_No.Text = "2FA is enabled: should be DEFAULT setting in production environment!";
            this.rbDisable2FA_No.UseVisualStyleBackColor = true;
            this.rbDisable2FA_No.CheckedChanged += new System.EventHandler(this.AuthFailAllowRB_CheckedChanged);
            // 
            // rbDisable2FA_ExceptTest
            // 
            this.rbDisable2FA_ExceptTest.AutoSize = true;
            this.rbDisable2FA_ExceptTest.Location = new System.Drawing.Point(14, 75);
            this.rbDisable2FA_ExceptTest.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.rbDisable2FA_ExceptTest.Name = "rbDisable2FA_ExceptTest";
            this.rbDisable2FA_ExceptTest.Size = new System.Drawing.Size(356, 24);
            this.rbDisable2FA_ExceptTest.TabIndex = 1;
            this.rbDisable2FA_ExceptTest.Text = "Disable 2FA, except following test IP address:";
            this.rbDisable2FA_ExceptTest.UseVisualStyleBackColor = true;
            this.rbDisable2FA_ExceptTest.CheckedChanged += new System.EventHandler(this.AuthFailAllowRB_CheckedChanged);
            // 
            // rbDisable2FA_All
            // 
            this.rbDisable2FA_All.AutoSize = true;
            this.rbDisable2FA_All.Location = new System.Drawing.Point(14, 38);
            this.rbDisable2FA_All.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.rbDisable2FA_All.Name = "rbDisable2FA_All";
            this.rbDisable2FA_All.Size = new System.Drawing.Size(808, 24);
            this.rbDisable2FA_All.TabIndex = 0;
            this.rbDisable2FA_All.Text = "Disable 2FA for everyone. Requests will continue to pass through the Agent, however it will not take any action";
            this.rbDisable2FA_All.UseVisualStyleBackColor = true;
            this.rbDisable2FA_All.CheckedChanged += new System.EventHandler(this.AuthFailAllowRB_CheckedChanged);
            // 
            // applyButton
            // 
            this.applyButton.Location = new System.Drawing.Point(838, 609);
            this.applyButton.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.applyButton.Name = "applyButton";
            this.applyButton.Size = new System.Drawing.Size(112, 35);
            this.applyButton.TabIndex = 3;
            this.applyButton.Text = "Apply";
            this.applyButton.UseVisualStyleBackColor = true;
            this.applyButton.Click += new System.EventHandler(this.applyButton_Click);
            // 
            // cbHideOTP
            // 
            this.cbHideOTP.AutoSize = true;
            this.cbHideOTP.Location = new System.Drawing.Point(488, 26);
            this.cbHideOTP.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.cbHideOTP.Name = "cbHideOTP";
            this.cbHideOTP.Size = new System.Drawing.Size(274, 24);
            this.cbHideOTP.TabIndex = 15;
            this.cbHideOTP.Text = "Hide OTP field on initial login page";
            this.cbHideOTP.UseVisualStyleBackColor = true;
            this.cbHideOTP.CheckedChanged += new System.EventHandler(this.cbHideOTP_CheckedChanged);
            // 
            // Configuration
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(957, 652);
            this.Controls.Add(this.applyButton);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.TFAConfigTabControl);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.Name = "Configuration";
            this.Text = "FortiAuthenticator 2FA Configuration";
            this.Load += new System.EventHandler(this.Configuration_Load);
            this.DomainConfigTab.ResumeLayout(false);
            this.domainsGB.ResumeLayout(false);
            this.domainsGB.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.IncDomDG)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.AvailDomDG)).EndInit();
            this.ExemptUsersTab.ResumeLayout(false);
            this.ExemptUserGB.ResumeLayout(false);
            this.ExemptUserGB.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ExUserDG)).EndInit();
            this.FACConfigGroupBox.ResumeLayout(false);
            this.FACConfigGroupBox.PerformLayout();
            this.OptionsConfBox.ResumeLayout(false);
            this.OptionsConfBox.PerformLayout();
            this.NoTokenPanel.ResumeLayout(false);
            this.NoTokenPanel.PerformLayout();
            this.AuthFailPanel.ResumeLayout(false);
            this.AuthFailPanel.PerformLayout();
            this.TFAConfigTabControl.ResumeLayout(false);
            this.FACConfigTab.ResumeLayout(false);
            this.WebConfigGroupBox.ResumeLayout(false);
            this.WebConfigGroupBox.PerformLayout();
            this.AuthConfigTab.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.DomainRealmList)).EndInit();
            this.Disable2FABox.ResumeLayout(false);
            this.Disable2FABox.PerformLayout();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Label ExUserDomLbl;
        private System.Windows.Forms.RadioButton AuthFailBlockRB;
        private System.Windows.Forms.RadioButton AuthFailAllowRB;
        private System.Windows.Forms.Label AuthFailActionLbl;
        private System.Windows.Forms.TabPage DomainConfigTab;
        private System.Windows.Forms.GroupBox domainsGB;
        private System.Windows.Forms.Button domSendLBtn;
        private System.Windows.Forms.Button domSendRBtn;
        private System.Windows.Forms.DataGridView IncDomDG;
        private System.Windows.Forms.DataGridViewTextBoxColumn Domain2;
        private System.Windows.Forms.Label TFADomainsLbl;
        private System.Windows.Forms.Label AvailDomLbl;
        private System.Windows.Forms.DataGridView AvailDomDG;
        private System.Windows.Forms.DataGridViewTextBoxColumn Domain;
        private System.Windows.Forms.TabPage ExemptUsersTab;
        private System.Windows.Forms.GroupBox ExemptUserGB;
        private System.Windows.Forms.Button RmExUserBtn;
        private System.Windows.Forms.Button AddExUserBtn;
        private System.Windows.Forms.DataGridView ExUserDG;
        private System.Windows.Forms.DataGridViewTextBoxColumn User;
        private System.Windows.Forms.Label ExUserLbl;
        private System.Windows.Forms.TreeView ExUserDomBrowser;
        private System.Windows.Forms.ComboBox ExUserDomDD;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.GroupBox FACConfigGroupBox;
        private System.Windows.Forms.TextBox FACAdminTB;
        private System.Windows.Forms.Label FACAdminLbl;
        private System.Windows.Forms.TextBox ServerSubjNameTextBox;
        private System.Windows.Forms.Label ServerSubjNameLabel;
        private System.Windows.Forms.CheckBox VerifyCACertCheckBox;
        private System.Windows.Forms.Button CACertFileBrowseButton;
        private System.Windows.Forms.TextBox CACertFileTextBox;
        private System.Windows.Forms.Label CACertFileLabel;
        private System.Windows.Forms.TextBox RestAPIKeyTextBox;
        private System.Windows.Forms.Label RestAPIKeyLabel;
        private System.Windows.Forms.TextBox FACNameIPTextBox;
        private System.Windows.Forms.Label FACNameIPLabel;
        private System.Windows.Forms.TextBox TimeoutTextBox;
        private System.Windows.Forms.Label TimeoutLabel;
        private System.Windows.Forms.TextBox RetriesTextBox;
        private System.Windows.Forms.Label RetryLabel;
        private System.Windows.Forms.GroupBox OptionsConfBox;
        private System.Windows.Forms.TabControl TFAConfigTabControl;
        private System.Windows.Forms.TabPage FACConfigTab;
        private System.Windows.Forms.TabPage AuthConfigTab;
        private System.Windows.Forms.Button applyButton;
        private System.Windows.Forms.GroupBox WebConfigGroupBox;
        private System.Windows.Forms.Label OWAPathLabel;
        private System.Windows.Forms.Label PubOWANameIPLabel;
        private System.Windows.Forms.TextBox Login2faPathTextBox;
        private System.Windows.Forms.TextBox OWAPathTextBox;
        private System.Windows.Forms.TextBox PubOWANameIPTextBox;
        private System.Windows.Forms.Label Login2faPathLabel;
        private System.Windows.Forms.Label ExchangeVerLabel;
        private System.Windows.Forms.ComboBox ExchangeVerComboBox;
        private System.Windows.Forms.GroupBox Disable2FABox;
        private System.Windows.Forms.RadioButton AuthNoTokenBlockRB;
        private System.Windows.Forms.RadioButton AuthNoTokenAllowRB;
        private System.Windows.Forms.Label AuthNoTokenActionLbl;
        private System.Windows.Forms.Panel NoTokenPanel;
        private System.Windows.Forms.Panel AuthFailPanel;
        private System.Windows.Forms.TextBox IntOWANameIPTextBox;
        private System.Windows.Forms.Label IntOWANameIPLabel;
        private System.Windows.Forms.CheckBox RealmBasedCheckBox;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.DataGridView DomainRealmList;
        private System.Windows.Forms.DataGridViewTextBoxColumn columnDomain;
        private System.Windows.Forms.DataGridViewTextBoxColumn columnRealm;
        private System.Windows.Forms.TextBox PushTimeoutTextBox;
        private System.Windows.Forms.Label PushTimeoutLabel;
        private System.Windows.Forms.RadioButton rbDisable2FA_No;
        private System.Windows.Forms.RadioButton rbDisable2FA_ExceptTest;
        private System.Windows.Forms.RadioButton rbDisable2FA_All;
        private System.Windows.Forms.TextBox tbTestIP;
        private System.Windows.Forms.CheckBox cbHideOTP;
    }
}
