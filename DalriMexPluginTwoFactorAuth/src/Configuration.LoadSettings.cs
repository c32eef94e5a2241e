/*
 * Fills the Configuration form's controls from the plugin's settings store and from one registry
 * value. LoadSettings copies the primary and secondary server settings, retries, timeout, failure
 * action, admin overrides, offline secret, domain lists, realm mappings and excluded users and
 * groups into text boxes, check boxes, radio buttons and grids. Enabled states of dependent
 * controls are set from the same values, so the form opens consistent. The m_Domains and
 * m_DomainsR lookup tables are built on the first call, and the domain, realm and excluded-user
 * steps later in the method read from them.
 */
using DalriMex.Core;
using DalriMex.Shared;
using log4net;
using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace DalriMex.Plugin.TwoFactorAuth
{
		public partial class Configuration : Form
		{
				private void LoadSettings()
				{
						FACNameIPTextBox.Text = Settings.Store.Gen_FacHost;
						FACAdminTB.Text = Settings.Store.Gen_AdminName;
						RestAPIKeyTextBox.Text = Settings.Store.GetEncryptedSetting("Gen_RestAPIKey");

						VerifyCACertCheckBox.CheckState = Settings.Store.Gen_VerifyServerCert ? CheckState.Checked : CheckState.Unchecked;
						bool realmBased = false;
						// Any exception while reading Auth_RealmBased leaves the realm-based box
						// unchecked.
						try
						{
							realmBased = Settings.Store.Auth_RealmBased;
						}
						catch (Exception)
						{
							realmBased = false;
						}

						RealmBasedCheckBox.CheckState = realmBased ? CheckState.Checked : CheckState.Unchecked;
						// These reads depend on the CheckState assigned above, so the certificate
						// fields are enabled only when verification is on.
						CACertFileTextBox.Enabled = VerifyCACertCheckBox.Checked;
						CACertFileBrowseButton.Enabled = VerifyCACertCheckBox.Checked;
						ServerSubjNameTextBox.Enabled = VerifyCACertCheckBox.Checked;
						CACertFileTextBox.Text = Settings.Store.Gen_CACertificateFile;
						ServerSubjNameTextBox.Text = Settings.Store.Gen_ServerSubjName;

						// Secondary FAC
						bool altFacEnabled = Settings.Store.Gen_AltFacEnabled;
						SecondaryFacCheckBox.CheckState = altFacEnabled ? CheckState.Checked : CheckState.Unchecked;
						FACNameIPTextBox2.Text = Settings.Store.Gen_AltFacHost;
						FACAdminTB2.Text = Settings.Store.Gen_AltAdminName;
						RestAPIKeyTextBox2.Text = Settings.Store.GetEncryptedSetting("Gen_AltRestAPIKey");
						VerifyCACertCheckBox2.CheckState = Settings.Store.Gen_AltVerifyServerCert ? CheckState.Checked : CheckState.Unchecked;
						CACertFileTextBox2.Enabled = VerifyCACertCheckBox2.Checked;
						CACertFileBrowseButton2.Enabled = VerifyCACertCheckBox2.Checked;
						ServerSubjNameTextBox2.Enabled = VerifyCACertCheckBox2.Checked;
						CACertFileTextBox2.Text = Settings.Store.Gen_AltCACertificateFile;
						ServerSubjNameTextBox2.Text = Settings.Store.Gen_AltServerSubjName;

						RetriesTextBox.Text = Convert.ToString((int)Settings.Store.Auth_NumRetries);
						TimeoutTextBox.Text = Convert.ToString((int)Settings.Store.Auth_Timeout);

						int authFailAction = Settings.Store.Auth_FailAction;
						AuthFailAllowRB.Checked = authFailAction == (int)Settings.AuthFailActions.AUTH_FAIL_ACTION_ALLOW;
						// Every stored value other than ALLOW selects Block, so an unrecognised
						// value shows as Block.
						AuthFailBlockRB.Checked = !(authFailAction == (int)Settings.AuthFailActions.AUTH_FAIL_ACTION_ALLOW);
						CacheCredPeriodTB.Enabled = authFailAction == (int)Settings.AuthFailActions.AUTH_FAIL_ACTION_ALLOW;

						// The default stays in effect if the registry key is missing or has no
						// value under this name, because GetValue returns the supplied default.
						int enableBits = PluginLoader.m_defaultPluginStates;	// Default
						using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Garleto\\DalriMex_v1.0", true))
						{
							if (key != null)
							{
								enableBits = (int)(key.GetValue("27C65014-B660-4141-B9C4-9D35CFE99AE5", enableBits));
							}
						}

						// Only the PushNotificationState bit matters: if that flag were 4 and
						// enableBits were 6, then 6 & 4 = 4, so the box would be checked.
						this.checkPush.Checked = (enableBits & PluginLoader.PushNotificationState) != 0;
						bool allowAdmin = Settings.Store.Auth_AllowAdminOTP;
						AllowAdminORCB.Checked = allowAdmin;
						AdminORList.Enabled = allowAdmin;
						string[] adminOverrideNames = Settings.Store.Auth_AdminOverrideNames;
						foreach (string admin in adminOverrideNames)
						{
								AdminORList.Rows.Add(admin);
						}

						bool enableOffline = Settings.Store.Auth_OfflineEnabled;
						EnableOfflineCB.CheckState = enableOffline ? CheckState.Checked : CheckState.Unchecked;
						SharedSecretTextBox.Enabled = enableOffline;
						SharedSecretTextBox.Text = Settings.Store.GetEncryptedSetting("Auth_OfflineSharedSecret");
						CacheCredPeriodTB.Text = Convert.ToString((int)Settings.Store.Auth_CacheCredPeriod);

						// Each available domain string is split on the colon into a key and a
						// value, and m_DomainsR maps them in reverse. An entry with no colon makes
						// dom[1] throw, and a repeated part on either side makes Add throw.
						if (m_Domains == null) {
							string[] domains = DalriMex.Core.Settings.Get.AvailableDomains;
							m_Domains = new Dictionary<string, string>();
							m_DomainsR = new Dictionary<string, string>();
							foreach (var domain in domains) {
								string[] dom = domain.Split(':');
								m_logger.DebugFormat("Loading available domain {0} : {1} from registry", dom[0], dom[1]);
								m_Domains.Add(dom[0], dom[1]);
								m_DomainsR.Add(dom[1], dom[0]);
							}
						}

						string[] included = Settings.Store.Dom_IncludedInTFA;
						foreach (var includedEntry in included) {
							// Included entries use the same key:value form, but only the part
							// after the colon is shown in the grid.
							string[] incl = includedEntry.Split(':');
							IncDomDG.Rows.Add(incl[1]);
						}
						foreach (var domain in m_Domains) {
							// A domain appears in the available grid only if its exact key:value
							// string is not among the included entries. Every domain is added to
							// the default-domain combo.
							if (!included.Contains(domain.Key + ":" + domain.Value)) {
								AvailDomDG.Rows.Add(domain.Value);
							}
							DDSpecificComboBox.Items.Add(domain.Value);
						}

						if (DDSpecificComboBox.Items.Count > 0) {
							string dd = Settings.Store.Dom_DefaultDomain;
							// FindStringExact returns -1 when the stored name is absent, and
							// Math.Max turns that into 0, so the first item is selected.
							int idx = Math.Max(0, DDSpecificComboBox.FindStringExact(dd));
							DDSpecificComboBox.SelectedIndex = idx;
						}

						int domModeValue = Settings.Store.Dom_DefaultDomainMode;
						// A stored number matching none of the three modes leaves all three radio
						// buttons unchecked.
						Settings.DefaultDomainMode domMode = (Settings.DefaultDomainMode)domModeValue;
						DDNoneRB.Checked = domMode == Settings.DefaultDomainMode.DDMODE_NONE;
						DDMostRecentRB.Checked = domMode == Settings.DefaultDomainMode.DDMODE_MOSTRECENT;
						DDSpecificRB.Checked = domMode == Settings.DefaultDomainMode.DDMODE_SPECIFIC;

						// Each domain value starts out mapped to itself. A mapping "A:B" replaces
						// A's realm with B only if A is a known domain, so the grid row reads A |
						// B, and mappings for unknown names are dropped.
						Dictionary<string, string> offlineRealms = new Dictionary<string, string>();
						foreach (var dom in m_Domains) {
							offlineRealms.Add(dom.Value, dom.Value);
						}
						string[] realmMappings = Settings.Store.Dom_RealmMappings;
						foreach (var segment in realmMappings) {
							string[] segSplit = segment.Split(':');
							if (offlineRealms.ContainsKey(segSplit[0])) {
								offlineRealms[segSplit[0]] = segSplit[1];
							}
						}
						foreach (var realm in offlineRealms) {
							OfflineRealmList.Rows.Add(realm.Key, realm.Value);
						}
						foreach (var dom in m_Domains) {
							ExUserDomDD.Items.Add(dom.Value);
						}

						string[] userList = Settings.Store.EU_UserList;
						foreach (string user in userList) {
								ExUserDG.Rows.Add(user);
						}

						string[] groupList = Settings.Store.EU_GroupList;
						foreach (string grp in groupList) {
								ExGroupDG.Rows.Add(grp);
						}

						bool ugCacheEnabled = Settings.Store.EU_UserGroupsCached;
						UserGroupCacheCB.Checked = ugCacheEnabled;
						UserGroupCacheTB.Enabled = ugCacheEnabled;
						UserGroupCacheTB.Text = Convert.ToString(Settings.Store.EU_UserGroupCachePeriod);
				}
		}
}
