/*
 * Login answer: it carries the request's five members plus Message and Result, and stamps its bag
 * with the LoginResponse type byte.
 */
using System.Dynamic;

namespace DalriMex.Core.Messages
{
    public class LoginResponseMessage : LoginRequestMessage
    {
        public string Message { get; set; }
        public bool Result { get; set; }

        public LoginResponseMessage(dynamic expandoVersion)
        {
            FromExpando(expandoVersion);
        }

        public LoginResponseMessage()
        {
        }

        public override void FromExpando(dynamic expandoVersion)
        {
            // The cast binds this call statically, because C# cannot dispatch a base call
            // dynamically, so passing the dynamic bag unchanged would not compile.
            base.FromExpando((ExpandoObject)expandoVersion);
            Message = expandoVersion.Message;
            Result = expandoVersion.Result;
        }

        public override object ToExpando()
        {
            dynamic expandoVersion = base.ToExpando();
            expandoVersion.Message = Message;
            expandoVersion.Result = Result;
            // Cast to byte because MessageSerializer.Write carries only null, string, bool, byte
            // and int values, and an enum value would make it throw.
            expandoVersion.MessageType = (byte)MessageType.LoginResponse;
            return expandoVersion;
        }
    }
}
