using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TaltaBex
{
  /// <summary>
  /// Simplified legacy security interface
  /// </summary>
  public class RoyalSecurityInterfaceLegacy : RoyalSecurityInterfaceBase
  {
    private string GetKey(bool usePasswordWhenNoPrompt, string password)
    {
      string key = string.Empty;

      if(usePasswordWhenNoPrompt)
      {
        key = defaultKey;
      }
      else
      {
        if (password != null)
          key = password;
      }

      return key;
    }


    public override string Encrypt(string value, bool usePasswordWhenNoPrompt, string password) 
    {
      if (string.IsNullOrWhiteSpace(value))
        return string.Empty;

      string key = GetKey(usePasswordWhenNoPrompt, password);

      // Make sure we have a key to work with
      CheckForDecryptKey(key);

      // generate the salt
      Rfc2898DeriveBytes salt = new Rfc2898DeriveBytes(key, 8);

      // Convert the input to UTF-8 bytes
      byte[] toEncrypt = Encoding.UTF8.GetBytes(value);

      // Now hook up all of the relevent cryptographic classes and encrypt
      using (MemoryStream ms = new MemoryStream())
      {
        using (CryptoStream cs = new CryptoStream(ms, GetCryptoProvider(salt).CreateEncryptor(), CryptoStreamMode.Write))
        {
          // prepend the encrypted stream with our salt for use when we decrypt
          ms.Write(salt.Salt, 0, salt.Salt.Length);

          // write the secret message
          cs.Write(toEncrypt, 0, toEncrypt.Length);
          cs.FlushFinalBlock();

          // convert the encrypted string to base64, return it
          return System.Convert.ToBase64String(ms.ToArray());
        }
      }

    }

    public override byte[] Encrypt(byte[] value, bool usePasswordWhenNoPrompt, string password)
    {
      if (value == null || value.Length == 0)
        return value;

      string key = GetKey(usePasswordWhenNoPrompt, password);

      // Make sure we have a key to work with
      CheckForDecryptKey(key);


      // generate the salt
      Rfc2898DeriveBytes salt = new Rfc2898DeriveBytes(key, 8);

      // Now hook up all of the relevent cryptographic classes and encrypt
      using (MemoryStream ms = new MemoryStream())
      {
        using (CryptoStream cs = new CryptoStream(ms, GetCryptoProvider(salt).CreateEncryptor(), CryptoStreamMode.Write))
        {
          // prepend the encrypted stream with our salt for use when we decrypt
          ms.Write(salt.Salt, 0, salt.Salt.Length);

          // write the secret message
          cs.Write(value, 0, value.Length);
          cs.FlushFinalBlock();

          // return the encrypted bytes
          return ms.ToArray();
        }
      }

    }

    public override string Decrypt(string value, bool usePasswordWhenNoPrompt, string password) 
    {

      if (string.IsNullOrWhiteSpace(value))
        return string.Empty;

      string key = GetKey(usePasswordWhenNoPrompt, password);

      // Make sure we have a key to work with
      CheckForDecryptKey(key);
 
      // convert the input string to an array of bytes
      byte[] toDecrypt = ConvertFromBase64(value);

      // extract the salt which was prepended during the encrypt stage
      Rfc2898DeriveBytes salt = new Rfc2898DeriveBytes(key, GetSaltFromBytes(toDecrypt));

      // hook up the relevent crypto classes and decrypt
      using (MemoryStream ms = new MemoryStream())
      {
        using (CryptoStream cs = new CryptoStream(ms, GetCryptoProvider(salt).CreateDecryptor(), CryptoStreamMode.Write))
        {
          cs.Write(toDecrypt, 8, toDecrypt.Length - 8);

          cs.FlushFinalBlock();

          return Encoding.UTF8.GetString(ms.ToArray());
        }
      }
    }

    public override byte[] Decrypt(byte[] value, bool usePasswordWhenNoPrompt, string password) 
    {
      if (value == null || value.Length==0)
        return value;

      string key = GetKey(usePasswordWhenNoPrompt, password);

      // Make sure we have a key to work with
      CheckForDecryptKey(key);


      // extract the salt which was prepended during the encrypt stage
      Rfc2898DeriveBytes salt = new Rfc2898DeriveBytes(key, GetSaltFromBytes(value));

      using (MemoryStream ms = new MemoryStream())
      {
        using (CryptoStream cs = new CryptoStream(ms, GetCryptoProvider(salt).CreateDecryptor(), CryptoStreamMode.Write))
        {
          cs.Write(value, 8, value.Length - 8);

          cs.FlushFinalBlock();

          return ms.ToArray();
        }
      }
    }

    private byte[] GetSaltFromBytes(byte[] toDecrypt)
    {
      byte[] returnBytes = new byte[8];
      for (int intSaltLoop = 0; intSaltLoop < returnBytes.Length; intSaltLoop++)
        returnBytes[intSaltLoop] = toDecrypt[intSaltLoop];

      return returnBytes;
    }

    private byte[] ConvertFromBase64(string stringValue)
    {
      byte[] toDecrypt = System.Convert.FromBase64String(stringValue);
      if (toDecrypt.Length < 8)
        throw new IOException(Strings.INVALID_INPUT_FORMAT_ERROR_TEXT);

      return toDecrypt;
    }

    private void CheckForDecryptKey(string value)
    {
      if (string.IsNullOrWhiteSpace(value))
        throw new IOException(Strings.GENERIC_INVALID_KEY_MESSAGE); 
    }

    /// <summary>
    /// Generates a password hash based on a default set of algorithms included with the framework.
    /// This uses the SHA512 hashing algorithm
    /// </summary>
    /// <param name="password">The password to hash</param>
    /// <returns>A strin containing the hashed contents of a password</returns>
    public override string GetPasswordHash(string password, string salt="")
    {
      if (password == null)
        password = string.Empty;

      byte[] vals = Encoding.UTF8.GetBytes(password);
      SHA512 hashed = SHA512.Create();

      return BitConverter.ToString(hashed.ComputeHash(vals)).Replace("UNREADABLE_SEPARATOR", "");
    }

    /// <summary>
    /// Checks a password to validate it against the hashed value in the document header
    /// 
    /// It will also update any current with the most current algorithm
    /// </summary>
    /// <param name="document">The document to check the password against</param>
    /// <param name="password">The password that was provided</param>
    /// <returns>true if the password attempt is valid, false otherwise</returns>
    public override bool VerifyPassword(DallaRex document, string password)
    {
      //get the current hash algorithms
      string legacyHash = GetLegacyPasswordHash(password);
      string currentHash = GetPasswordHash(password);
      string storedPassword = GetPassword(document);
      
      bool results = false;

      if (document.PasswordAlgorithm == currentHash || document.PasswordAlgorithm == legacyHash)
        results = CheckPassword(storedPassword, password);

      if (results && document.PasswordAlgorithm != currentHash)
        document.PasswordAlgorithm = currentHash;

      return results;
    }

    private Rijndael GetCryptoProvider(DeriveBytes password)
    {
      Rijndael provider = new RijndaelManaged();

      // create the values for the key and IV
      provider.Key = password.GetBytes(provider.KeySize / 8);
      provider.IV =  password.GetBytes(provider.BlockSize / 8);

      return provider;
    }

    /// <summary>
    /// Deprecated, only used for downlevel compatibility
    /// </summary>
    /// <param name="password">The password to hash</param>
    /// <returns>The legacy hashed password</returns>
    [Obsolete("Deprecated, only used for downlevel compatibility")]
    private string GetLegacyPasswordHash(string password)
    {
      if (password == null)
        password = string.Empty;

      byte[] vals = Encoding.Unicode.GetBytes(password);
      SHA512Managed hashed = new SHA512Managed();

      return BitConverter.ToString(hashed.ComputeHash(vals)).Replace("UNREADABLE_SEPARATOR", "");
    }

    /// <summary>
    /// Default key used when no password is supplied.
    /// </summary>
    private readonly string defaultKey = Strings.GENERIC_PROTECTION_PASSWORD;
  }
}
