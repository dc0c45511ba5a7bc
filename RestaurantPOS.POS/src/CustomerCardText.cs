/*
 * Builds the localized text and small WPF pieces of a customer card. Each string is given in
 * English, German and Arabic and handed to a shared picker. Amounts and dates get fixed formats.
 * Chips turns a customer and their stats into a lazy sequence of text and tone pairs, which Chip
 * draws as rounded, colored labels. Directions sets an element's flow direction from the current
 * language while keeping European digits, and Status maps delivery and order states to one label.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.POS.Localization;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// Texte und Hilfsmittel der Kundenkarte, jeweils in en / de / ar.
/// </summary>
internal static class CustomerCardText
{
    public static string T(string en, string de, string ar)
        => ReportUi.T(en, de, ar);

    /// <summary>
    /// Joins the formatted amount and the active currency code with a space, then passes the whole
    /// string through CurrencyInfo.Ltr.
    /// </summary>
    public static string Money(decimal amount)
        => CurrencyInfo.Ltr(CurrencyInfo.Text(amount) + " " + CurrencyInfo.ActiveCode);

    /// <summary>
    /// Converts to local time before formatting, and uses the invariant culture so the separators
    /// stay slashes whatever the UI culture is.
    /// </summary>
    public static string Date(DateTime utc)
        => utc.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Relative Zeit.
    /// </summary>
    public static string Ago(DateTime utc)
    {
        // Counts calendar days, not elapsed hours, so an order late yesterday counts as 1 even if
        // it was minutes ago. A future timestamp gives a negative count and falls into "today".
        var days = (DateTime.Today - utc.ToLocalTime().Date).Days;
        return days switch
        {
            <= 0 => T("today", "heute", "اليوم"),
            1 => T("yesterday", "gestern", "أمس"),
            _ => T(days + " days ago", "vor " + days + " Tagen", "قبل " + days + " يوم"),
        };
    }

    /// <summary>
    /// Tage bis zum nächsten Geburtstag.
    /// </summary>
    public static int? DaysToBirthday(DateOnly? birth)
    {
        if (birth is null) return null;
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Clamps the day to the month's length, so a 29 February birthday becomes 28 February in a
        // non-leap year.
        var day = Math.Min(birth.Value.Day, DateTime.DaysInMonth(today.Year, birth.Value.Month));
        var next = new DateOnly(today.Year, birth.Value.Month, day);
        // If this year's date has already passed, the code moves it to next year and clamps again,
        // because that year's leap status may differ. The result therefore ranges from 0 to 365.
        if (next < today)
        {
            day = Math.Min(birth.Value.Day, DateTime.DaysInMonth(today.Year + 1, birth.Value.Month));
            next = new DateOnly(today.Year + 1, birth.Value.Month, day);
        }
        return next.DayNumber - today.DayNumber;
    }

    public enum Tone { Plain, Good, Warn, Bad, Accent }

    public static IEnumerable<(string Text, Tone Tone)> Chips(Customer customer, CustomerStats stats, bool loyaltyOn)
    {
        // With no paid orders a single first-order chip is shown; otherwise four statistic chips
        // are shown.
        if (stats.PaidOrders == 0)
            yield return (T("New customer: first order", "Neukunde: erste Bestellung", "زبون جديد: أول طلب"), Tone.Accent);
        else
        {
            yield return (T("Orders: " + stats.PaidOrders, "Bestellungen: " + stats.PaidOrders, "الطلبات: " + stats.PaidOrders), Tone.Plain);
            yield return (T("Total: " + Money(stats.TotalSpent), "Gesamt: " + Money(stats.TotalSpent), "المجموع: " + Money(stats.TotalSpent)), Tone.Plain);
            // Assumes LastOrderUtc and FirstOrderUtc are set whenever PaidOrders is nonzero; if
            // either is null, .Value throws InvalidOperationException.
            yield return (T("Last order: " + Ago(stats.LastOrderUtc!.Value), "Letzte Bestellung: " + Ago(stats.LastOrderUtc.Value), "آخر طلب: " + Ago(stats.LastOrderUtc.Value)), Tone.Plain);
            yield return (T("Customer since " + Date(stats.FirstOrderUtc!.Value), "Kunde seit " + Date(stats.FirstOrderUtc.Value), "زبون منذ " + Date(stats.FirstOrderUtc.Value)), Tone.Plain);
        }

        if (customer.DiscountPercent > 0m)
        {
            // The "0.##" format drops trailing zeros, so 10.50 becomes "10.5" and 15 becomes "15".
            var pct = customer.DiscountPercent.ToString("0.##", CultureInfo.InvariantCulture);
            yield return (T("Permanent discount " + pct + "%", "Dauerrabatt " + pct + "%", "خصم دائم " + pct + "%"), Tone.Good);
        }

        if (loyaltyOn)
            yield return (T("Points: " + stats.PointsAvailable, "Punkte: " + stats.PointsAvailable, "النقاط: " + stats.PointsAvailable), Tone.Accent);

        var birthdayIn = DaysToBirthday(customer.BirthDate);
        // Shows a chip only for birthdays within the next week; a count of 0 gets the "today"
        // wording.
        if (birthdayIn is >= 0 and <= 7)
            yield return (birthdayIn == 0
                ? T("Birthday today!", "Hat heute Geburtstag!", "عيد ميلاده اليوم!")
                : T("Birthday in " + birthdayIn + " days", "Geburtstag in " + birthdayIn + " Tagen", "عيد ميلاده بعد " + birthdayIn + " يوم"), Tone.Warn);
    }

    /// <summary>
    /// Eine Pille. Der Ton bestimmt die Farbe.
    /// </summary>
    public static Border Chip(string text, Tone tone)
    {
        // Each tone picks a background, border and text color. Plain, and any value not listed,
        // falls to the neutral default.
        var (bg, border, fg) = tone switch
        {
            Tone.Good => ("#DCEFE3", "#2F7A4A", "#1E5233"),
            Tone.Warn => ("#FBEBD2", "#B7791F", "#7A4F10"),
            Tone.Bad => ("#F6DCD6", "#B0412F", "#7D2A1D"),
            Tone.Accent => ("#DDEBE7", "#1F6B5E", "#17564C"),
            _ => ("#F5EFE6", "#CFC3B1", "#2A241F"),
        };
        // The margin is set only on the right and bottom, which spaces neighbouring chips apart.
        return new Border
        {
            Background = Brush(bg),
            BorderBrush = Brush(border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 8, 6),
            Child = new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, Foreground = Brush(fg) },
        };
    }

    /// <summary>
    /// Setzt die Flussrichtung der aktuellen Sprache und erzwingt westliche Ziffern.
    /// </summary>
    public static void Directions(FrameworkElement element)
    {
        element.FlowDirection = LocalizationManager.CurrentFlowDirection;
        // These three attached properties together make digits render in European form under en-US
        // rules, so an Arabic right-to-left layout still shows 0 to 9.
        NumberSubstitution.SetCultureSource(element, NumberCultureSource.Override);
        NumberSubstitution.SetCultureOverride(element, CultureInfo.GetCultureInfo("en-US"));
        NumberSubstitution.SetSubstitution(element, NumberSubstitutionMethod.European);
    }

    /// <summary>
    /// Parses the hex string with BrushConverter into a solid brush.
    /// </summary>
    public static SolidColorBrush Brush(string hex)
        => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

    public static string Status(DeliveryStatus status, OrderStatus orderStatus)
    {
        // A cancelled delivery or cancelled order shows as cancelled even if the order status is
        // Paid.
        if (status == DeliveryStatus.Cancelled || orderStatus == OrderStatus.Cancelled)
            return T("Cancelled", "Storniert", "ملغى");
        // Any status other than Paid or a cancellation, reached here, shows as Open.
        return orderStatus == OrderStatus.Paid
            ? T("Paid", "Bezahlt", "مدفوع")
            : T("Open", "Offen", "مفتوح");
    }
}
