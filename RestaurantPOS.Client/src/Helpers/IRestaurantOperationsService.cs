/*
 * Covers back-office operations: reservations, suppliers, purchase orders with their items and
 * receiving, external orders, the audit log, per-order table details and operational metrics over
 * a date range. Most write methods take the acting user's id and name along with the data.
 * Purchase orders are created first, which returns an id. Items are then added to that id, and the
 * order is finally received.
 */
namespace RestaurantPOS.Client.Helpers;

public interface IRestaurantOperationsService
{
    Task EnsureSchemaAsync();
    Task<List<ReservationRow>> GetReservationsAsync();
    /// <summary>
    /// A nullable id and a nullable tableId allow a reservation without a stored id and without an
    /// assigned table.
    /// </summary>
    Task<int> SaveReservationAsync(int? id, DateTime reservedFor, string customerName, string phone, int guests, int? tableId, string notes, int userId, string userName);
    Task<List<SupplierRow>> GetSuppliersAsync();
    Task<int> SaveSupplierAsync(string name, string contact, string phone, string email, int userId, string userName);
    Task<List<PurchaseOrderRow>> GetPurchaseOrdersAsync();
    Task<List<PurchaseOrderItemRow>> GetPurchaseOrderItemsAsync(int purchaseOrderId);
    Task<List<InventoryOptionRow>> GetInventoryOptionsAsync();
    Task<int> CreatePurchaseOrderAsync(int supplierId, decimal total, string notes, int userId, string userName);
    Task AddPurchaseOrderItemAsync(int purchaseOrderId, int inventoryItemId, int purchaseUnitId, decimal quantity, decimal unitCost, int userId, string userName);
    Task ReceivePurchaseOrderAsync(int purchaseOrderId, int userId, string userName);
    Task<List<ExternalOrderRow>> GetExternalOrdersAsync();
    Task<int> CreateExternalOrderAsync(string channel, string reference, string customer, string phone, decimal total, string notes, int userId, string userName);
    Task UpdateExternalOrderStatusAsync(int id, string status, int userId, string userName);
    Task<List<AuditRow>> GetAuditAsync(DateTime from, DateTime to);
    /// <summary>
    /// The result is nullable, so callers must handle an order that has no table operation row.
    /// </summary>
    Task<TableOperationRow?> GetTableOperationAsync(int orderId);
    Task SaveTableOperationAsync(int orderId, int guests, string stage, string channel, string customer, string reference, int userId, string userName);
    Task<OperationalMetricRow> GetOperationalMetricsAsync(DateTime from, DateTime to);
    /// <summary>
    /// userId is nullable, so an audit entry can be recorded without a numeric user id.
    /// </summary>
    Task AuditAsync(string entity, string action, string entityId, int? userId, string userName, string details);
}
