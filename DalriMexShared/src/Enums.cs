namespace DalriMex.Shared
{
    /// <summary>Step of a push approval; the numbers are those of the request message's CallReason.</summary>
    public enum PushOperation
    {
        Cancel = 0,
        Start = 1,
        WaitAndStop = 2
    }

    /// <summary>What a user's cache holds: the groups of the user, or its distinguished name.</summary>
    public enum CACHE_KIND
    {
        GROUPS,
        DN
    }

    /// <summary>Whether an offline HOTP counter still has to be sent to the server.</summary>
    public enum COUNTER_DIRTY
    {
        YES,
        NO,
        LEAVE_ALONE
    }
}
