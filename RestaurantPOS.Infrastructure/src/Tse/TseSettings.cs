namespace RestaurantPOS.Infrastructure.Tse;

/// <summary>How this till's TSE is set up, as TseWindow saves it.</summary>
public sealed class TseSettings
{
    public TseMode Mode { get; set; }

    /// <summary>The stick's maker (a UsbTseVendors key); only for the stick mode.</summary>
    public string? Vendor { get; set; }

    /// <summary>The drive the stick is plugged in as; only for the stick mode.</summary>
    public string? DrivePath { get; set; }

    /// <summary>The register serial the TSE knows this till by.</summary>
    public string? ClientId { get; set; }

    /// <summary>Stamped by the first save.</summary>
    public DateTime? SetUpAtUtc { get; set; }
}
