/*
 * Runs the agent's request loop. Start loads the plugins, calls Starting on each and starts a
 * listener thread that gives every connection its own thread running Serve. Serve reads requests
 * and writes back what Answer builds, and Answer reaches the plugins through Call, which asks the
 * plugins of one interface in order. Stop ends the threads by disposing their pipes and then calls
 * Stopping on each plugin. Stop and the threads share m_clients, under its lock, and m_running.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using DalriMex.Core;
using DalriMex.Core.Messages;
using DalriMex.Protocol;
using DalriMex.Shared.Interfaces;
using DalriMex.Shared.Logging;
using DalriMex.Shared.Types;
using log4net;

namespace DalriMex.Service.Impl
{
    /// <summary>
    /// The agent's service: loads the plugins and answers the credential provider's requests on
    /// the named pipe of DalriMex.Protocol, one thread per connected client. Every request is a
    /// bag whose MessageType says what it is; Hello is answered with Hello, a bag of an unknown
    /// type (or one missing a member) with Unknown, and Disconnect closes the connection
    /// without an answer.
    /// </summary>
    public class Service
    {
        private static readonly ILog m_logger = LogManager.GetLogger("DalriMex.Service");

        /// <summary>
        /// Maps each client thread to the pipe it serves. Stop disposes these pipes to end reads in
        /// progress, and Listen, Serve and Stop all take this lock before using the map.
        /// </summary>
        private readonly Dictionary<Thread, NamedPipeServerStream> m_clients = new Dictionary<Thread, NamedPipeServerStream>();
        private List<IPluginBase> m_plugins = new List<IPluginBase>();
        /// <summary>
        /// The pipe instance waiting for the next client; Listen replaces it after each connection.
        /// </summary>
        private NamedPipeServerStream m_waiting;
        private Thread m_listener;
        /// <summary>
        /// Volatile, so the threads see Stop clear it without taking a lock.
        /// </summary>
        private volatile bool m_running;

        public string[] PluginDirectories { get; private set; }

        public Service()
        {
            Logging.Init();
            PluginDirectories = Core.Settings.Get.PluginDirectories;
        }

        public void Start()
        {
            m_plugins = PluginLoader.LoadPlugins(PluginDirectories);
            foreach (IPluginBase plugin in m_plugins)
            {
                try
                {
                    // A plugin whose Starting throws is only logged: it stays in m_plugins and
                    // still receives requests.
                    plugin.Starting();
                }
                catch (Exception ex)
                {
                    m_logger.ErrorFormat("{0} failed to start: {1}", plugin.Name, ex);
                }
            }
            // Created here, so a pipe that another service already holds fails the start.
            m_waiting = NewPipe();
            m_running = true;
            m_listener = new Thread(Listen) { IsBackground = true, Name = "Pipe listener" };
            m_listener.Start();
            m_logger.InfoFormat("Service started with {0} plugin(s), serving pipe {1}", m_plugins.Count, MessageSerializer.PipeName);
        }

        public void Stop()
        {
            m_running = false;
            List<Thread> threads;
            lock (m_clients)
            {
                // Disposing the waiting pipe makes the listener's WaitForConnection throw, and
                // disposing client pipes ends their reads; m_running is already false, so neither
                // is logged as an error.
                m_waiting.Dispose();
                foreach (NamedPipeServerStream pipe in m_clients.Values)
                    pipe.Dispose();
                threads = m_clients.Keys.ToList();
            }
            threads.Add(m_listener);
            // Each thread gets up to one second, one after another, so stopping can take about a
            // second per unfinished thread; threads still running then are aborted.
            foreach (Thread thread in threads.Where(t => !t.Join(1000)))
                thread.Abort();
            foreach (IPluginBase plugin in m_plugins)
            {
                try
                {
                    // Plugins are stopped only after every client thread has been joined or
                    // aborted.
                    plugin.Stopping();
                }
                catch (Exception ex)
                {
                    m_logger.ErrorFormat("{0} failed to stop: {1}", plugin.Name, ex);
                }
            }
            m_logger.Info("Service stopped");
        }

        private static NamedPipeServerStream NewPipe()
        {
            // MaxAllowedServerInstances lets a new instance be created for the next client while
            // earlier ones are still connected.
            return new NamedPipeServerStream(MessageSerializer.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
        }

        private void Listen()
        {
            try
            {
                while (m_running)
                {
                    NamedPipeServerStream pipe = m_waiting;
                    pipe.WaitForConnection();
                    lock (m_clients)
                    {
                        // Stop may have run while WaitForConnection was returning; it has then
                        // disposed this very pipe, because m_waiting changes only inside this
                        // lock, so no client thread is started.
                        if (!m_running)
                            return;
                        Thread client = new Thread(() => Serve(pipe)) { IsBackground = true, Name = "Pipe client" };
                        // The entry is added before the thread starts, so the Remove in Serve's
                        // finally cannot run before the entry exists.
                        m_clients.Add(client, pipe);
                        client.Start();
                        // Replaced inside the lock, so Stop always disposes the instance that
                        // Listen waits on next.
                        m_waiting = NewPipe();
                    }
                }
            }
            catch (Exception ex)
            {
                if (m_running)
                    m_logger.ErrorFormat("The pipe listener ended: {0}", ex);
            }
        }

        private void Serve(NamedPipeServerStream pipe)
        {
            try
            {
                // The loop ends when the client closes the pipe between messages (Read returns
                // null), when it sends Disconnect, or when the service stops.
                for (ExpandoObject request; m_running && (request = MessageSerializer.Read(pipe)) != null;)
                {
                    ((IDictionary<string, object>)request).TryGetValue("MessageType", out object type);
                    // Only a byte MessageType is recognized; a missing member or a value of
                    // another type, such as an int, counts as Unknown.
                    MessageType kind = type is byte b ? (MessageType)b : MessageType.Unknown;
                    if (kind == MessageType.Disconnect)
                        break;
                    MessageSerializer.Write(pipe, Answer(kind, request));
                }
            }
            catch (Exception ex)
            {
                if (m_running)
                    m_logger.ErrorFormat("Client connection failed: {0}", ex.Message);
            }
            finally
            {
                // Runs however the loop ended, so every connection's pipe is closed and its entry
                // leaves m_clients; during Stop this waits until Stop releases the lock.
                pipe.Dispose();
                lock (m_clients)
                    m_clients.Remove(Thread.CurrentThread);
            }
        }

        private ExpandoObject Answer(MessageType kind, dynamic request)
        {
            m_logger.DebugFormat("Request: {0}", kind);
            try
            {
                // A kind without a case here, Unknown included, falls through to the Unknown
                // answer at the end.
                switch (kind)
                {
                    case MessageType.Hello:
                        return (ExpandoObject)new EmptyMessage(MessageType.Hello).ToExpando();
                    case MessageType.LoginRequest:
                        return Login(new LoginRequestMessage(request));
                    case MessageType.FetchOfflineOTPRequest:
                        {
                            FetchOfflineOTPRequestMessage req = new FetchOfflineOTPRequestMessage(request);
                            FetchTokensInfo info = new FetchTokensInfo { Username = req.Username, Domain = req.Domain, Password = req.Password };
                            BooleanResult result = Call<IPluginFetchTokens>(p => p.FetchTokens(info, new FetchTokensActivityInfo()));
                            return (ExpandoObject)new FetchOfflineOTPResponseMessage { Username = req.Username, Domain = req.Domain, Result = result.Success, Message = result.Message }.ToExpando();
                        }
                    case MessageType.EmergencyTokenRequest:
                        {
                            EmergencyTokenRequestMessage req = new EmergencyTokenRequestMessage(request);
                            FetchTokensInfo info = new FetchTokensInfo { Username = req.Username, Domain = req.Domain, Password = req.Password };
                            BooleanResult result = Call<IPluginFetchTokens>(p => p.FetchEmergencyToken(info, new FetchTokensActivityInfo()));
                            return (ExpandoObject)new EmergencyTokenResponseMessage { Username = req.Username, Domain = req.Domain, Result = result.Success, Message = result.Message }.ToExpando();
                        }
                    case MessageType.TokenInfoRequest:
                        {
                            TokenInfoRequestMessage req = new TokenInfoRequestMessage(request);
                            TokenInfo info = new TokenInfo { Username = req.Username, Domain = req.Domain, ExemptOnly = req.ExemptOnly };
                            BooleanResult result = Call<IPluginFetchTokens>(p => p.GetTokenInfo(info, new TokenInfoActivityInfo()));
                            // Exempt is the inverse of the plugins' result, so when no plugin
                            // takes the request, Call fails and the user is reported as exempt.
                            dynamic answer = new TokenInfoResponseMessage { Username = req.Username, Domain = req.Domain, ExemptOnly = req.ExemptOnly, Exempt = !result.Success }.ToExpando();
                            // Message is set on the bag itself after ToExpando, so the answer
                            // carries the plugin's message.
                            answer.Message = result.Message;
                            return answer;
                        }
                    case MessageType.PushNotificationRequest:
                        {
                            PushNotificationRequestMessage req = new PushNotificationRequestMessage(request);
                            PushNotificationInfo info = new PushNotificationInfo { Username = req.Username, Domain = req.Domain, Password = req.Password, AdminORName = req.AdminORName, Operation = (byte)req.Operation };
                            // Only plugins whose state has bit 0x40 take part. The default state
                            // gives 0x0F & 0x40 = 0, so a plugin with no stored state is skipped.
                            BooleanResult result = Call<IPluginPushNotification>(p => p.HandlePushNotification(info, new PushNotificationActivityInfo()), PluginLoader.PushNotificationState);
                            dynamic answer = new PushNotificationResponseMessage { Username = req.Username, Domain = req.Domain, AdminORName = req.AdminORName, Operation = req.Operation, Result = result.Success, Wait = result.Code == -1 }.ToExpando();
                            answer.Message = result.Message;
                            return answer;
                        }
                }
            }
            catch (Exception ex)
            {
                // Call catches plugin exceptions, so an exception that reaches this handler came
                // from reading the request's members or from building the answer.
                m_logger.ErrorFormat("Malformed {0} request: {1}", kind, ex.Message);
            }
            return (ExpandoObject)new EmptyMessage(MessageType.Unknown).ToExpando();
        }

        private ExpandoObject Login(LoginRequestMessage request)
        {
            SessionProperties properties = new SessionProperties();
            properties.AddTrackedSingle(new UserInformation { Username = request.Username, Domain = request.Domain, Password = request.Password, FortiTokenOTP = request.Otp, AdminORName = request.AdminORName });
            BooleanResult result = Call<IPluginAuthentication>(p => p.AuthenticateUser(properties));
            // The answer's Username and Domain are read back from the session properties after the
            // plugins ran, not copied from the request.
            UserInformation user = properties.GetTrackedSingle<UserInformation>();
            return (ExpandoObject)new LoginResponseMessage { Username = user.Username, Domain = user.Domain, Result = result.Success, Message = result.Message }.ToExpando();
        }

        /// <summary>
        /// Asks every plugin of the kind whose state has the given bits, until one fails. A
        /// plugin's exception is a failure carrying its message; no such plugin is a failure too.
        /// </summary>
        private BooleanResult Call<T>(Func<T, BooleanResult> call, int stateBits = 0) where T : IPluginBase
        {
            // Returned unchanged when no loaded plugin is of this kind or has the state bits.
            BooleanResult result = new BooleanResult { Success = false, Message = "No plugin handles this request" };
            // With the default stateBits of 0, (state & 0) == 0 holds for every plugin, so all
            // plugins of the kind are asked; each plugin's state is read from the settings again
            // on every call.
            foreach (T plugin in m_plugins.OfType<T>().Where(p => (PluginLoader.GetPluginState(p) & stateBits) == stateBits))
            {
                try
                {
                    result = call(plugin);
                }
                catch (Exception ex)
                {
                    m_logger.ErrorFormat("{0} failed: {1}", plugin.Name, ex);
                    return new BooleanResult { Success = false, Message = ex.Message };
                }
                // The last result obtained is returned. With plugins A and B, if A succeeds and B
                // fails the caller gets B's failure, and if both succeed it gets B's success and
                // message.
                if (!result.Success)
                    break;
            }
            return result;
        }
    }
}
