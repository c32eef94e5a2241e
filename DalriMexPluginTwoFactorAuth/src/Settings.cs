/*
 * Registers default values for the two-factor plugin's settings on a dynamic store keyed by the
 * plugin's UUID, then exposes that store through Store for reads and through Set for writes. The
 * static constructor runs once, before the first use of Store or Set, so every default is in place
 * before any caller reads or writes a value. Enum choices are stored as their int values, and API
 * keys and the offline shared secret go through the encrypted-default call.
 */
using DalriMex.Shared.Settings;

namespace DalriMex.Plugin.TwoFactorAuth
{
    //
    // Singleton for Plugin Settings
    // 
    public class Settings
    {
        /// <summary>
        /// Stored as an int by the cast in the constructor, so BLOCK is 0 and ALLOW is 1;
        /// reordering the members changes what saved values mean.
        /// </summary>
        public enum AuthFailActions
        {
            AUTH_FAIL_ACTION_BLOCK,
            AUTH_FAIL_ACTION_ALLOW
        };
        /// <summary>
        /// Also stored as an int: NONE is 0, MOSTRECENT is 1 and SPECIFIC is 2.
        /// </summary>
        public enum DefaultDomainMode
        {
            DDMODE_NONE,
            DDMODE_MOSTRECENT,
            DDMODE_SPECIFIC
        };

        /// <summary>
        /// Holds a DalriMexDynamicSettings instance typed as dynamic, so every SetDefault,
        /// SetDefaultEncryptedSetting and SetSettings call is bound at run time and a misspelt
        /// method name only fails when that line runs.
        /// </summary>
        static private dynamic m_settings;

        //
        // static constructor - initialize defaults
        //
        static Settings()
        {
            m_settings = new DalriMexDynamicSettings(TwoFactorAuthPlugin.PluginUuid);
            // The default CA certificate path is built one directory above the assembly's own
            // folder; with the assembly in C:\App\bin, parentPath is C:\App and the certificate is
            // looked for directly in C:\App.
            string currentPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string parentPath = System.IO.Directory.GetParent(currentPath).FullName;

            //
            // Authentication Server Connection Settings
            //
            m_settings.SetDefault("Gen_FacHost", "192.168.0.123");
            m_settings.SetDefault("Gen_AdminName", "admin");
            m_settings.SetDefaultEncryptedSetting("Gen_RestAPIKey", "<rest-api-key>");

            m_settings.SetDefault("Gen_VerifyServerCert", true);
            m_settings.SetDefault("Gen_ServerSubjName", "FAC-VM0A12001111");
            m_settings.SetDefault("Gen_CACertificateFile", parentPath + @"\fortinet_ca.crt");

            // The alternate server stays disabled by default, with empty host, name, key and
            // certificate values.
            m_settings.SetDefault("Gen_AltFacEnabled", false);
            m_settings.SetDefault("Gen_AltFacHost", "");
            m_settings.SetDefault("Gen_AltAdminName", "");
            m_settings.SetDefaultEncryptedSetting("Gen_AltRestAPIKey", "");

            m_settings.SetDefault("Gen_AltVerifyServerCert", true);
            m_settings.SetDefault("Gen_AltServerSubjName", "");
            m_settings.SetDefault("Gen_AltCACertificateFile", "");


            //
            // Authentication Behavior
            //
            m_settings.SetDefault("Auth_NumRetries", 3);
            m_settings.SetDefault("Auth_Timeout", 5);
            // Cast to int so the stored value is a plain number rather than the enum type.
            m_settings.SetDefault("Auth_FailAction", (int) AuthFailActions.AUTH_FAIL_ACTION_BLOCK);
            m_settings.SetDefault("Auth_CacheCredPeriod", 30);
            m_settings.SetDefault("Auth_RealmBased", false);
            m_settings.SetDefault("Auth_AllowAdminOTP", false);
            // List-valued settings start as empty arrays rather than null.
            m_settings.SetDefault("Auth_AdminOverrideNames", new string[] { });

            //
            // Authentication Offline Mode
            //
            m_settings.SetDefault("Auth_OfflineEnabled", false);
            m_settings.SetDefaultEncryptedSetting("Auth_OfflineSharedSecret", "");


            // 
            // Authentication Domain Restrictions/Defaults
            //
            m_settings.SetDefault("Dom_IncludedInTFA", new string[] { });
            m_settings.SetDefault("Dom_RealmMappings", new string[] { });
            m_settings.SetDefault("Dom_DefaultDomain", "");
            m_settings.SetDefault("Dom_DefaultDomainMode", (int) DefaultDomainMode.DDMODE_NONE);


            //
            // End User Screen Configuration
            //
            m_settings.SetDefault("EU_UserList", new string[] { });
            m_settings.SetDefault("EU_GroupList", new string[] { });
            m_settings.SetDefault("EU_UserGroupsCached", false);
            m_settings.SetDefault("EU_UserGroupCachePeriod", 30);
        }

        //
        // Convenience Getter to Access the Settings
        //
        public static dynamic Store => m_settings;

        //
        // Set the given setting
        //
        public static void Set(string name, object value)
        {
            // The null-conditional call skips the write when m_settings holds null; otherwise the
            // name and value go to the store's SetSetting method, resolved at run time.
            m_settings?.SetSetting(name, value);
        }
    }
}
