using System;
using System.Collections.Concurrent;
using System.Text;
using EldaNix.MessageHandler;
using Xunit;

namespace EldaNix.Tests
{
    [Collection("Listener")]
    public class ConnectionTests
    {
        private class Recorder : MessageHandlerModule
        {
            public BlockingCollection<string> Messages = new BlockingCollection<string>();

            public Recorder()
            {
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
            string connected = null;
            first.Module.OnConnect += (sender, data) => connected = data;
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
            while (text.Length < 20 * 1024)
                text.Append((char)random.Next('a', 'z' + 1));

            peer.Module.Send("!repeat " + text);
            Assert.True(peer.WaitFor(text.ToString()));
            peer.Module.Send("!repeat one");
            peer.Module.Send("!repeat two");
            Assert.True(peer.WaitFor("one"));
            Assert.True(peer.WaitFor("two"));
        }

        [Fact]
        public void MessageActionRoutesByMessageType()
        {
            Peer peer = new Peer();
            Recorder recorder = new Recorder();
            peer.OnServer().AddMsgHandler(recorder);
            Header header = new Header();
            header.MessageType = "Recorded";
            header.MessageAction = "Store";

            peer.Module.Send(header + "kept");
            string message;
            Assert.True(recorder.Messages.TryTake(out message, 5000));
            Assert.EndsWith("kept", message);
        }
    }
}
