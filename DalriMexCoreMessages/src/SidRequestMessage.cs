/*
 * Holds a session number and copies it to and from an ExpandoObject, with no MessageType tag of
 * its own.
 */
using System.Dynamic;
using DalriMex.Protocol;

namespace DalriMex.Core.Messages
{
    public class SidRequestMessage : MessageBase
    {
        public int Session { get; set; }

        public SidRequestMessage(dynamic expandoVersion)
        {
            FromExpando(expandoVersion);
        }

        public SidRequestMessage() {}
        public override void FromExpando(object expandoVersion)
        {
            dynamic data = expandoVersion;

            // An ExpandoObject without a Session member throws at runtime here instead of leaving
            // the default zero.
            Session = data.Session;
        }

        public override dynamic ToExpando()
        {
            dynamic expando = new ExpandoObject();
            expando.Session = Session;
            return expando;
        }
    }
}
