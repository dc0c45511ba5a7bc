namespace RestaurantPOS.Infrastructure.Tse;

/// <summary>
/// A maker of USB TSE sticks. MarkerFile is a file the maker's stick shows in its root folder,
/// when one is known; the detector recognises the stick by it.
/// </summary>
public sealed record UsbTseVendor(string Key, string Name, string? MarkerFile);

/// <summary>The makers offered in TseWindow, in the order shown; "Other" comes last.</summary>
public static class UsbTseVendors
{
    public static IReadOnlyList<UsbTseVendor> All { get; } =
    [
        new("Swissbit", "Swissbit", "TSE-IO.bin"),
        new("Epson", "Epson", null),
        new("DieboldNixdorf", "Diebold Nixdorf", null),
        new("Cryptovision", "cryptovision", null),
        new("Other", "Other", null),
    ];
}
