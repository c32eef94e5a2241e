/*
 * Checks the message layer without the service: each message class is turned into an ExpandoObject
 * with ToExpando, written by MessageSerializer to a memory stream, read back and rebuilt with
 * FromExpando. Further tests check which classes stamp their MessageType into the bag, and that
 * the serializer rejects a stream cut short and a value type it cannot write.
 */
using System.Dynamic;
using System.IO;
using DalriMex.Core.Messages;
using DalriMex.Protocol;
using Xunit;

namespace DalriMex.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// Writes the message, rewinds, reads it into a new T, then requires a second Read to
        /// return null. A clean end of stream therefore gives null rather than an exception, and
        /// one Write produced exactly one message.
        /// </summary>
        private static T RoundTrip<T>(MessageBase message) where T : MessageBase, new()
        {
            MemoryStream pipe = new MemoryStream();
            MessageSerializer.Write(pipe, (ExpandoObject)message.ToExpando());
            pipe.Position = 0;
            T copy = new T();
            copy.FromExpando(MessageSerializer.Read(pipe));
            Assert.Null(MessageSerializer.Read(pipe));
            return copy;
        }

        [Fact]
        public void EveryMessageClassSurvivesTheWire()
        {
            // A null Password must come back as null, not as an empty string.
            var login = RoundTrip<LoginResponseMessage>(new LoginResponseMessage { Username = "u", Domain = "D", Password = null, Otp = "123456", AdminORName = "adm", Result = true, Message = "ok" });
            Assert.Equal(("u", "D", (string)null, "123456", "adm", true, "ok"), (login.Username, login.Domain, login.Password, login.Otp, login.AdminORName, login.Result, login.Message));

            var offline = RoundTrip<FetchOfflineOTPResponseMessage>(new FetchOfflineOTPResponseMessage { Username = "u", Domain = "D", Password = "p", Result = true, Message = "m" });
            Assert.Equal(("u", "D", "p", true, "m"), (offline.Username, offline.Domain, offline.Password, offline.Result, offline.Message));

            var emergency = RoundTrip<EmergencyTokenResponseMessage>(new EmergencyTokenResponseMessage { Username = "u", Domain = "D", Password = "p", Result = false, Message = "m" });
            Assert.Equal(("u", "D", "p", false, "m"), (emergency.Username, emergency.Domain, emergency.Password, emergency.Result, emergency.Message));

            // The Operation enum and the Wait flag must keep their values on the way through.
            var push = RoundTrip<PushNotificationResponseMessage>(new PushNotificationResponseMessage { Username = "u", Domain = "D", Password = "p", AdminORName = "", Operation = PushNotificationRequestMessage.CallReason.GetResultIfReady, Result = false, Wait = true });
            Assert.Equal(("u", PushNotificationRequestMessage.CallReason.GetResultIfReady, false, true), (push.Username, push.Operation, push.Result, push.Wait));

            var info = RoundTrip<TokenInfoResponseMessage>(new TokenInfoResponseMessage { Username = "u", Domain = "D", ExemptOnly = true, Exempt = true });
            Assert.Equal(("u", "D", true, true), (info.Username, info.Domain, info.ExemptOnly, info.Exempt));

            var sid = RoundTrip<SidResponseMessage>(new SidResponseMessage { Session = 3, Sid = "S-1-5-18" });
            Assert.Equal((3, "S-1-5-18"), (sid.Session, sid.Sid));

            // An EmptyMessage carries nothing but its type.
            var hello = RoundTrip<EmptyMessage>(new EmptyMessage(MessageType.Hello));
            Assert.Equal(MessageType.Hello, hello.MessageType);
        }

        [Fact]
        public void ResponsesStampTheirTypeAndRequestsDoNot()
        {
            dynamic response = new TokenInfoResponseMessage().ToExpando();
            Assert.Equal((byte)MessageType.TokenInfoResponse, (byte)response.MessageType);
            dynamic login = new LoginResponseMessage().ToExpando();
            Assert.Equal((byte)MessageType.LoginResponse, (byte)login.MessageType);
            // Request classes leave MessageType out of their bag, which is why ServiceTests.Ask
            // adds it before writing.
            Assert.False(((System.Collections.Generic.IDictionary<string, object>)new TokenInfoRequestMessage().ToExpando()).ContainsKey("MessageType"));
        }

        [Fact]
        public void TruncatedMessageAndUnsupportedValueAreRefused()
        {
            MemoryStream pipe = new MemoryStream();
            dynamic bag = new ExpandoObject();
            bag.Name = "x";
            MessageSerializer.Write(pipe, bag);
            // Every byte but the last is copied, so the message ends midway and Read throws
            // EndOfStreamException instead of returning the null of a clean end.
            byte[] cut = new byte[pipe.Length - 1];
            System.Array.Copy(pipe.ToArray(), cut, cut.Length);
            Assert.Throws<EndOfStreamException>(() => MessageSerializer.Read(new MemoryStream(cut)));

            // Adding a double to the bag makes Write throw InvalidDataException.
            bag.When = 1.5;
            Assert.Throws<InvalidDataException>(() => MessageSerializer.Write(new MemoryStream(), (ExpandoObject)bag));
        }
    }
}
