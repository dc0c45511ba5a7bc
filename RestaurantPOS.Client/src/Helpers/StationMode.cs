/*
 * How a station runs: standalone, server or client.
 */
namespace RestaurantPOS.Client.Helpers;

public enum StationMode
{
    Standalone,
    Server,
    Client
}
