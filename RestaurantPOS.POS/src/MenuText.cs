using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Data;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// Localizes UI strings at runtime by looking up a resource key derived from a hash of the
/// English text, falling back to the text itself.
/// </summary>
internal static class MenuText
{
    /// <summary>
    /// Format placeholders apply only when args are passed; with none, braces in the text are
    /// returned as they are.
    /// </summary>
    public static string T(string text, params object[] args)
    {
        // Duplicate-size messages embed a user-typed name, which would give every message a
        // different hash, so they collapse to one generic translatable message.
        if (text.StartsWith("Size or unit '") && text.EndsWith("' is duplicated."))
        {
            return T("Size or unit is duplicated.");
        }

        // The key is the first 12 hex characters (48 bits) of the UTF-8 SHA-256, so any edit to
        // the English text, even whitespace, yields a new key and falls back to English.
        var key = "MenuText_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..12];

        // A missing resource or a non-string resource both fall back to the original text.
        string localized = System.Windows.Application.Current.TryFindResource(key) as string ?? text;

        return args.Length > 0
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, localized, args)
            : localized;
    }
}

/// <summary>
/// Shows the localized "Standard" label in the UI for the catalog value "Standard" and maps the
/// localized label back to "Standard" when edited.
/// </summary>
public sealed class MenuStandardLabelConverter : IValueConverter
{
    /// <summary>
    /// Only the exact catalog value is swapped; other values and non-strings pass through
    /// unchanged.
    /// </summary>
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is string s && s == "Standard" ? MenuText.T("Standard") : value;

    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is string s && s == MenuText.T("Standard") ? "Standard" : value;
}
