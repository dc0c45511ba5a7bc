/*
 * A modal dialog that shows a product's price variants as clickable tiles, each with a label and
 * the price for the given order type, and closes with the chosen variant. The constructor sorts
 * the variants by SortOrder, then by Label, and wraps each one in a VariantDisplayItem for
 * binding. Clicking a tile stores its variant in SelectedVariant and sets DialogResult to true,
 * which closes the window. Read SelectedVariant only after ShowDialog returns true, because it is
 * otherwise unset.
 */
using System.Linq;
using System.Windows;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

public partial class ProductVariantSelectionWindow : Window
{
    public ProductPriceVariant SelectedVariant { get; private set; } = null!;

    public ProductVariantSelectionWindow(string productName, IReadOnlyCollection<ProductPriceVariant> variants, OrderType orderType, string currencyDisplay)
    {
        InitializeComponent();
        ProductNameText.Text = productName;
        // A label whose first character has a code below 128 is passed through CurrencyInfo.Ltr;
        // any other label is shown as given. The price text is always passed through
        // CurrencyInfo.Ltr.
        VariantsList.ItemsSource = variants.OrderBy(v => v.SortOrder).ThenBy(v => v.Label).Select(v => new VariantDisplayItem
        {
            Variant = v,
            Label = v.Label.Length > 0 && v.Label[0] < 128 ? CurrencyInfo.Ltr(v.Label) : v.Label,
            PriceText = CurrencyInfo.Ltr(CurrencyInfo.Text(GetPrice(v, orderType)) + " " + currencyDisplay)
        }).ToList();
    }

    private void VariantTile_Click(object sender, RoutedEventArgs e)
    {
        // A click from an element whose DataContext is not a VariantDisplayItem is ignored, so the
        // dialog stays open.
        if (sender is not FrameworkElement fe || fe.DataContext is not VariantDisplayItem item) return;
        SelectedVariant = item.Variant;
        DialogResult = true;
    }

    /// <summary>
    /// An OrderType outside these three throws, and the exception surfaces from the constructor
    /// while the list is built.
    /// </summary>
    private static decimal GetPrice(ProductPriceVariant variant, OrderType orderType) => orderType switch
    {
        OrderType.Restaurant => variant.RestaurantPrice,
        OrderType.TakeAway => variant.TakeAwayPrice,
        OrderType.Delivery => variant.DeliveryPrice,
        _ => throw new InvalidOperationException("Unsupported order type.")
    };

    private sealed class VariantDisplayItem
    {
        public required ProductPriceVariant Variant { get; init; }
        public string Initial
        {
            get
            {
                // U+200E marks and spaces are trimmed first. For example, "0,5 l" gives "0,5"
                // because digits, commas and dots are taken up to the space, "large" gives "L",
                // and a blank label gives "?".
                var label = Label.Trim('\u200E', ' ');
                if (label.Length == 0) return "?";
                if (char.IsDigit(label[0]))
                {
                    var number = new string(label.TakeWhile(c => char.IsDigit(c) || c is ',' or '.').ToArray());
                    return number.Length > 0 ? number : label[..1];
                }
                return label[..1].ToUpperInvariant();
            }
        }
        public string Label { get; init; } = string.Empty;
        public string PriceText { get; init; } = string.Empty;
    }
}
