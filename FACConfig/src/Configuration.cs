/*
 * Edits the agent's two-factor settings in a tabbed dialog: the constructor loads every stored
 * value into the controls, each control's change handler raises the Dirty flag, and Apply or OK
 * validates the inputs and writes everything back through TFASettings.Store. LoadSettings and
 * StoreSettings mirror each other. What one reads as a "key:value" string or a number code, the
 * other writes back in the same form. Domain data is read once into m_Domains and m_DomainsR, and
 * both the grids and the save path rely on that pair. The exempt-user code browses Active
 * Directory through DirectoryEntry objects kept in each tree node's Tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using log4net;
using System.DirectoryServices;
using FAC_Config.TwoFactorAuth;
using DalriMex.Core;
using DalriMex.Shared.Interfaces;
using Abstractions.Windows;



namespace FAC_Config
{
    public partial class Configuration : Form
    {
        /// <summary>
        /// Maps the first part of each stored "key:value" domain string to the second part. The key
        /// is the name later given to LDAP, and the value is the short name shown in the grids. For
        /// example, "example.local:EXAMPLE" gives ["example.local"] = "EXAMPLE".
        /// </summary>
        private Dictionary<string, string> m_Domains;
        /// <summary>
        /// Same pairs keyed the other way round. StoreSettings uses it to rebuild "key:value" from
        /// a grid's short name, and the domain drop-down handler uses it to find the LDAP name.
        /// </summary>
        private Dictionary<string, string> m_DomainsR; // reversed

        private ILog m_logger = LogManager.GetLogger("IISTwoFactorConfigUI");

        // state
        private bool m_dirty = true;
        // set when LoadSettings corrects a stored value, which then still needs saving
        private bool m_corrected = false;
        /// <summary>
        /// True while the controls hold changes not yet stored. It starts true, so handlers fired
        /// while loading cannot turn the Apply button on by themselves.
        /// </summary>
        public bool Dirty
        {
            get { return m_dirty; }
            // The Apply button is only touched when the value really changes, so repeated sets
            // from change handlers are cheap and leave the button as it is.
            set { if(m_dirty != value) { m_dirty = value; applyButton.Enabled = value; } }
        }

        public Configuration()
        {
            m_logger.DebugFormat("FortiAuthenticator OWA Agent, v{0}", "2.3");
            // A null m_Domains tells LoadSettings that the domain list has not been read yet.
            m_Domains = m_DomainsR = null;

            m_logger.Debug("Initializing components");
            InitializeComponent();

            // the domain and exempt users tabs are not offered
            TFAConfigTabControl.TabPages.Remove(TFAConfigTabControl.TabPages[3]);
            // Index 3 is removed before index 2. Removing index 2 first would shift the
            // exempt-users tab down to index 2, and TabPages[3] would then be out of range on a
            // three-page collection.
            TFAConfigTabControl.TabPages.Remove(TFAConfigTabControl.TabPages[2]);

            m_logger.Debug("Loading settings");
            // LoadSettings must run after InitializeComponent, because it writes into the controls
            // and their change handlers already reference applyButton.
            LoadSettings();

            // Only enable apply button if settings are changed
            ActiveControl = FACNameIPTextBox; // to avoid gray out OK button by default
            // Loading the controls fires their change handlers and sets Dirty, so it is reset
            // here, after LoadSettings, to leave only later user edits and corrected values counted.
            Dirty = m_corrected;
        }

        // body of constructor code moved to this method
        private void LoadSettings()
        {
            FACNameIPTextBox.Text = TFASettings.Store.Gen_FacHost;

            FACAdminTB.Text = TFASettings.Store.Gen_AdminName;

            bool realmBased = false;
            // A failed read of this setting is treated as "not realm based" rather than aborting
            // the dialog.
            try { realmBased = TFASettings.Store.Auth_RealmBased; }
            catch (Exception) { realmBased = false; } // ignore, use default
            RealmBasedCheckBox.CheckState = realmBased ? CheckState.Checked : CheckState.Unchecked;

            int pushTimeout = 0;
            // Unreadable push timeouts fall back to 0, and out-of-range ones are clamped to the
            // 0..1800 window that validation enforces.
            try { pushTimeout = TFASettings.Store.Auth_PushTimeout; }
            catch (Exception) { pushTimeout = 0; } // ignore, use default
            // Example: a stored 2500 is shown as 1800. m_corrected is set, so the constructor
            // leaves Dirty true and Apply enabled until the corrected value is saved.
            if (pushTimeout < 0) { pushTimeout = 0; Dirty = m_corrected = true; }
            if (pushTimeout > 1800) { pushTimeout = 1800; Dirty = m_corrected = true; }
            PushTimeoutTextBox.Text = Convert.ToString(pushTimeout);

            int hideOtp = 0;
            // The stored integer acts as a flag: any value above 0 checks the box, and
            // StoreSettings writes it back as 1 or 0.
            try { hideOtp = TFASettings.Store.Gen_HideOtp; }
            catch (Exception) { hideOtp = 0; } // ignore, use default
            cbHideOTP.CheckState = (hideOtp > 0) ? CheckState.Checked : CheckState.Unchecked;

            // The key is read through the encrypted-setting accessor into a masked text box.
            // StoreSettings writes it back with the matching SetEncryptedSetting call under the
            // same name.
            RestAPIKeyTextBox.Text = TFASettings.Store.GetEncryptedSetting("Gen_RestAPIKey");

            bool verifyCert = TFASettings.Store.Gen_VerifyServerCert;
            VerifyCACertCheckBox.CheckState = verifyCert ? CheckState.Checked : CheckState.Unchecked;
            // The three dependent controls are set explicitly. If the check state does not change
            // (an unchecked box loading false), VerifyCACertCheckBox_CheckedChanged never fires to
            // do it.
            CACertFileTextBox.Enabled = ServerSubjNameTextBox.Enabled = CACertFileBrowseButton.Enabled = verifyCert;

            CACertFileTextBox.Text = TFASettings.Store.Gen_CACertificateFile;

            ServerSubjNameTextBox.Text = TFASettings.Store.Gen_ServerSubjName;

            PubOWANameIPTextBox.Text = TFASettings.Store.Gen_OwaHost;

            IntOWANameIPTextBox.Text = TFASettings.Store.Gen_InternalOwaHost;

            OWAPathTextBox.Text = TFASettings.Store.Gen_OwaRoot;

            Login2faPathTextBox.Text = TFASettings.Store.Gen_2faRoot;

            // Setting SelectedItem to a string that is not one of the combo box items leaves
            // nothing selected. ValidateGeneralInput then refuses to save until a version is
            // picked.
            ExchangeVerComboBox.SelectedItem = TFASettings.Store.Gen_ExchangeVersion;

            int timeout = TFASettings.Store.Auth_Timeout;
            RetriesTextBox.Text = Convert.ToString(TFASettings.Store.Auth_NumRetries);
            TimeoutTextBox.Text = Convert.ToString(timeout);

            int protectionDisabled = TFASettings.Store.Auth_ProtectionDisabled;
            // The stored code maps to the radio buttons as follows: 0 means 2FA enabled, any
            // positive value means disabled for all, and any negative value means disabled except
            // for the test IP. StoreSettings writes back exactly 0, 1 or -1.
            if (protectionDisabled == 0) { rbDisable2FA_No.Checked = true; rbDisable2FA_ExceptTest.Checked = rbDisable2FA_All.Checked = false; }
            else if (protectionDisabled > 0) { rbDisable2FA_All.Checked = true; rbDisable2FA_ExceptTest.Checked = rbDisable2FA_No.Checked = false; }
            else { rbDisable2FA_ExceptTest.Checked = true; rbDisable2FA_No.Checked = rbDisable2FA_All.Checked = false; }

            tbTestIP.Text = TFASettings.Store.Auth_TestIP;

            // Any stored code other than the allow value shows as Block. The same rule applies to
            // the no-token action below.
            bool authFailAllow = TFASettings.Store.Auth_FailAction == (int)TFASettings.AuthFailActions.AUTH_FAIL_ACTION_ALLOW;
            AuthFailAllowRB.Checked = authFailAllow;
            AuthFailBlockRB.Checked = !authFailAllow;

            bool noTokenAllow = TFASettings.Store.Auth_NoUserTokenAction == (int)TFASettings.NoUserTokenActions.AUTH_NO_TOKEN_ALLOW;
            AuthNoTokenAllowRB.Checked = noTokenAllow;
            AuthNoTokenBlockRB.Checked = !noTokenAllow;

            // The domain list is built only once per dialog, on the first call.
            if (m_Domains == null)
            {
                string[] domains = new string[0];
                // The settings object is accessed dynamically. A missing AvailableDomains entry
                // raises KeyNotFoundException, which triggers discovery from the directory.
                try { domains = ((dynamic)Settings.Get).AvailableDomains; }
                catch (KeyNotFoundException)
                {
                    m_logger.Debug("Validating registry settings after installation");

                    // This branch runs only when the setting was missing, so domains is still the
                    // empty initial array here. Discovered domains are formatted as "key:value",
                    // and the later write always happens because its first test holds. The stored
                    // list, possibly empty, becomes the source for m_Domains.
                    Dictionary<string, string> ad = ADInfo.getDomainNames();
                    Dictionary<string, string> add = new Dictionary<string, string>();

                    System.Collections.Generic.List<string> domainsToStore = new System.Collections.Generic.List<string>();
                    if (ad != null && ad.Count > 0)
                    {
                        add = new Dictionary<string, string>();
                        foreach (KeyValuePair<string, string> kvp in ad)
                        {
                            string s = kvp.Key + ":" + kvp.Value;
                            m_logger.DebugFormat("Saving available domain: {0}", s);
                            domainsToStore.Add(s);
                            add.Add(kvp.Value, kvp.Key);
                        }
                    }
                    else
                    {
                        if (ad == null)
                            ad = new Dictionary<string, string>();
                        add = new Dictionary<string, string>();

                        foreach (string s in domains)
                        {
                            string[] kvp = s.Split(new char[] { ':' });
                            m_logger.DebugFormat("Loading available domain {0} : {1} from registry", kvp[0], kvp[1]);
                            ad.Add(kvp[0], kvp[1]);
                            add.Add(kvp[1], kvp[0]);
                        }
                    }

                    // not required in initial setup since registry isn't present at all! the c writes an empty string []
                    if (domains.Length == 0 || (domains.Length != 0 && domainsToStore.Count != 0))
                        ((dynamic)Settings.Get).AvailableDomains = domains = domainsToStore.ToArray();
                }

                m_Domains = new Dictionary<string, string>();
                m_DomainsR = new Dictionary<string, string>();

                // Each entry must contain a colon, or kvp[1] throws IndexOutOfRangeException. A
                // repeated key or short name makes Dictionary.Add throw ArgumentException.
                foreach (string s in domains)
                {
                    string[] kvp = s.Split(new char[] { ':' });
                    m_logger.DebugFormat("Loading available domain {0} : {1} from registry", kvp[0], kvp[1]);
                    m_Domains.Add(kvp[0], kvp[1]);
                    m_DomainsR.Add(kvp[1], kvp[0]);
                }
            }

            // Included domains are stored as full "key:value" strings, but only the short name
            // after the colon is shown.
            string[] incDomains = TFASettings.Store.Dom_IncludedInTFA;
            foreach (string d in incDomains)
            {
                string[] kvp = d.Split(new char[] { ':' });
                IncDomDG.Rows.Add(kvp[1]);
            }

            foreach (KeyValuePair<string, string> d in m_Domains)
            {
                // A domain is offered as available only when its exact "key:value" string is
                // absent from the included list, so differences in case or spacing would list it
                // on both sides.
                if (!incDomains.Contains(d.Key + ":" + d.Value))
                    AvailDomDG.Rows.Add(d.Value);
            }

            // Default realms based on realm = the NETBIOS domain name
            Dictionary<string, string> realmMappings = new Dictionary<string, string>();
            // Each short domain name starts out mapped to itself as its realm.
            foreach(KeyValuePair<string,string> d in m_Domains)
            {
                realmMappings.Add(d.Value, d.Value);
            }

            try
            {
                // Stored "domain:realm" pairs overwrite the defaults or add new rows through the
                // indexer. For example, "EXAMPLE:corp" turns the EXAMPLE row's realm into corp. An
                // exception stops the remaining pairs, but pairs already applied stay.
                string[] realmDomainMappings = TFASettings.Store.Dom_RealmMappings;
                foreach (string s in realmDomainMappings)
                {
                    string[] r = s.Split(new char[] { ':' });
                    realmMappings[r[0]] = r[1];
                }
            }
            catch (Exception)
            { } // ignore

            foreach (KeyValuePair<string, string> d in realmMappings)
            {
                DomainRealmList.Rows.Add(d.Key, d.Value);
            }

            foreach (KeyValuePair<string, string> d in m_Domains)
            {
                ExUserDomDD.Items.Add(d.Value);
            }

            // Exempt users are shown exactly as stored, typically "SHORTNAME\account" as built by
            // AddExUserBtn_Click.
            string[] exUsers = TFASettings.Store.EU_UserList;
            foreach (string d in exUsers)
            {
                ExUserDG.Rows.Add(d);
            }
        }

        /// <summary>
        /// Grid cell edits do not pass through GenericSetting_Changed, so the realm grid marks
        /// changes here.
        /// </summary>
        private void DomainRealmList_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            Dirty = true;
        }

        /// <summary>
        /// Clears any selection whenever the grid is shown, so no cell appears preselected when its
        /// tab is opened.
        /// </summary>
        private void DomainRealmList_VisibleChanged(object sender, EventArgs e)
        {
            DomainRealmList.ClearSelection();
        }

        /// <summary>
        /// Apply stores only when something changed and every check passes. Clearing Dirty
        /// afterwards disables the button again.
        /// </summary>
        private void applyButton_Click(object sender, EventArgs e)
        {
            if (Dirty && ValidateInput())
            {
                StoreSettings();
                Dirty = false;
            }
        }

        /// <summary>
        /// OK stores whenever validation passes, even with nothing changed. If validation fails,
        /// the dialog stays open with the message shown.
        /// </summary>
        private void okButton_Click(object sender, EventArgs e)
        {
            if (ValidateInput())
            {
                StoreSettings();
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>
        /// Nothing is written here. Values already saved with Apply remain stored.
        /// </summary>
        private void cancelButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, so the user sees one message at a
        /// time.
        /// </summary>
        bool ValidateGeneralInput()
        {
            if (FACNameIPTextBox.Text.Trim().Length == 0)
            {
                MessageBox.Show("Please set the Name/IP of the FortiAuthenticator to connect to");
                return false;
            }

            if (FACAdminTB.Text.Trim().Length == 0)
            {
                MessageBox.Show("Please enter the FortiAuthenticator Administrator Name to be used for web service access");
                return false;
            }

            if (RestAPIKeyTextBox.Text.Trim().Length == 0)
            {
                MessageBox.Show("Please enter the Rest API Key for web service access");
                return false;
            }

            // The subject name is required only when certificate verification is on.
            if (VerifyCACertCheckBox.CheckState == CheckState.Checked && ServerSubjNameTextBox.Text.Trim().Length <= 0)
            {
                MessageBox.Show("Server Subject Name is required to validate the FortiAuthenticator we are connecting to");
                return false;
            }

            // An empty CA file path is accepted. A non-empty path must name an existing file, and
            // only while verification is on.
            if (VerifyCACertCheckBox.CheckState == CheckState.Checked && CACertFileTextBox.Text.Trim().Length > 0 &&
                !File.Exists(CACertFileTextBox.Text.Trim()))
            {
                MessageBox.Show("CA certificate file does not exist." +
                        "Please select a valid certificate file.");
                return false;
            }

            if (PubOWANameIPTextBox.Text.Trim().Length == 0)
            {
                MessageBox.Show("Please enter the user-facing hostname of the OWA web server we're running on");
                return false;
            }

            if (IntOWANameIPTextBox.Text.Trim().Length == 0)
            {
                MessageBox.Show("Please enter a unique hostname for this particular server - must be valid per HTTPS certificate!");
                return false;
            }

            string owa = OWAPathTextBox.Text.Trim();

            // Example: "/owa/" passes, while "/owa" or "owa/" are rejected.
            if (owa.Length == 0 || !owa.StartsWith("/") || !owa.EndsWith("/"))
            {
                MessageBox.Show("Please enter the path to the /owa/ site, including the leading and trailing slashes");
                return false;
            }

            string garleto = Login2faPathTextBox.Text.Trim();

            // The 2FA path must start with a slash but not end with one, for example "/garleto";
            // the rule is the opposite of the OWA path.
            if (garleto.Length == 0 || !garleto.StartsWith("/") || garleto.EndsWith("/"))
            {
                MessageBox.Show("Please enter the path to the 2FA login site, including the leading slash (and no trailing one!)");
                return false;
            }

            // Without a selection, StoreSettings would fail on SelectedItem.ToString(), so this
            // check must stay before any save.
            if (ExchangeVerComboBox.SelectedItem == null)
            {
                MessageBox.Show("Please select the Exchange Server version running on your server");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Allowed ranges: timeout 0..300 seconds, retries 0..3, push timeout 0..1800 seconds.
        /// Non-numeric or empty text throws from Convert.ToInt32 and lands in the same catch as an
        /// out-of-range value.
        /// </summary>
        bool ValidateAuthenticationInput()
        {
            try
            {
                int timeout = Convert.ToInt32(TimeoutTextBox.Text.Trim());
                if (timeout < 0 || timeout > 300)
                {
                    // Throwing here routes range failures to the shared catch, which shows the
                    // message and returns false.
                    throw new System.FormatException();
                }
            }
            catch (System.Exception)
            {
                MessageBox.Show("The timeout value must be from 0 to 300 seconds");
                return false;
            }

            try
            {
                int retries = Convert.ToInt32(RetriesTextBox.Text.Trim());
                if (retries < 0 || retries > 3)
                {
                    throw new System.FormatException();
                }
            }
            catch (System.Exception)
            {
                MessageBox.Show("The retry value must be a positive integer >= 0 and <= 3.");
                return false;
            }

            try
            {
                int timeout = Convert.ToInt32(PushTimeoutTextBox.Text.Trim());
                if (timeout < 0 || timeout > 1800)
                {
                    throw new System.FormatException();
                }
            }
            catch (System.Exception)
            {
                MessageBox.Show(String.Format("The push timeout value must be from 0 to {0} seconds", 1800));
                return false;
            }

            return true;
        }

        bool ValidateDomainInput()
        {
            // It is valid to have an empty domains list!
            return true;
        }

        bool ValidateExemptUserInput()
        {
            return true;
        }

        /// <summary>
        /// Each check short-circuits the next, so the domain and exempt-user checks, which always
        /// return true, run only after the first two pass.
        /// </summary>
        bool ValidateInput()
        {
            if (!ValidateGeneralInput() || !ValidateAuthenticationInput() || !ValidateDomainInput() || !ValidateExemptUserInput())
            {
                return false;
            }

            return true;
        }

        // shared body of the apply and OK button handlers
        void StoreSettings()
        {
            // Call only after ValidateInput has passed. The integer conversions and the Exchange
            // version read assume valid input and would throw otherwise.
            m_logger.Debug("Saving settings");

            TFASettings.Store.Gen_FacHost = FACNameIPTextBox.Text.Trim();
            TFASettings.Store.Gen_AdminName = FACAdminTB.Text.Trim();
            TFASettings.Store.Auth_RealmBased = RealmBasedCheckBox.CheckState == CheckState.Checked;

            TFASettings.Store.SetEncryptedSetting("Gen_RestAPIKey", RestAPIKeyTextBox.Text.Trim());

            TFASettings.Store.Gen_VerifyServerCert = VerifyCACertCheckBox.CheckState == CheckState.Checked;
            TFASettings.Store.Gen_ServerSubjName = ServerSubjNameTextBox.Text.Trim();
            TFASettings.Store.Gen_CACertificateFile = CACertFileTextBox.Text.Trim();

            TFASettings.Store.Gen_OwaHost = PubOWANameIPTextBox.Text.Trim();
            TFASettings.Store.Gen_InternalOwaHost = IntOWANameIPTextBox.Text.Trim();
            TFASettings.Store.Gen_OwaRoot = OWAPathTextBox.Text.Trim();
            TFASettings.Store.Gen_2faRoot = Login2faPathTextBox.Text.Trim();
            TFASettings.Store.Gen_ExchangeVersion = ExchangeVerComboBox.SelectedItem.ToString();

            TFASettings.Store.Auth_Timeout = Convert.ToInt32(TimeoutTextBox.Text.Trim());
            TFASettings.Store.Auth_NumRetries = Convert.ToInt32(RetriesTextBox.Text.Trim());
            TFASettings.Store.Auth_FailAction = (int)(AuthFailAllowRB.Checked ? TFASettings.AuthFailActions.AUTH_FAIL_ACTION_ALLOW : TFASettings.AuthFailActions.AUTH_FAIL_ACTION_BLOCK);

            // The clamp keeps the stored value within 0..1800, the same window LoadSettings
            // applies on reading.
            int pushTimeout = Convert.ToInt32(PushTimeoutTextBox.Text.Trim());
            if (pushTimeout > 1800) pushTimeout = 1800;
            if (pushTimeout < 0) pushTimeout = 0;
            TFASettings.Store.Auth_PushTimeout = pushTimeout;

            TFASettings.Store.Gen_HideOtp = cbHideOTP.CheckState == CheckState.Checked ? 1 : 0;

            TFASettings.Store.Auth_NoUserTokenAction = (int)(AuthNoTokenAllowRB.Checked ? TFASettings.NoUserTokenActions.AUTH_NO_TOKEN_ALLOW : TFASettings.NoUserTokenActions.AUTH_NO_TOKEN_BLOCK);

            // Writes 1 for disabled for all, -1 for disabled except the test IP, and 0 for
            // enabled, which LoadSettings decodes by sign.
            TFASettings.Store.Auth_ProtectionDisabled = (rbDisable2FA_All.Checked) ? 1 : (rbDisable2FA_ExceptTest.Checked ? -1 : 0);
            TFASettings.Store.Auth_TestIP = tbTestIP.Text.Trim();

            // An empty grid still writes an empty array, so previously stored inclusions are
            // cleared.
            if (IncDomDG.RowCount != 0)
            {
                List<string> incDoms = new List<string>();
                foreach (DataGridViewRow row in IncDomDG.Rows)
                {
                    object cell = row.Cells["Domain2"].Value;
                    if (cell != null)
                    {
                        string dom = cell.ToString();
                        // The short name is turned back into the stored form, for example
                        // "EXAMPLE" becomes "example.local:EXAMPLE". A name not present in
                        // m_DomainsR would throw KeyNotFoundException.
                        dom = m_DomainsR[dom] + ":" + dom;
                        m_logger.DebugFormat("Saving included domain: {0}", dom);
                        incDoms.Add(dom);
                    }
                }
                TFASettings.Store.Dom_IncludedInTFA = incDoms.ToArray();
            }
            else
            {
                m_logger.Debug("No domains in inclusion list");
                TFASettings.Store.Dom_IncludedInTFA = new string[0];
            }

            // Duplicate user strings are written only once, even if the grid shows them twice.
            if (ExUserDG.RowCount != 0)
            {
                List<string> exUsers = new List<string>();
                foreach (DataGridViewRow row in ExUserDG.Rows)
                {
                    object cell = row.Cells["User"].Value;
                    if (cell != null)
                    {
                        string exUser = cell.ToString();
                        m_logger.DebugFormat("Saving exempt user: {0}", exUser);
                        if(!exUsers.Contains(exUser))
                            exUsers.Add(exUser);
                    }
                }
                TFASettings.Store.EU_UserList = exUsers.ToArray();
            }
            else
            {
                m_logger.Debug("No exempt users in list");
                TFASettings.Store.EU_UserList = new string[0];
            }

            // Only rows with both a domain and a realm are saved, so the blank new-row line and
            // half-filled rows are dropped.
            List<string> domainRealmPairs = new List<string>();
            foreach (DataGridViewRow row in DomainRealmList.Rows)
            {
                string domain = null;
                string realm = null;

                // for some reason we're getting DataGridViewButtonCell.Values when clicking the Add New Row button, extra code to work with that:
                object cell = row.Cells[0].Value;
                if (cell != null)
                    domain = cell.ToString();
                cell = row.Cells[1].Value;
                if (cell != null)
                    realm = cell.ToString();

                if (!String.IsNullOrEmpty(domain) && !String.IsNullOrEmpty(realm))
                {
                    string dommap = domain + ":" + realm;
                    m_logger.DebugFormat("Saving domain-realm pair: {0}", dommap);
                    domainRealmPairs.Add(dommap);
                }
            }

            // An empty array is written when no pairs remain, which removes earlier mappings.
            TFASettings.Store.Dom_RealmMappings = domainRealmPairs.Count > 0 ? domainRealmPairs.ToArray() : new string[0];
        }

        /// <summary>
        /// Picking a file sets the text, whose TextChanged handler also sets Dirty. Cancelling the
        /// dialog leaves the path unchanged.
        /// </summary>
        private void CACertFileBrowseButton_Click(object sender, EventArgs e)
        {
            OpenFileDialog CACertFileBrowser = new OpenFileDialog();
            CACertFileBrowser.Multiselect = false;
            CACertFileBrowser.Title = "Select CA certificate";
            if (CACertFileBrowser.ShowDialog() == DialogResult.OK)
            {
                CACertFileTextBox.Text = CACertFileBrowser.FileName;
                Dirty = true;
            }
        }

        /// <summary>
        /// Server subject name, CA file path and browse button are usable only while verification
        /// is checked.
        /// </summary>
        private void VerifyCACertCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            bool s = VerifyCACertCheckBox.CheckState == CheckState.Checked;
            ServerSubjNameTextBox.Enabled = s;
            CACertFileTextBox.Enabled = s;
            CACertFileBrowseButton.Enabled = s;
            Dirty = true;
        }

        /// <summary>
        /// Also attached to the three 2FA protection radio buttons. For any sender it sets Block to
        /// the opposite of Allow and marks the form dirty.
        /// </summary>
        private void AuthFailAllowRB_CheckedChanged(object sender, EventArgs e)
        {
            AuthFailBlockRB.Checked = !AuthFailAllowRB.Checked;
            Dirty = true;
        }

        /// <summary>
        /// Each selected row's short name is copied to the included grid, then removed from the
        /// available one. Dirty is set only if at least one row moved.
        /// </summary>
        private void domSendRBtn_Click(object sender, EventArgs e)
        {
            foreach (DataGridViewRow row in AvailDomDG.SelectedRows)
            {
                IncDomDG.Rows.Add(row.Cells["Domain"].Value.ToString());
                AvailDomDG.Rows.Remove(row);
                Dirty = true;
            }
        }

        private void domSendLBtn_Click(object sender, EventArgs e)
        {
            foreach (DataGridViewRow row in IncDomDG.SelectedRows)
            {
                AvailDomDG.Rows.Add(row.Cells["Domain2"].Value.ToString());
                IncDomDG.Rows.Remove(row);
                Dirty = true;
            }
        }

        /// <summary>
        /// Dirty is raised only when a row was actually removed.
        /// </summary>
        private void RmExUserBtn_Click(object sender, EventArgs e)
        {
            foreach (DataGridViewRow row in ExUserDG.SelectedRows)
            {
                ExUserDG.Rows.Remove(row);
                Dirty = true;
            }
        }

        /// <summary>
        /// Walks the objectClass values in order. An organizationalUnit or container returns true
        /// at once, and a group or computer returns false at once. A person only marks a possible
        /// user, settled after the loop. For example, the values top, person, organizationalPerson,
        /// user, computer set the flag at person but return false at computer.
        /// </summary>
        bool is_entry_container_or_user(DirectoryEntry entry)
        {
            bool maybe_user = false;
            foreach (string attributeName in entry.Properties.PropertyNames)
            {
                if (attributeName == "objectClass")
                {
                    foreach (object o in entry.Properties[attributeName])
                    {
                        string s = o.ToString();
                        if (s == "organizationalUnit" || s == "container")
                            return true;
                        else if (s == "person")
                            maybe_user = true;
                        else if (s == "group" || s == "computer")
                            return false;
                    }
                }
            }

            if (maybe_user)
                return true;

            return false;
        }

        /// <summary>
        /// An item must be selected, since SelectedIndex -1 would throw before the try block. The
        /// short name is turned back into the LDAP name through m_DomainsR.
        /// </summary>
        private void ExUserDomDD_SelectedIndexChanged(object sender, EventArgs e)
        {
            string DomainNetbiosName = ExUserDomDD.Items[ExUserDomDD.SelectedIndex].ToString();
            string DomainName = m_DomainsR[DomainNetbiosName];

            m_logger.DebugFormat("Loading tree for domain {0}", DomainName);

            ExUserDomBrowser.BeginUpdate();
            ExUserDomBrowser.Nodes.Clear();
            // Forces a collection after clearing the nodes, so DirectoryEntry objects held in old
            // node tags can be released.
            GC.Collect(); // try to free any residual stuff from DirectoryEntries

            try
            {
                DirectoryEntry startingLevel = new DirectoryEntry("LDAP://" + DomainName);
                if (startingLevel == null)
                    throw new Exception("Failed to connect to " + DomainName);

                TreeNode root = ExUserDomBrowser.Nodes.Add(startingLevel.Name);
                root.Tag = startingLevel;

                m_logger.DebugFormat("Base node: {0}", startingLevel.Name);

                // Only the first level under the root is added. Each node keeps its DirectoryEntry
                // in Tag, and load_child_nodes and AddExUserBtn_Click read it from there.
                foreach (DirectoryEntry child in startingLevel.Children)
                {
                    if (is_entry_container_or_user(child))
                    {

                        TreeNode currentNode = root.Nodes.Add(child.Name);
                        currentNode.Tag = child;
                        currentNode.Name = child.Name;

                        m_logger.DebugFormat("Child node: {0}", currentNode.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                // The tree is cleared on failure, and EndUpdate still runs after the catch, so the
                // view is never left suspended.
                m_logger.ErrorFormat("Caught exception while loading tree: {0}", ex);
                ExUserDomBrowser.Nodes.Clear();
            }

            ExUserDomBrowser.EndUpdate();
        }

        /// <summary>
        /// Placeholder node texts, also used as node names: "Loading..." marks a node with children
        /// not yet read, and "No children" marks an empty one.
        /// </summary>
        const string loadingstr = "Loading...";
        const string nochildrenstr = "No children";

        /// <summary>
        /// A node without a DirectoryEntry tag, or whose children are all filtered out, gets the
        /// "No children" placeholder so it still shows as expanded.
        /// </summary>
        private void load_child_nodes(TreeNode parentNode)
        {
            DirectoryEntry currentEntry = (DirectoryEntry)parentNode.Tag;
            if (currentEntry == null)
            {
                parentNode.Nodes.Add(nochildrenstr).Name = nochildrenstr;
                return;
            }
            m_logger.DebugFormat("Base node: {0}", currentEntry.Name);

            foreach (DirectoryEntry child in currentEntry.Children)
            {
                if (is_entry_container_or_user(child)) // can only contain folders
                {
                    TreeNode currentNode = parentNode.Nodes.Add(child.Name);
                    currentNode.Tag = child;
                    currentNode.Name = child.Name;

                    m_logger.DebugFormat("Child node: {0}", child.Name);
                }
            }

            if (parentNode.Nodes.Count == 0)
            {
                parentNode.Nodes.Add(nochildrenstr).Name = nochildrenstr;
            }
        }


        // for each of the child nodes in the supplied treenode, add 
        // a temporary child node for each node, so we know to test it for child 
        // nodes the next time it is expanded.
        private void load_child_stubs(TreeNode parentNode)
        {
            foreach (TreeNode currentNode in parentNode.Nodes)
            {
                // Tests only whether a first child exists instead of listing them all. Every node
                // here must carry a DirectoryEntry tag, so this must run before placeholders are
                // added, since they have none.
                if (((DirectoryEntry)currentNode.Tag).Children.GetEnumerator().MoveNext()) // this has to be much faster
                {
                    currentNode.Nodes.Add(loadingstr).Name = loadingstr;
                }
            }
        }
       
        private void ExUserDomBrowser_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
        }

        private void AdminORList_KeyPress(object sender, KeyPressEventArgs e)
        {
        }

        private void ExUserDomBrowser_AfterExpand(object sender, TreeViewEventArgs e)
        {
        }

        /// <summary>
        /// Disposing the tree view and forcing a collection lets the DirectoryEntry objects in its
        /// tags be released when the dialog closes.
        /// </summary>
        private void Configuration_FormClosed(object sender, FormClosedEventArgs e)
        {
            ExUserDomBrowser.Dispose();
            GC.Collect();
        }

        /// <summary>
        /// Only a selected node whose objectClass includes person and that has a sAMAccountName is
        /// added. Organizational units and containers are rejected at once.
        /// </summary>
        private void AddExUserBtn_Click(object sender, EventArgs e)
        {
            bool isUser = false;
            string sAMName = null;

            if (ExUserDomBrowser.SelectedNode != null)
            {
                DirectoryEntry selectedEntry = (DirectoryEntry)ExUserDomBrowser.SelectedNode.Tag;

                foreach (string attributeName in selectedEntry.Properties.PropertyNames)
                {
                    if (attributeName == "objectClass")
                    {
                        foreach (object o in selectedEntry.Properties[attributeName])
                        {
                            string s = o.ToString();
                            if (s == "organizationalUnit" || s == "container")
                            {
                                m_logger.DebugFormat("Cant select container {0} as a user", selectedEntry.Name);
                                return;
                            }
                            else if (s == "person")
                                isUser = true;
                        }
                    }
                    else if (attributeName == "sAMAccountName")
                    {
                        object o = selectedEntry.Properties[attributeName][0];
                        if (o != null)
                            sAMName = o.ToString();
                    }
                }

                if (isUser && sAMName != null)
                {
                    // The entry is the drop-down's short domain name plus the account, for example
                    // "EXAMPLE" and "jdoe" give "EXAMPLE\jdoe".
                    string selRow = ExUserDomDD.Items[ExUserDomDD.SelectedIndex].ToString() + @"\" + sAMName;

                    foreach (DataGridViewRow considRow in ExUserDG.Rows)
                    {
                        // An existing identical entry stops the add, so the grid holds each user
                        // once.
                        if (considRow.Cells[0].Value.ToString() == selRow)
                        {
                            m_logger.DebugFormat("Username {0} already exists in table", selRow);
                            return;
                        }
                    }

                    ExUserDG.Rows.Add(selRow);
                }
                else
                {
                    m_logger.DebugFormat("Failed to get user/sAMAccountName for entry {0}", selectedEntry.Name);
                }

                // Dirty is set whenever a non-container node was processed, whether or not a row
                // was added.
                Dirty = true;
            }
        }

        private void Configuration_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Shared by the text boxes and the Exchange version combo box. Any edit, including the
        /// values filled in while loading, marks the form dirty.
        /// </summary>
        private void GenericSetting_Changed(object sender, EventArgs e)
        {
            Dirty = true;
        }
        /// <summary>
        /// Keeps Block the opposite of Allow, the same pairing used by
        /// AuthFailAllowRB_CheckedChanged.
        /// </summary>
        private void AuthNoTokenAllowRB_CheckedChanged(object sender, EventArgs e)
        {
            AuthNoTokenBlockRB.Checked = !AuthNoTokenAllowRB.Checked;
            Dirty = true;
        }

        private void RealmBasedCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            Dirty = true;
        }

        private void cbHideOTP_CheckedChanged(object sender, EventArgs e)
        {
            Dirty = true;
        }
        
    }
}
