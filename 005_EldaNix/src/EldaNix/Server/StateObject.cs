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

        // Received data string.  
        public StringBuilder sb = new StringBuilder();
    } 
}
