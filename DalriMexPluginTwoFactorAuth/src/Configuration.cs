/*
 * Defines the two-factor authentication plugin's settings window as a partial WinForms Form,
 * declaring its controls and tracking whether there are unsaved edits. The constructor calls
 * InitializeComponent, then LoadSettings, then puts focus on the server name/IP text box, and
 * finally clears the dirty flag. The Dirty property ties that flag to the Apply button: whenever
 * the flag actually changes, the button's Enabled state is set to match it. m_dirty is the shared
 * state between the property and the constructor's last step.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using log4net;
using DalriMex.Shared.Configuration;

namespace DalriMex.Plugin.TwoFactorAuth
{
    public partial class Configuration : Form
    {
        /// <summary>
        /// Both domain maps are set to null in the constructor, so any code that reads them must
        /// allow for null until they are filled.
        /// </summary>
        private Dictionary<String, String> m_Domains;
        private Dictionary<String, String> m_DomainsR;

        #region fields

        /// <summary>
        /// Log output appears under the name TwoFactorAuthenticatorUI rather than this class's type
        /// name. The constructor uses it to trace its setup steps.
        /// </summary>
        private log4net.ILog m_logger = log4net.LogManager.GetLogger("TwoFactorAuthenticatorUI");
        /// <summary>
        /// Backing field for Dirty. Write through the property instead, or the Apply button's
        /// Enabled state will stop matching the flag.
        /// </summary>
        private bool m_dirty;

        #endregion

        #region controls

        private System.ComponentModel.IContainer components;
        private Button saveButton;
        private Button cancelButton;
        private GroupBox FACConfigGroupBox;
        private Label FACNameIPLabel;
        private TextBox FACNameIPTextBox;
        private TextBox RestAPIKeyTextBox;
        private TextBox RetriesTextBox;
        private TextBox TimeoutTextBox;
        private Label RestAPIKeyLabel;
        private Label RetryLabel;
        private Label TimeoutLabel;
        private Button CACertFileBrowseButton;
        private TextBox CACertFileTextBox;
        private Label CACertFileLabel;
        private CheckBox VerifyCACertCheckBox;
        private TextBox ServerSubjNameTextBox;
        private Label ServerSubjNameLabel;
        private TabControl TFAConfigTabControl;
        private TabPage FACConfigTab;
        private TabPage AuthConfigTab;
        private TabPage DomainConfigTab;
        private TabPage ExemptUsersTab;
        private GroupBox AdminORGrpBox;
        private DataGridView AdminORList;
        private CheckBox AllowAdminORCB;
        private GroupBox OptionsConfBox;
        private GroupBox domainsGB;
        private DataGridView AvailDomDG;
        private DataGridView IncDomDG;
        private Label TFADomainsLbl;
        private Label AvailDomLbl;
        private Button domSendRBtn;
        private Button domSendLBtn;
        private GroupBox ExemptUserGB;
        private Button RmExUserBtn;
        private Button AddExUserBtn;
        private DataGridView ExUserDG;
        private DataGridViewTextBoxColumn User;
        private Label ExUserLbl;
        private MultiSelectTreeview ExUserDomBrowser;
        private Label ExUserDomLbl;
        private ComboBox ExUserDomDD;
        private TextBox FACAdminTB;
        private Label FACAdminLbl;
        private DataGridViewTextBoxColumn Domain2;
        private DataGridViewTextBoxColumn Domain;
        private DataGridViewTextBoxColumn Administrators;
        private Button applyButton;
        private DataGridView ExGroupDG;
        private Label ExGroupLbl;
        private DataGridViewTextBoxColumn Group;
        private SplitContainer splitContainer1;
        private TextBox UserGroupCacheTB;
        private CheckBox UserGroupCacheCB;
        private TabPage OfflineConfigTab;
        private GroupBox cachedCredGB;
        private TextBox CacheCredPeriodTB;
        private Label cacheCredValidLbl;
        private RadioButton AuthFailBlockRB;
        private RadioButton AuthFailAllowRB;
        private Label AuthFailActionLbl;
        private GroupBox OfflineGB;
        private TextBox SharedSecretTextBox;
        private Label OfflineSecretLbl;
        private CheckBox EnableOfflineCB;
        private GroupBox groupBox1;
        private DataGridView OfflineRealmList;
        private DataGridViewTextBoxColumn OfflineDomain;
        private DataGridViewTextBoxColumn OfflineRealm;
        private GroupBox DefaultDomainGB;
        private RadioButton DDSpecificRB;
        private RadioButton DDMostRecentRB;
        private RadioButton DDNoneRB;
        private Label DefaultDomainLbl;
        private ComboBox DDSpecificComboBox;
        private TabControl InnerFACConfigTabControl;
        private TabPage PrimaryFacTabPage;
        private TabPage SecondaryFacTabPage;
        private CheckBox SecondaryFacCheckBox;
        private GroupBox FACConfigGroupBox2;
        private TextBox FACAdminTB2;
        private Label FACAdminLbl2;
        private TextBox ServerSubjNameTextBox2;
        private Label ServerSubjNameLabel2;
        private CheckBox VerifyCACertCheckBox2;
        private Button CACertFileBrowseButton2;
        private TextBox CACertFileTextBox2;
        private Label CACertFileLabel2;
        private TextBox RestAPIKeyTextBox2;
        private Label RestAPIKeyLabel2;
        private TextBox FACNameIPTextBox2;
        private Label FACNameIPLabel2;
        private CheckBox checkPush;
        private CheckBox RealmBasedCheckBox;
        private TextBox tbLocalUser;
        private Label lblLocalUser;

        #endregion

        /// <summary>
        /// Writing the value it already holds does nothing. For example, setting true twice updates
        /// applyButton only on the first write.
        /// </summary>
        public bool Dirty
        {
            get { return m_dirty; }
            set
            {
                if (m_dirty != value)
                {
                    m_dirty = value;
                    // This dereferences applyButton, so changing the flag before that control
                    // exists would throw.
                    applyButton.Enabled = value;
                }
            }
        }


        public Configuration()
        {
            m_Domains = null;
            m_DomainsR = null;
            m_logger.Debug("Initializing components");
            InitializeComponent();
            m_logger.Debug("Loading settings");
            LoadSettings();
            // Runs once the form is built, so typing starts in the server name/IP box when the
            // window opens.
            ActiveControl = FACNameIPTextBox;
            // m_dirty starts false and the setter ignores unchanged values, so this line only
            // touches applyButton if loading had set Dirty to true. In that case it disables
            // Apply, so a newly opened form shows no pending changes.
            Dirty = false;
        }
    }
}
