/*
 * Encrypts and decrypts strings with Rijndael, taking both key and IV from Rfc2898DeriveBytes over
 * a password and salt. The one-argument overloads use the Password and Salt properties. These
 * prefer ForcedPassword and ForcedSalt when non-empty and otherwise read or create values in
 * SecureStorage under fixed keys. Clear text travels as UTF-16 bytes and cipher text as Base64, so
 * Decrypt only reverses output made by Encrypt with the same password and salt.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xamarin.Essentials;

namespace PriviLia.Helpers
{
    public static class Rfc2898Encryptor
    {
        public const string SECURE_STORAGE_KEY_PASSWORD = "RFC2898_PASSWORD";
        public const string SECURE_STORAGE_KEY_SALT = "RFC2898_SALT";
        /// <summary>
        /// When non-empty these take precedence over the stored values in Password and Salt; an
        /// empty string counts as unset.
        /// </summary>
        public static string ForcedPassword;
        public static string ForcedSalt;
        
        public static string Password
        {
            get
            {
                if (String.IsNullOrEmpty(ForcedPassword))
                {
                    if (SecureStorage.GetAsync(SECURE_STORAGE_KEY_PASSWORD).Result != null)
                    {
                        return SecureStorage.GetAsync(SECURE_STORAGE_KEY_PASSWORD).Result;
                    }
                    // On first use a 128-character hex string is stored, and used once the store
                    // has written it.
                    var password = Utilities.RandomString("0123456789ABCDEF", 128);
                    SecureStorage.SetAsync(SECURE_STORAGE_KEY_PASSWORD, password).GetAwaiter().GetResult();
                    return password;
                }

                return ForcedPassword;
            }
        }

        public static string Salt
        {
            get
            {
                // As with Password, a salt is generated and stored on first use and returned from
                // the store afterwards, so data encrypted earlier stays readable.
                if (String.IsNullOrEmpty(ForcedSalt))
                {
                    if (SecureStorage.GetAsync(SECURE_STORAGE_KEY_SALT).Result != null)
                    {
                        return SecureStorage.GetAsync(SECURE_STORAGE_KEY_SALT).Result;
                    }
                    var salt = Utilities.RandomString("0123456789ABCDEF", 128);
                    SecureStorage.SetAsync(SECURE_STORAGE_KEY_SALT, salt).GetAwaiter().GetResult();
                    return salt;
                }

                return ForcedSalt;
            }
        }

        public static string Decrypt(string cipherText)
        {
            return Decrypt(cipherText, Password, Salt);
        }

        public static string Encrypt(string clearText)
        {
            return Encrypt(clearText, Password, Salt);
        }

        public static string Decrypt(string cipherText, string password, string salt)
        {
            var cipherBytes = Convert.FromBase64String(cipherText);
            // The salt text is UTF-8 encoded, and Rfc2898DeriveBytes rejects salts under 8 bytes,
            // so a forced salt must be at least that long.
            var bytes = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes(salt));
            // Both GetBytes calls read one continuous derived stream, first 32 key bytes and then
            // 16 IV bytes. Encrypt takes them in the same order, which is what makes the two sides
            // match.
            var clearBytes = Decrypt(cipherBytes, bytes.GetBytes(32), bytes.GetBytes(16));
            return Encoding.Unicode.GetString(clearBytes);
        }

        public static string Encrypt(string clearText, string password, string salt)
        {
            var clearBytes = Encoding.Unicode.GetBytes(clearText);
            var bytes = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes(salt));
            return Convert.ToBase64String(Encrypt(clearBytes, bytes.GetBytes(32), bytes.GetBytes(16)));
        }

        private static byte[] Decrypt(byte[] cipherData, byte[] Key, byte[] IV)
        {
            var ms = new MemoryStream();
            CryptoStream cs = null;

            try
            {
                // Rijndael defaults to 128-bit blocks, which fits the 16-byte IV; the 32-byte key
                // selects a 256-bit key size.
                var alg = Rijndael.Create();

                alg.Key = Key;
                alg.IV = IV;

                cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write);
                cs.Write(cipherData, 0, cipherData.Length);
                // FlushFinalBlock processes the padded last block; the MemoryStream holds the
                // complete result only after this call.
                cs.FlushFinalBlock();
                return ms.ToArray();
            }
            finally
            {
                cs.Close();
            }

        }

        private static byte[] Encrypt(byte[] clearData, byte[] Key, byte[] IV)
        {
            var ms = new MemoryStream();
            CryptoStream cs = null;

            try
            {
                var alg = Rijndael.Create();

                alg.Key = Key;
                alg.IV = IV;

                cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write);
                cs.Write(clearData, 0, clearData.Length);
                cs.FlushFinalBlock();
                return ms.ToArray();
            }
            finally
            {
                cs.Close();
            }

        }
    }
}
