using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RestaurantPOS.Domain;
using Xunit;

namespace RestaurantPOS.POS.Tests;

/// <summary>
/// Reads the POS sources (built or not yet built) and the three string dictionaries from the
/// repository: every key the code and XAML look up must stand in all three dictionaries, or, for
/// brushes, styles and converters, in App.xaml or another XAML file's resources.
/// </summary>
public class LocalizationTests
{
    private static readonly string Src = Path.Combine(RepoRoot(), "RestaurantPOS.POS", "src");
    private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

    [Fact]
    public void EveryLookedUpKeyStandsInAllThreeStringDictionaries()
    {
        var dictionaries = new[] { "en", "de", "ar" }
            .Select(lang => Keys(Path.Combine(Src, "Localization", $"Strings.{lang}.xaml"), stringsOnly: true))
            .ToList();
        Assert.Equal(dictionaries[0].Order(), dictionaries[1].Order());
        Assert.Equal(dictionaries[0].Order(), dictionaries[2].Order());

        var otherResources = SourceFiles(".xaml").SelectMany(file => Keys(file, stringsOnly: false)).ToHashSet();
        var used = LookedUpKeys();
        Assert.NotEmpty(used);
        Assert.Empty(used.Where(key => !otherResources.Contains(key) && !dictionaries[0].Contains(key)).Order());
    }

    private static HashSet<string> LookedUpKeys()
    {
        var keys = new HashSet<string>();
        // The literal "Delivery_<12 hex>" keys hide their texts; they have no entries and show their key.
        void Add(string key) { if (!Regex.IsMatch(key, "^Delivery_[0-9A-F]{12}$")) keys.Add(key); }
        static string Hashed(string prefix, string english) =>
            prefix + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(english)))[..12];

        foreach (var file in SourceFiles(".xaml"))
            foreach (Match m in Regex.Matches(File.ReadAllText(file), @"\{(?:Dynamic|Static)Resource\s+(?:ResourceKey=)?([^}\s]+)\s*\}"))
                Add(m.Groups[1].Value);

        foreach (var file in SourceFiles(".cs"))
        {
            var code = File.ReadAllText(file);
            var calls = new (string Pattern, int Arg, Action<string> Use)[]
            {
                (@"(?<![\w.])(?:L|LF|GetResource|DeliveryText\.Get|DeliveryText\.Format)\s*\(", 0, Add),
                (@"(?<!\w)(?:TryFindResource|FindResource)\s*\(", 0, Add),
                (@"(?<!\w)SetResourceReference\s*\(", 1, Add),
                // DeliveryText.Translate and MenuText.T compute the key from the English text.
                (@"(?<![\w.])(?:DeliveryText\.)?Translate\s*\(", 0, text => keys.Add(Hashed("Delivery_", text))),
                (Path.GetFileName(file) == "MenuText.cs" ? @"(?<![\w.])(?:MenuText\.)?T\s*\(" : @"MenuText\.T\s*\(", 0,
                    text => keys.Add(Hashed("MenuText_", text))),
            };
            foreach (var (pattern, arg, use) in calls)
                foreach (Match m in Regex.Matches(code, pattern))
                    if (Arguments(code, m.Index + m.Length) is { } args && args.Count > arg)
                        foreach (Match literal in Regex.Matches(args[arg], "\"((?:[^\"\\\\]|\\\\.)*)\""))
                            use(literal.Groups[1].Value);
            // Messages that arrive as resource keys: if (ex.Message == "Key") ... L(ex.Message)
            if (code.Contains("L(ex.Message)"))
                foreach (Match m in Regex.Matches(code, "ex\\.Message == \"(\\w+)\""))
                    Add(m.Groups[1].Value);
        }

        // DeliveryText.Status translates the enum member's name.
        foreach (var name in Enum.GetNames<DeliveryStatus>())
            keys.Add(Hashed("Delivery_", name));
        return keys;
    }

    /// <summary>The top-level arguments of the call whose '(' ends just before start.</summary>
    private static List<string>? Arguments(string code, int start)
    {
        var args = new List<string>();
        int depth = 1, from = start;
        for (var i = start; i < code.Length; i++)
        {
            switch (code[i])
            {
                case '"':
                    for (i++; i < code.Length && code[i] != '"'; i++)
                        if (code[i] == '\\') i++;
                    break;
                case '(' or '[' or '{':
                    depth++;
                    break;
                case ')' or ']' or '}':
                    if (--depth > 0) break;
                    args.Add(code[from..i]);
                    return args;
                case ',' when depth == 1:
                    args.Add(code[from..i]);
                    from = i + 1;
                    break;
            }
        }
        return null;
    }

    private static HashSet<string> Keys(string file, bool stringsOnly) =>
        XDocument.Load(file).Descendants()
            .Where(e => e.Attribute(Xaml + "Key") is not null && (!stringsOnly || e.Name.LocalName == "String"))
            .Select(e => e.Attribute(Xaml + "Key")!.Value)
            .ToHashSet();

    /// <summary>All POS sources with the extension, except the string dictionaries themselves.</summary>
    private static IEnumerable<string> SourceFiles(string extension) =>
        Directory.EnumerateFiles(Src, "*" + extension, SearchOption.AllDirectories)
            .Where(file => !file.Contains(Path.Combine(Src, "Localization") + Path.DirectorySeparatorChar));

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "RestaurantPOS.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
