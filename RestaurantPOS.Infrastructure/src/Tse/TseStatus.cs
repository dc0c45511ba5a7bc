namespace RestaurantPOS.Infrastructure.Tse;

/// <summary>Where the saved TSE setup stands right now.</summary>
public static class TseStatus
{
    /// <summary>
    /// Only a German till needs a TSE. A stick counts as ready when its drive is there and the
    /// maker's driver is built in.
    /// </summary>
    public static TseHealth Check(string countryCode, Func<string?, bool> hasDriver)
    {
        ArgumentNullException.ThrowIfNull(hasDriver);
        if (!string.Equals(countryCode?.Trim(), "DE", StringComparison.OrdinalIgnoreCase))
            return TseHealth.NotNeeded;

        var settings = TseSetup.Load();
        return settings.Mode switch
        {
            TseMode.Cloud => TseHealth.Cloud,
            TseMode.UsbStick when string.IsNullOrWhiteSpace(settings.DrivePath) || !Directory.Exists(settings.DrivePath) => TseHealth.StickMissing,
            TseMode.UsbStick when !hasDriver(settings.Vendor) => TseHealth.DriverMissing,
            TseMode.UsbStick => TseHealth.Ready,
            _ => TseHealth.NotSetUp,
        };
    }
}
