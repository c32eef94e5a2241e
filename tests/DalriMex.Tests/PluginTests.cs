using System;
using System.IO;
using System.Linq;
using System.Threading;
using DalriMex.Plugin.TwoFactorAuth;
using DalriMex.RestAPI;
using DalriMex.Shared.Interfaces;
using DalriMex.Shared.Types;
using Microsoft.Win32;
using Xunit;

namespace DalriMex.Tests
{
    /// <summary>
    /// Class fixture that xUnit creates once for all tests of a class declaring
    /// IClassFixture&lt;AuthServers&gt; and disposes after the last of them, so both server
    /// processes run for the whole class.
    /// </summary>
    public sealed class AuthServers : IDisposable
    {
        public readonly AuthServerProcess Primary = new AuthServerProcess("127.0.0.1");
        public readonly AuthServerProcess Secondary = new AuthServerProcess("127.0.0.2");

        public void Dispose()
        {
            Primary.Dispose();
            Secondary.Dispose();
        }
    }

    public class PluginTests : IClassFixture<AuthServers>, IDisposable
    {
        /// <summary>
        /// Registry key under HKLM where the tests read the plugin's per-user data (User_Cache),
        /// its emergency codes (Emergency_Token) and plugin-wide values such as Inf_ApiVersion;
        /// user subkeys are named DOMAIN\USERNAME in upper case.
        /// </summary>
        public const string PluginKey = @"SOFTWARE\Garleto\DalriMex_v1.0\Plugins\27c65014-b660-4141-b9c4-9d35cfe99ae5";
        // Nothing listens on port 443 of this loopback address: a server that is down.
        private const string DownHost = "127.0.0.3";
        // The plugin puts its offline files under the program folder as it is written, with no separator added.
        private static readonly string OfflineRoot = AppDomain.CurrentDomain.BaseDirectory + "Offline";
        /// <summary>
        /// Created as a field initialiser, so it exists before the constructor body runs Configure
        /// and writes any setting; it is disposed first in Dispose.
        /// </summary>
        private readonly RegistrySnapshot m_registry = new RegistrySnapshot();
        private readonly TwoFactorAuthPlugin m_plugin;

        /// <summary>
        /// Configure runs before the plugin is constructed, so the plugin is created with this
        /// test's settings already written.
        /// </summary>
        public PluginTests()
        {
            DalriMex.Shared.Logging.Logging.Init();
            Configure();
            m_plugin = new TwoFactorAuthPlugin();
        }

        /// <summary>
        /// Deletes the offline folder recursively, so the next test's fetch starts with no .otp
        /// files; the offline tests wait for exactly one.
        /// </summary>
        public void Dispose()
        {
            m_registry.Dispose();
            if (Directory.Exists(OfflineRoot))
                Directory.Delete(OfflineRoot, true);
        }

        /// <summary>The settings the plugin dialog and the installer leave for a machine in domain DOM, against the stand-in.</summary>
        public static void Configure()
        {
            // Only the short domain "DOM" from these entries is what Logon passes by default.
            DalriMex.Core.Settings.Get.AvailableDomains = new[] { "dom.test:DOM", ".:." };
            // Settings.Store is dynamic: each property assignment writes a setting of that name.
            dynamic store = Settings.Store;
            store.Gen_FacHost = "127.0.0.1";
            store.Gen_ServerSubjName = "127.0.0.1";
            store.Gen_CACertificateFile = AuthServerProcess.CertificateFile("127.0.0.1");
            store.Gen_AdminName = "admin";
            // Secrets go through SetEncryptedSetting rather than a plain assignment; the alternate
            // server's key in SecondaryServerAnswersWhenThePrimaryIsDown is written the same way.
            store.SetEncryptedSetting("Gen_RestAPIKey", "c3VcibQlhR1lEIDmXGvgaT");
            store.SetEncryptedSetting("Auth_OfflineSharedSecret", "offline-shared-secret");
            // No retries, so a request to a host with no listener fails after a single attempt.
            store.Auth_NumRetries = 0;
            store.Auth_Timeout = 10;
            // Only DOM is enrolled; a logon in any other domain, such as OTHER, is let through
            // without a code.
            store.Dom_IncludedInTFA = new[] { "DOM:dom.test" };
            store.Inf_ApiVersion = "1.0";
            // Resets the preferred server to index 0, so each test starts at the primary host;
            // TokenInfoIsCachedAndExemptOnlyAsksNoServer reads this back as Inf_PreferredServer.
            RestAPIAuth.SetPreferredServer(0);
        }

