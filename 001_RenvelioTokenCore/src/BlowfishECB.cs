using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Renvelio.Token.Core
{
    /// <summary>
    /// Blowfish in ECB mode: each 8-byte block is handed to BouncyCastle's Blowfish engine on its
    /// own. A trailing part shorter than a block is left as it is.
    /// </summary>
    public class BlowfishECB
    {
        protected readonly byte[] key;

        public BlowfishECB(byte[] key)
        {
            this.key = key;
        }

        public void Encrypt(byte[] dataIn, int posIn, byte[] dataOut, int posOut, int count)
        {
            Process(true, dataIn, posIn, dataOut, posOut, count);
        }

        public void Decrypt(byte[] dataIn, int posIn, byte[] dataOut, int posOut, int count)
        {
            Process(false, dataIn, posIn, dataOut, posOut, count);
        }

        protected virtual IBlockCipher CreateCipher(bool forEncryption)
        {
            IBlockCipher cipher = new BlowfishEngine();
            cipher.Init(forEncryption, new KeyParameter(key));
            return cipher;
        }

        private void Process(bool forEncryption, byte[] dataIn, int posIn, byte[] dataOut, int posOut, int count)
        {
            IBlockCipher cipher = CreateCipher(forEncryption);
            for (int n = 0; n + 8 <= count; n += 8)
            {
                cipher.ProcessBlock(dataIn, posIn + n, dataOut, posOut + n);
            }
        }
    }
}
