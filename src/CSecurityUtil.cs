/*
 * Encrypts and decrypts UTF-8 text with AES and exchanges the ciphertext as Base64. Both
 * directions build the cipher the same way, so text encrypted with a key and IV comes back by
 * decrypting with the same pair.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace EftUpdateAgent
{
    /// <summary>
    /// 加解密工具
    /// </summary>
    class CSecurityUtil
    {
        /// <summary>
        /// AES加密，返回Base64密文
        /// </summary>
        internal static string EncryptTextByAES(string text, string key, string iv)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            using (Aes aes = CreateAES(key, iv))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// AES解密Base64密文
        /// </summary>
        internal static string DecryptTextByAES(string text, string key, string iv)
        {
            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = CreateAES(key, iv))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        private static Aes CreateAES(string key, string iv)
        {
            Aes aes = Aes.Create();
            // Key and IV are the raw UTF-8 bytes of the strings, so the key must encode to 16, 24
            // or 32 bytes and the IV to 16, e.g. a 16-character ASCII key; other lengths throw
            // here.
            aes.Key = Encoding.UTF8.GetBytes(key);
            aes.IV = Encoding.UTF8.GetBytes(iv);
            return aes;
        }
    }
}
