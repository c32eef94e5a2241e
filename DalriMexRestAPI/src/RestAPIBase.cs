/*
 * Talks HTTPS to one or more servers held in parallel per-index lists, with index 0 from the
 * constructor and later ones appended by AddTalviTra, and a current index that rotates cyclically
 * from a start index. CreateSSLStream resolves a server's host, connects on port 443 and completes
 * a TLS 1.2 handshake whose certificate check is Verify_ServerCert bound to that index. Request
 * headers come from WriteNonURIHttpHeaders. ReadHTTPResponse or ReadHTTPResponseAsync reads the
 * reply, uses ParseHTTPHeader to fill a RestMessage (optionally logging clock drift), and decodes
 * the body by its charset. Connection failures surface as FACDestinationUnavailableException.
 */
using System;
using System.Globalization;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using log4net;

namespace DalriMex.RestAPI
{
    public class RestAPIBase : IDisposable
    {
        /// <summary>
        /// Logger named "RestAPI"; most messages below start with m_tag.
        /// </summary>
        public log4net.ILog m_logger = log4net.LogManager.GetLogger("RestAPI");

        /// <summary>
        /// Parallel lists: entry i of these six and of m_arrVerifier all describe server i. The
        /// constructor creates entry 0 and AddTalviTra appends to every list at once, so their
        /// lengths must stay equal; m_fac_host.Count serves as the server count.
        /// </summary>
        private System.Collections.Generic.List<String> m_fac_subjectname;
        private System.Collections.Generic.List<String> m_fac_host;
        private System.Collections.Generic.List<String> m_fac_admin;
        private System.Collections.Generic.List<String> m_rest_api_key;

        private System.Collections.Generic.List<bool> m_verifyCert;
        private System.Collections.Generic.List<X509Certificate2> m_cacert;

        private String m_tag;
        private String m_userAgent;

        // Primary FAC is index 0; secondary is 1; etc
        // Initially, we are going to use the primary FAC, so start the index to "0"
        private int m_facIdx;

        /// <summary>
        /// When true, ParseHTTPHeader hands each Date header to LogTimeDrift.
        /// </summary>
        private bool m_bLogTimeDrift;
        /// <summary>
        /// Requested start server; GetStartTalviTra honours it only when it lies between 1 and the
        /// last index, otherwise 0 is used.
        /// </summary>
        private int m_preferredFacIdx;

        /// <summary>
        /// Wraps connection-stage failures in CreateSSLStream. The inner exception is written only
        /// into the message text, not passed on as InnerException; a null inner adds nothing after
        /// the colon.
        /// </summary>
        [Serializable]
        public class FACDestinationUnavailableException : Exception
        {
            public FACDestinationUnavailableException(string fac_host, Exception inner_ex) : base("Failed to connect to FAC " + fac_host + ": " + inner_ex)
            { }
        }


        /// <summary>
        /// Number of servers added so far, at least 1.
        /// </summary>
        public int ServerCount()
        {
            return m_fac_host.Count;
        }

        /// <summary>
        /// One certificate callback per server, each bound to its own index so Verify_ServerCert
        /// checks that server's flag, CA and subject name; CreateSSLStream picks the entry by
        /// server index.
        /// </summary>
        System.Collections.Generic.List<RemoteCertificateValidationCallback> m_arrVerifier;
        /// <summary>
        /// Sets up server 0 only; the hostname, used as the expected certificate subject, is
        /// trimmed. m_facIdx starts at 0 even when nPreferredServer is higher, because that server
        /// does not exist yet; AddTalviTra moves to it when it is added.
        /// </summary>
        public RestAPIBase(String tag, String hostname, String host, String admin, String key, bool verifyCert, X509Certificate2 cacert, bool bLogTimeDrift, bool bAllowLogging = true, int nPreferredServer = 0)
        {
            if (bAllowLogging) m_logger.DebugFormat("{0}Initializing RestApi hostname: {1}, host: {2}, verifyCert: {3}, admin: {4}", tag, hostname, host, verifyCert, admin);

            this.m_tag = tag;
            this.m_fac_subjectname = new System.Collections.Generic.List<String> { hostname.Trim() };
            this.m_fac_host = new System.Collections.Generic.List<String> { host };
            this.m_fac_admin = new System.Collections.Generic.List<String> { admin };
            this.m_rest_api_key = new System.Collections.Generic.List<String> { key };
            this.m_verifyCert = new System.Collections.Generic.List<bool> { verifyCert };
            this.m_cacert = new System.Collections.Generic.List<X509Certificate2> { cacert };
            this.m_facIdx = 0;
            this.m_preferredFacIdx = nPreferredServer;
            this.m_arrVerifier = new System.Collections.Generic.List<RemoteCertificateValidationCallback>();
            this.m_arrVerifier.Add((sender, serverCert, CAChain, sslPolicyErrs) => Verify_ServerCert(0, serverCert, CAChain, sslPolicyErrs));
            this.m_bLogTimeDrift = bLogTimeDrift;
            this.m_userAgent = "DalriMex/1.0.0.0";
        }

