using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EldaNix.Client;
using Xunit;

namespace EldaNix.Tests
{
    public class SocketClientTests
    {
        [Fact]
        public void PrintsWhatArrivesAndSendsText()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            AsynchronousSocketClient client = new AsynchronousSocketClient();
            try
            {
                client.Connect(listener.LocalEndpoint);
                Socket server = listener.AcceptSocket();

                Assert.True(ConsoleOutput.Shows("Data : hello there", () => server.Send(Encoding.ASCII.GetBytes("hello there"))));
                client.Send("ping");
                byte[] buffer = new byte[4];
                server.ReceiveTimeout = 5000;
                Assert.Equal(4, server.Receive(buffer));
                Assert.Equal("ping", Encoding.ASCII.GetString(buffer));
                server.Close();
                Thread.Sleep(500);
                client.Shutdown();
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
