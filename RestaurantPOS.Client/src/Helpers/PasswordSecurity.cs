/*
 * Forwards hashing and verification to PasswordHashing, so client code uses the same routine as
 * the core security library.
 */
using RestaurantPOS.Core.Security;

namespace RestaurantPOS.Client.Helpers;

public static class PasswordSecurity
{
    public static string Hash(string password) => PasswordHashing.Hash(password);

    public static bool Verify(string password, string storedValue, out string? upgradedHash)
        => PasswordHashing.Verify(password, storedValue, out upgradedHash);
}
