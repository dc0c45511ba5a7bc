/*
 * Shows a product's price variants as clickable tiles and returns the one the user picks. The
 * constructor sorts the variants by SortOrder, then Label, and turns each into a display item
 * priced for the given order type. A tile click reads that item back from the clicked element's
 * DataContext. SelectedVariant is set only by such a click.
 */
using RestaurantPOS.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RestaurantPOS.POS.Views;

public partial class ProductVariantSelectionWindow : Window
{
    public ProductPriceVariant SelectedVariant { get; private set; } = default!;

    public ProductVariantSelectionWindow(
        string productName,
        IReadOnlyCollection<ProductPriceVariant> variants,
        OrderType orderType,
        string currencyDisplay)
    {
        InitializeComponent();
        ProductNameText.Text = productName;
        VariantsList.ItemsSource = variants
            .OrderBy(v => v.SortOrder)
            .ThenBy(v => v.Label)
            .Select(v => new VariantDisplayItem
            {
                Variant = v,
                Label = v.Label.Length > 0 && v.Label[0] < 128
                    ? RestaurantPOS.Application.CurrencyInfo.Ltr(v.Label)
                    : v.Label,
                PriceText = RestaurantPOS.Application.CurrencyInfo.Ltr(RestaurantPOS.Application.CurrencyInfo.Text(GetPrice(v, orderType)) + " " + currencyDisplay)
            })
            .ToList();
    }

    private void VariantTile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: VariantDisplayItem item })
        {
            SelectedVariant = item.Variant;
            // Setting DialogResult on a window shown with ShowDialog closes it, so one click both
            // chooses and dismisses.
            DialogResult = true;
        }
    }

    private static decimal GetPrice(ProductPriceVariant variant, OrderType orderType)
    {
        // Any order type other than these three throws, so an unsupported type fails while the
        // window is being built.
        return orderType switch
        {
            OrderType.DineIn => variant.RestaurantPrice,
            OrderType.TakeAway => variant.TakeAwayPrice,
            OrderType.Delivery => variant.DeliveryPrice,
            _ => throw new InvalidOperationException("Unsupported order type.")
        };
    }

    private sealed class VariantDisplayItem
    {
        public required ProductPriceVariant Variant { get; init; }
        public string Label { get; init; } = string.Empty;
        public string PriceText { get; init; } = string.Empty;
        public string Initial
        {
            get
            {
                // U+200E is the left-to-right mark, stripped so it is never taken as the initial.
                var trimmed = Label.Trim(' ', '\u200E');
                if (trimmed.Length == 0) return "?";
                if (char.IsDigit(trimmed[0]))
                {
                    // A label like "0,5 l" gives the initial "0,5": its leading digits with commas
                    // and dots. Other labels give their first character upper-cased, so "small"
                    // gives "S".
                    var digits = new string(trimmed.TakeWhile(c => char.IsDigit(c) || c == ',' || c == '.').ToArray());
                    return digits.Length > 0 ? digits : trimmed[..1];
                }
                return trimmed[..1].ToUpperInvariant();
            }
        }
    }
}
