/*
 * Checks the CryptoRijndaelManaged helper from outside: a string round trip under a random 32-byte
 * key and a generated IV, the argument checks that raise ArgumentNullException, and the console
 * self-test, whose printed text is captured and searched. The first two tests use only static
 * helpers. The last builds an instance to run Test.
 */
using System;
using System.Security.Cryptography;
using Janus.Utils;
using Xunit;

namespace Janus.Tests
{
    public class CryptoRijndaelManagedTests
    {
        [Fact]
        public void EncryptsAndDecryptsWithAGeneratedKeyAndIV()
        {
            byte[] key = RandomNumberGenerator.GetBytes(32);
            // An IV must be 16 bytes, one AES block, and two calls are expected to differ, so each
            // call makes a fresh random IV.
            byte[] iv = CryptoRijndaelManaged.GenerateIV();
            Assert.Equal(16, iv.Length);
            Assert.NotEqual(iv, CryptoRijndaelManaged.GenerateIV());

            byte[] secret = CryptoRijndaelManaged.EncryptStringToBytes("amp password", key, iv);
            // The twelve ASCII characters are padded up to one whole 16-byte block, so the
            // ciphertext is exactly 16 bytes.
            Assert.Equal(16, secret.Length);
            Assert.Equal("amp password", CryptoRijndaelManaged.DecryptStringFromBytes(secret, key, iv));
            // Decrypting under another random key is expected to throw a CryptographicException
            // rather than return text.
            Assert.ThrowsAny<CryptographicException>(() => CryptoRijndaelManaged.DecryptStringFromBytes(secret, RandomNumberGenerator.GetBytes(32), iv));
        }

        [Fact]
        public void RefusesMissingArguments()
        {
            // Each call below has exactly one bad argument. An empty string and a zero-length
            // array are refused in the same way as null.
            byte[] key = new byte[16], iv = new byte[16];
            Assert.Throws<ArgumentNullException>(() => CryptoRijndaelManaged.EncryptStringToBytes("", key, iv));
            Assert.Throws<ArgumentNullException>(() => CryptoRijndaelManaged.EncryptStringToBytes("x", null, iv));
            Assert.Throws<ArgumentNullException>(() => CryptoRijndaelManaged.EncryptStringToBytes("x", key, new byte[0]));
            Assert.Throws<ArgumentNullException>(() => CryptoRijndaelManaged.DecryptStringFromBytes(null, key, iv));
            Assert.Throws<ArgumentNullException>(() => CryptoRijndaelManaged.DecryptStringFromBytes(new byte[16], new byte[0], iv));
            Assert.Throws<ArgumentNullException>(() => CryptoRijndaelManaged.DecryptStringFromBytes(new byte[16], key, null));
        }

        [Fact]
        public void ConsoleTestPrintsTheRoundTrip()
        {
            using (var console = new ConsoleCapture())
            {
                new CryptoRijndaelManaged().Test();
                Assert.Contains("key length 32", console.Text);
                Assert.Contains("Round Trip:  Here is some data to encrypt!", console.Text);
                Assert.DoesNotContain("Error", console.Text);
            }
        }
    }
}
