/*
 * Static helpers that turn order, payment and restaurant data into receipt text. Wording and time
 * format follow LocalizationManager.CurrentLanguage: "de", "ar", or English for any other value.
 * Numbers and dates use the invariant culture, so digits and separators don't change with the
 * machine's culture.
 */
using RestaurantPOS.Domain;
using RestaurantPOS.POS.Localization;

namespace RestaurantPOS.POS.Views;

internal static class ReceiptFormatting
{
    /// <summary>
    /// A 7% rate maps to "B", 19% to "A", and any other rate to "". ItemName adds the code in
    /// brackets, as in "Soup  [B]", or returns the name unchanged when the code is empty.
    /// </summary>
    public static string TaxCode(OrderItem item) => item.TaxRate == 7 ? "B" : item.TaxRate == 19 ? "A" : "";

    public static string ItemName(OrderItem item, string name) => TaxCode(item) is { Length: > 0 } code ? $"{name}  [{code}]" : name;

    public static string DateTimeText(DateTime value)
    {
        // Only UTC values are converted; Local and Unspecified values are formatted as they are.
        var local = value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
        var date = local.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
        // For 14:05, German gives "14:05 Uhr", Arabic gives "02:05 م", and English gives "02:05
        // PM".
        var time = LocalizationManager.CurrentLanguage switch
        {
            "de" => local.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " Uhr",
            "ar" => local.ToString("hh:mm", System.Globalization.CultureInfo.InvariantCulture) + (local.Hour >= 12 ? " م" : " ص"),
            _ => local.ToString("hh:mm tt", System.Globalization.CultureInfo.InvariantCulture)
        };
        return $"{date}    |    {time}";
    }

    public static string ReceiptNumber(Payment? payment)
    {
        // Returns "" when the payment or its ReceiptNumber is null.
        if (payment?.ReceiptNumber is not { } number) return "";
        return LocalizationManager.CurrentLanguage switch
        {
            "de" => "Beleg-Nr. " + number.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "ar" => "رقم الفاتورة: " + number.ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => "Receipt no. " + number.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
    }

    public static string TaxNumber(Restaurant restaurant)
    {
        var label = LocalizationManager.CurrentLanguage switch { "de" => "Steuernummer", "ar" => "الرقم الضريبي", _ => "Tax number" };
        var fallback = LocalizationManager.CurrentLanguage switch { "de" => "Nicht hinterlegt", "ar" => "غير مسجل", _ => "Not configured" };
        // A null, empty or whitespace-only tax number shows the localized fallback text.
        return $"{label}: {(string.IsNullOrWhiteSpace(restaurant.TaxNumber) ? fallback : restaurant.TaxNumber.Trim())}";
    }
}
