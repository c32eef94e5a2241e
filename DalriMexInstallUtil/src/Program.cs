/*
 * Runs after an installer as a command-line helper that takes one action argument and returns 0 on
 * success or 1 on failure. "post-install" locks down the main and plugin registry keys, cleans and
 * normalizes stored settings, reinstalls and starts the service, registers and enables the
 * credential provider, may turn on Safe Mode support, and finally resets file ACLs in the install
 * directory. "post-uninstall" stops and removes the service if present, deletes the settings key
 * tree and its Safe Mode entries, and unregisters the credential provider. All methods are static
 * and share only the path and SID constants and one logger. Any exception ends the action where it
 * is thrown, and Main turns it into exit code 1 without undoing earlier steps.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using log4net;
using DalriMex.CredentialProvider.Registration;
using DalriMex.Core;
using DalriMex.Shared.Logging;
using System.Threading;
using Microsoft.Win32;

using ILog = log4net.ILog;

namespace DalriMex.InstallUtil
{
    /// <summary>
    /// Has only static members: it is the process entry point and keeps no per-call state apart
    /// from the shared logger.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Used in three ways: to find the installed service by exact ServiceName match, in log
        /// text, and as the subkey name under SafeBoot\Network. Changing it changes all three.
        /// </summary>
        private static readonly string DALRIMEX_SERVICE_NAME = "TalviTra Agent";
        /// <summary>
        /// Joined with the install directory in DALRIMEX_SERVICE_FULL_PATH, which is the file given
        /// to installutil or InstallHelper.
        /// </summary>
        private static readonly string DALRIMEX_SERVICE_EXE = "DalriMex.Service.ServiceHost.exe";
        /// <summary>
        /// SetAclsOnDescendants leaves Users able to read and run only this file and its ".config"
        /// file.
        /// </summary>
        private static readonly string DALRIMEX_CONFIG_EXE = "DalriMex.Configuration.exe";

        /// <summary>
        /// Built-in group and account SIDs are made from well-known types, so the ACL code does not
        /// depend on localized account names.
        /// </summary>
        private static readonly SecurityIdentifier ADMIN_GROUP = new
            SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

        private static readonly SecurityIdentifier USERS_GROUP = new
            SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

        private static readonly SecurityIdentifier SYSTEM_ACCT = new
            SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

        private static readonly SecurityIdentifier AUTHED_USERS = new
            SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);

        /// <summary>
        /// installutil.exe is looked for in the directory of the running CLR. When it is absent,
        /// install and uninstall fall back to ManagedInstallerClass.InstallHelper.
        /// </summary>
        private static readonly string INSTALL_UTIL_PATH =
            Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "installutil.exe");

        /// <summary>
        /// The directory of this executable is treated as the install directory. It locates the
        /// service and configuration executables, is the root for file ACLs, and is saved as the
        /// InstallPath setting.
        /// </summary>
        private static readonly string DALRIMEX_FULL_PATH = 
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        private static readonly string DALRIMEX_SERVICE_FULL_PATH = 
            Path.Combine(DALRIMEX_FULL_PATH, DALRIMEX_SERVICE_EXE);

        private static ILog m_logger = LogManager.GetLogger("DalriMex.InstallUtil");

        /// <summary>
        /// Field initializers run before this body, and Logging.Init finishes before Main runs, so
        /// every log call made from Main onward happens after logging setup.
        /// </summary>
        static Program()
        {
            Logging.Init();
        }

        //
        // Entry/Exit
        //
        private static int Main(string[] args)
        {
            // With no argument, the run logs and returns 1 without doing any work. Only args[0] is
            // read and any extra arguments are ignored.
            if(args.Length == 0)
            {
                m_logger.Error("Missing argument.  Must be one of \"post-install\" or \"post-uninstall\".");
                return 1;
            }

            try
            {
                // The action name is matched without regard to case, so "POST-INSTALL" is accepted
                // too.
                if(args[0].Equals("post-install", StringComparison.CurrentCultureIgnoreCase))
                {
                    DoPostInstall();
                }
                else if(args[0].Equals("post-uninstall", StringComparison.CurrentCultureIgnoreCase))
                {
                    DoPostUninstall();
                }
                else
                {
                    m_logger.ErrorFormat("Unrecognzied action: {0}", args[0]);
                    return 1;
                }
            }
            catch (Exception e)
            {
                // Catches exceptions from every step of either action. The first failure skips all
                // later steps, and changes already made stay in place.
                m_logger.ErrorFormat("Exception occurred: {0}", e);
                return 1;
            }
            // The run returns 0 only when the chosen action finished without throwing.
            return 0;
        }

        /// <summary>
        /// Order matters: registry ACLs first, because CreateSubKey there also creates the keys if
        /// they are missing. Then settings are validated, the service is reinstalled and started,
        /// the credential provider is registered, Safe Mode support is applied, and file ACLs are
        /// set last. A throw in any step skips the ones after it.
        /// </summary>
        private static void DoPostInstall()
        {
            // Set ACLs on the agent and plugin registry keys
            string facSubKey = "SOFTWARE\\Garleto\\DalriMex_v1.0";
            // The plugin key sits under the main key, and its GUID matches the one
            // ValidateTFAPluginRegistry uses to open the plugin settings.
            string pluginSubKey = "SOFTWARE\\Garleto\\DalriMex_v1.0\\Plugins\\27c65014-b660-4141-b9c4-9d35cfe99ae5";

            // The main key gets Users read access. The plugin key is then locked to Administrators
            // and SYSTEM by the same method.
            SetRegistryAcls(facSubKey);
            SetRegistryAcls(pluginSubKey);

            // Validate Registry and settings
            ValidateRegistrySettingsFromInstaller();

            // Throws if the service executable is missing, which stops post-install before the
            // credential provider and ACL steps.
            InstallAndStartService();

            // Registration runs before enabling, and both use one manager object.
            RegisterAndEnableCredentialProvider();

            // A missing setting leaves disableMSPasswordProvider false. With force false,
            // ProhibitSafeModeFallbacks then returns without touching the registry.
            bool disableMSPasswordProvider = false;
            try
            {
                // A missing setting throws KeyNotFoundException, which is caught below so the
                // false default stays.
                disableMSPasswordProvider = Settings.Get.DisableMSPasswordProvider;
            }
            catch (KeyNotFoundException)
            {
                // Doesn't exist..it will get set properly in user GUI
            }
            // With force false, this call can only add the Safe Mode entries, and only when the
            // setting is true. It never removes them here.
            ProhibitSafeModeFallbacks(disableMSPasswordProvider, false);

            // Throws if the install directory is missing. Because this step is last, a throw here
            // still leaves the service and the credential provider installed.
            SetFileSystemAcls();
        }

        /// <summary>
        /// Runs in this order: service removal, then registry cleanup, then credential provider
        /// removal. An exception in an earlier step skips the later ones.
        /// </summary>
        private static void DoPostUninstall()
        {
            // Only try to uninstall if the service is present.
            // This is to avoid errors when MSI tables get royally messed up (as they often are).
            if (ServiceInstalled())
            {
                // Stop is requested before the uninstall, and it is skipped when the service is
                // not Running.
                StopService();
                UninstallService();
            }
            else
            {
                m_logger.Info(DALRIMEX_SERVICE_NAME + " service is not installed, skipping uninstall.");
            }

            // Remove all registry keys
            RemoveRegistryKeys();

            // Remove credential provider
            UninstallCredentialProvider();
        }


        /// <summary>
        /// Called after an encrypted read of settingName fails with a crypto or format error. It
        /// re-reads the setting as an ordinary value. A blank value is deleted; any other value is
        /// trimmed and written back through SetEncryptedSetting. For example, "  k1 " is stored
        /// encrypted as "k1".
        /// </summary>
        private static void onEncryptedSettingError(dynamic tfa_settings, string settingName)
        {
            string v = tfa_settings.GetSetting(settingName);
            // A whitespace-only value counts as empty, so "   " is deleted and not encrypted.
            if (v.Trim().Length == 0)
            {
                m_logger.ErrorFormat("Empty {0} set, deleting", settingName);
                tfa_settings.DeleteSubSetting(settingName);
            }
            else
            {
                tfa_settings.SetEncryptedSetting(settingName, v.Trim());
            }
        }


        /// <summary>
        /// Checks each plugin setting in its own try block, so one missing key
        /// (KeyNotFoundException) skips only that check. Invalid scalar values are deleted, and
        /// list values are rewritten in flattened form. domains and domainsR are the two directions
        /// of the same name pairing, and domlist holds "a:b" pairs taken from live domain info.
        /// </summary>
        private static void ValidateTFAPluginRegistry(Dictionary<string,string> domains, Dictionary<string,string> domainsR, List<string> domlist)
        {
            // The settings object is dynamic, so each GetSetting result is converted to string,
            // int or string[] at run time by the variable it is assigned to.
            dynamic tfa_settings =
                    new DalriMex.Shared.Settings.DalriMexDynamicSettings(new Guid("{27C65014-B660-4141-B9C4-9D35CFE99AE5}"));

            m_logger.Debug("Validating TFA Plugin settings in registry after installation");
            // Validate the authentication server host
            try
            {
                // Only blank or whitespace values are deleted. A non-blank value is kept as
                // stored, even with spaces around it.
                if (tfa_settings.GetSetting("Gen_FacHost").Trim().Length == 0)
                {
                    m_logger.Error("Empty Gen_FacHost set, deleting");
                    tfa_settings.DeleteSubSetting("Gen_FacHost");
                }
            }
            catch (KeyNotFoundException)
            { }
            // Validate admin users
            try
            {
                if (tfa_settings.GetSetting("Gen_AdminName").Trim().Length == 0)
                {
                    m_logger.Error("Empty Gen_AdminName set, deleting");
                    tfa_settings.DeleteSubSetting("Gen_AdminName");
                }
            }
            catch (KeyNotFoundException)
            { }
            // Validate the REST API key
            try
            {
                // The value is read only to test that it decrypts and is then discarded. A missing
                // key is accepted, and a decrypt or format error sends the setting to
                // onEncryptedSettingError.
                tfa_settings.GetEncryptedSetting("Gen_RestAPIKey");
            }
            catch (KeyNotFoundException)
            { }
            catch (System.Security.Cryptography.CryptographicException)
            {
                onEncryptedSettingError(tfa_settings, "Gen_RestAPIKey");
            }
            catch (FormatException)
            {
                onEncryptedSettingError(tfa_settings, "Gen_RestAPIKey");
            }
            // Validate the server subj name
            try
            {
                if(tfa_settings.GetSetting("Gen_ServerSubjName").Trim().Length == 0)
                {
                    m_logger.Error("Empty Gen_ServerSubjName set, deleting");
                    tfa_settings.DeleteSubSetting("Gen_ServerSubjName");
                }
            }
            catch (KeyNotFoundException)
            { }
            // Validate the CA file
            try
            {
                // A blank path is deleted. A non-blank path is also deleted when File.Exists is
                // false for the untrimmed string, so a path with trailing spaces can be removed.
                string CAFile = tfa_settings.GetSetting("Gen_CACertificateFile");
                if (CAFile.Trim().Length == 0)
                {
                    m_logger.Error("Empty Gen_CACertificateFile set, deleting");
                    tfa_settings.DeleteSubSetting("Gen_CACertificateFile");
                }
                else if(!File.Exists(CAFile))
                {
                    m_logger.Error("CA cert specified by Gen_CACertificateFile doesn't exist, deleting");
                    tfa_settings.DeleteSubSetting("Gen_CACertificateFile");
                }
            }
            catch (KeyNotFoundException)
            { }
            // alt authentication server host
            try
            {
                if (tfa_settings.GetSetting("Gen_AltFacHost").Trim().Length == 0)
                {
                    m_logger.Error("Empty Gen_AltFacHost set, deleting");
                    tfa_settings.DeleteSubSetting("Gen_AltFacHost");
                }
            }
            catch (KeyNotFoundException)
            { }
            // Validate alt admin users
            try
            {
                if (tfa_settings.GetSetting("Gen_AltAdminName").Trim().Length == 0)
                {
                    m_logger.Error("Empty Gen_AltAdminName set, deleting");
                    tfa_settings.DeleteSubSetting("Gen_AltAdminName");
                }
            }
            catch (KeyNotFoundException)
            { }
            // Validate the alt REST API key
            try
            {
                tfa_settings.GetEncryptedSetting("Gen_AltRestAPIKey");
            }
            catch (KeyNotFoundException)
            { }
            catch (System.Security.Cryptography.CryptographicException)
            {
                onEncryptedSettingError(tfa_settings, "Gen_AltRestAPIKey");
            }
            catch (FormatException)
            {
                onEncryptedSettingError(tfa_settings, "Gen_AltRestAPIKey");
            }
            // Validate the alt server subj name
            try
            {
                if(tfa_settings.GetSetting("Gen_AltServerSubjName").Trim().Length == 0)
                {
                    m_logger.Error("Empty Gen_AltServerSubjName set, deleting");
                    tfa_settings.DeleteSubSetting("Gen_AltServerSubjName");
                }
            }
            catch (KeyNotFoundException)
            { }
            // Validate the alt CA file
            try
            {
                string CAFile = tfa_settings.GetSetting("Gen_AltCACertificateFile");
                if (CAFile.Trim().Length == 0)
                {
                    m_logger.Error("Empty Gen_AltCACertificateFile set, deleting");
                    tfa_settings.DeleteSubSetting("Gen_AltCACertificateFile");
                }
                else if (!File.Exists(CAFile))
                {
                    m_logger.Error("CA cert specified by Gen_AltCACertificateFile doesn't exist, deleting");
                    tfa_settings.DeleteSubSetting("Gen_AltCACertificateFile");
                }
            }
            catch (KeyNotFoundException)
            { }

            // REST API retries
            try
            {
                // Allowed range is 0 to 3 inclusive. For example, 3 is kept and 5 or -1 is
                // deleted.
                int retries = tfa_settings.GetSetting("Auth_NumRetries");

                // NumRetries should be in the range 0..3 inclusive
                if (retries < 0 || retries > 3)
                {
                    m_logger.Error("Invalid Auth_NumRetries value, deleting");
                    tfa_settings.DeleteSubSetting("Auth_NumRetries");
                }
            }
            catch (KeyNotFoundException)
            {
                // Doesn't exist..it will get set properly in user GUI
            }
            // REST API timeout
            try
            {
                // Allowed range is 0 to 300 seconds inclusive, so 300 is kept and 301 is deleted.
                int timeout = tfa_settings.GetSetting("Auth_Timeout");

                // 5 minute cutoff
                if (timeout < 0 || timeout > 300)
                {
                    m_logger.Error("Invalid Auth_Timeout value, deleting");
                    tfa_settings.DeleteSubSetting("Auth_Timeout");
                }
            }
            catch (KeyNotFoundException)
            {
                // Doesn't exist..it will get set properly in user GUI
            }
            // Auth failure critical vs non-critical
            try
            {
                // Only 0 and 1 are kept; every other number is deleted.
                int FailAction = tfa_settings.GetSetting("Auth_FailAction");

                if (FailAction != 0 && FailAction != 1)
                {
                    m_logger.Error("Invalid Auth_FailAction value, deleting");
                    tfa_settings.DeleteSubSetting("Auth_FailAction");
                }
            }
            catch (KeyNotFoundException)
            {
                // Doesn't exist..it will get set properly in user GUI
            }
            // Validate cache credential period
            try
            {
                // Only negative periods are deleted. There is no upper limit.
                if (tfa_settings.GetSetting("Auth_CacheCredPeriod") < 0)
                {
                    m_logger.Error("Invalid Auth_CacheCredPeriod value, deleting");
                    tfa_settings.DeleteSubSetting("Auth_CacheCredPeriod");
                }
            }
            catch (KeyNotFoundException)
            {
                // Doesn't exist..it will get set properly in user GUI
            }
            // Validate Offline secret
            try
            {
                tfa_settings.GetEncryptedSetting("Auth_OfflineSharedSecret");
            }
            catch (KeyNotFoundException)
            { }
            catch (System.Security.Cryptography.CryptographicException)
            {
                onEncryptedSettingError(tfa_settings, "Auth_OfflineSharedSecret");
            }
            catch (FormatException)
            {
                onEncryptedSettingError(tfa_settings, "Auth_OfflineSharedSecret");
            }
            // Validate Admin Overrides
            try
            {
                // Each stored string may hold several comma-separated names, and these are
                // flattened into one array. For example, ["a,b", "c"] becomes ["a","b","c"]. Empty
                // pieces are dropped, but order is kept and there is no trimming or duplicate
                // removal. The setting is rewritten even when nothing changed.
                string[] overrides = tfa_settings.GetSetting("Auth_AdminOverrideNames");
                List<string> users = new List<string>();
                foreach(string optionset in overrides)
                {
                    foreach (string username in (optionset.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)))
                    {
                        users.Add(username);
                    }
                }
                // We're going to save an array of user names
                tfa_settings.SetSetting("Auth_AdminOverrideNames", users.ToArray());
            }
            catch (KeyNotFoundException)
            { }
            // Validate Included Domains
            try
            {
                // Rewrites every comma piece into a canonical "key:value" pair. A piece equal to a
                // domlist entry is kept as is. Any other piece is looked up in upper case, and
                // pieces found in neither map are dropped with an error log.
                string[] included = tfa_settings.GetSetting("Dom_IncludedInTFA");
                List<string> domout = new List<string>();
                string v1 = null, v2 = null;
                foreach (string optionset in included)
                {
                    foreach (string s in optionset.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Contains here is an exact string match. When domain info came from the
                        // registry, domlist holds at most ".:.", so other pieces go through the
                        // map lookups.
                        if (domlist.Contains(s))
                        {
                            domout.Add(s);
                        }
                        else
                        {
                            // Worked case with domains {"X":"Y"} and domainsR {"Y":"X"}: piece "x"
                            // finds v2 = "Y" and becomes "X:Y", and piece "y" finds v1 = "X" and
                            // also becomes "X:Y". If both lookups succeed, the v1 branch wins.
                            if (domains.ContainsKey(s.ToUpper()))
                            {
                                v2 = domains[s.ToUpper()];
                            }
                            if (domainsR.ContainsKey(s.ToUpper()))
                            {
                                v1 = domainsR[s.ToUpper()];
                            }
                            if(v1 == null && v2 == null)
                            {
                                m_logger.ErrorFormat("Invalid Dom_IncludedInTFA value {0}, ignoring", s);
                                continue;
                            }
                            // Otherwise we have found it as a NETBIOS or patched domain name
                            if(v1 != null)
                            {
                                domout.Add(v1 + ":" + domains[v1]);
                            }
                            else
                            {
                                domout.Add(domainsR[v2]+":"+v2);
                            }
                            // Both values are reset so the next piece does not reuse them. The
                            // continue path needs no reset because both are already null there.
                            v1 = null;
                            v2 = null;
                        }
                    }
                }
                // The result is not sorted and may contain duplicates, for example when "x" and
                // "y" both map to "X:Y".
                tfa_settings.SetSetting("Dom_IncludedInTFA", domout.ToArray());
            }
            catch (KeyNotFoundException)
            { }
            // Validate realm mappings
            try
            {
                // Each comma piece must be "name:realm" with exactly one colon, and the
                // upper-cased name must be a key of domainsR. For example, "x:R1" becomes "X:R1"
                // when "X" is a key. Pieces with no colon or extra colons are dropped. The kept
                // mappings are sorted before saving.
                string[] mappings = tfa_settings.GetSetting("Dom_RealmMappings");
                List<string> mapout = new List<string>();
                foreach(string optionset in mappings)
                {
                    foreach(string s in optionset.Split(new char[] {','}, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] r = s.Split(new char[] { ':' });
                        if(r.Length != 2 || !domainsR.ContainsKey(r[0].ToUpper()))
                        {
                            m_logger.ErrorFormat("Invalid realm mapping found: {0}", s);
                            continue;
                        }
                        string combined = string.Format("{0}:{1}", r[0].ToUpper(), r[1]);
                        m_logger.DebugFormat("Adding realm mapping: {0}", combined);
                        mapout.Add(combined);
                    }
                }
                mapout.Sort();
                tfa_settings.SetSetting("Dom_RealmMappings", mapout.ToArray());
            }
            catch (KeyNotFoundException)
            { }
            // Validate Default Realm
            try
            {
                // Only modes 0, 1 and 2 are kept.
                int mode = tfa_settings.GetSetting("Dom_DefaultDomainMode");
                if (mode < 0 || mode > 2)
                {
                    m_logger.ErrorFormat("Invalid value for default domain mode, deleting!");
                    tfa_settings.DeleteSubSetting("Dom_DefaultDomainMode");
                }
            }
            catch (KeyNotFoundException)
            { }
            try
            {
                // The domain is upper-cased and saved back whether or not it is known. An unknown
                // value is only logged, not removed.
                string dom = tfa_settings.GetSetting("Dom_DefaultDomain");
                dom = dom.ToUpper();
                if (!domainsR.ContainsKey(dom))
                {
                    // It doesn't exist
                    m_logger.ErrorFormat("Default domain ({0}) not found in available domains list", dom);
                }
                else
                {
                    m_logger.DebugFormat("Setting default domain to: {0}", dom);
                }
                tfa_settings.SetSetting("Dom_DefaultDomain", dom);
            }
            catch (KeyNotFoundException)
            { }
            // Validate EU_UserList
            try
            {
                // Flattened like the admin override names, and then sorted.
                string[] users = tfa_settings.GetSetting("EU_UserList");
                List<string> parsedUsers = new List<string>();
                foreach (string optionset in users)
                {
                    foreach (string username in (optionset.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)))
                    {
                        parsedUsers.Add(username);
                    }
                }
                parsedUsers.Sort();
                tfa_settings.SetSetting("EU_UserList", parsedUsers.ToArray());
            }
            catch (KeyNotFoundException)
            { }
            // Validate EU_GroupList
            try
            {
                // The separator is chosen per entry: an entry that contains '=' is split on ';',
                // so commas inside a value like "CN=G1,OU=O;CN=G2,OU=O" stay whole and give two
                // groups. Otherwise the entry is split on commas. The result is sorted.
                string[] groups = tfa_settings.GetSetting("EU_GroupList");
                List<string> parsedGroups = new List<string>();
                foreach (string optionset in groups)
                {
                    char sep = ',';
                    if(optionset.Contains('='))
                    {
                        sep = ';';
                    }
                    foreach (string groupname in (optionset.Split(new char[] { sep }, StringSplitOptions.RemoveEmptyEntries)))
                    {
                        parsedGroups.Add(groupname);
                    }
                }
                parsedGroups.Sort();
                tfa_settings.SetSetting("EU_GroupList", parsedGroups.ToArray());
            }
            catch (KeyNotFoundException)
            { }
            // Cached userpolicy TTL
            try
            {
                // Only negative periods are deleted. Zero and larger values are kept.
                int val = tfa_settings.GetSetting("EU_UserGroupCachePeriod");
                if (val < 0)
                {
                    m_logger.Error("Invalid EU_UserGroupCachePeriod value, deleting");
                    tfa_settings.DeleteSubSetting("EU_UserGroupCachePeriod");
                }
            }
            catch (KeyNotFoundException)
            {
            }
        }

        /// <summary>
        /// Builds the two domain maps and the live domain list, then writes AvailableDomains,
        /// InstallPath and the default plugin states. After that it runs the base validation and
        /// then the plugin validation, which uses the maps.
        /// </summary>
        private static void ValidateRegistrySettingsFromInstaller()
        {
            m_logger.Debug("Validating registry settings after installation");
            // doms stays null if the domain lookup throws. The error is logged and the run goes on
            // with stored values.
            Dictionary<string,string> doms = null;
            Dictionary<string,string> domsr = new Dictionary<string, string>();
            List<string> domlist = new List<string>();
            // Stays true until some live domain pair has "." on either side.
            bool need_empty = true;
            string[] newTFADomainEntries = new string[] {};

            try
            {
                doms = Abstractions.Windows.ADInfo.getDomainNames();
            }
            catch (Exception e)
            {
                m_logger.ErrorFormat("Problem encountered while retrieving domain info: {0}", e);
            }

            //
            // Set Available Domains
            //
            try
            {
                // Stored entries are "a:b" strings. When the setting is absent, the array stays
                // empty.
                newTFADomainEntries = Core.Settings.Get.AvailableDomains;
            }
            catch (KeyNotFoundException)
            {
                // Doesn't exist..it will get set properly in user GUI
            }
            // Live domain info wins when it is non-empty: domlist gets each "key:value" pair and
            // domsr gets the reverse mapping. A value repeated across two keys makes domsr.Add
            // throw ArgumentException, which ends the run through Main.
            if (doms != null && doms.Count > 0)
            {
                foreach (KeyValuePair<string, string> kvp in doms)
                {
                    string nextDom = kvp.Key + ":" + kvp.Value;
                    if (kvp.Key == "." || kvp.Value == ".")
                        need_empty = false;
                    m_logger.DebugFormat("Saving available domain: {0}", nextDom);
                    domlist.Add(nextDom);
                    domsr.Add(kvp.Value, kvp.Key);
                }
            }
            else
            {
                // Fallback to stored entries. Each entry is split at ':' into both maps, and
                // domlist stays empty here. An entry without a colon, or a repeated name, throws
                // and ends the run.
                if (doms == null)
                    doms = new Dictionary<string,string>();
                foreach (string s in newTFADomainEntries)
                {
                    string[] parts = s.Split(new char[] { ':' });
                    m_logger.DebugFormat("Loading available domain {0} : {1} from registry", parts[0], parts[1]);
                    doms.Add(parts[0], parts[1]);
                    domsr.Add(parts[1], parts[0]);
                }
            }
            // Adds ".:." to domlist when no live pair contained ".". Because domlist is empty on
            // the fallback path, it then holds only ".:.".
            if (need_empty)
            {
                domlist.Add(".:.");
            }
            // Makes "." resolve in both maps, so a Dom_IncludedInTFA piece "." becomes ".:.". This
            // runs only when neither map already has a "." key.
            if (!doms.ContainsKey(".") && !domsr.ContainsKey("."))
            {
                doms.Add(".", ".");
                domsr.Add(".", ".");
            }
            // Validate that '.' is available
            if (newTFADomainEntries.Length != 0) {
                // When entries were stored, they are re-scanned for "." on either side. If none
                // has it, ".:." is appended and saved. For example, ["X:Y"] becomes ["X:Y",
                // ".:."].
                need_empty = true;
                foreach (string optionset in newTFADomainEntries)
                {
                    string[] doml = optionset.Split(new char[] { ':' });
                    if (doml[0] == "." || doml[1] == ".")
                    {
                        need_empty = false;
                        break;
                    }
                }
                // Here we'll add in a ".:."
                if (need_empty)
                {
                    Array.Resize(ref newTFADomainEntries, newTFADomainEntries.Length + 1);
                    newTFADomainEntries[newTFADomainEntries.Length - 1] = ".:.";
                    Core.Settings.Get.AvailableDomains = newTFADomainEntries;
                }
            }
            // A stored list with fewer than two entries, counted after any append, is replaced by
            // domlist. With nothing stored and live pair X:Y, the result is ["X:Y", ".:."]. With
            // only ".:." stored and no live domains, the result is [".:."]. A stored list of two
            // or more entries is never replaced by live data.
            if ( newTFADomainEntries.Length < 2)
            {
                Core.Settings.Get.AvailableDomains = domlist.ToArray();
            }

            //
            // Set Install Path
            //
            Core.Settings.Get.InstallPath = DALRIMEX_FULL_PATH;

            //
            // Set default plugin information
            //
            Core.Settings.s_settings.SetSetting("27C65014-B660-4141-B9C4-9D35CFE99AE5", PluginLoader.m_defaultPluginStates);

            // Base settings are validated before plugin settings. Only the plugin check needs the
            // domain maps built above.
            ValidateBaseRegistry();
            ValidateTFAPluginRegistry(doms, domsr, domlist);
        }

        /// <summary>
        /// Cleans the agent's own settings. Each block treats a missing key as "not set yet" and
        /// moves on.
        /// </summary>
        private static void ValidateBaseRegistry()
        {
            // Need to adjust plugin path since it's the location of the DLL file now rather than the folder
            try
            {
                // Becomes true once any directory entry is trimmed, so the list is written back
                // once at the end.
                bool fix = false;
                string[] paths = Core.Settings.Get.PluginDirectories;
                // Holds only the last original path that ended in "\Plugins". If several matched,
                // only that one folder is removed from disk.
                string bad = null;
                for (int i = 0; i < paths.Length; i++)
                {
                    m_logger.DebugFormat("Currently auditing PluginPath: {0}", paths[i]);
                    // The match is case-sensitive. For example, "C:\A\Plugins" becomes "C:\A",
                    // while "C:\A\plugins" is left as is.
                    if (paths[i].EndsWith("\\Plugins"))
                    {
                        bad = paths[i];
                        paths[i] = paths[i].Substring(0, bad.Length - "\\Plugins".Length);
                        m_logger.DebugFormat("Trying to change it! New value: {0}", paths[i]);
                        fix = true;
                    }
                }
                if (fix)
                {
                    m_logger.Info("Saving modified PluginDirectories value.");
                    Core.Settings.Get.PluginDirectories = paths;

                    // Try to remove the other references to plugin path
                    try
                    {
                        // Deletes the top-level files and then the folder itself. Directory.Delete
                        // is not recursive, so a leftover subfolder makes it throw. That error is
                        // logged with its stack trace and the run continues.
                        if (Directory.Exists(bad))
                        {
                            foreach (string f in Directory.GetFiles(bad))
                            {
                                File.Delete(f);
                            }
                            Directory.Delete(bad);
                        }
                    }
                    catch (Exception ex)
                    {
                        m_logger.ErrorFormat("Failed to delete the old plugin path: {0}. Stacktrace: {1}", bad, ex.StackTrace);
                    }
                }
            }
            catch (KeyNotFoundException)
            { } // settings not yet set, backfill later

            // Branding settings
            try
            {
                // A blank TileImage, or one whose trimmed path does not exist, is set to an empty
                // string rather than deleted. A valid path with spaces around it is saved trimmed.
                string tilepath = Core.Settings.Get.TileImage;
                if (tilepath.Trim().Length == 0)
                {
                    m_logger.Error("Empty TileImage set, deleting");
                    Core.Settings.Get.TileImage = "";
                }
                else if (!File.Exists(tilepath.Trim()))
                {
                    m_logger.ErrorFormat("TileImage Path ({0}) does not exist, deleting", tilepath);
                    Core.Settings.Get.TileImage = "";
                }
                else if (!tilepath.Equals(tilepath.Trim()))
                {
                    Core.Settings.Get.TileImage = tilepath.Trim();
                }
            }
            catch (KeyNotFoundException)
            { } // Doesn't exist..it will get set properly in user GUI
            try
            {
                // A blank Motd is removed through s_settings.DeleteSubSetting, unlike TileImage,
                // which is blanked. A non-blank Motd is only trimmed.
                string motd = Core.Settings.Get.Motd;
                if(motd.Trim().Length == 0)
                {
                    m_logger.Error("Empty Motd set, deleting");
                    Core.Settings.s_settings.DeleteSubSetting("Motd");
                }
                else if (!motd.Equals(motd.Trim()))
                {
                    Core.Settings.Get.Motd = motd.Trim();
                }
            }
            catch (KeyNotFoundException)
            { } // Doesn't exist..it will get set properly in user GUI
        }

        //
        // Set file ACLs
        //
        private static void SetAclsOnDescendants(DirectoryInfo directory)
        {
            // These rules are built without inheritance flags, so they apply to the object itself
            // only. That is why every file and folder receives its own explicit set.
            FileSystemAccessRule usersReadExecuteRule = new FileSystemAccessRule(USERS_GROUP, FileSystemRights.ReadAndExecute, AccessControlType.Allow);
            FileSystemAccessRule usersReadDataRule = new FileSystemAccessRule(USERS_GROUP, FileSystemRights.ReadData, AccessControlType.Allow);
            FileSystemAccessRule adminsFullControlRule = new FileSystemAccessRule(ADMIN_GROUP, FileSystemRights.FullControl, AccessControlType.Allow);
            FileSystemAccessRule systemFullControlRule = new FileSystemAccessRule(SYSTEM_ACCT, FileSystemRights.FullControl, AccessControlType.Allow);
            

            // ToList takes a snapshot of the subdirectories before the recursion into each of
            // them.
            directory.GetDirectories().ToList().ForEach(d => SetAclsOnDescendants(d));

            foreach (FileInfo file in directory.GetFiles())
            {
                m_logger.DebugFormat("Setting ACLS on {0}", file.Name);
                FileSecurity fSecurity = file.GetAccessControl();
                // Removes only Users' explicit rules, so Users end with no access unless a rule
                // below adds it back.
                fSecurity.PurgeAccessRules(USERS_GROUP);
                // Turns on protection without copying inherited rules, so the object keeps only
                // its explicit rules from here on.
                fSecurity.SetAccessRuleProtection(true, false);
                // If the file is configuration GUI, set that ACL
                if (file.FullName == Path.Combine(DALRIMEX_FULL_PATH, DALRIMEX_CONFIG_EXE))
                {
                    fSecurity.AddAccessRule(usersReadExecuteRule);
                }
                // If the file is the configuration GUI configuration file, set that ACL
                if (file.FullName == Path.Combine(DALRIMEX_FULL_PATH, DALRIMEX_CONFIG_EXE+".config"))
                {
                    fSecurity.AddAccessRule(usersReadExecuteRule);
                }
                fSecurity.AddAccessRule(adminsFullControlRule);
                fSecurity.AddAccessRule(systemFullControlRule);
                file.SetAccessControl(fSecurity);
            }
            // Now add appropriate ACLs to directory
            DirectorySecurity dSecurity = directory.GetAccessControl();
            dSecurity.PurgeAccessRules(USERS_GROUP);
            dSecurity.SetAccessRuleProtection(true, false);
            // Users get ReadData, which lists folder contents, only on the install root and its
            // "log" subfolder.
            if (directory.FullName == DALRIMEX_FULL_PATH)
            {
                dSecurity.AddAccessRule(usersReadDataRule);
            }
            if (directory.FullName == Path.Combine(DALRIMEX_FULL_PATH, "log"))
            {
                dSecurity.AddAccessRule(usersReadDataRule);
            }
            dSecurity.AddAccessRule(adminsFullControlRule);
            dSecurity.AddAccessRule(systemFullControlRule);
            directory.SetAccessControl(dSecurity);
            m_logger.DebugFormat("Setting ACLS on {0}", directory.Name);
        }

        /// <summary>
        /// Throws if the install directory is missing, and otherwise applies ACLs to the whole tree
        /// starting at that root.
        /// </summary>
        private static void SetFileSystemAcls()
        {
            // Make sure FAC Agent directory exists
            if (!Directory.Exists(DALRIMEX_FULL_PATH))
            {
                throw new Exception(string.Format("Unable to find {0} directory: {1}", DALRIMEX_SERVICE_NAME, DALRIMEX_FULL_PATH));
            }

            m_logger.InfoFormat("Setting ACLs on {0}", DALRIMEX_FULL_PATH);

            SetAclsOnDescendants(new DirectoryInfo(DALRIMEX_FULL_PATH));
        }

        //
        // Set registry ACLs
        //
        private static void SetRegistryAcls(string subkey)
        {
            // Compared with subkey by exact, case-sensitive Equals. The same path in different
            // case counts as a non-main key and loses Users access.
            string facSubKey = "SOFTWARE\\Garleto\\DalriMex_v1.0";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(subkey))
            {
                // When no key handle is returned, nothing is changed and no error is raised.
                if (key != null)
                {
                    m_logger.InfoFormat("Setting ACLs on {0}", key.Name);

                    // Give "Users" only "Read" and "Execute" rights
                    RegistryAccessRule usersReadRule = new RegistryAccessRule(USERS_GROUP,
                        RegistryRights.ExecuteKey,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow);

                    // Give "Administrators" group full access
                    RegistryAccessRule adminsFullControlRule = new RegistryAccessRule(ADMIN_GROUP,
                        RegistryRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow);

                    // Give SYSTEM account full access
                    RegistryAccessRule systemFullControlRule = new RegistryAccessRule(SYSTEM_ACCT,
                        RegistryRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow);

                    RegistrySecurity keySecurity = key.GetAccessControl();

                    // The rule dumps before and after are built only when debug logging is on.
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.DebugFormat("{0} before update:", key.Name);
                        ShowSecurity(keySecurity);
                    }

                    // With inherited rules dropped, the inheritable Users read rule from the main
                    // key does not reach the protected plugin key.
                    keySecurity.SetAccessRuleProtection(true, false);
                    keySecurity.AddAccessRule(adminsFullControlRule);
                    keySecurity.AddAccessRule(systemFullControlRule);

                    // Add "Read + Execute" for Users
                    if (subkey.Equals(facSubKey))
                    {
                        keySecurity.AddAccessRule(usersReadRule);
                    }
                    else
                    {
                        // Removes every Allow rule for Users on this key, whatever its rights.
                        // With protection on, Users then get nothing from this key.
                        keySecurity.RemoveAccessRuleAll(usersReadRule);
                    }

                    // None of the changes above take effect until this write.
                    key.SetAccessControl(keySecurity);

                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.DebugFormat("{0} after update: ", key.Name);
                        ShowSecurity(keySecurity);
                    }
                }
            }
        }

        //
        // Delete registry keys
        //
        private static void RemoveRegistryKeys()
        {
            string fac_base = "SOFTWARE\\Garleto";
            string fac_subkey = "DalriMex_v1.0";
            // Delete "DalriMex_v1.0" key
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(fac_base, true))
            {
                if(key != null)
                {
                    m_logger.DebugFormat("Deleting Subkey: {0}", fac_subkey);
                    // The false argument makes an already missing key a no-op rather than an
                    // error.
                    key.DeleteSubKeyTree(fac_subkey, false);

                    // Remove the enclosing "Garleto" key if it is empty
                    if (key.GetSubKeyNames().Length == 0 && key.GetValueNames().Length == 0)
                    {
                        // Runs only when the parent has no subkeys and no values left.
                        DeleteRegistryKey(Registry.LocalMachine, "SOFTWARE", "Garleto");
                    }
                }
            }
            // force is true because the setting that would decide this was just deleted, so the
            // entries are always removed on uninstall.
            ProhibitSafeModeFallbacks(false, true);
        }

        /// <summary>
        /// Deletes one child key without recursion. DeleteSubKey throws if the child still has
        /// subkeys, and a missing child or parent is ignored.
        /// </summary>
        private static void DeleteRegistryKey(RegistryKey baseKey, string parentSubKey, string childSubKey)
        {
            using (RegistryKey key = baseKey.OpenSubKey(parentSubKey, true))
            {
                if(key != null)
                {
                    m_logger.DebugFormat("Deleting {0}\\{1}", key.ToString(), childSubKey);
                    key.DeleteSubKey(childSubKey, false);
                }
            }
        }

        //
        // Register and enable Credential Provider
        //
        private static void RegisterAndEnableCredentialProvider()
        {
            CredProviderManager mgr = CredProviderManager.GetManager();

            m_logger.Info("Registering Credential Provider...");
            mgr.CpInfo.OpMode = OperationMode.REGISTER_CP;
            mgr.ExecuteDefaultAction();

            m_logger.Info("Enabling Credential Provider...");
            mgr.CpInfo.OpMode = OperationMode.ENABLE_CP;
            mgr.ExecuteDefaultAction();
        }

        //
        // Remove credential provider registration
        //
        private static void UninstallCredentialProvider()
        {
            CredProviderManager mgr = CredProviderManager.GetManager();

            m_logger.Info("Uninstalling Credential Provider...");
            mgr.CpInfo.OpMode = OperationMode.UNREGISTER_CP;
            mgr.ExecuteDefaultAction();
        }

        /// <summary>
        /// Behaviour by argument: enabled writes both entries; enabled false with force true
        /// removes both; enabled false with force false returns with no change. Post-install passes
        /// the stored setting with force false, and uninstall passes false with force true.
        /// </summary>
        private static void ProhibitSafeModeFallbacks(bool enabled, bool force)
        {
            // If the user said they don't want this behavior and it's not an uninstall
            if(!enabled && !force)
            {
                return;
            }

            string cpRegPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers";
            string msValueName = "ProhibitFallbacks";

            string smRegPath = @"SYSTEM\CurrentControlSet\Control\SafeBoot\Network";
            string serviceKey = DALRIMEX_SERVICE_NAME;
            string smSubkey = smRegPath + "\\" + serviceKey;
            // An empty value name refers to the key's default value.
            string defaultKey = "";

            // Modify Credential Provider Fallback Key
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(cpRegPath))
            {
                if (key != null)
                {
                    if(enabled)
                    {
                        m_logger.Debug("Suppressing Microsoft Credential Provider fallback in Safe Mode.");
                        // CreateSubKey above creates the Credential Providers key if it is
                        // missing, then ProhibitFallbacks is set to the DWORD 1.
                        key.SetValue(msValueName, 1, RegistryValueKind.DWord);
                    }
                    else
                    {
                        m_logger.Debug("Removing Credential Provider fallback suppression from Safe Mode.");
                        // The value is checked first because DeleteValue with no throw flag throws
                        // when the value is absent.
                        if(key.GetValueNames().Contains(msValueName))
                        {
                            key.DeleteValue(msValueName);
                        }
                    }
                }
            }

            // Modify Safe Mode Network Support "Service" Key
            if(enabled)
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(smSubkey))
                {
                    if (key != null)
                    {
                        m_logger.Debug("Enabling TalviTra Agent Service in Safe Mode w/ Networking");
                        // Sets the default value "Service" on SafeBoot\Network\<service name>.
                        // Windows reads these entries to decide which services run in Safe Mode
                        // with Networking.
                        key.SetValue(defaultKey, "Service");
                    }
                }
            }
            else
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(smRegPath, true))
                {
                    if (key != null)
                    {
                        m_logger.Debug("Disabling TalviTra Agent Service in Safe Mode w/ Networking");
                        // Removes only this service's subkey. The false argument makes a missing
                        // subkey a no-op.
                        key.DeleteSubKey(serviceKey, false);
                    }
                }
            }
        }

        //
        // Install/start service
        //
        private static void InstallAndStartService()
        {
            // Check for service executable
            if (!File.Exists(DALRIMEX_SERVICE_FULL_PATH))
            {
                throw new Exception("The service executable was not found.");
            }

            // If service is already installed, stop/uninstall it
            if (ServiceInstalled())
            {
                m_logger.Warn("Service already installed, re-installing.");
                StopService();
                UninstallService();
            }

            // Install service
            InstallService();
            m_logger.Debug("Service installed.");

            // Give the service a moment to install
            Thread.Sleep(2000);

            // Start the service
            StartService();
        }

        /// <summary>
        /// Reports whether a service with this name exists. The using statement also accepts a null
        /// controller.
        /// </summary>
        private static bool ServiceInstalled()
        {
            using (ServiceController controller = GetServiceController())
            {
                return (controller != null);
            }
        }

        /// <summary>
        /// Throws if the service is not installed. It calls Stop only when the status is Running
        /// and leaves every other state as it is.
        /// </summary>
        private static void StopService()
        {
            using (ServiceController controller = GetServiceController())
            {
                if (controller == null)
                {
                    throw new Exception(DALRIMEX_SERVICE_NAME + " service not installed");
                }

                if (controller.Status == ServiceControllerStatus.Running)
                {
                    m_logger.InfoFormat("Stopping " + DALRIMEX_SERVICE_NAME + " service...");
                    controller.Stop();
                    return;
                }
            }
        }

        /// <summary>
        /// Throws if the service is not installed, and calls Start for any status other than
        /// Running.
        /// </summary>
        private static void StartService()
        {
            using (ServiceController controller = GetServiceController())
            {
                if (controller == null)
                {
                    throw new Exception(DALRIMEX_SERVICE_NAME + " service not installed");
                }

                if (controller.Status != ServiceControllerStatus.Running)
                {
                    m_logger.InfoFormat("Starting " + DALRIMEX_SERVICE_NAME + " service...");
                    controller.Start();
                    return;
                }
            }
        }

        /// <summary>
        /// Passes "/u" to uninstall. The path is quoted for the installutil command line;
        /// InstallHelper gets it as its own array element, so it needs no quotes.
        /// </summary>
        private static void UninstallService()
        {
            m_logger.InfoFormat("Uninstalling " + DALRIMEX_SERVICE_NAME + " service...");

            // Uninstall service
            const string uninstallParameter = "/u";

            // Prefer installutil, but fall back to ManagedInstallerClass.InstallHelper
            // if it doesn't exist.
            if (File.Exists(INSTALL_UTIL_PATH))
            {
                CallInstallUtil(new[] { uninstallParameter, string.Format("\"{0}\"", DALRIMEX_SERVICE_FULL_PATH) });
            }
            else
            {
                m_logger.DebugFormat("Can't find .NET installutil.exe ({0}), trying ManagedInstallerClass.InstallHelper", INSTALL_UTIL_PATH);
                ManagedInstallerClass.InstallHelper(new[] { uninstallParameter, DALRIMEX_SERVICE_FULL_PATH });
            }
        }

        /// <summary>
        /// Uses the same two routes as UninstallService but without "/u", so the same assembly is
        /// installed.
        /// </summary>
        private static void InstallService()
        {
            m_logger.InfoFormat("Installing " + DALRIMEX_SERVICE_NAME + " service...");

            // Prefer installutil, but fall back to ManagedInstallerClass.InstallHelper
            // if it doesn't exist.
            if (File.Exists(INSTALL_UTIL_PATH))
            {
                CallInstallUtil(new[] { string.Format("\"{0}\"", DALRIMEX_SERVICE_FULL_PATH) });
            }
            else
            {
                m_logger.DebugFormat("Can't find .NET installutil.exe ({0}), trying ManagedInstallerClass.InstallHelper", INSTALL_UTIL_PATH);
                ManagedInstallerClass.InstallHelper(new[] { DALRIMEX_SERVICE_FULL_PATH });
            }
        }

        /// <summary>
        /// Scans the services list for an exact, case-sensitive ServiceName match and returns the
        /// first one found, or null when there is none.
        /// </summary>
        private static ServiceController GetServiceController()
        {
            ServiceController controller = null;
            foreach (ServiceController item in ServiceController.GetServices())
            {
                if (item.ServiceName == DALRIMEX_SERVICE_NAME)
                {
                    controller = item;
                    break;
                }
            }
            return controller;
        }

        /// <summary>
        /// Logs explicit and inherited rules, with SIDs translated to account names, and one line
        /// for each property of every rule.
        /// </summary>
        private static void ShowSecurity(RegistrySecurity security)
        {
            foreach (RegistryAccessRule rule in security.GetAccessRules(true, true, typeof(NTAccount)))
            {
                m_logger.DebugFormat("           User: {0}", rule.IdentityReference);
                m_logger.DebugFormat("           Type: {0}", rule.AccessControlType);
                m_logger.DebugFormat("         Rights: {0}", rule.RegistryRights);
                m_logger.DebugFormat("    Inheritance: {0}", rule.InheritanceFlags);
                m_logger.DebugFormat("    Propagation: {0}", rule.PropagationFlags);
                m_logger.DebugFormat("      Inherited? {0}", rule.IsInherited);
            }
        }

        /// <summary>
        /// Runs installutil hidden with its output captured. Arguments are joined with single
        /// spaces, so callers must quote paths. Redirection needs UseShellExecute false. Output and
        /// error lines go to the log as they arrive, and a non-zero exit code becomes an exception.
        /// </summary>
        private static void CallInstallUtil(string[] args)
        {
            using Process process = new Process();
            process.StartInfo.FileName = INSTALL_UTIL_PATH;
            process.StartInfo.Arguments = string.Join(" ", args);
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.ErrorDataReceived += new DataReceivedEventHandler(proc_ErrorDataReceived);
            process.OutputDataReceived += new DataReceivedEventHandler(proc_OutputDataReceived);
            process.StartInfo.UseShellExecute = false;
            process.Start();
            // Asynchronous reads start only after Start and keep draining both pipes, so a full
            // buffer cannot stall installutil.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // This overload of WaitForExit has no timeout. It also waits for the redirected
            // streams to finish, so every output line is logged before the exit code is checked.
            process.WaitForExit();

            if (process.ExitCode != 0)
            {
                throw new Exception(string.Format("InstallUtil error -- code {0}", process.ExitCode));
            }
        }

        /// <summary>
        /// Each standard output line from installutil is logged at Info level.
        /// </summary>
        private static void proc_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            m_logger.Info(e.Data);
        }

        /// <summary>
        /// Each standard error line from installutil is logged at Error level.
        /// </summary>
        private static void proc_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            m_logger.Error(e.Data);
        }
    }
}