        /// <summary>
        /// Polls up to 100 times, 200 ms apart (about 20 seconds). ok keeps the last result of
        /// done, so a condition already true returns without sleeping, and a timeout fails the test
        /// with the given description.
        /// </summary>
        public static void WaitFor(Func<bool> done, string what)
        {
            bool ok = false;
            for (int i = 0; i < 100 && !(ok = done()); i++)
                Thread.Sleep(200);
            Assert.True(ok, "Timed out waiting for " + what);
        }

        /// <summary>
        /// Builds a session holding one UserInformation and calls the plugin through
        /// IPluginAuthentication; otp goes into the one-time-code field, and adminOverride stays
        /// null unless a test asks for an override.
        /// </summary>
        private BooleanResult Logon(string user, string otp, string domain = "DOM", string adminOverride = null, string password = "pw")
        {
            SessionProperties session = new SessionProperties();
            session.AddTrackedSingle(new UserInformation { Username = user, Domain = domain, Password = password, FortiTokenOTP = otp, AdminORName = adminOverride });
            return ((IPluginAuthentication)m_plugin).AuthenticateUser(session);
        }

        private static object Value(string key, string name) => RegistrySnapshot.Value(key, name);

        [Fact]
        public void OnlineCodeIsAcceptedAndWrongCodeRefused()
        {
            Assert.True(Logon("alice", Codes.Totp(Codes.AliceSecret)).Success);
            // The wrong code is chosen to differ from the current one: if the valid code happens
            // to be 000000, 111111 is sent instead.
            BooleanResult refused = Logon("alice", "000000" == Codes.Totp(Codes.AliceSecret) ? "111111" : "000000");
            Assert.False(refused.Success);
            // The refusal message carries the HTTP status the server answered with.
            Assert.Contains("401", refused.Message);
        }

        [Fact]
        public void ServerCertificateIsCheckedByDefault()
        {
            Settings.Store.Gen_CACertificateFile = AuthServerProcess.CertificateFile("127.0.0.2");
            Assert.False(Logon("alice", Codes.Totp(Codes.AliceSecret)).Success);
            // A fresh installation verifies too, against the default CA file, absent here: the logon fails as the plugin throws.
            Settings.Store.DeleteSettings(new[] { "Gen_VerifyServerCert", "Gen_CACertificateFile" });
            Assert.Throws<TypeInitializationException>(() => Logon("alice", Codes.Totp(Codes.AliceSecret)));
        }

        [Fact]
        public void RealmBasedLogonSendsTheMappedRealm()
        {
            // With realm-based logon the realm mapped to DOM is sent along; carol passes under
            // "corp" and is refused under "elsewhere".
            Settings.Store.Auth_RealmBased = true;
            Settings.Store.Dom_RealmMappings = new[] { "DOM:corp" };
            Assert.True(Logon("carol", Codes.Totp(Codes.CarolSecret)).Success);
            Settings.Store.Dom_RealmMappings = new[] { "DOM:elsewhere" };
            Assert.False(Logon("carol", Codes.Totp(Codes.CarolSecret)).Success);
        }

        [Fact]
        public void DomainNotEnrolledAndExemptUserPassWithoutCode()
        {
            // OTHER is not in Dom_IncludedInTFA, so an empty code succeeds and the message says
            // the domain is not enabled.
            BooleanResult other = Logon("alice", "", "OTHER");
            Assert.True(other.Success);
            Assert.Contains("not enabled", other.Message);

            // Exempt users are listed as DOMAIN\name.
            Settings.Store.EU_UserList = new[] { @"DOM\eve" };
            BooleanResult exempt = Logon("eve", "");
            Assert.True(exempt.Success);
            Assert.Contains("exempt", exempt.Message);

            // A user given as DOMAIN\name is split and matched the same way.
            Assert.True(Logon(@"DOM\eve", "", null).Success);
        }

