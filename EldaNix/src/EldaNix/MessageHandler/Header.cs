/*
 * Holds five optional message routing fields and converts them to and from a "/H-key:value,...-/"
 * marker placed in message text.
 */
using System;

namespace EldaNix.MessageHandler
{
    public class Header
    {
        public string MessageType = string.Empty;
        public string MessageAction = string.Empty;
        public string MessageID = string.Empty;
        public string MessageFrom = string.Empty;
        public string MessageTo = string.Empty;

        public Header() { }

        public override string ToString()
        {
            // Empty fields are omitted and each present field ends with a comma, so a header with
            // only MessageAction "ServerVersion" becomes "/H-MA:ServerVersion,-/".
            return "/H-" +
                        (MessageType == string.Empty ? "" : "MT:" + MessageType + ",") +
                        (MessageAction == string.Empty ? "" : "MA:" + MessageAction + ",") +
                        (MessageID == string.Empty ? "" : "MID:" + MessageID + ",") +
                        (MessageFrom == string.Empty ? "" : "MF:" + MessageFrom + ",") +
                        (MessageTo == string.Empty ? "" : "MTo:" + MessageTo + ",") +
                    "-/";
        }

        public static Header Parse(string message)
        {
            // The pattern needs '-' right after "/H", so it does not match "/HS-" handshake
            // markers, but the greedy .* can extend past the header's own end to the last "-/" in
            // the message.
            System.Text.RegularExpressions.Regex rxHeader= new System.Text.RegularExpressions.Regex(@"/H-.*-/", System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                                                                                                                          System.Text.RegularExpressions.RegexOptions.Multiline |
                                                                                                                          System.Text.RegularExpressions.RegexOptions.Singleline |
                                                                                                                          System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            string matchedText = rxHeader.Match(message).Value.Replace("/H-","").Replace("-/","");
            Header head = new Header();
            foreach (string val in matchedText.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Keys are compared whole after upper-casing, so "MT" and "MTO" never collide. The
                // value is the text after the first colon up to any second one, and a bare key
                // with no colon throws on [1].
                if (val.Split(':')[0].ToUpper()=="MT") head.MessageType = val.Split(':')[1];
                if (val.Split(':')[0].ToUpper()=="MA") head.MessageAction = val.Split(':')[1];
                if (val.Split(':')[0].ToUpper()=="MID") head.MessageID = val.Split(':')[1];
                if (val.Split(':')[0].ToUpper()=="MF") head.MessageFrom = val.Split(':')[1];
                if (val.Split(':')[0].ToUpper()=="MTO") head.MessageTo = val.Split(':')[1];
            }
            return head;
        }
    }
}
