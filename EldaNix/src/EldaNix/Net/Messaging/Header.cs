namespace EldaNix.Net.Messaging
{
    /// <summary>
    /// Same members as EldaNix.MessageHandler.Header, under the Net.Messaging namespace.
    /// </summary>
    public class Header : EldaNix.MessageHandler.Header
    {
    }
}
