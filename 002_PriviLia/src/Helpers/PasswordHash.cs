using System;
using System.Security.Cryptography;
using System.Text;

namespace PriviLia.Helpers
{
    /// <summary>
    /// Salted PBKDF2 (HMAC-SHA1, through Pbkdf2) hashes for the application PIN, stored as
    /// "iterations:salt:hash" with salt and hash in base64.
    /// </summary>
    public static class PasswordHash
    {
        public const int SALT_BYTE_SIZE = 24;
        public const int HASH_BYTE_SIZE = 24;
        public const int PBKDF2_ITERATIONS = 10000;

        public const int ITERATION_INDEX = 0;
        public const int SALT_INDEX = 1;
        public const int PBKDF2_INDEX = 2;

        public static string CreateHash(string password)
        {
            byte[] salt = new byte[SALT_BYTE_SIZE];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }

            byte[] hash = PBKDF2(password, salt, PBKDF2_ITERATIONS, HASH_BYTE_SIZE);
            return PBKDF2_ITERATIONS + ":" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
        }

        /// <summary>
        /// False for a wrong password and for a missing or malformed stored hash.
        /// </summary>
        public static bool ValidatePassword(string password, string correctHash)
        {
            if (password == null || string.IsNullOrEmpty(correctHash))
            {
                return false;
            }

            string[] split = correctHash.Split(':');
            if (split.Length != 3 || !int.TryParse(split[ITERATION_INDEX], out int iterations) || iterations < 1)
            {
                return false;
            }

            byte[] salt, hash;
            try
            {
                salt = Convert.FromBase64String(split[SALT_INDEX]);
                hash = Convert.FromBase64String(split[PBKDF2_INDEX]);
            }
            catch (FormatException)
            {
                return false;
            }

            if (hash.Length == 0)
            {
                return false;
            }

            byte[] testHash = PBKDF2(password, salt, iterations, hash.Length);
            return SlowEquals(hash, testHash);
        }

        /// <summary>
        /// Compares in time that depends only on the lengths, so a guess learns nothing from how
        /// long a mismatch takes.
        /// </summary>
        private static bool SlowEquals(byte[] a, byte[] b)
        {
            uint diff = (uint)a.Length ^ (uint)b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++)
            {
                diff |= (uint)(a[i] ^ b[i]);
            }
            return diff == 0;
        }

        private static byte[] PBKDF2(string password, byte[] salt, int iterations, int outputBytes)
        {
            return new Pbkdf2().GenerateDerivedKey(outputBytes, Encoding.UTF8.GetBytes(password), salt, iterations);
        }
    }
}
