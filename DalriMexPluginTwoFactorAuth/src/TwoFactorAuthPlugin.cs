/*
 * Decides for each Windows logon whether a second factor is required and, when it is, checks the
 * one-time code with a remote authenticator, falling back to emergency tokens, locally stored
 * offline tokens or a cached-credential grace period. Every entry point first calls
 * ContinueWithAuthenticator, whose Success=true means a second factor is required and false means
 * the user is exempt or out of scope. Group exemption resolves Active Directory groups through a
 * chain of lookups yielded by an iterator and run on a worker thread, which signals the waiting
 * caller through Monitor on lockGroupExemption. Exemption answers are memoized for 90 seconds in
 * static fields, and group lists can be kept in a per-user cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Threading;

using DalriMex.Shared;
using DalriMex.Shared.Interfaces;
using DalriMex.Shared.Types;
using DalriMex.Core;

using log4net;
using DalriMex.RestAPI;

namespace DalriMex.Plugin.TwoFactorAuth
{
    /// <summary>
    /// Each entry point builds a fresh TFAUser and TwoFactorAuthenticator per call; the only state
    /// shared between calls is the domain maps, the exemption lock and the static exemption memo.
    /// </summary>
    public class TwoFactorAuthPlugin : IPluginConfiguration, IPluginBase, IPluginAuthentication, IPluginFetchTokens, IPluginPushNotification
    {
        /// <summary>
        /// An emergency code is FTK_EMERGENCY_TOKEN_PREFIX_SZ + FTK_EMERGENCY_TOKEN_SZ characters
        /// long; AuthenticateUser routes codes starting with "e-" to the emergency path, so "e-"
        /// plus 8 characters gives the required length of 10, and the 2-character prefix is skipped
        /// when validating.
        /// </summary>
        private const int FTK_EMERGENCY_TOKEN_SZ = 8;
        private const int FTK_EMERGENCY_TOKEN_PREFIX_SZ = 2;

        /// <summary>
        /// Result codes meaning the authenticator could not be reached in time or at all; only
        /// these make CheckCachedCredentialPeriod test the grace period, while every other code
        /// just refreshes the last-login time.
        /// </summary>
        private const int CODE_AUTHENTICATOR_TIMEOUT = 20001;
        private const int CODE_AUTHENTICATOR_UNAVAILABLE = 20002;
        /// <summary>
        /// A successful online result carrying this code marks the entered code as an emergency
        /// token, after which used emergency tokens are forbidden for the user.
        /// </summary>
        private const int CODE_EMERGENCY_TOKEN_USED = 200;
        /// <summary>
        /// A denial with this code is final: AuthenticateUser does not retry the code offline after
        /// it.
        /// </summary>
        private const int CODE_AUTHENTICATION_DENIED = 401;
        /// <summary>
        /// Sentinel written into the result before the group-exemption worker starts; if it is
        /// still there when the caller wakes, the worker stopped on its overall timeout.
        /// CheckGroupsAndContainers also returns this value to mean no match yet.
        /// </summary>
        private const int CODE_GRP_EXEMPT_TIMEOUT = -1;
        /// <summary>
        /// Push operation value on which a successful push result gets the cached-credential check
        /// and emergency-token handling.
        /// </summary>
        private const int OPERATION_COMMIT = 2;

        /// <summary>
        /// Identifies which lookup produced a yielded result. Numeric order matters: the worker
        /// tests m.Item2 &gt; Method.PrimaryGroup, and the unnumbered members continue at 4, 5 and
        /// 6.
        /// </summary>
        private enum Method
        {
            PrimaryGroup = 0,
            TokenGroup = 1,
            AuthorizationGroup = 2,
            GlobalCatalog = 3,
            OldFallback,
            ForeignGlobalCatalog,
            ForeignDomain
        }
        /// <summary>
        /// Built from AvailableDomains entries of the form "first:second": m_Domains maps first to
        /// second and m_DomainsR maps second to first; ReparseDomainAndUsername uses them to
        /// normalize the domain a user typed.
        /// </summary>
        private Dictionary<string, string> m_Domains;
        private Dictionary<string, string> m_DomainsR;

        /// <summary>
        /// Fixed identifier; a new Guid with the same value is built on each read.
        /// </summary>
        public static Guid PluginUuid { get { return new Guid("{27C65014-B660-4141-B9C4-9D35CFE99AE5}"); } }

        private ILog m_logger = LogManager.GetLogger("TwoFactorAuthPlugin");

        /// <summary>
        /// Coordinates the group-exemption handoff: CheckGroupExemptions holds it while starting
        /// the worker and then waits on it, and ExemptGroupsCheckingInThread enters it and pulses
        /// it when it has an answer. As an instance field it only coordinates calls made on the
        /// same plugin instance.
        /// </summary>
        private readonly object lockGroupExemption = new object();

        public TwoFactorAuthPlugin()
        {
            // The version in this message is a fixed string, separate from the assembly version
            // returned by Version.
            m_logger.DebugFormat("FortiAuthenticator Windows Agent, v{0}", "4.3");

            m_Domains = new Dictionary<string, string>();
            m_DomainsR = new Dictionary<string, string>();
            // Each entry must contain a colon, otherwise s[1] throws and construction fails; a
            // repeated first or second part makes Dictionary.Add throw ArgumentException.
            foreach (string d in DalriMex.Core.Settings.Get.AvailableDomains)
            {
                string[] s = d.Split(':');
                m_logger.DebugFormat("Loading available domain {0} : {1} from registry", s[0], s[1]);
                m_Domains.Add(s[0], s[1]);
                m_DomainsR.Add(s[1], s[0]);
            }

            // Process is disposable; the using releases its handle once the PID and session have
            // been logged.
            using (Process p = Process.GetCurrentProcess())
            {
                m_logger.DebugFormat("Plugin initialized on {0} in PID: {1} Session: {2}", Environment.MachineName, p.Id, p.SessionId);
            }
        }

        #region Plugin Definition
        public string Name { get { return "Two Factor Authentication"; } }
        public string Description { get { return "Two Factor Authentication Plugin for authentication against a FortiAuthenticator"; } }
        /// <summary>
        /// Read from the executing assembly's version on each access.
        /// </summary>
        public string Version { get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(); } }
        public Guid Uuid { get { return PluginUuid; } }
        #endregion

        /// <summary>
        /// Given a successful authenticator result: for any code other than timeout or unavailable
        /// it records a fresh last login and returns the result unchanged; for those two codes it
        /// lets the logon through only if the last recorded login lies within Auth_CacheCredPeriod
        /// days, otherwise it sets Success to false with an explanatory message.
        /// </summary>
        private BooleanResult CheckCachedCredentialPeriod(
            TFAUser user,
            BooleanResult auth_result)
        {
            if (auth_result.Code != CODE_AUTHENTICATOR_TIMEOUT &&
                auth_result.Code != CODE_AUTHENTICATOR_UNAVAILABLE)
            {
                user.UpdateLastLogin();
                return auth_result;
            }

            m_logger.DebugFormat(
                "Checking cached credential period for user {0} because of authentication timeout/unavailability",
                user.CanonicalUser);
            DateTime t;
            try
            {
                // The catch below treats KeyNotFoundException as no recorded login, which always
                // blocks, because the grace period needs a prior login to count from.
                t = user.GetLastLogin();
            }
            catch (KeyNotFoundException)
            {
                string msg = string.Format("User {0} has no valid last login " +
                    "with a token code against a FortiAuthenticator and the current " +
                    "logon operation failed because of {1}",
                    user.CanonicalUser,
                    auth_result.Code == CODE_AUTHENTICATOR_TIMEOUT
                        ? "timeout"
                        : "unavailability");
                m_logger.Debug(msg);
                auth_result.Success = false;
                auth_result.Message = msg;
                return auth_result;
            }

            // Zero means unlimited: any earlier login, however old, allows logon. Otherwise the
            // period in whole days is compared with fractional elapsed days.
            int cacheCredPeriodDays = Settings.Store.Auth_CacheCredPeriod;
            if (cacheCredPeriodDays == 0)
            {
                m_logger.Debug("Cached credential validity period is set to unlimited, logon allowed");
                return auth_result;
            }

            // Example: period 7 and a last login 3.25 days ago give deltaDays 3.25, within the
            // period, so logon is allowed and 3.75 days left is logged; at 7.5 days the expiry
            // branch below blocks it.
            double deltaDays = (DateTime.UtcNow - t).TotalDays;
            m_logger.DebugFormat(
                "Total days: {0}, validity period: {1}",
                deltaDays,
                cacheCredPeriodDays);

            // A negative delta means the stored login is later than the current UTC time, for
            // example after the clock was set back; the logon is blocked rather than measuring an
            // interval that makes no sense.
            if (deltaDays < 0)
            {
                string msg = string.Format("The current logon operation against the FortiAuthenticator " +
                    "failed because of {0} and user {1} has a last logon in the future " +
                    "(Last FortiAuthenticator logon on {2} {3} UTC, assuming time change occurred). " +
                    "Logon blocked.",
                    auth_result.Code == CODE_AUTHENTICATOR_TIMEOUT
                        ? "timeout"
                        : "unavailability",
                    user.CanonicalUser,
                    t.ToLongDateString(),
                    t.ToLongTimeString());
                m_logger.Debug(msg);
                auth_result.Success = false;
                auth_result.Message = msg;
                return auth_result;
            }

            // The boundary is inclusive: exactly cacheCredPeriodDays elapsed is still allowed.
            if (deltaDays <= cacheCredPeriodDays)
            {
                m_logger.DebugFormat(
                    "The current logon operation against the FortiAuthenticator failed " +
                    "because of {0} but user {1} has {2:0.00} days left of cached credential " +
                    "before expiry (Last FortiAuthenticator logon on {3} {4} UTC). Allowing logon.",
                    auth_result.Code == CODE_AUTHENTICATOR_TIMEOUT
                        ? "timeout"
                        : "unavailability",
                    user.CanonicalUser,
                    cacheCredPeriodDays - deltaDays,
                    t.ToLongDateString(),
                    t.ToLongTimeString());
                return auth_result;
            }

            // Reached only when deltaDays exceeds the period; the last-login time is not updated,
            // so the user stays blocked until an online logon with a non-timeout code succeeds.
            string msg2 = string.Format("The current logon operation against the FortiAuthenticator " +
                "failed because of {0} and the cached credential usage period of {1} days " +
                "has expired for {2} (Currently at {3:0.00} days, last FortiAuthenticator logon on {4} " +
                "{5} UTC). Please reconnect to the domain and successfully authenticate with a vaild token code " +
                "to reset your cached credential usage period.",
                auth_result.Code == CODE_AUTHENTICATOR_TIMEOUT
                    ? "timeout"
                    : "unavailability",
                cacheCredPeriodDays,
                user.CanonicalUser,
                deltaDays,
                t.ToLongDateString(),
                t.ToLongTimeString());
            m_logger.Debug(msg2);
            auth_result.Success = false;
            auth_result.Message = msg2;
            return auth_result;
        }

        /// <summary>
        /// Returns the names of the user's authorization groups.
        /// </summary>
        private HashSet<string> PrimaryGroupMembershipLookup(UserPrincipal p)
        {
            // The set ignores case so names from different lookups compare equal. Only principals
            // reporting a Guid are kept, and each SID is translated to DOMAIN\name; a SID that
            // cannot be translated throws out of this method.
            return new HashSet<string>(from o in p.GetAuthorizationGroups()
                                       where o.Guid != null
                                       select o.Sid.Translate(typeof(NTAccount)).ToString(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the short domain name for a DNS domain name by reading the configuration naming
        /// context from that domain's RootDSE and searching one level under CN=Partitions for the
        /// crossRef whose dnsRoot matches and which has a netBIOSName; returns an empty string when
        /// no such entry is found.
        /// </summary>
        private string GetNetbiosDomainName(string dnsDomainName)
        {
            string result = string.Empty;
            using DirectoryEntry root = new DirectoryEntry(string.Format("LDAP://{0}/RootDSE", dnsDomainName));
            string schemaNC = root.Properties["configurationNamingContext"][0].ToString();
            using DirectoryEntry partitions = new DirectoryEntry("LDAP://cn=Partitions," + schemaNC);
            using DirectorySearcher searcher = new DirectorySearcher(partitions)
            {
                SearchScope = SearchScope.OneLevel,
                PropertiesToLoad = { "netbiosname" },
                Filter = string.Format("(&(objectcategory=Crossref)(dnsRoot={0})(netBIOSName=*))", dnsDomainName)
            };
            // FindOne returns null when nothing matches, leaving result empty.
            SearchResult srchres = searcher.FindOne();
            if (srchres != null)
            {
                result = srchres.Properties["netbiosname"][0].ToString();
            }
            return result;
        }

        /// <summary>
        /// Escapes a value for an LDAP search filter (RFC 4515): \ * ( ) and NUL become \5c \2a \28 \29 \00,
        /// so a DN such as "CN=Last\, First (IT),..." stays one assertion value.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            // Characters other than the five listed pass through unchanged, including commas,
            // which need no escaping inside a filter value.
            return string.Concat(value.Select(c => c == '\\' || c == '*' || c == '(' || c == ')' || c == '\0' ? "\\" + ((int)c).ToString("x2") : c.ToString()));
        }

        /// <summary>
        /// Adds the DOMAIN\name form of one SID to groups and returns true, or returns false
        /// without adding anything. When the SID cannot be mapped, three built-in SIDs are given
        /// fixed names under the NetBIOS name of dnsDomain; any other unmapped SID is logged as an
        /// error, and any other exception is logged at debug level. Callers that ignore the return
        /// value keep whatever was added for the other SIDs.
        /// </summary>
        private bool EnhancedTranslate(byte[] objectSid, HashSet<string> groups, string dnsDomain, ILog logger = null)
        {
            SecurityIdentifier si = new SecurityIdentifier(objectSid, 0);

            try
            {
                string accountName = ((NTAccount)si.Translate(typeof(NTAccount))).Value;
                groups.Add(accountName);
            }
            catch (IdentityNotMappedException)
            {
                string wellKnownOrExotic = string.Empty;
                if (si.Value.Equals("S-1-5-32-548"))
                {
                    wellKnownOrExotic = "Account Operators";
                }
                else if (si.Value.Equals("S-1-5-32-549"))
                {
                    wellKnownOrExotic = "Server Operators";
                }
                else if (si.Value.Equals("S-1-5-32-550"))
                {
                    wellKnownOrExotic = "Print Operators";
                }
                if (wellKnownOrExotic.Equals(string.Empty))
                {
                    if (logger != null)
                    {
                        logger.ErrorFormat("Caught IdentityNotMapped exception but did not recognize SID: {0}", si.Value);
                    }
                    return false;
                }
                // GetNetbiosDomainName runs two directory queries per call, and an empty NetBIOS
                // result yields a name that begins with a bare backslash.
                groups.Add(string.Format("{0}\\{1}", GetNetbiosDomainName(dnsDomain), wellKnownOrExotic));
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.Debug(string.Format("!!! Exception while translating SID {0}: {1}", si.Value, ex));
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// The primary group is not reported as ordinary membership, so its SID is rebuilt: a
        /// domain SID ends in a 32-bit little-endian relative identifier, and replacing the user's
        /// last four bytes with primaryGroupID gives the group's SID. Returns false if the
        /// principal, its directory entry or either attribute is missing; a translation failure
        /// throws to the caller.
        /// </summary>
        private bool MethodPrimaryGroup(UserPrincipal p, HashSet<string> groups, ILog logger = null)
        {
            if (p == null)
            {
                return false;
            }
            DirectoryEntry de = p.GetUnderlyingObject() as DirectoryEntry;
            if (de == null || !de.Properties.Contains("primaryGroupID") || !de.Properties.Contains("objectSid"))
            {
                return false;
            }
            int primaryGroupId = (int)de.Properties["primaryGroupID"].Value;
            byte[] userSID = (byte[])de.Properties["objectSid"].Value;
            // Writes primaryGroupID low byte first. Example: 1105 is 0x451, so the last four bytes
            // become 0x51, 0x04, 0x00, 0x00.
            for (int i = userSID.Length - 4; i < userSID.Length; ++i)
            {
                userSID[i] = (byte)(primaryGroupId & 0xFF);
                primaryGroupId = (primaryGroupId >> 8);
            }
            // Translate throws IdentityNotMappedException for an unknown SID; nothing catches it
            // here, so inside the iterator it ends the whole enumeration and the worker's outer
            // catch falls back to cached groups.
            string name = ((NTAccount)new SecurityIdentifier(userSID, 0).Translate(typeof(NTAccount))).Value;
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            groups.Add(name);
            return true;
        }

        /// <summary>
        /// TimedExecute.Helper passes one object, so the arguments travel as a tuple; the cast
        /// needs exactly this tuple type, with the forest boxed as object, or it throws
        /// InvalidCastException.
        /// </summary>
        private object MethodOldFallback_te(object o)
        {
            Tuple<UserPrincipal, HashSet<string>, ILog, object> parms = (Tuple<UserPrincipal, HashSet<string>, ILog, object>)o;
            return MethodOldFallback(parms.Item1, parms.Item2, parms.Item3, parms.Item4);
        }

        /// <summary>
        /// Last-resort group lookup: for each domain of the current forest it searches for groups
        /// that contain the user's DN, directly or through nesting, and adds each found group SID
        /// via EnhancedTranslate. The forest resolved first is only a precondition: without one it
        /// returns false before searching. Groups from domains that succeeded stay in the set even
        /// when another domain fails and the method returns false.
        /// </summary>
        private bool MethodOldFallback(UserPrincipal p, HashSet<string> groups, ILog logger = null, object o = null)
        {
            bool success = true;
            try
            {
                Forest UserForest = null;
                if (o != null)
                {
                    UserForest = o as Forest;
                }
                if (UserForest == null)
                {
                    Domain UserDomain;
                    UserForest = GetUserForest(p, out UserDomain, logger);
                }
                if (UserForest == null)
                {
                    if (logger != null)
                    {
                        logger.Info("Unable to get current user forest");
                    }
                    return false;
                }
                // Iterates the domains of the forest this machine belongs to; every domain gets
                // its own LDAP connection and searcher.
                foreach (Domain dom in Forest.GetCurrentForest().Domains.Cast<Domain>())
                {
                    try
                    {
                        using (DirectoryEntry domain = new DirectoryEntry("LDAP://" + dom.Name))
                        using (DirectorySearcher searcher = new DirectorySearcher(domain))
                        {
                            try
                            {
                                // 1.2.840.113556.1.4.1941 is the in-chain matching rule, so member
                                // matches groups containing the user directly or through nested
                                // groups; the DN is escaped because it may contain parentheses or
                                // backslashes.
                                searcher.Filter = string.Format("(&(objectCategory=group)(member:1.2.840.113556.1.4.1941:={0}))", EscapeLdapFilterValue(p.DistinguishedName));
                                searcher.SearchScope = SearchScope.Subtree;
                                searcher.PropertiesToLoad.Add("cn");
                                searcher.PropertiesToLoad.Add("objectsid");
                                // The using disposes the result collection after the loop; results
                                // lacking objectsid are skipped and translation failures are
                                // ignored.
                                using (SearchResultCollection found = searcher.FindAll())
                                foreach (SearchResult f in found)
                                {
                                    if (f.Properties.Contains("objectsid"))
                                    {
                                        EnhancedTranslate((byte[])f.Properties["objectsid"][0], groups, dom.Name, logger);
                                    }
                                }
                            }
                            catch (DirectoryServicesCOMException ex)
                            {
                                success = false;
                                if (logger != null)
                                {
                                    logger.Error(string.Format("Group lookup exception: {0}", ex));
                                    logger.Error(string.Format("Extended Error: {0} {1}", ex.ExtendedError, ex.ExtendedErrorMessage));
                                }
                            }
                        }
                    }
                    catch (System.Threading.ThreadAbortException)
                    {
                        // Timer fired -> thread is completed in subroutine
                        success = false;
                        // Rethrown so the per-domain handler does not treat the abort like an
                        // ordinary search failure and move on to the next domain.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // A failure in one domain is logged and the loop continues with the next
                        // domain; the method then returns false.
                        success = false;
                        if (logger != null)
                        {
                            logger.Error(string.Format("Domain {0} search exception: {1}", dom.Name, ex));
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // Timer fired -> thread is completed in subroutine
                success = false;
                throw;
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.Error(string.Format("General Exception in MethodOldFallback: {0}", ex));
                }
                return false;
            }
            return success;
        }

        /// <summary>
        /// The query is deferred: GetAuthorizationGroups is called when the query is built, but the
        /// Guid filter and SID translations run inside UnionWith, so their exceptions are caught
        /// below and return false, possibly after some names were already added.
        /// </summary>
        private bool MethodAuthorizationGroups(UserPrincipal p, HashSet<string> groups, ILog logger = null)
        {
            try
            {
                IEnumerable<string> ag = from o in p.GetAuthorizationGroups()
                                         where o.Guid != null
                                         select o.Sid.Translate(typeof(NTAccount)).ToString();
                if (ag == null)
                {
                    if (logger != null)
                    {
                        logger.Info("No AuthorizationGroups found");
                    }
                    return false;
                }
                groups.UnionWith(ag);
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.Debug(string.Format("!!! MethodAuthorizationGroups exception: {0}", ex));
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Loads the constructed tokenGroups attribute, which a directory entry supplies only when
        /// requested through RefreshCache, and translates every SID in it. Per-SID translation
        /// failures are ignored; any exception while loading returns false.
        /// </summary>
        private bool MethodTokenGroups(UserPrincipal p, HashSet<string> groups, ILog logger = null)
        {
            try
            {
                DirectoryEntry entry = new DirectoryEntry();
                entry.AuthenticationType = System.DirectoryServices.AuthenticationTypes.Secure;

                DirectoryEntry obj = p.GetUnderlyingObject() as DirectoryEntry;
                if (obj == null)
                {
                    return false;
                }
                obj.RefreshCache(new string[] { "tokenGroups" });
                foreach (byte[] sid in obj.Properties["tokenGroups"])
                {
                    // p.Context.Name serves as the DNS domain for naming built-in groups that
                    // cannot be mapped.
                    EnhancedTranslate(sid, groups, p.Context.Name, logger);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Searches the user's groups through a global catalog of forest. The nearest catalog is
        /// tried first; if it fails after its name was known, up to EG_MaxTriesGC other catalogs
        /// (default 3) are tried in turn until one search succeeds. Reading each catalog's Forest
        /// under a timeout serves as a reachability probe before its search. foreignForest makes
        /// SearchGroups match the user's foreign-security-principal entry instead of the DN.
        /// </summary>
        private bool MethodGlobalCatalog(
            UserPrincipal p,
            HashSet<string> groups,
            ILog logger = null,
            Forest forest = null,
            bool foreignForest = false)
        {
            if (forest == null)
            {
                return false;
            }
            // Settings that cannot be read fall back to defaults here and below; a stored 0 also
            // means the default.
            bool showTimes = false;
            try
            {
                showTimes = Settings.Store.EG_ShowDetails;
            }
            catch (Exception)
            {
            }

            int timeout = 0;
            try
            {
                timeout = Settings.Store.EG_TimeoutForestNameFromGC;
            }
            catch (Exception)
            {
                timeout = 0;
            }
            // Example: an unreadable or zero EG_TimeoutForestNameFromGC gives 1000 ms per probe.
            if (timeout == 0)
            {
                timeout = 1000;
            }

            bool bGroupsObtained = false;
            string gcNameForDiag = "";
            try
            {
                using (GlobalCatalog gc = forest.FindGlobalCatalog())
                {
                    gcNameForDiag = gc.Name;
                    string forestName = TimedExecute.Helper(
                                            (object o) => { return ((GlobalCatalog)o).Forest.ToString(); },
                                            timeout,
                                            gc,
                                            logger,
                                            "GetForestNameFromGC",
                                            showTimes) as string;
                    // An empty or null name means the probe failed or timed out, and no search is
                    // run on this catalog.
                    if (string.IsNullOrEmpty(forestName))
                    {
                        if (logger != null)
                        {
                            logger.Debug("!!! Forest: " + forest.Name + " Couldn't get/use primary GC " + gcNameForDiag);
                        }
                    }
                    else
                    {
                        if (showTimes && logger != null)
                        {
                            logger.Info("Global Catalog: " + gcNameForDiag + ",  site: " + gc.SiteName + ", forest: " + forestName);
                        }
                        using (DirectorySearcher searcher = gc.GetDirectorySearcher())
                        {
                            bGroupsObtained = SearchGroups(p, searcher, groups, forestName, logger, foreignForest);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.Debug(string.Format("!!! Forest: {0} Couldn't get/use primary GC {1}: {2}", forest.Name, gcNameForDiag, ex));
                }
            }
            // Backups are tried only when the first catalog's name was obtained; if
            // FindGlobalCatalog itself failed, gcNameForDiag is still empty and the method gives
            // up.
            if (!bGroupsObtained && !string.IsNullOrEmpty(gcNameForDiag))
            {
                // Look at the rest of GCs
                GlobalCatalogCollection gcs = forest.FindAllGlobalCatalogs();
                // With a single catalog there is nothing else to try.
                if (gcs.Count > 1)
                {
                    int maxAttempts = 0;
                    try
                    {
                        maxAttempts = Settings.Store.EG_MaxTriesGC;
                    }
                    catch (Exception)
                    {
                        maxAttempts = 0;
                    }
                    if (maxAttempts == 0)
                    {
                        maxAttempts = 3;
                    }
                    if (showTimes && logger != null)
                    {
                        logger.Info(string.Format("Found {0} catalog servers for {1}. Will try first {2}", gcs.Count, forest.Name, maxAttempts));
                    }
                    int attemptCount = 0;
                    // Example: five catalogs with maxAttempts 3: the catalog already tried is
                    // skipped without counting, the next three are tried, and the fourth other
                    // catalog raises attemptCount to 4 and ends the loop.
                    foreach (GlobalCatalog gc in gcs)
                    {
                        if (gcNameForDiag == gc.Name)
                        {
                            continue;
                        }
                        ++attemptCount;
                        if (attemptCount > maxAttempts)
                        {
                            break;
                        }
                        if (showTimes && logger != null)
                        {
                            logger.Info("Backup Global Catalog: " + gc.Name);
                        }

                        string forestName = TimedExecute.Helper(
                                            (object o) => { return ((GlobalCatalog)o).Forest.ToString(); },
                                            timeout,
                                            gc,
                                            logger,
                                            "GetForestNameFromGC",
                                            showTimes) as string;

                        if (string.IsNullOrEmpty(forestName))
                        {
                            if (showTimes && logger != null)
                            {
                                logger.Debug("Problem with Global Catalog, skip it");
                            }
                            continue;
                        }
                        try
                        {
                            using (DirectorySearcher searcher = gc.GetDirectorySearcher())
                            {
                                // The first catalog whose search succeeds ends the loop; a failed
                                // search or exception moves on to the next catalog.
                                if (SearchGroups(p, searcher, groups, forestName, logger, foreignForest))
                                {
                                    bGroupsObtained = true;
                                    break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (logger != null)
                            {
                                logger.Debug(string.Format("!!! Exception while using GC {0}: {1}", gc.Name, ex));
                            }
                        }
                    }
                }
            }
            if (!bGroupsObtained && logger != null)
            {
                logger.Debug("!!! Failure while using global catalog for " + forest.Name);
            }
            return bGroupsObtained;
        }

        /// <summary>
        /// Runs one search for security groups containing the user, directly or through nesting,
        /// and adds their names through SearchGroups_te under EG_TimeoutSearchGroups (default 3000
        /// ms). Returns true only if the results were enumerated; a null helper result or a
        /// directory COM error gives false.
        /// </summary>
        private bool SearchGroups(UserPrincipal p, DirectorySearcher searcher, HashSet<string> groups, string domain, ILog logger, bool foreign = false)
        {
            bool showTimes = false;
            try
            {
                showTimes = Settings.Store.EG_ShowDetails;
            }
            catch (Exception)
            {
            }

            int timeout = 0;
            try
            {
                timeout = Settings.Store.EG_TimeoutSearchGroups;
            }
            catch (Exception)
            {
                timeout = 0;
            }
            if (timeout == 0)
            {
                timeout = 3000;
            }

            // The bitwise-AND rule 1.2.840.113556.1.4.803 keeps groups whose groupType has bit
            // 0x80000000 set, and the member clause uses the in-chain rule; both branches below
            // close the parentheses left open here.
            string filter = "(&(objectCategory=group)(groupType:1.2.840.113556.1.4.803:=2147483648)(member:1.2.840.113556.1.4.1941:=";

            try
            {
                if (foreign)
                {
                    // A user from another forest or domain appears there as a foreign security
                    // principal named by its SID. Example: domain a.b gives
                    // CN=<sid>,CN=ForeignSecurityPrincipals,DC=a,DC=b. A SID string contains no
                    // characters needing escaping.
                    searcher.Filter = filter + "CN=" + p.Sid.ToString() + ",CN=ForeignSecurityPrincipals,DC=" + domain.Replace(".", ",DC=") + "))";
                }
                else
                {
                    searcher.Filter = filter + EscapeLdapFilterValue(p.DistinguishedName) + "))";
                }
                if (showTimes && logger != null)
                {
                    logger.Info("Scope: " + domain + " Search filter: " + searcher.Filter);
                }
                searcher.SearchScope = SearchScope.Subtree;
                // Only objectsid is read from each result; group names come from SID translation.
                searcher.PropertiesToLoad.Add("objectsid");

                object oRes = TimedExecute.Helper(
                                SearchGroups_te,
                                timeout,
                                Tuple.Create(searcher, groups, domain, logger),
                                logger,
                                "SearchGroups",
                                showTimes);

                // A null result from TimedExecute.Helper counts as failure; otherwise it is the
                // bool returned by SearchGroups_te.
                return oRes != null ? (bool)oRes : false;
            }
            catch (DirectoryServicesCOMException ex)
            {
                if (logger != null)
                {
                    logger.Debug(string.Format("!!! DirectoryServicesCOMException: {0}", ex));
                    logger.Debug(string.Format("!!! Extended Error: {0} {1}", ex.ExtendedError, ex.ExtendedErrorMessage));
                }
            }
            return false;
        }

        /// <summary>
        /// Runs on the timed helper: executes the prepared search and translates each result's
        /// objectsid into the shared set. Untranslatable SIDs are logged but still count as
        /// success, since true only means the search itself completed.
        /// </summary>
        private object SearchGroups_te(object o)
        {
            Tuple<DirectorySearcher, HashSet<string>, string, ILog> parms = o as Tuple<DirectorySearcher, HashSet<string>, string, ILog>;

            using (SearchResultCollection results = parms.Item1.FindAll())
            {
                if (results == null)
                {
                    return false;
                }
                foreach (SearchResult result in results)
                {
                    if (result.Properties.Contains("objectsid") &&
                        !EnhancedTranslate((byte[])result.Properties["objectsid"][0], parms.Item2, parms.Item3, parms.Item4))
                    {
                        SecurityIdentifier si = new SecurityIdentifier((byte[])result.Properties["objectsid"][0], 0);
                        if (parms.Item4 != null)
                        {
                            parms.Item4.Debug("!!! Could not translate from " + si.ToString() + " to name");
                        }
                    }
                }
                return true;
            }
        }

        private Domain GetUserDomain(UserPrincipal p, ILog logger = null)
        {
            bool showTimes = false;
            try
            {
                showTimes = Settings.Store.EG_ShowDetails;
            }
            catch (Exception)
            {
            }

            int timeout = 0;
            try
            {
                timeout = Settings.Store.EG_TimeoutUserDomain;
            }
            catch (Exception)
            {
                timeout = 0;
            }
            if (timeout == 0)
            {
                timeout = 1000;
            }

            Domain domain = null;
            try
            {
                string n = p.Sid.Translate(typeof(NTAccount)).ToString();
                string dom = n.Substring(0, n.IndexOf("\\", StringComparison.Ordinal));
                object od = TimedExecute.Helper(
                                (object o) =>
                                {
                                    return System.DirectoryServices.ActiveDirectory.Domain.GetDomain(
                                        new DirectoryContext(
                                            DirectoryContextType.Domain,
                                            (string)o)
                                        );
                                },
                                timeout,
                                dom,
                                logger,
                                "GetUserDomain",
                                showTimes);
                domain = od as System.DirectoryServices.ActiveDirectory.Domain;
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.Debug(string.Format("!!! Exception while getting domain for user {0}", ex));
                }
                return null;
            }
            // Only logs when the user's domain differs from the machine's; the user's domain is
            // returned either way.
            if (domain != null && domain.Name != System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().Name)
            {
                if (showTimes && logger != null)
                {
                    logger.Info("User domain " + (domain == null ? "N/A" : domain.Name) + " vs. current domain " +
                        System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().Name);
                }
            }
            return domain;
        }

        /// <summary>
        /// Binds to a trusted forest by name under EG_TimeoutForeignForest (default 1000 ms); the
        /// as cast yields null when the helper returns nothing. Timing details are always logged
        /// for this call.
        /// </summary>
        private Forest GetForeignForestWithTimeout(string name, ILog logger = null)
        {
            int timeout = 0;
            try
            {
                timeout = Settings.Store.EG_TimeoutForeignForest;
            }
            catch (Exception)
            {
                timeout = 0;
            }
            if (timeout == 0)
            {
                timeout = 1000;
            }
            DirectoryContext context = new DirectoryContext(DirectoryContextType.Forest, name);
            return TimedExecute.Helper(
                                (object o) =>
                                {
                                    return Forest.GetForest((System.DirectoryServices.ActiveDirectory.DirectoryContext)o);
                                },
                                timeout,
                                context,
                                logger,
                                "GetForeignForest",
                                true) as Forest;
        }

        /// <summary>
        /// Resolves the user's domain and then its forest; d keeps the domain even if reading its
        /// forest throws, and null is returned for a missing domain or any exception. A forest
        /// different from the machine's is only logged.
        /// </summary>
        private Forest GetUserForest(UserPrincipal p, out Domain d, ILog logger = null)
        {
            Forest forest = null;
            d = null;
            try
            {
                d = GetUserDomain(p, logger);
                if (d == null)
                {
                    return null;
                }
                forest = d.Forest;
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.Debug(string.Format("!!! Exception while getting forest for user {0}", ex));
                }
                return null;
            }
            if (forest != null && forest.Name != Forest.GetCurrentForest().Name && logger != null)
            {
                logger.Info("User forest " + (forest == null ? "N/A" : forest.Name) + " vs. current forest " + Forest.GetCurrentForest().Name);
            }
            return forest;
        }

        /// <summary>
        /// Unpacks the tuple built for TimedExecute.Helper and runs MethodTokenGroups with its
        /// parts.
        /// </summary>
        private object TokenGroups_te(object o)
        {
            Tuple<UserPrincipal, HashSet<string>, ILog> parms = (Tuple<UserPrincipal, HashSet<string>, ILog>)o;
            return MethodTokenGroups(parms.Item1, parms.Item2, parms.Item3);
        }

        /// <summary>
        /// Same unpacking for MethodAuthorizationGroups.
        /// </summary>
        private object AuthorizationGroups_te(object o)
        {
            Tuple<UserPrincipal, HashSet<string>, ILog> parms = (Tuple<UserPrincipal, HashSet<string>, ILog>)o;
            return MethodAuthorizationGroups(parms.Item1, parms.Item2, parms.Item3);
        }

        /// <summary>
        /// Lazily yields one (success, method) pair per lookup, so each lookup runs only when the
        /// consumer asks for the next element, and all of them add to the same groups set. Local
        /// order: PrimaryGroup, timed TokenGroups, then GlobalCatalog, AuthorizationGroups and
        /// OldFallback, each only if the one before failed. Then every non-outbound forest trust
        /// gets a foreign global-catalog search and every non-outbound domain trust a
        /// foreign-principal search. The forest and domain resolved for the global-catalog step are
        /// reused for the trust steps.
        /// </summary>
        private IEnumerable<Tuple<bool, Method>> ExemptGroupsCheckingInIterations(UserPrincipal p, TFAUser user, HashSet<string> groups, ILog logger, bool showDetails)
        {
            Domain UserDomain = null;           // User Domain
            Forest UserForest = null;           // User Forest

            if (showDetails && logger != null)
            {
                logger.Info("Examine local forest");
                logger.Info("PrimaryGroup will be called");
            }
            // PrimaryGroup runs without a timeout and without the logger.
            yield return Tuple.Create(MethodPrimaryGroup(p, groups), Method.PrimaryGroup);

            int timeout = 0;
            try
            {
                timeout = Settings.Store.EG_TimeoutTokenGroups;
            }
            catch (Exception)
            {
                timeout = 0;
            }
            if (timeout == 0)
            {
                timeout = 2000;
            }
            object oRes = TimedExecute.Helper(
                            TokenGroups_te,
                            timeout,
                            Tuple.Create(p, groups, logger),
                            logger,
                            "TokenGroups",
                            showDetails);

            // A null from the helper, for example after a timeout, counts as failure.
            bool success = oRes != null ? (bool)oRes : false;
            // The consumer clears the shared set after every yielded step, so the count here
            // reflects only what TokenGroups added; an empty token list is treated like a failure
            // and moves on to the global catalog.
            success = success && groups.Count > 0;
            yield return Tuple.Create(success, Method.TokenGroup);
            // Each fallback is nested in the failure of the one before, so after a success the
            // rest of the local chain is skipped and control goes straight to the trust checks.
            if (!success)
            {
                // The domain resolved here stays in UserDomain for the domain-trust loop below.
                UserForest = GetUserForest(p, out UserDomain, logger);
                if (showDetails && logger != null)
                {
                    logger.Info("GlobalCatalog will be called");
                }
                success = MethodGlobalCatalog(p, groups, logger, UserForest, false);
                yield return Tuple.Create(success, Method.GlobalCatalog);
                if (!success)
                {
                    try
                    {
                        timeout = Settings.Store.EG_TimeoutAuthGroups;
                    }
                    catch (Exception)
                    {
                        timeout = 0;
                    }
                    if (timeout == 0)
                    {
                        timeout = 4000;
                    }

                    oRes = TimedExecute.Helper(
                            AuthorizationGroups_te,
                            timeout,
                            Tuple.Create(p, groups, logger),
                            logger,
                            "AuthorizationGroups",
                            showDetails);
                    success = oRes != null ? (bool)oRes : false;
                    yield return Tuple.Create(success, Method.AuthorizationGroup);
                    if (!success)
                    {
                        try
                        {
                            timeout = Settings.Store.EG_TimeoutOldFallback;
                        }
                        catch (Exception)
                        {
                            timeout = 0;
                        }
                        if (timeout == 0)
                        {
                            timeout = 3000;
                        }

                        oRes = TimedExecute.Helper(
                            MethodOldFallback_te,
                            timeout,
                            Tuple.Create(p, groups, logger, (object)UserForest),
                            logger,
                            "OldFallback",
                            showDetails);
                        // The forest is passed boxed so MethodOldFallback can reuse it instead of
                        // resolving it again.
                        yield return Tuple.Create(oRes != null ? (bool)oRes : false, Method.OldFallback);
                    }
                }
            }
            if (showDetails && logger != null)
            {
                logger.Info("Examine trusts(forests and domains)");
            }
            // Reached unresolved after TokenGroups succeeds, since the global-catalog branch was
            // skipped.
            if (UserForest == null)
            {
                UserForest = GetUserForest(p, out UserDomain, logger);
            }
            if (UserForest == null)
            {
                if (showDetails && logger != null)
                {
                    logger.Info("User forest is null");
                }
            }
            else
            {
                TrustRelationshipInformationCollection trusts = UserForest.GetAllTrustRelationships();
                if (showDetails && logger != null)
                {
                    logger.Info(string.Format("Found {0} forest trust relationship(s)", trusts.Count));
                }
                foreach (TrustRelationshipInformation t in trusts)
                {
                    if (showDetails && logger != null)
                    {
                        logger.Info(string.Format("{0} trust target: {1}, source: {2} ({3})", t.TrustType, t.TargetName, t.SourceName, t.TrustDirection));
                    }
                    // Only forest trusts that are inbound or bidirectional are searched; a null
                    // foreign forest from a failed bind makes MethodGlobalCatalog return false.
                    if (t.TrustType == TrustType.Forest &&
                        t.TrustDirection != TrustDirection.Outbound)
                    {
                        Forest foreignForest = GetForeignForestWithTimeout(t.TargetName, logger);
                        if (showDetails && logger != null)
                        {
                            logger.Info("GlobalCatalog for foreign forest will be called");
                        }
                        yield return Tuple.Create(MethodGlobalCatalog(p, groups, logger, foreignForest, true), Method.ForeignGlobalCatalog);
                    }
                }
            }

            if (UserDomain == null)
            {
                if (showDetails && logger != null)
                {
                    logger.Info("!!! User domain is null. No domain trusts");
                }
            }
            else
            {
                TrustRelationshipInformationCollection trusts = UserDomain.GetAllTrustRelationships();
                if (showDetails && logger != null)
                {
                    logger.Info(string.Format("Found {0} domain trust relationship(s)", trusts.Count));
                }
                foreach (TrustRelationshipInformation t in trusts)
                {
                    if (showDetails && logger != null)
                    {
                        logger.Info(string.Format("{0} trust target: {1}, source: {2} ({3})", t.TrustType, t.TargetName, t.SourceName, t.TrustDirection));
                    }
                    // Every non-outbound domain trust, of any trust type, is searched in its
                    // target domain by foreign-principal DN.
                    if (t.TrustDirection != TrustDirection.Outbound)
                    {
                        using (DirectoryEntry root = new DirectoryEntry("LDAP://" + t.TargetName))
                        using (DirectorySearcher searcher = new DirectorySearcher(root))
                        {
                            // The yield sits inside the using blocks, so the entry and searcher
                            // stay open until the consumer resumes the iterator or disposes it,
                            // which then disposes them.
                            yield return Tuple.Create(SearchGroups(p, searcher, groups, t.TargetName, logger, true), Method.ForeignDomain);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Worker body for CheckGroupExemptions. It takes lockGroupExemption, which the caller
        /// releases only once it is waiting, then pulls lookup results, checks each batch of new
        /// groups against the exemption list and pulses the caller as soon as the outcome is known.
        /// br and useCache are the caller's captured variables, so writes here are what the caller
        /// reads after waking. After an answer it keeps running the remaining lookups to collect a
        /// full group list for the cache.
        /// </summary>
        private void ExemptGroupsCheckingInThread(ref BooleanResult br, TFAUser user, string dn, string[] exemptGroups, ref bool useCache, ILog logger)
        {
            UserPrincipal userPrincipal = null;     // AD User Object
            PrincipalContext pc = null;

            bool lockTaken = false;

            bool showDetails = false;
            try
            {
                showDetails = Settings.Store.EG_ShowDetails;
            }
            catch (Exception)
            {
            }

            // Don't need to use wide/long domain names here everything works well with netbios/short names (only containters need DN string; always self-domain)
            HashSet<string> accountExemptGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Collects the domain prefix of each DOMAIN\group entry; entries without a backslash,
            // starting with one, or of the form .\group are left out. Example: DOM\Admins gives
            // DOM, .\Admins gives nothing.
            foreach (string s in exemptGroups)
            {
                int j = s.IndexOf('\\');
                // j > 1 accepts prefixes of two or more characters; a one-character prefix counts
                // unless it is a dot.
                if (j > 1 || (j == 1 && s[0]!='.'))
                {
                    accountExemptGroups.Add(s.Substring(0, j));
                }
            }

            try
            {
                try
                {
                    // Blocks until the caller is inside Monitor.Wait, because the caller holds the
                    // lock while starting this thread; a failure here is only logged and lockTaken
                    // stays false.
                    Monitor.Enter(lockGroupExemption, ref lockTaken);
                }
                catch (Exception ex)
                {
                    if (logger != null)
                    {
                        logger.Debug(string.Format("Exception while getting lock {0}", ex));
                    }
                }
                // A new context and principal are created on this thread, since the caller
                // disposed its principal after reading the DN.
                pc = new PrincipalContext(ContextType.Domain, user.Domain);
                userPrincipal = UserPrincipal.FindByIdentity(pc, user.Username);
                bool bGroupsChecked = false;// At least one method with succeedded
                HashSet<string> totalGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> fetchedGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                bool bDomainOrForestVisited = false;
                int checkedGroupCount = 0;

                int totalTimeoutMS = 0;
                // Elapsed time is measured from here, after the principal lookup, against
                // EG_TimeoutOverall (default 10000 ms).
                DateTime startTime = DateTime.Now;

                try
                {
                    totalTimeoutMS = Settings.Store.EG_TimeoutOverall;
                }
                catch (Exception)
                {
                    totalTimeoutMS = 0;
                }
                if (totalTimeoutMS == 0)
                {
                    totalTimeoutMS = 10000;
                }

                // The iterator shares fetchedGroups with this loop: each step adds to it, and this
                // loop merges it into totalGroups and clears it before the next step.
                foreach (Tuple<bool, Method> m in ExemptGroupsCheckingInIterations(userPrincipal, user, fetchedGroups, logger, showDetails))
                {
                    switch (m.Item2)
                    {
                        // Any local lookup past PrimaryGroup marks that the directory was reached,
                        // whether it succeeded or not; this flag gates caching and the timeout
                        // test below.
                        case Method.TokenGroup:
                            bDomainOrForestVisited = true;
                            break;
                        case Method.AuthorizationGroup:
                            bDomainOrForestVisited = true;
                            break;
                        case Method.GlobalCatalog:
                            bDomainOrForestVisited = true;
                            break;
                        case Method.OldFallback:
                            bDomainOrForestVisited = true;
                            break;
                    }
                    if (showDetails && logger != null)
                    {
                        logger.Debug(string.Format("{0}: {1}", m.Item2, string.Join(", ", fetchedGroups)));
                    }

                    totalGroups.UnionWith(fetchedGroups);
                    // Once decided, later steps only gather groups for the cache.
                    if (bGroupsChecked)
                    {
                        fetchedGroups.Clear();
                        continue;
                    }

                    // Each time when new groups are added - look them over for match
                    if (checkedGroupCount < totalGroups.Count)
                    {
                        checkedGroupCount = totalGroups.Count;
                        // Checks only the newly fetched batch, which CheckGroupsAndContainers
                        // reduces in place, plus the OU test; totalGroups already holds the full
                        // union.
                        BooleanResult resCheck = CheckGroupsAndContainers(fetchedGroups, exemptGroups, dn, user, logger);
                        fetchedGroups.Clear();
                        if (resCheck.Success)
                        {
                            // A positive answer, already memoized by CheckGroupsAndContainers,
                            // becomes the caller's result.
                            br = resCheck;
                            bGroupsChecked = true;
                        }
                        else if (m.Item2 > Method.PrimaryGroup)
                        {
                            // Domain prefixes of all groups found so far, parsed with the same
                            // rule as the exemption list.
                            HashSet<string> accountTotalGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (string s in totalGroups)
                            {
                                int j = s.IndexOf('\\');
                                if (j > 1 || (j == 1 && s[0] != '.'))
                                {
                                    accountTotalGroups.Add(s.Substring(0, j));
                                }
                            }
                            // After any step beyond PrimaryGroup without a match, the search ends
                            // as not exempt once every domain named in the exemption list appears
                            // among the domains of groups found. If the list has no DOMAIN\group
                            // entries, the empty prefix set is a subset of anything, so the first
                            // such step that adds new groups ends the search.
                            if (accountExemptGroups.IsSubsetOf(accountTotalGroups))
                            {
                                bGroupsChecked = true;
                                // Code 0 replaces the caller's timeout sentinel, so the caller
                                // accepts this negative answer.
                                br.Code = 0;
                                br.Success = false;
                                br.Message = "User does not have a group exemption from 2FA";
                            }
                        }
                        if (bGroupsChecked)
                        {
                            // Wakes the caller and releases the lock; lockTaken is cleared so the
                            // final cleanup does not exit a lock this thread no longer holds.
                            // Later steps run without the lock.
                            Monitor.Pulse(lockGroupExemption);
                            Monitor.Exit(lockGroupExemption);
                            lockTaken = false;
                            continue;
                        }
                    }
                    fetchedGroups.Clear();

                    // The switch above sets bDomainOrForestVisited for OldFallback, so the first
                    // clause holds on every step and only elapsed time decides: within
                    // totalTimeoutMS the loop goes on, past it the lookup is abandoned and the
                    // caller falls back to cached groups.
                    if (m.Item2 != Method.OldFallback || bDomainOrForestVisited)
                    {
                        if ((DateTime.Now - startTime).TotalMilliseconds <= totalTimeoutMS)
                        {
                            continue;
                        }
                    }
                    // Reached only before a decision, so the lock is still held here and must be
                    // pulsed and exited before returning.
                    useCache = true;
                    Monitor.Pulse(lockGroupExemption);
                    Monitor.Exit(lockGroupExemption);
                    if (logger != null && showDetails)
                    {
                        logger.Info("General timeout or all methods failed");
                    }
                    // This returns without clearing lockTaken, so the cleanup below is skipped.
                    // The lock has already been exited here; the principal and its context are
                    // released here instead.
                    userPrincipal?.Dispose();
                    pc?.Dispose();
                    return;
                }
                // Groups are cached only when a directory lookup ran and EU_UserGroupsCached is
                // on; the stored set includes groups from steps run after the decision.
                bool putToCache = bDomainOrForestVisited && (bool)Settings.Store.EU_UserGroupsCached;
                if (logger != null)
                {
                    logger.Info((putToCache ? "Put to cache: " : "") + "User " + user.CanonicalUser + " is a member of these groups: " + string.Join(", ", totalGroups));
                }
                if (putToCache)
                {
                    user.ConditionalCachePut(CACHE_KIND.GROUPS, totalGroups);
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.Debug(string.Format("Exception {0}", ex));
                }
                // Any exception, including one thrown by a lookup inside the iterator, makes the
                // caller fall back to cached groups.
                useCache = true;
            }

            if (userPrincipal != null)
            {
                userPrincipal.Dispose();
            }
            if (pc != null)
            {
                pc.Dispose();
            }

            // Set before the pulse below, so a caller still waiting wakes with Code 0 rather than
            // the timeout sentinel; br.Success keeps whatever the caller or an earlier decision
            // set.
            br.Code = 0;
            // Still true only when no decision was pulsed earlier; failures of Pulse and Exit are
            // ignored.
            if (lockTaken)
            {
                try { Monitor.Pulse(lockGroupExemption); }
                catch (Exception) { }
                try { Monitor.Exit(lockGroupExemption); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Runs on the timed helper: looks up the user in the given domain and returns the
        /// principal, or null for a wrong argument type or any lookup failure. The context is
        /// disposed before returning; the caller uses the principal only for its DN and then
        /// disposes it.
        /// </summary>
        private object GetUserPrincipal_te(object o)
        {
            Tuple<string, string> parms = o as Tuple<string, string>;
            if (parms == null)
            {
                return null;
            }
            PrincipalContext pc = null;
            UserPrincipal p = null;
            try
            {
                pc = new PrincipalContext(ContextType.Domain, parms.Item1);
                p = UserPrincipal.FindByIdentity(pc, parms.Item2);
            }
            catch (Exception)
            {
                p = null;
            }
            if (pc != null)
            {
                pc.Dispose();
            }
            return p;
        }

        // Check and cache DN
        private string CheckAndCacheDN(UserPrincipal p, TFAUser user)
        {
            // Without a principal, the DN saved in the per-user cache by an earlier lookup is
            // used.
            if (p == null)
            {
                return (string)user.ConditionalCacheGet(CACHE_KIND.DN);
            }
            // Stays empty when the entry lacks distinguishedName; an empty DN ends with no
            // non-blank entry, so the OU check cannot match it.
            string dn = string.Empty;
            using (DirectoryEntry de = p.GetUnderlyingObject() as DirectoryEntry)
            {
                if (de.Properties.Contains("distinguishedName"))
                {
                    dn = de.Properties["distinguishedName"].Value.ToString();
                    m_logger.InfoFormat("User {0} has DN: {1}", user.CanonicalUser, string.Join(", ", dn));
                    user.ConditionalCachePut(CACHE_KIND.DN, dn);
                }
            }
            return dn;
        }

        /// <summary>
        /// One-entry memo of the last exemption answer, shared by all instances because the fields
        /// are static: the user it was computed for, when, and the result. An entry stays valid for
        /// secondsLastCheckGroupExemptions_s, 90 seconds.
        /// </summary>
        private static string userLastCheckGroupExemptions_s = "";
        private static DateTime? dateLastCheckGroupExemptions_s = null;
        private static BooleanResult? lastCheckGroupExemptions_s = null;
        private static readonly int secondsLastCheckGroupExemptions_s = 90;

        /// <summary>
        /// Returns true with the memoized result only for the same user within 90 seconds. Example:
        /// computed at time t, asked again by the same user at t+30 s it is reused; at t+95 s, or
        /// for any other user, all three fields are cleared and false is returned.
        /// </summary>
        private bool GetShortCacheCheckGroupExemptions(out BooleanResult br, string user)
        {
            if (lastCheckGroupExemptions_s.HasValue)
            {
                if (!string.IsNullOrEmpty(userLastCheckGroupExemptions_s) && userLastCheckGroupExemptions_s == user && dateLastCheckGroupExemptions_s.HasValue)
                {
                    // Local time is used on both sides; an age that comes out negative is still
                    // below 90 and counts as fresh.
                    TimeSpan s = DateTime.Now - dateLastCheckGroupExemptions_s.Value;
                    if (s.TotalSeconds < secondsLastCheckGroupExemptions_s)
                    {
                        br = lastCheckGroupExemptions_s.Value;
                        return true;
                    }
                }
                userLastCheckGroupExemptions_s = "";
                dateLastCheckGroupExemptions_s = null;
                lastCheckGroupExemptions_s = null;
            }
            br = new BooleanResult() { Success = false, Message = "No cached value. Continue with regular check" };
            return false;
        }

        /// <summary>
        /// Overwrites the single memo entry with this result and returns it unchanged, so callers
        /// can wrap their return value in this call.
        /// </summary>
        private BooleanResult PutShortCacheCheckGroupExemptions(BooleanResult br, string user)
        {
            lastCheckGroupExemptions_s = br;
            dateLastCheckGroupExemptions_s = DateTime.Now;
            userLastCheckGroupExemptions_s = user;
            return br;
        }

        /// <summary>
        /// Checks groups and containers
        /// </summary>
        /// <returns>
        /// If the result has Code == -1, continue looking, otherwise return
        /// </returns>
        private BooleanResult CheckGroupsAndContainers(HashSet<string> groups, string[] exemptGroups, string dn, TFAUser user, ILog logger)
        {
            string canon = user.CanonicalUser;

            // IntersectWith uses the set's own comparer, which ignores case for the sets built in
            // the worker.
            groups.IntersectWith(exemptGroups);
            if (groups.Count > 0)
            {
                if (logger != null)
                {
                    logger.InfoFormat("User {0} is a member of exempt group(s): {1}", canon, string.Join(", ", groups));
                }
                return PutShortCacheCheckGroupExemptions(new BooleanResult()
                {
                    Success = true,
                    Message = string.Format("User {0}'s group is exempt from Two Factor Authentication", canon)
                }, user.CanonicalUser);
            }
            // The same list serves both checks: every non-blank entry is also tested as a DN
            // suffix, ignoring case. Example: DN CN=U,OU=Staff,DC=a,DC=b matches the entry
            // OU=Staff,DC=a,DC=b.
            foreach (string exemptEntry in exemptGroups)
            {
                if (!string.IsNullOrWhiteSpace(exemptEntry) && dn.EndsWith(exemptEntry, StringComparison.CurrentCultureIgnoreCase))
                {
                    if (logger != null)
                    {
                        logger.DebugFormat("User {0} has an OU ({1}) exemption from Two Factor Authentication", canon, exemptEntry);
                    }
                    return PutShortCacheCheckGroupExemptions(new BooleanResult()
                    {
                        Success = true,
                        Message = string.Format("User {0}'s OU is exempt from Two Factor Authentication", canon)
                    }, user.CanonicalUser);
                }
            }
            return new BooleanResult() { Success = false, Code = -1, Message = "Continue with search" };
        }

        /// <summary>
        /// Answers whether the user is exempt by group or OU. Order: the 90-second memo, an empty
        /// exemption list, a timed principal lookup for the DN, a worker thread running the group
        /// lookups, then cached groups if no principal was found or the worker timed out or failed.
        /// Every freshly computed answer, including the fallback after an exception, is stored in
        /// the memo.
        /// </summary>
        private BooleanResult CheckGroupExemptions(TFAUser user, bool bAllowLogging = true)
        {
            BooleanResult br;
            if (GetShortCacheCheckGroupExemptions(out br, user.CanonicalUser))
            {// We don't have to look for cached groups - that mechanism has been built into our algorithm
                return br;
            }

            try
            {
                string[] exemptGroups = Settings.Store.EU_GroupList;
                // An empty list is a definite answer and is memoized like any other.
                if (exemptGroups.Length == 0)
                {
                    if (bAllowLogging)
                    {
                        m_logger.DebugFormat("Group exemption lookup skipped - no groups are exempt from 2FA");
                    }
                    return PutShortCacheCheckGroupExemptions(new BooleanResult()
                    {
                        Success = false,
                        Message = "No groups are exempt from 2FA"
                    }, user.CanonicalUser);
                }

                bool showTimes = false;
                try
                {
                    showTimes = Settings.Store.EG_ShowDetails;
                }
                catch (Exception)
                {
                }

                int timeout = 0;
                try
                {
                    timeout = Settings.Store.EG_TimeoutUserPrincipal; // [ms]
                }
                catch (Exception)
                {
                    timeout = 0;
                }
                if (timeout == 0)
                {
                    timeout = 1000;
                }

                // The principal lookup runs under EG_TimeoutUserPrincipal (default 1000 ms);
                // failure yields null. Logging is suppressed when bAllowLogging is false.
                UserPrincipal p = TimedExecute.Helper(
                                    GetUserPrincipal_te,
                                    timeout,
                                    Tuple.Create(user.Domain, user.Username),
                                    bAllowLogging ? m_logger : null,
                                    "UserPrincipal",
                                    showTimes
                                    ) as UserPrincipal;

                string dn = CheckAndCacheDN(p, user);

                // Without a principal the worker is skipped and only cached groups are consulted.
                bool useCache = p == null;
                // Only the DN was needed from the principal.
                p?.Dispose();

                if (!useCache)
                {
                    // Preset to the timeout sentinel; the worker replaces it with an answer or
                    // sets Code 0 when it finishes, and leaves it untouched only on its overall
                    // timeout.
                    br.Success = false;
                    br.Code = CODE_GRP_EXEMPT_TIMEOUT; // indicate the status that function completion were lost
                    br.Message = "Timed out while checking group exemptions";

                    // br and useCache are captured by the lambda, so the ref arguments refer to
                    // the same variables this method reads after waking.
                    Thread t = new Thread(() =>
                    {
                        ExemptGroupsCheckingInThread(
                            ref br,
                            user,
                            dn,
                            exemptGroups,
                            ref useCache,
                            bAllowLogging ? m_logger : null);
                    });
                    // Starting the thread while holding the lock means the worker's Monitor.Enter
                    // cannot succeed until Wait releases the lock, so the worker's pulse arrives
                    // after Wait has begun and is not lost.
                    lock (lockGroupExemption)
                    {
                        t.Start();
                        // Waits with no time limit of its own; the worker bounds the wait through
                        // its overall timeout and pulses when it decides, times out or finishes.
                        Monitor.Wait(lockGroupExemption);
                        // Still -1 means the worker gave up on its overall timeout before
                        // deciding.
                        if (br.Code == CODE_GRP_EXEMPT_TIMEOUT)
                        {
                            m_logger.Info("Timed out while checking group exemptions");
                            useCache = true;
                        }
                        // An answer from the worker, positive or negative, is memoized and
                        // returned while still inside the lock.
                        if (!useCache)
                        {
                            return PutShortCacheCheckGroupExemptions(br, user.CanonicalUser);
                        }
                    }
                }
                // Reached when no principal was found, the worker timed out, or it failed; the
                // cached group list is checked the same way, and only a positive answer returns
                // from here.
                if (useCache && (bool)Settings.Store.EU_UserGroupsCached)
                {
                    if (bAllowLogging)
                    {
                        m_logger.Info("Using cached values for user groups");
                    }
                    HashSet<string> groups = (HashSet<string>)user.ConditionalCacheGet(CACHE_KIND.GROUPS);
                    br = CheckGroupsAndContainers(groups, exemptGroups, dn, user, bAllowLogging ? m_logger : null);
                    if (br.Success)
                    {
                        return PutShortCacheCheckGroupExemptions(br, user.CanonicalUser);
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.Debug(string.Format("Exception {0}", ex));
            }
            // Default answer for every path that found no exemption, including exceptions caught
            // above.
            return PutShortCacheCheckGroupExemptions(new BooleanResult()
            {
                Success = false,
                Message = "User does not have a group exemption from 2FA"
            }, user.CanonicalUser);
        }

        /// <summary>
        /// Screens a logon before any second factor: normalizes domain and username in place, then
        /// returns Success=true only when the domain is enabled for two-factor checks and the user
        /// is exempt neither by name nor by group or OU. A false result carries a message
        /// explaining why no second factor applies or why the names were rejected. updateUser and
        /// tfa_user are set only once the names are usable, so tfa_user is null after a rejected
        /// name.
        /// </summary>
        private BooleanResult ContinueWithAuthenticator(
            out TFAUser tfa_user,
            ref string domain,
            ref string username,
            ref string password,
            out bool updateUser,
            bool bAllowLogging = true)
        {
            updateUser = false;

            BooleanResult br = new BooleanResult() { Success = false, Message = "" };

            tfa_user = null;
            // Update domain if needed
            if (string.IsNullOrEmpty(domain) || username.Contains("\\") || username.Contains("@"))
            {
                string d = domain, u = username;
                if (!ReparseDomainAndUsername(ref d, ref u))
                {
                    br.Message = string.Format("Invalid/Unknown domain/username combo '{0}/{1}' supplied!", domain, username);
                    return br;
                }
                domain = d;
                username = u;
            }

            updateUser = true;
            tfa_user = new TFAUser(domain, username, password, false);

            bool domainStatus = false;
            // Entries have the form "first:second"; a match on either part, ignoring case, enables
            // two-factor checks for this domain.
            foreach (string s in Settings.Store.Dom_IncludedInTFA)
            {
                string[] x = s.Split(':');
                if (string.Equals(domain, x[0], StringComparison.CurrentCultureIgnoreCase) ||
                    string.Equals(domain, x[1], StringComparison.CurrentCultureIgnoreCase))
                {
                    domainStatus = true;
                    break;
                }
            }
            if (!domainStatus)
            {
                m_logger.InfoFormat("Domain {0} is not enabled for Two Factor Authentication", domain);
                br.Message = string.Format("Domain {0} is not enabled for Two Factor Authentication", domain);
                return br;
            }

            bool userStatus = false;
            string[] exemptUsers = Settings.Store.EU_UserList;
            string user = tfa_user.CanonicalUser;
            // The exempt-user list is compared with CanonicalUser, ignoring case.
            foreach (string u in exemptUsers)
            {
                if (string.Equals(user, u, StringComparison.CurrentCultureIgnoreCase))
                {
                    userStatus = true;
                    break;
                }
            }
            if (userStatus)
            {
                if (bAllowLogging)
                {
                    m_logger.InfoFormat("User {0} is exempt from Two Factor Authentication", user);
                }
                br.Message = string.Format("User {0} is exempt from Two Factor Authentication", user);
                return br;
            }

            // Group exemption check
            BooleanResult brGroups = CheckGroupExemptions(tfa_user, bAllowLogging);
            if (brGroups.Success)
            {
                if (bAllowLogging)
                {
                    m_logger.InfoFormat("User {0} has a group exemption from Two Factor Authentication.", user);
                }
                /* Updating last logon time even though not doing OTP ... */
                if ((bool)Settings.Store.EU_UserGroupsCached)
                {
                    tfa_user.UpdateLastLogin();
                }
                // The exemption result keeps its message but Success is flipped, because false
                // from this method means no second factor is needed.
                br = brGroups;
                br.Success = false;
                return br;
            }
            /* end: Group exemption check */

            br.Success = true;
            return br;
        }
        private bool ReparseDomainAndUsername(
            ref string domain,
            ref string username)
        {
            // return can be true only if domain has been updated, otherwise just return
            string userDomain = null;
            string actualUsername = null, actualDomain = null;
            // RemoveEmptyEntries means a leading or trailing separator leaves one part, which
            // fails the two-part test.
            string[] s = username.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
            if (s.Length == 2)
            {
                userDomain = s[0];
                actualUsername = s[1];
            }
            else
            {
                s = username.Split(new string[] { "@" }, StringSplitOptions.RemoveEmptyEntries);
                if (s.Length == 2)
                {
                    userDomain = s[1];
                    actualUsername = s[0];
                }
            }
            if (!string.IsNullOrEmpty(userDomain))
            {
                foreach (string s1 in m_Domains.Keys)
                {
                    if (string.Equals(s1, userDomain, StringComparison.CurrentCultureIgnoreCase))
                    {
                        actualDomain = m_Domains[s1];
                        break;
                    }
                }
                if (actualDomain == null)
                {
                    foreach (string s2 in m_DomainsR.Keys)
                    {
                        if (string.Equals(s2, userDomain, StringComparison.CurrentCultureIgnoreCase))
                        {
                            actualDomain = s2;
                            break;
                        }
                    }
                    actualDomain = userDomain;
                }
            }
            if (string.IsNullOrEmpty(actualDomain))
            {
                // Cannot continue if domain is still missing....
                return false;
            }

            domain = actualDomain; // If replaced -> update
            username = actualUsername;
            m_logger.DebugFormat("Updated domain/username: {0}\\{1}", domain, username);
            return true;
        }
        /// <summary>
        /// Explicit interface member forwarding to the protected method.
        /// </summary>
        BooleanResult IPluginAuthentication.AuthenticateUser(SessionProperties properties)
        {
            return AuthenticateUser(properties);
        }
        /// <summary>
        /// Probes the authenticator with a live Authenticate(false) call and treats it as offline
        /// when the message reports an unavailable destination, a timeout or a validation I/O,
        /// format or exception error, or when the code is one of four listed REST error codes. The
        /// two unavailability messages are checked before Success, so they count as offline even on
        /// a successful result; any other success means online.
        /// </summary>
        private bool IsFacOffline(TwoFactorAuthenticator authenticator)
        {
            BooleanResult br = authenticator.Authenticate(false);
            if (br.Message.Contains("[OTP verification failed because the destination is unavailable]"))
            {
                return true;
            }
            if (br.Message.Contains("[OTP verification timed out"))
            {
                return true;
            }
            if (br.Success)
            {
                return false;
            }
            switch (br.Code)
            {
                case (int)RestMessage.ResultCode.RESTMSG_RESULT_CODE_ERROR:
                    return true;
                case (int)RestMessage.ResultCode.RESTMSG_RESULT_CODE_BADREQUEST:
                    return true;
                case (int)RestMessage.ResultCode.RESTMSG_RESULT_CODE_FORBIDDEN:
                    return true;
                case (int)RestMessage.ResultCode.RESTMSG_RESULT_CODE_SERVERERROR:
                    return true;
                default:
                    break;
            }

            if (br.Message.Contains("I/O Error while validating OTP"))
            {
                return true;
            }
            if (br.Message.Contains("Format Exception while validating OTP"))
            {
                return true;
            }
            if (br.Message.Contains("Verification of user OTP raised an exception"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Emergency codes are accepted only when Auth_Emergency is on (an unreadable setting
        /// counts as on), the code has exactly 10 characters, and IsFacOffline reports the
        /// authenticator offline, which costs one online attempt. The user is switched to
        /// emergency-token mode before validation, which skips the 2-character prefix.
        /// </summary>
        private BooleanResult AuthenticateUserEmergencyToken(TwoFactorAuthenticator authenticator, UserInformation userInfo, TFAUser tfa_user)
        {
            bool isSupported = true;
            try
            {
                isSupported = Settings.Store.Auth_Emergency;
            }
            catch (Exception)
            {
                isSupported = true;
            }
            if (!isSupported)
            {
                return new BooleanResult() { Success = false, Message = "Emergency Tokens are disabled" };
            }

            // Example: e-12345678 has length 10 and passes; a shorter or longer code is rejected
            // without contacting the server.
            if (userInfo.FortiTokenOTP.Length != FTK_EMERGENCY_TOKEN_PREFIX_SZ + FTK_EMERGENCY_TOKEN_SZ)
            {
                return new BooleanResult() { Success = false, Message = "Bad emergency token" };
            }

            // Emergency codes are refused whenever the authenticator answers normally.
            if (!IsFacOffline(authenticator))
            {
                return new BooleanResult() { Success = false, Message = "Emergency token cannot be used when FAC is available" };
            }

            m_logger.Debug("Server is offline - validate using emergency token");
            tfa_user.SetEmergencyTokenMode();
            return new BooleanResult()
            {
                Success = authenticator.EmergencyTokenValidate(tfa_user, FTK_EMERGENCY_TOKEN_PREFIX_SZ),
                Message = "Emergency Tokens"
            };
        }

        /// <summary>
        /// Validates the code against locally stored offline tokens when offline use is enabled and
        /// a code was entered. On success the resulting counter is stored as dirty, and when
        /// offline is false the authenticator is told as well: HOTP counters are pushed with
        /// UpdateCounter, other types trigger Authenticate(true). Callers pass offline=true after
        /// an online attempt has already failed.
        /// </summary>
        private BooleanResult AuthenticateUserOfflineHelper(TwoFactorAuthenticator authenticator, UserInformation userInfo, TFAUser tfa_user, bool offline = false)
        {
            if (!Settings.Store.Auth_OfflineEnabled)
            {
                return new BooleanResult() { Success = false, Message = "Offline" };
            }

            if (string.IsNullOrWhiteSpace(userInfo.FortiTokenOTP))
            {
                m_logger.Debug("OTP is empty. Skip offline validation");
                return new BooleanResult() { Success = false, Message = "Offline" };
            }

            m_logger.Debug("Attempting offline validation of OTP!");
            string otpType = string.Empty;
            ulong localCounter = 0;

            // localCounter starts at 0 and is passed by reference to CounterIsDirty and then to
            // OfflineOtcValidate; the value left after validation is the one stored and logged.
            tfa_user.CounterIsDirty(ref localCounter);
            bool isValid = authenticator.OfflineOtcValidate(tfa_user, ref localCounter, ref otpType);
            string logMessage = string.Format("Offline validation of OTP was {0}",
                isValid ? "successful" : "unsuccessful");
            m_logger.DebugFormat("{0}{1}",
                logMessage,
                otpType.Equals("HOTP") ? ". Counter " + localCounter : "");

            if (isValid)
            {
                tfa_user.SetLocalCounter(localCounter, COUNTER_DIRTY.YES);
                if (!offline)
                {
                    if (otpType.Equals("HOTP"))
                    {
                        authenticator.UpdateCounter(localCounter, true);
                    }
                    else
                    {
                        authenticator.Authenticate(true);
                    }
                }
            }
            return new BooleanResult() { Success = isValid, Message = logMessage };
        }

        /// <summary>
        /// Main logon path. After screening, codes starting with e- take the emergency path and
        /// return directly. With offline tokens enabled and the server reported not alive, the
        /// offline check runs first and a success returns; alwaysOnline then prevents a second
        /// offline try. Otherwise the code goes to the authenticator; a success passes through the
        /// cached-credential check when the fail action allows caching, and a failure other than
        /// 401 gets one offline retry.
        /// </summary>
        protected BooleanResult AuthenticateUser(SessionProperties properties)
        {
            try
            {
                UserInformation userInfo = properties.GetTrackedSingle<UserInformation>();
                m_logger.DebugFormat("Received domain: {0}, username: {1}", userInfo.Domain, userInfo.Username);

                string d = userInfo.Domain,
                    u = userInfo.Username,
                    p = userInfo.Password;

                TFAUser tfa_user;
                bool updateUser;
                BooleanResult br = ContinueWithAuthenticator(out tfa_user, ref d, ref u, ref p, out updateUser);

                // Normalized names are written back to the tracked user information even when the
                // user turns out not to need a second factor.
                if (updateUser) /* some changes were made, may as well save */
                {
                    userInfo.Domain = d;
                    userInfo.Username = u;
                    properties.AddTrackedSingle<UserInformation>(userInfo);
                }

                // Every non-required outcome of ContinueWithAuthenticator, including a rejected
                // name and a domain not enabled, is reported as success so the logon continues
                // without a second factor.
                if (!br.Success)
                {
                    br.Success = true;
                    return br;
                }

                // Built from userInfo, which by now holds the normalized domain and username.
                TwoFactorAuthenticator authenticator = new TwoFactorAuthenticator(
                    new NetworkCredential(
                        userInfo.Username,
                        userInfo.Password,
                        userInfo.Domain
                        ),
                    userInfo.AdminORName, userInfo.FortiTokenOTP);

                // Placeholder result; every path below replaces or returns it.
                br = new BooleanResult() { Success = false, Message = "Offline" };

                bool offlineEnabled = Settings.Store.Auth_OfflineEnabled;
                bool alwaysOnline = false;
                if (!string.IsNullOrWhiteSpace(userInfo.FortiTokenOTP))
                {
                    if (userInfo.FortiTokenOTP.StartsWith("e-"))
                    {
                        return AuthenticateUserEmergencyToken(authenticator, userInfo, tfa_user);
                    }

                    // When offline use is on and WasServerAlive(0) reports the server as not
                    // alive, the local check runs before any online attempt.
                    if (offlineEnabled && !TwoFactorAuthenticator.WasServerAlive(0))
                    {
                        m_logger.Debug("Server is presumably offline - validate using offline tokens");
                        alwaysOnline = true;
                        br = AuthenticateUserOfflineHelper(authenticator, userInfo, tfa_user);
                        if (br.Success)
                        {
                            return br;
                        }
                    }
                }
                // Authenticate against Fortiauthenticator
                m_logger.DebugFormat("Attempting authentication for {0}", u);
                br = authenticator.Authenticate(false);

                // Captured before the cached-credential check or the offline retry can replace br.
                bool bEmergencyUsed = br.Success && br.Code == CODE_EMERGENCY_TOKEN_USED;

                int failAction = Settings.Store.Auth_FailAction;
                bool allowCache = (failAction == (int)Settings.AuthFailActions.AUTH_FAIL_ACTION_ALLOW);
                // Only successful results reach CheckCachedCredentialPeriod; a timeout or
                // unavailable code on such a result then depends on the last recorded login, and
                // any other code refreshes it.
                if (br.Success && allowCache)
                {
                    br = CheckCachedCredentialPeriod(tfa_user, br);
                }
                // One offline retry for failures other than an explicit denial, skipped when
                // offline tokens were already tried above; offline=true keeps the helper from
                // contacting the authenticator again.
                if (offlineEnabled && !alwaysOnline && !br.Success && br.Code != CODE_AUTHENTICATION_DENIED)
                {
                    br = AuthenticateUserOfflineHelper(authenticator, userInfo, tfa_user, true);
                }

                if (bEmergencyUsed)
                {
                    // At least to stop trying to authenticate the next time around until user
                    // acknowledges to SM that he/she really entered the emergency token
                    tfa_user.ForbidUsedEmergencyTokens();
                }

                return br;
            }
            catch (Exception ex)
            {
                m_logger.ErrorFormat("AuthenticateUser exception: {0}", ex);
                // we have to throw exception to force CP to release us
                throw;
            }
        }

        /// <summary>
        /// Push variant: screens without logging and, unlike AuthenticateUser, returns the
        /// screening result unchanged, with Success false, when no second factor applies.
        /// </summary>
        BooleanResult IPluginPushNotification.HandlePushNotification(PushNotificationInfo info, PushNotificationActivityInfo act)
        {
            try
            {
                string d = info.Domain, u = info.Username, p = info.Password;

                TFAUser tfa_user;
                bool updateUser;
                BooleanResult brtmp = ContinueWithAuthenticator(
                    out tfa_user, ref d, ref u, ref p, out updateUser, false);
                if (!brtmp.Success)
                {
                    return brtmp;
                }

                // The authenticator gets the names as received, not the normalized d and u.
                TwoFactorAuthenticator authenticator = new TwoFactorAuthenticator(
                    new System.Net.NetworkCredential(
                        info.Username,
                        info.Password,
                        info.Domain
                        ),
                    info.AdminORName, String.Empty);

                BooleanResult br = authenticator.HandlePushNotification(
                    info.Username, info.Domain, info.Password, info.AdminORName, info.Operation);
                // Only a successful commit triggers the follow-up checks; other operations return
                // the authenticator's result as is.
                if (info.Operation == OPERATION_COMMIT && br.Success)
                {
                    // Unlike AuthenticateUser, which looks for code 200, a successful commit with
                    // Code 0 is treated as an emergency token having been used.
                    bool bEmergencyTokenUsed = br.Code == 0;

                    int failAction = Settings.Store.Auth_FailAction;
                    bool allowCache = (failAction == (int)Settings.AuthFailActions.AUTH_FAIL_ACTION_ALLOW);
                    if (allowCache)
                    {
                        br = CheckCachedCredentialPeriod(tfa_user, br);
                    }

                    if (bEmergencyTokenUsed)
                    {
                        // At least to stop trying to authenticate the next time around until user
                        // acknowledges to SM that he/she really entered the emergency token
                        tfa_user.ForbidUsedEmergencyTokens();
                    }
                }
                return br;
            }
            catch (Exception ex)
            {
                m_logger.ErrorFormat("HandlePushNotification exception: {0}", ex);
                // we have to throw exception to force CP to release us
                throw;
            }
        }

        /// <summary>
        /// Passes skipIfBadFingerprint=false, so a fingerprint mismatch never stops the fetch from
        /// this entry point; the offline and skip flags set by the fetch are discarded.
        /// </summary>
        BooleanResult IPluginFetchTokens.FetchTokens(FetchTokensInfo ftInfo, FetchTokensActivityInfo prevResults)
        {
            bool networkProblems = false;
            bool skipTryingOfflineTokens = false;
            return FetchTokens(ftInfo, ref networkProblems, ref skipTryingOfflineTokens, false);
        }

        #region Protected Methods
        /// <summary>
        /// Downloads offline tokens for a user who needs a second factor. Returns the empty failure
        /// result without contacting the server when offline tokens are disabled or NextUpdateTime
        /// is still ahead, and the screening result when the user is exempt. offline is set by
        /// GetOfflineTokens; skipTryingOfflineTokens is set when the fingerprint check fails and
        /// skipIfBadFingerprint is true.
        /// </summary>
        protected BooleanResult FetchTokens(
            FetchTokensInfo ftInfo,
            ref bool offline,
            ref bool skipTryingOfflineTokens,
            bool skipIfBadFingerprint = true)
        {
            BooleanResult result = new BooleanResult() { Success = false, Message = "" };
            string domain = ftInfo.Domain;
            string username = ftInfo.Username;
            m_logger.DebugFormat("FetchTokens: Received Domain: {0}, username: {1}", domain, username);
            try
            {
                if (!Settings.Store.Auth_OfflineEnabled)
                {
                    result.Message = "Offline tokens are not enabled";
                    m_logger.DebugFormat("FetchTokens: {0}, exiting...", result.Message);
                    return result;
                }

                string d = ftInfo.Domain,
                  u = ftInfo.Username,
                  p = ftInfo.Password;

                TFAUser tfa_user;
                bool updateUser;
                BooleanResult br = ContinueWithAuthenticator(out tfa_user, ref d, ref u, ref p, out updateUser);
                if (!br.Success)
                {
                    return br;
                }

                DateTime nextUpdateTime = tfa_user.NextUpdateTime;
                if (DateTime.UtcNow < nextUpdateTime)
                {
                    m_logger.Debug(string.Format("Skipping offline token fetch - next update at {0} UTC", nextUpdateTime));
                    return result;
                }
                // ValidateEncryptionFingerprint runs in both cases; only with skipIfBadFingerprint
                // true does a mismatch end the fetch.
                if (!tfa_user.ValidateEncryptionFingerprint(skipIfBadFingerprint) && skipIfBadFingerprint)
                {
                    skipTryingOfflineTokens = true;
                    m_logger.Debug("Encryption fingerprint did not match - skip fetching");
                    return result;
                }

                TwoFactorAuthenticator authenticator = new TwoFactorAuthenticator(
                    new NetworkCredential(
                        ftInfo.Username,
                        ftInfo.Password,
                        ftInfo.Domain
                        ),
                    string.Empty, string.Empty);

                m_logger.DebugFormat("Fetching tokens, next update time was {0} UTC", nextUpdateTime);
                tfa_user.EnsureUserSaltExists();
                result = authenticator.GetOfflineTokens(ref offline, tfa_user);
            }
            catch (Exception ex)
            {
                m_logger.ErrorFormat("FetchTokens exception: {0}", ex);
                // we have to throw exception to force CP to release us
                throw;
            }
            return result;
        }
        #endregion

        /// <summary>
        /// Emergency-token counterpart of FetchTokens, without the offline-enabled check. Emergency
        /// mode is set before NextUpdateTime is read and before the fingerprint check and fetch,
        /// and a fingerprint mismatch never stops the fetch.
        /// </summary>
        BooleanResult IPluginFetchTokens.FetchEmergencyToken(FetchTokensInfo ftInfo, FetchTokensActivityInfo prevResults)
        {
            BooleanResult result = new BooleanResult() { Success = false, Message = "" };
            string domain = ftInfo.Domain;
            string username = ftInfo.Username;
            m_logger.DebugFormat("FetchEmergencyToken: Received Domain: {0}, username: {1}", domain, username);
            try
            {
                string d = ftInfo.Domain,
                    u = ftInfo.Username,
                    p = ftInfo.Password;

                TFAUser tfa_user;
                bool updateUser;
                BooleanResult br = ContinueWithAuthenticator(out tfa_user, ref d, ref u, ref p, out updateUser);
                if (!br.Success)
                {
                    return br;
                }
                tfa_user.SetEmergencyTokenMode();

                DateTime nextUpdateTime = tfa_user.NextUpdateTime;
                if (DateTime.UtcNow < nextUpdateTime)
                {
                    m_logger.Debug(string.Format("Skipping emergency token fetch - next update at {0} UTC", nextUpdateTime));
                    return result;
                }
                tfa_user.ValidateEncryptionFingerprint(false); // always try fetching - emergency token is issued only for one server request

                TwoFactorAuthenticator authenticator = new TwoFactorAuthenticator(
                    new NetworkCredential(
                        ftInfo.Username,
                        ftInfo.Password,
                        ftInfo.Domain
                        ),
                    string.Empty, string.Empty);

                tfa_user.EnsureUserSaltExists();
                result = authenticator.GetEmergencyToken(tfa_user);
            }
            catch (Exception ex)
            {
                m_logger.ErrorFormat("FetchEmergencyToken exception: {0}", ex);
                // we have to throw exception to force CP to release us
                throw;
            }
            return result;
        }

        /// <summary>
        /// When a domain or username is given, the user is screened first with an empty password,
        /// and the screening result is returned if no second factor applies or only the exemption
        /// status was asked for. With both empty, screening is skipped and token information is
        /// requested for the names as given.
        /// </summary>
        BooleanResult IPluginFetchTokens.GetTokenInfo(TokenInfo info, TokenInfoActivityInfo prevResults)
        {
            string domain = info.Domain;
            string username = info.Username;
            BooleanResult br = new BooleanResult() { Success = false, Message = "" };
            // Example: an empty domain with a username given still triggers screening, where
            // ContinueWithAuthenticator looks for a domain inside the username.
            bool skipOwn = !string.IsNullOrEmpty(domain) || !string.IsNullOrEmpty(username);
            try
            {
                if (skipOwn)
                {
                    string d = domain,
                           u = username,
                           p = string.Empty;
                    TFAUser tfa_user;
                    bool updateUser;

                    br = ContinueWithAuthenticator(out tfa_user, ref d, ref u, ref p, out updateUser);
                    if (!br.Success || info.ExemptOnly)
                    {
                        return br;
                    }
                }
                // Uses the names from info, not the normalized ones produced by screening.
                TwoFactorAuthenticator authenticator = new TwoFactorAuthenticator(
                        new NetworkCredential(
                            info.Username,
                            string.Empty,
                            info.Domain
                            ),
                        string.Empty, string.Empty);
                br = authenticator.GetTokenInfo(info.Username, info.Domain);
            }
            catch (Exception ex)
            {
                m_logger.ErrorFormat("{0} exception: {1}", info.ExemptOnly ? "CheckExemption" : "GetTokenInfo", ex);
                // we have to throw exception to force CP to release us
                throw;
            }
            return br;
        }

        /// <summary>
        /// Launches the TwoFactorAuthentication UI
        /// </summary>
        public void Configure()
        {
            // ShowDialog blocks the caller until the configuration window closes.
            Configuration tfaConfig = new Configuration();
            tfaConfig.ShowDialog();
        }

        /// <summary>
        /// Starting and Stopping do nothing; the logger and domain maps are set up in the
        /// constructor and kept for the plugin's lifetime.
        /// </summary>
        public void Starting()
        {
        }

        public void Stopping()
        {
        }
    }
}
