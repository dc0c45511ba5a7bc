namespace RestaurantPOS.Application;

/// <summary>
/// The codes for a menu item's allergens, additives and labels, next to the wording
/// that actually goes on the guest-facing menu.
///
/// The wording is the point: "cheese, wheat and eggs" is something a guest reads as
/// "fine", where the codes are the information. The three languages for this
/// restaurant are German, English and Arabic, and they are shown as typed — no
/// capitalisation of our own.
/// </summary>
public static class MenuLabels
{
    /// <summary>A code and its three renderings, in the languages in use here.</summary>
    public sealed record Entry(string Code, string En, string De, string Ar);

    /// <summary>Allergens, in canonical order — A–R with no I, J, K or Q.</summary>
    public static IReadOnlyList<Entry> Allergens { get; } =
    [
        new("A", "Cereals containing gluten",   "Glutenhaltiges Getreide",        "حبوب تحتوي الغلوتين"),
        new("B", "Crustaceans",                 "Krebstiere",                    "القشريات"),
        new("C", "Eggs",                        "Eier",                          "البيض"),
        new("D", "Fish",                        "Fisch",                         "السمك"),
        new("E", "Peanuts",                     "Erdnüsse",                      "الفول السوداني"),
        new("F", "Soy",                         "Soja",                          "الصويا"),
        new("G", "Milk / lactose",              "Milch / Laktose",               "الحليب / اللاكتوز"),
        new("H", "Nuts",                        "Schalenfrüchte (Nüsse)",        "المكسرات"),
        new("L", "Celery",                      "Sellerie",                      "الكرفس"),
        new("M", "Mustard",                     "Senf",                          "الخردل"),
        new("N", "Sesame",                      "Sesam",                         "السمسم"),
        new("O", "Sulphites",                   "Schwefeldioxid / Sulfite",      "الكبريتات"),
        new("P", "Lupin",                       "Lupinen",                       "الترمس"),
        new("R", "Molluscs",                    "Weichtiere",                    "الرخويات"),
    ];

    /// <summary>Additives, coded by number.</summary>
    public static IReadOnlyList<Entry> Additives { get; } =
    [
        new("1",  "with colouring",                       "mit Farbstoff",                 "يحتوي ملوّناً"),
        new("2",  "with preservative",                    "mit Konservierungsstoff",       "يحتوي مادة حافظة"),
        new("3",  "with antioxidant",                     "mit Antioxidationsmittel",      "يحتوي مضاد أكسدة"),
        new("4",  "with flavour enhancer",                "mit Geschmacksverstärker",      "يحتوي محسّن نكهة"),
        new("5",  "sulphurised",                          "geschwefelt",                   "مكبرت"),
        new("6",  "blackened",                            "geschwärzt",                    "مسوّد"),
        new("7",  "waxed",                                "gewachst",                      "مشمّع"),
        new("8",  "with phosphate",                       "mit Phosphat",                  "يحتوي فوسفات"),
        new("9",  "with sweetener",                       "mit Süßungsmittel",             "يحتوي محلّياً"),
        new("10", "contains a source of phenylalanine",   "enthält eine Phenylalaninquelle","يحتوي مصدراً للفينيل ألانين"),
        new("11", "contains caffeine",                    "koffeinhaltig",                 "يحتوي كافيين"),
        new("12", "contains quinine",                     "chininhaltig",                  "يحتوي كينين"),
    ];

    /// <summary>Marketing statements added on top of the statutory codes — not legal
    /// codes, but the same shape, so they print in the same place with the same type.</summary>
    public static IReadOnlyList<Entry> Labels { get; } =
    [
        new("vegetarian", "Vegetarian", "Vegetarisch", "نباتي"),
        new("vegan",      "Vegan",      "Vegan",       "نباتي صرف"),
        new("spicy",      "Spicy",      "Scharf",      "حار"),
        new("halal",      "Halal",      "Halal",       "حلال"),
        new("new",        "New",        "Neu",         "جديد"),
        new("popular",    "Popular",    "Beliebt",     "الأكثر طلباً"),
    ];

    /// <summary>The codes a product carries, split back out of the stored string.
    /// Follows the catalogue, not the input, so the printed order is the same on
    /// every dish and no code appears twice.</summary>
    public static IReadOnlyList<string> Parse(string? codes, IReadOnlyList<Entry> catalogue)
    {
        // Null, empty or whitespace-only input yields an empty list, never null.
        if (string.IsNullOrWhiteSpace(codes)) return [];
        // Commas, semicolons and spaces all separate codes, so stored strings in any of these
        // styles read the same. The set ignores case, so "g" matches "G", and repeats collapse.
        var wanted = codes.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(c => c.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The catalogue drives the result, so order and casing come from it and unknown codes are
        // dropped without error. For example, "g, a;x a" against Allergens gives ["A", "G"]: "x"
        // is unknown and the repeated "a" counts once.
        return catalogue.Where(e => wanted.Contains(e.Code)).Select(e => e.Code).ToList();
    }

    public static string? Join(IEnumerable<string> codes, IReadOnlyList<Entry> catalogue)
    {
        // Parsing the joined input again puts the codes in catalogue order and drops duplicates
        // and unknowns. For example, ["c", "A", "c"] against Allergens becomes "A,C".
        var canon = Parse(string.Join(",", codes), catalogue);
        // When no known code remains, the result is null rather than an empty string, so the field
        // reads as unset.
        return canon.Count == 0 ? null : string.Join(",", canon);
    }
}
