/*
 * Manages a restaurant's add-on groups, their options, and which groups each product offers, all
 * through the one injected AppDbContext. Every public method checks authorization before it
 * touches data: always the restaurant scope, plus ManageMenu for writes. Saving a group validates
 * and normalizes the submitted options, then updates or creates the group; options left out are
 * deactivated rather than removed. ForProductAsync builds the cashier-facing list of a product's
 * live groups with active options. ResolveAsync uses that list to turn chosen option ids into a
 * label and a price total; both static helpers take the context as a parameter instead of using
 * the instance field.
 */
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

using Microsoft.EntityFrameworkCore;

namespace RestaurantPOS.Infrastructure;

/// <summary>
/// Owns the add-on models (modifier groups, choices, and the per-product assignment).
/// </summary>
public sealed class AddOnService : IAddOnService
{
    /// <summary>
    /// The most options one group can hold.
    /// </summary>
    public const int MaxOptionsPerGroup = 60;

    private readonly AppDbContext _context;
    private readonly IAuthorizationService _authorization;

    public AddOnService(AppDbContext context, IAuthorizationService authorization)
    {
        _context = context;
        _authorization = authorization;
    }

    public async Task<IReadOnlyList<AddOnGroup>> GetGroupsAsync(Guid restaurantId)
    {
        // The restaurant check runs before the query, so an unauthorized caller never reaches the
        // database.
        _authorization.RequireRestaurant(restaurantId);

        var groups = await _context.AddOnGroups
            .AsNoTracking()
            .Include(g => g.Options)
            .Where(g => g.RestaurantId == restaurantId && !g.IsDeleted)
            .OrderBy(g => g.SortOrder)
            .ThenBy(g => g.Name)
            .ToListAsync();

        foreach (AddOnGroup group in groups)
        {
            // The groups are untracked, so swapping in the filtered, sorted option list only
            // shapes the result and is never saved.
            group.Options = group.Options.Where(o => o.IsActive).OrderBy(o => o.SortOrder).ToList();
        }

        return groups;
    }

