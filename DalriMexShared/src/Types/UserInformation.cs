namespace DalriMex.Shared.Types
{
    /// <summary>
    /// The user of a logon as the credential provider sends it; the plugin may replace the
    /// user name and domain with the ones it resolved.
    /// </summary>
    public class UserInformation
    {
        public string Username { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }
        public string FortiTokenOTP { get; set; }
        public string AdminORName { get; set; }
    }
}
