/*
 * Produces and verifies a signed manifest that describes the newest installer. Create hashes the
 * installer file with SHA-256 and records its name, length, product, version and today's local
 * date. It then serializes that record to JSON and signs it the same way as a license key, reusing
 * LicenseKey's base64url helpers under its own prefix. Read trims the text, checks the prefix and
 * verifies the ECDSA SHA-256 signature against the supplied public key before deserializing, and
 * it returns null for malformed or unverified input.
 */
using System.Text.Json.Serialization;

namespace MelsaRix.Licensing;

/// <summary>
/// Info o najnovšej verzii (latest.txt) — overuje sa rovnako ako licenčný
/// kľúč (ES256 podpis), takže podvrhnutý súbor nemôže podsunúť falošnú
/// aktualizáciu.
/// </summary>
public record UpdateInfo(
    [property: JsonPropertyName("p")] string Product,    // clinic | restaurant
    [property: JsonPropertyName("v")] string Version,    // napr. 7.9
    [property: JsonPropertyName("f")] string FileName,   // MelsaRixSetup.exe
    [property: JsonPropertyName("s")] long Size,
    [property: JsonPropertyName("h")] string Sha256,     // hex
    [property: JsonPropertyName("d")] DateOnly Released,
    [property: JsonPropertyName("z")]
    string? Package = null);   // voliteľný názov balíka

public static class UpdateManifest
{
    private const string Prefix = "BOZOUPD1-";
    public const string FileName = "latest.txt";

    public static string Create(string product, string version, string installerPath,
        System.Security.Cryptography.ECDsa privateKey, string? packageName = null)
    {
        // The one open stream supplies both the byte count and the hash, so Size and Sha256
        // describe the same file contents.
        using var stream = File.OpenRead(installerPath);
        var info = new UpdateInfo(product, version, Path.GetFileName(installerPath),
            stream.Length,
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)),
            DateOnly.FromDateTime(DateTime.Now),
            packageName);
        var infoBytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(info);
        var sig = privateKey.SignData(infoBytes, System.Security.Cryptography.HashAlgorithmName.SHA256);
        return Prefix + LicenseKey.Base64Url(infoBytes) + "." + LicenseKey.Base64Url(sig);
    }

    /// <summary>Overí podpis info-súboru; null = nelegálny/poškodený.</summary>
    public static UpdateInfo? Read(string text, byte[] publicKey)
    {
        try
        {
            var raw = (text ?? "").Trim();
            // Unlike license keys, the prefix must match case exactly, and only surrounding
            // whitespace is trimmed.
            if (!raw.StartsWith(Prefix, StringComparison.Ordinal)) return null;
            var parts = raw[Prefix.Length..].Split('.');
            if (parts.Length != 2) return null;
            var infoBytes = LicenseKey.FromBase64Url(parts[0]);
            var sig = LicenseKey.FromBase64Url(parts[1]);
            using var ecdsa = System.Security.Cryptography.ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            // The payload is deserialized only after this verification succeeds, so unsigned JSON
            // is never parsed.
            if (!ecdsa.VerifyData(infoBytes, sig, System.Security.Cryptography.HashAlgorithmName.SHA256))
                return null;
            return System.Text.Json.JsonSerializer.Deserialize<UpdateInfo>(infoBytes);
        }
        catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }
}
