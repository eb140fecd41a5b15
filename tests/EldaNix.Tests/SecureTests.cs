using System;
using System.Threading;
using EldaNix.Client;
using EldaNix.Server;
using Xunit;

namespace EldaNix.Tests
{
    using Client = EldaNix.Net.Client.Client;
    using Server = EldaNix.Net.Server.Server;

    /// <summary>
    /// A secure Server of its own; the certificate is static, so the other tests get plain connections back after these.
    /// </summary>
    public class SecureFixture : IDisposable
    {
        public const int Port = 5102;

        public SecureFixture()
        {
            Server server = new Server(Port);
            server.Secure = true;
            server.Start();
            // Waits a fixed second for the secure listener to come up.
            Thread.Sleep(1000);
        }

        public void Dispose()
        {
            // Clears the static certificate so that servers started later are plain.
            AsyncListener.Certificate = null;
        }
    }

    [Collection("Listener")]
    public class SecureTests : IClassFixture<SecureFixture>
    {
        private static Client SecureClient()
        {
            Client client = new Client();
            client.Secure = true;
            return client;
        }

        [Fact]
        public void SecureClientGetsHandshakeAndReplies()
        {
            Peer peer = new Peer(SecureClient(), SecureFixture.Port);

            Assert.True(peer.Module.isReady);
            peer.Module.Send("!repeat over tls");
            Assert.True(peer.WaitFor("over tls"));
        }

        [Fact]
        public void PlainClientIsRefusedAndTheServerGoesOn()
        {
            ClientModule plain = new ClientModule();
            bool timedOut = false;
            // Connect raises this before it returns, so the flag is already set when the Peer
            // constructor finishes.
            plain.OnConnectionTimeOut += (sender, data) => timedOut = true;

            Peer refused = new Peer(plain, SecureFixture.Port);

            Assert.True(timedOut);
            Assert.False(refused.Module.isReady);
            // A secure client still gets through, which shows the refused connection did not stop
            // the server.
            Assert.True(new Peer(SecureClient(), SecureFixture.Port).Module.isReady);
        }

        [Fact]
        public void AnnouncesFromSeveralClientsAtOnceAllArrive()
        {
            Peer[] peers = new Peer[3];
            Thread[] senders = new Thread[3];
            for (int i = 0; i < peers.Length; i++)
            {
                peers[i] = new Peer(SecureClient(), SecureFixture.Port);
                // Handshake messages are used up here so that they are not counted among the
                // announces below.
                Assert.True(peers[i].WaitFor("Handshake Complete"));
            }
            for (int i = 0; i < senders.Length; i++)
            {
                // Copied per iteration so each thread sends through its own peer.
                Peer sender = peers[i];
                senders[i] = new Thread(() => { for (int n = 0; n < 20; n++) sender.Module.Send("!announce " + n); });
                senders[i].Start();
            }

            foreach (Peer peer in peers)
            {
                // 3 senders × 20 announces each make 60 messages per peer. An empty text matches
                // any message, so each call takes exactly one and may wait up to 2 s for it.
                for (int n = 0; n < 60; n++)
                    Assert.True(peer.WaitFor("", 2000));
            }
        }
    }
}
