/*
 * Manages tables: create, read, update and delete, plus shape and an occupancy flag. Merging
 * gathers a collection of table ids under a main table, and unmerging takes only that main table's
 * id.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface ITableService
{
    Task<Table?> GetByIdAsync(Guid id);
    Task<IEnumerable<Table>> GetByRestaurantIdAsync(Guid restaurantId);
    Task CreateAsync(Table table);
    Task DeleteAsync(Guid tableId); 
    Task SetShapeAsync(Guid tableId, TableShape shape);
    Task UpdateAsync(Table table);
    Task UpdateStatusAsync(Guid tableId, bool isOccupied);
    Task MergeTablesAsync(Guid mainTableId, IReadOnlyCollection<Guid> tableIds);
    Task UnmergeTablesAsync(Guid mainTableId);
}
