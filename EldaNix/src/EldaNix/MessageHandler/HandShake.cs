/*
 * Holds four optional client details and converts them to and from a "/HS-key:value,...-/" text
 * marker embedded in messages.
 */
using System;

namespace EldaNix.MessageHandler
{
    public class HandShake
    {
        public string ClientName = string.Empty;
        public string ClientType = string.Empty;
        public string ClientIP = string.Empty;
        public string ClientID = string.Empty;
        public HandShake() { }

        public override string ToString()
        {
            // Empty fields are left out and each present one ends with a comma; for example
            // ClientName "alpha" and ClientType "web" give "/HS-CN:alpha,CT:web,-/". Values must
            // not contain ',', ':' or "-/" or Parse cannot read them back.
            return "/HS-" +
                        (ClientName==string.Empty?"":"CN:"+ClientName+",") +
                        (ClientType==string.Empty?"":"CT:"+ClientType+",") +
                        (ClientIP==string.Empty?"":"CIP:"+ClientIP+",") +
                        (ClientID==string.Empty?"":"CID:"+ClientID+",") +
                    "-/";
        }

        public static HandShake Parse(string message)
        {
            System.Text.RegularExpressions.Regex rxHandshake = new System.Text.RegularExpressions.Regex(@"/HS-.*-/", System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                                                                                                                          System.Text.RegularExpressions.RegexOptions.Multiline |
                                                                                                                          System.Text.RegularExpressions.RegexOptions.Singleline |
                                                                                                                          System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            // With no marker in the message, Value is empty and every field stays empty.
            string matchedText =rxHandshake.Match(message).Value.Replace("/HS-","").Replace("-/","");
            HandShake temp = new HandShake();
            // RemoveEmptyEntries drops the empty piece after the trailing comma. Keys compare
            // case-insensitively, and only the text between the first and second colon is kept. A
            // matching key with no colon makes the [1] index throw.
            foreach (string val in matchedText.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (val.Split(':')[0].ToUpper() == "CN") temp.ClientName = val.Split(':')[1];
                if (val.Split(':')[0].ToUpper() == "CT") temp.ClientType = val.Split(':')[1];
                if (val.Split(':')[0].ToUpper() == "CIP") temp.ClientIP = val.Split(':')[1];
                if (val.Split(':')[0].ToUpper() == "CID") temp.ClientID = val.Split(':')[1];
            }
            return temp;
        }
    }
}
