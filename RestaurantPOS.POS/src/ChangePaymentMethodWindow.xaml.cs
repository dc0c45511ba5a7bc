/*
 * A dialog that switches a recorded payment between cash and card and collects an optional reason.
 * The current method's radio button is disabled and the other is pre-checked, so the only possible
 * choice is the opposite method. UpdateTiles keeps the icon strokes, SelectedPaymentMethod and the
 * save button in step with the radio buttons. The caller reads SelectedPaymentMethod and Reason
 * after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.POS.Localization;

namespace RestaurantPOS.POS.Views;

public partial class ChangePaymentMethodWindow : Window
{
    /// <summary>
    /// Icon path data, parsed once into static fields and shared by every dialog instance.
    /// </summary>
    private static readonly Geometry CashGeometry = Geometry.Parse(
        "M 2,6 H 22 V 18 H 2 Z " +
        "M 12,9.2 A 2.8,2.8 0 1 1 12,14.8 A 2.8,2.8 0 1 1 12,9.2 " +
        "M 5.5,9.5 V 14.5 M 18.5,9.5 V 14.5");

    private static readonly Geometry CardGeometry = Geometry.Parse(
        "M 4,5.5 H 20 A 2,2 0 0 1 22,7.5 V 16.5 A 2,2 0 0 1 20,18.5 H 4 A 2,2 0 0 1 2,16.5 V 7.5 A 2,2 0 0 1 4,5.5 Z " +
        "M 2,10 H 22 M 5.5,14.5 H 11");

    /// <summary>
    /// Stroke for the checked tile's icon; Dark is used for the unchecked one.
    /// </summary>
    private static readonly Brush Light = Brushes.White;
    private static readonly Brush Dark = (Brush)new BrushConverter().ConvertFromString("#4D453D")!;

    private readonly PaymentMethod _currentMethod;

    public PaymentMethod SelectedPaymentMethod { get; private set; }

    /// <summary>Trimmed reason for the audit trail; null when nothing was typed.</summary>
    public string? Reason
    {
        get
        {
            var text = ReasonTextBox.Text?.Trim();
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
    }

    /// <summary>
    /// Picks one of the three given language strings through ReportUi.T.
    /// </summary>
    private static string T(string en, string de, string ar) => ReportUi.T(en, de, ar);

    public ChangePaymentMethodWindow(PaymentMethod currentMethod, Payment? payment = null)
    {
        InitializeComponent();
        FlowDirection = LocalizationManager.CurrentFlowDirection;
        _currentMethod = currentMethod;
        // Starts equal to the current method. UpdateTiles at the end of the constructor moves it
        // to the pre-checked opposite.
        SelectedPaymentMethod = currentMethod;

        // Visual cues — Cash and Card must never be confused.
        CashIcon.Data = CashGeometry;
        CardIcon.Data = CardGeometry;
        CurrentIcon.Data = currentMethod == PaymentMethod.Cash ? CashGeometry : CardGeometry;
        CurrentMethodText.Text = currentMethod == PaymentMethod.Cash
            ? L("Payment_Cash") : L("Payment_Card");

        // Only the other method can be chosen.
        (currentMethod == PaymentMethod.Cash ? CashRadio : CardRadio).IsEnabled = false;
        (currentMethod == PaymentMethod.Cash ? CardRadio : CashRadio).IsChecked = true;

        if (payment != null)
        {
            // Receipt number + money (amount and tip together — the guest's total).
            var details = new List<string>();
            // The receipt number is shown only when the payment has one.
            if (payment.ReceiptNumber is { } receiptNumber)
                details.Add(T("Receipt no. ", "Beleg-Nr. ", "رقم الفاتورة ") + receiptNumber);
            // An empty code or "EUR" is shown as "€". Any other code is shown as its own text, for
            // example "USD".
            var currency = string.IsNullOrWhiteSpace(payment.CurrencyCode) || payment.CurrencyCode == "EUR"
                ? "€"
                : payment.CurrencyCode;
            // Amount and tip are summed, for example 20.00 + 2.50 shows 22.50, then wrapped in
            // CurrencyInfo.Ltr.
            details.Add(CurrencyInfo.Ltr(CurrencyInfo.Text(payment.Amount + payment.TipAmount) + " " + currency));
            // Details are joined on one line, with the paid date and time on a second line.
            PaymentInfoText.Text = string.Join("   ·   ", details) + Environment.NewLine +
                ReceiptFormatting.DateTimeText(payment.PaidAt);
        }
        else
        {
            PaymentInfoText.Visibility = Visibility.Collapsed;
        }

        // Standard correction reasons (the employee can still type their own).
        string[] reasons =
        {
            T("Booked wrongly", "Falsch gebucht", "تسجيل خاطئ"),
            T("Guest paid differently", "Gast hat anders bezahlt", "الزبون دفع بطريقة أخرى"),
            T("Card terminal failed", "Kartenterminal gestört", "عطل في جهاز البطاقة")
        };
        for (var i = 0; i < reasons.Length; i++)
        {
            // A copy made per iteration, so each chip's click handler writes its own reason text.
            var reason = reasons[i];
            var chip = new Button
            {
                Content = reason,
                Style = (Style)FindResource("ReasonChip")
            };
            chip.Click += (_, _) =>
            {
                ReasonTextBox.Text = reason;
                ReasonTextBox.Focus();
                // Puts the caret at the end, so the user can extend the chosen reason.
                ReasonTextBox.CaretIndex = ReasonTextBox.Text.Length;
            };
            ReasonChips.Children.Add(chip);
        }

        AuditNote.Text = T(
            "The change is kept in the payment history with the reason and your name.",
            "Die Änderung wird mit Grund und Ihrem Namen im Zahlungsprotokoll festgehalten.",
            "يُحفظ التغيير في سجل الدفعات مع السبب واسمك.");

        UpdateTiles();
    }

    private void PaymentMethodRadio_Checked(object sender, RoutedEventArgs e)
    {
        // Skipped until the window is initialized, since checking a radio button can raise this
        // handler early.
        if (IsInitialized)
            UpdateTiles();
    }

    private void UpdateTiles()
    {
        // Guards against running before these named elements exist.
        if (CashIcon is null || CardIcon is null || SaveButton is null)
            return;

        CashIcon.Stroke = CashRadio.IsChecked == true ? Light : Dark;
        CardIcon.Stroke = CardRadio.IsChecked == true ? Light : Dark;
        SelectedPaymentMethod = CashRadio.IsChecked == true ? PaymentMethod.Cash : PaymentMethod.Card;

        // Save stays disabled until the selection differs from the current method.
        SaveButton.IsEnabled = SelectedPaymentMethod != _currentMethod;
        SaveButton.Content = SelectedPaymentMethod == PaymentMethod.Cash
            ? T("Change to cash", "In Bar ändern", "تغيير إلى نقداً")
            : T("Change to card", "In Karte ändern", "تغيير إلى بطاقة");
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Re-syncs with the radio buttons before the check, so the result never relies on a stale
        // SelectedPaymentMethod.
        UpdateTiles();
        if (SelectedPaymentMethod == _currentMethod)
        {
            MessageBox.Show(L("PayChange_SelectOther"), L("PayChange_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    private static string L(string key) =>
        System.Windows.Application.Current.TryFindResource(key) as string ?? key;

    /// <summary>
    /// Closes the dialog, and ShowDialog returns false.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
