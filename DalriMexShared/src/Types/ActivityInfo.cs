namespace DalriMex.Shared.Types
{
    /// <summary>A push approval request: who, and which step (start, poll, cancel).</summary>
    public class PushNotificationInfo
    {
        public string Username { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }
        public string AdminORName { get; set; }
        public byte Operation { get; set; }
    }

    /// <summary>A request for the offline or emergency codes of a user.</summary>
    public class FetchTokensInfo
    {
        public string Username { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }
    }

    /// <summary>A token-information query; ExemptOnly stops after the exemption rules.</summary>
    public class TokenInfo
    {
        public string Username { get; set; }
        public string Domain { get; set; }
        public bool ExemptOnly { get; set; }
    }

    /// <summary>The results of the plugins that handled the same request before.</summary>
    public class PushNotificationActivityInfo
    {
    }

    public class FetchTokensActivityInfo
    {
    }

    public class TokenInfoActivityInfo
    {
    }
}
