/*
 * Holds the tallies reported by one catalog import as an immutable record nested inside the Excel
 * service class.
 */
namespace RestaurantPOS.Client.Helpers;

public sealed partial class ProductCatalogExcelService
{
    /// <summary>
    /// The last three counts default to zero, so callers may leave them out.
    /// </summary>
    public sealed record ProductCatalogImportResult(
        int ProductsCreated,
        int ProductsUpdated,
        int CategoriesCreated,
        int AreasCreated,
        int GroupsCreated,
        int ExtrasCreated,
        int InventoryCreated = 0,
        int InventoryUpdated = 0,
        int ImagesApplied = 0);
}
