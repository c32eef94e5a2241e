// Stand-in for the authentication server's REST API, used only for runs and tests here.
//
// Usage: dotnet bin/AuthServer/AuthServer.dll <loopback-ip> <data-file> [cert-out.cer]
// Listens on <loopback-ip>:443 (HTTPS, TLS 1.2, a self-signed RSA-2048 certificate made at start
// with CN and subjectAltName = <loopback-ip>; its DER form is written to cert-out.cer if given).
// Prints "listening on <ip>:443" once it listens, then serves until killed. One request per
// connection; request header lines may end in LF or CRLF; answers use CRLF and Content-Length.
//
// How the codes are made (secret = the user's "secret_hex", hex-decoded):
//   HOTP(c)  RFC 4226: HMAC-SHA1(secret, c as 8-byte big-endian), dynamic truncation, "digits"
//            decimal digits (default 6). "hotp_counter" is the counter of the LAST code used; the
//            next valid codes are counter+1 .. counter+hotp_look_ahead (default 10); a match moves
//            the counter to the matched value.
//   TOTP     RFC 6238: HOTP(floor(unixtime / step) + drift), step default 30, drift (steps) default
//            0; steps -1, 0, +1 around it are accepted. No replay check.
//   Emergency code for UTC day D (yyMMdd) and index i (0 .. codes_per_day-1):
//            h = HMAC-SHA256(secret, ASCII("emergency:" + yyMMdd + ":" + i));
//            v = (h[0]<<24 | h[1]<<16 | h[2]<<8 | h[3]) & 0x7fffffff;  code = (v % 100000000) as
//            8 digits; the user types "e-" + code. It is valid on days D .. D+valid_days-1.
// Hash pairs the client checks: key = SHA-256(Base64-decoded request "salt" + ASCII shared secret);
//   pair = [Base64(8 random bytes), lowercase hex SHA-256(those bytes + key + ASCII(text))].
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

static class AuthServer
{
    static JsonObject Data;
    static string StatePath;
    static readonly object Lock = new object();
    static readonly Dictionary<string, long> Counters = new Dictionary<string, long>();

