// Stand-in for the maker's DRARIRA.CryptoClassLibrary (not to be had): AES decryption of Base64
// text with a key and IV derived from the key string.
using System;
using System.Security.Cryptography;
using System.Text;

namespace DRARIRA.CryptoClassLibrary
{
    public static class CryptoEngine
    {
        public static string Decrypt(string strCryptedText, string strKey)
        {
            byte[] key = Encoding.UTF8.GetBytes(strKey);
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            using (var md5 = MD5.Create())
            using (var decryptor = aes.CreateDecryptor(sha.ComputeHash(key), md5.ComputeHash(key)))
            {
                byte[] data = Convert.FromBase64String(strCryptedText);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
