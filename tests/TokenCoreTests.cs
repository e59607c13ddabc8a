/*
 * Checks the BlowFish wrapper from its public calls. The tests cover text round trips through
 * instance and static methods, the wrong key giving other text, accented text, and CBC chaining of
 * equal blocks. They also check one block against a known cipher text and the handling of bad
 * input and an empty key.
 */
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
            // Decrypting with the wrong key does not throw; it only gives different text.
            Assert.NotEqual("odd length", BlowFish.DecryptFromBase64("secret key", base64));

            // Accented text comes back as it was, not with question marks.
            Assert.Equal("Nguyễn Văn Ánh", blowFish.DecryptBytes(blowFish.EncryptBytes("Nguyễn Văn Ánh")));

            // In CBC mode two equal blocks give different cipher blocks.
            blowFish.EncryptionMode = BlowFish.Mode.CBC;
            // The input is two equal 8-byte blocks, and Encrypt returns the raw cipher bytes so
            // the blocks can be compared.
            byte[] chained = blowFish.Encrypt("8 bytes!8 bytes!");
            Assert.NotEqual(BitConverter.ToString(chained, 0, 8), BitConverter.ToString(chained, 8, 8));
            Assert.Equal("8 bytes!8 bytes!", blowFish.DecryptBytes(Convert.ToBase64String(chained)));
        }

        [Fact]
        public void FirstBlockMatchesPublishedVector()
        {
            // Key 00..00, plain text 00..00: cipher text 4EF997456198DD78.
            byte[] encrypted = new BlowFish("\0\0\0\0\0\0\0\0").EncryptBuffer(new byte[8]);
            // A full 8-byte input still comes back as 16 bytes, and only the first block is
            // checked against the vector.
            Assert.Equal(16, encrypted.Length);
            Assert.Equal("4E-F9-97-45-61-98-DD-78", BitConverter.ToString(encrypted, 0, 8));
        }

        [Fact]
        public void BadInputGivesEmptyTextAndEmptyKeyThrows()
        {
            // Text that is not base64 decrypts to "" instead of throwing, while an empty key
            // throws ArgumentNullException.
            Assert.Equal("", new BlowFish("secret key").DecryptBytes("not base64!"));
            Assert.Throws<ArgumentNullException>(() => new BlowFish(""));
        }
    }
}
