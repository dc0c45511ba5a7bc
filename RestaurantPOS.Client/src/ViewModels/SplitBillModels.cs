/*
 * Holds one person's share of a split bill, plus a plain-data snapshot of the split.
 * SplitBillPerson gathers SplitBillItem entries. UpdateTotal recomputes subtotal, promotion
 * deduction, manual discount and total, and it must be called again after items or discount
 * settings change, since these values never update on their own. SplitBillSavedState and
 * SplitBillSavedPerson store the same split as plain data and refer to items by string key.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RestaurantPOS.Core.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace RestaurantPOS.Client.ViewModels;

public partial class SplitBillPerson : ObservableObject
{
    [ObservableProperty] private int _id;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private OrderDiscountType _discountType;
    [ObservableProperty] private decimal _discountValue;
    [ObservableProperty] private decimal _subtotal;
    [ObservableProperty] private decimal _discountAmount;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPromotionDiscount))]
    private decimal _promotionDiscountAmount;
    [ObservableProperty] private decimal _total;

    public bool HasDiscount => DiscountAmount > 0;
    public bool HasPromotionDiscount => PromotionDiscountAmount > 0;
    public string DiscountLabel => DiscountAmount <= 0 ? string.Empty :
        DiscountType == OrderDiscountType.Percent ? $"Descuento {DiscountValue:0.##}%" :
        $"Descuento {DiscountValue:C}";

    public ObservableCollection<SplitBillItem> Items { get; } = new();

    public void UpdateTotal()
    {
        Subtotal = Items.Sum(i => i.Price);
        // Promotion deductions are capped at the subtotal so they never exceed what the items
        // cost.
        PromotionDiscountAmount = Math.Min(Subtotal, Items.Sum(i => i.PromotionDiscountAmount));
        var discountableSubtotal = Math.Max(0, Subtotal - PromotionDiscountAmount);
        var discount = DiscountType switch
        {
            OrderDiscountType.Percent => discountableSubtotal * (DiscountValue / 100m),
            OrderDiscountType.FixedAmount => DiscountValue,
            _ => 0
        };
        // Percent discounts apply to what remains after promotions, and both kinds are clamped to
        // it. For example, with subtotal 50 and promotions 10, 15% gives 6.00 and a total of 34,
        // while a fixed 60 is clamped to 40 and the total becomes 0.
        DiscountAmount = decimal.Round(Math.Clamp(discount, 0, discountableSubtotal), 2, MidpointRounding.AwayFromZero);
        Total = Math.Max(0, discountableSubtotal - DiscountAmount);

        // HasDiscount and DiscountLabel are computed and get no notification from their backing
        // fields, so bound views only refresh through these calls.
        OnPropertyChanged(nameof(HasDiscount));
        OnPropertyChanged(nameof(HasPromotionDiscount));
        OnPropertyChanged(nameof(DiscountLabel));
    }
}

public class SplitBillItem
{
    public string UnitKey { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public decimal PromotionDiscountAmount { get; set; }
    public OrderItem OriginalItem { get; set; } = new();
}

public class SplitBillSavedState
{
    public int OrderId { get; set; }
    public int NumberOfPeople { get; set; }
    public bool HasRegisteredSplitPayment { get; set; }
    /// <summary>
    /// Keys compare ordinally, so case matters.
    /// </summary>
    public Dictionary<string, decimal> PromotionDiscounts { get; set; } =
        new(StringComparer.Ordinal);
    public List<SplitBillSavedPerson> People { get; set; } = new();
}

public class SplitBillSavedPerson
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public OrderDiscountType DiscountType { get; set; }
    public decimal DiscountValue { get; set; }
    public List<string> ItemKeys { get; set; } = new();
}
