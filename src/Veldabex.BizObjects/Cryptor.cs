using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects {
  [ComVisible(true)]
  public sealed class Cryptor {
    static Rijndael _rijndael = Rijndael.Create();
    static string _key = "<ENCRYPTION_KEY>";
    static byte[] _IV = {1, 2, 3, 4, 5, 6, 7, 8, 9, 16, 17, 18, 19, 20, 21, 22}; // of strings crypted before each got a random IV
    static RandomNumberGenerator _random = RandomNumberGenerator.Create();
    static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1"); // one char a byte, also where the default encoding is UTF-8 (Mono)

    #region Private
    /// <summary>
    /// Crypts a string, using a given key
    /// </summary>
    /// <param name="cryptString">String to crypt</param>
    /// <param name="encrypt">True if we're encrypting; false: decrypting</param>
    /// <param name="key">Key value</param>
    /// <returns>The crypted string (encrypted: the byte 1 and a random IV ahead of the ciphertext)</returns>
    static string Crypt(string cryptString, bool encrypt, string key) {
      byte[] cryptData = null;
      byte[] inData = Latin1.GetBytes(cryptString);
      byte[] keyData = Latin1.GetBytes(key);
      byte[] iv = new byte[_IV.Length];
      int start = 0;

      ICryptoTransform trans;
      if (encrypt) {
        _random.GetBytes(iv);
        trans = _rijndael.CreateEncryptor(keyData, iv);
      } else if (inData.Length % iv.Length == 1) {
        // the byte 1 and the IV ahead of the ciphertext, as encrypting writes them
        start = 1 + iv.Length;
        Buffer.BlockCopy(inData, 1, iv, 0, iv.Length);
        trans = _rijndael.CreateDecryptor(keyData, iv);
      } else
        trans = _rijndael.CreateDecryptor(keyData, _IV); // whole blocks of ciphertext alone, crypted with the fixed IV

      cryptData = trans.TransformFinalBlock(inData, start, inData.Length - start);
      if (encrypt)
        cryptData = new byte[] { 1 }.Concat(iv).Concat(cryptData).ToArray();
      return Latin1.GetString(cryptData);
    }

    /// <summary>
    /// Crypts a string, using the default key value
    /// </summary>
    /// <param name="cryptString">String to crypt</param>
    /// <param name="encrypt">True if we're encrypting; false: decrypting</param>
    /// <returns>The crypted string</returns>
    static string Crypt(string cryptString, bool encrypt) {
      return Crypt(cryptString, encrypt, _key);
    }
    #endregion

    #region Interface
    /// <summary>
    /// Encrypts a string, using a given key
    /// </summary>
    /// <param name="encryptString">String to encrypt</param>
    /// <param name="key">key value</param>
    /// <returns>The crypted string</returns>
    public static string Encrypt(string encryptString, string key) {
      if (encryptString == null)
        return null;
      if (encryptString.Length == 0)
        return "";
      return Convert.ToBase64String(Latin1.GetBytes(Crypt(encryptString, true, key)));
    }

    /// <summary>
    /// Encrypts a string, using the default key value
    /// </summary>
    /// <param name="encryptString">String to encrypt</param>
    /// <returns>The encrypted string</returns>
    public static string Encrypt(string encryptString) {
      return Encrypt(encryptString, _key);
    }

    /// <summary>
    /// Decrypts a string, using a given key
    /// </summary>
    /// <param name="decryptString">String to decrypt (must be encrypted with the same key)</param>
    /// <param name="key">Key value</param>
    /// <returns>The decrypted string</returns>
    public static string Decrypt(string decryptString, string key) {
      if (decryptString == null)
        return null;
      if (decryptString.Length == 0)
        return "";

      return Crypt(Latin1.GetString(Convert.FromBase64String(decryptString)), false, key);
    }

    /// <summary>
    /// Decrypts a string, using the default key value
    /// </summary>
    /// <param name="decryptString">String to decrypt (must be encrypted with the same key)</param>
    /// <returns>The decrypted string</returns>
    public static string Decrypt(string decryptString) {
      return Decrypt(decryptString, _key);
    }
    #endregion

    #region One way password hash

    private const int SALT_BYTE_SIZE = 16;
    private const int HASH_BYTE_SIZE = 32;
    private const int HASH_ITERATIONS_COUNT = 100000; // of hashes that begin with the byte 1
    private const int FORMER_HASH_ITERATIONS_COUNT = 1000; // of hashes that begin with the byte 0

    /// <summary>
    /// Convinient One-Way password (PBKDF2) encryption function with Salt.
    /// </summary>
    /// <param name="password">Password string, that to be encrypted.</param>
    /// <returns>Encrypted passowrd.</returns>
    public static string OneWayEncription(string password) {
      if (password == null) throw new ArgumentNullException("password");

      byte[] salt, hash;

      using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, SALT_BYTE_SIZE, HASH_ITERATIONS_COUNT)) {
        salt = pbkdf2.Salt;
        hash = pbkdf2.GetBytes(HASH_BYTE_SIZE);
      }
      byte[] hashBytes = new byte[SALT_BYTE_SIZE + HASH_BYTE_SIZE + 1];
      hashBytes[0] = 0x01;
      Buffer.BlockCopy(salt, 0, hashBytes, 1, SALT_BYTE_SIZE);
      Buffer.BlockCopy(hash, 0, hashBytes, SALT_BYTE_SIZE + 1, HASH_BYTE_SIZE);

      return Convert.ToBase64String(hashBytes);
    }

    /// <summary>
    /// Verafies entered password (PBKDF2)
    /// </summary>
    /// <param name="hashedPassword">Hashed password to compare entered password (usally pulled from database).</param>
    /// <param name="passwordToCheck">Entered or passed password.</param>
    /// <param name="isPasswordHashed">If the passwordToCheck is hashed in the first place (false by default).</param>
    /// <returns>Is valid password.</returns>
    /// <exception cref="ArgumentNullException">if Password is null.</exception>
    public static bool VerifyPassword(string hashedPassword, string passwordToCheck, bool isPasswordHashed = false) {
      byte[] hashBytes, storedHash, toCheckHash, salt;

      if (hashedPassword == null)
        return false;

      if (passwordToCheck == null) throw new ArgumentNullException("password");

      hashBytes = Convert.FromBase64String(hashedPassword);

      if (hashBytes.Length != (HASH_BYTE_SIZE + SALT_BYTE_SIZE + 1) || hashBytes[0] > 0x01)
        return false;

      storedHash = new byte[HASH_BYTE_SIZE];
      Buffer.BlockCopy(hashBytes, SALT_BYTE_SIZE + 1, storedHash, 0, HASH_BYTE_SIZE);

      salt = new byte[SALT_BYTE_SIZE];
      Buffer.BlockCopy(hashBytes, 1, salt, 0, SALT_BYTE_SIZE);

      if (isPasswordHashed) {
        toCheckHash = new byte[HASH_BYTE_SIZE];
        Buffer.BlockCopy(Convert.FromBase64String(passwordToCheck), SALT_BYTE_SIZE + 1, toCheckHash, 0, HASH_BYTE_SIZE);
      } else {
        using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(passwordToCheck, salt, hashBytes[0] == 0x00 ? FORMER_HASH_ITERATIONS_COUNT : HASH_ITERATIONS_COUNT)) {
          toCheckHash = pbkdf2.GetBytes(HASH_BYTE_SIZE);
        }
      }

      return ByteArraysEqual(storedHash, toCheckHash);
    }

    private static bool ByteArraysEqual(byte[] b1, byte[] b2) {
      if (b1 == b2) return true;
      if (b1 == null || b2 == null) return false;
      if (b1.Length != b2.Length) return false;
      for (int i = 0; i < b1.Length; ++i) {
        if (b1[i] != b2[i]) return false;
      }
      
      return true;
    }
    #endregion
  }
}
