/*
 * Adds a Sid string to the session request and tags the expando as a SidResponse, reusing the base
 * class for Session in both directions.
 */
using System.Dynamic;
using DalriMex.Protocol;

namespace DalriMex.Core.Messages
{
    public class SidResponseMessage : SidRequestMessage
    {
        public string Sid { get; set; }

        public SidResponseMessage(dynamic expandoVersion)
        {
            // The implicit base constructor is the parameterless one, so Session is parsed once,
            // through this override.
            FromExpando(expandoVersion);
        }

        public SidResponseMessage() {}

        public override void FromExpando(object expandoVersion)
        {
            dynamic data = expandoVersion;
            // The cast throws if the input is not an ExpandoObject.
            base.FromExpando((ExpandoObject) data);

            Sid = data.Sid;
        }

        public override dynamic ToExpando()
        {
            dynamic expando = base.ToExpando();
            expando.Sid = Sid;
            expando.MessageType = (byte) MessageType.SidResponse;
            return expando;
        }
    }
}
