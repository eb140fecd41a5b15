using System;
using System.Collections.Concurrent;
using System.IO;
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
        /// <summary>
        /// Port of the shared plain listener; SecureFixture uses a different one, so the two never
        /// collide.
        /// </summary>
        public const int Port = 5101;

        public ListenerFixture()
        {
            // Start returns before the listener is usable, so the loop waits until AsyncListener
            // reports an address, then allows another 200 ms before any test connects.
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
            // Subscribes before Connect so that messages raised during the handshake are captured
            // too.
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
            // The timeout applies to each message, not the whole call. Messages without the text
            // are taken and discarded, so three unrelated messages arriving 4 s apart keep it
            // waiting for about 12 s.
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
            // This is null if no server-side client has the same ClientID.
            return AsyncListener.clients.Find(c => c.ClientID == Module.ClientID);
        }
    }

    public static class ConsoleOutput
    {
        /// <summary>
        /// Runs the action with the console's output kept, and waits up to 5 s for the text in it.
        /// </summary>
        public static bool Shows(string text, Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // Console.Out now returns a synchronized wrapper, and locking it below keeps writers
            // out while the buffer is read.
            TextWriter synchronized = Console.Out;
            try
            {
                action();
                // 100 polls of 50 ms give the 5 s limit.
                for (int i = 0; i < 100; i++)
                {
                    lock (synchronized)
                    {
                        if (output.ToString().Contains(text))
                            return true;
                    }
                    Thread.Sleep(50);
                }
                return false;
            }
            finally
            {
                // Restores the real console even if the action throws.
                Console.SetOut(console);
            }
        }
    }
}
