/*
 * Hashes passwords with PBKDF2-SHA256 using a random 16-byte salt, 100,000 iterations and a
 * 32-byte output, stored as "PBKDF2$iterations$salt$hash" with Base64 parts. Verification reads
 * the iteration count and hash length from the stored string, so hashes made with other settings
 * still verify.
 */
using System.Security.Cryptography;

namespace RestaurantPOS.Infrastructure;

public static class UserPasswordHasher
{
    private const int Iterations = 100_000;
    private const int SaltSize = 16;
    private const int HashSize = 32;

    public static string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashSize);
        return string.Join('$', "PBKDF2", Iterations, Convert.ToBase64String(salt), Convert.ToBase64String(hash));
    }

    public static bool VerifyPassword(string password, string storedHash)
    {
        var parts = storedHash.Split('$');
        // Any string without exactly four parts, the PBKDF2 tag and a numeric count fails
        // verification without an exception.
        if (parts.Length != 4 || parts[0] != "PBKDF2" || !int.TryParse(parts[1], out var iterations))
        {
            return false;
        }

        try
        {
            var salt = Convert.FromBase64String(parts[2]);
            var expectedHash = Convert.FromBase64String(parts[3]);
            var candidateHash = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expectedHash.Length);
            // Compares in time that does not depend on where the bytes first differ.
            return CryptographicOperations.FixedTimeEquals(candidateHash, expectedHash);
        }
        catch
        {
            return false;
        }
    }
}
