/*
 * Registers read-only GET endpoints that return catalog data as JSON: categories, products, active
 * promotions, the extras for one product, and active waiters. Each handler receives a
 * RestaurantDbContext for its request, queries with AsNoTracking, projects the rows into response
 * DTOs and returns them through Results.Json. Map registers all five routes, and each Map method
 * can also be called on its own.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Kds;

public static class KdsCatalogEndpoints
{
    public static void Map(WebApplication app)
    {
        MapCategories(app);
        MapProducts(app);
        MapActivePromotions(app);
        MapProductExtras(app);
        MapWaiters(app);
    }

    public static void MapWaiters(WebApplication app)
    {
        // Returns only users who are active and have the Waiter role, sorted by full name.
        // FullName is sent to the client as Name.
        app.MapGet("/api/users/waiters", async (RestaurantDbContext db) =>
        {
            var waiters = await db.Users
                .AsNoTracking()
                .Where(user => user.IsActive && user.Role == Core.Models.UserRole.Waiter)
                .OrderBy(user => user.FullName)
                .Select(user => new KdsWaiterResponseDto
                {
                    Id = user.Id,
                    Name = user.FullName
                })
                .ToListAsync();

            return Results.Json(waiters);
        });
    }

    public static void MapProductExtras(WebApplication app)
    {
        app.MapGet("/api/products/{productId:int}/extras", async (int productId, RestaurantDbContext db) =>
        {
            // A product reaches its extras in two ways: extras linked to it directly, and every
            // extra in a group linked to it. Both id lists are loaded first so the third query can
            // filter on them with Contains.
            var directIds = await db.ProductExtras.AsNoTracking()
                .Where(x => x.ProductId == productId)
                .Select(x => x.ExtraId)
                .ToListAsync();

            var groupIds = await db.ProductExtraGroups.AsNoTracking()
                .Where(x => x.ProductId == productId)
                .Select(x => x.ExtraGroupId)
                .ToListAsync();

            // Inactive extras are left out. Include loads ExtraGroup because the ordering and the
            // group fields of each DTO read it after the query has run.
            var extras = await db.Extras.AsNoTracking()
                .Include(x => x.ExtraGroup)
                .Where(x => x.IsActive && (directIds.Contains(x.Id) || (x.ExtraGroupId != null && groupIds.Contains(x.ExtraGroupId.Value))))
                .ToListAsync();

            // Keeps one entry per extra id, then sorts in memory by group display order, then
            // group name, then extra name. An extra with no group sorts as order 9999 with an
            // empty group name. So an extra in a group with DisplayOrder 1 comes before an
            // ungrouped one. An ungrouped extra is sent with GroupRequired false, min and max
            // selections 0, and a null GroupId and GroupName.
            var response = extras
                .GroupBy(x => x.Id)
                .Select(x => x.First())
                .OrderBy(x => x.ExtraGroup?.DisplayOrder ?? 9999)
                .ThenBy(x => x.ExtraGroup?.Name ?? "")
                .ThenBy(x => x.Name)
                .Select(ex => new KdsProductExtraResponseDto
                {
                    Id = ex.Id,
                    Name = ex.Name,
                    Price = ex.Price,
                    GroupId = ex.ExtraGroupId,
                    GroupName = ex.ExtraGroup?.Name,
                    GroupRequired = ex.ExtraGroup?.IsRequired ?? false,
                    GroupMinSelections = ex.ExtraGroup?.MinSelections ?? 0,
                    GroupMaxSelections = ex.ExtraGroup?.MaxSelections ?? 0,
                    GroupDisplayOrder = ex.ExtraGroup?.DisplayOrder ?? 9999
                })
                .ToList();

            return Results.Json(response);
        });
    }

    public static void MapCategories(WebApplication app)
    {
        app.MapGet("/api/categories", async (RestaurantDbContext database) =>
        {
            // Only active categories are returned, sorted by name in the query. The entry inserted
            // afterwards therefore stays first instead of being sorted in among them.
            var categories = await database.Categories
                .AsNoTracking()
                .Where(category => category.IsActive)
                .OrderBy(category => category.Name)
                .Select(category => new KdsCategoryResponseDto
                {
                    Id = category.Id,
                    Name = category.Name
                })
                .ToListAsync();

            // Añadir categoría virtual de Promociones al inicio
            categories.Insert(0, new KdsCategoryResponseDto { Id = -1, Name = "Promos" });

            return Results.Json(categories);
        });
    }

    public static void MapProducts(WebApplication app)
    {
        app.MapGet("/api/products", async (RestaurantDbContext database) =>
        {
            // Returns every active product without an OrderBy, so the database decides the order.
            // KitchenArea is sent as its numeric enum value.
            var products = await database.Products
                .AsNoTracking()
                .Where(product => product.IsActive)
                .Select(product => new KdsProductResponseDto
                {
                    Id = product.Id,
                    Name = product.Name,
                    Description = product.Description,
                    ImagePath = product.ImagePath,
                    Price = product.Price,
                    CategoryId = product.CategoryId,
                    KitchenArea = (int)product.KitchenArea
                })
                .ToListAsync();

            return Results.Json(products);
        });
    }

    public static void MapActivePromotions(WebApplication app)
    {
        app.MapGet("/api/promotions/active", async (RestaurantDbContext database) =>
        {
            // Uses the server's local time. This single value serves both the date filter and the
            // schedule check, so both judge the same instant.
            var now = DateTime.Now;

            // Compares only the date parts. A promotion whose ValidTo is today stays valid until
            // the date changes, and a null bound leaves that side open. Rows that pass are then
            // narrowed by PromotionSchedule.IsAvailable in memory.
            var promotions = await database.Promotions
                .AsNoTracking()
                .Where(promotion => promotion.IsActive && (promotion.ValidFrom == null || promotion.ValidFrom.Value.Date <= now.Date) && (promotion.ValidTo == null || promotion.ValidTo.Value.Date >= now.Date))
                .OrderBy(promotion => promotion.Name)
                .ToListAsync();

            // Filter by time/day schedule (needs client-side DateTime functions can't be translated to SQL)
            var activePromotions = promotions
                .Where(promotion => Core.Services.PromotionSchedule.IsAvailable(promotion, now))
                .Select(promotion => new KdsPromotionResponseDto
                {
                    Id = promotion.Id,
                    Name = promotion.Name,
                    Description = promotion.Description,
                    Type = (int)promotion.Type,
                    DiscountValue = promotion.DiscountValue,
                    BuyQuantity = promotion.BuyQuantity,
                    PayQuantity = promotion.PayQuantity,
                    IsAutomatic = promotion.IsAutomatic,
                    ApplicableProductIds = promotion.ApplicableProductIds,
                    ApplicableProductQuantities = promotion.ApplicableProductQuantities,
                    ApplicableCategoryIds = promotion.ApplicableCategoryIds,
                    ValidFrom = promotion.ValidFrom?.ToString("yyyy-MM-dd"),
                    ValidTo = promotion.ValidTo?.ToString("yyyy-MM-dd"),
                    StartTime = promotion.StartTime?.ToString(@"hh\:mm\:ss"),
                    EndTime = promotion.EndTime?.ToString(@"hh\:mm\:ss"),
                    ValidDays = promotion.ValidDays
                })
                .ToList();

            // Dates are sent as yyyy-MM-dd strings and start and end times as hh:mm:ss strings,
            // with null kept as null. Type is sent as its numeric enum value.
            return Results.Json(activePromotions);
        });
    }
}
