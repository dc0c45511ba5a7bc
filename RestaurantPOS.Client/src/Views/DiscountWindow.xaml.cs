/*
 * Modal dialog that picks an order discount, either a percentage or a fixed amount, against the
 * order total passed in. Each change to the radio buttons or the value box recomputes a preview of
 * the new total, clamped between zero and the current total. OK validates the value and exposes it
 * through SelectedDiscountType and DiscountValue. Clear returns a None discount with a true
 * DialogResult, while Cancel returns false.
 */
using System.Globalization;
using System.Windows;
using RestaurantPOS.Core.Models;
using OrderDiscountType = RestaurantPOS.Core.Models.OrderDiscountType;
using MessageBox = System.Windows.MessageBox;

namespace RestaurantPOS.Client.Views
{
    public partial class DiscountWindow : Window
    {
        private readonly decimal _currentTotal;

        public OrderDiscountType SelectedDiscountType { get; private set; }
        public decimal DiscountValue { get; private set; }

        public DiscountWindow(OrderDiscountType currentType, decimal currentValue, decimal currentTotal)
        {
            InitializeComponent();
            // Assigned before the radio buttons are set, so a preview raised by their Checked
            // event already uses the real total.
            _currentTotal = currentTotal;
            TotalText.Text = $"Total actual: {currentTotal:C}";

            if (currentType == OrderDiscountType.FixedAmount)
            {
                FixedRadio.IsChecked = true;
            }
            else
            {
                PercentRadio.IsChecked = true;
            }

            // Shows the existing value without trailing zeros, e.g. 12.50 becomes "12.5"; zero or
            // negative values show "0".
            ValueBox.Text = currentValue > 0 ? currentValue.ToString("0.##", CultureInfo.CurrentCulture) : "0";
            // Subscribed only after the initial text is set, so that assignment raises no preview;
            // UpdatePreview is called once explicitly below.
            ValueBox.TextChanged += ValueBox_TextChanged;
            ValueBox.Focus();
            ValueBox.SelectAll();
            UpdatePreview();
        }

        private void DiscountType_Checked(object sender, RoutedEventArgs e)
        {
            UpdatePreview();
        }

        private void ValueBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            var type = FixedRadio.IsChecked == true ? OrderDiscountType.FixedAmount : OrderDiscountType.Percent;
            var value = ParseDecimal(ValueBox.Text);

            decimal discountAmount = 0m;
            if (type == OrderDiscountType.Percent)
            {
                // Example: a total of 200 with 15 percent gives 200 × 0.15 = 30 off, so the
                // preview shows 170.
                discountAmount = _currentTotal * (value / 100m);
            }
            else if (type == OrderDiscountType.FixedAmount)
            {
                discountAmount = value;
            }

            if (discountAmount < 0)
            {
                discountAmount = 0m;
            }

            // A fixed 250 on a total of 200 is cut to 200, so the preview shows 0; negative inputs
            // were already reduced to no discount.
            if (discountAmount > _currentTotal)
            {
                discountAmount = _currentTotal;
            }

            var newTotal = _currentTotal - discountAmount;
            if (newTotal < 0)
            {
                newTotal = 0m;
            }

            PreviewText.Text = $"Nuevo total: {newTotal:C}";
        }

        /// <summary>
        /// Blank or unparsable text yields 0. The current culture is tried first without thousands
        /// separators, so a group separator is not silently dropped. In a culture whose group
        /// separator is a period, "12.5" fails here and the invariant-culture retry reads it as
        /// 12.5.
        /// </summary>
        private static decimal ParseDecimal(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0m;
            }

            if (decimal.TryParse(text, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var value))
            {
                return value;
            }

            if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }

            return 0m;
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // Clear is the only way to return None with a true result, since OK rejects values of
            // 0 or less.
            SelectedDiscountType = OrderDiscountType.None;
            DiscountValue = 0m;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var type = FixedRadio.IsChecked == true ? OrderDiscountType.FixedAmount : OrderDiscountType.Percent;
            var value = ParseDecimal(ValueBox.Text);

            // Zero, negatives and unparsable text, which ParseDecimal turns into 0, all fail this
            // check.
            if (value <= 0)
            {
                MessageBox.Show("Ingrese un valor mayor a 0.");
                return;
            }

            if (type == OrderDiscountType.Percent && value > 100)
            {
                MessageBox.Show("El porcentaje no puede ser mayor a 100.");
                return;
            }

            SelectedDiscountType = type;
            DiscountValue = value;
            // In a dialog opened with ShowDialog, setting DialogResult also closes the window.
            DialogResult = true;
        }
    }
}
