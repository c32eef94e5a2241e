/*
 * Adds a text message and a boolean result to the emergency token request message, and reads and
 * writes both alongside the base fields on a dynamic ExpandoObject.
 */
using System.Dynamic;

namespace DalriMex.Core.Messages
{
    public class EmergencyTokenResponseMessage : EmergencyTokenRequestMessage
    {
        public string Message { get; set; }
        public bool Result { get; set; }

        public EmergencyTokenResponseMessage(dynamic expandoVersion)
        {
            FromExpando(expandoVersion);
        }

        public EmergencyTokenResponseMessage()
        {

        }

        public override void FromExpando(dynamic expandoVersion)
        {
            // The cast to ExpandoObject makes any other dynamic input fail here, before Message or
            // Result is read.
            base.FromExpando((ExpandoObject)expandoVersion);

            Message = expandoVersion.Message;
            Result = expandoVersion.Result;
        }

        public override object ToExpando()
        {
            dynamic expandoVersion = base.ToExpando();
            expandoVersion.Message = Message;
            expandoVersion.Result = Result;
            // This is set last, so it replaces any MessageType the base wrote.
            expandoVersion.MessageType = (byte)MessageType.EmergencyTokenResponse;
            return expandoVersion;
        }
    }
}
