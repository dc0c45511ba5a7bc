/*
 * An EF Core migration whose Up rewrites non-positive product delivery prices in one SQL
 * statement, taking the first active variant's positive delivery price by SortOrder and Id, else a
 * positive take-away price, else the normal price.
 */
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace RestaurantPOS.Infrastructure.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20260930190000_RepairDeliveryCatalogPrices")]
public class RepairDeliveryCatalogPrices : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Reparación idempotente del catálogo: asegura precio delivery > 0
        // (delivery → take away → precio normal; o la 1.ª presentación comercial activa).
        migrationBuilder.Sql(@"UPDATE Products SET DeliveryPrice = COALESCE(
    (SELECT v.DeliveryPrice FROM ProductPriceVariants v
     WHERE v.ProductId = Products.Id AND v.IsActive = 1 AND CAST(v.DeliveryPrice AS REAL) > 0
     ORDER BY v.SortOrder, v.Id LIMIT 1),
    CASE WHEN CAST(TakeAwayPrice AS REAL) > 0 THEN TakeAwayPrice ELSE Price END)
WHERE CAST(DeliveryPrice AS REAL) <= 0;");
    }

    /// <summary>
    /// Down is empty, so rolling back keeps the rewritten prices.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
