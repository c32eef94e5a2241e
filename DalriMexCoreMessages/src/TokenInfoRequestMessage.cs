/*
 * Token info request with a username, a domain and an exempt-only flag, copied to and from an
 * ExpandoObject whose members have the same names. The dynamic constructor fills the properties
 * through FromExpando.
 */
using System.Dynamic;

namespace DalriMex.Core.Messages
{
    public class TokenInfoRequestMessage : MessageBase
    {
        public string Username { get; set; }
        public string Domain { get; set; }
        public bool ExemptOnly { get; set; }

        public TokenInfoRequestMessage(dynamic expandoVersion)
        {
            FromExpando(expandoVersion);
        }

        public TokenInfoRequestMessage() { }

        public override void FromExpando(dynamic expandoVersion)
        {
            // If a member is missing, the dynamic read throws. The bool cast also throws if
            // ExemptOnly is null.
            Username = (string)expandoVersion.Username;
            Domain = (string)expandoVersion.Domain;
            ExemptOnly = (bool)expandoVersion.ExemptOnly;
        }

        public override dynamic ToExpando()
        {
            // No MessageType member is added here.
            dynamic exObj = new ExpandoObject();
            exObj.Username = Username;
            exObj.Domain = Domain;
            exObj.ExemptOnly = ExemptOnly;
            return exObj;
        }
    }
}
