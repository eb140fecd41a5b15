using System;
using System.IO;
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
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            AsynchronousSocketClient client = new AsynchronousSocketClient();
            try
            {
                client.Connect(listener.LocalEndpoint);
                Socket server = listener.AcceptSocket();
                server.Send(Encoding.ASCII.GetBytes("hello there"));
                client.Send("ping");
                byte[] buffer = new byte[4];
                server.ReceiveTimeout = 5000;
                Assert.Equal(4, server.Receive(buffer));
                Assert.Equal("ping", Encoding.ASCII.GetString(buffer));
                for (int i = 0; i < 100 && !output.ToString().Contains("Data : hello there"); i++)
                    Thread.Sleep(50);
                Assert.Contains("Data : hello there", output.ToString());
            }
            finally
            {
                Console.SetOut(console);
                client.Shutdown();
                listener.Stop();
            }
        }
    }
}
