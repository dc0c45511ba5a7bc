namespace RestaurantPOS.Infrastructure.Tse;

/// <summary>How the TSE is run: not at all, in the cloud, or on a USB stick.</summary>
public enum TseMode
{
    None,
    Cloud,
    UsbStick
}
