/*
 * Loads the catalog data that the sales screen shows: products, combo promotions and extras. It
 * reads through the EF Core context with no change tracking. Active combo promotions appear as
 * pseudo products with negative ids in a negative category. A map returned alongside them links
 * each pseudo id to the real product ids it contains, and the resolve methods decode a pseudo id
 * back into a promotion id. Extras reach a product either through direct product–extra rows or
 * through the product's extra groups. Most methods turn query failures into empty results or leave
 * the caller's collections alone instead of throwing. Promotion pricing is passed straight to the
 * rule service.
 */
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Core.Services;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Sales;

public sealed class SalesOrderCatalogService
{
    /// <summary>
    /// Category id stamped on every promotion pseudo product so they can be listed as their own
    /// category, apart from the positive ids of real categories.
    /// </summary>
    public const int PromotionsCategoryId = -1;
    /// <summary>
    /// A pseudo product id is this base minus the promotion id, so promotion 5 becomes -1005.
    /// Decoding runs the other way: -1000 - (-1005) = 5.
    /// </summary>
    public const int PromotionProductIdBase = -1000;

    private readonly RestaurantDbContext _context;
    private readonly PromotionRuleService _promotionRuleService;

    public SalesOrderCatalogService(RestaurantDbContext context, PromotionRuleService promotionRuleService)
    {
        _context = context;
        _promotionRuleService = promotionRuleService;
    }

    /// <summary>
    /// Pure delegation; the name lookup maps product ids to display names for the rule service.
    /// </summary>
    public Task<PromotionCalculationResult> CalculatePromotionsAsync(
        Order order,
        IReadOnlyDictionary<int, string> productNameLookup)
    {
        return _promotionRuleService.CalculateAsync(order, productNameLookup);
    }

    /// <summary>
    /// Returns the active products of one category as detached copies holding only the projected
    /// columns. If the first query throws, it retries without ImagePath, so those products come
    /// back with no image. A failure in the retry is not caught and reaches the caller.
    /// </summary>
    public async Task<List<Product>> LoadProductsForCategoryAsync(int categoryId)
    {
        try
        {
            return await _context.Products
                .AsNoTracking()
                .Where(p => p.CategoryId == categoryId && p.IsActive)
                .Select(p => new Product
                {
                    Id = p.Id,
                    Name = p.Name,
                    Price = p.Price,
                    CategoryId = p.CategoryId,
                    KitchenArea = p.KitchenArea,
                    CustomAreaName = p.CustomAreaName,
                    ImagePath = p.ImagePath
                })
                .ToListAsync();
        }
        catch
        {
            return await _context.Products
                .AsNoTracking()
                .Where(p => p.CategoryId == categoryId && p.IsActive)
                .Select(p => new Product
                {
                    Id = p.Id,
                    Name = p.Name,
                    Price = p.Price,
                    CategoryId = p.CategoryId,
                    KitchenArea = p.KitchenArea,
                    CustomAreaName = p.CustomAreaName
                })
                .ToListAsync();
        }
    }

    /// <summary>
    /// Builds the promotions category: one pseudo product per active Combo promotion whose schedule
    /// allows it right now, plus the map from pseudo id to real product ids. An exception stops the
    /// work and returns whatever was collected up to that point, possibly nothing.
    /// </summary>
    public async Task<SalesPromotionCatalogLoadResult> LoadPromotionsListAsync()
    {
        var promoProducts = new List<Product>();
        var promotionMap = new Dictionary<int, List<int>>();

        try
        {
            var promos = await _context.Promotions
                .AsNoTracking()
                .Where(p => p.IsActive && p.Type == PromotionType.Combo)
                .ToListAsync();
            // Uses local time, so schedule checks follow the terminal's clock and time zone.
            var now = DateTime.Now;

            foreach (var promo in promos.Where(promotion => PromotionSchedule.IsAvailable(promotion, now)).ToList())
            {
                var comboGroups = PromotionRuleParser.ParseComboGroups(promo);
                // Drops a combo that has no groups, or any group with a zero or negative quantity
                // or no products, because it could not be assembled as an order line.
                if (comboGroups.Count == 0 || comboGroups.Any(group => group.Quantity <= 0 || group.ProductIds.Count == 0))
                {
                    continue;
                }

                // The map keeps distinct product ids only and loses quantities. Expanding by
                // quantity happens in ResolvePromotionProductIdsAsync's fallback path.
                var comboProductIds = comboGroups
                    .SelectMany(group => group.ProductIds)
                    .Distinct()
                    .ToList();
                if (comboProductIds.Count == 0)
                {
                    continue;
                }

                var pseudoProductId = PromotionProductIdBase - promo.Id;
                promotionMap[pseudoProductId] = comboProductIds;
                // The combo's price is the promotion's DiscountValue, and every combo is routed to
                // the Kitchen area whatever its contents.
                promoProducts.Add(new Product
                {
                    Id = pseudoProductId,
                    Name = promo.Name,
                    Price = promo.DiscountValue,
                    CategoryId = PromotionsCategoryId,
                    KitchenArea = KitchenArea.Kitchen
                });
            }
        }
        catch
        {
            // Keep the POS operational even if promotion metadata cannot be loaded.
        }

        return new SalesPromotionCatalogLoadResult(promoProducts, promotionMap);
    }

