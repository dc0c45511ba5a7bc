namespace RestaurantPOS.Infrastructure.Tse;

/// <summary>A removable drive found by the detector; VendorKey is set when its maker is recognised.</summary>
public sealed record UsbTseDrive(string Label, string DrivePath, bool LooksLikeTse, string? VendorKey);

/// <summary>Finds the removable drives a USB TSE stick can be.</summary>
public static class UsbTseDetector
{
    /// <summary>The ready removable drives, the ones that look like a known TSE first.</summary>
    public static IReadOnlyList<UsbTseDrive> Find()
    {
        var found = new List<UsbTseDrive>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (drive.DriveType != DriveType.Removable || !drive.IsReady)
                    continue;
                var vendor = UsbTseVendors.All.FirstOrDefault(v =>
                    v.MarkerFile is not null && File.Exists(Path.Combine(drive.RootDirectory.FullName, v.MarkerFile)));
                var label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? drive.Name : $"{drive.Name} {drive.VolumeLabel}";
                found.Add(new UsbTseDrive(label, drive.RootDirectory.FullName, vendor is not null, vendor?.Key));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A drive that goes away while it is read is simply not listed.
            }
        }
        return found.OrderByDescending(d => d.LooksLikeTse).ToList();
    }
}
