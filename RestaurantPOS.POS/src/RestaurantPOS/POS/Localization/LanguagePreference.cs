using System.Globalization;
using System.IO;

namespace RestaurantPOS.POS.Localization;

/// <summary>
/// Persists the chosen language as a tiny plain-text file in the user's local
/// application data folder — application-level, not business-database state,
/// so it deliberately does not live in SQLite. Delete the file to reset the
/// language back to the system (or English) default.
/// </summary>
internal static class LanguagePreference
{
    private static string FilePath
    {
        get
        {
            // RESTAURANTPOS_LANGUAGE_FILE, when set and non-empty, replaces the per-user path,
            // e.g. to point tests at a scratch file.
            var configured = Environment.GetEnvironmentVariable("RESTAURANTPOS_LANGUAGE_FILE");
            return string.IsNullOrEmpty(configured)
                ? Path.Combine(
                      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                      "RestaurantPOS",
                      "language.txt")
                : configured;
        }
    }

    /// <summary>
    /// Returns the saved language, or — when no valid preference exists yet —
    /// German or Arabic if the system UI culture is one of them, otherwise English.
    /// </summary>
    public static string Load(string? path = null)
    {
        try
        {
            var language = File.ReadAllText(path ?? FilePath).Trim();
            // Anything other than exactly en, de or ar after trimming, such as a hand-edited "EN",
            // falls back to the system default.
            return language is "en" or "de" or "ar" ? language : SystemDefault();
        }
        catch (IOException)
        {
            return SystemDefault();
        }
        catch (UnauthorizedAccessException)
        {
            return SystemDefault();
        }
    }

    private static string SystemDefault()
    {
        var systemLanguage = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return systemLanguage is "ar" or "de" ? systemLanguage : "en";
    }

    public static void Save(string language, string? path = null)
    {
        // Rejected before any file is touched, so a bad code never replaces a good preference.
        if (language is not ("en" or "de" or "ar")) throw new ArgumentException("Unsupported language.");

        var target = path ?? FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        // Atomic swap: a crash mid-write leaves the previous preference untouched.
        var tempPath = target + ".tmp";
        // The temp file sits next to the target, so the move stays within one folder.
        File.WriteAllText(tempPath, language);
        File.Move(tempPath, target, overwrite: true);
    }
}
