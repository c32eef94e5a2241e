namespace DalriMex.Core.Messages
{
    public class EmergencyTokenRequestMessage : MessageBase
    {
        public string Username { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }

        public EmergencyTokenRequestMessage(dynamic expandoVersion)
        {
            FromExpando(expandoVersion);
        }

        public EmergencyTokenRequestMessage()
        {
        }

        public override void FromExpando(dynamic expandoVersion)
        {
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
