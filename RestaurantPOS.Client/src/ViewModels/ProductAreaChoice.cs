/*
 * A display label with an optional built-in KitchenArea and an optional custom area name.
 */
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.ViewModels;

public class ProductAreaChoice
{
    public string Display { get; set; } = string.Empty;
    public KitchenArea? BuiltIn { get; set; }
    public string? CustomName { get; set; }
}
