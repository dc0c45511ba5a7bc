/*
 * Returns a token, preferring a trimmed non-blank KDS_TOKEN environment variable, then a value
 * stored in the user's roaming AppData, else a new random one that is saved so later calls reuse
 * it.
 */
using System.IO;
using System.Security.Cryptography;

namespace RestaurantPOS.Client.Helpers;

public static class KdsTokenProvider
{
    public static string GetToken()
    {
        var env = Environment.GetEnvironmentVariable("KDS_TOKEN")?.Trim();
        if (!string.IsNullOrWhiteSpace(env))
            return env;

        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RALDATIXRestaurant");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "kds_token.txt");

        if (File.Exists(path))
        {
            var existing = File.ReadAllText(path).Trim();
            // A stored value under 32 characters counts as absent and is overwritten; a generated
            // token is 64 hex characters, so it always passes.
            if (existing.Length >= 32)
                return existing;
        }

        var bytes = RandomNumberGenerator.GetBytes(32);
        var token = Convert.ToHexString(bytes);
        File.WriteAllText(path, token);
        return token;
    }
}
