namespace Renvelio.Token.Core
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Blowfish encryption class.
    /// </summary>
    public class BlowFish
    {
        /// <summary>
        /// Blowfish encryption modes. Possible values;
        /// ECB - Electronic CodeBook
        /// CBC - Cipher Block Chaining
        /// </summary>
        public enum Mode
        {
            /// <summary>
            /// Electronic CodeBook
            /// </summary>
            ECB,
            /// <summary>
            /// Cipher Block Chaining
            /// </summary>
            CBC
        }

        private byte[] key;
        private Mode mode = Mode.ECB;

        /// <summary>
        /// The encryption mode; ECB unless set to CBC.
        /// </summary>
        public Mode EncryptionMode
        {
            get { return mode; }
            set { mode = value; }
        }

        /// <summary>
        /// Creates a new instance of the Blowfish class wnd intializes it
        /// with the encryption key. Default encryption mode is ECB.
        /// </summary>
        /// <param name="key">The encryption key to use.</param>
        public BlowFish(string key)
        {
            // An empty key is rejected with the same exception as a null one.
            if (key == null || key.Length == 0)
                throw new ArgumentNullException("key", "key must be a valid string");
            // Each character becomes one byte; characters outside ASCII do not keep their own
            // value.
            this.key = Encoding.ASCII.GetBytes(key);
            mode = Mode.ECB;
        }

        /// <summary>
        /// Encrypts a string.
        /// </summary>
        /// <param name="inString">The string to encrypt.</param>
        /// <returns>Returns the encrypted byte array. This can be converted to a
        /// string by using Convert.ToBase64String().</returns>
        public byte[] Encrypt(string inString)
        {
            // A null string throws here, before any encryption is attempted.
            byte[] inBuffer = Encoding.UTF8.GetBytes(inString.ToCharArray());
            return EncryptBuffer(inBuffer);
        }

        /// <summary>
        /// Encrypts a string. The resulting string is Base64 encoded.
        /// </summary>
        /// <param name="inString">The string to encrypt.</param>
        /// <returns>Encrypted string.</returns>
        public string EncryptBytes(string inString)
        {
            byte[] outbuf = Encrypt(inString);
            return Convert.ToBase64String(outbuf);
        }

        /// <summary>
        /// Encrypts a string using the specified key and with ECB encryption. 
        /// </summary>
        /// <param name="key">Encryption key</param>
        /// <param name="inString">String to encrypt</param>
        /// <returns>Base64 encoded encrypted string</returns>
        public static string EncryptToBase64(string key, string inString)
        {
            BlowFish crypt = new BlowFish(key);
            return crypt.EncryptBytes(inString);
        }

        /// <summary>
        /// Encrypts the contents of a byte array.
        /// </summary>
        /// <param name="inBuffer">Contents to encrypt.</param>
        /// <returns>Encrypted byte array.</returns>
        public byte[] EncryptBuffer(byte[] inBuffer)
        {
            int cryptedLength = 0;
            byte pad;

            int l = inBuffer.Length;
            // Empty input returns an empty array without going through the cipher.
            if (l == 0)
                return new byte[0];
            // The pad is always 1 to 8 bytes, each holding the pad count, so a whole block is
            // added when the length is already a multiple of 8. For example, 13 bytes get 3 bytes
            // of value 3 (16 total), and 16 bytes get 8 bytes of value 8 (24 total).
            if (l % 8 != 0)
                pad = (byte)(8 - (l % 8));
            else
                pad = 8;

            cryptedLength = l + pad;

            byte[] dummyBuffer = new byte[cryptedLength];
            for (int n = l; n < cryptedLength; n++)
                dummyBuffer[n] = pad;

            byte[] outbuf = new byte[cryptedLength];

            // Copying after the fill overwrites only the first l bytes, leaving the pad bytes at
            // the end.
            inBuffer.CopyTo(dummyBuffer, 0);

            if (cryptedLength != 0 && cryptedLength % 8 == 0)
            {
                switch (mode)
                {
                    case Mode.CBC:
                        // A new cipher is built from the stored key on every call.
                        BlowfishCBC crypt_cbc = new BlowfishCBC(key);
                        crypt_cbc.Encrypt(dummyBuffer, 0, outbuf, 0, dummyBuffer.Length);
                        break;
                    case Mode.ECB:
                        BlowfishECB crypt_ecb = new BlowfishECB(key);
                        crypt_ecb.Encrypt(dummyBuffer, 0, outbuf, 0, dummyBuffer.Length);
                        break;
                }
            }

            return outbuf;
        }

        /// <summary>
        /// Decrypts a previously Base64 encoded encrypted string.
        /// </summary>
        /// <param name="base64String">Base64 encoded encrypted string.</param>
        /// <returns>Decoded, decrypted string.</returns>
        public string DecryptBytes(string base64String)
        {
            try
            {
                // Any failure here, including malformed Base64, ends in the catch and returns an
                // empty string. That result cannot be told apart from an empty plaintext.
                byte[] buffer = Convert.FromBase64String(base64String);
                byte[] outbuf = DecryptBuffer(buffer);
                string outString = Encoding.UTF8.GetString(outbuf, 0, outbuf.Length);
                if (outString.Length > 0)
                {
                    // This scans from the end for the last character above 0x08. It removes the
                    // pad bytes (values 1 to 8) and any trailing zeros. Plaintext that itself ends
                    // in characters up to 0x08 loses them too.
                    for (int n = outString.Length - 1; n >= 0; n--)
                    {
                        // Sometimes, the strings are padded with several
                        // of the same non-printable character. So this removes those as well
                        if (outString[n] != 0x0 && outString[n] > 0x08)
                        {
                            if (n < outString.Length - 1)
                            {
                                outString = outString.Substring(0, n + 1);
                            }
                            break;
                        }
                    }
                }

                return outString;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Decrypts a Base64 encrypted string using the suppplied key. Assumes ECB mode.
        /// </summary>
        /// <param name="key">Encryption key</param>
        /// <param name="inString">Base64 encoded string to decrypt.</param>
        /// <returns>Decrypted string</returns>
        public static string DecryptFromBase64(string key, string inString)
        {
            // The new instance is always in ECB mode, so CBC data will not decrypt here.
            BlowFish crypt = new BlowFish(key);
            return crypt.DecryptBytes(inString);
        }

        /// <summary>
        /// Decrypts a byte array and converts it to a Base64 string.
        /// </summary>
        /// <param name="inBuffer">The byte array to decrypt.</param>
        /// <returns>Base64 encoded result.</returns>
        public string Decrypt(byte[] inBuffer)
        {
            // The pad bytes are still present in the result; only DecryptBytes removes them.
            byte[] outbuf = DecryptBuffer(inBuffer);
            return Convert.ToBase64String(outbuf);
        }

        
        /// <summary>
        /// Decrypts the contents of a byte array.
        /// </summary>
        /// <param name="inBuffer">Contents to decrypt.</param>
        /// <returns>Decrypted contents</returns>
        public byte[] DecryptBuffer(byte[] inBuffer)
        {
            int l = inBuffer.Length;
            if (l % 8 != 0)
                l += 8 - (l % 8);
            byte[] dummyBuffer = new byte[l];
            inBuffer.CopyTo(dummyBuffer, 0);
            byte[] outbuf = new byte[l];

            switch (mode)
            {
                case Mode.CBC:
                    BlowfishCBC crypt_cbc = new BlowfishCBC(key);
                    crypt_cbc.Decrypt(inBuffer, 0, outbuf, 0, inBuffer.Length);
                    break;
                case Mode.ECB:
                    BlowfishECB crypt_ecb = new BlowfishECB(key);
                    crypt_ecb.Decrypt(inBuffer, 0, outbuf, 0, inBuffer.Length);
                    break;
            }
            return outbuf;
        }
    }
}
