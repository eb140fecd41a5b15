using System;
using System.IO;
using System.Threading;
using EldaNix.Net.Messaging;
using EldaNix.Server;
using Xunit;

namespace EldaNix.Tests
{
    using Client = EldaNix.Net.Client.Client;

    [Collection("Listener")]
    public class NetApiTests
    {
        [Fact]
        public void ClientConnectsByHostName()
        {
            Client client = new Client();
            client.Connect("localhost", ListenerFixture.Port);

            Assert.True(client.isReady);
        }

        [Fact]
        public void ServerVersionIsTheLibrarysVersion()
        {
            Client client = new Client();
            client.Connect("localhost", ListenerFixture.Port);

            Assert.Equal(typeof(AsyncListener).Assembly.GetName().Version.ToString(), client.DefaultHandler.ServerVersion(null));
        }

        [Fact]
        public void DefaultHandlerPrintsTheReplyToASentMessage()
        {
            Client client = new Client();
            client.Connect("localhost", ListenerFixture.Port);
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                client.Send(new Message() { Header = new Header() { MessageType = "OpenChat" }, Body = "!repeat hello" });
                for (int i = 0; i < 100 && !output.ToString().Contains("(Receive): hello"); i++)
                    Thread.Sleep(50);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("(Receive): hello", output.ToString());
        }
    }
}
