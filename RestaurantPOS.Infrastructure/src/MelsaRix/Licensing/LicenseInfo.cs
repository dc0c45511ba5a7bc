/*
 * Defines the signed license payload and the helpers that turn it into a copyable key string and
 * back. LicenseKey.Create serializes a LicenseInfo to UTF-8 JSON with short property names, signs
 * those bytes with ECDSA over SHA-256, and joins a prefix, the base64url payload and the base64url
 * signature. Read reverses this and returns the payload only after the signature checks out
 * against the given SubjectPublicKeyInfo key. LicenseProducts picks the product from the payload
 * or from a machine code's prefix, and the machine-code builders hash a salted identity into a
 * grouped code drawn from a 32-character alphabet.
 */
using System.Text.Json.Serialization;

namespace MelsaRix.Licensing;

/// <summary>Informácia licencie — zakódovaná (base64) a podpísaná v kľúči.</summary>
public record LicenseInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("m")] string MachineCode,
    [property: JsonPropertyName("n")] string LicensedTo,
    [property: JsonPropertyName("i")] DateOnly IssuedOn,
    [property: JsonPropertyName("u")] DateOnly ValidUntil,
    [property: JsonPropertyName("p"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Product = null);

/// <summary>
/// Produkty licencie. Ambulancia = kód zariadenia bez prefixu,
/// reštaurácia = kód s prefixom RST-. Produkt sa určuje podľa Product
/// vo vnútri licencie alebo podľa prefixu kódu zariadenia.
/// </summary>
public static class LicenseProducts
{
    public const string Clinic = "clinic";
    public const string Restaurant = "restaurant";
    /// <summary>Prefix kódu zariadenia reštaurácie.</summary>
    public const string RestaurantCodePrefix = "RST-";

    /// <summary>
    /// Any Product other than "restaurant" in any letter case, including null for keys written
    /// without that field, counts as clinic.
    /// </summary>
    public static string Of(LicenseInfo info)
        => string.Equals(info.Product, Restaurant, StringComparison.OrdinalIgnoreCase) ? Restaurant
         : Clinic;

    /// <summary>
    /// A null code becomes empty and yields clinic instead of throwing, and leading spaces are
    /// trimmed before the prefix test.
    /// </summary>
    public static string OfMachineCode(string machineCode)
    {
        var c = (machineCode ?? "").Trim();
        if (c.StartsWith(RestaurantCodePrefix, StringComparison.OrdinalIgnoreCase)) return Restaurant;
        return Clinic;
    }

    /// <summary>
    /// This uses an ordinal == comparison, so only the exact lowercase Restaurant constant gets the
    /// first label and every other value gets the second.
    /// </summary>
    public static string Label(string product)
        => product == Restaurant ? "مطعم"
         : "عيادة";
}

/// <summary>
/// Licenčný kľúč BOZO1-&lt;base64 info&gt;.&lt;base64 ES256 podpis&gt;
/// (ASCII, ľahko sa kopíruje a posiela).
/// </summary>
public static class LicenseKey
{
    private const string Prefix = "BOZO1-";

    public static string Create(LicenseInfo info, System.Security.Cryptography.ECDsa privateKey)
    {
        var infoBytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(info);
        // The signature covers the exact serialized bytes, and Read verifies those same bytes
        // before deserializing, so the JSON never has to be re-serialized to be checked.
        var sig = privateKey.SignData(infoBytes, System.Security.Cryptography.HashAlgorithmName.SHA256);
        return Prefix + Base64Url(infoBytes) + "." + Base64Url(sig);
    }

    public static LicenseInfo? Read(string text, byte[] publicKey)
    {
        try
        {
            // Whitespace is removed anywhere in the key, including line breaks from pasting. The
            // prefix check ignores case, but the base64url parts stay case-sensitive.
            var key = new string((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (!key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return null;
            var parts = key[Prefix.Length..].Split('.');
            // A key with no dot, or with more than one dot, after the prefix is rejected.
            if (parts.Length != 2) return null;
            var infoBytes = FromBase64Url(parts[0]);
            var sig = FromBase64Url(parts[1]);
            using var ecdsa = System.Security.Cryptography.ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            if (!ecdsa.VerifyData(infoBytes, sig, System.Security.Cryptography.HashAlgorithmName.SHA256))
                return null; // podvrh / nesprávny podpis
            return System.Text.Json.JsonSerializer.Deserialize<LicenseInfo>(infoBytes);
        }
        catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Kód zariadenia ambulancie (bez prefixu), 16 znakov.</summary>
    public static string MachineCode(string machineIdentity)
        => BuildMachineCode(machineIdentity, "MelsaRix|", "");

    /// <summary>Kód zariadenia reštaurácie (s prefixom RST-).</summary>
    public static string RestaurantMachineCode(string machineIdentity)
        => BuildMachineCode(machineIdentity, "ZendeFen|", LicenseProducts.RestaurantCodePrefix);

    private static string BuildMachineCode(string machineIdentity, string salt, string prefix)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(salt + machineIdentity));
        // bez O/0/I/1 — aby sa kód ľahko opisoval.
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var sb = new System.Text.StringBuilder(prefix);
        // The first 16 hash bytes are each reduced modulo 32 to one alphabet character, with a
        // dash before every fourth one, giving 19 characters in the form XXXX-XXXX-XXXX-XXXX after
        // any prefix. For example, byte 65 gives 65 % 32 = 1, which is 'B'.
        for (int i = 0; i < 16; i++)
        {
            if (i > 0 && i % 4 == 0) sb.Append('-');
            sb.Append(alphabet[hash[i] % alphabet.Length]);
        }
        return sb.ToString();
    }

    /// <summary>Normalizuje odpísaný kód: veľké písmená, bez medzier a cudzích znakov.</summary>
    public static string NormalizeMachineCode(string typed)
        => new string((typed ?? "").ToUpperInvariant().Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());

    /// <summary>
    /// Padding is stripped and + and / are swapped for - and _, so the key needs no escaping.
    /// UpdateManifest shares this helper.
    /// </summary>
    internal static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    internal static byte[] FromBase64Url(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        // Padding is restored to a multiple of 4. A 6-character part gets two '=' (4 - 6 % 4 = 2),
        // and an 8-character part gets none because of the outer % 4.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }
}
