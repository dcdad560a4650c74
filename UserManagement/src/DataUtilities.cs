/*
 * AES helpers that turn text into Base64 ciphertext. PasswordCrypto hashes its key string with
 * SHA-256 to get the AES key and uses a fixed IV. EncryptDecrypt derives both the key and the IV
 * from a pass phrase and a salt with PBKDF2, so GetDecryptedValue reverses SetEncryptedValue only
 * when it is given the same phrase and salt.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace UMS.Data.Utilities
{
    /// <summary>
    /// AES encryption of picture URL values, keyed by a shared hash; the result is Base64 text.
    /// </summary>
    public static class PasswordCrypto
    {
        public static string Encrypt(string text, string key)
        {
            using (var sha = SHA256.Create())
            using (var aes = Aes.Create())
            {
                // SHA-256 always gives 32 bytes, so AES uses a 256-bit key whatever the length of
                // the key string. With the default CBC mode and PKCS7 padding, 5 bytes of text
                // become 16 bytes of ciphertext, which is 24 Base64 characters.
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                // The IV is sixteen zero bytes, so the same text and key always give the same
                // output.
                aes.IV = new byte[16];
                byte[] plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
            }
        }
    }

    /// <summary>
    /// Salted AES encryption of stored values; Encryption is the pass phrase and LoginSaltBytes the salt.
    /// </summary>
    public static class EncryptDecrypt
    {
        public static string SetEncryptedValue(string Encryption, byte[] LoginSaltBytes, string text)
        {
            byte[] plain = Encoding.UTF8.GetBytes(text);
            using (var aes = CreateAes(Encryption, LoginSaltBytes))
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
        }

        public static string GetDecryptedValue(string Encryption, byte[] LoginSaltBytes, string encryptedText)
        {
            // Input that is not Base64 throws FormatException. A wrong phrase or salt usually
            // fails in the padding check with a CryptographicException rather than returning wrong
            // text.
            byte[] cipher = Convert.FromBase64String(encryptedText);
            using (var aes = CreateAes(Encryption, LoginSaltBytes))
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length));
        }

        private static Aes CreateAes(string Encryption, byte[] LoginSaltBytes)
        {
            var aes = Aes.Create();
            // The key and the IV are read from one PBKDF2 stream: the first 32 bytes form the key
            // and the next 16 form the IV. Swapping the two GetBytes calls would change both, and
            // earlier values would no longer decrypt. A salt shorter than 8 bytes makes the
            // constructor throw.
            using (var deriveBytes = new Rfc2898DeriveBytes(Encryption, LoginSaltBytes))
            {
                aes.Key = deriveBytes.GetBytes(32);
                aes.IV = deriveBytes.GetBytes(16);
            }
            // The caller owns the returned Aes and disposes it through its using block.
            return aes;
        }
    }
}
