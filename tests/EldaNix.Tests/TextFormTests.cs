using System.Text;
using EldaNix.Hashing;
using EldaNix.MessageHandler;
using Xunit;

namespace EldaNix.Tests
{
    public class TextFormTests
    {
        [Fact]
        public void HeaderAndHandShakeParseWhatToStringWrites()
        {
            Header header = new Header();
            header.MessageType = "OpenChat";
            header.MessageAction = "Say";
            header.MessageID = "7";
            header.MessageFrom = "a";
            header.MessageTo = "b";
            HandShake handShake = new HandShake();
            handShake.ClientName = "n";
            handShake.ClientType = "t";
            handShake.ClientIP = "127.0.0.1";
            handShake.ClientID = "3";

            // Both parsers read the same text of header, handshake and body, and each must pick
            // out only its own part.
            Header parsedHeader = Header.Parse(header.ToString() + handShake + "body");
            HandShake parsedHandShake = HandShake.Parse(header.ToString() + handShake + "body");

            Assert.Equal(header.ToString(), parsedHeader.ToString());
            Assert.Equal("b", parsedHeader.MessageTo);
            Assert.Equal(handShake.ToString(), parsedHandShake.ToString());
            Assert.Equal("3", parsedHandShake.ClientID);
        }

        [Theory]
        [InlineData("MD5")]
        [InlineData("SHA1")]
        [InlineData("SHA256")]
        [InlineData("SHA384")]
        [InlineData("SHA512")]
        public void SaltedHashVerifiesOnlyItsText(string algorithm)
        {
            string hash = Hash.ComputeHash("secret", algorithm, null);

            Assert.True(Hash.VerifyHash("secret", algorithm, hash));
            // Differs only in the case of one letter, so verification must fail.
            Assert.False(Hash.VerifyHash("Secret", algorithm, hash));
        }

        [Fact]
        public void Crc32OfTheCheckString()
        {
            // "123456789" is the standard CRC-32 check input, and the expected value 0xCBF43926 is
            // written here most significant byte first.
            byte[] crc = new Crc32().ComputeHash(Encoding.ASCII.GetBytes("123456789"));

            Assert.Equal(new byte[] { 0xCB, 0xF4, 0x39, 0x26 }, crc);
        }
    }
}
