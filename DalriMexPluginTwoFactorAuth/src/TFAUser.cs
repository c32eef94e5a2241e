/*
 * Keeps per-user two-factor state in plugin settings: the offline token counter and its dirty
 * flag, the last known token time, the next fetch time, a random per-user salt, an encryption key
 * fingerprint, cached groups and DN, and dated emergency token entries. Every settings access
 * builds a fresh settings object whose path depends on the domain, the username and whether
 * emergency token mode is on, so switching modes sends all later reads and writes to another
 * subtree. The encryption key is derived from the password and the stored salt. Its hash, together
 * with the hashing key and salt, is compared against a stored fingerprint to decide whether cached
 * tokens must be refetched. Most accessors take one static lock shared by all instances and log
 * failures rather than throw.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using log4net;
using System.Security.Cryptography;
using DalriMex.Shared.Settings;
using System.DirectoryServices;
using System.IO;
using Microsoft.Win32;
using System.DirectoryServices.AccountManagement;
using DalriMex.Shared;

namespace DalriMex.Plugin.TwoFactorAuth
{
    class TFAUser
    {
        private static ILog m_logger = LogManager.GetLogger("TwoFactorAuthenticator");
        /// <summary>
        /// Static, so one lock serialises settings access for every user and every instance. A
        /// locked method may read a property such as UserSaltB64 that locks again on the same
        /// thread, which the re-entrant lock permits.
        /// </summary>
        private static object user_lock = new object();

        /// <summary>
        /// Length of the yyMMdd date that starts every emergency token key; keys longer than this
        /// carry a suffix after the date.
        /// </summary>
        private const int FTK_EMERGENCY_DATE_SZ = 6;

        /// <summary>
        /// When true, RegistrySetting resolves to the Emergency_Token subtree instead of
        /// User_Cache; nothing in this class sets it back to false.
        /// </summary>
        private bool emergencyTokenMode = false;

        #region ugly throttling 
        /// <summary>
        /// Minimum gap, in seconds, between repeated counter-not-set errors from CounterIsDirty;
        /// GetLastKnownToken checks the same timestamp but never advances it.
        /// </summary>
        static readonly Double DELAY = 100;
        /// <summary>
        /// Starts one DELAY in the past so the first such error is logged at once.
        /// </summary>
        static DateTime dtTimestamp_s = DateTime.Now.AddSeconds(DELAY * -1);
        #endregion

        //
        // To be called at the beginning of the emergency token phase
        // since the counter is now useless.
        //
        public bool SetEmergencyTokenMode()
        {
	        // Returns the previous mode so a caller can tell whether it was already on.
	        var previous = emergencyTokenMode;
	        emergencyTokenMode = true;
	        return previous;
        }

        #region Constructors

        /// <summary>
        /// bEmergency selects the emergency subtree from the start, before any settings access
        /// happens.
        /// </summary>
        public TFAUser(string domain, string username, string password, bool bEmergency = false)
        {
            Domain = domain;
            Username = username;
            Password = password;
            emergencyTokenMode = bEmergency;
        }

        #endregion

        #region Properties

        public string Domain { get; set; }

        /// <summary>
        /// Username minus the domain
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Write-only from outside; read only by GetEncryptionKey to derive the key.
        /// </summary>
        public string Password { private get; set; }

        /// <summary>
        /// Relative folder for offline files, with the domain upper-cased and the username
        /// lower-cased; PasswordChangePurge builds the same path under the application base
        /// directory.
        /// </summary>
        public string CanonicalFilepath => $"Offline\\{Domain.ToUpper()}\\{Username.ToLower()}";

        public string CanonicalUser => Domain + "\\" + Username;

        /// <summary>
        /// Evaluated on every access, so each read or write uses a new settings object rooted by
        /// the current emergencyTokenMode.
        /// </summary>
        private dynamic RegistrySetting => GetRegistrySettingRoot();

        /// <summary>
        /// Recomputed on each read, so every access costs a full 100000-iteration PBKDF2
        /// derivation.
        /// </summary>
        public byte[] EncryptionKey => GetEncryptionKey();

        /// <summary>
        /// The getter never returns a time earlier than the current UTC time; see
        /// GetLastKnownToken.
        /// </summary>
        public DateTime LastKnownToken
        {
            get => GetLastKnownToken();
            set => SetLastKnownToken(value);
        }

        public string NextEmergencyTokenDate
        {
            get => GetNextEmergencyTokenDate();
            set => SetNextEmergencyTokenDate(value);
        }

        public string GetNextEmergencyTokenDate()
        {
            // Stays empty when the entry is missing or unreadable, since every exception is
            // swallowed.
            var next = string.Empty;
            lock (user_lock)
            {
                try
                {
                    next = RegistrySetting.NextEmergencyTokenDate;
                }
                catch (Exception)
                {
                }
            }
            return next;
        }

        public void SetNextEmergencyTokenDate(string value)
        {
            lock (user_lock)
            {
                try
                {
                    m_logger.DebugFormat("Setting next date for emergency token for " + CanonicalUser + " to " + value);
                    RegistrySetting.NextEmergencyTokenDate = value;
                }
                catch (Exception ex)
                {
                    m_logger.ErrorFormat("Exception in SetNextEmergencyTokenDate: {0}", ex);
                }
            }
        }

        /// <summary>
        /// A missing or unreadable stored value reads as one second ago, so a fetch counts as due.
        /// </summary>
        public DateTime NextUpdateTime
        {
            get => GetNextUpdateTime();
            set => SetNextUpdateTime(value);
        }

        /// <summary>
        /// Reads without creating; empty when no usable salt is stored.
        /// </summary>
        private string UserSaltB64 => GetUserSaltB64();

        #endregion

        #region getters and setters from and to registry

        /// <summary>
        /// Parses a yyMMdd date and gives the number of days between it and today (UTC)
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public bool CompareYYMMDD(String date, out int days)
        {
            // Left at zero when parsing fails.
            days = 0;
            // The exact format needs exactly six digits, so a longer key with a suffix fails here;
            // ReadEmergencyToken relies on that to tell plain dates from suffixed ones.
            if (!DateTime.TryParseExact(date, "yyMMdd", new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.AdjustToUniversal, out var expectedEmergencyTokenDate))
            {
                return false;
            }

	        var today = DateTime.UtcNow;
            // Midnight of the current UTC day; the parsed date also has no time part, so the
            // difference is a whole number of days.
            var startOfDay = new DateTime(today.Year, today.Month, today.Day);
            // A date two days ahead gives 2, today gives 0, yesterday gives -1.
            days = (int) (expectedEmergencyTokenDate - startOfDay).TotalDays;
            return true;
        }

        /// <summary>
        /// Sorts digit-led keys under the current settings root into plain yyMMdd entries (all) and
        /// entries with a suffix after the date (used). For normalOnes, 0 skips plain entries, 3
        /// keeps past ones, and any other value keeps today's and future ones. For usedOnes, 2
        /// keeps 12-character keys, 3 keeps past-dated keys of 12 or more characters, and any other
        /// value keeps 13-character keys. Returns false when all ends up empty, even if used was
        /// filled, and on any exception.
        /// </summary>
        public bool ReadEmergencyToken(out Dictionary<string, string> all, out Dictionary<string, string> used, int normalOnes = 1, int usedOnes = 1)
        {
            all = new Dictionary<string, string>();
            used = new Dictionary<string, string>();

            try
            {
                // Null means there is no subtree for this user yet.
                var eTokenSetting = RegistrySetting.GetSubSettings();

                if (eTokenSetting == null)
                {
                    return false;
                }

                int difference = 0;
                foreach (string item in eTokenSetting.Keys)
                {
                    // Only digit-led keys are considered, so named values such as the salt or
                    // counter are skipped. An empty key would throw here and make the whole call
                    // return false.
                    if (Char.IsNumber(item[0])) //It's an emergency token.
                    {
                        bool bRetVal = CompareYYMMDD(item, out difference);
                        if (bRetVal)
                        {
                            if (normalOnes != 0 && (normalOnes == 3 ? difference < 0 : difference >= 0))
                            {
                                all[item] = (string) eTokenSetting[item];                                
                            }
                        }
                        else if(item.Length >= 12) //possibly has a delete flag
                        {
                            bool isUsedToken = false;

                            // Only the leading six characters are parsed; keys of 7 to 11
                            // characters that are not a plain date never reach here and are
                            // ignored.
                            if (CompareYYMMDD(item.Substring(0, FTK_EMERGENCY_DATE_SZ), out difference))
                            {
                                if(usedOnes == 2)
                                {
                                    isUsedToken = item.Length == FTK_EMERGENCY_DATE_SZ + 6; //has 6 character salt (as opposed to being fully removed)
                                }
                                else if (usedOnes == 3)
                                {
                                    isUsedToken = (difference < 0); //used emergency tokens?
                                }
                                else
                                {
                                    isUsedToken = item.Length == FTK_EMERGENCY_DATE_SZ + 7; //has 7 character salt (as opposed to being fully removed)
                                }

                                if (isUsedToken)
                                {
                                    used[item] = (string) eTokenSetting[item];
                                }
                            }
                        }
                    }
                }

                // Used entries alone do not count as success.
                if (all.Count < 1)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes, under the current root, plain entries dated before today and suffixed entries
        /// of 12 or more characters whose date is before today; today's and future entries stay.
        /// The result of ReadEmergencyToken is ignored because it is false whenever no past plain
        /// entry exists, even when used entries were found.
        /// </summary>
        public void RemoveExpiredEmergencyTokens()
        {
            // Cleanup our settings file while we are at it, because this date is important for clients
            // Remove all emergency tokens that are in the past (the list is small enough that this shouldn't take too long)
            try
            {
	            var removeFields = new List<String>();
	            ReadEmergencyToken(out var allTokens, out var usedTokens, 3, 3);
                foreach (var token in allTokens.Keys)
                {
                    removeFields.Add(token);
                }

                foreach (var token in usedTokens.Keys)
                {
                    removeFields.Add(token);
                }

                // Delete entire keys at a time
				RegistrySetting.DeleteSettings(removeFields.ToArray());
            }
            catch (Exception ex2)
            {
				m_logger.Debug($"Exception while removing expired emergency tokens: {ex2}");
            }
        }

        /// <summary>
        /// Converts 12-character used entries into 13-character ones. It writes the same value
        /// under the key plus "0" and deletes the original, so the default usedOnes mode of
        /// ReadEmergencyToken reports them afterwards. Emergency mode is switched on first, so all
        /// of this happens in the Emergency_Token subtree, and the mode stays on for this instance.
        /// </summary>
        public void ForbidUsedEmergencyTokens()
        {
	        // First step: Switch to emergency token mode - we are trying to refetch the passwords and forbid (don't delete) the used tokens
	        SetEmergencyTokenMode();
	        
	        // Second step: Forbid all tokens that are already deleted.
	        try
            {
	            var removeFields = new List<String>();
	            // normalOnes 0 leaves all empty, so the boolean result is always false here and is
	            // ignored.
	            ReadEmergencyToken(out var _, out var usedTokens, 0, 2);
                foreach (var token in usedTokens)
                {
                    try
                    {
                        RegistrySetting.SetSetting(token.Key + "0", token.Value);
                    }
                    catch (Exception ex2)
                    {
						m_logger.Debug($"Exception while forbidding used emergency token: {ex2}");
                    }
                    // The original key is queued for deletion whether or not its copy was written.
                    removeFields.Add(token.Key);				
                }
                // Delete entire keys at a time
				RegistrySetting.DeleteSettings(removeFields.ToArray());
            }
            catch (Exception ex2)
            {
				m_logger.Debug($"Exception while forbidding used emergency tokens: {ex2}");
            }
        }

        /// <summary>
        /// expiry becomes the entry name and tokens its value; ReadEmergencyToken only treats it as
        /// an emergency entry when it starts with a digit and parses as yyMMdd. Blank input is
        /// refused without touching settings.
        /// </summary>
        public bool StoreEmergencyToken(string expiry, string tokens)
        {
            if (string.IsNullOrWhiteSpace(tokens) || string.IsNullOrWhiteSpace(expiry))
            {
                return false;
            }

            lock (user_lock)
            {
                try
                {
                    RegistrySetting.SetSetting(expiry, tokens);
                }
                catch (Exception ex)
                {
                    m_logger.Error($"Exception while storing emergency tokens for user {CanonicalUser}: {ex}");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Does nothing unless group caching is enabled. For GROUPS the value must be a
        /// HashSet&lt;string&gt;, stored as one comma-joined string, so a group name containing a
        /// comma comes back split. Kinds other than GROUPS and DN are ignored.
        /// </summary>
        public void ConditionalCachePut(CACHE_KIND kind, object value)
        {
	        if (Settings.Store.EU_UserGroupsCached == false)
            {
                return;
            }
            ///
            ///  Store is configured to cache UserGroups
            /// 
            lock (user_lock)
            {
	            if (kind == CACHE_KIND.GROUPS)
	            {
		            RegistrySetting.Groups = string.Join(",", (HashSet<string>) value);
	            }
	            else if (kind == CACHE_KIND.DN)
	            {
		            RegistrySetting.DN = (string) value;
	            }
            }
        }

        /// <summary>
        /// Returns a case-insensitive HashSet&lt;string&gt; for GROUPS and a string for any other
        /// kind. Returns an empty value of the same type when caching is off, the cache is too old,
        /// or the entry is missing.
        /// </summary>
        public dynamic ConditionalCacheGet(CACHE_KIND kind)
        {
            /// if FTK is configured with user group cache, attempting to read it.
            if (Settings.Store.EU_UserGroupsCached)
            {
                lock (user_lock)
                {
                    // A period of 0 means the cache never expires; otherwise it is a number of
                    // days.
                    int cachePeriodDays = Settings.Store.EU_UserGroupCachePeriod;
                    var useCachedData = false;

                    // User group caching NEVER expires
                    if (cachePeriodDays == 0) 
                    {
                        m_logger.DebugFormat("User group cache never expires - using cached data.");
                        useCachedData = true;
                    }

                    if (!useCachedData)
                    {
                        // Only a missing LastLogon is handled here; a malformed value throws out
                        // of this method.
                        try
                        {
                            // Checking if the cache is not too old to use...
                            var lastLogon = DateTime.FromFileTimeUtc(Convert.ToInt64(RegistrySetting.LastLogon));
                            var duration = DateTime.UtcNow - lastLogon;

                            // Fractional days since the stored last logon: with a 7-day period,
                            // 6.5 days uses the cache and 7.2 does not.
                            var lastLogonAge = duration.TotalDays;
                            m_logger.DebugFormat("User Group Cache Age: {0}, validity period: {1}", lastLogonAge, cachePeriodDays);

                            // A last logon in the future, for example after a clock change, makes
                            // the cache unusable.
                            if (lastLogonAge < 0.0) 
                            {
                                m_logger.DebugFormat("Last logon was in the future - cannot consider user group cache valid.");
                            }
                            else if (lastLogonAge < cachePeriodDays) 
                            {
                                useCachedData = true;
                            }
                            else 
                            {
                                m_logger.DebugFormat("User group cache has expired, cannot use cached data.");
                            }
                        }
                        catch (KeyNotFoundException)
                        {
                            m_logger.DebugFormat("User has never logged in, cannot confirm validity of cached data.");
                        }
                    }

                    if (useCachedData)
                    {
                        try
                        {
                            if (kind == CACHE_KIND.GROUPS)
                            {
                                var cachedGroups = (string) RegistrySetting.Groups;
                                m_logger.DebugFormat("Cached groups for user {0}: {1}", CanonicalUser, cachedGroups);
								// An empty stored string splits into a set holding one empty name.
								var hashsetUserGroups = new HashSet<string>(cachedGroups.Split(','), StringComparer.OrdinalIgnoreCase);
								return hashsetUserGroups;
                            }

                            // Any kind other than GROUPS falls through to the DN.
                            var sDN = (string) RegistrySetting.DN;
                            m_logger.DebugFormat("Cached DN for user {0}: {1}", CanonicalUser, sDN);
                            return sDN;
                        }
                        catch (KeyNotFoundException)
                        {
                            m_logger.DebugFormat("No cached {0} information exists for user {1}", kind == CACHE_KIND.GROUPS ? "group" : "DN", CanonicalUser);
                        }
                    }
                }
            }

            // Fell through for some reason - return an empty data structure of the appropriate type.
            return kind == CACHE_KIND.GROUPS ? new HashSet<string>() : string.Empty;
        }

        /// <summary>
        /// Schedules the next fetch, reconciles the stored counter and records the newest known
        /// token. tokenType must be exactly "HOTP" (case-sensitive) to get the HOTP delay; any
        /// other value uses the TOTP delay.
        /// </summary>
        public void UpdateRegistry(string tokenType, DateTime newLastKnownToken, Boolean updateCounter = false, ulong newCounter = 0UL)
        {
            //Update Time for next fetch.
            TimeSpan tsDelay;
            if (tokenType.Equals("HOTP"))
            {
                long lHotpDelay = 0;
                try
                {
                    // A missing or non-integer setting leaves the delay at 0, which for HOTP makes
                    // the next fetch due immediately.
                    lHotpDelay = (int) Settings.Store.FetchDelaySeconds_HOTP;
                }
                catch (Exception) { }

                if (lHotpDelay > 0)
                {
                    tsDelay = new TimeSpan(lHotpDelay * TimeSpan.TicksPerSecond);
                }
                else
                {
                    tsDelay = new TimeSpan(0, 0, 0); //no delay by default
                }
            }
            else
            {
                long lTotpDelay = 0;
                try
                {
                    // With FetchDelaySeconds_TOTP at 3600, NextUpdateTime becomes one hour from
                    // now; a zero, negative or unreadable value falls back to eight hours.
                    lTotpDelay = (int) Settings.Store.FetchDelaySeconds_TOTP;
                }
                catch (Exception) { }

                if (lTotpDelay > 0)
                {
                    tsDelay = new TimeSpan(lTotpDelay * TimeSpan.TicksPerSecond);
                }
                else
                {
                    tsDelay = new TimeSpan(8, 0, 0); //just the default Delay between working hours
                }
            }

            ulong localSaveCounter = 0UL;
            var bDirty = CounterIsDirty(ref localSaveCounter); //reads the value in its current form.
            // A dirty flag with a zero counter, which includes a counter that was never stored, is
            // cleared and the counter is written as 0.
            if (localSaveCounter == 0UL && bDirty)
            {
                RegistrySetting.CounterDirty = COUNTER_DIRTY.NO;
                RegistrySetting.CounterValue = localSaveCounter;
            }
            if (updateCounter) //Attention: don't update the counter local storage for challenge requests etc.
            {
                // Keeps the larger of the stored and new counter and marks it clean. Stored 40
                // clean with new 42 writes 42; new 38 against a clean 40 writes nothing; new 38
                // against a dirty 40 rewrites 40 as clean.
                if (bDirty || newCounter > localSaveCounter)
                {
                    SetLocalCounter(newCounter > localSaveCounter ? newCounter : localSaveCounter, COUNTER_DIRTY.NO);
                }
            }

            NextUpdateTime = DateTime.UtcNow + tsDelay;
            // LastKnownToken reads back no earlier than now, so a past newLastKnownToken is
            // normally written.
            if (newLastKnownToken != LastKnownToken)
            {
                LastKnownToken = newLastKnownToken;
            }
        }

        /// <summary>
        /// Starts as dirty and is cleared only when the stored flag reads as something other than
        /// "YES", compared case-insensitively; a missing entry or an unreadable flag keeps it
        /// dirty. counter changes only when CounterValue converts; otherwise it keeps the caller's
        /// value.
        /// </summary>
        public bool CounterIsDirty(ref ulong counter)
        {
            var retVal = COUNTER_DIRTY.YES;

            lock (user_lock)
            {
                try
                {
                    var isDirty = RegistrySetting.CounterDirty;
                    var count = RegistrySetting.CounterValue;
                    //
                    // Only if it explicitly is set to NO remove the dirty flag
                    // If it is set to YES or if it's broken,
                    // just try and resync the token again.
                    if (isDirty.ToUpper().Equals("YES") == false)
                    {
                        retVal = COUNTER_DIRTY.NO;
                    }
                    counter = Convert.ToUInt64( count );
                }
                catch (KeyNotFoundException)
                {
                    // Throttled to one error per DELAY seconds across all users, since the
                    // timestamp is static.
                    if (dtTimestamp_s.AddSeconds(DELAY) <= DateTime.Now)
                    {
                        dtTimestamp_s = DateTime.Now;
                        m_logger.ErrorFormat("Unable to read current counter for {0} - values not set!", CanonicalUser);
                    }
                }
                catch (Exception ex)
                {
                    m_logger.ErrorFormat("Exception while getting local counter for {0} ({1}): {2}", CanonicalUser, counter, ex);
                }
            }
            return retVal == COUNTER_DIRTY.YES;
        }

        /// <summary>
        /// Creates and stores a random salt if none, or an empty one, is stored; an existing salt
        /// is kept.
        /// </summary>
        public void EnsureUserSaltExists()
        {
            GetUserSaltB64(true);
        }

        /// <summary>
        /// Fails if Password was never set or the stored salt is not valid Base64. A new salt
        /// yields a different key for the same password, which changes the fingerprint checked by
        /// ValidateEncryptionFingerprint.
        /// </summary>
        private byte[] GetEncryptionKey()
        {
            // Get the salt
            var userSalt = Convert.FromBase64String(UserSaltB64);

            // Get the password (UTF-8, so every character counts)
            var pw = Encoding.UTF8.GetBytes(Password);

            // Derive the 256-bit key from the salted password with PBKDF2 (HMAC-SHA256)
            using (var pbkdf2 = new Rfc2898DeriveBytes(pw, userSalt, 100000, HashAlgorithmName.SHA256))
            {
                return pbkdf2.GetBytes(32);
            }
        }

        public DateTime GetLastLogin()
        {
            lock (user_lock)
            {
                try
                {
                    // A missing LastLogon propagates as KeyNotFoundException, so callers must
                    // handle users who never logged on.
                    return DateTime.FromFileTimeUtc(Convert.ToInt64(RegistrySetting.LastLogon));
                }
                catch (KeyNotFoundException ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Returns the later of the stored time and the current UTC time; a missing or unreadable
        /// entry yields the current time.
        /// </summary>
        public DateTime GetLastKnownToken()
        {
            var now = DateTime.UtcNow;
            lock (user_lock)
            {
                try
                {
                    var kt = DateTime.FromFileTimeUtc(Convert.ToInt64(RegistrySetting.LastKnownToken));
                    if (kt > now)
                    {
                        now = kt;
                    }
                }
                catch (Exception)
                {

                }
            }

            // Only checks the shared throttle timestamp, so this debug line is written whenever
            // CounterIsDirty has not logged an error within the last DELAY seconds.
            if (dtTimestamp_s.AddSeconds(DELAY) <= DateTime.Now)
            {
                m_logger.Debug(string.Format("Got last known token for {0} of {1}", CanonicalUser, now));
            }

            return now;
        }

        public DateTime GetNextUpdateTime()
        {
            lock (user_lock)
            {
                try
                {
                    return DateTime.FromFileTimeUtc(Convert.ToInt64(RegistrySetting.NextUpdate));
                }
                catch (Exception)
                {
                    // One second in the past, so a missing entry makes an update due immediately.
                    return DateTime.UtcNow - new TimeSpan(0, 0, 1);
                }
            }
        }

        private object GetRegistrySettingRoot()
        {
            // Domain and username are upper-cased here, so the subtree does not depend on the
            // letter case supplied; a null Domain or Username throws.
            return new DalriMexDynamicSettings(TwoFactorAuthPlugin.PluginUuid, (emergencyTokenMode ? "Emergency_Token" : "User_Cache") + "\\" + Domain.ToUpper() + "\\" + Username.ToUpper());
        }

        /// <summary>
        /// With create false, returns an empty string when no usable salt is stored. With create
        /// true, a missing or empty salt is replaced by 8 random bytes stored as Base64 and then
        /// read back. Any other failure is logged and yields whatever was read, possibly empty.
        /// </summary>
        private string GetUserSaltB64(bool create = false)
        {
            var salt = string.Empty;

            lock (user_lock)
            {
                try
                {
                    try
                    {
                        salt = RegistrySetting.UserSalt;

                        // Entry exists, but was blank for some reason?
                        if (string.IsNullOrEmpty(salt))
                        {
                            // Sends a blank entry down the same path as a missing one, which is
                            // how the blank left by PasswordChangePurge leads to a fresh salt.
                            throw new FormatException("Unset salt is not valid!");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Can't find the user salt - create one
                        // Having a user salt lets us store one offline token for less used accounts
                        if (ex is KeyNotFoundException || ex is FormatException)
                        {
                            if (create)
                            {
                                m_logger.Debug("User-specific salt not found, creating one.");
                                // Create a new salt for this user (and hence a new offline token)
                                var rng = RandomNumberGenerator.Create();
                                byte[] salt_b = new byte[8];
                                rng.GetBytes(salt_b);

                                // convert the newly minted salt into Base64 for storage
                                string newSalt = Convert.ToBase64String(salt_b);

                                // store it in the user's settings for later use
                                RegistrySetting.UserSalt = newSalt;

                                // Read back so the returned value is what the settings store
                                // actually holds.
                                salt = RegistrySetting.UserSalt;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                catch (Exception ex)
                {
                    m_logger.ErrorFormat("Exception in GetUserSalt: {0}", ex);
                }
            }

            return salt;
        }

        /// <summary>
        /// Resets the counter, dirty flag, last known token and next update time, then blanks the
        /// salt so the next EnsureUserSaltExists creates a new one. After that it deletes the files
        /// directly inside the user's offline folder. Subfolders and the folder itself are kept,
        /// and a missing folder ends the purge after the settings reset.
        /// </summary>
        public void PasswordChangePurge()
        {
            lock (user_lock)
            {
                try
                {
					m_logger.DebugFormat("Purging offline token data for {0} following a password/settings change that left it unusable.", CanonicalUser);

                    RegistrySetting.CounterDirty = "NO";
                    RegistrySetting.CounterValue = 0;
                    // Zero FILETIME values lie far in the past: LastKnownToken then reads as the
                    // current time, and the next update is due at once.
                    RegistrySetting.LastKnownToken = 0;
                    RegistrySetting.NextUpdate = 0;
                    RegistrySetting.UserSalt = string.Empty;

                    var offlineDataFolder = AppDomain.CurrentDomain.BaseDirectory;

                    offlineDataFolder += $"Offline\\{Domain.ToUpper()}\\{Username.ToLower()}";
                    if (!Directory.Exists(offlineDataFolder))
                    {
                        return;
                    }
                    var files = Directory.EnumerateFiles(offlineDataFolder).ToList();
                    foreach (var fileToDelete in files)
                    {
                        File.Delete(fileToDelete);
                    }
                }
                catch (Exception ex)
                {
                    m_logger.ErrorFormat("Exception while purging offline data following PW change: {0}", ex);
                }
            }
        }

        /// <summary>
        /// In emergency mode the date goes to NextEmergencyTokenDate as yyMMdd, formatted from when
        /// as given without conversion to UTC; otherwise it becomes LastKnownToken.
        /// </summary>
        public void UpdateNextToken(DateTime when)
        {
            if (emergencyTokenMode == false)
            {
                LastKnownToken = when;
            }
            else
            {
                NextEmergencyTokenDate = when.ToString("yyMMdd");
            }
        }

        public void SetLastKnownToken(DateTime when)
        {
            lock (user_lock)
            {
                try
                {
                    m_logger.DebugFormat("Setting last known token for {0} to {1}", CanonicalUser, when);
                    // Stored as a UTC FILETIME, the format GetLastKnownToken converts back.
                    RegistrySetting.LastKnownToken = when.ToFileTimeUtc();
                }
                catch (Exception ex)
                {
                    m_logger.ErrorFormat("Exception in SetLastKnownToken: {0}", ex);
                }
            }
        }

        /// <summary>
        /// LEAVE_ALONE writes only the counter and keeps the stored dirty flag.
        /// </summary>
        public void SetLocalCounter(ulong counter, COUNTER_DIRTY dirty)
        {
            lock (user_lock)
            {
                try
                {
                    m_logger.DebugFormat("Updating local token counter for user {0} to {1} (dirty={2})", CanonicalUser, counter, dirty);
                    if (dirty != COUNTER_DIRTY.LEAVE_ALONE)
                    {
                        RegistrySetting.CounterDirty = dirty;
                    }
                    RegistrySetting.CounterValue = counter;
                }
                catch (Exception ex)
                {
                    m_logger.ErrorFormat("Exception while updating local counter for user {0}: {1}", CanonicalUser, ex);
                }
            }
        }

        public void SetNextUpdateTime(DateTime value)
        {
            lock (user_lock)
            {
                try
                {
                    RegistrySetting.NextUpdate = value.ToFileTimeUtc();
                }
                catch (Exception ex)
                {
                    m_logger.ErrorFormat("Exception in SetNextUpdateTime: {0}", ex);
                }
            }
        }

        /// <summary>
        /// Stores the fingerprint that ValidateEncryptionFingerprint recomputes. The arguments must
        /// be the hashing key, its salt and the user's encryption key, in that order, since the
        /// hash covers their concatenation.
        /// </summary>
        public void SetEncryptionFingerprint(byte[] hk, byte[] hks, byte[] key) { 
            lock (user_lock) { 
                try { 
                    var fingerprint = ShaAndBase64(hk, hks, key);
                    RegistrySetting.EncKeyFingerprint = fingerprint;
                } 
                catch (Exception ex) { 
                    m_logger.ErrorFormat("Exception while storing user's encryption key fingerprint (user: {0}): {1}", CanonicalUser, ex); 
                }
            }
        }

        /// 
        /// Takes a number of byte[], concatenates them together,
        /// then calculates a SHA256 of the combo and returns that Base64 encoded
        ///
        private static string ShaAndBase64(byte[] a, byte[] b, byte[] c)
        {
            // Setup our SHA256 service
            var sha256 = new SHA256Managed();
            // Order matters, because swapping arrays changes the hash; a null array throws.
            var concatenated = a.Concat(b).Concat(c).ToArray();
            // A 32-byte SHA-256 digest encodes to 44 Base64 characters.
            return (Convert.ToBase64String(sha256.ComputeHash(concatenated)));
        }

        /// <summary>
        /// ConditionalCacheGet measures the group cache age from the value written here. There is
        /// no try/catch here, so a settings failure reaches the caller.
        /// </summary>
        public void UpdateLastLogin()
        {
            var now = DateTime.UtcNow;

            m_logger.DebugFormat("Updating last login time for user {0} to {1} {2} UTC",
                CanonicalUser,
                now.ToLongDateString(),
                now.ToLongTimeString());

            lock (user_lock)
            {
                // Store our current time in filetime utc format, which is
                // a formatted 64-bit description of time elapsed since 1601 Jan 1.
                RegistrySetting.LastLogon = now.ToFileTimeUtc();
            }
        }

        /// Compares the stored encryption key fingerprint of the user with the current one.
        /// If they differ, the user's tokens are marked for an immediate refetch
        /// unless skipResetTokens is set.
        ///
        /// <returns>
        /// False - local fingerprint validation failed, full refetch
        /// True - Fingerprint matched and we do not need a refetch
        /// </returns>
        public bool ValidateEncryptionFingerprint(bool skipResetTokens = false)
        {
            lock (user_lock)
            {
	            try
	            {
		            // No salt means no key can be derived, so nothing is reset.
		            if (string.IsNullOrEmpty(UserSaltB64))
		            {
			            return false;
		            }

                    // obtain hashing key, hashing key salt and encryption key
		            var hk = RegistryUtils.GetHashingKey();
		            var hks = Convert.FromBase64String(RegistryUtils.GetHashingKeySalt());
		            // Runs the PBKDF2 derivation while holding the shared lock, so settings access
		            // for every other user waits for it.
		            var key = EncryptionKey;

		            var fingerprint = ShaAndBase64(hk, hks, key);

		            // if fingerprints match then change nothing
		            string localFingerprint = RegistrySetting.EncKeyFingerprint;
                    if (fingerprint.Equals(localFingerprint))
                    {
                        return true;
                    }

                    // mark user's tokens as expired if fingerprints do not match
                    // can skip expiration if this was called from prefetch
                    if (skipResetTokens)
                    { 
                        m_logger.DebugFormat("User's encryption fingerprint did not match - should exit prefetch");
                    }
                    else 
                    {                
                        m_logger.DebugFormat("User's encryption fingerprint did not match - queuing immediate full token refetch.");                

                        var now = DateTime.UtcNow - new TimeSpan(0, 0, 1);
                        NextUpdateTime = now;
                        // Goes to LastKnownToken or NextEmergencyTokenDate, depending on the
                        // current mode.
                        UpdateNextToken(now);
                    }
	            }
	            catch (KeyNotFoundException)
	            {
		            //No stored fingerprint for this user.
	            }
	            catch (Exception ex)
	            {
		            m_logger.ErrorFormat("Exception while validating user's encryption key fingerprint (user: {0}): {1}", CanonicalUser, ex);
	            }
            }
            return false;
        }
        #endregion
    }
}
