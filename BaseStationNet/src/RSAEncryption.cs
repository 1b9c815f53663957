/*
 * Wraps RSA in the Windows crypto service provider. Keys makes a new key pair and writes each half
 * as XML to its own file, while Encrypt and Decrypt work on strings using two XML keys held in
 * constants. Text goes through UTF-16 bytes and Base64, so Decrypt expects Base64 text made the
 * way Encrypt makes it.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace BaseStationNet
{
  public class RSAEncryption
  {
    /// <summary>
    /// Key strings in the XML form that FromXmlString reads; Encrypt loads the public key and
    /// Decrypt the private one.
    /// </summary>
    private const string privateKeyString = "<RSAKeyValue>PRIVATE_KEY_PLACEHOLDER</RSAKeyValue>";
    private const string publicKeyString = "<RSAKeyValue><Modulus>mCTE5W0Id338q8iGJg94BC3bvTKX575KixgVj3XJaCTLmpXWdN4Va3qrY4VxVc7b2bF9IuS5q6WPHSRNNQWuX8AZnSQSEsIgNmZ9c/LckHFsPImV+/NKSI3hEDrDIKsK+MzkuCH9zqQ7K2kRyvzt+cErzsO5LfYmDdQGoFuN6Pc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    public static void Keys(string publicKeyFileName, string privateKeyFileName)
    {
      CspParameters cspParams = null;
      RSACryptoServiceProvider rsaProvider = null;
      StreamWriter publicKeyFile = null;
      StreamWriter privateKeyFile = null;
      string publicKeyText = "";
      string privateKeyText = "";
      try
      {
        cspParams = new CspParameters();
        // Provider type 1 is the full RSA provider; UseArchivableKey allows the private half to be
        // exported through ToXmlString(true), and the key is created as an exchange key.
        cspParams.ProviderType = 1;
        cspParams.Flags = CspProviderFlags.UseArchivableKey;
        cspParams.KeyNumber = (int)KeyNumber.Exchange;
        rsaProvider = new RSACryptoServiceProvider(cspParams);
        publicKeyText = rsaProvider.ToXmlString(false);
        publicKeyFile = File.CreateText(publicKeyFileName);
        publicKeyFile.Write(publicKeyText);
        privateKeyText = rsaProvider.ToXmlString(true);
        privateKeyFile = File.CreateText(privateKeyFileName);
        privateKeyFile.Write(privateKeyText);
      }
      catch (Exception ex)
      {
        // Any failure, such as a path that cannot be written, is printed to the console and not
        // passed to the caller; a file created before the failure stays on disk.
        Console.WriteLine("Exception generating a new key pair! More info:");
        Console.WriteLine(ex.Message);
      }
      finally
      {
        //ensuring the resources are closed and released
        if (publicKeyFile != null)
        {
          publicKeyFile.Close();
        }
        if (privateKeyFile != null)
        {
          privateKeyFile.Close();
        }
      }
    }


    //Encrypts a string using the public key.
    public static string Encrypt(string plainText)
    {
      CspParameters cspParams = new CspParameters();
      cspParams.ProviderType = 1;
      RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider(cspParams);
      rsaProvider.FromXmlString(publicKeyString);
      byte[] plainBytes = Encoding.Unicode.GetBytes(plainText);
      // false selects PKCS#1 v1.5 padding instead of OAEP; the UTF-16 bytes must fit the key size
      // minus the padding, or Encrypt throws CryptographicException.
      byte[] encryptedBytes = rsaProvider.Encrypt(plainBytes, false);
      return Convert.ToBase64String(encryptedBytes);
    }


    //Decrypts a string using the private key.
    public static string Decrypt(string encryptedText)
    {
      CspParameters cspParams = new CspParameters();
      cspParams.ProviderType = 1;
      RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider(cspParams);
      rsaProvider.FromXmlString(privateKeyString);
      byte[] encryptedBytes = Convert.FromBase64String(encryptedText);
      // The padding flag must match Encrypt's, and the bytes are read back as UTF-16 to match its
      // encoding.
      byte[] plainBytes = rsaProvider.Decrypt(encryptedBytes, false);
      return Encoding.Unicode.GetString(plainBytes);
    }
  }

}
