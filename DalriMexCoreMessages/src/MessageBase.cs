namespace DalriMex.Core.Messages
{
    /// <summary>
    /// A message of the pipe protocol. On the wire every message is a bag of named values
    /// (an ExpandoObject); each message class reads itself from a bag and writes itself to one.
    /// </summary>
    public abstract class MessageBase
    {
        public abstract void FromExpando(dynamic expandoVersion);

        public abstract object ToExpando();
    }
}