    /// <summary>
    /// Loads products by id, inactive ones included, and copies IsActive so callers can tell them
    /// apart. An empty input returns an empty list without querying. The first fallback drops
    /// ImagePath; if that also fails, the result is an empty list rather than an exception.
    /// </summary>
    public async Task<List<Product>> LoadProductsSafeAsync(List<int> productIds)
    {
        if (!productIds.Any())
        {
            return new List<Product>();
        }

        try
        {
            return await _context.Products
                .AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .Select(p => new Product
                {
                    Id = p.Id,
                    Name = p.Name,
                    Price = p.Price,
                    CategoryId = p.CategoryId,
                    KitchenArea = p.KitchenArea,
                    CustomAreaName = p.CustomAreaName,
                    ImagePath = p.ImagePath,
                    IsActive = p.IsActive
                })
                .ToListAsync();
        }
        catch
        {
            // Fallback for schemas without ImagePath or types that fail some mappings.
            try
            {
                return await _context.Products
                    .AsNoTracking()
                    .Where(p => productIds.Contains(p.Id))
                    .Select(p => new Product
                    {
                        Id = p.Id,
                        Name = p.Name,
                        Price = p.Price,
                        CategoryId = p.CategoryId,
                        KitchenArea = p.KitchenArea,
                        CustomAreaName = p.CustomAreaName,
                        IsActive = p.IsActive
                    })
                    .ToListAsync();
            }
            catch
            {
                return new List<Product>();
            }
        }
    }

    /// <summary>
    /// Looks products up one id at a time, skipping ids that are zero or negative, such as pseudo
    /// products. Each id first goes through LoadProductsSafeAsync, then through a direct query
    /// without ImagePath. Ids that are never found are skipped silently. The output follows input
    /// order, and a duplicated id yields a duplicated product.
    /// </summary>
    public async Task<List<Product>> LoadComboProductsSafeAsync(List<int> productIds)
    {
        var result = new List<Product>();

        foreach (var productId in productIds.Where(id => id > 0))
        {
            var viaFilter = (await LoadProductsSafeAsync(new List<int> { productId })).FirstOrDefault();
            if (viaFilter != null)
            {
                result.Add(viaFilter);
                continue;
            }

            try
            {
                var direct = await _context.Products
                    .AsNoTracking()
                    .Where(p => p.Id == productId)
                    .Select(p => new Product
                    {
                        Id = p.Id,
                        Name = p.Name,
                        Price = p.Price,
                        CategoryId = p.CategoryId,
                        KitchenArea = p.KitchenArea,
                        CustomAreaName = p.CustomAreaName,
                        IsActive = p.IsActive
                    })
                    .FirstOrDefaultAsync();

                if (direct != null)
                {
                    result.Add(direct);
                }
            }
            catch
            {
                // Keep best-effort load for combo display fallback.
            }
        }

        return result;
    }

    /// <summary>
    /// Replaces the contents of the caller's collection with all active extras. Grouped extras come
    /// first, ordered by group DisplayOrder, then group name, then extra name.
    /// </summary>
    public async Task ReloadActiveExtrasAsync(ObservableCollection<Extra> extras)
    {
        try
        {
            var all = await _context.Extras.AsNoTracking()
                .Include(e => e.ExtraGroup)
                .Where(e => e.IsActive)
                .OrderBy(e => e.ExtraGroupId.HasValue ? 0 : 1)
                .ThenBy(e => e.ExtraGroup != null ? e.ExtraGroup.DisplayOrder : int.MaxValue)
                .ThenBy(e => e.ExtraGroup != null ? e.ExtraGroup.Name : string.Empty)
                .ThenBy(e => e.Name)
                .ToListAsync();

            // Clearing happens only after the query succeeds, so a failed refresh leaves the old
            // items in place.
            extras.Clear();
            foreach (var extra in all)
            {
                extras.Add(extra);
            }
        }
        catch
        {
            // Keep the current extras list if refresh fails.
        }
    }

