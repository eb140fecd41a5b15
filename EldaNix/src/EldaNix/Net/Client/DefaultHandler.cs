using System;
using System.Threading;
using EldaNix.MessageHandler;

namespace EldaNix.Net.Client
{
    /// <summary>
    /// The client's counterpart of the server's DefaultHandler: prints each message the client
    /// receives, and takes the server's answer to ServerVersion.
    /// </summary>
    public class DefaultHandler
    {
        private Client parent;
        private string serverVersion = string.Empty;
        private ManualResetEvent versionDone = new ManualResetEvent(false);

        public DefaultHandler(Client parent)
        {
            this.parent = parent;
        }

        public void HandleMessage(object sender, string message)
        {
            Header header = Header.Parse(message);
            if (header.MessageAction == "ServerVersion")
            {
                // Strips the header text, leaving only the version.
                serverVersion = message.Replace(header.ToString(), "");
                // Releases the wait in ServerVersion.
                versionDone.Set();
            }
            else
                Console.WriteLine("(Receive): " + message);
        }

        /// <summary>
        /// Asks the server for its version, and waits up to timeout milliseconds
        /// (null: the client's ConnectTimeout) for the answer
        /// </summary>
        /// <returns>the server's version, empty when none came</returns>
        public string ServerVersion(int? timeout)
        {
            // Cleared and reset before sending, so an earlier answer is not returned for this
            // request.
            serverVersion = string.Empty;
            versionDone.Reset();
            parent.Send("!version");
            // The result of WaitOne is not checked. On timeout serverVersion stays empty.
            versionDone.WaitOne(timeout ?? parent.ConnectTimeout);
            return serverVersion;
        }
    }
}
