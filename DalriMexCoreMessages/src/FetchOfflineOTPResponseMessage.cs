/*
 * Carries a fetch-offline-OTP reply made of the request's fields plus a text message and a success
 * flag, and converts it to and from an ExpandoObject by adding its own fields to the base class's
 * conversion.
 */
using System.Dynamic;

namespace DalriMex.Core.Messages
{
    public class FetchOfflineOTPResponseMessage : FetchOfflineOTPRequestMessage
    {
        public string Message { get; set; }

        public bool Result { get; set; }
        public FetchOfflineOTPResponseMessage(dynamic expandoVersion)
            : this()
        {
            FromExpando(expandoVersion);
        }

        public FetchOfflineOTPResponseMessage()
        {
        }

        public override void FromExpando(dynamic expandoVersion)
        {
            // The cast throws InvalidCastException if the argument is any other dynamic type.
            base.FromExpando((ExpandoObject)expandoVersion);
            Message = expandoVersion.Message;
            Result = expandoVersion.Result;
        }

        public override dynamic ToExpando()
        {
            dynamic expando = base.ToExpando();
            expando.Message = Message;
            expando.Result = Result;

            // Set after the base call, so this type tag replaces any tag the base wrote.
            expando.MessageType = (byte)MessageType.FetchOfflineOTPResponse;
            return expando;
        }
    }
}
