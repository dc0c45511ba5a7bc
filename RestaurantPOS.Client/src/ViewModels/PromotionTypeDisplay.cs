/*
 * Holds a promotion type together with a name string, and has no behaviour of its own.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.ViewModels
{
    public class PromotionTypeDisplay
    {
        public PromotionType Type { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
