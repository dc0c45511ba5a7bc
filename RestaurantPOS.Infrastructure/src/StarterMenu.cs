using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

/// <summary>
/// The menu a new restaurant starts with: five categories with several
/// dishes in each. This lets the whole ordering flow be tried from the very
/// first minute instead of starting from an empty product list.
///
/// The dishes are generic and the prices mid-market euros. The owner is
/// expected to delete them or replace them; nothing here is meant to be a
/// serious menu or a pricing recommendation.
/// </summary>
public static class StarterMenu
{
    /// <summary>
    /// Array order sets the category SortOrder and the product numbers; each entry lists English,
    /// German, Arabic, in the order the records declare them.
    /// </summary>
    private static readonly Group[] Groups =
    [
        new("Starters", "Vorspeisen", "مقبلات", false,
        [
            new("Bruschetta", "Bruschetta", "بروشيتا", 5.90m),
            new("Hummus with bread", "Hummus mit Brot", "حمص مع خبز", 5.50m),
            new("Falafel (6 pieces)", "Falafel (6 Stück)", "فلافل (6 قطع)", 6.50m),
            new("Mixed salad", "Gemischter Salat", "سلطة مشكّلة", 6.90m),
            new("Garlic bread", "Knoblauchbrot", "خبز بالثوم", 4.50m)
        ]),
        new("Pizza", "Pizza", "بيتزا", false,
        [
            new("Pizza Margherita", "Pizza Margherita", "بيتزا مارغريتا", 9.50m),
            new("Pizza Salami", "Pizza Salami", "بيتزا سلامي", 10.90m),
            new("Pizza Tuna", "Pizza Tonno", "بيتزا تونة", 11.50m),
            new("Pizza Quattro Formaggi", "Pizza Quattro Formaggi", "بيتزا أربع أجبان", 12.50m),
            new("Pizza Diavolo (spicy)", "Pizza Diavolo (scharf)", "بيتزا ديافولا (حارة)", 11.90m)
        ]),
        // Kitchen-free: drinks are handed over, never printed on a ticket.
        new("Drinks", "Getränke", "مشروبات", true,
        [
            new("Cola 0.33 l", "Cola 0,33 l", "كولا", 3.20m),
            new("Fanta 0.33 l", "Fanta 0,33 l", "فانتا", 3.20m),
            new("Mineral water 0.5 l", "Mineralwasser 0,5 l", "مياه معدنية", 2.90m),
            new("Fresh orange juice", "Frischer Orangensaft", "عصير برتقال طبيعي", 4.50m),
            new("Ayran", "Ayran", "عيران", 2.80m)
        ]),
        new("Meat", "Fleisch", "لحوم", false,
        [
            new("Chicken skewers (Shish Tawook)", "Hähnchenspieße (Schisch Taouk)", "شيش طاووق", 14.50m),
            new("Lamb kebab", "Lammkebab", "كباب لحم", 16.90m),
            new("Rump steak 250 g", "Rumpsteak 250 g", "ستيك لحم 250 غ", 24.90m),
            new("Schnitzel with fries", "Schnitzel mit Pommes", "إسكالوب مع بطاطا", 15.90m),
            new("Mixed grill platter", "Gemischter Grillteller", "مشاوي مشكّلة", 22.50m)
        ]),
        new("Pasta", "Pasta", "معكرونة", false,
        [
            new("Spaghetti Bolognese", "Spaghetti Bolognese", "سباغيتي بولونيز", 11.50m),
            new("Penne Arrabbiata", "Penne Arrabbiata", "بيني أرابياتا (حارة)", 10.50m),
            new("Spaghetti Carbonara", "Spaghetti Carbonara", "سباغيتي كاربونارا", 12.50m),
            new("Lasagne", "Lasagne", "لازانيا", 12.90m),
            new("Fettuccine Alfredo with chicken", "Fettuccine Alfredo mit Hähnchen", "فيتوتشيني ألفريدو بالدجاج", 13.50m)
        ])
    ];

