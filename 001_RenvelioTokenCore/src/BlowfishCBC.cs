using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Renvelio.Token.Core
{
    /// <summary>
    /// Blowfish in CBC mode: the blocks of one call are chained, starting from a zero IV, since
    /// the callers give none.
    /// </summary>
    public class BlowfishCBC : BlowfishECB
    {
        public BlowfishCBC(byte[] key)
            : base(key)
        {
        }

        protected override IBlockCipher CreateCipher(bool forEncryption)
        {
            IBlockCipher cipher = new CbcBlockCipher(new BlowfishEngine());
            cipher.Init(forEncryption, new ParametersWithIV(new KeyParameter(key), new byte[8]));
            return cipher;
        }
    }
}
