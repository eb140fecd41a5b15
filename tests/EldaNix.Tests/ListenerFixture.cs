using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using EldaNix.Client;
using EldaNix.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EldaNix.Tests
{
    using Server = EldaNix.Net.Server.Server;

    /// <summary>
    /// AsyncListener is static and never stops: one listener serves every test of the collection.
    /// </summary>
    public class ListenerFixture
    {
        public const int Port = 5101;

        public ListenerFixture()
        {
            new Server(Port).Start();
            while (AsyncListener.ServerIP == string.Empty)
                Thread.Sleep(50);
            Thread.Sleep(200);
        }
    }

    [CollectionDefinition("Listener")]
    public class ListenerCollection : ICollectionFixture<ListenerFixture> { }

    /// <summary>
    /// A ClientModule and what its OnDataReceived got.
    /// </summary>
    public class Peer
    {
        public ClientModule Module;
        public BlockingCollection<string> Received = new BlockingCollection<string>();

        public Peer(ClientModule module, int port)
        {
            Module = module;
            Module.OnDataReceived += (sender, data) => Received.Add(data);
            Module.Connect(new IPEndPoint(IPAddress.Loopback, port));
        }

        public Peer(int port = ListenerFixture.Port) : this(new ClientModule(), port) { }

        /// <summary>
        /// Waits for a message that holds the text; true when one came.
        /// </summary>
        public bool WaitFor(string text, int milliseconds = 5000)
        {
            string message;
            while (Received.TryTake(out message, milliseconds))
            {
                if (message.Contains(text))
                    return true;
            }
            return false;
        }

        public ServerModule OnServer()
        {
            Assert.True(WaitFor("Handshake Complete"));
            return AsyncListener.clients.Find(c => c.ClientID == Module.ClientID);
        }
    }
}
