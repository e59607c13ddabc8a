using System;
using Renvelio.Token.Core;
using Xunit;

namespace Security.Tests
{
    public class TokenCoreTests
    {
        [Fact]
        public void TextRoundTripsThroughInstanceAndStaticCalls()
        {
            BlowFish blowFish = new BlowFish("secret key");
            string encrypted = blowFish.EncryptBytes("Hello, Blowfish!");
            Assert.NotEqual("Hello, Blowfish!", encrypted);
            Assert.Equal("Hello, Blowfish!", blowFish.DecryptBytes(encrypted));

            string base64 = BlowFish.EncryptToBase64("other key", "odd length");
            Assert.Equal("odd length", BlowFish.DecryptFromBase64("other key", base64));
            Assert.NotEqual("odd length", BlowFish.DecryptFromBase64("secret key", base64));
        }

        [Fact]
        public void FirstBlockMatchesPublishedVector()
        {
            // Key 00..00, plain text 00..00: cipher text 4EF997456198DD78.
            byte[] encrypted = new BlowFish("\0\0\0\0\0\0\0\0").EncryptBuffer(new byte[8]);
            Assert.Equal(16, encrypted.Length);
            Assert.Equal("4E-F9-97-45-61-98-DD-78", BitConverter.ToString(encrypted, 0, 8));
        }

        [Fact]
        public void BadInputGivesEmptyTextAndEmptyKeyThrows()
        {
            Assert.Equal("", new BlowFish("secret key").DecryptBytes("not base64!"));
            Assert.Throws<ArgumentNullException>(() => new BlowFish(""));
        }
    }
}
