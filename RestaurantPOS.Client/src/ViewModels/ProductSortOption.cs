/*
 * Pairs a sort key with its shown label; both start as empty strings.
 */
namespace RestaurantPOS.Client.ViewModels;

public sealed class ProductSortOption
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
}
