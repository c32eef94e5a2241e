/*
 * Sends authentication requests to one or more servers over SSL streams, such as OTP checks,
 * counter updates, offline and emergency tokens, token info and push approval. The request line
 * comes from a static table indexed by request type, and the JSON body is built from a UserObj.
 * Synchronous calls go from Retries through TriesHelper, which runs HelperAPIRequest under a
 * TimedExecute so that it opens a stream, writes through SslAction and reads the reply. Async
 * calls go from TriesHelperAsync to APIRequestAsync, which opens the stream first and hands it to
 * HelperAPIRequest. Push approval is split: StartPushNotification sends the request and parks the
 * read in a static PushHelper, and PushNotificationResult later collects the outcome for the same
 * user.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Text;
using Newtonsoft.Json;
using System.Threading.Tasks;
using DalriMex.Shared;
using DalriMex.Shared.Types;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using System.Threading;

namespace DalriMex.RestAPI
{
    public partial class RestAPIAuth : RestAPIBase
    {
        /// <summary>
        /// Prefixed to every log line; an empty tag also makes Mode() return 1, which changes
        /// registry keys and push allow-on-fail handling.
        /// </summary>
        private string m_tag;
        /// <summary>
        /// Per-attempt limit, multiplied by 1000 before it is handed to TimedExecute.
        /// </summary>
        private int m_timeout;
        /// <summary>
        /// Retries after the first try, so 2 gives three passes; TriesHelper clamps a negative
        /// value to 0.
        /// </summary>
        private int m_nretries;
        /// <summary>
        /// When true, an unreachable destination on FIRST_API or REALMAUTH yields the
        /// override-unavailable code instead of a plain error.
        /// </summary>
        private bool m_allow_on_fail;

        /// <summary>
        /// Shared by every instance; -1 until set, and only read at construction, where it is
        /// handed to the base constructor.
        /// </summary>
        private static int m_PreferredServer_s = -1;
        private static readonly object m_PreferredServerLock_s = new object();

        /// <summary>
        /// Parameters for one request; the constructor overload chosen fixes m_reqType and so the
        /// endpoint, the JSON fields and whether the call is async.
        /// </summary>
        public class UserObj
        {
            public APIRequestType m_reqType;
            public string m_username;
            public string m_password;
            public string m_otp;
            public string m_counter;
            public string m_realm;
            public string m_salt;
            public string m_start;
            public bool m_hasPostAction;
            public bool m_asyncMode;
            public string m_adminoverride;
            /// <summary>
            /// Set by TriesHelperAsync just before sending, so every server contacted for one
            /// request gets the same request time.
            /// </summary>
            public DateTime m_requestUTC;
            /// <summary>
            /// Stays -1 for non-push requests; PushHelper.GetResult casts it to PushOperation to
            /// decide how to answer.
            /// </summary>
            public int m_push_operation = -1;
            /// <summary>
            /// With a stream supplied, a non-null callback makes HelperAPIRequest read the reply
            /// through ReadHTTPResponseAsync; a null callback in async mode means send-and-forget.
            /// </summary>
            public ResponseCallbackFunction m_callback;
            public Object m_callbackObject;
            public InfoCallbackFunction m_infoCallback;
            /// <summary>
            /// GetOfflineTokens sets this so the same request can be run again with this object.
            /// </summary>
            public PostActionFunction m_postAction;

            public delegate Object InfoCallbackFunction(Object callbackObject);
            public delegate Object PostActionFunction(Object callbackObject);
            public delegate bool ResponseCallbackFunction(RestMessage response, UserObj user, int nServer);

            public UserObj(int push_operation, string username, string realm, string password, string adminoverride)
            {
                m_reqType = APIRequestType.PUSH;
                m_username = username;
                m_realm = realm;
                m_password = password;
                m_adminoverride = adminoverride;
                m_push_operation = push_operation;
            }
            public UserObj(string username, string password, string otp, string realm)
            {
                // A null realm selects FIRST_API, otherwise REALMAUTH; both write the same JSON
                // fields and differ only in the table row their type selects.
                m_reqType = realm == null ? APIRequestType.FIRST_API : APIRequestType.REALMAUTH;
                m_username = username;
                m_password = password;
                m_realm = realm;
                m_otp = otp;
            }
            public UserObj(string username, string realm, ulong counter)
            {
                m_reqType = APIRequestType.UPDATE_COUNTER;
                m_username = username;
                m_realm = realm;
                // Kept as its decimal text, so "hotp_last_count" is sent as a JSON string, for
                // example "42" rather than 42.
                m_counter = counter.ToString();
            }
            public UserObj(string username, string realm, string salt, InfoCallbackFunction infoCallback)
            {
                m_reqType = APIRequestType.GET_OFFLINE_TOKENS;
                m_username = username;
                m_realm = realm;
                m_salt = salt;
                // WriteUserJSON calls this with m_callbackObject to get the "start" value; no
                // constructor sets m_callbackObject, so it is null unless assigned afterwards.
                m_infoCallback = infoCallback;
            }
            public UserObj(string username, string realm, ResponseCallbackFunction callback)
            {
                m_reqType = APIRequestType.TOKEN_INFO;
                // TOKEN_INFO is the only type that TriesHelperAsync sends to every server rather
                // than just the first in order.
                m_asyncMode = true;
                m_callback = callback;
                m_username = username;
                m_realm = realm;
            }
            public UserObj(string username, string realm, string salt, ResponseCallbackFunction callback, string start = "")
            {
                m_reqType = APIRequestType.EMERGENCY_TOKEN;
                m_asyncMode = true;
                m_callback = callback;
                m_username = username;
                m_realm = realm;
                m_salt = salt;
                // The default empty start leaves "start_at" out of the body.
                m_start = start;
            }


        }

        /// <summary>
        /// Tracks the single outstanding push read; m_lock guards the fields, and IsCorrectUser
        /// ties results to the request they belong to so that stale results are dropped.
        /// </summary>
        public class PushHelper
        {
            object m_lock = new object();
            private UserObj m_user = null;
            private CancellationTokenSource m_userCancellation = null;
            private Task<int> m_task = null;
            SslHelper m_sslHelper = null;


            /// <summary>
            /// Returns a new non-null object while a stream is held and null otherwise; callers
            /// only test it against null.
            /// </summary>
            public object HasSsl()
            {
                if(m_sslHelper!=null)
               {
                   return new object();
               }
               return null;
            }

            /// <summary>
            /// Disposes the read task and stream, swallowing errors such as disposing a task that
            /// has not finished, then resets every field. It takes no lock, so callers invoke it
            /// while holding m_lock.
            /// </summary>
            private void HardCleanup()
            {
                if (m_task != null)
                {
                    try
                   {
                   m_task.Dispose();
                   }catch ( Exception ex)
                   {
                   }
                }
                m_task = null;
                if ( m_sslHelper!=null)
                {
                    try
                   {
                   m_sslHelper.Dispose();
                   }catch ( Exception ex)
                   {
                   }
                }
                m_sslHelper = null;
                m_userCancellation = null;
                m_user = null;
                m_result = -1;
                m_result_message = "";

            }
            /// <summary>
            /// True only while a read is still running; a missing or finished task is cleaned up at
            /// once.
            /// </summary>
            private bool HasTask_CleanupIfNot()
            {
                if (m_task == null || m_task.IsCompleted)
                {
                    HardCleanup();
                    return false;
                }
                return true;
            }
            /// <summary>
            /// Cancels a running read, which fires the SetTask registration that disposes the
            /// stream, then polls for completion with sleeps of 0, 10, 20, 30 and 40 ms. That is at
            /// most about 100 ms before the hard cleanup runs regardless.
            /// </summary>
            private void CleanupHelper()
            {
                if ( m_task != null && !m_task.IsCompleted && m_userCancellation != null)
                {
                   try
                   {
                    m_userCancellation.Cancel();
                    System.Threading.Thread.Sleep(1);
                   }catch ( Exception ex)
                   {
                   }
                }
                for (int x = 0; x < 5; x++)
                {
                    if (!HasTask_CleanupIfNot())
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(x * 10);
                }
                HardCleanup();
            }
            public void Cleanup()
            {
                lock (m_lock)
                {
                    CleanupHelper();
                }
            }
            public void SetUser(UserObj user)
            {
                lock (m_lock)
                {
                    m_user = user;
                }
            }
            /// <summary>
            /// Starts an async read on the request's stream with a fresh token and returns the task
            /// for the caller to await. Cancelling the token disposes the stream and task so the
            /// pending read ends.
            /// </summary>
            public Task<int> SetTask(UserObj user, SslHelper sslHelper, byte[] buffer)
            {
                lock (m_lock)
                {
                    m_user = user;
                    m_sslHelper = sslHelper;
                    m_userCancellation = new CancellationTokenSource();
                    m_task = m_sslHelper.sslstream.ReadAsync(buffer, 0, buffer.Length, m_userCancellation.Token);
                    // Cancel() runs this callback on the cancelling thread; from CleanupHelper
                    // that thread already holds m_lock, which Monitor allows to re-enter.
                    m_userCancellation.Token.Register(() =>
                    {
                        try
                        {
                            if (m_sslHelper != null)
                            {
                                m_sslHelper.Dispose();
                            }
                        }
                        catch(Exception ex)
                        {
                        }
                        m_sslHelper = null;
                        try
                        {
                          if (m_task != null)
                          {
                            m_task.Dispose();
                          }
                        }
                        catch(Exception ex)
                        {
                        }
                        m_task = null;
                    });
                    return m_task;
                }
            }
            /// <summary>
            /// Matches on username, realm, admin override and request type, but not password or
            /// push operation, so a Start object and a later WaitAndStop object for the same user
            /// match each other.
            /// </summary>
            public bool IsCorrectUser(UserObj user)
            {
                if (m_user == null || user == null
                    || m_user.m_username != user.m_username || m_user.m_realm != user.m_realm
                    || m_user.m_adminoverride != user.m_adminoverride || m_user.m_reqType != user.m_reqType)
                {
                    return false;
                }
                return true;
            }
            /// <summary>
            /// -1 means no outcome yet, 1 means success, 2 means success with the
            /// override-unavailable code, and any other value means failure with m_result_message.
            /// </summary>
            int m_result = -1;
            string m_result_message = "";
            public void SetResult(UserObj user, int nResult = 1, string message = "")
            {
                lock (m_lock)
                {
                    if (IsCorrectUser(user))
                    {
                        m_result = nResult;
                        m_result_message = message;
                    }
                }
            }
            /// <summary>
            /// A Start user gets success at once and a pending WaitAndStop gets Code -1. A finished
            /// WaitAndStop gets the stored result once. Example: after SetResult(u, 2, "m"),
            /// GetResult(u) returns Success true, the override code and "m". HardCleanup then
            /// clears m_user, so the next call fails the user check and returns Success false, Code
            /// 0.
            /// </summary>
            public DalriMex.Shared.Types.BooleanResult GetResult(UserObj user)
            {
                DalriMex.Shared.Types.BooleanResult ret;
                lock (m_lock)
                {
                    ret = new DalriMex.Shared.Types.BooleanResult();
                    ret.Success = false;
                    ret.Code = 0;
                    if (!IsCorrectUser(user))
                    {
                        return ret;
                    }
                    switch ((PushOperation)user.m_push_operation)
                    {
                        case PushOperation.Start:
                            ret.Success = true;
                            return ret;
                        case PushOperation.WaitAndStop:
                            switch (m_result)
                            {
                                case -1:
                                    ret.Code = -1;
                                    // Nothing has been stored yet, so state is kept and the caller
                                    // may poll again.
                                    return ret;
                                case 1:
                                    ret.Success = true;
                                    break;
                                case 2:
                                    ret.Success = true;
                                    ret.Code = (int)RestMessage.ResultCode.RESTMSG_RESULT_CODE_OVERRIDE_UNAVAILABLE; // PASSTHROUGH CODE
                                    ret.Message = m_result_message;
                                    break;
                                default:
                                    ret.Message = m_result_message;
                                    break;
                            }
                            // The outcome is consumed: the stream and task are released and the
                            // user cleared.
                            HardCleanup();
                            return ret;

                    }
                    // Any other operation cancels the pending read and clears all state.
                    CleanupHelper();
                    ret.Success = true;
                    return ret;

                }
            }
        }

        /// <summary>
        /// Indexed by the numeric value of APIRequestType, so entries must stay in the enum's
        /// order. Item1 is the path and Item2 the HTTP method. The GET path's {0} and {1} are
        /// filled by ProcessUri.
        /// </summary>
        public static readonly ReadOnlyCollection<(string Item1, string Item2)> m_arrAPI_s = new ReadOnlyCollection<(string, string)>(new (string Item1, string Item2)[] { ("/api/v1/auth/", "POST"), ("/api/v1/offlineotp/", "POST"), ("/api/v1/offlinehotpupdate/", "POST"), ("/api/v1/pushauth/?format=json", "POST"), ("/api/v1/userfortitokenpolicy/?username={0}&realm={1}", "GET"), ("/api/v1/realmauth/", "POST"), ("/api/v1/emergencytoken/", "POST") });

        /// <summary>
        /// Checks only that the value falls inside the table's range; the enum name it returns is
        /// used as the label in logs.
        /// </summary>
        public static string CheckAPIRequest(APIRequestType type, bool bThrowException = true)
        {
            if ((int)type >= 0 && (int)type < m_arrAPI_s.Count)
            {
                return type.ToString();
            }
            if (bThrowException)
            {
                throw new InvalidProgramException("Unhandled APIRequestType");
            }
            return null;
        }
        /// <summary>
        /// Only POST rows carry a JSON body; an out-of-range type throws here.
        /// </summary>
        public static bool NeedsContent(APIRequestType type)
        {
            CheckAPIRequest(type);
            var t = m_arrAPI_s[(int)type];
            return t.Item2 == "POST";
        }
        /// <summary>
        /// Read without the lock; a single int read cannot tear.
        /// </summary>
        public static int GetPreferredServer()
        {
            return m_PreferredServer_s;
        }
        public static void SetPreferredServer(int server)
        {
            lock (m_PreferredServerLock_s)
            {
                m_PreferredServer_s = server;
            }
        }
        /// <summary>
        /// The preferred server is read once here and handed to the base constructor, so later
        /// SetPreferredServer calls do not affect existing instances. A blank tag becomes empty,
        /// which makes Mode() return 1.
        /// </summary>
        public RestAPIAuth(string tag, string hostname, string host, string admin, int nretries, int timeout, bool allow_on_fail, string key, bool verifyCert, X509Certificate2 cacert, bool offlineEnabled = false, bool bAllowLogging = true)
            : base(tag, hostname, host, admin, key, verifyCert, cacert, offlineEnabled, bAllowLogging, m_PreferredServer_s)
        {
            if (string.IsNullOrWhiteSpace(tag))
            {
                tag = string.Empty;
            }
            m_tag = tag;
            m_nretries = nretries;
            m_timeout = timeout;
            m_allow_on_fail = allow_on_fail;
        }
        /// <summary>
        /// GET types return an empty body, giving a content length of 0. Otherwise "username" is
        /// always written first, then type-specific fields. Example: REALMAUTH with password "p",
        /// no OTP and realm "r" gives {"username":"u","password":"p","realm":"r"}.
        /// </summary>
        private string WriteUserJSON(UserObj user)
        {
            if (!NeedsContent(user.m_reqType))
            {
                return "";
            }
            string ret = null;
            StringBuilder sb = new StringBuilder();
            using (var jw = new JsonTextWriter(new StringWriter(sb)))
            {
                jw.WriteStartObject();
                jw.WritePropertyName("username");
                jw.WriteValue(user.m_username);

                switch (user.m_reqType)
                {
                    case APIRequestType.PUSH:
                        if (!string.IsNullOrEmpty(user.m_realm))
                        {
                            jw.WritePropertyName("realm");
                            jw.WriteValue(user.m_realm);
                        }
                        // IsTfaSupported reads the registry on each call; "tfa" and the password
                        // are sent only when an API version value is present.
                        if (IsTfaSupported())
                        {
                            jw.WritePropertyName("tfa");
                            jw.WriteValue("");
                            jw.WritePropertyName("password");
                            jw.WriteValue(user.m_password);
                        }
                        // Left out when the registry template expands to an empty text.
                        string userAgentType = GetUserAgent(user.m_realm);
                        if (!string.IsNullOrEmpty(userAgentType))
                        {
                            jw.WritePropertyName("user_agent");
                            jw.WriteValue(userAgentType);
                        }
                        break;

                    case APIRequestType.FIRST_API:
                    case APIRequestType.REALMAUTH:
                        if (user.m_password != null)
                        {
                            jw.WritePropertyName("password");
                            jw.WriteValue(user.m_password);
                        }
                        if (user.m_otp != null)
                        {
                            jw.WritePropertyName("token_code");
                            jw.WriteValue(user.m_otp);
                        }
                        if (!string.IsNullOrEmpty(user.m_realm))
                        {
                            jw.WritePropertyName("realm");
                            jw.WriteValue(user.m_realm);
                        }
                        break;
                    case APIRequestType.UPDATE_COUNTER:
                        if (!string.IsNullOrEmpty(user.m_realm))
                        {
                            jw.WritePropertyName("realm");
                            jw.WriteValue(user.m_realm);
                        }
                        jw.WritePropertyName("hotp_last_count");
                        jw.WriteValue(user.m_counter);
                        break;
                    case APIRequestType.GET_OFFLINE_TOKENS:
                        if (!string.IsNullOrEmpty(user.m_realm))
                        {
                            jw.WritePropertyName("realm");
                            jw.WriteValue(user.m_realm);
                        }
                        jw.WritePropertyName("start");
                        if (user.m_infoCallback == null)
                        {
                            // Without a callback, offline tokens are requested from 0.
                            jw.WriteValue(0UL);
                        }
                        else
                        {
                            // The callback must return a boxed ulong; any other boxed type makes
                            // this unboxing cast throw InvalidCastException.
                            jw.WriteValue((UInt64)user.m_infoCallback(user.m_callbackObject));
                        }
                        jw.WritePropertyName("salt");
                        jw.WriteValue(user.m_salt);
                        break;
                    case APIRequestType.EMERGENCY_TOKEN:
                        if (!string.IsNullOrEmpty(user.m_realm))
                        {
                            jw.WritePropertyName("realm");
                            jw.WriteValue(user.m_realm);
                        }
                        if (!string.IsNullOrEmpty(user.m_start))
                        {
                            jw.WritePropertyName("start_at");
                            jw.WriteValue(user.m_start);
                        }
                        jw.WritePropertyName("salt");
                        jw.WriteValue(user.m_salt);
                        break;

                }
                jw.WriteEndObject();
                ret = sb.ToString();
            }
            return ret;
        }

        /// <summary>
        /// Builds the request line from the table row. Example: "POST /api/v1/auth/ HTTP/1.1". POST
        /// rows return before string.Format, so their paths are never parsed as format strings. For
        /// GET, username and realm are escaped into the placeholders, so "a b" becomes "a%20b";
        /// both must be non-null because EscapeDataString rejects null.
        /// </summary>
        private string ProcessUri(UserObj user_obj)
        {
            CheckAPIRequest(user_obj.m_reqType);

            string uri = m_arrAPI_s[(int)user_obj.m_reqType].Item2 + " " + m_arrAPI_s[(int)user_obj.m_reqType].Item1 + " HTTP/1.1";
            if (m_arrAPI_s[(int)user_obj.m_reqType].Item2 == "POST")
            {
                return uri;
            }
            return string.Format(uri, Uri.EscapeDataString(user_obj.m_username), Uri.EscapeDataString(user_obj.m_realm));
        }

        /// <summary>
        /// The request line goes first; the base class appends the remaining headers for the given
        /// content length and server.
        /// </summary>
        public string WriteHttpHeaders(UserObj user_obj, int contentlen, int server)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(ProcessUri(user_obj));

            return WriteNonURIHttpHeaders(sb, contentlen, server);
        }

        /// <summary>
        /// The body is encoded before the headers so the content length counts UTF-8 bytes, not
        /// characters. The time returned is taken after writing and before Flush, and is passed on
        /// as the send time when the reply is read.
        /// </summary>
        private DateTime SslAction(UserObj user_obj, SslHelper sslHelper)
        {
            CheckAPIRequest(user_obj.m_reqType);
            byte[] content = Encoding.UTF8.GetBytes(WriteUserJSON(user_obj));

            string headers = WriteHttpHeaders(user_obj, content.Length, sslHelper.server);
            sslHelper.sslstream.Write(Encoding.ASCII.GetBytes(headers));
            sslHelper.sslstream.Write(content);
            DateTime sentUTC = DateTime.UtcNow;
            sslHelper.sslstream.Flush();
            return sentUTC;
        }

        /// <summary>
        /// The argument is a boxed (UserObj, SslHelper) tuple. A null helper means this method
        /// opens and disposes its own stream. A supplied helper is disposed here unless a callback
        /// is set, in which case it passes to ReadHTTPResponseAsync. Returns the reply, null when
        /// async, or an error RestMessage.
        /// </summary>
        private Object HelperAPIRequest(object arg)
        {
            string api_type = null;
            (UserObj user_obj, SslHelper sslHelper) args = ((UserObj user_obj, SslHelper sslHelper))arg;
            // An out-of-range type is reported as an error message, not thrown, because
            // CheckAPIRequest is called with false.
            if (args.user_obj == null || ((api_type = CheckAPIRequest(args.user_obj.m_reqType, false)) == null))
            {
                api_type = "Bad API call";
                m_logger.ErrorFormat("{0} {1}", m_tag, api_type);
                return new RestMessage() { code = (int)RestMessage.ResultCode.RESTMSG_RESULT_CODE_ERROR, content = api_type, content_length = api_type.Length };
            }

            args.user_obj.m_hasPostAction = false;
            string asyncText = args.user_obj.m_asyncMode ? " asynchronously" : "";
            if (args.sslHelper == null)
            {
                asyncText += GetCurrentTalviTra() == 1 ? " with secondary server" : "";
            }
            else
            {
                asyncText += args.sslHelper.server == 1 ? " with secondary server" : "";
            }
            if (args.user_obj.m_asyncMode && args.user_obj.m_callback == null)
            {
                asyncText += " in send-and-forget mode";
            }
            m_logger.Info(m_tag + "Calling (" + api_type + ")" + asyncText);
            try
            {
                if (args.sslHelper != null)
                {
                    DateTime sentUTC = SslAction(args.user_obj, args.sslHelper);
                    if (args.user_obj.m_callback != null)
                    {
                        ReadHTTPResponseAsync(args.sslHelper, sentUTC, args.user_obj);
                        return null;
                    }
                    else
                    {
                        // Without a callback the supplied stream ends here; in send-and-forget
                        // mode it is closed right after the request is written.
                        using (SslHelper givenSslHelper = args.sslHelper)
                        {
                            if (args.user_obj.m_asyncMode)
                            {
                                return null;
                            }
                            return ReadHTTPResponse(args.sslHelper.sslstream, sentUTC, args.user_obj, 0, null);
                        }
                    }
                }
                // Server -1 is passed when no stream is supplied, on the synchronous path.
                using (SslHelper newSslHelper = CreateSSLStream(DateTime.UtcNow, args.user_obj.m_reqType, -1))
                {
                    if (newSslHelper == null || newSslHelper.sslstream == null)
                    {
                        // A null return makes TriesHelper treat the attempt as unanswered and move
                        // on.
                        return null;
                    }
                    DateTime sentUTC = SslAction(args.user_obj, newSslHelper);
                    if (args.user_obj.m_asyncMode)
                    {
                        return null;
                    }
                    return ReadHTTPResponse(newSslHelper.sslstream, sentUTC, args.user_obj, 0, null);
                }
            }
            catch (FACDestinationUnavailableException ex1)
            {
                api_type = "OTP verification failed because the destination is unavailable";
                m_logger.ErrorFormat("{0}A destination unavailable exception occurred while opening an SSL stream: {1}", m_tag, ex1.Message);
                if (args.user_obj.m_reqType == APIRequestType.FIRST_API || args.user_obj.m_reqType == APIRequestType.REALMAUTH)
                {
                    if (m_allow_on_fail)
                    {
                        return new RestMessage() { code = (int)RestMessage.ResultCode.RESTMSG_RESULT_CODE_OVERRIDE_UNAVAILABLE, content = api_type, content_length = api_type.Length };
                    }
                }
                return new RestMessage() { code = (int)RestMessage.ResultCode.RESTMSG_RESULT_CODE_ERROR, content = api_type, content_length = api_type.Length };
            }
            catch (ThreadAbortException ex2)
            {
                return new RestMessage() { code = (int)RestMessage.ResultCode.RESTMSG_RESULT_CODE_ERROR, content = "", content_length = 0 };
            }
        }
        /// <summary>
        /// i counts from 0, so with m_nretries 2 the pass with i 2 is the last one.
        /// </summary>
        private bool IsLastTry(int i)
        {
            return i >= m_nretries;
        }
        /// <summary>
        /// 401 Unauthorized is a definite answer from the server, so, like any 2xx, it ends both
        /// loops without trying other servers.
        /// </summary>
        private bool StopTries(RestMessage response)
        {
            return response != null && (response.IsResponse2xx() || response.code == (int)RestMessage.ResultCode.RESTMSG_RESULT_CODE_UNAUTHORIZED);
        }
        /// <summary>
        /// The outer loop makes m_nretries+1 passes and the inner loop walks the servers through
        /// UseFirstTalviTra and UseNextTalviTra. With one retry and two servers that is up to four
        /// attempts. Exceptions are logged and skipped except at the last server of the last pass,
        /// where they are rethrown. Returns the last response, which may be null or a failure.
        /// </summary>
        private RestMessage TriesHelper(UserObj user_obj, string caller)
        {
            RestMessage response = null;
            // Written back to the field, so the clamp also holds for later calls.
            if (m_nretries < 0)
            {
                m_nretries = 0;
            }
            for (int i = 0; i < m_nretries + 1; i++)
            {
                UseFirstTalviTra();
                while (true)
                {
                    try
                    {
                        SslHelper sslHelper = null;
                        // A null helper makes HelperAPIRequest open its own stream for each
                        // attempt.
                        var args = (user_obj, sslHelper);
                        TimedExecute timedExecute = new TimedExecute(HelperAPIRequest, m_timeout * 1000);
                        // After an exception, response keeps the previous attempt's value, which
                        // has already failed StopTries.
                        response = (RestMessage)timedExecute.Execute(args);
                    }
                    catch (TimedExecute.TimedExecuteTimeoutException ex1)
                    {
                        m_logger.ErrorFormat("{0}TimeoutException in try {1} of {2} for {3}: {4}", m_tag, i + 1, m_nretries + 1, caller, ex1);
                        if (IsLastTry(i) && IsLastTalviTra())
                        {
                            if (user_obj.m_reqType == APIRequestType.FIRST_API || user_obj.m_reqType == APIRequestType.REALMAUTH)
                            {
                                if (m_allow_on_fail)
                                {
                                    string text = "OTP verification failed because the destination is unavailable (timeout)";
                                    // On the final timeout, the login types may still pass as
                                    // override-unavailable instead of the timeout being rethrown.
                                    return new RestMessage() { code = (int)RestMessage.ResultCode.RESTMSG_RESULT_CODE_OVERRIDE_UNAVAILABLE, content = text, content_length = text.Length };
                                }
                            }
                            throw;
                        }
                    }
                    catch (Exception ex2)
                    {
                        m_logger.ErrorFormat("{0}Exception in try {1} of {2} for {3}: {4}", m_tag, i + 1, m_nretries + 1, caller, ex2);
                        if (IsLastTry(i) && IsLastTalviTra())
                        {
                            throw;
                        }
                    }
                    if (StopTries(response))
                    {
                        return response;
                    }
                    // When no further server is left, the next outer pass starts again from the
                    // first one.
                    if (!UseNextTalviTra())
                    {
                        break;
                    }
                }
            }
            return response;
        }
        /// <summary>
        /// Being async void, exceptions cannot reach the caller, so each failure is caught and
        /// logged here. The stream is opened to the given server with the request's shared
        /// timestamp. HelperAPIRequest's return value is dropped; replies reach the caller only
        /// through m_callback.
        /// </summary>
        public async void APIRequestAsync(UserObj user_obj, int nServer)
        {
            SslHelper sslHelper = null;
            try
            {
                sslHelper = await CreateSSLStreamAsync(user_obj.m_requestUTC, user_obj.m_reqType, nServer);
            }
            catch (FACDestinationUnavailableException ex1)
            {
                sslHelper = null;
                m_logger.ErrorFormat("{0}A destination unavailable exception occurred while opening an SSL stream: {1}", m_tag, ex1.Message);
            }
            catch (Exception ex2)
            {
                m_logger.Error(m_tag + "An unexpected exception occurred while opening an SSL stream: " + ex2.Message);
                sslHelper = null;
            }
            if (sslHelper == null)
            {
                m_logger.Error(m_tag + "Cannot create SSL stream" + (nServer == 1 ? " for secondary server" : ""));
                return;
            }
            try
            {
                HelperAPIRequest((user_obj, sslHelper));
            }
            catch (Exception ex3)
            {
                // Sending failed before the stream was handed on, so it is closed here.
                m_logger.Error(m_tag + "An exception occurred while sending the request" + (nServer == 1 ? " to secondary server" : "") + ": " + ex3.Message);
                sslHelper.Dispose();
            }
        }

        /// <summary>
        /// One server gives the order {0}; two servers put the start server first, for example {1,
        /// 0}. Only TOKEN_INFO goes to every server in that order, while other types go only to the
        /// first. APIRequestAsync is not awaited, so each send continues in the background.
        /// </summary>
        private void TriesHelperAsync(UserObj user_obj, string caller)
        {
            bool only_try_first = user_obj.m_reqType != APIRequestType.TOKEN_INFO;
            int[] servers;
            if (ServerCount() < 2)
            {
                servers = new int[1] { 0 };
            }
            else
            {
                servers = GetStartTalviTra() == 1 ? new int[2] { 1, 0 } : new int[2] { 0, 1 };
            }
            user_obj.m_requestUTC = DateTime.UtcNow;
            for (int i = 0; i < servers.Length; i++)
            {
                APIRequestAsync(user_obj, servers[i]);
                if (only_try_first)
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Sends the request through the retry loop and turns its response into a result. An
        /// async request is only queued and reported as sent. A failure that escapes the loop
        /// becomes a failed result whose message names its kind.
        /// </summary>
        private DalriMex.Shared.Types.BooleanResult Retries(UserObj user_obj, string caller)
        {
            // These failure defaults remain when one of the catch blocks below ends the call.
            DalriMex.Shared.Types.BooleanResult result = new DalriMex.Shared.Types.BooleanResult() { Success = false, Code = (int)RestMessage.ResultCode.RESTMSG_RESULT_CODE_ERROR, Message = "" };
            if (user_obj.m_asyncMode)
            {
                m_logger.Info(caller + " queued asynchronously");
                TriesHelperAsync(user_obj, caller);
                result.Success = true;
                result.Code = 0;
                result.Message = caller + " sent";
                return result;
            }
            try
            {
                RestMessage response = TriesHelper(user_obj, caller);
                if (response == null)
                {
                    // A null response means no attempt produced a reply at all.
                    result.Message = "Error [OTP verification failed because no server answered]";
                }
                else
                {
                    // Success follows IsResponseSuccess, so a 401 that stopped the retries is
                    // reported as a failure with its code.
                    result.Success = response.IsResponseSuccess();
                    result.Code = response.code;
                    result.Message = response.ResponseCodeToString(true, null, null);
                }
                if (result.Success)
                    m_logger.Info(m_tag + caller + " was successful for user " + user_obj.m_username + ": " + result.Message);
                else
                    m_logger.Error(m_tag + caller + " failed for user " + user_obj.m_username + ": " + result.Message);
            }
            catch (TimedExecute.TimedExecuteTimeoutException ex1)
            {
                result.Message = "Error [OTP verification timed out: " + ex1.Message + "]";
                m_logger.ErrorFormat("{0}{1} timed out for user {2}: {3}", m_tag, caller, user_obj.m_username, ex1);
            }
            catch (IOException ex2)
            {
                result.Message = "I/O Error while validating OTP: " + ex2.Message;
                m_logger.ErrorFormat("{0}I/O exception in {1} for user {2}: {3}", m_tag, caller, user_obj.m_username, ex2);
            }
            catch (FormatException ex3)
            {
                result.Message = "Format Exception while validating OTP: " + ex3.Message;
                m_logger.ErrorFormat("{0}Format exception in {1} for user {2}: {3}", m_tag, caller, user_obj.m_username, ex3);
            }
            catch (Exception ex4)
            {
                result.Message = "Verification of user OTP raised an exception: " + ex4.Message;
                m_logger.ErrorFormat("{0}Exception in {1} for user {2}: {3}", m_tag, caller, user_obj.m_username, ex4);
            }
            return result;
        }
        public DalriMex.Shared.Types.BooleanResult VerifyOTP(UserObj user_obj)
        {
            // The caller name passed to Retries is used only in log lines and the returned
            // message.
            return Retries(user_obj, "VerifyOTP");
        }
        public DalriMex.Shared.Types.BooleanResult UpdateCounter(UserObj user_obj)
        {
            return Retries(user_obj, "UpdateCounter");
        }

        /// <summary>
        /// Runs GetOfflineTokens again with the same UserObj; stored as its m_postAction.
        /// </summary>
        private object GetOfflineTokensRepeatCallback(Object obj)
        {
            return GetOfflineTokens((UserObj)obj);
        }
        /// <summary>
        /// Async mode returns null at once and leaves the reply to the callback path. Otherwise the
        /// raw response is returned, including null when no server answered; success is logged only
        /// for the OK code.
        /// </summary>
        public RestMessage GetOfflineTokens(UserObj user_obj)
        {
            string method = FunctionName("GetOfflineTokens");
            user_obj.m_postAction = GetOfflineTokensRepeatCallback;
            if (user_obj.m_asyncMode)
            {
                m_logger.Info(method + " queued asynchronously");
                TriesHelperAsync(user_obj, method);
                return null;
            }
            else
            {
                RestMessage response = TriesHelper(user_obj, method);
                if (response != null && response.code == (int)RestMessage.ResultCode.RESTMSG_RESULT_CODE_OK)
                {
                    m_logger.Info("Offline token retrieval was successful for user " + user_obj.m_username);
                }
                else
                {
                    m_logger.Error(method + " failed during execution for user " + user_obj.m_username + (response != null ? ": " + response.ResponseCodeToString(false, null, null) : ""));
                }
                return response;
            }
        }

        /// <summary>
        /// Same flow as GetOfflineTokens, but no repeat action is set on the UserObj.
        /// </summary>
        public RestMessage GetEmergencyTokens(UserObj user_obj)
        {
            string method = FunctionName("GetEmergencyTokens");
            if (user_obj.m_asyncMode)
            {
                m_logger.Info(method + " queued asynchronously");
                TriesHelperAsync(user_obj, method);
                return null;
            }
            else
            {
                RestMessage response = TriesHelper(user_obj, method);
                if (response != null && response.code == (int)RestMessage.ResultCode.RESTMSG_RESULT_CODE_OK)
                {
                    m_logger.Info("Emergency token retrieval was successful for user " + user_obj.m_username);
                }
                else
                {
                    m_logger.Error(method + " failed during execution for user " + user_obj.m_username + (response != null ? ": " + response.ResponseCodeToString(false, null, null) : ""));
                }
                return response;
            }
        }
        /// <summary>
        /// 0 when a tag is set and 1 when it is empty; this selects the registry keys and whether
        /// push allow-on-fail applies to unreachable destinations.
        /// </summary>
        private int Mode()
        {
            if (!string.IsNullOrEmpty(m_tag)) { return 0; }
            return 1;
        }
        /// <summary>
        /// Static, so all instances share one outstanding push at a time; starting a new push
        /// cancels the previous one.
        /// </summary>
        private static PushHelper m_pushHelper = new PushHelper();
        /// <summary>
        /// Polling call: a WaitAndStop user gets Code -1 until StartPushNotification has stored an
        /// outcome for a matching user.
        /// </summary>
        public DalriMex.Shared.Types.BooleanResult PushNotificationResult(UserObj user)
        {
            return m_pushHelper.GetResult(user);
        }

        /// <summary>
        /// Runs only for a Start operation. It clears any earlier push, records the user, opens a
        /// stream to the start server, sends the request and awaits the first read through
        /// PushHelper. It then stores success, failure or an allow-on-fail outcome with SetResult.
        /// SetResult ignores the outcome if another user has been set meanwhile.
        /// </summary>
        public async void StartPushNotification(UserObj user)
        {
            if (user.m_push_operation != (int)PushOperation.Start)
            {
                return;
            }

            int r = -1;
            // The first read fills at most 1024 bytes; r is the count, and the filled prefix is
            // passed to ReadHTTPResponse.
            byte[] receivedBuffer = new byte[1024];
            bool allow_on_fail = m_allow_on_fail;
            DateTime sentUTC = DateTime.UtcNow;
            SslHelper sslHelper = null;
            try
            {
                m_pushHelper.Cleanup();
                m_pushHelper.SetUser(user);
                sslHelper = await CreateSSLStreamAsync(DateTime.UtcNow, user.m_reqType, GetStartTalviTra());
                // Returning without a result leaves the helper at -1, so WaitAndStop polls keep
                // getting Code -1.
                if (sslHelper == null || sslHelper.sslstream == null)
                {
                    return;
                }
                else
                {
                    // Another push may have replaced the user during the await; this stream is
                    // then discarded without sending.
                    if (!m_pushHelper.IsCorrectUser(user))//The request has been changed while waiting.
                    {
                        try
                        {
                            sslHelper.Dispose();
                        }
                        catch (Exception e1)
                        {
                        }
                        return;
                    }
                    else
                    {
                        try
                        {
                            m_logger.Info(string.Format("{0}Calling ({1}) asynchronously{2}", m_tag, user.m_reqType, sslHelper.server == 1 ? " with secondary server" : ""));
                            sentUTC = SslAction(user, sslHelper);
                            // From here PushHelper owns the stream and disposes it on cancel or
                            // once GetResult consumes the outcome.
                            var async = m_pushHelper.SetTask(user, sslHelper, receivedBuffer);
                            r = await async;
                            //Cancelled from outside
                            if (async.Status == TaskStatus.RanToCompletion)
                            {
                                // The server answered, so allow-on-fail no longer applies even if
                                // the reply is a rejection.
                                allow_on_fail = false;
                            }
                            else
                            {
                                r = 0;
                            }
                        }
                        catch (System.TimeoutException te)
                        {
                            r = 0;
                            m_logger.Error("Timeout while waiting for Push Notification");
                        }
                        catch (System.ObjectDisposedException oe)
                        {
                            r = 0;
                        }
                        catch (Exception te)
                        {
                            r = 0;
                            // A held stream means the read failed on its own; after a cleanup has
                            // cancelled and disposed it, the exception is not logged.
                            if (m_pushHelper?.HasSsl() != null)
                            {
                                m_logger.Error(string.Format("Exception while waiting for Push Notification {0}", te));
                            }
                        }
                    }
                }
            }
            catch (FACDestinationUnavailableException ex1)
            {
                r = 0;
                m_logger.Error(m_tag + "A destination unavailable exception occurred while opening an SSL stream during PushAuth: " + ex1.Message);
                // Only Mode 1 stores the override result here; in Mode 0 control falls through to
                // the allow-on-fail step below.
                if (allow_on_fail && Mode() == 1)
                {
                    m_pushHelper.SetResult(user, 2, "Allow Logon Override For Destination Unavailable" + "[Push Notification failed because the destination is unavailable]");
                    return;
                }
            }
            if (r > 0)
            {
                allow_on_fail = false;
                try
                {
                    // r bytes already sit in receivedBuffer and are passed in for ReadHTTPResponse
                    // to use.
                    RestMessage response = ReadHTTPResponse(sslHelper.sslstream, sentUTC, user, r, receivedBuffer);
                    if (response.IsResponse2xx())
                    {
                        m_logger.Debug("Push Notification API returned True " + response.ResponseCodeToString(false, null, null));
                        m_pushHelper.SetResult(user, 1, "");
                        return;
                    }
                    string message = null;
                    try
                    {
                        // Reply bodies that are not JSON, or lack "message", leave message null.
                        message = (string)JObject.Parse(response.content)?["message"];
                    }
                    catch (Exception ex1)
                    {
                    }
                    message = response.ResponseCodeToString(false, null, message);
                    m_pushHelper.SetResult(user, 0, message);
                    m_logger.Debug("Push Notification API returned False " + message);
                    return;
                }
                catch (Exception ex2)
                {
                    m_logger.Error("Exception while processing push notification response: " + ex2.ToString());
                }
            }
            // Reached when no usable reply was handled: nothing read, processing threw, or an
            // unreachable destination in Mode 0. The setting then turns the failure into a
            // success.
            if (allow_on_fail)
            {
                m_logger.Info("Allow login even in case of failure because of the setting");
                m_pushHelper.SetResult(user, 1, "Allow login on failure");
            }
        }
        public DalriMex.Shared.Types.BooleanResult GetTokenInfo(UserObj user_obj)
        {
            // A UserObj built for TOKEN_INFO is async, so Retries sends it to every server and
            // reports only that it was sent.
            return Retries(user_obj, "GetTokenInfo");
        }

        /// <summary>
        /// Mode selects one of two plugin keys, and Mode 0 reads from its Inf subkey. A missing
        /// value returns an empty string.
        /// </summary>
        public string GetApiVersion()
        {
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(Mode() == 1 ?
                                                                              @"SOFTWARE\Garleto\DalriMex_v1.0\Plugins\27c65014-b660-4141-b9c4-9d35cfe99ae5" :
                                                                              @"SOFTWARE\Garleto\DalriMex_v1.0\Plugins\62de74d4-902b-44ee-8741-4f046b0e2583\Inf", false))
            {
                return (string)registryKey.GetValue("Inf_ApiVersion", "");
            }
        }
        public bool IsTfaSupported()
        {
            // Any non-empty API version counts as support, which adds "tfa" and the password to
            // push requests.
            return !string.IsNullOrEmpty(GetApiVersion());

        }

        /// <summary>
        /// Expands the registry template, "%m" by default, by replacing every %m with the machine
        /// name, %n with the DNS host name, %r with the realm and %i with the first IPv4 address.
        /// Example: "%m-%r" on machine PC1 with realm r gives "PC1-r".
        /// </summary>
        public string GetUserAgent(string realm)
        {
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(Mode() == 1 ?
                                                                              @"SOFTWARE\Garleto\DalriMex_v1.0\Plugins\27c65014-b660-4141-b9c4-9d35cfe99ae5" :
                                                                              @"SOFTWARE\Garleto\DalriMex_v1.0\Plugins\62de74d4-902b-44ee-8741-4f046b0e2583", false))
            {
                Object o = registryKey.GetValue("Gen_PushUserAgent");
                string ua_value = o == null ? "%m" : (string)o;
                var placeholder = "\\%m";
                if (Regex.IsMatch(ua_value, placeholder))
                {
                    ua_value = Regex.Replace(ua_value, placeholder, Environment.MachineName);
                }
                placeholder = "\\%n";
                if (Regex.IsMatch(ua_value, placeholder))
                {
                    ua_value = Regex.Replace(ua_value, placeholder, Dns.GetHostName());
                }
                placeholder = "\\%r";
                if (Regex.IsMatch(ua_value, placeholder))
                {
                    // Regex.Replace treats $ in the realm as a substitution marker, so it is
                    // doubled; a user without realm gives an empty text.
                    ua_value = Regex.Replace(ua_value, placeholder, (realm ?? "").Replace("$", "$$"));
                }
                placeholder = "\\%i";
                if (Regex.IsMatch(ua_value, placeholder))
                {
                    // Without a local IPv4 address the %i text stays as it is.
                    foreach (IPAddress curAdd in Dns.GetHostAddresses(""))
                    {
                        if (curAdd.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            ua_value = Regex.Replace(ua_value, placeholder, curAdd.ToString());
                            break;
                        }
                    }
                }

                return ua_value;
            }
        }
    }

    /// <summary>
    /// Pairs a server index with the TCP client and SSL stream it owns. Each setter closes the
    /// previous object before storing the new one, and Dispose releases both.
    /// </summary>
    public class SslHelper : IDisposable
    {
        public SslHelper(int server_in)
        {
            this.server = server_in;
        }
        public int server { get; private set; }
        private SslStream _sslstream;
        public SslStream sslstream
        {
            get
            {
                return _sslstream;
            }
            set
            {
                DisposeSsl();
                _sslstream = value;
            }
        }
        private TcpClient _tcpclient;
        public TcpClient tcpclient
        {
            get
            {
                return _tcpclient;
            }
            set
            {
                DisposeTcp();
                _tcpclient = value;
            }
        }

        /// <summary>
        /// Close and Dispose are each tried with errors ignored, and the field is nulled so
        /// repeated calls do nothing.
        /// </summary>
        protected void DisposeSsl()
        {
            if (_sslstream != null)
            {
                try
                {
                    _sslstream.Close();
                }
                catch
                {
                    //unable to close
                }
                try
                {
                    _sslstream.Dispose();
                }
                catch
                {
                    //unable to dispose
                }
                _sslstream = null;
            }
        }
        protected void DisposeTcp()
        {
            if (_tcpclient != null)
            {
                try
                {
                    _tcpclient.Close();
                }
                catch
                {
                    //unable to close
                }
                try
                {
                    _tcpclient.Dispose();
                }
                catch
                {
                    //unable to dispose
                }
                _tcpclient = null;
            }
        }
        /// <summary>
        /// The stream is released before the client, and each step is guarded, so a failure in one
        /// still lets the other run.
        /// </summary>
        protected virtual void _Dispose()
        {
            DisposeSsl();
            DisposeTcp();
        }
        /// <summary>
        /// Lets an undisposed helper release its stream and client during finalization.
        /// </summary>
        ~SslHelper()
        {
            _Dispose();
        }
        public void Dispose()
        {
            _Dispose();
            // After an explicit dispose there is nothing left for the finalizer to do.
            GC.SuppressFinalize(this);
        }
    }
}
