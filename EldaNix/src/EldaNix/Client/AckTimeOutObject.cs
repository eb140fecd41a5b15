namespace EldaNix.Client
{
    /// <summary>
    /// Pairs a message ID with a timeout; defaults are null and zero.
    /// </summary>
    public class AckTimeOutObject
    {
        public string msgID;
        public int timeout;
    }
}
