using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Sales;

/// <summary>
/// Provides the catalogue product that external sales are booked against. It is created once,
/// inactive and without stock, so it never shows in the sales catalogue, exports or inventory.
/// </summary>
public sealed class ExternalSaleCatalogService
{
    private const string ProductName = "VENTA EXTERNA";
    private const string CategoryName = "VENTAS EXTERNAS";
    private readonly RestaurantDbContext _context;

    public ExternalSaleCatalogService(RestaurantDbContext context)
    {
        _context = context;
    }

    public async Task<Product> EnsureExternalSaleProductAsync(CancellationToken cancellationToken = default)
    {
        var product = await _context.Products.FirstOrDefaultAsync(p => p.Name == ProductName, cancellationToken);
        if (product is not null)
        {
            return product;
        }

        var category = await _context.Categories.FirstOrDefaultAsync(
                           c => c.Name == CategoryName && c.ParentCategoryId == null,
                           cancellationToken)
                       ?? new Category { Name = CategoryName, IsActive = false };
        product = new Product
        {
            Name = ProductName,
            Price = 0m,
            Category = category,
            IsActive = false,
            InventoryType = InventoryType.None
        };
        _context.Products.Add(product);
        await _context.SaveChangesAsync(cancellationToken);
        return product;
    }
}
