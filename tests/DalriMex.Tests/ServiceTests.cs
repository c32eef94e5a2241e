/*
 * Runs the service in-process and talks to it through its named pipe. ServiceTests copies this
 * test assembly into a temporary folder and makes that the only plugin directory, so
 * PipeTestPlugin is loaded. That plugin echoes its inputs into its messages and reacts to special
 * user names, so each answer shows what the service passed through. ServiceEndToEndTests loads the
 * plugins from the bin folder under AuthServerProcess.Root instead, reusing PluginTests.Configure
 * and the shared server fixture. Each request writes one ExpandoObject with MessageType added and
 * reads one reply.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using DalriMex.Core;
using DalriMex.Core.Messages;
using DalriMex.Protocol;
using DalriMex.Shared.Interfaces;
using DalriMex.Shared.Types;
using Microsoft.Win32;
using Xunit;
using CallReason = DalriMex.Core.Messages.PushNotificationRequestMessage.CallReason;

namespace DalriMex.Tests
{
    /// <summary>A plugin of the test assembly: its answers show what the service handed it; user "boom" makes it throw.</summary>
    public class PipeTestPlugin : IPluginAuthentication, IPluginFetchTokens, IPluginPushNotification
    {
        /// <summary>
        /// The upper-cased string form of this GUID is the setting name for the plugin's state in
        /// the push test.
        /// </summary>
        public static readonly Guid Id = new Guid("5d0c7f62-3a51-4b8e-9f0e-2b6c1a7d4e93");

        public string Name => "Pipe test plugin";
        public string Description => "Answers the service tests";
        public string Version => "1.0";
        public Guid Uuid => Id;
        public void Starting() { }
        public void Stopping() { }

        /// <summary>
        /// "boom" throws; "pending" gives Success false with Code -1; "refused" gives Success false
        /// with Code 0; any other user succeeds with Code 0. The message is passed back unchanged.
        /// </summary>
        private static BooleanResult Answer(string user, string message)
        {
            if (user == "boom")
                throw new InvalidOperationException("plugin failed for " + user);
            bool pending = user == "pending";
            return new BooleanResult { Success = user != "refused" && !pending, Code = pending ? -1 : 0, Message = message };
        }

        /// <summary>
        /// Echoes password, code and admin name joined with "|", then adds a UserInformation with
        /// the upper-cased name and domain RESOLVED. The login test finds those names in the
        /// LoginResponse. For "boom" the throw comes first, so nothing is added and the response
        /// keeps the request's name.
        /// </summary>
        public BooleanResult AuthenticateUser(SessionProperties properties)
        {
            UserInformation user = properties.GetTrackedSingle<UserInformation>();
            BooleanResult result = Answer(user.Username, user.Password + "|" + user.FortiTokenOTP + "|" + user.AdminORName);
            properties.AddTrackedSingle(new UserInformation { Username = user.Username.ToUpper(), Domain = "RESOLVED" });
            return result;
        }

        public BooleanResult FetchTokens(FetchTokensInfo info, FetchTokensActivityInfo prev) => Answer(info.Username, "offline " + info.Password);
        public BooleanResult FetchEmergencyToken(FetchTokensInfo info, FetchTokensActivityInfo prev) => Answer(info.Username, "emergency " + info.Password);
        public BooleanResult GetTokenInfo(TokenInfo info, TokenInfoActivityInfo prev) => Answer(info.Username, "exempt only " + info.ExemptOnly);
        public BooleanResult HandlePushNotification(PushNotificationInfo info, PushNotificationActivityInfo act) => Answer(info.Username, "push " + info.Operation);
    }

    /// <summary>The service through its pipe, with only the test plugin: a copy of this assembly alone in a folder of its own.</summary>
    public class ServiceTests : IDisposable
    {
        private readonly RegistrySnapshot m_registry = new RegistrySnapshot();
        /// <summary>
        /// The GUID makes the folder name unique for each test instance.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "service-tests-" + Guid.NewGuid());
        private readonly Service.Impl.Service m_service;

        public ServiceTests()
        {
            Directory.CreateDirectory(m_folder);
            // A copy of this assembly under a new name is the only plugin file in the folder.
            File.Copy(typeof(PipeTestPlugin).Assembly.Location, Path.Combine(m_folder, "PipeTestPlugin.dll"));
            m_service = StartService(m_folder);
        }

        public void Dispose()
        {
            // The service is stopped first, then the registry snapshot is disposed and the folder
            // deleted.
            m_service.Stop();
            m_registry.Dispose();
            Directory.Delete(m_folder, true);
        }

        /// <summary>
        /// The plugin directory is set before the service is constructed; the assertion checks that
        /// the new service reads it.
        /// </summary>
        public static Service.Impl.Service StartService(string pluginFolder)
        {
            Core.Settings.Get.PluginDirectories = new[] { pluginFolder };
            Service.Impl.Service service = new Service.Impl.Service();
            Assert.Equal(new[] { pluginFolder }, service.PluginDirectories);
            service.Start();
            return service;
        }

        public static NamedPipeClientStream Connect()
        {
            // Waits up to 5000 ms for the service's pipe.
            NamedPipeClientStream pipe = new NamedPipeClientStream(".", MessageSerializer.PipeName, PipeDirection.InOut);
            pipe.Connect(5000);
            return pipe;
        }

        /// <summary>Sends a bag with the given type (request classes write none) and reads the answer.</summary>
        public static dynamic Ask(Stream pipe, object bag, MessageType type)
        {
            ((IDictionary<string, object>)bag)["MessageType"] = (byte)type;
            // One request and one reply on the given stream; the bag is changed in place by adding
            // MessageType.
            MessageSerializer.Write(pipe, (ExpandoObject)bag);
            return MessageSerializer.Read(pipe);
        }

        /// <summary>
        /// Opens a new connection for each request and closes it once the reply is read.
        /// </summary>
        public static dynamic Ask(MessageBase request, MessageType type)
        {
            using (NamedPipeClientStream pipe = Connect())
                return Ask(pipe, request.ToExpando(), type);
        }

        [Fact]
        public void HelloIsAnsweredAndDisconnectEndsTheConnection()
        {
            using (NamedPipeClientStream pipe = Connect())
            {
                // Hello is answered with Hello. After Disconnect the service ends the connection,
                // so Read reaches the end of the stream and returns null.
                Assert.Equal((byte)MessageType.Hello, (byte)Ask(pipe, new ExpandoObject(), MessageType.Hello).MessageType);
                MessageSerializer.Write(pipe, (ExpandoObject)new EmptyMessage(MessageType.Disconnect).ToExpando());
                Assert.Null(MessageSerializer.Read(pipe));
            }
        }

        [Fact]
        public void UnknownOrMalformedBagIsAnsweredAndTheConnectionGoesOn()
        {
            using (NamedPipeClientStream pipe = Connect())
            {
                dynamic odd = new ExpandoObject();
                odd.Anything = "x";
                // An unknown type (200), a LoginRequest with no fields and a bag with no
                // MessageType are all answered with Unknown; the final Hello shows the same
                // connection still works.
                Assert.Equal((byte)MessageType.Unknown, (byte)Ask(pipe, odd, (MessageType)200).MessageType);
                Assert.Equal((byte)MessageType.Unknown, (byte)Ask(pipe, new ExpandoObject(), MessageType.LoginRequest).MessageType);
                MessageSerializer.Write(pipe, new ExpandoObject());
                Assert.Equal((byte)MessageType.Unknown, (byte)((dynamic)MessageSerializer.Read(pipe)).MessageType);
                Assert.Equal((byte)MessageType.Hello, (byte)Ask(pipe, new ExpandoObject(), MessageType.Hello).MessageType);
            }
        }

        [Fact]
        public void LoginHandsThePluginTheUserAndAnswersWithTheNamesItLeft()
        {
            dynamic answer = Ask(new LoginRequestMessage { Username = "alice", Domain = "dom", Password = "pw", Otp = "123456", AdminORName = "adm" }, MessageType.LoginRequest);
            Assert.Equal((byte)MessageType.LoginResponse, (byte)answer.MessageType);
            LoginResponseMessage login = new LoginResponseMessage(answer);
            // The names come from the UserInformation the plugin added, not from the request.
            Assert.Equal((true, "pw|123456|adm", "ALICE", "RESOLVED"), (login.Result, login.Message, login.Username, login.Domain));

            LoginResponseMessage refused = new LoginResponseMessage(Ask(new LoginRequestMessage { Username = "refused", Domain = "dom", Password = "pw", Otp = "1" }, MessageType.LoginRequest));
            Assert.False(refused.Result);
        }

        [Fact]
        public void FetchAndTokenInfoRequestsReachThePlugin()
        {
            FetchOfflineOTPResponseMessage offline = new FetchOfflineOTPResponseMessage(Ask(new FetchOfflineOTPRequestMessage { Username = "alice", Domain = "dom", Password = "pw" }, MessageType.FetchOfflineOTPRequest));
            Assert.Equal((true, "offline pw", "alice"), (offline.Result, offline.Message, offline.Username));
            EmergencyTokenResponseMessage emergency = new EmergencyTokenResponseMessage(Ask(new EmergencyTokenRequestMessage { Username = "alice", Domain = "dom", Password = "pw" }, MessageType.EmergencyTokenRequest));
            Assert.Equal((true, "emergency pw"), (emergency.Result, emergency.Message));

            dynamic info = Ask(new TokenInfoRequestMessage { Username = "alice", Domain = "dom", ExemptOnly = true }, MessageType.TokenInfoRequest);
            // A successful plugin answer becomes Exempt false, and a refused one becomes Exempt
            // true, as the next line shows.
            Assert.Equal((false, true, "exempt only True"), ((bool)info.Exempt, (bool)info.ExemptOnly, (string)info.Message));
            Assert.True((bool)Ask(new TokenInfoRequestMessage { Username = "refused", Domain = "dom" }, MessageType.TokenInfoRequest).Exempt);
        }

        [Fact]
        public void PluginExceptionIsAFailedAnswerAndTheServiceGoesOn()
        {
            // The plugin throws for "boom": the answer has Result false, the exception's message
            // and the request's user name.
            LoginResponseMessage login = new LoginResponseMessage(Ask(new LoginRequestMessage { Username = "boom", Domain = "dom" }, MessageType.LoginRequest));
            Assert.Equal((false, "plugin failed for boom", "boom"), (login.Result, login.Message, login.Username));
            FetchOfflineOTPResponseMessage offline = new FetchOfflineOTPResponseMessage(Ask(new FetchOfflineOTPRequestMessage { Username = "boom" }, MessageType.FetchOfflineOTPRequest));
            Assert.Equal((false, "plugin failed for boom"), (offline.Result, offline.Message));
            // A fresh connection still gets Hello, so the service is still running after the
            // exceptions.
            Assert.Equal((byte)MessageType.Hello, (byte)Ask(new EmptyMessage(), MessageType.Hello).MessageType);
        }

        [Fact]
        public void PushIsRefusedWhileTheStateBitIsOffAndWaitsForTheDecisionWhenOn()
        {
            PushNotificationRequestMessage Push(string user, CallReason operation) => new PushNotificationRequestMessage { Username = user, Domain = "dom", Password = "pw", AdminORName = "", Operation = operation };

            // While the plugin's state lacks the push bit, the request is refused with Result and
            // Wait both false.
            PushNotificationResponseMessage refused = new PushNotificationResponseMessage(Ask(Push("alice", CallReason.Start), MessageType.PushNotificationRequest));
            Assert.Equal((false, false), (refused.Result, refused.Wait));

            // The plugin's state setting is named after its upper-cased GUID; the default states
            // with the push bit added let push requests through.
            Core.Settings.s_settings.SetSetting(PipeTestPlugin.Id.ToString().ToUpper(), PluginLoader.m_defaultPluginStates | PluginLoader.PushNotificationState);
            dynamic started = Ask(Push("alice", CallReason.Start), MessageType.PushNotificationRequest);
            // The message "push 1" shows that Start reaches the plugin as operation 1.
            Assert.Equal((true, false, (byte)CallReason.Start, "push 1"), ((bool)started.Result, (bool)started.Wait, (byte)started.Operation, (string)started.Message));
            PushNotificationResponseMessage pending = new PushNotificationResponseMessage(Ask(Push("pending", CallReason.GetResultIfReady), MessageType.PushNotificationRequest));
            // The plugin's Code -1 for "pending" becomes Wait true with Result false.
            Assert.Equal((false, true), (pending.Result, pending.Wait));
        }
    }

    /// <summary>The service through its pipe with the two-factor plugin of the install folder, against the authentication-server stand-in.</summary>
    public class ServiceEndToEndTests : IClassFixture<AuthServers>, IDisposable
    {
        private readonly RegistrySnapshot m_registry = new RegistrySnapshot();
        private readonly Service.Impl.Service m_service;

        public ServiceEndToEndTests()
        {
            // Writes the same settings as PluginTests, after the registry snapshot field has been
            // created.
            PluginTests.Configure();
            // Codes fetched by an earlier run would hold the next fetch back.
            Registry.LocalMachine.DeleteSubKeyTree(PluginTests.PluginKey + @"\User_Cache", false);
            Registry.LocalMachine.DeleteSubKeyTree(PluginTests.PluginKey + @"\Emergency_Token", false);
            DeleteOfflineCodes();
            // Uses the plugins in the bin folder under the authentication server's root instead of
            // a copied test assembly.
            m_service = ServiceTests.StartService(Path.Combine(AuthServerProcess.Root, "bin"));
        }

        public void Dispose()
        {
            m_service.Stop();
            m_registry.Dispose();
            DeleteOfflineCodes();
        }

        private static void DeleteOfflineCodes()
        {
            // Where the plugin puts them: the application base with "Offline" appended as text.
            string offline = AppDomain.CurrentDomain.BaseDirectory + "Offline";
            if (Directory.Exists(offline))
                Directory.Delete(offline, true);
        }

        private static dynamic Ask(MessageBase request, MessageType type) => ServiceTests.Ask(request, type);

        [Fact]
        public void LoginIsAcceptedWithTheCodeAndRefusedWithAWrongOne()
        {
            string code = Codes.Totp(Codes.AliceSecret);
            LoginResponseMessage accepted = new LoginResponseMessage(Ask(new LoginRequestMessage { Username = "alice", Domain = "DOM", Password = "pw", Otp = code, AdminORName = "" }, MessageType.LoginRequest));
            Assert.True(accepted.Result, accepted.Message);
            // With the real plugin the names come back as they were sent.
            Assert.Equal(("alice", "DOM"), (accepted.Username, accepted.Domain));
            LoginResponseMessage refused = new LoginResponseMessage(Ask(new LoginRequestMessage { Username = "alice", Domain = "DOM", Password = "pw", Otp = code == "000000" ? "111111" : "000000", AdminORName = "" }, MessageType.LoginRequest));
            Assert.False(refused.Result);
            Assert.Contains("401", refused.Message);
        }

        [Fact]
        public void OfflineAndEmergencyCodesAreFetched()
        {
            Plugin.TwoFactorAuth.Settings.Store.Auth_OfflineEnabled = true;
            // The plugin fetches in the background: its answer says little, the codes it stores say it all.
            Assert.Equal((byte)MessageType.FetchOfflineOTPResponse, (byte)Ask(new FetchOfflineOTPRequestMessage { Username = "alice", Domain = "DOM", Password = "pw" }, MessageType.FetchOfflineOTPRequest).MessageType);
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory + "Offline", "DOM", "alice");
            PluginTests.WaitFor(() => Directory.Exists(folder) && Directory.GetFiles(folder, "*.otp").Length == 1, "the offline code file");

            // bob's emergency codes appear under his upper-cased registry key, in a value named
            // after today's UTC date as yyMMdd.
            Assert.Equal((byte)MessageType.EmergencyTokenResponse, (byte)Ask(new EmergencyTokenRequestMessage { Username = "bob", Domain = "DOM", Password = "pw" }, MessageType.EmergencyTokenRequest).MessageType);
            string key = PluginTests.PluginKey + @"\Emergency_Token\DOM\BOB";
            PluginTests.WaitFor(() => RegistrySnapshot.Value(key, DateTime.UtcNow.ToString("yyMMdd")) != null, "the emergency codes");
        }

        [Fact]
        public void TokenInfoAndExemptOnlyQuery()
        {
            // A full token-info query for alice reports her as not exempt.
            Assert.False((bool)Ask(new TokenInfoRequestMessage { Username = "alice", Domain = "DOM" }, MessageType.TokenInfoRequest).Exempt);
            Plugin.TwoFactorAuth.Settings.Store.EU_UserList = new[] { @"DOM\eve" };
            Assert.True((bool)Ask(new TokenInfoRequestMessage { Username = "eve", Domain = "DOM", ExemptOnly = true }, MessageType.TokenInfoRequest).Exempt);
            Assert.False((bool)Ask(new TokenInfoRequestMessage { Username = "alice", Domain = "DOM", ExemptOnly = true }, MessageType.TokenInfoRequest).Exempt);
        }

        [Fact]
        public void PushStartThenPollReachesTheDecision()
        {
            // The same GUID as in PluginKey, upper-cased, turns on the push bit for the two-factor
            // plugin.
            Core.Settings.s_settings.SetSetting("27C65014-B660-4141-B9C4-9D35CFE99AE5", PluginLoader.m_defaultPluginStates | PluginLoader.PushNotificationState);
            PushNotificationResponseMessage Push(CallReason operation) => new PushNotificationResponseMessage(Ask(new PushNotificationRequestMessage { Username = "alice", Domain = "DOM", Password = "pw", AdminORName = "", Operation = operation }, MessageType.PushNotificationRequest));

            Assert.True(Push(CallReason.Start).Result);
            PushNotificationResponseMessage result = Push(CallReason.GetResultIfReady);
            Assert.True(result.Wait);
            // Polls up to 100 times, 200 ms apart, until the answer no longer asks to wait.
            for (int i = 0; i < 100 && (result = Push(CallReason.GetResultIfReady)).Wait; i++)
                Thread.Sleep(200);
            Assert.True(result.Result);
        }
    }
}