        [Fact]
        public void AdminOverrideIsRefusedWhileOverridesAreOff()
        {
            // An admin override name is given while no override setting is written, so the logon
            // is refused with that message.
            BooleanResult br = Logon("alice", Codes.Totp(Codes.AliceSecret), "DOM", "admin");
            Assert.False(br.Success);
            Assert.Contains("override is currently not enabled", br.Message);
        }

        [Fact]
        public void CachedExemptGroupPassesWhenTheDomainCannotBeReached()
        {
            // With EU_UserGroupsCached the groups come from the registry cache rather than the
            // domain: a comma-separated list under User_Cache\DOM\DAVE, where "Exempt Staff"
            // matches EU_GroupList.
            Settings.Store.EU_GroupList = new[] { "Exempt Staff" };
            Settings.Store.EU_UserGroupsCached = true;
            string cache = PluginKey + @"\User_Cache\DOM\DAVE";
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(cache))
            {
                k.SetValue("Groups", "Users,Exempt Staff");
                // LastLogon is stored as a UTC FILETIME in a QWORD value; here it is set to now.
                k.SetValue("LastLogon", DateTime.UtcNow.ToFileTimeUtc(), RegistryValueKind.QWord);
            }
            BooleanResult br = Logon("dave", "");
            Assert.True(br.Success);
            Assert.Contains("group is exempt", br.Message);
        }

