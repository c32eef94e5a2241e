/*
 * Extends the push-notification request with Result and Wait flags and converts the message to and
 * from a dynamic ExpandoObject. Each direction first goes through the base class, so inherited
 * fields are handled first and these two flags are layered on top.
 */
using System.Dynamic;
using DalriMex.Protocol;

namespace DalriMex.Core.Messages
{
    public class PushNotificationResponseMessage : PushNotificationRequestMessage
    {
        public PushNotificationResponseMessage() {}

        public PushNotificationResponseMessage(dynamic expandoVersion)
        {
            FromExpando(expandoVersion);
        }

        public bool Result { get; set; }

        public bool Wait { get; set; }

        public override void FromExpando(dynamic expandoVersion)
        {
            base.FromExpando((ExpandoObject) expandoVersion);
            Result = expandoVersion.Result;
            Wait = expandoVersion.Wait;
        }

        public override dynamic ToExpando()
        {
            var expando = base.ToExpando();
            expando.Result = Result;
            expando.Wait = Wait;
            // Set after the base call, so this tag replaces any MessageType the base expando
            // already carried.
            expando.MessageType = (byte) MessageType.PushNotificationResponse;
            return expando;
        }
    }
}