    /// <summary>
    /// Only adds to the context and never calls SaveChanges, so the caller must save. Categories
    /// get SortOrder 1 to 5, and the 25 dishes get numbers 1 to 25 in listing order.
    /// </summary>
    public static void AddTo(AppDbContext context, Restaurant restaurant)
    {
        // Normalised so " de " and "de" both match "DE"; a null country becomes empty.
        var country = (restaurant.CountryCode ?? "").Trim().ToUpperInvariant();
        var vat = CurrencyInfo.VatApplies(country);
        var nextNumber = 1;

        var order = 0;
        foreach (var group in Groups)
        {
            var category = new ProductCategory
            {
                RestaurantId = restaurant.Id,
                Name = NameFor(country, group.En, group.De, group.Ar),
                SortOrder = ++order,
                IsActive = true,
                ExcludeFromKitchen = group.Drinks
            };
            context.ProductCategories.Add(category);

            foreach (var dish in group.Dishes)
            {
                // One figure is used for dine-in, take-away and delivery alike.
                var price = PriceIn(restaurant.CurrencyCode, dish.Euro);

                context.Products.Add(new Product
                {
                    RestaurantId = restaurant.Id,
                    Name = NameFor(country, dish.En, dish.De, dish.Ar),
                    ProductNumber = nextNumber++,
                    Price = price,
                    TakeAwayPrice = price,
                    DeliveryPrice = price,
                    // VAT follows the country, not the language. In Germany
                    // food is 7 % and drinks are 19 %.
                    TaxRate = vat ? (country == "DE" && !group.Drinks ? 7m : 19m) : 0m,
                    Category = category.Name,
                    CategoryId = category.Id,
                    IsAvailable = true
                });
            }
        }
    }

    /// <summary>
    /// The language the starter menu is offered in.
    /// </summary>
    public static string Language { get; set; } = "en";

    /// <summary>
    /// Appends whatever of the starter menu is not already on this
    /// restaurant, and never touches what is there.
    ///
    /// A menu that only arrives when it is built is no use once the
    /// building has been done: on a system set up before this existed the
    /// owner has categories and no dishes, and no recovery. Keying the
    /// check on the category name means a rerun is always safe, and a
    /// category the owner has since renamed is simply not one of ours any
    /// more.
    /// </summary>
    public static int AddMissing(AppDbContext context, Restaurant restaurant) =>
        AddOrTranslate(context, restaurant).Added;

