using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Sales;

/// <summary>
/// Resultado de la carga de catálogo y mapas de promociones para ventas
/// </summary>
public sealed record SalesPromotionCatalogLoadResult(
    List<RestaurantPOS.Core.Models.Product> Products,
    Dictionary<int, List<int>> PromotionMap);
