/*
 * Hashes passwords with salted PBKDF2-SHA256 into a "PBKDF2$iterations$salt$key" string with
 * Base64 parts. Verify accepts either that format or an older unsalted SHA-256 hex digest. Verify
 * reads the iteration count and salt back from the stored string, so hashes made with other
 * iteration counts still check correctly.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BillingApp.Security
{
    public static class PasswordHelper
    {
        private const string Pbkdf2Prefix = "PBKDF2";
        private const int Pbkdf2Iterations = 210000;
        private const int SaltSize = 16;
        private const int KeySize = 32;

        public static string Hash(string password)
        {
            // Empty passwords are rejected as well as null ones, so a hash of an empty string is
            // never produced.
            if (string.IsNullOrEmpty(password)) throw new ArgumentNullException(nameof(password));
            var salt = RandomNumberGenerator.GetBytes(SaltSize);
            using var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, Pbkdf2Iterations, HashAlgorithmName.SHA256);
            var key = kdf.GetBytes(KeySize);
            return $"{Pbkdf2Prefix}${Pbkdf2Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(key)}";
        }

        public static bool Verify(string password, string hash)
        {
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(hash)) return false;

            if (hash.StartsWith(Pbkdf2Prefix + "$", StringComparison.Ordinal))
            {
                var parts = hash.Split('$');
                // Malformed stored values make verification fail instead of throwing, and invalid
                // Base64 is caught below.
                if (parts.Length != 4 || !int.TryParse(parts[1], out var iterations) || iterations <= 0) return false;
                try
                {
                    var salt = Convert.FromBase64String(parts[2]);
                    var expected = Convert.FromBase64String(parts[3]);
                    if (expected.Length == 0) return false;
                    using var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256);
                    // The derived key length follows the stored key's length. FixedTimeEquals
                    // takes the same time wherever the bytes differ.
                    var actual = kdf.GetBytes(expected.Length);
                    return CryptographicOperations.FixedTimeEquals(actual, expected);
                }
                catch (FormatException)
                {
                    return false;
                }
            }

            // Hashes stored in the earlier plain SHA-256 hex format.
            var computed = Encoding.ASCII.GetBytes(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password))));
            // Upper-casing the stored hex matches the upper-case output of Convert.ToHexString, so
            // lower-case stored digests still match. A length mismatch returns false.
            var stored = Encoding.ASCII.GetBytes(hash.ToUpperInvariant());
            return CryptographicOperations.FixedTimeEquals(computed, stored);
        }
    }
}
