using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using Microsoft.Win32;

namespace Veldabex.BizObjects
{
  public sealed class Cryptor
  {

    // optional parameters for PBKDF2
    const int SALT_BYTE_SIZE = 16;
    const int HASH_BYTE_SIZE = 32;
    const int HASH_ITERATIONS_COUNT = 1000;
    // hashes of version 1 (the first byte) are derived with this count; version 0 with the one above
    const int HASH_ITERATIONS_COUNT_V1 = 100000;


    //Rijndael is a more secure successor to an older encoding algorithm DES
    private static readonly Rijndael _rijndael = Rijndael.Create();
    private static string _key = "<encryption-key>";
    private static readonly Encoding _cipherEncoding = Encoding.GetEncoding(28591);
    private static readonly byte[] _IV = new byte[]
    {
        0x1,
        0x2,
        0x3,
        0x4,
        0x5,
        0x6,
        0x7,
        0x8,
        0x9,
        0x10,
        0x11,
        0x12,
        0x13,
        0x14,
        0x15,
        0x16
    };

    /// <summary>
    /// en- or decrypts a string
    /// </summary>
    /// <param name="cryptString">the string to en- or decrypt</param>
    /// <param name="encrypt">en- or decrypting?</param>
    /// <returns>the en- or decrypted string</returns>
    static string Crypt(string cryptString, bool encrypt, string key)
    {
      byte[] resultString = null;


      // Cipher bytes travel as Latin-1 text, which keeps every byte; plain text uses Encoding.Default.
      byte[] stringToCrypt = (encrypt ? Encoding.Default : _cipherEncoding).GetBytes(cryptString);
      byte[] byteKey = Encoding.Default.GetBytes(key);
      ICryptoTransform encryptTransform;

      //Figure out which action to perform
      if (encrypt)
        encryptTransform = _rijndael.CreateEncryptor(byteKey, _IV);
      else
        encryptTransform = _rijndael.CreateDecryptor(byteKey, _IV);

      resultString = encryptTransform.
          TransformFinalBlock(stringToCrypt, 0, stringToCrypt.Length);

      return (encrypt ? _cipherEncoding : Encoding.Default).
          GetString(resultString);
    }

    static string Crypt(string cryptString, bool encrypt)
    {
      return Crypt(cryptString, encrypt, _key);
    }

    /// <summary>
    /// encrypts a string
    /// </summary>
    /// <param name="encryptString">string to crpt</param>
    /// <returns>encrypted string</returns>
    public static string Encrypt(string encryptString, string key)
    {
      if (encryptString == null)
        return null;

      if (encryptString.Length <= 0)
        return "";

      string s = Crypt(encryptString, true, key);

      return Convert.ToBase64String(_cipherEncoding.GetBytes(s));
    }

    public static string Encrypt(string encryptString)
    {
      return Encrypt(encryptString, _key);
    }
    /// <summary>
    /// dectyps a string
    /// </summary>
    /// <param name="decryptString">the string to decrypt</param>
    /// <returns>the decrypted string</returns>
    public static string Decrypt(string decryptString, string key)
    {
      if (decryptString == null)
        return null;

      if (decryptString.Length <= 0)
        return "";

      byte[] decodedBase64Bytes = Convert.FromBase64String(decryptString);
      return Crypt(_cipherEncoding.GetString(decodedBase64Bytes), false, key);
    }

    public static string Decrypt(string decryptString)
    {
      return Decrypt(decryptString, _key);
    }

    /// <summary>
    /// Generiert ein One-Way-Verschlüsselung für ein Benutzerpasswort
    /// um das Passwort lokal in der Datenbank zu speichern 
    /// </summary>
    /// <param name="password"></param>
    /// <returns>the hashed passwort and salt encoded in base64</returns>
    public static string OneWayEncription(string password)
    {
      if (password == null)
          throw new ArgumentNullException("password");

      // generate a salt and hash of the password
      byte[] salt;
      byte[] buffer;

      using (var deriveBytes = new Rfc2898DeriveBytes(password, SALT_BYTE_SIZE, HASH_ITERATIONS_COUNT_V1))
      {
        salt = deriveBytes.Salt;
        buffer = deriveBytes.GetBytes(HASH_BYTE_SIZE);
      }
      

      // copy salt and hash to the final array
      byte[] dst = new byte[1 + SALT_BYTE_SIZE + HASH_BYTE_SIZE];
      dst[0] = 1;
      Buffer.BlockCopy(salt, 0, dst, 1, SALT_BYTE_SIZE);
      Buffer.BlockCopy(buffer, 0, dst, 17, HASH_BYTE_SIZE);

      // convert result to base64
      return Convert.ToBase64String(dst);
    }

    /// <summary>
    /// Prüft ein Passwort gegen die Eintragung in der Datenbank
    /// </summary>
    /// <param name="hashedPassword"></param>
    /// <param name="passwordToCheck"></param>
    /// <param name="isPasswordHashed"></param>
    /// <returns>true password matches, false otherwise</returns>
    public static bool VerifyPassword(string hashedPassword, string passwordToCheck, bool isPasswordHashed = false)
    {
      // get parameter from the base64 hashed
      if(hashedPassword == null)
          return false;
      
      if (passwordToCheck == null)
          throw new ArgumentNullException("password");

      // base64 decode the stored hashedPassword
      byte[] src = Convert.FromBase64String(hashedPassword);

      // Wrong length or wwrong version
      if (src.Length != 1 + SALT_BYTE_SIZE + HASH_BYTE_SIZE || src[0] > 1)
        return false;

      // extract hashedPassword
      byte[] currentHashedPassword = new byte[HASH_BYTE_SIZE];
      Buffer.BlockCopy(src, 17, currentHashedPassword, 0, HASH_BYTE_SIZE);

      // extract the salt
      byte[] salt = new byte[SALT_BYTE_SIZE];
      Buffer.BlockCopy(src, 1, salt, 0, SALT_BYTE_SIZE);

      // prepare hashedPassword to check
      byte[] passwordToCheckHashed;
      if (isPasswordHashed)
      {
        passwordToCheckHashed = new byte[HASH_BYTE_SIZE];
        Buffer.BlockCopy(Convert.FromBase64String(passwordToCheck), 17, passwordToCheckHashed, 0, HASH_BYTE_SIZE);
      }
      else
      {
        using (var deriveBytes = new Rfc2898DeriveBytes(passwordToCheck, salt, src[0] == 0 ? HASH_ITERATIONS_COUNT : HASH_ITERATIONS_COUNT_V1))
        {
          passwordToCheckHashed = deriveBytes.GetBytes(HASH_BYTE_SIZE);
        }
      }

      // compare the results
      return ByteArraysEqual(currentHashedPassword, passwordToCheckHashed);
    }

    private static bool ByteArraysEqual(byte[] b1, byte[] b2)
    {
      if (b1 == b2) return true;
      if (b1 == null || b2 == null) return false;
      if (b1.Length != b2.Length) return false;
      for (int i = 0; i < b1.Length; i++)
      {
        if (b1[i] != b2[i]) return false;
      }
      return true;
    }
  }
}
