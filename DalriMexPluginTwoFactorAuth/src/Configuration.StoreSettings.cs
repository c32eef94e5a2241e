/*
 * Copies the configuration form's controls into Settings.Store. Text fields are trimmed, numeric
 * fields go through Convert.ToInt32, and the REST API keys and the offline shared secret are
 * written with SetEncryptedSetting. A registry DWORD is updated so that one bit of it turns push
 * notification on or off. Each grid becomes a string array, and a grid with no rows is stored as
 * an empty array. The included-domains step reads m_DomainsR, which must already map each domain
 * shown in that grid.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using log4net;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.DirectoryServices;
using System.Linq;
using Newtonsoft.Json;
using DalriMex.Core;
using DalriMex.Shared;
using System.Net.NetworkInformation;

namespace DalriMex.Plugin.TwoFactorAuth
{
    /// <summary>
    /// form for configuring the TwoFactorAuth plugin and addin
    /// </summary>
    public partial class Configuration : Form
    {
        #region Private Methods

        private void StoreSettings()
        {
            m_logger.Debug("Saving settings");
            Settings.Store.Gen_FacHost = FACNameIPTextBox.Text.Trim();
            Settings.Store.Gen_AdminName = FACAdminTB.Text.Trim();
            Settings.Store.SetEncryptedSetting("Gen_RestAPIKey", RestAPIKeyTextBox.Text.Trim());
            Settings.Store.Auth_RealmBased = RealmBasedCheckBox.CheckState == CheckState.Checked;
            Settings.Store.Gen_VerifyServerCert = VerifyCACertCheckBox.CheckState == CheckState.Checked;
            Settings.Store.Gen_ServerSubjName = ServerSubjNameTextBox.Text.Trim();
            Settings.Store.Gen_CACertificateFile = CACertFileTextBox.Text.Trim();
            Settings.Store.Gen_AltFacEnabled = SecondaryFacCheckBox.Checked;
            Settings.Store.Gen_AltFacHost = FACNameIPTextBox2.Text.Trim();
            Settings.Store.Gen_AltAdminName = FACAdminTB2.Text.Trim();
            Settings.Store.SetEncryptedSetting("Gen_AltRestAPIKey", RestAPIKeyTextBox2.Text.Trim());
            Settings.Store.Gen_AltVerifyServerCert = VerifyCACertCheckBox2.Checked;
            Settings.Store.Gen_AltServerSubjName = ServerSubjNameTextBox2.Text.Trim();
            Settings.Store.Gen_AltCACertificateFile = CACertFileTextBox2.Text.Trim();
            // Convert.ToInt32 throws FormatException on empty or non-numeric text and
            // OverflowException on values past Int32 range. Every setting assigned above stays
            // written when that happens, and the rest of the method does not run.
            Settings.Store.Auth_Timeout = Convert.ToInt32(TimeoutTextBox.Text.Trim());
            Settings.Store.Auth_NumRetries = Convert.ToInt32(RetriesTextBox.Text.Trim());
            // The cache period is parsed and stored only in allow mode. In block mode the
            // previously stored period is left unchanged.
            if (AuthFailAllowRB.Checked)
            {
                Settings.Store.Auth_CacheCredPeriod = Convert.ToInt32(CacheCredPeriodTB.Text.Trim());
                Settings.Store.Auth_FailAction = (int)Settings.AuthFailActions.AUTH_FAIL_ACTION_ALLOW;
            }
            else
            {
                Settings.Store.Auth_FailAction = (int)Settings.AuthFailActions.AUTH_FAIL_ACTION_BLOCK;
            }
            Settings.Store.Auth_OfflineEnabled = EnableOfflineCB.CheckState == CheckState.Checked;
            Settings.Store.SetEncryptedSetting("Auth_OfflineSharedSecret", SharedSecretTextBox.Text.Trim());

            // store push notification setting
            using (Microsoft.Win32.RegistryKey RK = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Garleto\\DalriMex_v1.0", true))
            {
                // If the registry key is missing, the push choice is not saved and no error is
                // raised.
                if (RK != null)
                {
                    // If the value is absent, PluginLoader.m_defaultPluginStates is used instead.
                    // The cast to int expects the value to be stored as a DWORD.
                    int pluginsEnabled = (int)RK.GetValue("27C65014-B660-4141-B9C4-9D35CFE99AE5", PluginLoader.m_defaultPluginStates);
                    if (checkPush.Checked)
                    {
                        // Only the push bit changes and every other plugin bit is kept. For
                        // example, 0b0101 with a mask of 0b0010 becomes 0b0111 here, and the else
                        // branch turns 0b0111 back into 0b0101.
                        pluginsEnabled |= PluginLoader.PushNotificationState;
                    }
                    else
                    {
                        pluginsEnabled &= ~PluginLoader.PushNotificationState;
                    }
                    RK.SetValue("27C65014-B660-4141-B9C4-9D35CFE99AE5", pluginsEnabled, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }

            Settings.Store.Auth_AllowAdminOTP = AllowAdminORCB.Checked;
            if (AdminORList.RowCount > 0)
            {
                List<string> overrideAdmins = new List<string>();
                // Rows whose cell is null, such as an empty new-entry row, are skipped. Entries
                // that are only whitespace are dropped after trimming, though the debug line logs
                // the untrimmed value.
                foreach (DataGridViewRow dr in AdminORList.Rows)
                {
                    object value = dr.Cells["Administrators"].Value;
                    if (value != null)
                    {
                        string admin = value.ToString().Trim();
                        m_logger.DebugFormat("Saving override admin: {0}", value);
                        if (admin.Length > 0)
                        {
                            overrideAdmins.Add(admin);
                        }
                    }
                }
                Settings.Store.Auth_AdminOverrideNames = overrideAdmins.ToArray();
            }
            else
            {
                m_logger.Debug("No override admins in list");
                Settings.Store.Auth_AdminOverrideNames = new string[0];
            }

            if (IncDomDG.RowCount > 0)
            {
                List<string> includedDomains = new List<string>();
                foreach (DataGridViewRow dr in IncDomDG.Rows)
                {
                    // Domain names are neither trimmed nor checked for duplicates. Each one is
                    // stored as the m_DomainsR entry for that domain, a colon, then the domain.
                    // For example, CORP whose entry is X is saved as X:CORP.
                    object value = dr.Cells["Domain2"].Value;
                    if (value != null)
                    {
                        string domain = value.ToString();
                        domain = m_DomainsR[domain] + ":" + domain;
                        m_logger.DebugFormat("Saving included domain: {0}", domain);
                        includedDomains.Add(domain);
                    }
                }
                Settings.Store.Dom_IncludedInTFA = includedDomains.ToArray();
            }
            else
            {
                m_logger.Debug("No domains in inclusion list");
                Settings.Store.Dom_IncludedInTFA = new string[0];
            }

            // The mode starts as None and each checked radio button overrides it in turn. If both
            // buttons were checked, Specific would win because it is tested last.
            Settings.DefaultDomainMode dm = Settings.DefaultDomainMode.DDMODE_NONE;
            dm = DDMostRecentRB.Checked ? Settings.DefaultDomainMode.DDMODE_MOSTRECENT : dm;
            dm = DDSpecificRB.Checked ? Settings.DefaultDomainMode.DDMODE_SPECIFIC : dm;
            if (dm == Settings.DefaultDomainMode.DDMODE_NONE)
            {
                m_logger.Debug("Setting default domain to None");
            }
            else if (dm == Settings.DefaultDomainMode.DDMODE_MOSTRECENT)
            {
                m_logger.DebugFormat("Setting default domain to Most Recent - initially {0}", (string)DDSpecificComboBox.SelectedItem);
            }
            else
            {
                m_logger.DebugFormat("Setting default domain to {0}", (string)DDSpecificComboBox.SelectedItem);
            }
            Settings.Store.Dom_DefaultDomainMode = (int)dm;
            // The combo box selection is stored whatever the mode, so Most Recent keeps it as its
            // starting value. With no selection, an empty string is written instead of null.
            Settings.Store.Dom_DefaultDomain = (string)DDSpecificComboBox.SelectedItem ?? "";

            List<string> realmMap = new List<string>();
            // This grid is read by column index rather than by name, and without a row-count
            // check. A row is kept only when both cells hold a value, so a domain CORP with a
            // realm EXAMPLE.COM is saved as CORP:EXAMPLE.COM. No rows, or only incomplete ones,
            // leave an empty array.
            foreach (System.Windows.Forms.DataGridViewRow dr in OfflineRealmList.Rows)
            {
                string dom = null, realm = null;
                object value = dr.Cells[0].Value;
                if (value != null)
                {
                    dom = value.ToString();
                }
                value = dr.Cells[1].Value;
                if (value != null)
                {
                    realm = value.ToString();
                }
                if (dom != null && realm != null)
                {
                    string mapping = dom + ":" + realm;
                    m_logger.DebugFormat("Saving domain-realm pair: {0}", mapping);
                    realmMap.Add(mapping);
                }
            }
            if (realmMap.Count > 0)
            {
                Settings.Store.Dom_RealmMappings = realmMap.ToArray();
            }
            else
            {
                Settings.Store.Dom_RealmMappings = new string[0];
            }

            // Values are not trimmed. Duplicates are removed by exact, case-sensitive matching, so
            // "bob" and "Bob" are both kept. The list is sorted before it is stored, which means
            // the saved order can differ from the grid order.
            if (ExUserDG.RowCount > 0)
            {
                List<string> userlist = new List<string>();
                foreach (DataGridViewRow dr in ExUserDG.Rows)
                {
                    object value = dr.Cells["User"].Value;
                    if (value != null)
                    {
                        string user = value.ToString();
                        m_logger.DebugFormat("Saving exempt user: {0}", user);
                        if (!userlist.Contains(user))
                        {
                            userlist.Add(user);
                        }
                    }
                }
                userlist.Sort();
                Settings.Store.EU_UserList = userlist.ToArray();
            }
            else
            {
                m_logger.Debug("No exempt users in list");
                Settings.Store.EU_UserList = new string[0];
            }

            // Exempt groups follow the same rules as exempt users: null cells are skipped, exact
            // duplicates are dropped, and the result is sorted.
            if (ExGroupDG.RowCount > 0)
            {
                List<string> grouplist = new List<string>();
                foreach (DataGridViewRow dr in ExGroupDG.Rows)
                {
                    object value = dr.Cells["Group"].Value;
                    if (value != null)
                    {
                        string group = value.ToString();
                        m_logger.DebugFormat("Saving exempt group: {0}", group);
                        if (!grouplist.Contains(group))
                        {
                            grouplist.Add(group);
                        }
                    }
                }
                grouplist.Sort();
                Settings.Store.EU_GroupList = grouplist.ToArray();
            }
            else
            {
                m_logger.Debug("No exempt groups in list");
                Settings.Store.EU_GroupList = new string[0];
            }

            // The cache flag is always stored, but the period is parsed only when caching is on.
            // Otherwise the old period stays in the store, and invalid text in the period box is
            // not checked.
            Settings.Store.EU_UserGroupsCached = UserGroupCacheCB.Checked;
            if (UserGroupCacheCB.Checked)
            {
                Settings.Store.EU_UserGroupCachePeriod = Convert.ToInt32(UserGroupCacheTB.Text.Trim());
            }
        }
        #endregion
    }
}
