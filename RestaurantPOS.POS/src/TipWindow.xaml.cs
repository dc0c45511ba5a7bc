/*
 * A modal dialog that collects a tip amount and who receives it. The constructor fills in a
 * starting amount and recipient. The two recipient buttons switch the selection and restyle both
 * buttons. OK parses and checks the typed amount, and only then sets TipAmount and a true
 * DialogResult. Callers should read TipAmount and SelectedRecipient only after the dialog returns
 * true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views
{
    /// <summary>Gratuity amount + recipient: employee or the business owner.</summary>
    public partial class TipWindow : Window
    {
        /// <summary>
        /// Set only by a valid OK; after a cancel it keeps its default of zero, not the start
        /// amount.
        /// </summary>
        public decimal TipAmount { get; private set; }
        public TipRecipient SelectedRecipient => _selectedRecipient;
        private TipRecipient _selectedRecipient = TipRecipient.Employee;

        public TipWindow(decimal startAmount = 0m, TipRecipient startRecipient = TipRecipient.Employee)
        {
            InitializeComponent();
            _selectedRecipient = startRecipient;
            // The start amount is written with the currency input format in the current culture,
            // so TryParseAmount can read it back.
            TipAmountTextBox.Text = startAmount.ToString(RestaurantPOS.Application.CurrencyInfo.InputFormat, System.Globalization.CultureInfo.CurrentCulture);
            UpdateRecipientButtons();

            // Focusing and selecting the text on load means the first keystroke replaces the start
            // amount.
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

        /// <summary>
        /// Exactly one button carries the highlight background, the strong border and the 2.5
        /// thickness; the other gets the plain style.
        /// </summary>
        private void UpdateRecipientButtons()
        {
            var isEmployee = _selectedRecipient == TipRecipient.Employee;
            EmployeeButton.Background = Brush(isEmployee ? "#E3F0EC" : "#FFFFFF");
            EmployeeButton.BorderBrush = Brush(isEmployee ? "#1F6B5E" : "#CFC3B1");
            EmployeeButton.BorderThickness = new Thickness(isEmployee ? 2.5 : 1);
            BusinessOwnerButton.Background = Brush(!isEmployee ? "#E3F0EC" : "#FFFFFF");
            BusinessOwnerButton.BorderBrush = Brush(!isEmployee ? "#1F6B5E" : "#CFC3B1");
            BusinessOwnerButton.BorderThickness = new Thickness(!isEmployee ? 2.5 : 1);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The amount must parse, must not be negative and must already have no more decimal
            // places than the active currency allows. With 2 decimals, 1.005 rounds to 1.00 and is
            // rejected.
            if (!TryParseAmount(TipAmountTextBox.Text, out var amount) || amount < 0m ||
                decimal.Round(amount, RestaurantPOS.Application.CurrencyInfo.Decimals(RestaurantPOS.Application.CurrencyInfo.ActiveCode), MidpointRounding.ToEven) != amount)
            {
                MessageBox.Show(
                    L("Tip_InvalidAmount"),
                    L("Tip_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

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
            amount = 0m;
            if (string.IsNullOrWhiteSpace(text)) return false;

            // Euro signs and "EUR" in any letter case are removed, so "€ 5" and "5 eur" both
            // parse.
            var normalized = text.Trim()
                .Replace("€", string.Empty)
                .Replace("EUR", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Trim();

            // Group separators are accepted only when the culture's decimal mark is also present.
            var styles = normalized.Contains(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)
                ? NumberStyles.Number
                : NumberStyles.Number & ~NumberStyles.AllowThousands;
            // If the culture parse fails, commas are turned into dots and the text is parsed
            // invariantly. In en-US "1,50" fails first (no dot, so no group separators allowed)
            // and then gives 1.50. In de-DE "1.000" also fails first and then gives 1, not 1000.
            return decimal.TryParse(normalized, styles, CultureInfo.CurrentCulture, out amount)
                || decimal.TryParse(normalized.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
        }

        private static string L(string key)
            => System.Windows.Application.Current.TryFindResource(key)?.ToString() ?? key;
        /// <summary>
        /// Turns a hex color string into a brush through WPF's BrushConverter.
        /// </summary>
        internal static Brush Brush(string hex)
            => (Brush)new BrushConverter().ConvertFromString(hex)!;
    }
}
