/*
 * Switches the UI language at runtime. SetLanguage reduces any code to "en", "de" or "ar", swaps
 * the merged string dictionary for that language into the application resources, records
 * CurrentLanguage, and applies a matching culture to the current thread and as the default for new
 * threads. CurrentFlowDirection is derived from CurrentLanguage on each read, so it changes only
 * after a successful SetLanguage.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;

namespace RestaurantPOS.POS.Localization;

/// <summary>
/// Swaps the active string dictionary (one of three) together with the
/// culture settings; CurrentFlowDirection follows the chosen language.
/// </summary>
public static class LocalizationManager
{
    public static string CurrentLanguage { get; private set; } = "en";

    public static FlowDirection CurrentFlowDirection
        => CurrentLanguage == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    private const string ResourcePrefix = "Localization/Strings.";
    private const string ResourceSuffix = ".xaml";

    public static void SetLanguage(string languageCode)
    {
        var normalized = NormalizeLanguage(languageCode);
        // Without a running WPF application, the method returns before touching any state, so
        // CurrentLanguage and the cultures keep their previous values.
        if (System.Windows.Application.Current is not { } application) return;

        var merged = application.Resources.MergedDictionaries;
        // The match is case-insensitive, and dictionaries without a Source are skipped. Only the
        // first matching dictionary is removed.
        var existing = merged.FirstOrDefault(dictionary =>
            dictionary.Source?.OriginalString.Contains(ResourcePrefix, StringComparison.OrdinalIgnoreCase) == true);
        if (existing != null) merged.Remove(existing);

        // For example, "de" loads "Localization/Strings.de.xaml".
        merged.Add(new ResourceDictionary
        {
            Source = new Uri($"{ResourcePrefix}{normalized}{ResourceSuffix}", UriKind.Relative)
        });

        CurrentLanguage = normalized;

        var culture = GetCulture(normalized);
        // The defaults apply only to threads started later, so the already running current thread
        // is set separately below.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
    }

    /// <summary>
    /// Null, blank or unknown codes become "en"; " DE " becomes "de".
    /// </summary>
    private static string NormalizeLanguage(string? languageCode)
        => languageCode?.Trim().ToLowerInvariant() switch
        {
            "de" => "de",
            "ar" => "ar",
            _ => "en"
        };

    private static CultureInfo GetCulture(string languageCode)
        => languageCode switch
        {
            "de" => new CultureInfo("de-DE"),
            "ar" => new CultureInfo("ar-SA"),
            _ => new CultureInfo("en-US")
        };
}
