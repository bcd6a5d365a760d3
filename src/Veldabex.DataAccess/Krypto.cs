/*
 * Decrypts Source into DecryptedString with the symmetric algorithm named by KryptoServiceProvider
 * and a key derived from Key. All four inputs must be set before DecryptStringToString is called,
 * and Dispose only clears the result.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Veldabex.DataAccess
{
    /// <summary>
    /// Symmetric decryption of a string (e.g. the crypted connection string): the key is hashed with MD5,
    /// the algorithm named by KryptoServiceProvider (TripleDES, DES, Rijndael, RC2), ECB, PKCS7.
    /// </summary>
    [ComVisible(true)]
    public class Krypto : IDisposable
    {
        public string Key { get; set; }
        public bool Base64 { get; set; }
        public string KryptoServiceProvider { get; set; }
        public string Source { get; set; }
        public string DecryptedString { get; private set; }

        public void DecryptStringToString()
        {
            // Without Base64, the source text is turned into bytes with the system's default ANSI
            // code page, while the plaintext is read as UTF-8.
            byte[] data = Base64 ? Convert.FromBase64String(Source) : Encoding.Default.GetBytes(Source);
            using (SymmetricAlgorithm algorithm = SymmetricAlgorithm.Create(KryptoServiceProvider))
            using (MD5 md5 = MD5.Create())
            {
                byte[] key = md5.ComputeHash(Encoding.UTF8.GetBytes(Key));
                // The 16 MD5 bytes are repeated to fill the key size: TripleDES at 192 bits takes
                // all 16 and then the first 8 again, while DES at 64 bits takes only the first 8.
                byte[] fullKey = new byte[algorithm.KeySize / 8];
                for (int i = 0; i < fullKey.Length; i++)
                {
                    fullKey[i] = key[i % key.Length];
                }
                algorithm.Key = fullKey;
                algorithm.Mode = CipherMode.ECB;
                algorithm.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform transform = algorithm.CreateDecryptor())
                {
                    DecryptedString = Encoding.UTF8.GetString(transform.TransformFinalBlock(data, 0, data.Length));
                }
            }
        }

        public void Dispose()
        {
            DecryptedString = null;
        }
    }
}
