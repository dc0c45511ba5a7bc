namespace RestaurantPOS.Application;

public interface IMenuDetailsService
{
    Task SaveDetailsAsync(Guid productId, ProductDetails details);

    /// The product's picture as downscaled JPEG bytes — the raw blob is
    /// fetched only when a picture actually exists.
    Task<byte[]?> GetImageAsync(Guid productId);

    /// <summary>
    /// Bulk form of GetImageAsync for a whole restaurant, keyed by product id, returned as a
    /// non-null dictionary.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, byte[]>> GetImagesAsync(Guid restaurantId);

    /// The chosen picture, downscaled to JPEG; null removes the picture.
    Task SetImageAsync(Guid productId, byte[]? jpeg);

    Task<MenuDisplaySettings> GetDisplayAsync(Guid restaurantId);
    Task SaveDisplayAsync(Guid restaurantId, MenuDisplaySettings settings);
}
