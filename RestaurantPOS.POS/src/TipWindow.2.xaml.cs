/*
 * Modal dialog that asks for a tip amount and who receives it. The recipient buttons set a field,
 * and the chosen button is shown highlighted. OK validates the text, and only then sets TipAmount
 * and closes with DialogResult true; Cancel closes with false. Callers read TipAmount and
 * SelectedRecipient after a true result.
 */
using RestaurantPOS.Domain;
using System.Windows;

namespace RestaurantPOS.POS.Views;

public partial class TipWindow : Window
{
    private static string L(string key) => System.Windows.Application.Current.TryFindResource(key)?.ToString() ?? key;

    public decimal TipAmount { get; private set; }
    public TipRecipient SelectedRecipient => _selectedRecipient;
    /// <summary>
    /// Employee is the default. The constructor's call to UpdateRecipientButtons highlights it
    /// before the first display.
    /// </summary>
    private TipRecipient _selectedRecipient = TipRecipient.Employee;

    public TipWindow()
    {
        InitializeComponent();
        UpdateRecipientButtons();

        // Focusing and selecting on Loaded lets the first keystroke replace any existing text.
        Loaded += (_, _) =>
        {
            TipAmountTextBox.Focus();
            TipAmountTextBox.SelectAll();
        };
    }

    private void EmployeeButton_Click(object sender, RoutedEventArgs e)
    {
        _selectedRecipient = TipRecipient.Employee;
        UpdateRecipientButtons();
    }

    private void BusinessOwnerButton_Click(object sender, RoutedEventArgs e)
    {
        _selectedRecipient = TipRecipient.BusinessOwner;
        UpdateRecipientButtons();
    }

    private void UpdateRecipientButtons()
    {
        EmployeeButton.Background = _selectedRecipient == TipRecipient.Employee
            ? System.Windows.Media.Brushes.LightBlue
            : System.Windows.Media.Brushes.White;

        BusinessOwnerButton.Background = _selectedRecipient == TipRecipient.BusinessOwner
            ? System.Windows.Media.Brushes.LightBlue
            : System.Windows.Media.Brushes.White;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Zero is accepted, but negatives and more than two decimals are not. "2.505" rounds to
        // 2.50, which does not equal 2.505, so it is rejected; "2.50" passes.
        if (!TryParseAmount(TipAmountTextBox.Text, out var amount) ||
            amount < 0 ||
            decimal.Round(amount, 2, MidpointRounding.ToEven) != amount)
        {
            MessageBox.Show(
                L("Tip_InvalidAmount"),
                L("Tip_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // TipAmount stays 0 unless a valid amount was entered.
        TipAmount = amount;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private static bool TryParseAmount(string? text, out decimal amount)
    {
        // The out value must be assigned on every path, including the early return.
        amount = 0;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Strips the euro sign and "EUR" in any letter case: " 5,00 € " becomes "5,00" and "3 eur"
        // becomes "3".
        var normalized = text
            .Trim()
            .Replace("€", string.Empty)
            .Replace("EUR", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim();

        // The current culture is tried first. The second attempt turns commas into points and
        // parses as invariant, so "2,50" also works on an English system. Group separators are
        // not allowed in the first attempt, while "1,000" under a German culture parses as 1.000.
        // A current-culture attempt with group separators comes last.
        return decimal.TryParse(
                   normalized,
                   System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands,
                   System.Globalization.CultureInfo.CurrentCulture,
                   out amount)
               || decimal.TryParse(
                   normalized.Replace(',', '.'),
                   System.Globalization.NumberStyles.Number,
                   System.Globalization.CultureInfo.InvariantCulture,
                   out amount)
               || decimal.TryParse(
                   normalized,
                   System.Globalization.NumberStyles.Number,
                   System.Globalization.CultureInfo.CurrentCulture,
                   out amount);
    }
}
