/*
 * Encrypts text to bytes and decrypts it back with RijndaelManaged, using a key and IV the caller
 * supplies. Encryption writes the text through a StreamWriter into a CryptoStream over a
 * MemoryStream. Decryption reverses that by reading a CryptoStream over the cipher bytes with a
 * StreamReader. The same key and IV pair must be given to both calls, and GenerateIV can supply a
 * fresh IV. ConsoleTest runs one full round trip and prints each stage to the Crestron console.
 */
using System;
using Crestron.SimplSharp.Cryptography;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;

namespace Janus.Utils
{
    public class CryptoRijndaelManaged
    {
        static public byte[] EncryptStringToBytes(string plainText, byte[] Key, byte[] IV)
        {
            // Null and empty inputs are both rejected with ArgumentNullException, so an empty
            // string can never be encrypted.
            if (plainText == null || plainText.Length <= 0)
                throw new ArgumentNullException("plainText");
            if (Key == null || Key.Length <= 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length <= 0)
                throw new ArgumentNullException("IV");

            byte[] encrypted;

            using (RijndaelManaged rijAlg = new RijndaelManaged())
            {
                rijAlg.Key = Key;
                rijAlg.IV = IV;

                // The encryptor is built from the key and IV just assigned, so both must already
                // be set at this point.
                ICryptoTransform encryptor = rijAlg.CreateEncryptor(rijAlg.Key, rijAlg.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // The text encoding is whatever this StreamWriter uses, and it has to
                        // match the StreamReader in DecryptStringFromBytes for the round trip to
                        // give back the same string.
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }
                        csEncrypt.FlushFinalBlock(); // never forget this or final block not completed (in rijndael encryption, not stream)
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }

            return encrypted;
        }

        static public string DecryptStringFromBytes(byte[] cipherText, byte[] Key, byte[] IV)
        {
            // The same checks apply here as for encryption, so a null or zero-length cipher array,
            // key or IV throws before any crypto object is created.
            if (cipherText == null || cipherText.Length <= 0)
                throw new ArgumentNullException("cipherText");
            if (Key == null || Key.Length <= 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length <= 0)
                throw new ArgumentNullException("IV");

            string str = null;

            using (RijndaelManaged rijAlg = new RijndaelManaged())
            {
                rijAlg.Key = Key;
                rijAlg.IV = IV;

                // Decryption only restores the original text when this key and IV are exactly the
                // pair used by EncryptStringToBytes.
                ICryptoTransform decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);

                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            // The whole decrypted stream is read into one string, so the full
                            // plaintext is held in memory at once.
                            str = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }

            return str;
        }

        public CryptoRijndaelManaged()
        {
        }

        public void Test()
        {
            // Instance wrapper that simply runs the static round-trip check.
            ConsoleTest();
        }

        public static void PrintLog(string msg)
        {

            // Writes directly to the Crestron console, with no level or subsystem filtering.
            CrestronConsole.PrintLine(msg);
        }
        public static void ConsoleTest()
        {
            // Create a new instance of the Rijndael object.
            try
            {

                // The fixed sample text has 29 characters, which the test prints so it can be
                // compared with the printed round-trip length.
                string original = "Here is some data to encrypt!";

                PrintLog("original length " + original.Length);
                using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
                {
                    //Generate a key and IV, using resulting key/IV to encrypt and decrypt
                    rijndaelManaged.GenerateKey();

                    PrintLog("key length " + rijndaelManaged.Key.Length);
                    string base64EncodedKey = Convert.ToBase64String(rijndaelManaged.Key);
                    PrintLog("key  " + base64EncodedKey);
                    PrintLog("key length  " + base64EncodedKey.Length);

                    rijndaelManaged.GenerateIV();
                    string base64EncodedIV = Convert.ToBase64String(rijndaelManaged.IV);
                    PrintLog("IV  " + base64EncodedIV);
                    PrintLog("IV length  " + base64EncodedIV.Length);

                    // Encrypt the string to an array of bytes.
                    byte[] encrypted = EncryptStringToBytes(original, rijndaelManaged.Key, rijndaelManaged.IV);

                    PrintLog("encrypted...");
                    // Decrypt the bytes to a string.
                    string roundtrip = DecryptStringFromBytes(encrypted, rijndaelManaged.Key, rijndaelManaged.IV);

                    // Display the results
                    PrintLog("Original:    " + original);
                    PrintLog("Encrypted:    " + System.Text.Encoding.Default.GetString(encrypted, 0, encrypted.Length));
                    PrintLog("Round Trip:  " + roundtrip);
                    PrintLog("Round Trip length:  " + roundtrip.Length );

                }
            }
            catch (Exception e)
            {
                // Any exception from key generation, encryption or decryption stops the test here,
                // and its message is printed instead of being rethrown to the caller.
                PrintLog("Error:  " + e.Message);
            }

        }

        static public byte[] GenerateIV()
        {
            byte[] ret;
            // A throwaway RijndaelManaged generates a random IV, and its IV bytes are returned
            // after the instance is disposed.
            using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
            {
                rijndaelManaged.GenerateIV();
                ret = rijndaelManaged.IV;

            }
            return ret;
        }


    }
}
