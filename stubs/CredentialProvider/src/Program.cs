// Stand-in for the logon screen's credential provider (a C++ DLL, not in this repository) on its
// side of the service's named pipe: sends one request built from its arguments, prints the
// answer's members as name=value lines, then says Disconnect.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO.Pipes;
using DalriMex.Core.Messages;
using DalriMex.Protocol;

namespace CredentialProviderClient
{
    class Program
    {
        const string Usage = "usage: CredentialProviderClient.exe\n" +
            "  login USER DOMAIN PASSWORD OTP [ADMIN_OVERRIDE]\n" +
            "  offline USER DOMAIN PASSWORD\n" +
            "  emergency USER DOMAIN PASSWORD\n" +
            "  tokeninfo USER DOMAIN [exempt]\n" +
            "  push start|poll|cancel USER DOMAIN PASSWORD\n" +
            "  hello";

        static int Main(string[] args)
        {
            dynamic request;
            try
            {
                request = Build(args);
            }
            catch (IndexOutOfRangeException)
            {
                request = null;
            }
            if (request == null)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", MessageSerializer.PipeName, PipeDirection.InOut))
                {
                    pipe.Connect(5000);
                    MessageSerializer.Write(pipe, request);
                    ExpandoObject answer = MessageSerializer.Read(pipe);
                    if (answer == null)
                        throw new System.IO.IOException("the service closed the connection");
                    foreach (KeyValuePair<string, object> member in answer)
                    {
                        object value = member.Key == "MessageType" ? (MessageType)(byte)member.Value : member.Value;
                        Console.WriteLine("{0}={1}", member.Key, value);
                    }
                    MessageSerializer.Write(pipe, (ExpandoObject)new EmptyMessage(MessageType.Disconnect).ToExpando());
                }
            }
            catch (Exception ex) when (ex is TimeoutException || ex is System.IO.IOException)
            {
                Console.Error.WriteLine("No answer from the service: {0}", ex.Message);
                return 1;
            }
            return 0;
        }

        /// <summary>The request bag for the arguments; request classes write no MessageType, so it is added here.</summary>
        static ExpandoObject Build(string[] args)
        {
            dynamic bag;
            switch (args.Length > 0 ? args[0] : "")
            {
                case "hello":
                    return (ExpandoObject)new EmptyMessage(MessageType.Hello).ToExpando();
                case "login":
                    bag = new LoginRequestMessage { Username = args[1], Domain = args[2], Password = args[3], Otp = args[4], AdminORName = args.Length > 5 ? args[5] : "" }.ToExpando();
                    bag.MessageType = (byte)MessageType.LoginRequest;
                    return bag;
                case "offline":
                    bag = new FetchOfflineOTPRequestMessage { Username = args[1], Domain = args[2], Password = args[3] }.ToExpando();
                    bag.MessageType = (byte)MessageType.FetchOfflineOTPRequest;
                    return bag;
                case "emergency":
                    bag = new EmergencyTokenRequestMessage { Username = args[1], Domain = args[2], Password = args[3] }.ToExpando();
                    bag.MessageType = (byte)MessageType.EmergencyTokenRequest;
                    return bag;
                case "tokeninfo":
                    bag = new TokenInfoRequestMessage { Username = args[1], Domain = args[2], ExemptOnly = args.Length > 3 && args[3] == "exempt" }.ToExpando();
                    bag.MessageType = (byte)MessageType.TokenInfoRequest;
                    return bag;
                case "push":
                    Dictionary<string, PushNotificationRequestMessage.CallReason> reasons = new Dictionary<string, PushNotificationRequestMessage.CallReason>
                    {
                        { "start", PushNotificationRequestMessage.CallReason.Start },
                        { "poll", PushNotificationRequestMessage.CallReason.GetResultIfReady },
                        { "cancel", PushNotificationRequestMessage.CallReason.Cancel },
                    };
                    if (!reasons.ContainsKey(args[1]))
                        return null;
                    bag = new PushNotificationRequestMessage { Operation = reasons[args[1]], Username = args[2], Domain = args[3], Password = args[4], AdminORName = "" }.ToExpando();
                    bag.MessageType = (byte)MessageType.PushNotificationRequest;
                    return bag;
            }
            return null;
        }
    }
}