        [Fact]
        public void ServerDownWithFailActionAllowUsesTheCachedCredentialPeriod()
        {
            // With the primary unreachable and fail action "allow", a logon passes only if the
            // cached LastLogon lies within Auth_CacheCredPeriod (7 days here); the code "123456"
            // itself is never checked.
            Settings.Store.Gen_FacHost = DownHost;
            Settings.Store.Auth_FailAction = (int)Settings.AuthFailActions.AUTH_FAIL_ACTION_ALLOW;
            Settings.Store.Auth_CacheCredPeriod = 7;

            BooleanResult never = Logon("frank", "123456");
            Assert.False(never.Success);
            // frank has no LastLogon value yet, so the first attempt is refused.
            Assert.Contains("no valid last login", never.Message);

            // A LastLogon 2 days ago is within the 7-day period, so the logon passes; the value
            // written 8 days ago below is outside it and is refused.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(PluginKey + @"\User_Cache\DOM\FRANK"))
                k.SetValue("LastLogon", DateTime.UtcNow.AddDays(-2).ToFileTimeUtc(), RegistryValueKind.QWord);
            Assert.True(Logon("frank", "123456").Success);

            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(PluginKey + @"\User_Cache\DOM\FRANK"))
                k.SetValue("LastLogon", DateTime.UtcNow.AddDays(-8).ToFileTimeUtc(), RegistryValueKind.QWord);
            Assert.False(Logon("frank", "123456").Success);
        }

        [Fact]
        public void SecondaryServerAnswersWhenThePrimaryIsDown()
        {
            // The primary points at a host with no listener, and the alternate server is set up
            // fully (host, admin, subject name, CA file and key); alice is accepted through
            // 127.0.0.2.
            Settings.Store.Gen_FacHost = DownHost;
            Settings.Store.Gen_AltFacEnabled = true;
            Settings.Store.Gen_AltFacHost = "127.0.0.2";
            Settings.Store.Gen_AltAdminName = "admin";
            Settings.Store.Gen_AltServerSubjName = "127.0.0.2";
            Settings.Store.Gen_AltCACertificateFile = AuthServerProcess.CertificateFile("127.0.0.2");
            Settings.Store.SetEncryptedSetting("Gen_AltRestAPIKey", "c3VcibQlhR1lEIDmXGvgaT");
            Assert.True(Logon("alice", Codes.Totp(Codes.AliceSecret)).Success);
        }

        [Fact]
        public void OfflineCodesAreFetchedThenCheckedWhileTheServerIsDown()
        {
            // Offline codes must be enabled before the fetch. FetchTokens returns before the file
            // exists, so the test waits for a single .otp file in Offline\DOM\alice.
            Settings.Store.Auth_OfflineEnabled = true;
            FetchTokensInfo alice = new FetchTokensInfo { Username = "alice", Domain = "DOM", Password = "pässwort" };
            ((IPluginFetchTokens)m_plugin).FetchTokens(alice, null);
            string folder = Path.Combine(OfflineRoot, "DOM", "alice");
            WaitFor(() => Directory.Exists(folder) && Directory.GetFiles(folder, "*.otp").Length == 1, "the offline code file");

            Settings.Store.Gen_FacHost = DownHost;
            // The 30-second time step a code belongs to: for example, 95 seconds since the Unix
            // epoch gives slot 3. Hotp with that slot as its counter yields the code valid now.
            long slot = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            // The file opens only with the password it was fetched with, to the last letter.
            Assert.False(Logon("alice", Codes.Hotp(Codes.AliceSecret, slot), password: "pösswort").Success);
            Assert.True(Logon("alice", Codes.Hotp(Codes.AliceSecret, slot), password: "pässwort").Success);
            // A wrong code for the next slot is refused; the same substitution as above keeps it
            // different from the valid one.
            Assert.False(Logon("alice", "000000" == Codes.Hotp(Codes.AliceSecret, slot + 1) ? "111111" : "000000", password: "pässwort").Success);
            // Once a later code was used, an earlier one is a replay, even within the tolerance.
            Assert.True(Logon("alice", Codes.Hotp(Codes.AliceSecret, slot + 1), password: "pässwort").Success);
            Assert.False(Logon("alice", Codes.Hotp(Codes.AliceSecret, slot), password: "pässwort").Success);
        }

        [Fact]
        public void OfflineHotpLogonSendsItsCounterToTheServer()
        {
            // bob's offline code file is fetched the same way as alice's in the test before.
            Settings.Store.Auth_OfflineEnabled = true;
            ((IPluginFetchTokens)m_plugin).FetchTokens(new FetchTokensInfo { Username = "bob", Domain = "DOM", Password = "pw" }, null);
            string folder = Path.Combine(OfflineRoot, "DOM", "bob");
            WaitFor(() => Directory.Exists(folder) && Directory.GetFiles(folder, "*.otp").Length == 1, "the offline code file");

            // Checked offline first (the server has not been seen alive), then the counter is sent.
            // The stand-in's last counter for bob is 100.
            Assert.True(Logon("bob", Codes.Hotp(Codes.BobSecret, 103)).Success);
            // After the offline check, the used counter is stored under bob's cache key as a
            // QWORD, which is why it compares equal to a long.
            Assert.Equal(103L, Value(PluginKey + @"\User_Cache\DOM\BOB", "CounterValue"));
            // Once the server has counter 103, an older code is refused online as well as offline.
            // The update is sent in the background; one probe after it had time to arrive.
            Thread.Sleep(2000);
            // 102 is below the stored 103 and is refused; 104 is above it and is accepted.
            Assert.False(Logon("bob", Codes.Hotp(Codes.BobSecret, 102)).Success);
            Assert.True(Logon("bob", Codes.Hotp(Codes.BobSecret, 104)).Success);
        }

        [Fact]
        public void EmergencyCodesAreFetchedThenAcceptedWhileTheServerIsDown()
        {
            // Emergency codes are fetched in the background and stored under
            // Emergency_Token\DOM\ALICE in a value named after the current UTC date as yyMMdd.
            FetchTokensInfo alice = new FetchTokensInfo { Username = "alice", Domain = "DOM", Password = "pw" };
            ((IPluginFetchTokens)m_plugin).FetchEmergencyToken(alice, null);
            string key = PluginKey + @"\Emergency_Token\DOM\ALICE";
            WaitFor(() => Value(key, DateTime.UtcNow.ToString("yyMMdd")) != null, "the emergency codes");

            // Emergency codes are sent with the "e-" prefix; this one is alice's code at index 0
            // for today.
            string code = "e-" + Codes.Emergency(Codes.AliceSecret, DateTime.UtcNow, 0);
            BooleanResult online = Logon("alice", code);
            Assert.False(online.Success);
            // While the server answers, an emergency code is refused with this message.
            Assert.Contains("cannot be used when FAC is available", online.Message);

            Settings.Store.Gen_FacHost = DownHost;
            Assert.True(Logon("alice", code).Success);
            // A code that was not among the fetched ones is refused even while the server is down.
            Assert.False(Logon("alice", "e-00000000").Success);

            // The next successful online logon marks the used code; it is refused from then on.
            Settings.Store.Gen_FacHost = "127.0.0.1";
            // The successful online logon marks the emergency code used earlier, so the offline
            // attempt after it is refused.
            Assert.True(Logon("alice", Codes.Totp(Codes.AliceSecret)).Success);
            Settings.Store.Gen_FacHost = DownHost;
            Assert.False(Logon("alice", code).Success);
        }

        [Fact]
        public void PushIsApprovedDeniedOrCancelled()
        {
            // Operation 1 starts a push, 2 polls for its result and 0 cancels it; a result with
            // Code -1 means no decision yet.
            IPluginPushNotification push = m_plugin;
            BooleanResult Step(string user, byte operation) => push.HandlePushNotification(new PushNotificationInfo { Username = user, Domain = "DOM", Password = "pw", AdminORName = "", Operation = operation }, null);

            Assert.True(Step("alice", 1).Success);
            BooleanResult result = Step("alice", 2);
            // The poll right after the start comes back before the server decides.
            Assert.Equal(-1, result.Code);
            WaitFor(() => (result = Step("alice", 2)).Code != -1, "the push decision");
            Assert.True(result.Success);

            // bob's push is answered with a denial, whose message carries the 401 status.
            Assert.True(Step("bob", 1).Success);
            WaitFor(() => (result = Step("bob", 2)).Code != -1, "the push decision");
            Assert.False(result.Success);
            Assert.Contains("401", result.Message);

            // After a cancel (operation 0), the next poll fails.
            Assert.True(Step("alice", 1).Success);
            Assert.True(Step("alice", 0).Success);
            Assert.False(Step("alice", 2).Success);

            // DOMAIN\name with no domain goes to the server without realm: %r in the user agent is then empty.
            Settings.Store.Gen_PushUserAgent = "agent %r";
            // The user is given only as DOM\alice with no Domain set; the test waits for any
            // answer other than -1 and does not check whether it succeeded.
            PushNotificationInfo noRealm = new PushNotificationInfo { Username = @"DOM\alice", Password = "pw", AdminORName = "", Operation = 1 };
            Assert.True(push.HandlePushNotification(noRealm, null).Success);
            noRealm.Operation = 2;
            WaitFor(() => push.HandlePushNotification(noRealm, null).Code != -1, "the server's answer");
        }

        [Fact]
        public void TokenInfoIsCachedAndExemptOnlyAsksNoServer()
        {
            IPluginFetchTokens tokens = m_plugin;
            // GetTokenInfo returns at once and stores its data in the background: the token
            // identifier under alice's cache key, and the push flag, API version and
            // preferred-server index under PluginKey. The last three are DWORD or string values,
            // so they compare to int and string.
            Assert.True(tokens.GetTokenInfo(new TokenInfo { Username = "alice", Domain = "DOM" }, null).Success);
            WaitFor(() => Value(PluginKey + @"\User_Cache\DOM\ALICE", "Inf_TokenIdentifier") != null, "the token information");
            Assert.Equal("SOFT0000000001", Value(PluginKey + @"\User_Cache\DOM\ALICE", "Inf_TokenIdentifier"));
            Assert.Equal(1, Value(PluginKey, "Inf_IsPushEnabled"));
            Assert.Equal("1.0", Value(PluginKey, "Inf_ApiVersion"));
            Assert.Equal(0, Value(PluginKey, "Inf_PreferredServer"));

            Settings.Store.EU_UserList = new[] { @"DOM\eve" };
            // With ExemptOnly, Success false means the user is exempt (eve). alice still gets
            // Success true while the primary is down, because this query is answered without the
            // server.
            Assert.False(tokens.GetTokenInfo(new TokenInfo { Username = "eve", Domain = "DOM", ExemptOnly = true }, null).Success);
            Settings.Store.Gen_FacHost = DownHost;
            Assert.True(tokens.GetTokenInfo(new TokenInfo { Username = "alice", Domain = "DOM", ExemptOnly = true }, null).Success);
        }
    }
}
