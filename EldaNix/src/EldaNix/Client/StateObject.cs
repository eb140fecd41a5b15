using System.Net.Sockets;
using System.Text;

namespace EldaNix.Client
{
    /// <summary>
    /// Holds one socket's receive state; buffer size is fixed at compile time.
    /// </summary>
    public class StateObject
    {
        // Client socket.
        public Socket workSocket = null;
        // Size of receive buffer.
        public const int BufferSize = 10240;
        // Receive buffer.
        public byte[] buffer = new byte[BufferSize];
        // Received data string.
        public StringBuilder sb = new StringBuilder();
    }
}
