using System;
using System.Security.Cryptography;
using System.Text;

namespace SwivelSettings
{
    /// <summary>
    /// Hashing and encryption of what the program sends to the server
    /// </summary>
    public class Crypto
    {
        private const int KEY_ITERATIONS = 10000;

        /// <summary>
        /// Hash an id
        /// </summary>
        /// <param name="id">The id to hash</param>
        /// <returns>The lower-case hex SHA-256 of the UTF-8 id</returns>
        public string HashID(string id)
        {
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(id)));
        }

        /// <summary>
        /// Encrypt text with AES, under a key derived from the username and the id
        /// </summary>
        /// <param name="text">The text to encrypt</param>
        /// <param name="username">The user the text belongs to</param>
        /// <param name="id">The id of this machine</param>
        /// <returns>Base64 of the IV followed by the cipher text</returns>
        public string EncryptStringWithUsername(string text, string username, string id)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(username), Encoding.UTF8.GetBytes(id), KEY_ITERATIONS, HashAlgorithmName.SHA256, 32);
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }
    }
}
