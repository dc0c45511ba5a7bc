using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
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
            "20261001000000_InitialCreate",
            "20261010120000_AddCategoryColor",
            "20261010153000_UpdateCategoryPurpleTone",
            "20261012120000_AddProductGlobalId",
            "20261012123000_AddCatalogGlobalIds",
            "20261014090000_AddBarAccountsAndJoinedTables",
            "20261015090000_AddCashierColumns"
        ], context.Database.GetMigrations());
    }

    [Fact]
    public void MigratingAnEmptySqlServerDatabaseCreatesEveryTableBeforeAlteringIt()
    {
        // The program's provider and options; the script is made without opening the connection.
        var options = new DbContextOptionsBuilder<RestaurantDbContext>()
            .UseSqlServer("Server=.\\SQLEXPRESS;Database=RestaurantPOS;Trusted_Connection=True;TrustServerCertificate=True", sql => sql.UseCompatibilityLevel(120))
            .Options;
        using var context = new RestaurantDbContext(options);

        // What Migrate() runs on a new station's empty database, first migration to last.
        var script = context.GetService<IMigrator>().GenerateScript();

        var created = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match statement in Regex.Matches(script,
            @"(CREATE TABLE|ALTER TABLE|CREATE (?:UNIQUE )?INDEX \[?\w+\]? ON) (?:\[?dbo\]?\.)?\[?(\w+)\]?([^;]*)"))
        {
            var (kind, table, rest) = (statement.Groups[1].Value, statement.Groups[2].Value, statement.Groups[3].Value);
            if (kind == "CREATE TABLE")
            {
                created.TryAdd(table, rest);
                continue;
            }

            Assert.True(created.ContainsKey(table), $"{kind} {table} runs before {table} is created");
            // A later migration's unguarded ADD fails on a column the table was created with.
            var added = Regex.Match(rest, @"^ ADD \[(\w+)\]");
            Assert.False(added.Success && created[table].Contains($"[{added.Groups[1].Value}]"), $"{table}.{added.Groups[1].Value} is added twice");
        }

        Assert.Empty(context.Model.GetEntityTypes().Select(type => type.GetTableName()!).Except(created.Keys, StringComparer.OrdinalIgnoreCase));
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