    /// <summary>
    /// <see cref="AddMissing"/> also puts the dishes and categories there
    /// already into the language currently chosen in <see cref="Language"/>.
    /// </summary>
    public static (int Added, int Translated) AddOrTranslate(AppDbContext context, Restaurant restaurant)
    {
        // Normalised the same way as in AddTo, so both paths give the same tax rates.
        var country = (restaurant.CountryCode ?? "").Trim().ToUpperInvariant();
        var vat = CurrencyInfo.VatApplies(country);

        // Soft-deleted rows are left out, so a deleted starter category or dish counts as missing
        // and is created again.
        var categories = context.ProductCategories
            .Where(c => c.RestaurantId == restaurant.Id && !c.IsDeleted)
            .ToList();
        var products = context.Products
            .Where(p => p.RestaurantId == restaurant.Id && !p.IsDeleted)
            .ToList();

        // New dishes are numbered after the highest existing number: numbers 3, 7 and null give 8;
        // no products give 1.
        var nextNumber = (products.Count == 0 ? 0 : products.Max(p => p.ProductNumber ?? 0)) + 1;
        // Categories created here sort after every existing one.
        var order = (categories.Count == 0 ? 0 : categories.Max(c => c.SortOrder)) + 1;
        var added = 0;
        var translated = 0;

        foreach (var group in Groups)
        {
            var name = NameFor(country, group.En, group.De, group.Ar);
            // Matches on any of the three names, ignoring case and surrounding spaces, so a menu
            // built in German is found while English is chosen.
            var category = categories.FirstOrDefault(c => IsAnyName(c.Name, group.En, group.De, group.Ar));

            // A category whose name is one of ours in another language is
            // renamed into the current one, together with the category name
            // stored on its products.
            if (category is not null && category.Name != name)
            {
                category.Name = name;
                foreach (var p in products.Where(p => p.CategoryId == category.Id))
                    p.Category = name;
                // Counts once per category, however many products are relabelled.
                translated++;
            }

            foreach (var dish in group.Dishes)
            {
                // Searches the restaurant's whole product list, so a dish moved to another
                // category still counts as present. An existing dish's price, tax and category are
                // never changed.
                if (products.FirstOrDefault(p => IsAnyName(p.Name, dish.En, dish.De, dish.Ar)) is { } existing)
                {
                    if (existing.Name != NameFor(country, dish.En, dish.De, dish.Ar))
                    {
                        existing.Name = NameFor(country, dish.En, dish.De, dish.Ar);
                        translated++;
                    }
                    continue;
                }

                // A category is only created when one of its dishes is missing. If every dish
                // exists, a missing category stays missing.
                category ??= new ProductCategory
                {
                    RestaurantId = restaurant.Id,
                    Name = name,
                    SortOrder = order++,
                    IsActive = true,
                    ExcludeFromKitchen = group.Drinks
                };
                // After the first missing dish of a group, the new category is already in the
                // list; this keeps it from being added twice.
                if (!categories.Contains(category))
                {
                    context.ProductCategories.Add(category);
                    categories.Add(category);
                }

                var price = PriceIn(restaurant.CurrencyCode, dish.Euro);
                var product = new Product
                {
                    RestaurantId = restaurant.Id,
                    Name = NameFor(country, dish.En, dish.De, dish.Ar),
                    ProductNumber = nextNumber++,
                    Price = price,
                    TakeAwayPrice = price,
                    DeliveryPrice = price,
                    TaxRate = vat ? (country == "DE" && !group.Drinks ? 7m : 19m) : 0m,
                    Category = category.Name,
                    CategoryId = category.Id,
                    IsAvailable = true
                };
                context.Products.Add(product);
                // Tracked in the local list so later lookups and the numbering in this run see it.
                products.Add(product);
                added++;
            }
        }

        // One save covers every rename and addition made above.
        context.SaveChanges();
        return (added, translated);
    }

    /// <summary>
    /// Whether this name is this menu's name for the dish or the category
    /// in <em>any</em> of the languages it exists in. A name being one of
    /// ours is what decides it is one of ours at all — deciding by the
    /// language now on offer instead would leave a menu made in another
    /// language alone, and clone the whole thing in this one beside it.
    /// </summary>
    private static bool IsAnyName(string name, string en, string de, string ar) =>
        new[] { en, de, ar }.Any(n => string.Equals(n, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The country is ignored; only Language picks the name, and any value other than "de" or "ar"
    /// gives English.
    /// </summary>
    private static string NameFor(string _, string en, string de, string ar) => Language switch
    {
        "de" => de,
        "ar" => ar,
        _ => en
    };

    /// <summary>
    /// Turns the menu's euro price into the restaurant's currency. These
    /// are convenient round figures for each currency, not an exchange rate.
    /// </summary>
    private static decimal PriceIn(string currency, decimal euro) =>
        (currency ?? "").Trim().ToUpperInvariant() switch
        {
            "IQD" => RoundTo(euro * 1500m, 250m),   // dinar: round notes
            "SYP" => RoundTo(euro * 15000m, 500m),  // syrian pound: round notes
            "SYN" => RoundTo(euro * 150m, 5m),      // syrian pound: small change
            _ => euro                               // everything else: as written
        };

    /// <summary>
    /// Rounds to the nearest step, with halves going up, and never below one step: 5.90 € in IQD
    /// gives 8850 / 250 = 35.4, so 8750. 0.10 € gives 150, which is raised to 250.
    /// </summary>
    private static decimal RoundTo(decimal value, decimal step) =>
        Math.Max(step, Math.Round(value / step, MidpointRounding.AwayFromZero) * step);

    private sealed record Dish(string En, string De, string Ar, decimal Euro);

    private sealed record Group(string En, string De, string Ar, bool Drinks, Dish[] Dishes);
}
