/*
 * Turns a text and a salt into a lowercase hex SHA-256 digest, with the salt appended to the text
 * before hashing.
 */
using System.Security.Cryptography;
using System.Text;

namespace Renvelio.Common.HashUtil
{
    public class HashProcessor
    {
        /// <summary>
        /// Hex SHA-256 of the UTF-8 text with the salt appended.
        /// </summary>
        public static string HashSHA256(string text, string salt)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text + salt));
                StringBuilder result = new StringBuilder();
                foreach (byte b in hash)
                {
                    // Format "x2" writes each byte as two lowercase hex digits, so byte 0x0A
                    // becomes "0a" and the 32-byte hash always gives 64 characters.
                    result.Append(b.ToString("x2"));
                }
                return result.ToString();
            }
        }
    }
}