    /// <summary>
    /// Fills two caller-owned outputs for a batch of products: a map from product id to compatible
    /// active extras, and a list of products that have at least one such extra. Both outputs are
    /// cleared first, even when productIds is empty.
    /// </summary>
    public async Task BuildCompatibleExtrasLookupAsync(
        List<int> productIds,
        Dictionary<int, List<Extra>> compatibleExtrasByProduct,
        ObservableCollection<int> productsWithCompatibleExtras)
    {
        compatibleExtrasByProduct.Clear();
        productsWithCompatibleExtras.Clear();

        if (productIds.Count == 0)
        {
            return;
        }

        try
        {
            var relationRows = await _context.ProductExtras
                .AsNoTracking()
                .Where(pe => productIds.Contains(pe.ProductId))
                .Select(pe => new { pe.ProductId, pe.ExtraId })
                .ToListAsync();

            var groupedRelationRows = await _context.ProductExtraGroups
                .AsNoTracking()
                .Where(pg => productIds.Contains(pg.ProductId))
                .Select(pg => new { pg.ProductId, pg.ExtraGroupId })
                .ToListAsync();

            var directExtraIds = relationRows.Select(x => x.ExtraId).Distinct().ToList();
            var groupIds = groupedRelationRows.Select(x => x.ExtraGroupId).Distinct().ToList();

            // Identity resolution makes extras from the same group share one ExtraGroup instance
            // in the results.
            var allowedExtras = await _context.Extras.AsNoTrackingWithIdentityResolution()
                .Include(e => e.ExtraGroup)
                .Where(e => e.IsActive && (
                    directExtraIds.Contains(e.Id) ||
                    (e.ExtraGroupId.HasValue && groupIds.Contains(e.ExtraGroupId.Value))))
                .ToListAsync();

            var allowedExtraById = allowedExtras.ToDictionary(e => e.Id, e => e);
            var allowedExtrasByGroup = allowedExtras
                .Where(e => e.ExtraGroupId.HasValue)
                .GroupBy(e => e.ExtraGroupId!.Value)
                .ToDictionary(g => g.Key, g => g.OrderBy(e => e.Name).ToList());

            // Direct relations are processed first, in row order. A product whose direct extras
            // are all inactive still gets a map entry, with an empty list, but it is not added to
            // the flagged list.
            foreach (var productGroup in relationRows.GroupBy(x => x.ProductId))
            {
                var compatibleExtras = new List<Extra>();
                foreach (var relation in productGroup)
                {
                    if (allowedExtraById.TryGetValue(relation.ExtraId, out var directExtra))
                    {
                        compatibleExtras.Add(directExtra);
                    }
                }

                compatibleExtrasByProduct[productGroup.Key] = compatibleExtras;
                if (compatibleExtras.Count > 0)
                {
                    productsWithCompatibleExtras.Add(productGroup.Key);
                }
            }

            // Group-based extras are appended after the direct ones, each group sorted by extra
            // name. An extra that is already present is skipped, so extra 7 linked both directly
            // and through a group appears once.
            foreach (var productGroup in groupedRelationRows.GroupBy(x => x.ProductId))
            {
                if (!compatibleExtrasByProduct.TryGetValue(productGroup.Key, out var compatibleExtras))
                {
                    compatibleExtras = new List<Extra>();
                    compatibleExtrasByProduct[productGroup.Key] = compatibleExtras;
                }

                foreach (var groupId in productGroup.Select(x => x.ExtraGroupId).Distinct())
                {
                    if (!allowedExtrasByGroup.TryGetValue(groupId, out var groupExtras))
                    {
                        continue;
                    }

                    foreach (var extra in groupExtras)
                    {
                        if (!compatibleExtras.Any(e => e.Id == extra.Id))
                        {
                            compatibleExtras.Add(extra);
                        }
                    }
                }

                // The Contains check is needed because the direct pass may already have flagged
                // this product.
                if (compatibleExtras.Count > 0 && !productsWithCompatibleExtras.Contains(productGroup.Key))
                {
                    productsWithCompatibleExtras.Add(productGroup.Key);
                }
            }
        }
        catch
        {
            // Keep previous map if compatibility lookup fails.
        }
    }

    /// <summary>
    /// Pseudo products (id zero or below) are answered false without a query. Any relation row
    /// counts, even one pointing to an inactive or missing extra.
    /// </summary>
    public async Task<bool> HasCompatibleExtraConfigurationAsync(int productId)
    {
        if (productId <= 0)
        {
            return false;
        }

        var hasDirectRows = await _context.ProductExtras
            .AsNoTracking()
            .AnyAsync(pe => pe.ProductId == productId);
        if (hasDirectRows)
        {
            return true;
        }

        return await _context.ProductExtraGroups
            .AsNoTracking()
            .AnyAsync(pg => pg.ProductId == productId);
    }

