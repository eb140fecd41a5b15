namespace EldaNix.Net.Messaging
{
    public class Message
    {
        /// <summary>
        /// Client.Send writes Header.ToString() and then Body.
        /// </summary>
        public Header Header;
        public string Body;
    }
}
