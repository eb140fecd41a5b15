using System;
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

            // Passes null and expects the version of the assembly that holds AsyncListener.
            Assert.Equal(typeof(AsyncListener).Assembly.GetName().Version.ToString(), client.DefaultHandler.ServerVersion(null));
        }

        [Fact]
        public void DefaultHandlerPrintsTheReplyToASentMessage()
        {
            Client client = new Client();
            client.Connect("localhost", ListenerFixture.Port);

            // The server repeats the text after "!repeat", and the default handler prints the
            // reply to the console.
            Assert.True(ConsoleOutput.Shows("(Receive): hello", () =>
                client.Send(new Message() { Header = new Header() { MessageType = "OpenChat" }, Body = "!repeat hello" })));
        }
    }
}
