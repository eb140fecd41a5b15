using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EldaNix.Client;
using Xunit;

namespace EldaNix.Tests
{
    public class SocketClientTests
    {
        [Fact]
        public void PrintsWhatArrivesAndSendsText()
        {
            // Port 0 lets the system choose a free port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            AsynchronousSocketClient client = new AsynchronousSocketClient();
            try
            {
                client.Connect(listener.LocalEndpoint);
                Socket server = listener.AcceptSocket();

                Assert.True(ConsoleOutput.Shows("Data : hello there", () => server.Send(Encoding.ASCII.GetBytes("hello there"))));
                // The count is 5, the length of "again", so only the second send is reported.
                Assert.True(ConsoleOutput.Shows("Read 5 bytes from socket. \n Data : again", () => server.Send(Encoding.ASCII.GetBytes("again"))));
                client.Send("ping");
                byte[] buffer = new byte[4];
                server.ReceiveTimeout = 5000;
                // The timeout makes Receive throw instead of hanging, and all four bytes are
                // expected in one read.
                Assert.Equal(4, server.Receive(buffer));
                Assert.Equal("ping", Encoding.ASCII.GetString(buffer));
                server.Close();
                // The peer closes first, and the client gets time to see it before Shutdown.
                Thread.Sleep(500);
                client.Shutdown();
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void ConnectReturnsWhenNoServerListens()
        {
            // Binds to get a free port and then stops, so nothing listens there. Connect must
            // still return within 5 s.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            EndPoint endPoint = listener.LocalEndpoint;
            listener.Stop();

            Assert.True(Task.Run(() => new AsynchronousSocketClient().Connect(endPoint)).Wait(5000));
        }
    }
}
