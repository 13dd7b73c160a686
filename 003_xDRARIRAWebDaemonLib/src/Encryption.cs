using Microsoft.VisualBasic;
using System;
using System.IO;
using System.Security.Cryptography;

namespace xDRARIRAWebDaemonLib {
    /// <summary>
    /// Class for Stream Encryption / Decryption
    /// </summary>
    static class Encryption {
        //Key
        private const string _key = "BASE64_KEY_PLACEHOLDER";

        //Initialisation Vector
        private const string _iv = "BASE64_IV_PLACEHOLDER";

        internal static StreamWriter GetEncryptSreamWriter(Stream stream) {
            RijndaelManaged rm = new RijndaelManaged {
                Key = Convert.FromBase64String(_key),
                IV = Convert.FromBase64String(_iv),
                Padding = PaddingMode.PKCS7
            };

            ICryptoTransform ct = rm.CreateEncryptor(rm.Key, rm.IV);
            return new StreamWriter(new CryptoStream(stream, ct, CryptoStreamMode.Write));
        }

        internal static StreamReader GetDecryptStreamReader(Stream stream) {
            RijndaelManaged rm = new RijndaelManaged {
                Key = Convert.FromBase64String(_key),
                IV = Convert.FromBase64String(_iv),
                Padding = PaddingMode.PKCS7
            };

            ICryptoTransform ct = rm.CreateDecryptor(rm.Key, rm.IV);
            return new StreamReader(new CryptoStream(stream, ct, CryptoStreamMode.Read));
        }
    }
}
