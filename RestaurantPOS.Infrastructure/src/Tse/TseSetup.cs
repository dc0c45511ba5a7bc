using System.Text.Json;
using System.Text.Json.Serialization;

namespace RestaurantPOS.Infrastructure.Tse;

/// <summary>
/// Keeps the TSE settings of this till in a small JSON file in the user's local application data
/// folder: the TSE belongs to the machine it is plugged into, not to the database.
/// </summary>
public static class TseSetup
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>RESTAURANTPOS_TSE_FILE, when set, replaces the per-user path (e.g. for tests).</summary>
    public static string FilePath
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable("RESTAURANTPOS_TSE_FILE");
            return string.IsNullOrEmpty(configured)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RestaurantPOS", "tse.json")
                : configured;
        }
    }

    /// <summary>The saved settings; nothing saved (or an unreadable file) means no TSE set up.</summary>
    public static TseSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<TseSettings>(File.ReadAllText(FilePath), Json) ?? new TseSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new TseSettings();
        }
    }

    public static void Save(TseSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var target = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        // Written next to the target and moved over it, so a crash never leaves half a file.
        var temporary = target + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings, Json));
        File.Move(temporary, target, overwrite: true);
    }
}
