namespace DalriMex.Shared.Types
{
    /// <summary>
    /// The answer of a plugin step: whether it succeeded, a numeric code (HTTP status or one of
    /// the plugin's own codes) and a message for the log and the user.
    /// </summary>
    public struct BooleanResult
    {
        public bool Success { get; set; }
        public int Code { get; set; }
        public string Message { get; set; }
    }
}