    public async Task<AddOnGroup> SaveGroupAsync(Guid restaurantId, AddOnGroup group)
    {
        // Defining modifiers is part of building the menu.
        _authorization.RequirePermission(AppPermission.ManageMenu);
        _authorization.RequireRestaurant(restaurantId);

        // A null name counts as empty, so it is rejected like a blank one.
        string name = (group.Name ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            throw new InvalidOperationException("The group needs a name.");
        }

        // Options with blank names are dropped silently before counting, so three submitted
        // options with one blank leave two.
        List<(Guid Id, string Name, decimal Price)> options = group.Options
            .Select(o => (o.Id, Name: (o.Name ?? string.Empty).Trim(), o.Price))
            .Where(o => o.Name.Length > 0)
            .ToList();

        if (options.Count == 0)
        {
            throw new InvalidOperationException("The group needs at least one option.");
        }

        if (options.Count > MaxOptionsPerGroup)
        {
            throw new InvalidOperationException($"A group can have at most {MaxOptionsPerGroup} options.");
        }

        // A price must be non-negative, at most 100,000,000, and have no more than two decimals;
        // 2.999 rounds to 3.00, differs from itself, and is rejected.
        if (options.Any(o => o.Price < 0
            || decimal.Round(o.Price, 2) != o.Price
            || o.Price > 100_000_000m))
        {
            throw new InvalidOperationException("An option price is not valid.");
        }

        // Names are compared trimmed and case-insensitively under the current culture, so "Cheese"
        // and "cheese" count as duplicates.
        if (options.Select(o => o.Name).Distinct(StringComparer.CurrentCultureIgnoreCase).Count()
            != options.Count)
        {
            throw new InvalidOperationException("Two options have the same name.");
        }

        // MaxSelect never exceeds what exists, MinSelect never exceeds MaxSelect.
        int max = Math.Clamp(group.MaxSelect, 1, options.Count);
        int min = Math.Clamp(group.MinSelect, 0, max);

        // The lookup also filters by restaurant and deletion, so an id that is deleted or belongs
        // to another restaurant takes the create branch.
        AddOnGroup? existing = await _context.AddOnGroups
            .Include(g => g.Options)
            .FirstOrDefaultAsync(g => g.Id == group.Id && g.RestaurantId == restaurantId && !g.IsDeleted);

        if (existing is null)
        {
            // A new group goes after the restaurant's highest SortOrder, deleted groups included;
            // the first group ever gets 1 because the null max becomes 0.
            existing = new AddOnGroup
            {
                Id = group.Id == Guid.Empty ? Guid.NewGuid() : group.Id,
                RestaurantId = restaurantId,
                SortOrder = (await _context.AddOnGroups
                    .Where(g => g.RestaurantId == restaurantId)
                    .MaxAsync(g => (int?)g.SortOrder) ?? 0) + 1
            };
            _context.AddOnGroups.Add(existing);
        }

        // Names longer than 100 characters are cut, not rejected.
        existing.Name = name.Length > 100 ? name[..100] : name;
        existing.MinSelect = min;
        existing.MaxSelect = max;

        var keep = new HashSet<Guid>();
        for (int i = 0; i < options.Count; i++)
        {
            var o = options[i];
            // An incoming option reuses an existing row only on a matching non-empty id; anything
            // else adds a new option to the group.
            AddOnOption? match = existing.Options.FirstOrDefault(x => x.Id == o.Id && o.Id != Guid.Empty);
            if (match is null)
            {
                match = new AddOnOption { GroupId = existing.Id };
                existing.Options.Add(match);
            }

            match.Name = o.Name.Length > 100 ? o.Name[..100] : o.Name;
            match.Price = o.Price;
            // SortOrder follows the submitted order after blanks are removed, starting at 0.
            match.SortOrder = i;
            // Setting IsActive again revives an option that an earlier save had deactivated.
            match.IsActive = true;
            // The ids collected here decide which existing options the next loop leaves active.
            keep.Add(match.Id);
        }

        // An option left out of the new list is deactivated rather than deleted.
        foreach (AddOnOption stale in existing.Options.Where(x => !keep.Contains(x.Id)))
        {
            stale.IsActive = false;
        }

        await _context.SaveChangesAsync();

        // The returned group shows only the active options in sort order; deactivated rows stay in
        // the database.
        existing.Options = existing.Options.Where(o => o.IsActive).OrderBy(o => o.SortOrder).ToList();
        return existing;
    }

    public async Task DeleteGroupAsync(Guid restaurantId, Guid groupId)
    {
        _authorization.RequirePermission(AppPermission.ManageMenu);
        _authorization.RequireRestaurant(restaurantId);

        // The lookup does not filter IsDeleted, so deleting an already deleted group succeeds
        // again.
        AddOnGroup group = await _context.AddOnGroups
            .FirstOrDefaultAsync(g => g.Id == groupId && g.RestaurantId == restaurantId)
            ?? throw new InvalidOperationException("Add-on group was not found.");

        // The group is only flagged, but its product links are removed outright in the same save,
        // so products stop offering it at once.
        group.IsDeleted = true;
        _context.ProductAddOnGroups.RemoveRange(
            _context.ProductAddOnGroups.Where(x => x.GroupId == groupId));
        await _context.SaveChangesAsync();
    }

    public async Task<IReadOnlyList<AddOnGroup>> GetForProductAsync(Guid productId)
    {
        // The product is loaded first because the restaurant to check comes from the product; an
        // unknown id throws before any authorization check.
        Product product = await RequireProductAsync(productId);
        _authorization.RequireRestaurant(product.RestaurantId);

        return await ForProductAsync(_context, productId);
    }

