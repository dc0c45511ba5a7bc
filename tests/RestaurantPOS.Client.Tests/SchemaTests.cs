using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using RestaurantPOS.Core.Models;
using Xunit;

namespace RestaurantPOS.Client.Tests;

public class SchemaTests
{
    [Fact]
    public void StartupFindsTheClientMigrationsInOrder()
    {
        using var db = new ClientDatabase();
        using var context = db.NewContext();

        // App.xaml.cs applies these one by one; a migration EF cannot find is never applied.
        Assert.Equal(
        [
            "20261010120000_AddCategoryColor",
            "20261010153000_UpdateCategoryPurpleTone",
            "20261012120000_AddProductGlobalId",
            "20261012123000_AddCatalogGlobalIds",
            "20261014090000_AddBarAccountsAndJoinedTables",
            "20261015090000_AddCashierColumns"
        ], context.Database.GetMigrations());
    }

    [Fact]
    public void ProductExtraTablesHaveTheColumnsTheStartupScriptCreates()
    {
        using var db = new ClientDatabase();
        using var context = db.NewContext();

        // The startup schema check fails on any model column the database lacks; App.xaml.cs
        // creates these two tables with one ProductId each.
        Assert.Equal(["ExtraId", "Id", "ProductId"], Columns(context, typeof(ProductExtra)));
        Assert.Equal(["ExtraGroupId", "Id", "ProductId"], Columns(context, typeof(ProductExtraGroup)));
    }

    private static IEnumerable<string> Columns(DbContext context, Type entity)
    {
        var type = context.Model.FindEntityType(entity)!;
        var table = StoreObjectIdentifier.Table(type.GetTableName()!);
        return type.GetProperties().Select(property => property.GetColumnName(table)!).Order();
    }
}
