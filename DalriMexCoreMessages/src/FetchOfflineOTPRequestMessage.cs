/*
 * A request carrying a username, domain and password, converted to and from a dynamic
 * ExpandoObject with one property per field; its ToExpando writes no MessageType.
 */
namespace DalriMex.Core.Messages
{
    public class FetchOfflineOTPRequestMessage : MessageBase
    {
        public string Username { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }

        public FetchOfflineOTPRequestMessage(dynamic expandoVersion)
        {
            FromExpando(expandoVersion);
        }

        public FetchOfflineOTPRequestMessage()
        {
        }

        public override void FromExpando(dynamic expandoVersion)
        {
            // The explicit string casts make a non-string value fail at runtime binding, and a
            // missing property on an ExpandoObject throws rather than yielding null.
            Username = (string)expandoVersion.Username;
            Domain = (string)expandoVersion.Domain;
            Password = (string)expandoVersion.Password;
        }

        public override object ToExpando()
        {
            dynamic expandoVersion = new System.Dynamic.ExpandoObject();
            expandoVersion.Username = Username;
            expandoVersion.Domain = Domain;
            expandoVersion.Password = Password;
            return expandoVersion;

        }
    }
}
