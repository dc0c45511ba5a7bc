/*
 * Manages restaurant tables through the EF Core context: reads that skip soft-deleted rows,
 * validated create and edit, soft deletion, occupancy changes, and grouping tables under a main
 * table. Each write checks a permission and the table's restaurant through the authorization
 * service, then checks current database state before one SaveChangesAsync. Merging points each
 * secondary table's MergedIntoTableId at the main table and marks it occupied, and unmerging
 * clears those links. Delete refuses grouped, occupied or busy tables, and edit refuses tables
 * with an open order.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public class TableService : ITableService
{
    /// <summary>
    /// Shared by all methods; changes to rows loaded with tracking are persisted by the
    /// SaveChangesAsync call at the end of each write.
    /// </summary>
    private readonly AppDbContext _context;
    private readonly IAuthorizationService _authorization;

    public TableService(AppDbContext context, IAuthorizationService authorization)
    {
        _context = context;
        _authorization = authorization;
    }

    /// <summary>
    /// Missing and soft-deleted rows both yield null, and the restaurant check runs only when a row
    /// is found, because the restaurant is known only from that row.
    /// </summary>
    public async Task<Table?> GetByIdAsync(Guid id)
    {
        var table = await _context.Tables
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == id && !t.IsDeleted);

        if (table is not null)
        {
            _authorization.RequireRestaurant(table.RestaurantId);
        }

        return table;
    }

    /// <summary>
    /// Read-only list of live tables, sorted by TableNumber, for one restaurant after its access
    /// check.
    /// </summary>
    public async Task<IEnumerable<Table>> GetByRestaurantIdAsync(Guid restaurantId)
    {
        _authorization.RequireRestaurant(restaurantId);

        return await _context.Tables
            .AsNoTracking()
            .Where(t => t.RestaurantId == restaurantId && !t.IsDeleted)
            .OrderBy(t => t.TableNumber)
            .ToListAsync();
    }

    public async Task SetShapeAsync(Guid tableId, TableShape shape)
    {
        _authorization.RequirePermission(AppPermission.ManageSettings);
        // Rejects integers cast to TableShape that match no named member, for example
        // (TableShape)99.
        if (!Enum.IsDefined(shape))
        {
            throw new ArgumentOutOfRangeException(nameof(shape));
        }

        var table = await _context.Tables
            .SingleOrDefaultAsync(t => t.Id == tableId && !t.IsDeleted)
            ?? throw new InvalidOperationException("Table was not found.");

        // The permission check runs before the lookup, but the restaurant check must wait until
        // the row reveals its RestaurantId.
        _authorization.RequireRestaurant(table.RestaurantId);
        table.Shape = shape;
        await _context.SaveChangesAsync();
    }

    public async Task DeleteAsync(Guid tableId)
    {
        _authorization.RequirePermission(AppPermission.ManageSettings);
        var table = await _context.Tables.SingleOrDefaultAsync(t => t.Id == tableId && !t.IsDeleted)
            ?? throw new InvalidOperationException("Table was not found.");
        _authorization.RequireRestaurant(table.RestaurantId);

        // A table is locked when it is occupied, is a secondary in a group, is the main table of a
        // group (another row points at it), or has an open order. The conditions short-circuit, so
        // the two queries run only when the cheaper checks pass.
        var isOperationallyLocked = table.IsOccupied ||
                                    table.MergedIntoTableId.HasValue ||
                                    await _context.Tables.AnyAsync(t => t.MergedIntoTableId == tableId) ||
                                    await _context.Orders.AnyAsync(o => o.TableId == tableId && o.Status == OrderStatus.Open);
        if (isOperationallyLocked)
        {
            throw new InvalidOperationException("An occupied or merged table cannot be deleted.");
        }

        var now = DateTime.Now;
        // A reservation blocks deletion while its end time, ReservationDateTime plus
        // DurationMinutes, is still ahead. Example: 19:00 with 90 minutes ends at 20:30, so a
        // delete at 20:00 fails.
        var hasUpcomingReservation = await _context.Reservations.AnyAsync(r =>
            r.TableId == tableId &&
            (r.Status == ReservationStatus.Confirmed || r.Status == ReservationStatus.Confirmed) &&
            r.ReservationDateTime.AddMinutes(r.DurationMinutes) > now);
        if (hasUpcomingReservation)
        {
            throw new InvalidOperationException("This table has an upcoming or active reservation.");
        }

        // Soft delete: the row stays for history, and every query here filters on IsDeleted.
        table.IsDeleted = true;
        await _context.SaveChangesAsync();
    }

    public async Task CreateAsync(Table table)
    {
        _authorization.RequirePermission(AppPermission.ManageSettings);
        _authorization.RequireRestaurant(table.RestaurantId);
        // Validation covers the fields and number uniqueness before the row is added.
        await ValidateTableAsync(table);

        await _context.Tables.AddAsync(table);
        await _context.SaveChangesAsync();
    }

    public async Task UpdateAsync(Table table)
    {
        _authorization.RequirePermission(AppPermission.ManageSettings);
        _authorization.RequireRestaurant(table.RestaurantId);
        // Validation runs on the incoming values; its uniqueness check skips this table's own Id,
        // so keeping the same number passes.
        await ValidateTableAsync(table);

        var existingTable = await _context.Tables.FirstOrDefaultAsync(t => t.Id == table.Id);
        if (existingTable is null || existingTable.IsDeleted)
        {
            throw new InvalidOperationException("Table was not found.");
        }

        if (existingTable.RestaurantId != table.RestaurantId)
        {
            throw new InvalidOperationException("A table cannot be moved to another restaurant.");
        }

        var hasOpenOrder = await _context.Orders.AnyAsync(order =>
            order.TableId == existingTable.Id &&
            order.RestaurantId == existingTable.RestaurantId &&
            order.Status == OrderStatus.Open);
        if (hasOpenOrder)
        {
            throw new InvalidOperationException("An occupied table cannot be edited. Complete or cancel its order first.");
        }

        // Only number and capacity are copied onto the tracked row; other incoming fields, such as
        // Shape, are not applied here.
        existingTable.TableNumber = table.TableNumber;
        existingTable.Capacity = table.Capacity;

        await _context.SaveChangesAsync();
    }

    public async Task UpdateStatusAsync(Guid tableId, bool isOccupied)
    {
        var table = await _context.Tables.FirstOrDefaultAsync(t => t.Id == tableId);
        if (table is null)
        {
            throw new InvalidOperationException("Table was not found.");
        }

        _authorization.RequireRestaurant(table.RestaurantId);
        table.IsOccupied = isOccupied;
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Needs ManageOrders rather than ManageSettings, because grouping is a service action.
    /// </summary>
    public async Task MergeTablesAsync(Guid mainTableId, IReadOnlyCollection<Guid> tableIds)
    {
        _authorization.RequirePermission(AppPermission.ManageOrders);
        ArgumentNullException.ThrowIfNull(tableIds);
        // Detaching tracked tables makes the following queries load fresh database values instead
        // of returning earlier tracked instances unchanged.
        foreach (var entry in _context.ChangeTracker.Entries<Table>().ToList())
        {
            entry.State = EntityState.Detached;
        }

        // The main Id is added to the list, empty Guids dropped and duplicates removed. Example:
        // tableIds [A, B, A] with main A gives [A, B], which passes the minimum of two.
        var requestedIds = tableIds
            .Append(mainTableId)
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();

        if (requestedIds.Count < 2)
        {
            throw new InvalidOperationException("At least two tables are required for a merge.");
        }

        var tables = await _context.Tables
            .Where(table => requestedIds.Contains(table.Id) && !table.IsDeleted)
            .ToListAsync();

        // A count mismatch means some Id matched no live row, either unknown or soft-deleted.
        if (tables.Count != requestedIds.Count)
        {
            throw new InvalidOperationException("One or more selected tables were not found.");
        }

        // A non-empty mainTableId was put into requestedIds, so after the count check its row is
        // among the loaded tables.
        var mainTable = tables.First(table => table.Id == mainTableId);
        _authorization.RequireRestaurant(mainTable.RestaurantId);

        if (tables.Any(table => table.RestaurantId != mainTable.RestaurantId))
        {
            throw new InvalidOperationException("Tables from different restaurants cannot be merged.");
        }

        if (tables.Any(table => table.MergedIntoTableId != null))
        {
            throw new InvalidOperationException("One or more selected tables are already merged.");
        }

        var selectedIds = tables.Select(table => table.Id).ToList();
        // Rejects any selected table that already leads a group, so groups never nest or overlap.
        var selectedTableAlreadyBelongsToGroup = await _context.Tables.AnyAsync(table =>
            table.MergedIntoTableId != null && selectedIds.Contains(table.MergedIntoTableId.Value));
        if (selectedTableAlreadyBelongsToGroup)
        {
            throw new InvalidOperationException("One or more selected tables already belong to a merged group.");
        }

        var secondaryIds = tables
            .Where(table => table.Id != mainTableId)
            .Select(table => table.Id)
            .ToList();

        // Only secondary tables are checked; the main table may keep its open order, which then
        // serves the whole group.
        var hasOpenOrder = await _context.Orders.AnyAsync(order =>
            order.RestaurantId == mainTable.RestaurantId &&
            order.Status == OrderStatus.Open &&
            order.TableId != null &&
            secondaryIds.Contains(order.TableId.Value));

        if (hasOpenOrder)
        {
            throw new InvalidOperationException("A secondary table has an open order. Use that table as the main table or complete its order first.");
        }

        foreach (var table in tables)
        {
            if (table.Id == mainTableId)
            {
                table.MergedIntoTableId = null;
                continue;
            }

            table.MergedIntoTableId = mainTableId;
            // Secondaries are marked occupied; the main table's occupancy is left as it was.
            table.IsOccupied = true;
        }

        await _context.SaveChangesAsync();
    }

    public async Task UnmergeTablesAsync(Guid mainTableId)
    {
        _authorization.RequirePermission(AppPermission.ManageOrders);
        foreach (var entry in _context.ChangeTracker.Entries<Table>().ToList())
        {
            entry.State = EntityState.Detached;
        }

        var mainTable = await _context.Tables.FirstOrDefaultAsync(table => table.Id == mainTableId);
        if (mainTable is null)
        {
            throw new InvalidOperationException("The main table was not found.");
        }

        _authorization.RequireRestaurant(mainTable.RestaurantId);
        // Only rows pointing at this main table in the same restaurant are released; an empty
        // result still saves without changes.
        var secondaryTables = await _context.Tables
            .Where(table => table.RestaurantId == mainTable.RestaurantId && table.MergedIntoTableId == mainTableId)
            .ToListAsync();

        foreach (var table in secondaryTables)
        {
            table.MergedIntoTableId = null;
            // Released secondaries become free, and the main table's own occupancy is not touched.
            table.IsOccupied = false;
        }

        await _context.SaveChangesAsync();
    }

    private async Task ValidateTableAsync(Table? table)
    {
        if (table is null)
        {
            throw new ArgumentNullException(nameof(table));
        }

        if (table.TableNumber <= 0)
        {
            throw new InvalidOperationException("Table number must be greater than zero.");
        }

        if (table.Capacity <= 0)
        {
            throw new InvalidOperationException("Table capacity must be greater than zero.");
        }

        if (table.RestaurantId == Guid.Empty)
        {
            throw new InvalidOperationException("Restaurant is required.");
        }

        // The restaurant must exist and be active, not just be a non-empty Id.
        var restaurantExists = await _context.Restaurants.AnyAsync(r => r.Id == table.RestaurantId && r.IsActive);

        if (!restaurantExists)
        {
            throw new InvalidOperationException("Restaurant was not found.");
        }

        // Numbers must be unique among live tables of one restaurant, so a soft-deleted table's
        // number can be reused.
        var tableNumberExists = await _context.Tables.AnyAsync(t =>
            t.RestaurantId == table.RestaurantId &&
            t.TableNumber == table.TableNumber &&
            !t.IsDeleted &&
            t.Id != table.Id);

        if (tableNumberExists)
        {
            throw new InvalidOperationException("A table with this number already exists.");
        }
    }
}
