namespace DalriMex.Core.Messages
{
    /// <summary>
    /// Asks for a user's emergency codes; it carries what the offline-code request carries.
    /// </summary>
    public class EmergencyTokenRequestMessage : FetchOfflineOTPRequestMessage
    {
        public EmergencyTokenRequestMessage(dynamic expandoVersion) : base((object)expandoVersion)
        {
        }

        public EmergencyTokenRequestMessage()
        {
        }
    }
}