        /// <summary>
        /// Appends a server at index Count. If that index is the preferred one, the current index
        /// jumps to it first; with nPreferredServer 1, the first call finds Count 1 and sets
        /// m_facIdx to 1.
        /// </summary>
        public void AddTalviTra(String hostname, String host, String admin, String key, bool verifyCert, X509Certificate2 cacert)
        {
            if (this.m_preferredFacIdx == this.m_fac_host.Count)  this.m_facIdx = this.m_preferredFacIdx;

            // Copy of the new index taken before the lists grow, so the callback keeps this
            // server's number instead of reading Count later.
            int hostNumberHolder = this.m_fac_host.Count;
            this.m_arrVerifier.Add((sender, serverCert, CAChain, sslPolicyErrs) => Verify_ServerCert(hostNumberHolder, serverCert, CAChain, sslPolicyErrs));
            // Unlike the constructor, the hostname is stored here without trimming.
            this.m_fac_subjectname.Add(hostname);
            this.m_fac_host.Add(host);
            this.m_fac_admin.Add(admin);
            this.m_rest_api_key.Add(key);
            this.m_verifyCert.Add(verifyCert);
            this.m_cacert.Add(cacert);
        }

        /// <summary>
        /// Replaces the User-Agent value written by later WriteNonURIHttpHeaders calls; the default
        /// is set in the constructor.
        /// </summary>
        public void SetUserAgent(String userAgent, bool bAllowLogging = true)
        {
            this.m_userAgent = userAgent;
        }

        public int GetCurrentTalviTra() { return this.m_facIdx; }
        /// <summary>
        /// Start of the rotation: m_preferredFacIdx when it is 1..Count-1, else 0. With 2 servers,
        /// a preferred value of 2 or -1 gives 0.
        /// </summary>
        public int GetStartTalviTra()
        {
            if (m_preferredFacIdx >= m_fac_host.Count || m_preferredFacIdx <= 0) return 0;
            return m_preferredFacIdx;
        }
        /// <summary>
        /// True when advancing would wrap back to the start, i.e. the current server is last in the
        /// cycle. With 3 servers and start 1 the cycle is 1, 2, 0; at index 0, (0+1)%3 = 1 equals
        /// the start. With a single server this is always true.
        /// </summary>
        public bool IsLastTalviTra() { return ((this.m_facIdx + 1) % (this.m_fac_host.Count)) == GetStartTalviTra(); }
        public void UseFirstTalviTra() { this.m_facIdx = GetStartTalviTra(); }
        /// <summary>
        /// Moves to the next server in the cycle and returns true; from the last one it resets to
        /// the start and returns false, so a retry loop that stops on false tries each server once.
        /// </summary>
        public bool UseNextTalviTra()
        {
            if (IsLastTalviTra())
            {
                this.m_facIdx = GetStartTalviTra();
                return false;
            }
            else
            { 
                this.m_facIdx = (this.m_facIdx + 1) % (this.m_fac_host.Count);
                return true;
            }
        }

        /// <summary>
        /// Appends Host, Basic Authorization, User-Agent, JSON Content-Type and Content-Length
        /// lines for the given server, then the blank line that ends the header block, and returns
        /// the whole builder text including anything the caller put there first. The credential is
        /// Base64 of ASCII "admin:key", so non-ASCII characters turn into '?' before encoding.
        /// contentlen is written as given.
        /// </summary>
        public String WriteNonURIHttpHeaders(StringBuilder header, int contentlen, int server)
        {
            header.AppendLine("Host: " + this.m_fac_host[server]);

            //base64 encoding
            string auth = System.Convert.ToBase64String(Encoding.ASCII.GetBytes(String.Format("{0}:{1}", this.m_fac_admin[server], this.m_rest_api_key[server])));
            header.AppendLine("Authorization: Basic " + auth);

            header.AppendLine("User-Agent: " + this.m_userAgent);
            header.AppendLine("Content-Type: application/json");
            header.AppendLine("Content-Length: " + System.Convert.ToString(contentlen));
            header.AppendLine("");

            return header.ToString();
        }

