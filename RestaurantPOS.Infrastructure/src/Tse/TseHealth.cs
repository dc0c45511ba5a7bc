/*
 * TSE conditions, from not needed or missing parts to ready or cloud.
 */
namespace RestaurantPOS.Infrastructure.Tse;

public enum TseHealth
{
    NotNeeded,
    NotSetUp,
    StickMissing,
    DriverMissing,
    Ready,
    Cloud
}
