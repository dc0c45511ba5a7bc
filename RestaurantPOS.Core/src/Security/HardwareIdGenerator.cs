/*
 * Builds a short machine fingerprint from the first processor's ProcessorId and the first
 * baseboard's SerialNumber, read through WMI. Each reader catches its own errors and returns an
 * empty string, so GetMachineId still hashes whatever it obtained. Only an exception in the
 * combining or hashing step returns the fixed value UNKNOWN-MACHINE.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace RestaurantPOS.Core.Security;

public static class HardwareIdGenerator
{
    public static string GetMachineId()
    {
        try
        {
            var cpuId = GetCpuId();
            var motherboardId = GetMotherboardId();
            
            // Combining these gives a very stable unique hardware fingerprint
            var combined = $"{cpuId}-{motherboardId}";
            
            // SHA-256 of the UTF-8 text gives 32 bytes. BitConverter writes them as 64 hex digits
            // separated by dashes, and the dashes are removed before the cut, so the result covers
            // only the first 8 bytes.
            using var sha256 = SHA256.Create();
            var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(combined));
            // Return a shorter, user-friendly version (first 16 hex characters)
            return BitConverter.ToString(bytes).Replace("-", "").Substring(0, 16).ToUpper();
        }
        catch
        {
            return "UNKNOWN-MACHINE";
        }
    }

    private static string GetCpuId()
    {
        string cpuId = "";
        try
        {
            using var mc = new ManagementClass("win32_processor");
            using var moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                // The empty check and the break keep the value of the first instance only; the
                // motherboard reader below works the same way.
                if (cpuId == "")
                {
                    cpuId = mo.Properties["ProcessorId"].Value?.ToString() ?? "";
                    break;
                }
            }
        }
        catch { }
        return cpuId;
    }

    private static string GetMotherboardId()
    {
        string mbId = "";
        try
        {
            using var mc = new ManagementClass("win32_baseboard");
            using var moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                if (mbId == "")
                {
                    mbId = mo.Properties["SerialNumber"].Value?.ToString() ?? "";
                    break;
                }
            }
        }
        catch { }
        return mbId;
    }
}
