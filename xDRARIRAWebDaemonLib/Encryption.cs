/*
 * Wraps a stream so that text written to it is Rijndael-encrypted, or text read from it is
 * decrypted, using a fixed key and IV from base64 constants with PKCS7 padding. Both methods build
 * identical cipher settings, so data written by GetEncryptStreamWriter reads back through
 * GetDecryptStreamReader.
 */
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
        private const string _key = "vmT+i6d+5/rzS9i7WG2wD1c22f1AVoWC6mf6j8YSEWs=";

        //Initialisation Vector
        private const string _iv = "6478GG2CrkjYa+io8lseOw==";

        internal static StreamWriter GetEncryptStreamWriter(Stream stream) {
            RijndaelManaged rm = new RijndaelManaged {
                Key = Convert.FromBase64String(_key),
                IV = Convert.FromBase64String(_iv),
                Padding = PaddingMode.PKCS7
            };

            ICryptoTransform ct = rm.CreateEncryptor(rm.Key, rm.IV);
            // The writer must be closed so the CryptoStream writes its final padded block; closing
            // it also closes the underlying stream.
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