    /// <summary>
    /// The groups a product is wired to, ordered as the cashier should see them, with only
    /// the options that are still on offer.
    /// </summary>
    internal static async Task<List<AddOnGroup>> ForProductAsync(AppDbContext context, Guid productId)
    {
        // Links come back in the product's own order, which later serves as the tie-breaker.
        List<ProductAddOnGroup> links = await context.ProductAddOnGroups
            .AsNoTracking()
            .Where(x => x.ProductId == productId)
            .OrderBy(x => x.SortOrder)
            .ToListAsync();

        // No links means no second query.
        if (links.Count == 0)
        {
            return new List<AddOnGroup>();
        }

        List<Guid> ids = links.Select(x => x.GroupId).ToList();
        // Deleted groups are excluded here, so a link that still points at one is skipped in the
        // loop below.
        List<AddOnGroup> loaded = await context.AddOnGroups
            .AsNoTracking()
            .Include(g => g.Options)
            .Where(g => ids.Contains(g.Id) && !g.IsDeleted)
            .ToListAsync();

        var groups = new List<AddOnGroup>();
        foreach (ProductAddOnGroup link in links)
        {
            AddOnGroup? group = loaded.FirstOrDefault(g => g.Id == link.GroupId);
            if (group is null)
            {
                continue;
            }

            group.Options = group.Options.Where(o => o.IsActive).OrderBy(o => o.SortOrder).ToList();
            // A group whose options are all inactive is left out, so a cashier never sees an empty
            // group.
            if (group.Options.Count > 0)
            {
                groups.Add(group);
            }
        }

        // OrderBy is stable: mandatory groups come first, then the group's SortOrder, and equal
        // keys keep the link order.
        return groups
            .OrderByDescending(g => g.IsMandatory)
            .ThenBy(g => g.SortOrder)
            .ToList();
    }

    public async Task<IReadOnlyList<Guid>> GetGroupIdsForProductAsync(Guid productId)
    {
        Product product = await RequireProductAsync(productId);
        _authorization.RequireRestaurant(product.RestaurantId);

        // These are the raw link ids in link order, with no check on the groups' state.
        return await _context.ProductAddOnGroups
            .AsNoTracking()
            .Where(x => x.ProductId == productId)
            .OrderBy(x => x.SortOrder)
            .Select(x => x.GroupId)
            .ToListAsync();
    }

    public async Task SetProductGroupsAsync(Guid productId, IReadOnlyList<Guid> groupIds)
    {
        _authorization.RequirePermission(AppPermission.ManageMenu);

        Product product = await RequireProductAsync(productId);
        _authorization.RequireRestaurant(product.RestaurantId);

        // Distinct: a duplicate GroupId would collide on the (ProductId, GroupId) primary key
        // at save time and roll back the whole assignment.
        List<Guid> wanted = groupIds.Distinct().ToList();
        // If any wanted id is unknown, deleted or belongs to another restaurant, the counts differ
        // and the call fails before any link is removed; an empty list clears every link.
        List<Guid> owned = await _context.AddOnGroups
            .Where(g => wanted.Contains(g.Id) && g.RestaurantId == product.RestaurantId && !g.IsDeleted)
            .Select(g => g.Id)
            .ToListAsync();

        if (owned.Count != wanted.Count)
        {
            throw new InvalidOperationException("Add-on group was not found.");
        }

        // Removal and re-insert share one SaveChangesAsync, so the old links are replaced in a
        // single save.
        _context.ProductAddOnGroups.RemoveRange(
            _context.ProductAddOnGroups.Where(x => x.ProductId == productId));
        for (int i = 0; i < wanted.Count; i++)
        {
            _context.ProductAddOnGroups.Add(
                new ProductAddOnGroup { ProductId = productId, GroupId = wanted[i], SortOrder = i });
        }

        await _context.SaveChangesAsync();
    }

