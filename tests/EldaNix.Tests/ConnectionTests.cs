using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EldaNix.Client;
using EldaNix.MessageHandler;
using EldaNix.Server;
using Xunit;

namespace EldaNix.Tests
{
    /// <summary>
    /// Tests in this collection share one listener and never run in parallel with each other.
    /// </summary>
    [Collection("Listener")]
    public class ConnectionTests
    {
        public class Recorder : MessageHandlerModule
        {
            /// <summary>
            /// The test never holds the instance that handles the message, so results come through
            /// this static collection.
            /// </summary>
            public static BlockingCollection<string> Messages = new BlockingCollection<string>();

            public Recorder()
            {
                // Must match ModuleType and the header's MessageType, "Recorded".
                msgType = "Recorded";
            }

            public override void HandleMessage(string message)
            {
                Messages.Add(message);
            }
        }

        [Fact]
        public void HandshakeGivesAnIdAndCommandsAnswer()
        {
            Peer first = new Peer();
            Peer second = new Peer();

            Assert.True(first.Module.isReady);
            Assert.NotEqual(-1, first.Module.ClientID);
            Assert.NotEqual(first.Module.ClientID, second.Module.ClientID);
            Assert.True(first.WaitFor("Handshake Complete"));
            first.Module.Send("!repeat hi");
            Assert.True(first.WaitFor("hi"));
            first.Module.Send("!commands");
            Assert.True(first.WaitFor("!announce\t: Announces"));
            first.Module.Send("!announce x");
            Assert.True(first.WaitFor("x"));
            Assert.True(second.WaitFor("x"));
        }

        [Fact]
        public void LargeAndBackToBackMessagesArriveWhole()
        {
            Peer peer = new Peer();
            Random random = new Random(7);
            StringBuilder text = new StringBuilder();
            // 20 KB is far beyond the 512-byte receive buffer, so the message spans many reads;
            // seed 7 keeps the text repeatable.
            while (text.Length < 20 * 1024)
                text.Append((char)random.Next('a', 'z' + 1));

            peer.Module.Send("!repeat " + text);
            Assert.True(peer.WaitFor(text.ToString()));
            // Sent back to back so both may land in one read and must still come out as two
            // messages.
            peer.Module.Send("!repeat one");
            peer.Module.Send("!repeat two");
            Assert.True(peer.WaitFor("one"));
            Assert.True(peer.WaitFor("two"));
        }

        [Fact]
        public void RegisteredModuleGetsMessagesOfItsTypeWithAnAction()
        {
            ModuleInfo info = new ModuleInfo();
            info.ModuleType = "Recorded";
            info.ClassName = typeof(Recorder).FullName;
            info.Module = typeof(Recorder).Assembly;
            AsyncListener.Modules.Add(info);
            Peer peer = new Peer();
            peer.OnServer();
            // Removed before sending: the handler set up at connect must stay with this client.
            AsyncListener.Modules.Remove(info);
            Header header = new Header();
            header.MessageType = "Recorded";
            header.MessageAction = "Store";

            peer.Module.Send(header + "kept");
            string message;
            Assert.True(Recorder.Messages.TryTake(out message, 5000));
            Assert.EndsWith("kept", message);
        }

        [Fact]
        public void ClientSurvivesTheServerClosingAndReconnects()
        {
            ClientModule module = new ClientModule();
            module.Reconnect = true;
            int connects = 0;
            ManualResetEvent disconnected = new ManualResetEvent(false);
            module.OnConnect += (sender, data) => connects++;
            module.OnDisconnect += (sender, data) => disconnected.Set();
            Peer peer = new Peer(module, ListenerFixture.Port);

            // Closing the server end forces the disconnect; with Reconnect set, connects should
            // reach 2.
            peer.OnServer().WorkSocket.Shutdown(SocketShutdown.Both);

            Assert.True(disconnected.WaitOne(5000));
            // Polls up to 100 × 50 ms = 5 s.
            for (int i = 0; i < 100 && connects < 2; i++)
                Thread.Sleep(50);
            Assert.Equal(2, connects);
            Assert.True(peer.WaitFor("Handshake Complete"));
            // Turned off first so Disconnect is final and no reconnect outlives the test.
            module.Reconnect = false;
            module.Disconnect();
        }

