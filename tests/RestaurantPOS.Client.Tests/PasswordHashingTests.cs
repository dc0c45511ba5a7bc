/*
 * Checks that verification hands back an upgraded hash only when a stored plain-text value
 * matches, and that the upgraded value is itself a hash that verifies.
 */
using RestaurantPOS.Core.Security;
using Xunit;

namespace RestaurantPOS.Client.Tests;

public class PasswordHashingTests
{
    [Fact]
    public void HashedPasswordVerifiesAndWrongOneDoesNot()
    {
        var stored = PasswordHashing.Hash("geheim-123");

        Assert.True(PasswordHashing.Verify("geheim-123", stored, out var upgraded));
        // An already hashed value needs no upgrade.
        Assert.Null(upgraded);
        Assert.False(PasswordHashing.Verify("geheim-124", stored, out _));
    }

    [Fact]
    public void PlainLegacyValueIsUpgradedOnSuccessfulLogin()
    {
        Assert.True(PasswordHashing.Verify("1234", "1234", out var upgraded));
        Assert.StartsWith("PBKDF2-SHA256$", upgraded);
        Assert.True(PasswordHashing.Verify("1234", upgraded!, out _));
        Assert.False(PasswordHashing.Verify("12345", "1234", out var none));
        Assert.Null(none);
    }
}
