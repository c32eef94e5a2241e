/*
 * Checks a user's second-factor code against a REST authentication server and, for offline use,
 * stores server-supplied token hashes locally and checks codes against them. Each public operation
 * builds a RestAPIAuth client from stored settings (a primary server plus an optional secondary
 * one), sends one request, and either uses the result directly or hands the response to a callback
 * that writes it to disk or the registry. Offline one-time codes are kept as AES-encrypted .otp
 * files per user, and emergency codes as AES-encrypted per-date blobs stored through TFAUser. Both
 * kinds are checked by a salted SHA-256 comparison in TryToMatchHashes that uses the registry
 * hashing key. Token-information replies update registry values under a shared lock and a static
 * timestamp, so only the newest reply from either server is applied.
 */
using DalriMex.RestAPI;
using DalriMex.Shared.Types;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.DirectoryServices;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace DalriMex.Plugin.TwoFactorAuth
{
    /// <summary>
    /// Each instance carries one login attempt's credentials, optional administrator override name
    /// and entered code. The static members are shared by all instances and by callbacks from both
    /// servers.
    /// </summary>
    class TwoFactorAuthenticator
    {
        /// <summary>
        /// Sentinel for OfflineOtcValidate: the "Drift:" header is parsed only while drift still
        /// holds this value, so each file's drift is read once.
        /// </summary>
        private const int DRIFT_UNSET = -9999999;
        /// <summary>
        /// Sentinel for OfflineOtcValidate: the token start index is computed only after "Step:"
        /// has replaced this value.
        /// </summary>
        private const uint TIMESTEP_UNSET = 99;

        /// <summary>
        /// Registry value names under the plugin key: the Unix time of the last applied
        /// token-information request, the index of the preferred server (0 primary, 1 secondary),
        /// and the server API version.
        /// </summary>
        const string timestamp_s = "Inf_Timestamp"; 
        const string preferredServer_s = "Inf_PreferredServer";
        const string version_s = "Inf_ApiVersion";

        /// <summary>
        /// Serializes WriteTokenInfo's check-then-write of previousTimestamp_s and the registry,
        /// because replies from the primary and secondary server can arrive on different threads.
        /// </summary>
        static readonly Object lockHelper_s = new Object();

        private log4net.ILog m_logger = log4net.LogManager.GetLogger("TwoFactorAuthenticator");

        private NetworkCredential m_creds;
        private String m_adminoverridename;
        /// <summary>
        /// The code as entered. Authenticate sends it, or only its "e-" prefix;
        /// EmergencyTokenValidate drops a caller-given prefix; OfflineOtcValidate hashes it whole.
        /// </summary>
        private String m_otp;

        /// <summary>
        /// Unix seconds of the newest token-information request applied in this process.
        /// WriteTokenInfo rejects any reply whose request time is not later than this.
        /// </summary>
        static ulong previousTimestamp_s = 0;

        /// <summary>
        /// Maps a JSON field of the token-information reply to (registry value name, per-user flag,
        /// kind). Kind 1 is a number stored as a DWORD; kind 2 is text where "true" in any letter
        /// case becomes DWORD 1 and anything else 0; kind 0 is stored as a string. Fields flagged
        /// per-user go only into the user's cache key, the others into the plugin key. Example:
        /// "is_push_enabled":"TRUE" sets Inf_IsPushEnabled to 1.
        /// </summary>
        static Dictionary<string, (string, bool, int)> mp_Info2Registry_s = new Dictionary<string, (string, bool, int)>()
        {
            { "allowed_drift_hotp", ("Inf_AllowedDriftHotp", false, 1) },
            { "allowed_drift_totp", ("Inf_AllowedDriftTotp", false, 1) },
            { "email_sms_token_timeout", ("Inf_EmailSmsTokenTimeout", false, 1) },
            { "emergency_code_period", ("Inf_EmergencyCodePeriod", false, 1) },
            { "is_emergency_code_enabled", ("Inf_EmergencyCodeEnabled", false, 2) },
            { "is_offline_enabled", ("Inf_IsOfflineEnabled", false, 2) },
            { "is_push_enabled", ("Inf_IsPushEnabled", false, 2) },
            { "local_users_allowed", ("Inf_LocalUsersAllowed", false, 2) },
            { "max_duration_totp", ("Inf_MaxDurationTotp", false, 1) },
            { "max_number_hotp", ("Inf_MaxNumberHotp", false, 1) },
            { "token_algo", ("Inf_TokenAlgo", true, 0) },
            { "token_identifier", ("Inf_TokenIdentifier", true, 0) },
            { "token_model", ("Inf_TokenModel", true, 0) },
            { "token_platform", ("Inf_TokenPlatform", true, 0) },
            { "token_type", ("Inf_TokenType", true, 0) }
        };

        /// <summary>
        /// Only stores the values. Authenticate, UpdateCounter and the token requests read
        /// m_creds.UserName and Domain, so creds must be set for those.
        /// </summary>
        public TwoFactorAuthenticator(NetworkCredential creds, string adminoverridename, String otp)
        {
            m_adminoverridename = adminoverridename;
            m_creds = creds;
            m_otp = otp;
        }

        /// <summary>
        /// JSON shape of a token list with its window start. WriteOfflineTokens uses elements 0 and
        /// 1 of each entry as a "salt,hash" line and writes window as the file's Window header.
        /// </summary>
        internal class TokenSet
        {
            public List<List<string>> token_list { get; set; }
            public ulong window { get; set; }
        }

        /// <summary>
        /// Reply layout when token_mode is HOTP. The tokens sit under hotp, and check holds two
        /// strings that are joined as "salt,hash" to verify the reply against the user name.
        /// </summary>
        internal class HotpRoot
        {
            public TokenSet hotp { get; set; }
            public int token_drift { get; set; }
            public string token_mode { get; set; }
            public int token_tolerance { get; set; }
            public List<object> totp { get; set; }
            public List<string> check { get; set; }
        }

        /// <summary>
        /// Reply layout when token_mode is TOTP. token_step is the number of seconds each token
        /// covers.
        /// </summary>
        internal class TotpRoot
        {
            public List<object> hotp { get; set; }
            public int token_drift { get; set; }
            public string token_mode { get; set; }
            public ulong token_step { get; set; }
            public int token_tolerance { get; set; }
            public TokenSet totp { get; set; }
            public List<string> check { get; set; }
        }

        /// <summary>
        /// Each emergency entry is a list whose element 1 is a date used to group entries. Elements
        /// 2 and 3 form the salt and hash, and element 0 is kept as the yymmdd value that
        /// EmergencyTokenValidate compares.
        /// </summary>
        internal class EmergencyTokenSet
        {
            public string next_date { get; set; }
            public List<List<string>> token_list { get; set; }
        }
        /// <summary>
        /// next_date is saved on the user so that the next GetEmergencyToken request can pass it
        /// back.
        /// </summary>
        internal class EmergencyTokenRoot
        {
            public List<string> check { get; set; }
            public EmergencyTokenSet tokens { get; set; }
        }

        /// <summary>
        /// Returns true when the stored token-information timestamp is younger than the timeout in
        /// seconds. The parameter is replaced by the Inf_Timeout setting whenever that can be read,
        /// and any result of zero or less becomes 100. Example: stored 1000, now 1050, timeout 100
        /// gives 50 &lt; 100, so true. A missing or unreadable timestamp gives false.
        /// </summary>
        public static bool WasServerAlive(int validPeriod = 0)
        {
            ulong timestamp = 0;
            try
            {
                // The value is unboxed as long and then reinterpreted as ulong; any exception,
                // including a missing value, means no known contact.
                timestamp = (ulong)(long)Settings.Store.Inf_Timestamp;
            }
            catch (Exception)
            {
                return false;
            }
            try
            {
                validPeriod = (int)Settings.Store.Inf_Timeout;
            }
            catch (Exception) { }
            if (validPeriod <= 0)
            {
                validPeriod = 100;
            }
            // Current Unix time in whole seconds, the same unit WriteTokenInfo stores.
            ulong now = (ulong)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;

            // A timestamp ahead of the clock counts as not alive; it also keeps the unsigned
            // subtraction below from wrapping.
            if (now < timestamp)
            {
                return false;
            }

            return (int)(now - timestamp) < validPeriod;
        }

        /// <summary>
        /// When an override name is given, it must be enabled and listed before any server contact;
        /// otherwise the method fails at once. It then maps the domain to a realm and sends
        /// VerifyOTP under the override name or the user name. In async mode the server message is
        /// returned unchanged. Exceptions from the verification are turned into a failed result,
        /// but exceptions from building the client, such as a certificate load failure, reach the
        /// caller.
        /// </summary>
        public BooleanResult Authenticate(bool bAsync = false)
        {
            bool adminoverride = false;

            string serverSubjName = Settings.Store.Gen_ServerSubjName;
            bool bOfflineEnabled = Settings.Store.Auth_OfflineEnabled;
            string sharedSecret = Settings.Store.GetEncryptedSetting("Auth_OfflineSharedSecret");

            if (m_adminoverridename != null && m_adminoverridename.Trim().Length > 0)
            {
                m_logger.DebugFormat("An administrator override name '{0} is passed in. Checking if allowed to override", m_adminoverridename);

                if (Settings.Store.Auth_AllowAdminOTP)
                {
                    String[] adminoverrides = Settings.Store.Auth_AdminOverrideNames;
                    foreach (String over in adminoverrides)
                    {
                        // Names match without regard to case under the current culture. The loop
                        // does not stop at a match, but extra matches only repeat the log line.
                        if (String.Equals(over, m_adminoverridename, StringComparison.CurrentCultureIgnoreCase))
                        {
                            adminoverride = true;
                            m_logger.InfoFormat("Administrator override allowed for admin: {0}", m_adminoverridename);
                        }
                    }
                }
                else
                {
                    m_logger.ErrorFormat("Administrator override is currently not enabled");
                    return new BooleanResult
                    {
                        Success = false,
                        Message = "Administrator Two Factor Authentication override is currently not enabled"
                    };
                }

                // Reached when overrides are enabled but the name is not in the configured list.
                if (!adminoverride)
                {
                    m_logger.ErrorFormat("Administrator override is not allowed for admin: {0}", m_adminoverridename);

                    return new BooleanResult
                    {
                        Success = false,
                        Message = String.Format("Administrator {0} is not configured for Two Factor Authentication override", m_adminoverridename)
                    };
                }
            }

            using (var auth = InitializeRestAPIAuth())
            {
                var username = adminoverride ? m_adminoverridename : m_creds.UserName;

                // An unmapped domain is used as the realm itself, and null becomes empty.
                var realm = GetRealmFromDomain(m_creds.Domain);
                if (realm == null) realm = string.Empty;

                try
                {
                    // Auth_RealmBased is optional; if it cannot be read, the realm is not sent
                    // (null).
                    bool realmBased = false;
                    try { realmBased = Settings.Store.Auth_RealmBased; }
                    catch (Exception) { }

                    // A code starting with "e-" is sent as the bare "e-", so the characters after
                    // the prefix are not passed to the server; any other code, including null, is
                    // sent as entered.
                    var login = new RestAPIAuth.UserObj(username, null, (!String.IsNullOrEmpty(m_otp) && m_otp.StartsWith("e-")) ? "e-" : m_otp, realmBased ? realm : null);
                    if (bAsync) login.m_asyncMode = true;
                    BooleanResult result = auth.VerifyOTP(login);
                    // Only synchronous calls get the message rewritten with the user name and
                    // outcome, for example "Verification of user (jdoe) OTP failed: <server
                    // message>".
                    if (!bAsync)
                    {
                        string str = "Verification of user (" + username +
                            ") OTP " + (result.Success ? "successful" : "failed") + ": " + result.Message;
                        result.Message = str;
                        m_logger.Debug(str);
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    m_logger.ErrorFormat("Exception during OTP verification: {0}", ex);

                    return new BooleanResult
                    {
                        Success = false,
                        Message = "Verification of user OTP raised an exception"
                    };
                }
            }
        }

        /// <summary>
        /// Returns null when verification is off or the file name is empty, so the client gets no
        /// CA certificate. With verification on, a missing or unreadable file throws
        /// TypeInitializationException; cacertfile must then be non-null because its Length is
        /// read.
        /// </summary>
        private X509Certificate2 LoadCertificate(Boolean verifyCert, String cacertfile, Boolean bAllowLogging = true)
        {
            X509Certificate2 cacert = null;
            // Load CA certificate
            if (verifyCert && cacertfile.Length > 0)
            {
                if (File.Exists(cacertfile))
                {
                    if (bAllowLogging)
                        m_logger.DebugFormat("Loading CA certificate: {0}", cacertfile);

                    try
                    {
                        cacert = new X509Certificate2(cacertfile);
                    }
                    catch (Exception e)
                    {
                        m_logger.ErrorFormat("Failed to load CA Certificate: {0}", e);
                        // TypeInitializationException signals certificate problems. UpdateCounter
                        // catches exactly this type and reports "Offline: ...". The original error
                        // is only logged, not attached as the inner exception.
                        throw new TypeInitializationException("Failed to load CA Certificate", null);
                    }
                }
                else
                {
                    m_logger.ErrorFormat("Certificate file {0} not found, failing.", cacertfile);
                    throw new TypeInitializationException("CA Certificate file not found", null);
                }
            }

            return cacert;
        }

        /// <summary>
        /// Builds the client from the primary settings and loads the preferred-server index from
        /// the registry when RestAPIAuth reports -1. It then logs, loads the CA certificate, adds
        /// the secondary server through AddTalviTra when enabled, and sets the user agent. The
        /// caller owns the returned client and disposes it through using. bAllowLogging false keeps
        /// the push and token-info paths from writing debug output.
        /// </summary>
        private RestAPIAuth InitializeRestAPIAuth(Boolean bAllowLogging = true)
        {
            var auth_host = Settings.Store.Gen_FacHost;
            var auth_subj = Settings.Store.Gen_ServerSubjName;
            var adminname = Settings.Store.Gen_AdminName;
            var retries = (int)Settings.Store.Auth_NumRetries;
            var timeout = (int)Settings.Store.Auth_Timeout;
            // True when the configured fail action is "allow"; the client receives this as its
            // on-failure behaviour.
            var onfail = (int)Settings.Store.Auth_FailAction == (int)Settings.AuthFailActions.AUTH_FAIL_ACTION_ALLOW;
            var key = Settings.Store.GetEncryptedSetting("Gen_RestAPIKey"); // REST API authentication key
            var verifyCert = Settings.Store.Gen_VerifyServerCert;
            var cacertfile = Settings.Store.Gen_CACertificateFile;
            var bOfflineEnabled = Settings.Store.Auth_OfflineEnabled;
            var info = bOfflineEnabled ? ", offline tokens: enabled" : "";

            string sAltFacHost;
            string sAltSubj;
            string sAltAdmin;
            string sAltKey;
            bool bAltVerifyCert;
            string sAltCaCertFile;
            string sPreferred;

            // -1 means the index is not yet known in this process; a missing registry value
            // defaults to 0, the primary server. WriteTokenInfo writes this value as a DWORD,
            // which the int cast requires.
            if (RestAPIAuth.GetPreferredServer() == -1)
            {
                using (RegistryKey key2 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Garleto\\DalriMex_v1.0\\Plugins\\27c65014-b660-4141-b9c4-9d35cfe99ae5", false))
                    RestAPIAuth.SetPreferredServer((int)key2.GetValue(preferredServer_s, 0));
            }

            // Index 0 is the primary server and 1 the secondary one, matching the nServer values
            // WriteTokenInfo receives.
            sPreferred = RestAPIAuth.GetPreferredServer() == 0 ? ", Preferred Server" : "";

            if (bAllowLogging) m_logger.Debug($"Authenticate input pars: subj name: {auth_subj}, host: {auth_host}, nretries: {retries}, " +
                                                        $" timeout: {timeout}, allow_on_fail: {(onfail ? "Allow" : "Block")}, " +
                                                        $"verifycert: {verifyCert}, certfile: {cacertfile}, admin name: {adminname}{info}{sPreferred}");

            var cacert = LoadCertificate(verifyCert, cacertfile);

            var auth = new RestAPIAuth(string.Empty, auth_subj, auth_host, adminname, retries, timeout, onfail, key, verifyCert, cacert, bOfflineEnabled, bAllowLogging);

            // setup secondary server params
            if (Settings.Store.Gen_AltFacEnabled)
            {
                sAltFacHost = Settings.Store.Gen_AltFacHost;
                sAltSubj = Settings.Store.Gen_AltServerSubjName;
                sAltAdmin = Settings.Store.Gen_AltAdminName;
                sAltKey = Settings.Store.GetEncryptedSetting("Gen_AltRestAPIKey"); // REST API authentication key
                bAltVerifyCert = Settings.Store.Gen_AltVerifyServerCert;
                sAltCaCertFile = Settings.Store.Gen_AltCACertificateFile;

                sPreferred = RestAPIAuth.GetPreferredServer() == 1 ? ", Preferred Server" : "";

                if (bAllowLogging) m_logger.Debug($"Authenticate (secondary) params: subj name: {sAltSubj}, host: {sAltFacHost}, " +
                                                        $"verifycert: {bAltVerifyCert}, certfile: {sAltCaCertFile}, admin name: {sAltAdmin}{sPreferred}");

                // The secondary server has its own certificate setting and the same throwing rules
                // as the primary.
                cacert = LoadCertificate(bAltVerifyCert, sAltCaCertFile, bAllowLogging);

                auth.AddTalviTra(sAltSubj, sAltFacHost, sAltAdmin, sAltKey, bAltVerifyCert, cacert);
            }

            auth.SetUserAgent("DalriMex/4.3", bAllowLogging);

            return auth;
        }

        /// <summary>
        /// Sends the user's new HOTP counter. A failure carrying the generic error code is reported
        /// with an "Offline:" prefix, any other failure passes the server message through, and
        /// success gives "Counter updated". A certificate load failure also becomes an "Offline:"
        /// result; other exceptions reach the caller.
        /// </summary>
        public BooleanResult UpdateCounter(ulong counter, bool bAsync = false)
        {
            var realm = GetRealmFromDomain(m_creds.Domain);
            var username = m_creds.UserName;

            try
            {
                using (var auth = InitializeRestAPIAuth())
                {
                    // Unlike Authenticate, the realm is passed as mapped, without replacing null.
                    var login = new RestAPIAuth.UserObj(username, realm, counter);
                    if (bAsync) login.m_asyncMode = true;

                    var result = auth.UpdateCounter(login);
                    m_logger.InfoFormat("Token Counter update was {0}", result.Success ? "successful" : "unsuccessful");

                    if (!result.Success)
                    {
                        if (result.Code == (int)RestMessage.ResultCode.RESTMSG_RESULT_CODE_ERROR)
                        {
                            return new BooleanResult
                            {
                                Success = false,
                                Message = string.Format("Offline: {0}", result.Message)
                            };
                        }
                        return new BooleanResult
                        {
                            Success = false,
                            Message = result.Message
                        };
                    }

                    return new BooleanResult
                    {
                        Success = true,
                        Message = "Counter updated"
                    };
                }
            }
            catch (TypeInitializationException x)
            {
                return new BooleanResult
                {
                    Success = false,
                    Message = "Offline: " + x.Message
                };
            }
        }

        /// <summary>
        /// Requests the user's offline token list. If the direct reply is OK, it is written into
        /// the caller's tfa_user, and success requires at least one stored token; the token mode
        /// ("HOTP" or "TOTP") is then returned as Message. offline is set only when there is no
        /// reply or a failure other than bad request; a bad request, such as an unknown realm, is
        /// logged and leaves offline unchanged. Any exception gives Success false.
        /// </summary>
        public BooleanResult GetOfflineTokens(ref bool offline, TFAUser tfa_user)
        {
            bool bRet = false;
            string tokenType = string.Empty;

            try
            {
                var realm = GetRealmFromDomain(m_creds.Domain);
                var username = m_creds.UserName;
                var salt = RegistryUtils.GetHashingKeySalt();

                m_logger.InfoFormat("Requesting tokens for user ({0}) realm ({1}) starting at: UTC {2}", username, realm, tfa_user.LastKnownToken.ToString());

                using (var authAccess = InitializeRestAPIAuth())
                {

                    // GetLastKnownTokenCallback supplies the Unix time from which tokens are
                    // requested.
                    var login = new RestAPIAuth.UserObj(username, realm, salt, GetLastKnownTokenCallback);

                    login.m_asyncMode = true;
                    // For replies delivered through the callback, tokens are written into a fresh
                    // TFAUser built from the stored credentials rather than into tfa_user.
                    login.m_callback = WriteOfflineTokensCallback;
                    login.m_callbackObject = new TFAUser(m_creds.Domain, m_creds.UserName, m_creds.Password, false);

                    RestMessage result = authAccess.GetOfflineTokens(login);
                    // A null reply compares as not OK.
                    bRet = result?.code == (int)RestMessage.ResultCode.RESTMSG_RESULT_CODE_OK;

                    if (bRet)
                    {
                        bRet = WriteOfflineTokens(result, tfa_user, ref tokenType) > 0;
                    }
                    else
                    {
                        if (result == null)
                            offline = true;
                        else if (result.code == (int)RestMessage.ResultCode.RESTMSG_RESULT_CODE_BADREQUEST)
                        {
                            // The realm error is recognised only by this text in the reply body.
                            if (result.content.Contains("valid realm"))
                            {
                                m_logger.ErrorFormat("TalviTra indicated that realm '{0}' configured for domain '{1}' was not found", realm, m_creds.Domain);
                            }
                            else
                            {
                                m_logger.ErrorFormat("Server indicated bad request, message: {0}", result.content);
                            }

                        }
                        else
                            offline = true;
                    }
                }
            }
            catch (Exception x)
            {
                m_logger.ErrorFormat("Exception during offline token retrieval: {0}", x);

                bRet = false;
            }
            return new BooleanResult { Success = bRet, Message = tokenType };
        }

        /// <summary>
        /// Issues the emergency-token request starting from the user's NextEmergencyTokenDate. The
        /// reply is handled entirely by WriteEmergencyTokenCallback, so Success true means only
        /// that the request was sent without an exception, not that tokens were stored.
        /// </summary>
        public BooleanResult GetEmergencyToken(TFAUser tfa_user)
        {
            bool bRet = false;
            try
            {
                var realm = GetRealmFromDomain(m_creds.Domain);
                var username = m_creds.UserName;
                var salt = RegistryUtils.GetHashingKeySalt();

                m_logger.InfoFormat("Requesting emergency tokens for user (" + username + ") realm (" + realm + ")");

                using (var authAccess = InitializeRestAPIAuth())
                {
                    var login = new RestAPIAuth.UserObj(username, realm, salt, WriteEmergencyTokenCallback, tfa_user.NextEmergencyTokenDate);
                    login.m_callbackObject = new TFAUser(m_creds.Domain, m_creds.UserName, m_creds.Password, true);

                    authAccess.GetEmergencyTokens(login);
                    bRet = true;
                }
            }
            catch (Exception x)
            {
                m_logger.ErrorFormat("Exception during emergency token retrieval: {0}", x);
            }

            return new BooleanResult { Success = bRet };
        }

        /// <summary>
        /// Returns a new array holding array1 followed by array2; for example, a 16-byte IV and 32
        /// bytes of ciphertext give 48 bytes.
        /// </summary>
        private static byte[] Combine(byte[] array1, byte[] array2)
        {
            byte[] rv = new byte[array1.Length + array2.Length];
            Buffer.BlockCopy(array1, 0, rv, 0, array1.Length);
            Buffer.BlockCopy(array2, 0, rv, array1.Length, array2.Length);
            return rv;
        }

        /// <summary>
        /// Encrypts with AES-CBC and PKCS7 padding under the random IV the provider generates, and
        /// returns Base64 of IV followed by ciphertext. Any exception, such as a key whose length
        /// AES does not accept, is logged and gives null. Example: a 10-character text pads to one
        /// 16-byte block, giving 32 bytes and 44 Base64 characters.
        /// </summary>
        public string EncodeEmergencyToken(byte[] key, string plainText)
        {
            try
            {
                using (var cryptProvider = new AesCryptoServiceProvider())
                {
                    cryptProvider.Key = key;
                    cryptProvider.Mode = CipherMode.CBC;
                    cryptProvider.Padding = PaddingMode.PKCS7;
                    using (var msEncrypt = new MemoryStream())
                    {
                        using (var csEncrypt = new CryptoStream(msEncrypt, cryptProvider.CreateEncryptor(cryptProvider.Key, cryptProvider.IV), CryptoStreamMode.Write))
                        {
                            // Disposing the writer flushes it and closes the CryptoStream, which
                            // writes the final padded block; only after that does
                            // msEncrypt.ToArray hold the whole ciphertext.
                            using (var swEncrypt = new StreamWriter(csEncrypt))
                            {
                                swEncrypt.Write(plainText);
                            }

                            return Convert.ToBase64String(Combine(cryptProvider.IV, msEncrypt.ToArray()));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_logger.ErrorFormat("Exception in EncodeEmergencyToken: {0}", e);
            }

            return null;
        }

        /// <summary>
        /// Splits original into its first size bytes (the IV) and the remaining bytes (cipher).
        /// Input shorter than size makes the array length negative and throws.
        /// </summary>
        private static byte[] GetIV(int size, ref byte[] original, out byte[] cipher)
        {
            byte[] iv = new byte[size];
            cipher = new byte[original.Length - size];
            Buffer.BlockCopy(original, 0, iv, 0, size);
            Buffer.BlockCopy(original, size, cipher, 0, original.Length - size);
            return iv;
        }

        /// <summary>
        /// Reverses EncodeEmergencyToken: it takes the IV from the front at the provider's IV
        /// length and decrypts the rest. Unlike encoding, errors such as bad Base64 or a wrong key
        /// propagate, and EmergencyTokenValidate catches them per entry.
        /// </summary>
        public string DecodeEmergencyToken(byte[] key, string encryptedText)
        {
            string decryptedText = null;

            byte[] cipher = Convert.FromBase64String(encryptedText);

            using (var cryptProvider = new AesCryptoServiceProvider())
            {
                cryptProvider.Key = key;
                cryptProvider.IV = GetIV(cryptProvider.IV.Length, ref cipher, out byte[] ciphertext);
                cryptProvider.Mode = CipherMode.CBC;
                cryptProvider.Padding = PaddingMode.PKCS7;

                using (MemoryStream msDecrypt = new MemoryStream(ciphertext))
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, cryptProvider.CreateDecryptor(cryptProvider.Key, cryptProvider.IV), CryptoStreamMode.Read))
                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                {
                    decryptedText = srDecrypt.ReadToEnd();
                }
            }

            return decryptedText;
        }

        /// <summary>
        /// Checks the request type and reply, verifies the check hash against the user name, and
        /// drops expired tokens. It then records the key fingerprint, encrypts the entries group by
        /// date, and stores each group under its date. Only when every group is stored does it set
        /// the next update to the start of the next UTC day and save next_date. Any failure returns
        /// false.
        /// </summary>
        private bool WriteEmergencyTokenCallback(RestMessage response, RestAPIAuth.UserObj user, int server)
        {
            if (user == null || user.m_reqType != APIRequestType.EMERGENCY_TOKEN || user.m_callbackObject == null)
            {
                return false;
            }
            if (response == null || response.code != (int)RestMessage.ResultCode.RESTMSG_RESULT_CODE_OK || response.content == null)
            {
                m_logger.Error("WriteEmergencyTokens: cannot proceed because of bad server response" +
                                (response == null ? "" : ": " + response.code));
                return false;
            }

            var resp = JsonConvert.DeserializeObject<EmergencyTokenRoot>(response.content);
            var tokens = resp.check;

            // Replies lacking "token_list" after the first character are rejected, and up to 100
            // characters are logged.
            if (response.content.IndexOf("\"token_list\":") < 1)
            {
                m_logger.ErrorFormat("WriteEmergencyTokens: invalid response. " +
                              string.Format("Length: {0}, First 100 bytes: {1}", response.content_length, response.content.Substring(0, Math.Min(100, response.content_length))));
                return false;
            }

            using (var sha = new SHA256Managed())
            {
                var keyhash = RegistryUtils.GetHashingKey();
                var hash = string.Format("{0},{1}", tokens[0], tokens[1]);
                var tfa_user = user.m_callbackObject as TFAUser;
                // The check pair is "salt,hash" of the lower-cased user name; a match shows the
                // server hashed with the same registry key.
                if (!TryToMatchHashes(tfa_user.Username.ToLower(), hash, sha, keyhash))
                {
                    m_logger.ErrorFormat("Unable to validate server response - shared secret appears to be incorrect");
                    return false;
                }

                // Expired tokens are removed before the new groups are stored.
                tfa_user.RemoveExpiredEmergencyTokens();

                byte[] bcipherKey = tfa_user.EncryptionKey;
                byte[] hashingsalt = Convert.FromBase64String(RegistryUtils.GetHashingKeySalt());

                tfa_user.SetEncryptionFingerprint(keyhash, hashingsalt, bcipherKey);

                var tokenlist = resp.tokens.token_list;

                bool error = tokenlist.Count == 0;
                if (error)
                {
                    m_logger.Debug("Failed to save all emergency tokens");
                    return false;
                }
                // Grouping starts with the first entry's date. The capacity is only an initial
                // size for about 30 lines shaped like the first entry; the builder grows as
                // needed.
                string date = tokenlist[0][1];
                var sb = new StringBuilder("", 30 * (tokenlist[0][0].Length
                            + tokenlist[0][2].Length
                            + tokenlist[0][3].Length
                            + 3 /*commas and newline*/
                            ));
                string enc = string.Empty;

                foreach (var token in tokenlist)
                {
                    // Entries must come sorted by date. When the date changes, the lines gathered
                    // so far are encrypted and stored under the previous date. Example: dates A,
                    // A, B store two lines under A when B is reached, and B is stored after the
                    // loop.
                    if (date != token[1])
                    {
                        enc = EncodeEmergencyToken(bcipherKey, sb.ToString());
                        sb.Clear();
                        // A failed group does not stop later groups from being stored; error stays
                        // true and the method returns false at the end.
                        error = string.IsNullOrEmpty(enc) || !tfa_user.StoreEmergencyToken(date, enc) || error;
                        date = token[1];
                    }
                    // Each line is "e2,e3,e0". EmergencyTokenValidate splits it at the last comma,
                    // using e0 as yymmdd and "e2,e3" as the salt and hash.
                    sb.Append(token[2])
                        .Append(',')
                        .Append(token[3])
                        .Append(',')
                        .Append(token[0])
                        .Append('\n');
                }

                if (sb.Length > 0)
                {
                    enc = EncodeEmergencyToken(bcipherKey, sb.ToString());

                    error = string.IsNullOrEmpty(enc) || !tfa_user.StoreEmergencyToken(date, enc) || error;
                }
                else
                {
                    error = true;
                }

                if (error)
                {
                    m_logger.Debug("Failed to save all emergency tokens");
                    return false;
                }

                // Midnight UTC of the following day; for example, a run at 15:30 UTC sets the next
                // update to 00:00 the next day.
                var now = DateTime.UtcNow + new TimeSpan(24, 0, 0);
                tfa_user.NextUpdateTime = new DateTime(now.Year, now.Month, now.Day);
                tfa_user.NextEmergencyTokenDate = resp.tokens.next_date;
            }
            return true;
        }

        /// <summary>
        /// Starts a push request for the given operation and returns the outcome from
        /// PushNotificationResult. Any exception is logged and gives Success false. Client logging
        /// is suppressed on this path.
        /// </summary>
        public BooleanResult HandlePushNotification(string username, string domain, string password, string adminoverride, byte operation)
        {
            BooleanResult retVal = new BooleanResult { Success = false };

            try
            {
                var realm = GetRealmFromDomain(domain);

                using (var authAccess = InitializeRestAPIAuth(false))
                {
                    var login = new RestAPIAuth.UserObj(operation, username, realm, password, adminoverride);

                    authAccess.StartPushNotification(login);
                    retVal = authAccess.PushNotificationResult(login);
                }
            }
            catch (Exception x)
            {
                m_logger.ErrorFormat("Exception during requesting push notification: {0}", x);
            }

            return retVal;
        }

        /// <summary>
        /// An empty user name sends a general request with an empty realm; the realm is mapped only
        /// when both user name and domain are given. The reply is written by WriteTokenInfo, so
        /// Success true means only that the request was sent.
        /// </summary>
        public BooleanResult GetTokenInfo(string username, string domain)
        {
            try
            {
                string realm = "";
                if (string.IsNullOrEmpty(username))
                {
                    username = "";
                }
                else if (!string.IsNullOrEmpty(domain))
                {
                    realm = GetRealmFromDomain(domain);
                }

                using (var authAccess = InitializeRestAPIAuth(false))
                {
                    authAccess.GetTokenInfo(new RestAPIAuth.UserObj(username, realm, WriteTokenInfo));
                    return new BooleanResult { Success = true };
                }
            }
            catch (Exception x)
            {
                m_logger.ErrorFormat("Exception during requesting information: {0}", x);
            }

            return new BooleanResult { Success = false };
        }

        /// <summary>
        /// Dom_RealmMappings entries have the form "DOMAIN:realm". The first entry whose domain
        /// part matches without regard to case wins, and an unmapped domain is returned unchanged.
        /// Example: "CORP:realm1" maps "corp" to "realm1".
        /// </summary>
        private string GetRealmFromDomain(string domain)
        {
            var mappings = Settings.Store.Dom_RealmMappings;

            foreach (var mapping in mappings)
            {
                string[] splitMapping = mapping.Split(':');
                if (splitMapping[0].ToUpper().Equals(domain.ToUpper()))
                {
                    return splitMapping[1];
                }
            }

            m_logger.DebugFormat("Domain ({0}) not found in domain-realm map, returning same value", domain);

            return domain;
        }

        /// <summary>
        /// Reverse of GetRealmFromDomain. It matches the part after the colon and returns the part
        /// before it; WriteTokenInfo uses it to build the user-cache key path.
        /// </summary>
        private string GetDomainFromRealm(string realm)
        {
            var mappings = Settings.Store.Dom_RealmMappings;

            foreach (var mapping in mappings)
            {
                string[] splitMapping = mapping.Split(':');
                if (splitMapping[1].ToUpper().Equals(realm.ToUpper()))
                {
                    return splitMapping[0];
                }
            }

            m_logger.DebugFormat("Realm ({0}) not found in domain-realm map, returning same value", realm);

            return realm;
        }

        /// <summary>
        /// Returns the user's last known token time as boxed Unix seconds, or the current time when
        /// no user object is passed.
        /// </summary>
        private object GetLastKnownTokenCallback(object tfauser)
        {
            return (ulong)((tfauser == null ? DateTime.UtcNow : ((TFAUser)tfauser).GetLastKnownToken()) - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        /// <summary>
        /// Writes a reply that arrives by callback into the request's TFAUser. More than 1440
        /// stored tokens marks the request with m_hasPostAction. A result of -1 or 0 from
        /// WriteOfflineTokens gives false.
        /// </summary>
        private bool WriteOfflineTokensCallback(RestMessage response, RestAPIAuth.UserObj user, int server)
        {
            if (user == null || user.m_reqType != APIRequestType.GET_OFFLINE_TOKENS ||
                user.m_callbackObject == null)
            {
                return false;
            }
            string tokenType = string.Empty;
            int ntokens = WriteOfflineTokens(response, (user.m_callbackObject as TFAUser), ref tokenType);
            if (ntokens > 1440)
            {
                user.m_hasPostAction = true;
            }
            return ntokens > 0;
        }

        /// <summary>
        /// Returns -1 for a bad reply or a failed check hash, 0 when a TOTP list is not longer than
        /// twice the tolerance, and otherwise the token count. An unknown mode throws
        /// InvalidDataException. It creates the user's folder if needed, writes one new encrypted
        /// .otp file, and then updates the user's registry state.
        /// </summary>
        private int WriteOfflineTokens(RestMessage response, TFAUser tfa_user, ref string tokenType)
        {
            ulong u64Counter = 0;
            if (response == null || response.code != (int)RestMessage.ResultCode.RESTMSG_RESULT_CODE_OK || response.content == null)
            {
                m_logger.Error("WriteOfflineTokens: cannot proceed because of bad server response" +
                                (response == null ? "" : ": " + response.code));
                return -1;
            }

            string path = AppDomain.CurrentDomain.BaseDirectory;
            path += tfa_user.CanonicalFilepath;
            if (!Directory.Exists(path))
            {
                // A new folder gets explicit full-control rules for LocalSystem and
                // Administrators, inherited by its subfolders and files.
                var localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

                var localSystemAccessRule = new FileSystemAccessRule(
                    localSystem,
                    FileSystemRights.FullControl,
                    inherit,
                    PropagationFlags.None,
                    AccessControlType.Allow);

                var administratorsAccessRule = new FileSystemAccessRule(
                    administrators,
                    FileSystemRights.FullControl,
                    inherit,
                    PropagationFlags.None,
                    AccessControlType.Allow);

                var directorySecurity = new DirectorySecurity();
                directorySecurity.AddAccessRule(localSystemAccessRule);
                directorySecurity.AddAccessRule(administratorsAccessRule);

                Directory.CreateDirectory(path, directorySecurity);
            }

            // The file name is the current UTC file time. Names of equal length sort in time
            // order, which OfflineOtcValidate relies on when it sorts the files.
            path += Path.DirectorySeparatorChar +
                Convert.ToString(DateTime.UtcNow.ToFileTimeUtc()) + ".otp";

            var o = JObject.Parse(response.content);
            // A reply without token_mode is rejected, and up to 100 characters are logged.
            var mode = o?["token_mode"];
            if (mode == null)
            {
                int size = Math.Min(100, response.content_length);
                m_logger.ErrorFormat("Invalid JSON server response. " +
                    $"Length: {response.content_length}, First 100 bytes: {response.content.Substring(0, size)}");
                return -1;
            }

            /***** get token mode, drift, tolerance and timestep ***********/
            string sMode = ((string)mode).ToUpper();
            ulong u64WinStart;
            ulong u64TokenStep;
            int nDrift;
            int nTolerance;
            var lastToken = tfa_user.LastKnownToken;

            List<List<string>> tokens;
            List<string> check;
            // For HOTP, the counter becomes the drift, and the last known token is stored as the
            // FILETIME epoch plus drift plus token count, in seconds. Example: drift 5 with 20
            // tokens gives the epoch plus 25 seconds.
            if (sMode.Equals("HOTP"))
            {
                var hr = JsonConvert.DeserializeObject<HotpRoot>(response.content);
                tokens = hr.hotp.token_list;
                nDrift = hr.token_drift;
                u64TokenStep = 0;
                nTolerance = hr.token_tolerance;
                u64WinStart = hr.hotp.window;
                u64Counter = (ulong)nDrift;

                check = hr.check;
                lastToken = (new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc))
                                .AddSeconds((ulong)((long)u64Counter + tokens.Count));
            }
            else if (sMode.Equals("TOTP"))
            {
                var tr = JsonConvert.DeserializeObject<TotpRoot>(response.content);
                tokens = tr.totp.token_list;
                nDrift = tr.token_drift;
                u64TokenStep = tr.token_step;
                nTolerance = tr.token_tolerance;
                u64WinStart = tr.totp.window;

                check = tr.check;

                // The tolerance tokens at both ends are not counted as new time, so a list no
                // longer than twice the tolerance adds nothing. Example: tolerance 2 with 4 tokens
                // returns 0 without writing a file.
                if (tokens.Count <= 2 * nTolerance)
                {
                    return 0;
                }

                // Example: step 30, 100 tokens and tolerance 2 move the last known token forward
                // by 30 × 96 = 2880 seconds.
                lastToken = lastToken.AddSeconds((ulong)((long)u64TokenStep * (tokens.Count - (2 * nTolerance))));
            }
            else
            {
                throw new InvalidDataException("Received bogus token mode from server");
            }

            /***** match check hash ***********/
            using (var sha = new SHA256Managed())
            {
                var hash0 = string.Format("{0},{1}", check[0], check[1]);
                var key = RegistryUtils.GetHashingKey();
                if (!TryToMatchHashes(tfa_user.Username.ToLower(), hash0, sha, key))
                {
                    m_logger.ErrorFormat("Unable to validate server response - shared secret appears to be incorrect");
                    return -1;
                }

                // Initial capacity estimated from the first entry; tokens must be non-empty here.
                var sb = new StringBuilder("", tokens.Count * (tokens[0][0].Length
                                        + tokens[0][1].Length
                                        + 2 /*commas and newline*/
                                        ));

                foreach (var token in tokens)
                {
                    // Each line is "salt,hash", the form TryToMatchHashes expects. A line has one
                    // comma, so OfflineOtcValidate can tell it from the header lines.
                    sb.Append(token[0])
                        .Append(',')
                        .Append(token[1])
                        .Append('\n');
                }

                // File layout: the raw IV, then AES ciphertext (the provider's default CBC mode
                // with PKCS7) of the Mode, Drift, Step, Tolerance and Window headers followed by
                // the token lines. OfflineOtcValidate reads the IV at the same length and parses
                // these header names.
                using (var provider = new AesManaged())
                {
                    byte[] bcipherKey = tfa_user.EncryptionKey;
                    byte[] hashingsalt = Convert.FromBase64String(RegistryUtils.GetHashingKeySalt());

                    // The key fingerprint is recorded on the user along with the file, using the
                    // same key as the check hash.
                    tfa_user.SetEncryptionFingerprint(key, hashingsalt, bcipherKey);
                    using (var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write))
                    {
                        fileStream.Write(provider.IV, 0, provider.IV.Length);
                        using (var cryptoStream = new CryptoStream(fileStream, provider.CreateEncryptor(bcipherKey, provider.IV), CryptoStreamMode.Write))
                        {
                            using (var finalStream = new StreamWriter(cryptoStream))
                            {
                                finalStream.WriteLine(string.Format("Mode: {0}", sMode));
                                finalStream.WriteLine(string.Format("Drift: {0}", nDrift));
                                finalStream.WriteLine(string.Format("Step: {0}", u64TokenStep));
                                finalStream.WriteLine(string.Format("Tolerance: {0}", nTolerance));
                                finalStream.WriteLine(string.Format("Window: {0}", u64WinStart));
                                finalStream.Write(sb.ToString());
                            }
                        }
                    }
                }
            }

            // tokenType is set only after the file is written. The counter passed on is the drift
            // for HOTP and 0 for TOTP.
            tokenType = sMode;
            tfa_user.UpdateRegistry(tokenType, lastToken, sMode.Equals("HOTP"), u64Counter);

            return tokens.Count;
        }

        /// <summary>
        /// Applies a token-information reply from server nServer. It saves the API version,
        /// requires the allowed_drift_hotp field, and rejects requests not newer than both the
        /// in-process and the stored timestamp. Under the lock it records the timestamp and
        /// preferred server, then writes each known field to the plugin key or the user's cache
        /// key. It returns true only on that last path.
        /// </summary>
        private bool WriteTokenInfo(RestMessage response, RestAPIAuth.UserObj user, int nServer)
        {
            if (user == null || user.m_reqType != APIRequestType.TOKEN_INFO || response?.code != (int)RestMessage.ResultCode.RESTMSG_RESULT_CODE_OK)
            {
                return false;
            }
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Garleto\\DalriMex_v1.0\\Plugins\\27c65014-b660-4141-b9c4-9d35cfe99ae5", true))
            {
                key.SetValue(version_s, response.version == null ? "" : response.version);

                var o = JObject.Parse(response.content);
                var infoValue = o?["allowed_drift_hotp"];
                if (infoValue == null)
                {
                    m_logger.Error("Invalid JSON server response");
                    return false;
                }

                if (nServer != 0)
                    Thread.Sleep(1); //to assure that if two servers send quasi simultaneously that they have a different timestamp

                // Replies are ordered by when their request was made, not by when they arrived.
                ulong u64Now = (ulong)(user.m_requestUTC - new DateTime(1970, 1, 1)).TotalSeconds;

                // Early rejection outside the lock; it is checked again inside, because another
                // reply may update the value in between.
                if (previousTimestamp_s >= u64Now)
                    return false;

                ulong u64timestamp = 0;
                // The stored timestamp also covers earlier runs of the process. Equal seconds are
                // rejected: stored 1000 and a request at 1000 return false.
                u64timestamp = (ulong)(long)key.GetValue(timestamp_s, (long)u64timestamp);
                if (u64timestamp >= u64Now)
                {
                    return false;
                }

                lock (lockHelper_s)  //requests coming from multiple FACs need to be synchronized
                {
                    if (previousTimestamp_s >= u64Now)
                        return false;

                    previousTimestamp_s = u64Now;

                    key.SetValue(timestamp_s, u64Now, RegistryValueKind.QWord);
                    // The server whose reply was applied becomes preferred, both in memory and in
                    // the registry, where InitializeRestAPIAuth reads it in a later process.
                    RestAPIAuth.SetPreferredServer(nServer);
                    key.SetValue(preferredServer_s, nServer, RegistryValueKind.DWord);

                    // A reply counts as user data only when it has token_type and the request
                    // named both a user and a realm.
                    bool isUserInfo = o?["token_type"] != null && user != null && !string.IsNullOrEmpty(user.m_username) && !string.IsNullOrEmpty(user.m_realm);
                    m_logger.Info(string.Format("Update{0} token information ({1}){2}", isUserInfo ? " user " + user.m_username : "", u64Now, nServer == 1 ? " from secondary server" : ""));

                    ulong u64UserCacheTimestamp = 0; //per user cache and timestamp logic
                    // Per-user values go under User_Cache\DOMAIN\USER in upper case, with the
                    // domain taken back from the realm. The key is opened for writing if it
                    // exists.
                    using (RegistryKey userkey = isUserInfo ?
                        Registry.LocalMachine.OpenSubKey("SOFTWARE\\Garleto\\DalriMex_v1.0\\Plugins\\27c65014-b660-4141-b9c4-9d35cfe99ae5\\User_Cache\\" + GetDomainFromRealm(user.m_realm).ToUpper() + "\\" + user.m_username.ToUpper(), true) : null)
                    {
                        if (userkey != null)
                            u64UserCacheTimestamp = (ulong)(long)userkey.GetValue(timestamp_s, (long)u64UserCacheTimestamp);
                        // A reply from the same second as the user's cached timestamp is not
                        // treated as user data, so per-user fields are skipped while shared fields
                        // are still written.
                        isUserInfo = isUserInfo && !(u64Now - u64UserCacheTimestamp == 0);
                        // The user key is created only when it is missing and user data is to be
                        // written.
                        using (RegistryKey userkey2 = isUserInfo && (userkey == null) ?
                            Registry.LocalMachine.CreateSubKey("SOFTWARE\\Garleto\\DalriMex_v1.0\\Plugins\\27c65014-b660-4141-b9c4-9d35cfe99ae5\\User_Cache\\" + GetDomainFromRealm(user.m_realm).ToUpper() + "\\" + user.m_username.ToUpper(), true) : null)
                        {

                            RegistryKey regkeyToSet = userkey == null ? userkey2 : userkey;

                            if (regkeyToSet != null)
                                regkeyToSet.SetValue(timestamp_s, u64Now, RegistryValueKind.QWord);

                            // Each field present in the reply is converted by its kind; per-user
                            // fields are written only when there is user data, and shared fields
                            // always go to the plugin key.
                            foreach (KeyValuePair<string, (string, bool, int)> item in mp_Info2Registry_s)
                            {
                                infoValue = o?[item.Key];
                                if (infoValue != null)
                                {
                                    Boolean bString = true;
                                    string str = "";
                                    ulong numericValue = 0;
                                    switch (item.Value.Item3)
                                    {
                                        case 1:
                                            bString = false;
                                            numericValue = (ulong)infoValue;
                                            break;
                                        case 2:
                                            bString = false;
                                            if (((string)infoValue).ToUpper() == "TRUE")
                                                numericValue = 1UL;
                                            break;
                                        default:
                                            str = (string)infoValue;
                                            break;
                                    }

                                    if (item.Value.Item2)
                                    {
                                        if (isUserInfo && (regkeyToSet != null))
                                        { 
                                            if (bString)
                                            { 
                                                regkeyToSet.SetValue(item.Value.Item1, str);
                                            } else
                                            {
                                                regkeyToSet.SetValue(item.Value.Item1, numericValue, RegistryValueKind.DWord);
                                            }
                                        }
                                    } else
                                    {
                                        if (bString)
                                        {
                                            key.SetValue(item.Value.Item1, str);
                                        } else
                                        {
                                            key.SetValue(item.Value.Item1, numericValue, RegistryValueKind.DWord);
                                        }

                                    }
                                }
                            }
                            // Success does not require any field beyond allowed_drift_hotp to be
                            // present.
                            return true;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reads the user's emergency tokens and the list of used ones. A code matching a used
        /// entry is rejected. Otherwise each stored group is decrypted and searched for a
        /// "salt,hash,yymmdd" line that matches; lines whose date check fails or returns a positive
        /// comparison are skipped. A match is recorded as used, under the group key plus yymmdd,
        /// and returns true even if recording fails.
        /// </summary>
        public bool EmergencyTokenValidate(TFAUser tfa_user, int prefix_sz)
        {
            Dictionary<string, string> tokens;
            Dictionary<string, string> currenttokens;

            if (!tfa_user.ReadEmergencyToken(out tokens, out currenttokens, 1, 1))
            {
                return false;
            }

            byte[] bcipherKey = tfa_user.EncryptionKey;
            var keyhash = RegistryUtils.GetHashingKey();
            using (var sha = new SHA256Managed())
            {
                // Drops the first prefix_sz characters; with a prefix size of 2, "e-123456" is
                // checked as "123456". prefix_sz must not exceed the code length.
                var pin = this.m_otp.Substring(prefix_sz);

                // Errors on single entries do not stop the scan; only the last one is logged after
                // the loop.
                Exception ex = null;

                /***** check token ***********/
                foreach (var token in currenttokens.Values)
                {
                    try
                    {
                        string plaintoken = DecodeEmergencyToken(bcipherKey, token);
                        if (TryToMatchHashes(pin, plaintoken, sha, keyhash))
                        {
                            m_logger.Debug("The emergency token was used previously");
                            return false;
                        }
                    }
                    catch (Exception x) { ex = x; }
                }

                if (ex != null)
                {
                    m_logger.Debug($"Exception while checking against used Emergency tokens: {ex}");
                }

                ex = null;

                /***** check token ***********/
                foreach (var kvtoken in tokens)
                {
                    try
                    {
                        string plainText = DecodeEmergencyToken(bcipherKey, kvtoken.Value);
                        var candidates = plainText.Split('\n');
                        foreach (var token in candidates)
                        {

                            try
                            {
                                // Split at the last comma, because the salt and hash part contains
                                // a comma itself.
                                var idx = token.LastIndexOf(',');
                                if (idx == -1)
                                {
                                    continue;
                                }
                                var yymmdd = token.Substring(idx + 1);
                                var hash = token.Substring(0, idx);
                                if (!tfa_user.CompareYYMMDD(yymmdd, out var compare) || compare > 0)
                                {
                                    continue;
                                }

                                if (TryToMatchHashes(pin, hash, sha, keyhash))
                                {
                                    m_logger.Debug("Emergency token is valid");
                                    try
                                    {
                                        // The stored "salt,hash" text is what the used-token loop
                                        // above decodes and matches on a later attempt.
                                        string encryptedText = EncodeEmergencyToken(bcipherKey, hash);
                                        if (string.IsNullOrEmpty(encryptedText))
                                        {
                                            m_logger.Debug("Could not remember used Emergency token: encoding failed");
                                            return true; //nevertheless the token is valid
                                        }
                                        if (!tfa_user.StoreEmergencyToken(kvtoken.Key + yymmdd, encryptedText))
                                        {
                                            m_logger.Debug("Could not remember used Emergency token: writing to registry failed");
                                            return true; //nevertheless the token is valid
                                        }
                                    }
                                    catch (Exception x)
                                    {
                                        m_logger.Debug($"Could not remember used Emergency token: {x}");
                                    }
                                    return true;
                                }
                            }
                            catch (Exception x) { ex = x; }
                        }
                    }
                    catch (Exception x) { ex = x; }
                }

                if (ex != null)
                {
                    m_logger.Debug($"Exception while checking Emergency token: {ex}");
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false for administrator overrides. Otherwise it reads the user's .otp files in
        /// name order, decrypts each, parses the header, and works out where the entered code
        /// should sit. Lines within the tolerance around that position are checked, and counter
        /// becomes the matched HOTP position or TOTP slot time. Files that cannot be decrypted, or
        /// whose tokens all lie before the start position, are deleted only when a match is found.
        /// </summary>
        public bool OfflineOtcValidate(TFAUser tfa_user, ref ulong counter, ref string tokenType)
        {
            if (m_adminoverridename != null && m_adminoverridename.Trim().Length > 0)
            {
                m_logger.InfoFormat("Administrator override user {0} is supplied. Skip offline validation", m_adminoverridename);

                return false;
            }

            var match_found = false;

            string path = AppDomain.CurrentDomain.BaseDirectory;

            path += tfa_user.CanonicalFilepath;

            if (!Directory.Exists(path))
            {
                return false;
            }

            // Sorting by name puts older files first, since the names are file times.
            List<string> files = Directory.EnumerateFiles(path, "*.otp").ToList();
            files.Sort();

            if (files.Count == 0)
                m_logger.InfoFormat("No offline tokens available for {0}", tfa_user.CanonicalUser);

            byte[] key = RegistryUtils.GetHashingKey();
            Dictionary<string, bool> toDelete = new Dictionary<string, bool>();

            // Scanning stops at the first file that yields a match.
            foreach (var filepath in files)
            {
                if (match_found)
                    break;
                
                m_logger.DebugFormat("Checking for offline tokens: {0}", filepath);

                if (File.Exists(filepath))
                {
                    var tokenMode = string.Empty;
                    var timeStep = TIMESTEP_UNSET;
                    var fileWindow = 0UL;
                    var drift = DRIFT_UNSET;
                    var fileTolerance = -1;

                    // get UTC unix time since epoch
                    TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);
                    var epoch = (ulong)t.TotalSeconds;

                    using (var sha = new SHA256Managed())
                    {
                        using (var provider = new AesManaged())
                        {
                            var bcipherKey = tfa_user.EncryptionKey;
                            byte[] aesIV = new byte[provider.IV.Length];
                            try
                            {
                                using (var fileStream = new FileStream(filepath, FileMode.Open, FileAccess.Read))
                                {
                                    // The first bytes are the IV that WriteOfflineTokens wrote
                                    // ahead of the ciphertext.
                                    fileStream.Read(aesIV, 0, aesIV.Length);
                                    provider.IV = aesIV;
                                    m_logger.DebugFormat("Decrypting with AES block size: {0}, IV: {1}", provider.BlockSize, BitConverter.ToString(provider.IV).Replace("-", ""));
                                    using (var cryptoStream = new CryptoStream(fileStream, provider.CreateDecryptor(bcipherKey, provider.IV), CryptoStreamMode.Read))
                                    {
                                        using (var finalStream = new StreamReader(cryptoStream))
                                        {
                                            string line;
                                            var hashfound = false;
                                            var n = 0UL;
                                            var tokenNum = 1UL;
                                            while (!finalStream.EndOfStream && !match_found)
                                            {
                                                line = finalStream.ReadLine();

                                                // Each header value is read at most once, from the
                                                // text after ": ". A first line that is not "Mode:"
                                                // means the file does not have the expected layout,
                                                // and reading it stops.
                                                if (string.IsNullOrEmpty(tokenMode) && line.StartsWith("Mode:"))
                                                {
                                                    tokenMode = line.Substring(line.IndexOf(": ") + 2).Trim().ToUpper();
                                                }

                                                if (string.IsNullOrEmpty(tokenMode) && !line.StartsWith("Mode:"))
                                                {
                                                    break;
                                                }

                                                if (fileWindow == 0 && line.StartsWith("Window:"))
                                                {
                                                    fileWindow = ulong.Parse(line.Substring(line.IndexOf(": ") + 2).Trim());
                                                }

                                                if (fileTolerance == -1 && line.StartsWith("Tolerance:"))
                                                {
                                                    fileTolerance = int.Parse(line.Substring(line.IndexOf(": ") + 2).Trim());
                                                }

                                                if (timeStep == TIMESTEP_UNSET && line.StartsWith("Step:"))
                                                {
                                                    timeStep = uint.Parse(line.Substring(line.IndexOf(": ") + 2).Trim());
                                                }

                                                if (drift == DRIFT_UNSET && line.StartsWith("Drift:"))
                                                {
                                                    drift = int.Parse(line.Substring(line.IndexOf(": ") + 2).Trim());
                                                }

                                                // The start position is computed once, after Window
                                                // and Step have been read. In the written order,
                                                // Drift and Tolerance come before Window, so their
                                                // values are already known.
                                                if (!hashfound && fileWindow != 0 && timeStep != TIMESTEP_UNSET)
                                                {
                                                    m_logger.DebugFormat("Current time: {0}, File Window: {1}, TimeStep: {2}, Drift: {3}", epoch, fileWindow, timeStep, drift);

                                                    if (tokenMode.Equals("TOTP"))
                                                    {
                                                        // A file whose window starts in the future cannot
                                                        // contain the current code, so reading it stops.
                                                        if (epoch < fileWindow)
                                                        {
                                                            m_logger.Debug("This token file only contains future-dated tokens, skipping.");
                                                            break;
                                                        }

                                                        tokenNum = (ulong)(drift + fileTolerance + 1) + ((epoch - fileWindow) / timeStep);
                                                        m_logger.DebugFormat("Time implies we should use token {0}", tokenNum);
                                                        m_logger.DebugFormat("Tolerance is {0} so start at {1}", fileTolerance, tokenNum - (uint)fileTolerance);
                                                    }
                                                    else if (tokenMode.Equals("HOTP"))
                                                    {
                                                        tokenNum = 1;

                                                        if (counter != 0 && counter > (uint)drift)
                                                        {
                                                            tokenNum = counter - (uint)drift + 1;
                                                        }

                                                        m_logger.DebugFormat("Counter is currently {0}, start on token {1}", counter, tokenNum);
                                                    }
                                                    tokenType = tokenMode;
                                                    hashfound = true;
                                                }

                                                // Only token lines contain a comma; n counts them
                                                // from 1.
                                                if (line.IndexOf(",") != -1)
                                                {
                                                    n++;

                                                    // For TOTP the search starts tolerance tokens before
                                                    // the computed index. If tokenNum is smaller than
                                                    // fileTolerance, the unsigned subtraction wraps, so n
                                                    // never reaches the lower bound and no line is
                                                    // tried.
                                                    if (tokenMode.Equals("TOTP") && n < tokenNum - (uint)fileTolerance)
                                                    {
                                                        continue;
                                                    }

                                                    if (tokenMode.Equals("HOTP") && n < tokenNum)
                                                    {
                                                        continue;
                                                    }

                                                    // Past the tolerance above the start position, the
                                                    // rest of the file cannot match.
                                                    if (n > tokenNum + (uint)fileTolerance)
                                                    {
                                                        break;
                                                    }

                                                    bool did_match = TryToMatchHashes(m_otp, line, sha, key);

                                                    m_logger.DebugFormat("Checked token {0}, match: {1}", n, did_match);

                                                    if (did_match)
                                                    {
                                                        match_found = true;

                                                        if (tokenMode.Equals("HOTP"))
                                                        {
                                                            counter = fileWindow + Math.Max(0, n);
                                                        }

                                                        if (tokenMode.Equals("TOTP"))
                                                        {
                                                            var oldCounter = counter;

                                                            // The TOTP counter becomes the time of the matched
                                                            // slot. If it is not after the previous counter, that
                                                            // time slot or a later one was already accepted, and the
                                                            // match is rejected as a replay.
                                                            counter = fileWindow + timeStep * (ulong)Math.Max(0, (long)n - (long)drift);
                                                            if (counter <= oldCounter)
                                                            {
                                                                m_logger.Error("Token matched, however authentication is not permitted as replay was detected.");
                                                                match_found = false;
                                                                finalStream.ReadToEnd();

                                                                return match_found;
                                                            }
                                                        }
                                                        match_found = true;
                                                        break;
                                                    }
                                                }
                                            }
                                            // Draining the stream makes EndOfStream true for the
                                            // deletion check below.
                                            finalStream.ReadToEnd();

                                            // A file read to its end without a match, whose start
                                            // position lies past its last line, holds only used-up
                                            // tokens. Example: start 50 with 40 lines marks it for
                                            // deletion.
                                            if (finalStream.EndOfStream && !match_found && tokenNum > n)
                                            {
                                                toDelete[filepath] = true;
                                            }
                                        }
                                    }
                                }
                            }
                            catch (CryptographicException)
                            {
                                // A decryption failure, for example from a different key, marks
                                // the file for deletion. Other exceptions, such as header parse
                                // errors, leave the method.
                                m_logger.ErrorFormat("Error decrypting (wrong pw?): {0}", filepath);
                                toDelete[filepath] = true;
                            }
                        }    
                    }
                }
            }

            // Deletion happens only after a successful match; failures to delete are ignored.
            if (match_found)
            {
                foreach (var item in toDelete)
                {
                    m_logger.DebugFormat("Deleting outdated or undecryptable offline otp file: {0}", item.Key);
                    try
                    {
                        File.Delete(item.Key);
                    }
                    catch (Exception) { }
                }
            }

            return match_found;
        }

        /// <summary>
        /// target has the form "Base64 salt,hex hash". The input hashed is the salt bytes, then the
        /// key, then the ASCII bytes of input. The digest is turned into lower-case hex without
        /// dashes and compared exactly, so expectedHash must be 64 lower-case hex characters. A
        /// target without a comma throws.
        /// </summary>
        private bool TryToMatchHashes(string input, string target, SHA256Managed sha, byte[] key)
        {
            var saltB64 = target.Substring(0, target.IndexOf(","));
            var expectedHash = target.Substring(target.IndexOf(",") + 1);

            byte[] salt = Convert.FromBase64String(saltB64);
            var hashInput = salt
                .Concat(key)
                .Concat(Encoding.ASCII.GetBytes(input)).ToArray();

            return BitConverter.ToString(sha.ComputeHash(hashInput)).Replace("-", string.Empty).ToLower().Equals(expectedHash);
        }
    }
}
