/*
 * Hashes passwords with PBKDF2-SHA256 into a self-describing string of the form
 * prefix$iterations$salt$key, and checks passwords against it. Verify reads the iteration count
 * and the key length from the stored string itself, so earlier hashes can still be checked if the
 * constants change. A stored value not in that format is compared as plain text, and a match hands
 * back a fresh hash through upgradedHash for the caller to store.
 */
using System.Security.Cryptography;

namespace RestaurantPOS.Core.Security;

public static class PasswordHashing
{
    private const int Iterations = 120_000;
    private const int SaltSize = 16;
    private const int KeySize = 32;
    private const string Prefix = "PBKDF2-SHA256";

    public static string Hash(string password)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(password);
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        // Each call draws a new 16-byte salt, so hashing the same password twice gives two
        // different strings.
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
        return $"{Prefix}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(key)}";
    }

    public static bool Verify(string password, string storedValue, out string? upgradedHash)
    {
        upgradedHash = null;
        // A null or empty password or stored value fails at once and offers no upgraded hash.
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(storedValue)) return false;

        var parts = storedValue.Split('$');
        if (parts.Length == 4 &&
            parts[0] == Prefix &&
            int.TryParse(parts[1], out var iterations))
        {
            try
            {
                var salt = Convert.FromBase64String(parts[2]);
                var expected = Convert.FromBase64String(parts[3]);
                // Deriving exactly expected.Length bytes keeps both arrays the same length for the
                // constant-time comparison.
                var actual = Rfc2898DeriveBytes.Pbkdf2(
                    password,
                    salt,
                    iterations,
                    HashAlgorithmName.SHA256,
                    expected.Length);
                return CryptographicOperations.FixedTimeEquals(actual, expected);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        // Legacy compatibility: old installations stored raw text. Successful login upgrades it.
        var passwordBytes = System.Text.Encoding.UTF8.GetBytes(password);
        var storedBytes = System.Text.Encoding.UTF8.GetBytes(storedValue);
        var matches = passwordBytes.Length == storedBytes.Length &&
                      CryptographicOperations.FixedTimeEquals(passwordBytes, storedBytes);
        if (matches) upgradedHash = Hash(password);
        return matches;
    }
}
