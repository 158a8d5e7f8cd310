/*
 * Encrypts text with Rijndael and decrypts it again, using a key and IV that PasswordDeriveBytes
 * derives from a constant passphrase and salt. Text is encoded as UTF-16 (Encoding.Unicode) in
 * both directions. Encrypt emits Base64 with "+" and "=" replaced by marker tokens, and Decrypt
 * restores them before decoding, so Decrypt accepts only strings in that form.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace MelnoNo
{
    class WebEncriptDecript
    {
        private const string ENCRYPTION_KEY = "key";
        /// <summary>
        /// The salt is the ASCII bytes of the decimal digits of the passphrase length, so it
        /// changes only if that length changes.
        /// </summary>
        private static readonly byte[] SALT = Encoding.ASCII.GetBytes(ENCRYPTION_KEY.Length.ToString());

        public static string Encrypt(string inputText)
        {
            var rijndaelCipher = new RijndaelManaged();
            var plainText = Encoding.Unicode.GetBytes(inputText);
            var SecretKey = new PasswordDeriveBytes(ENCRYPTION_KEY, SALT);

            // The first GetBytes(32) call gives a 256-bit key and the next GetBytes(16) gives the
            // IV. Decrypt must request them in the same order to obtain the same values.
            using (var encryptor = rijndaelCipher.CreateEncryptor(
                                       SecretKey.GetBytes(32), SecretKey.GetBytes(16)))
            {
                using (var memoryStream = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(
                                                  memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(plainText, 0, plainText.Length);
                        cryptoStream.FlushFinalBlock();
                        // The token mapping is reversed at the start of Decrypt.
                        return Convert.ToBase64String(memoryStream.ToArray()).Replace(" ", "_111_").Replace("+", "_222_").Replace("=", "_333_");
                    }
                }
            }
        }

        public static string Decrypt(string inputText)
        {
            try
            {
                inputText = inputText.Replace("_111_", " ").Replace("_222_", "+").Replace("_333_", "=");
                var rijndaelCipher = new RijndaelManaged();
                var encryptedData = Convert.FromBase64String(inputText);
                var SecretKey = new PasswordDeriveBytes(ENCRYPTION_KEY, SALT);
                using (var decryptor = rijndaelCipher.CreateDecryptor(
                                           SecretKey.GetBytes(32), SecretKey.GetBytes(16)))
                {
                    using (var memoryStream = new MemoryStream(encryptedData))
                    {
                        using (var cryptoStream = new CryptoStream(
                                                      memoryStream, decryptor, CryptoStreamMode.Read))
                        {
                            // The ciphertext length is a large enough buffer, since padding makes
                            // the plaintext shorter. decryptedCount cuts off the unused tail.
                            var plainText = new byte[encryptedData.Length];

                            int decryptedCount = cryptoStream.Read(plainText, 0, plainText.Length);

                            return Encoding.Unicode.GetString(plainText, 0, decryptedCount);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as bad Base64 or wrong padding, is rethrown as a plain
                // Exception whose message is the original exception's full ToString text.
                throw new Exception(ex.ToString());
            }
        }
    }
}