        [Fact]
        public void OnlyTheUnacknowledgedMessageTimesOut()
        {
            Peer peer = new Peer();
            ServerModule onServer = peer.OnServer();
            BlockingCollection<string> timedOut = new BlockingCollection<string>();
            peer.Module.OnAckTimedOut += (sender, data) => timedOut.Add(data);
            // ackNeed and backLog pair by position: ID "1" with "acknowledged", "2" with
            // "unacknowledged"; a timeout reports the backLog entry.
            peer.Module.ackNeed.AddRange(new[] { "1", "2" });
            peer.Module.backLog.AddRange(new[] { "acknowledged", "unacknowledged" });
            Header header = new Header();

            header.MessageID = "1";
            peer.Module.Send(header + "one");
            // Only ID 1 gets an ACK.
            onServer.SendACK("Test", "Done", "1", "", "test");
            header.MessageID = "2";
            peer.Module.Send(header + "two");

            string message;
            Assert.True(timedOut.TryTake(out message, 5000));
            Assert.Equal("unacknowledged", message);
            // A half-second wait with nothing proves the acknowledged message never times out.
            Assert.False(timedOut.TryTake(out message, 500));
        }

        [Fact]
        public void ClientAckReachesTheServer()
        {
            Peer peer = new Peer();
            peer.OnServer();

            Assert.True(ConsoleOutput.Shows("(Receive): /ACK-MT:Test,MA:Done,MID:4,MTo:server,-/Message Processed By: tests",
                () => peer.Module.SendACK("Test", "Done", "4", "server", "tests")));
        }

        [Fact]
        public void DisconnectedClientIsRemovedAndItsIdReused()
        {
            // Cleared so the ID freed here is the one handed out next.
            AsyncListener.reUsedID.Clear();
            Peer peer = new Peer();
            ServerModule onServer = peer.OnServer();

            peer.Module.Disconnect();
            for (int i = 0; i < 100 && onServer.WorkSocket.Connected; i++)
                Thread.Sleep(50);

            Assert.DoesNotContain(onServer, AsyncListener.clients);
            Assert.Empty(onServer.msgHandlers);
            Assert.Throws<ObjectDisposedException>(() => onServer.WorkSocket.Available);
            Assert.Equal(peer.Module.ClientID, new Peer().Module.ClientID);
        }

        [Fact]
        public void HandshakeInTwoReadsHoldsUpNoOtherClient()
        {
            using (TcpClient raw = new TcpClient("127.0.0.1", ListenerFixture.Port))
            {
                raw.NoDelay = true;
                raw.ReceiveTimeout = 5000;
                NetworkStream stream = raw.GetStream();
                byte[] handShake = new byte[512];
                int length = stream.Read(handShake, 0, handShake.Length);

                // the server's handshake frame goes back as this client's: its header now, its gzip data later
                stream.Write(handShake, 0, 32);
                // While this raw client's frame is half sent, another peer must still finish its
                // handshake within 5 s.
                Task<Peer> other = Task.Run(() => new Peer());
                Assert.True(other.Wait(5000));
                Assert.True(other.Result.Module.isReady);
                stream.Write(handShake, 32, length - 32);

                // The server answers only once the whole frame has arrived.
                Assert.True(stream.Read(handShake, 0, handShake.Length) > 0);
            }
        }

        [Fact]
        public void EarlyCloseDoesNotStopAccepting()
        {
            new TcpClient("127.0.0.1", ListenerFixture.Port).Close();
            // Gives the server time to notice the close before the next connect.
            Thread.Sleep(200);

            Assert.True(new Peer().Module.isReady);
        }
    }
}
