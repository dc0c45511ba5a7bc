using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Client.ViewModels;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using Xunit;

namespace RestaurantPOS.Client.Tests;

/// <summary>
/// The floor designer's save and load (Configuración, TableSettingsViewModel) on the two contexts
/// the program gives it: RestaurantDbContext and LayoutDbContext, each on its own in-memory SQLite
/// database and registered transient as the program registers them.
/// TableSettingsViewModel itself can't be built or run here: its constructor starts the first load
/// and asks for the local address with a UDP connect to 8.8.8.8; every method that names
/// MessageBox (SaveChanges, DeleteTable, the load) fails as a whole when it is compiled, since
/// PresentationFramework is not on this machine, even where the MessageBox branch is not taken;
/// the add commands place items through System.Windows.Rect (WindowsBase), which fails the same
/// way; and the load and layout set-up run T-SQL (IF COL_LENGTH, IF NOT EXISTS) that SQLite
/// refuses. So the test writes what AddTableInternal/AddLayoutItem create and what SaveChanges
/// stores (tables first for their ids, then SaveLayoutAsync's visuals and decor), and reads them
/// back with LoadTablesAsync's queries in fresh contexts, as a new view model would.
/// </summary>
public sealed class FloorPlanTests : IDisposable
{
    private readonly SqliteConnection _layoutConnection = new("Data Source=:memory:");
    private readonly ClientDatabase _db;

    public FloorPlanTests()
    {
        _layoutConnection.Open();
        _db = new ClientDatabase(services => services.AddDbContext<LayoutDbContext>(
            options => options.UseSqlite(_layoutConnection),
            ServiceLifetime.Transient,
            ServiceLifetime.Transient));
    }

    public void Dispose()
    {
        _db.Dispose();
        _layoutConnection.Dispose();
    }

    private LayoutDbContext NewLayoutContext() => _db.Services.GetRequiredService<LayoutDbContext>();

    [Fact]
    public async Task RoundTableAndWallSavedInASalonComeBackForThatSalonOnly()
    {
        const string salon = "Terraza";

        // Designer: "Mesa redonda" and "Pared" in the Terraza salon, then Guardar.
        using (var context = _db.NewContext())
        using (var layout = NewLayoutContext())
        {
            layout.Database.EnsureCreated();
            var table = new Table
            {
                Name = "Mesa 1", Capacity = 4, Status = TableStatus.Free, SalonName = salon,
                XPosition = 20, YPosition = 20, Width = 120, Height = 120
            };
            context.Tables.Add(table);
            var wall = new LayoutItemViewModel(new LayoutItem
            {
                SalonName = salon, Type = LayoutItemType.Wall, XPosition = 160, YPosition = 20, Width = 120, Height = 20
            });
            // The canvas control moves and turns the wall through the item.
            wall.X = 200;
            wall.Rotation = 90;

            await context.SaveChangesAsync();
            layout.TableVisuals.Add(new TableVisual { TableId = table.Id, Shape = TableShape.Round });
            layout.LayoutItems.RemoveRange(await layout.LayoutItems.Where(i => i.SalonName == salon).ToListAsync());
            layout.LayoutItems.Add(new LayoutItem
            {
                SalonName = salon, Type = wall.ItemType, XPosition = wall.X, YPosition = wall.Y,
                Width = wall.Width, Height = wall.Height, Rotation = wall.Rotation
            });
            await layout.SaveChangesAsync();
        }

        // A new view model on the same salon, and one on Principal.
        var (tables, visuals, walls) = await LoadSalonAsync(salon);
        var loaded = Assert.Single(tables);
        Assert.Equal(("Mesa 1", 20d, 20d, 120d), (loaded.Name, loaded.XPosition, loaded.YPosition, loaded.Width));
        Assert.Equal(TableShape.Round, visuals[loaded.Id].Shape);
        var loadedWall = Assert.Single(walls);
        Assert.Equal((LayoutItemType.Wall, 200d, 20d, 120d, 20d, 90d),
            (loadedWall.ItemType, loadedWall.X, loadedWall.Y, loadedWall.Width, loadedWall.Height, loadedWall.Rotation));

        var (principalTables, _, principalItems) = await LoadSalonAsync("Principal");
        Assert.Empty(principalTables);
        Assert.Empty(principalItems);
    }

    /// <summary>LoadTablesAsync's reads for one salon, on fresh contexts.</summary>
    private async Task<(List<Table>, Dictionary<int, TableVisual>, List<LayoutItemViewModel>)> LoadSalonAsync(string salon)
    {
        using var context = _db.NewContext();
        using var layout = NewLayoutContext();
        var tables = await context.Tables
            .Where(t => t.SalonName == salon ||
                        (t.SalonName == null && salon == "Principal") ||
                        (t.SalonName == "" && salon == "Principal"))
            .ToListAsync();
        var visuals = (await layout.TableVisuals.AsNoTracking().ToListAsync()).ToDictionary(v => v.TableId, v => v);
        var items = await layout.LayoutItems
            .AsNoTracking()
            .Where(i => i.SalonName == salon ||
                        (i.SalonName == null && salon == "Principal") ||
                        (i.SalonName == "" && salon == "Principal"))
            .ToListAsync();
        return (tables, visuals, items.Select(i => new LayoutItemViewModel(i)).ToList());
    }
}
