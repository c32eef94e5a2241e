/*
 * Token info response that adds an Exempt flag to the request's fields, reusing the base
 * conversions and stamping a MessageType byte on output.
 */
using System.Dynamic;

namespace DalriMex.Core.Messages
{
    public class TokenInfoResponseMessage : TokenInfoRequestMessage
    {
        public bool Exempt { get; set; }

        public TokenInfoResponseMessage(dynamic expandoVersion)            
        {
            FromExpando(expandoVersion);
        }

        public TokenInfoResponseMessage() { }

        public override void FromExpando(dynamic expandoVersion)
        {
            // The cast requires a real ExpandoObject; other dynamic objects throw.
            base.FromExpando((ExpandoObject)expandoVersion);
            Exempt = (bool)expandoVersion.Exempt;
        }

        public override dynamic ToExpando()
        {
            dynamic exObj = base.ToExpando();
            exObj.Exempt = Exempt;
            // This stores byte 15; FromExpando does not read it back.
            exObj.MessageType = (byte)MessageType.TokenInfoResponse;
            return exObj;
        }
    }
}