    public async Task<List<Extra>> GetCompatibleExtrasForProductAsync(int productId)
    {
        // An inner join on ExtraId keeps only relation rows whose extra exists, and the filter
        // then drops inactive extras.
        var directRows = await _context.ProductExtras
            .AsNoTracking()
            .Where(pe => pe.ProductId == productId)
            .Join(
                _context.Extras.AsNoTrackingWithIdentityResolution().Include(e => e.ExtraGroup),
                pe => pe.ExtraId,
                ex => ex.Id,
                (pe, ex) => ex)
            .Where(ex => ex.IsActive)
            .ToListAsync();

        var productGroupIds = await _context.ProductExtraGroups
            .AsNoTracking()
            .Where(pg => pg.ProductId == productId)
            .Select(pg => pg.ExtraGroupId)
            .ToListAsync();

        if (productGroupIds.Count > 0)
        {
            var productScopedGroupExtras = await _context.Extras.AsNoTrackingWithIdentityResolution()
                .Include(e => e.ExtraGroup)
                .Where(e => e.IsActive && e.ExtraGroupId.HasValue && productGroupIds.Contains(e.ExtraGroupId.Value))
                .ToListAsync();
            directRows.AddRange(productScopedGroupExtras);
        }

        // Duplicates from the direct and group sources are collapsed by id, keeping the first.
        // Extras without a group sort with DisplayOrder 9999, after groups with a lower
        // DisplayOrder.
        return directRows
            .GroupBy(e => e.Id)
            .Select(g => g.First())
            .OrderBy(e => e.ExtraGroup?.DisplayOrder ?? 9999)
            .ThenBy(e => e.ExtraGroup?.Name ?? string.Empty)
            .ThenBy(e => e.Name)
            .ToList();
    }

    /// <summary>
    /// Returns the compatible extras. If none are found and the product has no relation rows at
    /// all, it returns that empty list. If relation rows exist, it queries once more and returns
    /// that result, which may still be empty.
    /// </summary>
    public async Task<List<Extra>> ResolveCompatibleExtrasForProductAsync(int productId)
    {
        var compatibleExtras = await GetCompatibleExtrasForProductAsync(productId);
        if (compatibleExtras.Count > 0)
        {
            return compatibleExtras;
        }

        if (!await HasCompatibleExtraConfigurationAsync(productId))
        {
            return compatibleExtras;
        }

        return await GetCompatibleExtrasForProductAsync(productId);
    }

    /// <summary>
    /// Prefers the map built by LoadPromotionsListAsync. On a miss, it decodes the promotion id and
    /// reloads the promotion. An id that does not decode to a positive promotion id returns an
    /// empty list: for example, -1000 gives 0, and product 5 gives -1005.
    /// </summary>
    public async Task<List<int>> ResolvePromotionProductIdsAsync(
        Dictionary<int, List<int>> promotionMap,
        int pseudoProductId)
    {
        if (promotionMap.TryGetValue(pseudoProductId, out var mappedProductIds) && mappedProductIds.Any())
        {
            return mappedProductIds;
        }

        var promotionId = PromotionProductIdBase - pseudoProductId;
        if (promotionId <= 0)
        {
            return new List<int>();
        }

        var promo = await _context.Promotions
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == promotionId && p.Type == PromotionType.Combo);
        // The promotion is rechecked for being active and within schedule, because the map may be
        // missing or stale.
        if (promo is null || !promo.IsActive || !PromotionSchedule.IsAvailable(promo, DateTime.Now))
        {
            return new List<int>();
        }

        var comboGroups = PromotionRuleParser.ParseComboGroups(promo);
        // Only a combo where every group holds exactly one product can be expanded. Each id is
        // repeated by its quantity, so {A×2},{B×1} gives [A, A, B]. A combo where any group offers
        // a choice yields an empty list.
        return comboGroups.Any(group => group.ProductIds.Count != 1)
            ? new List<int>()
            : comboGroups.SelectMany(group => Enumerable.Repeat(group.ProductIds[0], group.Quantity)).ToList();
    }

    /// <summary>
    /// Uses the same id decoding and active/schedule checks as above. It returns the parsed groups
    /// as they are, without the quantity and empty-group checks made when the list is loaded.
    /// </summary>
    public async Task<List<PromotionComboGroup>> ResolvePromotionComboGroupsAsync(int pseudoProductId)
    {
        var promotionId = PromotionProductIdBase - pseudoProductId;
        if (promotionId <= 0)
        {
            return new List<PromotionComboGroup>();
        }

        var promo = await _context.Promotions
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == promotionId && p.Type == PromotionType.Combo);
        if (promo is null || !promo.IsActive || !PromotionSchedule.IsAvailable(promo, DateTime.Now))
        {
            return new List<PromotionComboGroup>();
        }

        return PromotionRuleParser.ParseComboGroups(promo);
    }
}