    class Request
    {
        public string Method, Path;
        public Dictionary<string, string> Query = new Dictionary<string, string>();
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public JsonObject Body;
    }

    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: AuthServer <loopback-ip> <data-file> [cert-out.cer]");
            return 2;
        }
        Data = JsonNode.Parse(File.ReadAllText(args[1])).AsObject();
        StatePath = Str(Data, "state_file");
        if (!string.IsNullOrEmpty(StatePath)) StatePath = Path.GetFullPath(StatePath);
        var cert = MakeCertificate(args[0]);
        if (args.Length > 2) File.WriteAllBytes(args[2], cert.Export(X509ContentType.Cert));
        var listener = new TcpListener(IPAddress.Parse(args[0]), 443);
        listener.Start();
        Console.WriteLine("listening on " + args[0] + ":443");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Serve(client, cert)) { IsBackground = true }.Start();
        }
    }

    static X509Certificate2 MakeCertificate(string name)
    {
        using (var rsa = RSA.Create(2048))
        {
            var req = new CertificateRequest("CN=" + name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName(name);
            if (IPAddress.TryParse(name, out var ip)) san.AddIpAddress(ip);
            req.CertificateExtensions.Add(san.Build());
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, false));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, false));
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using (var c = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5)))
                return X509CertificateLoader.LoadPkcs12(c.Export(X509ContentType.Pfx), null); // so SslStream can use the key
        }
    }

    static void Serve(TcpClient client, X509Certificate2 cert)
    {
        try
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream(), false))
            {
                client.ReceiveTimeout = 30000;
                client.SendTimeout = 30000;
                ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
                var req = ReadRequest(ssl);
                if (req == null) return;
                int code;
                JsonObject body;
                if (req.Body == null && req.Method == "POST") { code = 400; body = Msg("The body must be a JSON object"); }
                else (code, body) = Handle(req);
                Console.WriteLine("{0} {1} user={2} -> {3}", req.Method, req.Path,
                    Str(req.Body, "username") ?? (req.Query.TryGetValue("username", out var u) ? u : ""), code);
                var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
                var head = "HTTP/1.1 " + code + " " + Phrase(code) + "\r\n"
                    + "Date: " + DateTime.UtcNow.ToString("r") + "\r\n"
                    + "Content-Type: application/json\r\n"
                    + "Content-Length: " + bytes.Length + "\r\n"
                    + "Fac-Api-Version: " + (Str(Data, "api_version") ?? "1") + "\r\n"
                    + "Connection: close\r\n\r\n";
                ssl.Write(Encoding.ASCII.GetBytes(head));
                ssl.Write(bytes);
                ssl.Flush();
            }
        }
        catch (Exception e) { Console.Error.WriteLine("connection ended: " + e.Message); }
    }

    static string Phrase(int code) => code switch
    {
        200 => "OK", 400 => "Bad Request", 401 => "Unauthorized", 403 => "Forbidden",
        404 => "Not Found", 405 => "Method Not Allowed", _ => "Internal Server Error"
    };

    // Reads one request; the header ends at an empty line, whether lines end in LF or CRLF.
    static Request ReadRequest(Stream s)
    {
        var buf = new List<byte>();
        var chunk = new byte[4096];
        int headerEnd = -1, bodyStart = -1;
        while (headerEnd < 0)
        {
            int n = s.Read(chunk, 0, chunk.Length);
            if (n <= 0) return null;
            buf.AddRange(chunk.Take(n));
            for (int i = 0; i + 1 < buf.Count && headerEnd < 0; i++)
            {
                if (buf[i] != '\n') continue;
                if (buf[i + 1] == '\n') { headerEnd = i; bodyStart = i + 2; }
                else if (buf[i + 1] == '\r' && i + 2 < buf.Count && buf[i + 2] == '\n') { headerEnd = i; bodyStart = i + 3; }
            }
            if (headerEnd < 0 && buf.Count > 65536) return null;
        }
        var lines = Encoding.ASCII.GetString(buf.Take(headerEnd).ToArray()).Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        var first = lines[0].Split(' ');
        if (first.Length < 2) return null;
        var req = new Request { Method = first[0] };
        int q = first[1].IndexOf('?');
        req.Path = q < 0 ? first[1] : first[1].Substring(0, q);
        if (q >= 0)
            foreach (var kv in first[1].Substring(q + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int e = kv.IndexOf('=');
                req.Query[Uri.UnescapeDataString(e < 0 ? kv : kv.Substring(0, e))] = e < 0 ? "" : Uri.UnescapeDataString(kv.Substring(e + 1));
            }
        foreach (var l in lines.Skip(1))
        {
            int c = l.IndexOf(':');
            if (c > 0) req.Headers[l.Substring(0, c).Trim()] = l.Substring(c + 1).Trim();
        }
        // Only Content-Length gives a body length. A body sent with Transfer-Encoding: chunked,
        // which HTTP/1.1 servers must accept, gets length 0 here, so such a POST is answered 400.
        int len = req.Headers.TryGetValue("Content-Length", out var cl) && int.TryParse(cl, out var x) ? x : 0;
        var body = buf.Skip(bodyStart).ToList();
        while (body.Count < len)
        {
            int n = s.Read(chunk, 0, chunk.Length);
            if (n <= 0) break;
            body.AddRange(chunk.Take(n));
        }
        if (len > 0)
        {
            try { req.Body = JsonNode.Parse(Encoding.UTF8.GetString(body.Take(len).ToArray())) as JsonObject; }
            catch (Exception) { req.Body = null; }
        }
        else if (req.Method != "POST") req.Body = new JsonObject();
        return req;
    }

    static (int, JsonObject) Handle(Request r)
    {
        string auth = r.Headers.TryGetValue("Authorization", out var a) ? a : "";
        string expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(Str(Data, "admin") + ":" + Str(Data, "api_key")));
        // The comparison is exact, so a header whose scheme is written "basic" gets 401 here. HTTP
        // treats the scheme name without case.
        if (auth != expected) return (401, Msg("Authentication credentials were not provided or are invalid"));
        var b = r.Body;
        switch (r.Method + " " + r.Path)
        {
            case "POST /api/v1/auth/":
            case "POST /api/v1/realmauth/": return Auth(b);
            case "POST /api/v1/offlineotp/": return OfflineTokens(b);
            case "POST /api/v1/offlinehotpupdate/": return CounterUpdate(b);
            case "POST /api/v1/emergencytoken/": return EmergencyTokens(b);
            case "POST /api/v1/pushauth/": return Push(b);
        }
        // The token-policy endpoint: GET /api/v1/user...tokenpolicy/?username=..&realm=..
        if (r.Path.StartsWith("/api/v1/user") && r.Path.EndsWith("tokenpolicy/"))
            return r.Method == "GET" ? TokenInfo(r.Query) : (405, Msg("Method not allowed"));
        return (404, Msg("No such resource"));
    }

    // ---- endpoints ----

    static (int, JsonObject) Auth(JsonObject b)
    {
        var (u, err) = FindUser(Str(b, "username"), Str(b, "realm"));
        if (u == null) return err;
        string code = Str(b, "token_code");
        if (string.IsNullOrEmpty(code)) return (401, Msg("A token code is required"));
        var secret = Secret(u);
        int digits = (int)Long(u, "digits", 6);
        if (IsHotp(u))
        {
            lock (Lock)
            {
                long last = GetCounter(u), ahead = Long(Data, "hotp_look_ahead", 10);
                for (long c = last + 1; c <= last + ahead; c++)
                    if (Hotp(secret, c, digits) == code) { SetCounter(u, c); return (200, Msg("Authentication succeeded")); }
            }
        }
        else
        {
            long t = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / Step(u) + Long(u, "drift", 0);
            for (long s = t - 1; s <= t + 1; s++)
                if (Hotp(secret, s, digits) == code) return (200, Msg("Authentication succeeded"));
        }
        return (401, Msg("Invalid token code"));
    }

    static (int, JsonObject) OfflineTokens(JsonObject b)
    {
        if (!PolicyOn("is_offline_enabled")) return (403, Msg("Offline authentication is not enabled"));
        var (u, err) = FindUser(Str(b, "username"), Str(b, "realm"));
        if (u == null) return err;
        var key = HashingKey(b);
        if (key == null) return (400, Msg("A valid salt is required"));
        var off = Data["offline"] as JsonObject;
        int tol = (int)Long(off, "tolerance", 2), digits = (int)Long(u, "digits", 6);
        var secret = Secret(u);
        var list = new JsonArray();
        JsonObject res;
        if (IsHotp(u))
        {
            long last;
            lock (Lock) last = GetCounter(u);
            // Line n (from 1) holds the code of counter last + n; window = drift = last.
            for (long n = 1; n <= Long(off, "hotp_tokens", 50); n++) list.Add(Pair(key, Hotp(secret, last + n, digits)));
            res = new JsonObject
            {
                ["token_mode"] = "hotp", ["token_drift"] = last, ["token_tolerance"] = tol,
                ["hotp"] = new JsonObject { ["window"] = last, ["token_list"] = list }
            };
        }
        else
        {
            long step = Step(u), drift = Long(u, "drift", 0), start = Long(b, "start", 0);
            if (start <= 0) start = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long window = start / step * step;
            // Line n (from 1) holds the code the token shows in the step that starts at
            // window + (n - drift - tolerance - 1) * step, i.e. HOTP(window/step + n - tolerance - 1):
            // the client looks at line drift + tolerance + 1 + (now - window) / step, +- tolerance.
            long count = Math.Max(Long(off, "totp_tokens", 124), 2 * tol + 1);
            for (long n = 1; n <= count; n++) list.Add(Pair(key, Hotp(secret, window / step + n - tol - 1, digits)));
            res = new JsonObject
            {
                ["token_mode"] = "totp", ["token_drift"] = drift, ["token_step"] = step, ["token_tolerance"] = tol,
                ["totp"] = new JsonObject { ["window"] = window, ["token_list"] = list }
            };
        }
        res["check"] = Pair(key, Str(b, "username").ToLowerInvariant());
        return (200, res);
    }

    static (int, JsonObject) CounterUpdate(JsonObject b)
    {
        var (u, err) = FindUser(Str(b, "username"), Str(b, "realm"));
        if (u == null) return err;
        if (!IsHotp(u)) return (400, Msg("The user has no HOTP token"));
        long value = Long(b, "hotp_last_count", -1);
        if (value < 0) return (400, Msg("hotp_last_count is required"));
        lock (Lock)
            if (value > GetCounter(u)) SetCounter(u, value); // a counter never moves back
        return (200, Msg("Counter updated"));
    }

    static (int, JsonObject) EmergencyTokens(JsonObject b)
    {
        if (!PolicyOn("is_emergency_code_enabled")) return (403, Msg("Emergency codes are not enabled"));
        var (u, err) = FindUser(Str(b, "username"), Str(b, "realm"));
        if (u == null) return err;
        var key = HashingKey(b);
        if (key == null) return (400, Msg("A valid salt is required"));
        var em = Data["emergency"] as JsonObject;
        long days = Long(em, "days", 7), perDay = Long(em, "codes_per_day", 2), valid = Math.Max(1, Long(em, "valid_days", 1));
        var today = DateTime.UtcNow.Date;
        var start = today;
        if (DateTime.TryParseExact(Str(b, "start_at") ?? "", "yyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) && at > today)
            start = at;
        var end = today.AddDays(days);
        var list = new JsonArray();
        // Entry: [first valid day, last valid day (the client's group key), salt, hash of code];
        // ordered by day, so equal group keys are adjacent as the client expects.
        for (var day = start; day < end; day = day.AddDays(1))
            for (int i = 0; i < perDay; i++)
            {
                var p = Pair(key, EmergencyCode(Secret(u), day, i));
                list.Add(new JsonArray(day.ToString("yyMMdd"), day.AddDays(valid - 1).ToString("yyMMdd"), (string)p[0], (string)p[1]));
            }
        return (200, new JsonObject
        {
            ["check"] = Pair(key, Str(b, "username").ToLowerInvariant()),
            ["tokens"] = new JsonObject { ["next_date"] = (start < end ? end : start).ToString("yyMMdd"), ["token_list"] = list }
        });
    }

    static (int, JsonObject) Push(JsonObject b)
    {
        if (!PolicyOn("is_push_enabled")) return (403, Msg("Push is not enabled"));
        var (u, err) = FindUser(Str(b, "username"), Str(b, "realm"));
        if (u == null) return err;
        Thread.Sleep((int)(Long(u, "push_delay", 0) * 1000));
        return Str(u, "push") == "approve" ? (200, Msg("Push approved")) : (401, Msg("Push denied by the user"));
    }

    static (int, JsonObject) TokenInfo(Dictionary<string, string> q)
    {
        var res = (Data["policy"] as JsonObject)?.DeepClone().AsObject() ?? new JsonObject();
        string name = q.TryGetValue("username", out var n) ? n : "";
        if (name != "")
        {
            var (u, err) = FindUser(name, q.TryGetValue("realm", out var r) ? r : "");
            if (u == null) return err;
            if (u["token"] is JsonObject t)
                foreach (var kv in t) res[kv.Key] = kv.Value?.DeepClone();
        }
        return (200, res);
    }

    // ---- helpers ----

    // A user with no "realm" is in every realm; a request with no realm matches by name only.
    static (JsonObject, (int, JsonObject)) FindUser(string name, string realm)
    {
        if (string.IsNullOrEmpty(name)) return (null, (400, Msg("A username is required")));
        realm ??= "";
        if (realm != "" && Data["realms"] is JsonArray realms && !realms.Any(x => string.Equals((string)x, realm, StringComparison.OrdinalIgnoreCase)))
            return (null, (400, Msg("Please provide a valid realm")));
        var users = (Data["users"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();
        var u = users.FirstOrDefault(x => string.Equals(Str(x, "name"), name, StringComparison.OrdinalIgnoreCase)
            && (realm == "" || string.IsNullOrEmpty(Str(x, "realm")) || string.Equals(Str(x, "realm"), realm, StringComparison.OrdinalIgnoreCase)));
        return u == null ? (null, (404, Msg("User not found"))) : (u, default);
    }

    static bool IsHotp(JsonObject u) => string.Equals(Str(u, "mode"), "hotp", StringComparison.OrdinalIgnoreCase);
    static long Step(JsonObject u) => Math.Max(1, Long(u, "step", 30));
    static byte[] Secret(JsonObject u) => Convert.FromHexString(Str(u, "secret_hex") ?? "");
    static string CounterKey(JsonObject u) => ((Str(u, "realm") ?? "") + "\\" + Str(u, "name")).ToLowerInvariant();

    // Callers hold Lock. With a state file, counters are read from it and written back to it.
    static long GetCounter(JsonObject u)
    {
        if (StatePath != null && File.Exists(StatePath))
            foreach (var kv in JsonNode.Parse(File.ReadAllText(StatePath)).AsObject())
                Counters[kv.Key] = (long)kv.Value;
        return Counters.TryGetValue(CounterKey(u), out var c) ? c : Long(u, "hotp_counter", 0);
    }

    static void SetCounter(JsonObject u, long value)
    {
        Counters[CounterKey(u)] = value;
        if (StatePath == null) return;
        var o = new JsonObject();
        foreach (var kv in Counters) o[kv.Key] = kv.Value;
        File.WriteAllText(StatePath + ".tmp", o.ToJsonString());
        File.Move(StatePath + ".tmp", StatePath, true);
    }

    static string Hotp(byte[] secret, long counter, int digits)
    {
        var msg = BitConverter.GetBytes(counter);
        if (BitConverter.IsLittleEndian) Array.Reverse(msg);
        var h = HMACSHA1.HashData(secret, msg);
        int o = h[h.Length - 1] & 0xf;
        long bin = ((h[o] & 0x7f) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3];
        return (bin % (long)Math.Pow(10, digits)).ToString("D" + digits);
    }

    static string EmergencyCode(byte[] secret, DateTime day, int i)
    {
        var h = HMACSHA256.HashData(secret, Encoding.ASCII.GetBytes("emergency:" + day.ToString("yyMMdd") + ":" + i));
        long v = ((h[0] << 24) | (h[1] << 16) | (h[2] << 8) | h[3]) & 0x7fffffff;
        return (v % 100000000).ToString("D8");
    }

    // The client's RegistryUtils.GetHashingKey: SHA-256(Base64-decoded salt + ASCII shared secret).
    static byte[] HashingKey(JsonObject b)
    {
        try
        {
            var salt = Convert.FromBase64String(Str(b, "salt") ?? "");
            return SHA256.HashData(salt.Concat(Encoding.ASCII.GetBytes(Str(Data, "offline_shared_secret") ?? "")).ToArray());
        }
        catch (FormatException) { return null; }
    }

    static JsonArray Pair(byte[] key, string text)
    {
        var salt = RandomNumberGenerator.GetBytes(8);
        var hash = SHA256.HashData(salt.Concat(key).Concat(Encoding.ASCII.GetBytes(text)).ToArray());
        return new JsonArray(Convert.ToBase64String(salt), Convert.ToHexString(hash).ToLowerInvariant());
    }

    static bool PolicyOn(string name)
    {
        var s = Str(Data["policy"] as JsonObject, name);
        return s == null || s.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    static JsonObject Msg(string m) => new JsonObject { ["message"] = m };

    static string Str(JsonObject o, string k)
    {
        var n = o?[k];
        if (n == null) return null;
        return n is JsonValue v && v.TryGetValue<string>(out var s) ? s : n.ToJsonString();
    }

    static long Long(JsonObject o, string k, long def) => long.TryParse(Str(o, k), out var v) ? v : def;
}
