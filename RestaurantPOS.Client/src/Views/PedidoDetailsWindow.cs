/*
 * Edits a delivery order's customer name, phone, address, notes, driver and promised time,
 * starting from the values passed in. The constructor copies them into public properties and makes
 * the window its own DataContext. Save_Click then reads those properties rather than the controls.
 * Saving needs a customer name and a promised time that TryParsePromisedAt accepts, and only then
 * is PromisedAt replaced and the window closed with DialogResult true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace RestaurantPOS.Client.Views
{
    public partial class PedidoDetailsWindow : Window
    {
        public string CustomerName { get; set; }
        public string Phone { get; set; }
        public string DeliveryAddress { get; set; }
        public string Notes { get; set; }
        public string DeliveryDriver { get; set; }
        public string PromisedAtText { get; set; }
        /// <summary>
        /// Only the constructor and a successful save change it, so the caller reads the parsed
        /// value rather than the raw text in PromisedAtText.
        /// </summary>
        public DateTime? PromisedAt { get; private set; }

        private const string PromisedAtFormat = "dd/MM/yyyy HH:mm";

        public PedidoDetailsWindow(string customerName, string phone, string deliveryAddress, string notes, string deliveryDriver, DateTime? promisedAt)
        {
            InitializeComponent();
            CustomerName = customerName;
            Phone = phone;
            DeliveryAddress = deliveryAddress;
            Notes = notes;
            DeliveryDriver = deliveryDriver;
            PromisedAt = promisedAt;
            // The time is shown as day/month/year and 24-hour time, the format the screen asks for,
            // so the user can edit it and TryParsePromisedAt can read it back in any culture.
            PromisedAtText = promisedAt?.ToString(PromisedAtFormat, CultureInfo.InvariantCulture) ?? string.Empty;
            // Set after every property is assigned, so bindings evaluated against this DataContext
            // see the passed-in values.
            DataContext = this;
            // The name field gets focus with its text selected, so typing replaces it.
            CustomerNameText.Focus();
            CustomerNameText.SelectAll();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(CustomerName))
            {
                MessageBox.Show("Ingresa el nombre del cliente.", "Pedidos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!TryParsePromisedAt(PromisedAtText, out var parsedPromisedAt))
            {
                MessageBox.Show("La hora prometida debe estar vacia, en formato HH:mm o como fecha completa.", "Pedidos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            PromisedAt = parsedPromisedAt;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Tries the formats in a fixed order and returns false only when none fits; blank text
        /// succeeds with null, meaning no promised time.
        /// </summary>
        private static bool TryParsePromisedAt(string? text, out DateTime? value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }

            // A time alone such as 14:30 is taken as today at that time, which is why this check
            // comes before the full date formats.
            if (TimeSpan.TryParse(text.Trim(), CultureInfo.CurrentCulture, out var timeOnly))
            {
                value = DateTime.Today.Add(timeOnly);
                return true;
            }

            // The shown format is read back as written, so a month-first culture does not swap day
            // and month.
            if (DateTime.TryParseExact(text.Trim(), PromisedAtFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var shownDate))
            {
                value = shownDate;
                return true;
            }

            // As a last resort, any date the current culture can read is accepted and treated as
            // local time.
            if (DateTime.TryParse(
                    text.Trim(),
                    CultureInfo.CurrentCulture,
                    DateTimeStyles.AssumeLocal,
                    out var fullDate))
            {
                value = fullDate;
                return true;
            }

            return false;
        }
	}
}
