/*
 * Carries only a message type and no payload, stored on the ExpandoObject as a byte and cast back
 * to the MessageType enum when read.
 */
using System.Dynamic;

namespace DalriMex.Core.Messages
{
    public class EmptyMessage : MessageBase
    {
        public MessageType MessageType { get; set; }

        /// <summary>
        /// The parameterless constructor leaves MessageType at its default enum value.
        /// </summary>
        public EmptyMessage()
        {
        }

        public EmptyMessage(MessageType type)
        {
            this.MessageType = type;
        }

        public override void FromExpando(dynamic expandoVersion)
        {
            this.MessageType = (MessageType)expandoVersion.MessageType;
        }

        public override object ToExpando()
        {
            dynamic expandoVersion = new ExpandoObject();
            expandoVersion.MessageType = (byte) MessageType;
            return expandoVersion;
        }
    }
}
