using System.Threading;
using EldaNix.Server;

namespace EldaNix.Net.Server
{
    /// <summary>
    /// The listening server on a port of its own: Start runs the AsyncListener on a background thread.
    /// </summary>
    public class Server : AsyncListener
    {
        private int port;

        private bool secure = false;
        /// <summary>
        /// if true, the clients connect over TLS
        /// </summary>
        public bool Secure
        {
            set { secure = value; }
            get { return secure; }
        }

        public Server(int port)
        {
            this.port = port;
        }

        /// <summary>
        /// Starts listening on the port, and returns
        /// </summary>
        public void Start()
        {
            Thread listening = new Thread(() => StartListening(port));
            listening.IsBackground = true;
            listening.Start();
        }
    }
}
