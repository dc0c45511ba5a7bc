/*
 * Declares table operations: lookup, create, update, delete, floor-plan shape, occupancy status,
 * and merging several tables under one main table.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface ITableService
{
    Task<Table?> GetByIdAsync(Guid id);
    Task<IEnumerable<Table>> GetByRestaurantIdAsync(Guid restaurantId);
    Task CreateAsync(Table table);
    Task DeleteAsync(Guid tableId);

    /// <summary>Sets a table's floor-plan shape.</summary>
    Task SetShapeAsync(Guid tableId, TableShape shape);
    Task UpdateAsync(Table table);
    Task UpdateStatusAsync(Guid tableId, bool isOccupied);
    Task MergeTablesAsync(Guid mainTableId, IReadOnlyCollection<Guid> tableIds);
    /// <summary>
    /// Takes only the main table's id, the same id given as mainTableId to MergeTablesAsync.
    /// </summary>
    Task UnmergeTablesAsync(Guid mainTableId);
}