        /// <summary>
        /// Opens a TLS connection to one server in three stages: DNS lookup, TCP connect on port
        /// 443, TLS 1.2 handshake. A server index outside 0..Count-1, including the default -1,
        /// means the current server. Failures are rethrown as FACDestinationUnavailableException,
        /// except ThreadAbortException during connect. startUTC comes from the caller and is used
        /// only to log slow setups.
        /// </summary>
        public SslHelper CreateSSLStream(System.DateTime startUTC, APIRequestType type, int server=-1)
        {
            SslHelper sslHelper = null;
            IPAddress[] ip_addr = null;

            if(server < 0 || server >= m_fac_host.Count) server = GetCurrentTalviTra();

            int elapsed;

            try
            {
                ip_addr = Dns.GetHostAddresses(this.m_fac_host[server]);
                // An empty address list is thrown inside the try, so the catch below logs it and
                // wraps it a second time.
                if (ip_addr.Length < 1) throw new FACDestinationUnavailableException(this.m_fac_host[server], null);
            }
            catch (Exception e)
            {
                // Only index 1 is labelled secondary in logs; higher indexes get no label.
                this.m_logger.Error(this.m_tag + "Cannot resolve " + (server == 1 ? "secondary server " : "") + "DNS \"" + this.m_fac_host[server] + "\" while opening SSL Stream: " + e.Message);
                if (e.InnerException != null)
                    this.m_logger.ErrorFormat("{0}Inner exception: {1}", this.m_tag, e.InnerException.Message);
                throw new FACDestinationUnavailableException(this.m_fac_host[server], e);
            }

            try
            {
                // SslHelper keeps the server index so the response callback can report which
                // server answered.
                sslHelper = new SslHelper(server);
                sslHelper.tcpclient = new TcpClient();
                // Connect with an address array tries each resolved address in turn.
                sslHelper.tcpclient.Connect(ip_addr, 443);
                // false means disposing the SslStream also closes the TCP stream. The validation
                // callback is this server's entry in m_arrVerifier.
                sslHelper.sslstream = new SslStream(sslHelper.tcpclient.GetStream(), false, m_arrVerifier[server], null);
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                throw new FACDestinationUnavailableException(this.m_fac_host[server], ex);
            }
            catch (System.InvalidOperationException ex)
            {
                throw new FACDestinationUnavailableException(this.m_fac_host[server], ex);
            }
            catch (System.ArgumentException ex)
            {
                throw new FACDestinationUnavailableException(this.m_fac_host[server], ex);
            }
            catch (System.Threading.ThreadAbortException)
            {
            	// Let this exception type pass through -- special case for the multiple FAC code
               throw;
            }
            catch (Exception e)
            {
               throw new FACDestinationUnavailableException(this.m_fac_host[server], e);
            }

            try
            {
                // The target host is m_fac_host, while the name check in Verify_ServerCert uses
                // m_fac_subjectname. No client certificates are offered, only TLS 1.2 is allowed,
                // and false skips the framework's revocation check.
                sslHelper.sslstream.AuthenticateAsClient(this.m_fac_host[server],
                    new X509Certificate2Collection(),
                    System.Security.Authentication.SslProtocols.Tls12,
                    false);
            }
            catch (System.Security.Authentication.AuthenticationException e)
            {
               this.m_logger.Error(this.m_tag + "An authentication exception occurred while opening SSL Stream" + (server==1 ? " for secondary server ": "") +": " + e.Message);
                if (e.InnerException != null)
                   this.m_logger.ErrorFormat("{0}Inner exception: {1}", this.m_tag, e.InnerException.Message);
                throw new FACDestinationUnavailableException(this.m_fac_host[server], e);
            }

            // Whole seconds since startUTC, truncated; only setups longer than 5 seconds are
            // logged.
            elapsed = (int)((System.DateTime.UtcNow - startUTC).TotalSeconds);
            if (elapsed > 5) this.m_logger.Debug(string.Format("{0}Created SSL stream in {1} seconds for ({2}){3}", this.m_tag, elapsed, type , (server == 1 ? " for secondary server" : "")) );
            return sslHelper;
        }

