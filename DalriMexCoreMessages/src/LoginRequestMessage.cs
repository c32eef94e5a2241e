/*
 * Login request of the pipe protocol: FromExpando copies five named string members of a received
 * bag into properties, and ToExpando builds a new bag holding the same five members and no
 * MessageType.
 */
namespace DalriMex.Core.Messages
{
    public class LoginRequestMessage : MessageBase
    {
        public string Username { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }
        public string Otp { get; set; }
        public string AdminORName { get; set; }

        public LoginRequestMessage(dynamic expandoVersion)
        {
            FromExpando(expandoVersion);
        }

        public LoginRequestMessage()
        {
        }

        /// <summary>
        /// Every member must be present: reading a member the ExpandoObject lacks through dynamic
        /// throws, and a value that is neither a string nor null fails its cast.
        /// </summary>
        public override void FromExpando(dynamic expandoVersion)
        {
            Username = (string)expandoVersion.Username;
            Domain = (string)expandoVersion.Domain;
            Password = (string)expandoVersion.Password;
            Otp = (string)expandoVersion.Otp;
            AdminORName = (string)expandoVersion.AdminORName;
        }

        public override object ToExpando()
        {
            dynamic expandoVersion = new System.Dynamic.ExpandoObject();
            expandoVersion.Username = Username;
            expandoVersion.Domain = Domain;
            expandoVersion.Password = Password;
            expandoVersion.Otp = Otp;
            expandoVersion.AdminORName = AdminORName;
            return expandoVersion;
        }
    }
}
