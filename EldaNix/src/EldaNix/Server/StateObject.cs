using System.IO;
using System.Text;
using System.Net.Sockets;
namespace EldaNix.Server
{
    // State object for reading client data asynchronously  
    public class StateObject
    {
        // Client  socket.  
        public Socket workSocket = null;

        // What is read and written: the socket's NetworkStream, or an SslStream over it.
        public Stream workStream = null;

        // Size of receive buffer.  
        public const int BufferSize = 512;

        // Receive buffer.  
        public byte[] buffer = new byte[BufferSize];

        // What has come of the handshake frame so far.
        public byte[] backBuffer = new byte[1024];
        /// <summary>
        /// Bytes of backBuffer filled so far; a handshake frame can arrive across several reads, so
        /// this count carries over between them.
        /// </summary>
        public int backBufferCount = 0;

        // Received data string.  
        public StringBuilder sb = new StringBuilder();
    } 
}
