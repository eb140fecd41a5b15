using System;
using System.Net;
using System.Net.Sockets;
using EldaNix.Client;
using EldaNix.Net.Messaging;

namespace EldaNix.Net.Client
{
    /// <summary>
    /// A ClientModule that connects by host name, sends Messages,
    /// and hands what it receives to its DefaultHandler.
    /// </summary>
    public class Client : ClientModule
    {
        private DefaultHandler defaultHandler;
        public DefaultHandler DefaultHandler
        {
            get { return defaultHandler; }
        }

        public Client()
        {
            defaultHandler = new DefaultHandler(this);
            // Every received message goes through the DefaultHandler, including the answer to
            // ServerVersion.
            OnDataReceived += defaultHandler.HandleMessage;
        }

        /// <summary>
        /// Connects to the first IPv4 address of the host
        /// </summary>
        public void Connect(string host, int port)
        {
            try
            {
                // Array.Find gives null when the host has no IPv4 address. The IPEndPoint
                // constructor then throws, and the catch logs it.
                IPAddress address = Array.Find(Dns.GetHostAddresses(host), a => a.AddressFamily == AddressFamily.InterNetwork);
                Connect(new IPEndPoint(address, port));
            }
            catch (Exception ex)
            {
                logger.Error("Connect(string, int), " + host + ":" + port);
                logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Sends the message's header followed by its body
        /// </summary>
        public void Send(Message message)
        {
            // Both parts go out in one string, so one frame.
            Send(message.Header.ToString() + message.Body);
        }
    }
}
