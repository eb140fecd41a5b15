/*
 * Parses one incoming text message, strips its header and handshake markers, and acts on a leading
 * '!' command by replying to the sender, broadcasting to every client, or sending the command list
 * or server version.
 */
using System;
using System.Collections.Generic;
using EldaNix.Server;

namespace EldaNix.MessageHandler
{
    public class DefaultHandler : MessageHandlerModule
    {
        public DefaultHandler()
        {
            // Sets the inherited identifying fields; moduleType and msgType share the same value.
            moduleName = "Default Message Handler";
            moduleType = "DefaultMH";
            msgType = "DefaultMH";
        }

        public override void HandleMessage(String message)
        {
            try
            {
                base.HandleMessage(message);
                Console.WriteLine("(Receive): " + message);
                System.Text.RegularExpressions.Regex rxHandshake = new System.Text.RegularExpressions.Regex(@"/HS-.*-/", System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                                                                                                                          System.Text.RegularExpressions.RegexOptions.Multiline |
                                                                                                                          System.Text.RegularExpressions.RegexOptions.Singleline |
                                                                                                                          System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                System.Text.RegularExpressions.Regex rxHeader = new System.Text.RegularExpressions.Regex(@"/H-.*-/", System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                                                                                                                          System.Text.RegularExpressions.RegexOptions.Multiline |
                                                                                                                          System.Text.RegularExpressions.RegexOptions.Singleline |
                                                                                                                          System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                // Both matches are read from the original message before either is removed. The
                // greedy .* under Singleline runs from the first opening marker to the last "-/"
                // after it, even across line breaks. So a header placed before a handshake takes
                // it in, and the later handshake Replace then finds nothing.
                string header = rxHeader.Match(message).Value;
                string handshake = rxHandshake.Match(message).Value;
                if (header.Length > 0) message = message.Replace(header, "");
                if (handshake.Length > 0) message = message.Replace(handshake, "");
                // The command is the text before the first space; a message without a leading '!'
                // falls through to the default case and gets no reply.
                string command = message.Split(' ')[0];
                // An empty remaining message makes command[0] throw, which the catch below logs.
                // Replace removes every occurrence of the command word, and Trim drops the space
                // that followed it.
                if (command[0] == '!') message = message.Replace(command, "").Trim();
                switch (command.ToUpper())
                {
                    case "!REPEAT":
                        // Echoes the text after the command back through Parent.
                        this.Parent.Send(message);
                        break;
                    case "!ANNOUNCE":
                        // Sends the text to each entry in the listener's static client collection.
                        foreach(ServerModule client in AsyncListener.clients)
                        {
                            client.Send(message);
                        }
                        break;
                    case "!COMMANDS":
                        Parent.Send(
                            "List of available commands :\r\n" +
                            "!repeat\t: Repeats the following text back to the client that sent it.\r\n" +
                            "!announce\t: Announces the following text to all connected clients.\r\n" +
                            "!commands\t: This list of commands.\r\n" +
                            "!version\t: The version of the server.");
                        break;
                    case "!VERSION":
                        Header versionHeader = new Header();
                        versionHeader.MessageAction = "ServerVersion";
                        // The reply is a header carrying only the action, serialized as
                        // "/H-MA:ServerVersion,-/", followed directly by the version of the
                        // assembly that defines AsyncListener.
                        Parent.Send(versionHeader.ToString() + typeof(AsyncListener).Assembly.GetName().Version);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception err)
            {
                // Failures are logged with the message as it stood when the exception occurred,
                // possibly already stripped, and are not rethrown.
                EldaNix.Server.AsyncListener.Logger.Error("HandleMessage, DefaultHandler Message:\r\n" + message);
                EldaNix.Server.AsyncListener.Logger.Error("Error:\r\n" + err.Message + "\r\nStack Trace:\r\n" + err.StackTrace);
            }
        }
    }
}
