/*
 * Unit tests for RestAPIBase and RestAPIAuth. They check how HTTP responses given as fixed byte
 * arrays are parsed, the order in which configured servers are tried from the preferred index, and
 * the result VerifyOTP gives when nothing listens, with and without the allow-on-fail flag.
 */
using System;
using System.Text;
using DalriMex.RestAPI;
using Xunit;

namespace DalriMex.Tests
{
    public class RestApiTests
    {
        /// <summary>
        /// Passes a complete raw response as bytes, with its length, straight to ReadHTTPResponse;
        /// the test itself opens no connection.
        /// </summary>
        private static RestMessage Parse(string raw)
        {
            RestAPIBase api = new RestAPIBase("", "host", "host", "admin", "key", false, null, false, false);
            byte[] bytes = Encoding.UTF8.GetBytes(raw);
            return api.ReadHTTPResponse(null, DateTime.UtcNow, null, bytes.Length, bytes);
        }

        [Fact]
        public void ResponseWithContentLengthIsParsed()
        {
            // Content-Length 15 covers exactly the JSON object, so the "trailing" text after it is
            // left out of content.
            RestMessage m = Parse("HTTP/1.1 401 Unauthorized\r\nDate: Sun, 13 Dec 2026 10:00:00 GMT\r\nFac-Api-Version: 2\r\nContent-Length: 15\r\n\r\n{\"message\":\"x\"}trailing");
            Assert.Equal(401, m.code);
            Assert.Equal("Unauthorized", m.phrase);
            Assert.Equal("Sun, 13 Dec 2026 10:00:00 GMT", m.sDateTime);
            Assert.Equal("2", m.version);
            Assert.Equal("{\"message\":\"x\"}", m.content);
            Assert.False(m.IsResponseSuccess());
            // With true as the first argument the string holds status, phrase and the body in
            // brackets.
            Assert.Equal("401 Unauthorized [{\"message\":\"x\"}]", m.ResponseCodeToString(true, null, null));
        }

        [Fact]
        public void ChunkedResponseIsJoined()
        {
            // Chunk sizes are hexadecimal (5 and 6 bytes); the zero-size chunk ends the body, and
            // the chunks are joined in order.
            RestMessage m = Parse("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n5\r\nhello\r\n6\r\n world\r\n0\r\n\r\n");
            Assert.True(m.chunked);
            Assert.Equal("hello world", m.content);
            Assert.True(m.IsResponse2xx());
        }

        [Fact]
        public void MultiByteBodyIsCountedInBytesAndDecodedWithItsCharset()
        {
            // "Grüße" is 7 bytes in UTF-8: Content-Length and chunk sizes count those.
            RestMessage plain = Parse("HTTP/1.1 200 OK\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: 21\r\n\r\n{\"message\":\"Grüße\"}");
            Assert.Equal("{\"message\":\"Grüße\"}", plain.content);
            // "Grüße" is five characters but seven UTF-8 bytes, hence chunk size 7.
            RestMessage chunked = Parse("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n7\r\nGrüße\r\n0\r\n\r\n");
            Assert.Equal("Grüße", chunked.content);
        }

        [Fact]
        public void ServerRotationStartsAtThePreferredServerAndWrapsOnce()
        {
            // The last argument is the preferred index. With two servers, rotation starts at 1,
            // moves to 0, which is the last one to try, and then UseNextTalviTra returns false and
            // the current index is back at the start, 1.
            RestAPIBase api = new RestAPIBase("", "a", "a", "admin", "key", false, null, false, false, 1);
            api.AddTalviTra("b", "b", "admin", "key", false, null);
            Assert.Equal(1, api.GetStartTalviTra());
            Assert.Equal(1, api.GetCurrentTalviTra());
            Assert.False(api.IsLastTalviTra());
            Assert.True(api.UseNextTalviTra());
            Assert.Equal(0, api.GetCurrentTalviTra());
            Assert.True(api.IsLastTalviTra());
            Assert.False(api.UseNextTalviTra());
            Assert.Equal(1, api.GetCurrentTalviTra());

            // A preferred index of 5 with a single server falls back to 0, which is at once the
            // last.
            RestAPIBase single = new RestAPIBase("", "a", "a", "admin", "key", false, null, false, false, 5);
            Assert.Equal(0, single.GetStartTalviTra());
            Assert.True(single.IsLastTalviTra());
        }

        [Fact]
        public void UnreachableServerFailsOrPassesThroughWithAllowOnFail()
        {
            // Nothing listens on port 443 of this loopback address.
            RestAPIAuth strict = new RestAPIAuth("", "127.0.0.3", "127.0.0.3", "admin", 0, 5, false, "key", false, null);
            var refused = strict.VerifyOTP(new RestAPIAuth.UserObj("user", null, "123456", (string)null));
            Assert.False(refused.Success);
            Assert.Equal(-1, refused.Code);
            Assert.Contains("[OTP verification failed because the destination is unavailable]", refused.Message);

            // The only change from the call above is the seventh argument set to true, which turns
            // the unreachable server into a success with code 20002.
            RestAPIAuth lenient = new RestAPIAuth("", "127.0.0.3", "127.0.0.3", "admin", 0, 5, true, "key", false, null);
            var allowed = lenient.VerifyOTP(new RestAPIAuth.UserObj("user", null, "123456", (string)null));
            Assert.True(allowed.Success);
            Assert.Equal(20002, allowed.Code);
        }
    }
}
