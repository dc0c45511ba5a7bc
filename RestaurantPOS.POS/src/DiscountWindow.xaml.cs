/*
 * Shows the current discount as a percentage and sets DialogResult to true with the value only
 * when the text passes validation. Cancel or Escape set it to false. Parsing tries the current
 * culture first, then treats commas as dots under the invariant culture. It accepts only 0–100 and
 * only values that MoneyRounding leaves unchanged.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// Minimal one-field dialog that returns a discount percentage.
/// </summary>
public partial class DiscountWindow : Window
{
    public decimal DiscountPercentage { get; private set; }

    public DiscountWindow(decimal currentDiscountPercentage = 0m)
    {
        InitializeComponent();

        // The format shows at most two decimals and drops trailing zeros, so 12.50 shows as "12.5"
        // and 10 shows as "10".
        PercentageTextBox.Text = currentDiscountPercentage.ToString("0.##", CultureInfo.CurrentCulture);
        Loaded += (_, _) =>
        {
            PercentageTextBox.Focus();
            PercentageTextBox.SelectAll();
        };
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadPercentage(out var parsed))
        {
            MessageBox.Show(
                GetResource("Discount_InvalidPercentage", "Please enter a percentage from 0 to 100."),
                GetResource("Discount_Title", "Discount"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            PercentageTextBox.Focus();
            PercentageTextBox.SelectAll();
            return;
        }

        DiscountPercentage = MoneyRounding.Round(parsed);
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void PercentageTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter goes through the same validation as the OK button, so an invalid entry shows
            // the warning instead of closing the dialog.
            OkButton_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            DialogResult = false;
            e.Handled = true;
        }
    }

    private bool TryReadPercentage(out decimal percentage)
    {
        var text = PercentageTextBox.Text.Trim();
        // Thousands separators are disallowed so that "1,5" fails here instead of reading as 15
        // where the comma is a group separator; the fallback then reads it as 1.5.
        var parsed = decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out percentage);
        if (!parsed)
            parsed = decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out percentage);

        if (!parsed || percentage < 0m || percentage > 100m)
            return false;

        // Rejects input that rounding would change, so the stored discount always equals what was
        // typed.
        return MoneyRounding.Round(percentage) == percentage;
    }

    private static string GetResource(string key, string fallback)
        => System.Windows.Application.Current.TryFindResource(key)?.ToString() ?? fallback;
}