    public async Task<int> AddGroupToCategoryAsync(Guid restaurantId, Guid categoryId, Guid groupId)
    {
        // Linking groups to products is part of building the menu.
        _authorization.RequirePermission(AppPermission.ManageMenu);
        _authorization.RequireRestaurant(restaurantId);

        // The category id is not checked; an unknown category just yields no products and a return
        // value of 0.
        bool groupOwned = await _context.AddOnGroups.AnyAsync(
            g => g.Id == groupId && g.RestaurantId == restaurantId && !g.IsDeleted);
        if (!groupOwned)
        {
            throw new InvalidOperationException("Add-on group was not found.");
        }

        List<Guid> productIds = await _context.Products
            .Where(p => p.RestaurantId == restaurantId && p.CategoryId == categoryId && !p.IsDeleted)
            .Select(p => p.Id)
            .ToListAsync();

        List<Guid> alreadyLinked = await _context.ProductAddOnGroups
            .Where(x => x.GroupId == groupId && productIds.Contains(x.ProductId))
            .Select(x => x.ProductId)
            .ToListAsync();

        // Current link counts per product give the next free SortOrder: a product with links 0 and
        // 1 gets the new one at 2, and a product with none gets 0.
        var orders = await _context.ProductAddOnGroups
            .Where(x => productIds.Contains(x.ProductId))
            .GroupBy(x => x.ProductId)
            .Select(x => new { ProductId = x.Key, Count = x.Count() })
            .ToDictionaryAsync(x => x.ProductId, x => x.Count);

        int added = 0;
        // Products already linked to the group are skipped, so repeating the call adds nothing and
        // returns 0.
        foreach (Guid productId in productIds.Except(alreadyLinked))
        {
            _context.ProductAddOnGroups.Add(new ProductAddOnGroup
            {
                ProductId = productId,
                GroupId = groupId,
                SortOrder = orders.GetValueOrDefault(productId)
            });
            added++;
        }

        await _context.SaveChangesAsync();
        return added;
    }

    /// <summary>
    /// Picks and resolves a line's chosen options against what that product actually
    /// offers. Anything not linked to the product, or breaking a group's min/max, fails.
    /// </summary>
    internal static async Task<AddOnSelection> ResolveAsync(
        AppDbContext context, Guid productId, IReadOnlyCollection<Guid> chosen)
    {
        List<AddOnGroup> groups = await ForProductAsync(context, productId);
        // A null selection counts as empty, and duplicate ids collapse to one pick.
        HashSet<Guid> picked = (chosen ?? Array.Empty<Guid>()).ToHashSet();

        // With no live groups, any pick is an error and an empty selection costs nothing.
        if (groups.Count == 0)
        {
            if (picked.Count > 0)
            {
                throw new InvalidOperationException("This product has no add-ons.");
            }

            return new AddOnSelection(string.Empty, 0m);
        }

        // Only active options of live, linked groups are known, so a deactivated option id fails
        // here.
        HashSet<Guid> known = groups.SelectMany(g => g.Options).Select(o => o.Id).ToHashSet();
        if (picked.Any(id => !known.Contains(id)))
        {
            throw new InvalidOperationException("An add-on is not available for this product.");
        }

        var names = new List<string>();
        decimal total = 0m;
        foreach (AddOnGroup group in groups)
        {
            List<AddOnOption> chosenHere = group.Options.Where(o => picked.Contains(o.Id)).ToList();
            // A group with MinSelect 1 and MaxSelect 2 fails with no pick or with three picks, and
            // passes with one or two.
            if (chosenHere.Count < group.MinSelect)
            {
                throw new InvalidOperationException($"Please choose: {group.Name}.");
            }

            if (chosenHere.Count > group.MaxSelect)
            {
                throw new InvalidOperationException($"Too many choices in: {group.Name}.");
            }

            foreach (AddOnOption option in chosenHere)
            {
                // Names follow group order, then option SortOrder, and the total is the plain sum
                // of the option prices.
                names.Add(option.Name);
                total += option.Price;
            }
        }

        string joined = string.Join(", ", names);
        // A long label is cut rather than rejected.
        return new AddOnSelection(joined.Length > 500 ? joined[..500] : joined, total);
    }

    private async Task<Product> RequireProductAsync(Guid productId)
    {
        // No restaurant or deletion filter applies here; callers check the restaurant on the
        // returned product.
        return await _context.Products.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == productId)
            ?? throw new InvalidOperationException("Product was not found.");
    }
}