        /// <summary>
        /// Runs the blocking CreateSSLStream on the thread pool; its exceptions surface when the
        /// task is awaited.
        /// </summary>
        public async Task<SslHelper> CreateSSLStreamAsync(System.DateTime startUTC, APIRequestType type, int server)
        {
            return await Task.Run(() => CreateSSLStream(startUTC, type, server));
        }

        /// <summary>
        /// Returns the calling member's name, filled in at the call site by CallerMemberName when
        /// no argument is passed.
        /// </summary>
        public String FunctionName([System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            return caller;
        }

        /// <summary>
        /// Fire-and-forget: async void cannot be awaited, so errors, including those thrown by the
        /// callbacks, are only logged. The helper is disposed at the end even when there is no
        /// callback and the response is never read. The callback receives the parsed response, the
        /// user object and the answering server index, followed by the post action when
        /// m_hasPostAction is set.
        /// </summary>
        public async void ReadHTTPResponseAsync(SslHelper sslHelper, System.DateTime sentUTC, RestAPIAuth.UserObj user)
        {
            try
            {
                await System.Threading.Tasks.Task.Run(() =>
                {
                    using (sslHelper)
                    {
                        var callback = user?.m_callback;
                        if (callback == null) return;
                        callback.Invoke(ReadHTTPResponse(sslHelper.sslstream, sentUTC, user), user, sslHelper.server);
                        if(user.m_hasPostAction && user.m_postAction != null) user.m_postAction.Invoke(user);
                    }
                });
            }
            catch(Exception ex)
            {
                this.m_logger.ErrorFormat("{0}An exception occurred during ReadHTTPResponseAsync: {1}", this.m_tag, ex);
            }
        }

        /// <summary>
        /// Reads one HTTP response, gathering bytes until the header is complete and then until the
        /// body is. count_in and bytes_in let a caller feed bytes it has already read; they are
        /// processed first, then the stream is read. The loop stops on a zero-byte read, an
        /// "&lt;EOF&gt;" marker, the chunked terminator, or reaching content_length.
        /// </summary>
        public RestMessage ReadHTTPResponse(SslStream stream, System.DateTime sentUTC, RestAPIAuth.UserObj user, int count_in=0, byte[] bytes_in = null)
        {
            byte[] msg = null;
            // Read buffer reused on every pass; each pass appends its decoded contents to
            // messageData.
            byte[] data = new byte[4096];
            StringBuilder messageData = new StringBuilder(1024);
            String data_s = String.Empty;

            // Latin-1 turns each byte into one char, so lengths count bytes as Content-Length and
            // chunk sizes do; the body is decoded with its charset once it is complete.
            Encoding latin1 = Encoding.GetEncoding(28591);
            Decoder decoder = latin1.GetDecoder();

            RestMessage response = new RestMessage();
            bool header_received = false;

            int count = -1;

            do
            {
                if (count_in != 0)
                {
                    msg = bytes_in;
                    count = count_in;
                    count_in = 0;
                }
                else
                {
                    count = stream.Read(data, 0, data.Length);
                    msg = data;
                }
                // Latin-1 gives exactly one char per byte, so this equals count.
                Char[] chars = new Char[decoder.GetCharCount(msg, 0, count)];

                decoder.GetChars(msg, 0, count, chars, 0);
                messageData.Append(chars);
                data_s = messageData.ToString();


                if (!header_received)
                {
                    // The header ends at the first blank line; until it arrives, each pass rescans
                    // everything gathered so far.
                    int index = data_s.IndexOf("\r\n\r\n");
                    if (index != -1)
                    {
                        header_received = true;

                        // header_length and header exclude the four terminator characters.
                        response.header_length = index;
                        response.header = data_s.Substring(0, index);
                        // Header parsing comes first because content_length, chunked and charset
                        // come from it. With neither Content-Length nor chunked encoding the
                        // method returns right away, leaving content null and content_length 0.
                        ParseHTTPHeader(response, sentUTC, user);

                        //eliminate header and subsequent new line                       
                        if (response.content_length == 0 && !response.chunked) return response;

                        // Drops the header and its CRLFCRLF so messageData holds only body bytes
                        // and its length can be compared with content_length.
                        data_s = data_s.Substring(index + 4);

                        messageData.Clear();
                        messageData.Append(data_s);

                    }//if(index!=-1)
                }//if(!header_received)

                // The marker is searched in all accumulated text, which still includes the header
                // before the split.
                if (data_s.ToString().IndexOf("<EOF>") != -1)
                {
                    this.m_logger.Debug(this.m_tag + "EOF recieved");
                    break;
                }
                if (header_received)
                {
                    if (response.chunked)
                    {
                        // Chunked bodies end with a zero-size chunk followed by the closing blank
                        // line.
                        if (data_s.IndexOf("0\r\n\r\n") != -1) break; // recieved all chunks
                    }
                    else
                    {
                        // Each char is one byte, so this compares bytes received with
                        // Content-Length. Extra bytes are cut: Content-Length 10 with 14 body
                        // bytes read keeps the first 10.
                        if (data_s.Length >= response.content_length)
                        {
                            if (data_s.Length > response.content_length) data_s = data_s.Substring(0, response.content_length);
                            break;
                        }
                    }
                }
            }
            while (count != 0);


            // Chunk size lines are removed first, so the charset decode below sees only payload.
            if (response.chunked)
            {
                response.content = ParseChunkedContent(data_s);
            }
            else
            {
                response.content = data_s;
            }
            // The Latin-1 round trip restores the original bytes, which are then decoded with the
            // header's charset. UTF-8 "é" arrives as bytes C3 A9, becomes two chars here and
            // decodes back to one. After this content_length counts chars, not bytes. An unknown
            // charset name makes GetEncoding throw.
            response.content = Encoding.GetEncoding(response.charset).GetString(latin1.GetBytes(response.content));
            response.content_length = response.content.Length;

            // Checked only after the loop, so a stream that closes before any blank line throws
            // here rather than returning a partial message.
            if (!header_received) throw new Exception("Invalid HTTP Header recieved");

            return response;
        }

        /// <summary>
        /// Decodes a chunked body: each chunk is a hex size line, CRLF, that many chars, then CRLF,
        /// so the next size starts at line_end + size + 4. For "5\r\nhello\r\n0\r\n\r\n" the first
        /// size line ends at 1, "hello" is taken and offset becomes 10; the next size is 0 and the
        /// loop stops. It also stops when no CRLF remains. The size line must be bare hex, or
        /// ToInt32 throws.
        /// </summary>
        public String ParseChunkedContent(String data_s)
        {
            String content = String.Empty;
            int offset = 0;
            int chunk_size;

            do
            {
                int line_end = data_s.IndexOf("\r\n", offset);
                if (line_end < 0)
                {
                    chunk_size = 0;
                    break;
                }

                chunk_size = System.Convert.ToInt32(data_s.Substring(offset, (line_end - offset)), 16);
                content += data_s.Substring((line_end + 2), chunk_size);
                offset = line_end + chunk_size + 4;

            } while (chunk_size > 0);

            return content;
        }

        /// <summary>
        /// Compares the server's Date header with the local send time and logs the absolute
        /// difference in whole seconds, plus how long the call has taken since sentUTC. Under 15
        /// seconds is logged as OK, over 120 as an error, anything between as info; sent at
        /// 12:00:00 with a server time of 12:01:00 gives 60, the middle band. A Date value that is
        /// not in RFC 1123 form ("r") is logged, never thrown.
        /// </summary>
        public void LogTimeDrift(string sDateTimeGMT, System.DateTime sentUTC, RestAPIAuth.UserObj user)
        {
            if (string.IsNullOrEmpty(sDateTimeGMT))
                return;
            try
            {
                DateTimeOffset dt = DateTimeOffset.ParseExact(sDateTimeGMT, "r", CultureInfo.InvariantCulture);
                DateTime responseDate = dt.UtcDateTime;

                int diff_s = (int)(sentUTC - responseDate).TotalSeconds;
                string opString = null;

                if (user==null)
                    opString = "";
                else
                {
                    // A null label from CheckAPIRequest leaves the operation name empty; otherwise
                    // the label is shown in parentheses.
                    if ((opString = RestAPIAuth.CheckAPIRequest(user.m_reqType, false)) == null)
                        opString = "";
                    else
                        opString = "(" + opString + ") ";

                    opString = (user.m_asyncMode ? "Asynchronous call " : "Call ") + opString;
                }

                if (diff_s < 0) diff_s = 0 - diff_s;

                int responseDelta = (int)(DateTime.UtcNow - sentUTC).TotalSeconds;

                if (diff_s < 15)
                    this.m_logger.Info(string.Format("{0}took {1} seconds. Time drift is OK ({2} seconds) between local time and server time: {3}", opString, responseDelta, diff_s, sDateTimeGMT) );
                else if (diff_s > 120)
                    this.m_logger.Error(string.Format("NEED INVESTIGATION!!! {0}took {1} seconds. Time drift is too big ({2} seconds) between local time and server time: {3}", opString, responseDelta, diff_s, sDateTimeGMT));
                else
                    this.m_logger.Info(string.Format("{0}took {1} seconds. Time drift is {2} seconds between local time and server time {3}", opString, responseDelta, diff_s, sDateTimeGMT));
            }
            catch(Exception)
            {
                this.m_logger.Error("Cannot parse server time: " + sDateTimeGMT + ". Possible mismatch with local time: " + System.DateTime.UtcNow.ToString("r"));
            }
        }

        public void ParseHTTPHeader(RestMessage response, System.DateTime sentUTC, RestAPIAuth.UserObj user)
        {
            // Empty lines are dropped; each header name is matched by prefix.
            String[] lines = response.header.Split(new string[] { "\r\n"}, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (String line in lines)
            {
                // The status line must start with "HTTP/1.1", case-sensitive. "HTTP/1.1 404 Not
                // Found" gives code 404 and phrase "Not Found"; "HTTP/1.1 200" gives code 200 and
                // leaves the phrase empty. A failed TryParse still writes 0 into response.code,
                // replacing the -1 default, and the text after the first space becomes the phrase.
                if (line.StartsWith("HTTP/1.1"))
                {
                    //Extract status code and phrase e.g.: HTTP/1.1 <statuscode> <phrase>
                    int ind = line.IndexOf(" ", 0);
                    if (ind != -1)
                    {
                        ind = ind + 1;
                        int lastSpaceInd = line.IndexOf(" ", ind);
                        if (lastSpaceInd == -1)
                        {
                            if (!int.TryParse(line.Substring(ind), out response.code))
                                response.phrase = line.Substring(ind);
                        }
                        else
                        {
                            if (int.TryParse(line.Substring(ind, lastSpaceInd - ind), out response.code))
                                response.phrase = line.Substring(lastSpaceInd + 1);
                            else
                                response.phrase = line.Substring(ind);
                        }
                    }
                }
                else if (line.StartsWith("Date:", StringComparison.OrdinalIgnoreCase))
                {
                    //Format: <dayNameString>, DD MonthName YYYY HH:mm:ss GMT
                    response.sDateTime = line.Substring(5);
                    // Leading whitespace is stripped one char at a time; the value is kept as text
                    // for LogTimeDrift.
                    while (!string.IsNullOrEmpty(response.sDateTime) && Char.IsWhiteSpace(response.sDateTime[0]))
                        response.sDateTime = response.sDateTime.Substring(1);

                    if(this.m_bLogTimeDrift)
                        LogTimeDrift(response.sDateTime, sentUTC, user);
                }
                else if (line.StartsWith("Fac-Api-Version:", StringComparison.OrdinalIgnoreCase))
                {
                    // 16 is the length of "Fac-Api-Version:".
                    response.version = line.Substring(16);
                    while (!string.IsNullOrEmpty(response.version) && Char.IsWhiteSpace(response.version[0]))
                        response.version = response.version.Substring(1);
                }
                else if (line.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))
                {
                    // Case-sensitive match; everything after "charset=" to the end of the line
                    // becomes the charset, e.g. "application/json; charset=utf-8" gives "utf-8".
                    // Without it the "utf-8" default stays.
                    int ind = line.IndexOf("charset=");
                    if (ind != -1) response.charset = line.Substring(ind + 8);
                }
                else if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                {
                    // The value is taken as the second space-separated token, e.g.
                    // "Content-Length: 123"; it must be an integer or ToInt32 throws.
                    String[] sa = line.Split(new string[] { " " }, System.StringSplitOptions.RemoveEmptyEntries);
                    response.content_length = System.Convert.ToInt32(sa[1]);
                }
                else if (line.StartsWith("Transfer-Encoding:", StringComparison.OrdinalIgnoreCase))
                {
                    String[] sa = line.Split(new string[] { " " }, System.StringSplitOptions.RemoveEmptyEntries);
                    // Only an exact "chunked" token sets chunked; other encodings are read by
                    // Content-Length.
                    if (sa[1] == "chunked") response.chunked = true;
                }
            } //foreach(String line in lines)
        }

        /// <summary>
        /// Certificate check bound to one server index through m_arrVerifier. In order:
        /// verification off accepts anything; a missing CA rejects; no policy errors accepts at
        /// once. Otherwise the certificate's DNS name must equal the configured subject name, a
        /// chain is built with the configured CA added, only the accepted statuses may appear, and
        /// the CA's thumbprint must be in the chain.
        /// </summary>
        public bool Verify_ServerCert(int server, X509Certificate serverCert, X509Chain CAChain, SslPolicyErrors sslPolicyErrs)
        {
            if (!this.m_verifyCert[server]) return true;
            if (this.m_cacert[server] == null)
            {
                this.m_logger.ErrorFormat("{0}No CA Certificate configured for validation", this.m_tag);
                return false;
            }

            X509Certificate2 serverCert2 = new X509Certificate2(serverCert);
            this.m_logger.DebugFormat("{0}Validating server certificate with provided certificate.", this.m_tag);

            if (sslPolicyErrs == SslPolicyErrors.None) return true;
            
            try
            {
                // Exact, case-sensitive comparison with the configured name. A
                // CryptographicException here is only logged, and the chain checks still run.
                String certSubjectName = serverCert2.GetNameInfo(X509NameType.DnsName, false);
                if (!this.m_fac_subjectname[server].Equals(certSubjectName))
                {
                    this.m_logger.ErrorFormat("{0}The certificate's subject name ({1}) did not match the expected value ({2})", this.m_tag, certSubjectName, this.m_fac_subjectname[server]);
                    return false;
                }
            }
            catch (CryptographicException e)
            {
                this.m_logger.ErrorFormat("{0}An exception occurred during validation of server cert: {1}", this.m_tag, e);
            }

            var chain = new X509Chain();
            // Revocation uses only locally available data; missing data shows up as
            // RevocationStatusUnknown or OfflineRevocation, which the status loop below accepts.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;

            // Adding the CA to ExtraStore lets the chain reach it without it being installed; such
            // a root is reported as UntrustedRoot, so that status is accepted and the thumbprint
            // check below confirms which CA it was.
            chain.ChainPolicy.ExtraStore.Add(m_cacert[server]);

            try
            {
                chain.Build(serverCert2);
            }
            catch (ArgumentException e)
            {
                this.m_logger.ErrorFormat("{0}An exception occurred during validation of server cert: {1}", this.m_tag, e);
                return false;
            }
            catch (CryptographicException e)
            {
                this.m_logger.ErrorFormat("{0}An exception occurred during validation of server cert: {1}", this.m_tag, e);
                return false;
            }

            bool isValid = true;
            // Stops at the first status other than the four accepted ones.
            foreach (var item in chain.ChainStatus)
            {
                if (item.Status == X509ChainStatusFlags.NoError || item.Status == X509ChainStatusFlags.UntrustedRoot || item.Status == X509ChainStatusFlags.RevocationStatusUnknown || item.Status == X509ChainStatusFlags.OfflineRevocation)
                    continue;
                else
                {
                    this.m_logger.ErrorFormat("{0}Validation failure: {1}", this.m_tag, item.StatusInformation.ToString());
                    isValid = false;
                    break;
                }
            }

            if (isValid)
            {
                bool caInChain = false;
                // The configured CA must appear somewhere in the built chain, compared by
                // thumbprint.
                foreach (X509ChainElement element in chain.ChainElements)
                {
                    if (element.Certificate.Thumbprint == this.m_cacert[server].Thumbprint) caInChain = true;
                }
                if (!caInChain)
                {
                    this.m_logger.ErrorFormat("{0}Validation failure: the configured CA certificate is not part of the server certificate chain", this.m_tag);
                    isValid = false;
                }
            }
           
            this.m_logger.DebugFormat("{0}Server cert validation result: {1}", this.m_tag, isValid);

            return isValid;
        }

        /// <summary>
        /// Holds nothing to release; SslHelper instances are disposed separately, as in
        /// ReadHTTPResponseAsync.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
