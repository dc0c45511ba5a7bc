/*
 * Immutable record of four boolean flags, compared by value rather than by reference.
 */
namespace RestaurantPOS.Application;

public sealed record MenuDisplaySettings(
    bool ShowImages,
    bool ShowLabels,
    bool ReceiptAllergens,
    bool ReceiptAdditives);
