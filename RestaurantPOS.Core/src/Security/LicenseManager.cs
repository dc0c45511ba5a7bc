/*
 * Installs, reads and removes a license file named license.lic in a RALDATIXRestaurant folder
 * under the user's roaming application data. Every entry point passes the text through
 * ParseAndValidate. That method requires two base64 parts separated by a dot and checks an RSA
 * SHA-256 signature over the first part with the embedded public key. It then decodes the JSON
 * payload and checks the product code, the expiry and the machine id. Any failure is caught and
 * reported as false or null instead of being thrown.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RestaurantPOS.Core.Security;

namespace RestaurantPOS.Core.Security;

public class LicenseManager
{
    // RSA Public Key (For verification)
    private const string PublicKey = "<RSAKeyValue><Modulus>mUhb671RysV8uJUNP4N0sAaz+blo9p+SKwvZmBroxF3sL9WXV8+A1CGcV+2gB62zEaNKITrFEo5P4DA5diSRacn691isTDIJU0afJpqw8rYlDvPVicM9j07f3QSuhjNcVvQ9bv3RznLwP2BHQJ7VNZpYGwyCbjMMheupoXWaTLmLPs16hZd2UIqxzSKcLDjUojs8HKlRHdvGMwvbTS+wnskFLH4yG9QOouqRNdRdh+VsBF7pd8dKNQRnaPAo3bHLja7eoIJAnObinbNCe/c5RGuOZ6kM6ftldvjihsiVauiWb2wPHSpEOzWptvStphOAaaWJn/1jvvF1f3u+StcLcQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    private readonly string _licenseFilePath;

    /// <summary>
    /// The constructor creates the folder, so later writes need not check that it exists.
    /// </summary>
    public LicenseManager()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var targetDir = Path.Combine(appData, "RALDATIXRestaurant");
        Directory.CreateDirectory(targetDir);
        _licenseFilePath = Path.Combine(targetDir, "license.lic");
    }

    public async Task<bool> InstallLicenseAsync(string sourceFilePath)
    {
        try
        {
            // Only text that validates on this machine is stored, and it is stored unchanged,
            // replacing any earlier license file.
            var content = await File.ReadAllTextAsync(sourceFilePath);
            var info = ParseAndValidate(content);
            
            if (info == null) return false;

            // Copy license to application folder
            await File.WriteAllTextAsync(_licenseFilePath, content);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> InstallLicenseContentAsync(string licenseContent)
    {
        try
        {
            var info = ParseAndValidate(licenseContent);
            if (info == null) return false;

            await File.WriteAllTextAsync(_licenseFilePath, licenseContent);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public LicenseInfo? ValidateLicenseContent(string licenseContent)
    {
        return ParseAndValidate(licenseContent);
    }

    /// <summary>
    /// Rereads and revalidates the stored file on every call, so a license that has expired, or
    /// that belongs to another machine id, gives null while the file stays in place.
    /// </summary>
    public LicenseInfo? GetCurrentLicense()
    {
        if (!File.Exists(_licenseFilePath)) return null;

        try
        {
            var content = File.ReadAllText(_licenseFilePath);
            return ParseAndValidate(content);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns true when there was no file to delete; it returns false only if deletion throws.
    /// </summary>
    public bool UninstallLicense()
    {
        try
        {
            if (File.Exists(_licenseFilePath))
            {
                File.Delete(_licenseFilePath);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    private LicenseInfo? ParseAndValidate(string content)
    {
        try
        {
            // The text must split on '.' into exactly two parts, data then signature; a second dot
            // makes it invalid.
            var parts = content.Split('.');
            if (parts.Length != 2) return null;

            var dataBase64 = parts[0];
            var signatureBase64 = parts[1];

            // Verify signature
            if (!VerifySignature(dataBase64, signatureBase64)) return null;

            // Decode data
            var dataJson = Encoding.UTF8.GetString(Convert.FromBase64String(dataBase64));
            var info = JsonSerializer.Deserialize<LicenseInfo>(dataJson);

            if (info == null) return null;
            if (!string.Equals(info.ProductCode, "restaurant", StringComparison.OrdinalIgnoreCase)) return null;
            // An undefined Mode falls back to LegacyMachineBound, and any Type other than
            // Permanent becomes Trial, so only Permanent licenses skip the expiry check.
            if (!Enum.IsDefined(typeof(LicenseMode), info.Mode)) info.Mode = LicenseMode.LegacyMachineBound;
            if (info.Type != LicenseType.Permanent) info.Type = LicenseType.Trial;

            // Check expiration
            if (info.Type != LicenseType.Permanent && info.ExpirationDate < DateTime.Now) return null;

            // The license must name a machine id equal, with case counted, to the id
            // HardwareIdGenerator computes on the running machine.
            if (string.IsNullOrWhiteSpace(info.MachineId)) return null;
            var currentMachineId = HardwareIdGenerator.GetMachineId();
            if (!string.Equals(info.MachineId, currentMachineId, StringComparison.Ordinal)) return null;

            return info;
        }
        catch
        {
            return null;
        }
    }

    private bool VerifySignature(string dataBase64, string signatureBase64)
    {
        try
        {
            using var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(PublicKey);

            // The signature covers the UTF-8 bytes of the base64 text itself, not the decoded
            // JSON, so the signer must sign exactly the string placed before the dot.
            var data = Encoding.UTF8.GetBytes(dataBase64);
            var signature = Convert.FromBase64String(signatureBase64);

            return rsa.VerifyData(data, SHA256.Create(), signature);
        }
        catch
        {
            return false;
        }
    }
}
