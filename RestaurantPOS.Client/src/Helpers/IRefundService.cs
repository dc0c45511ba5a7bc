/*
 * Separates voids from refunds and lists refundable items for an order. Refunds either selected
 * items or a whole order, each recorded with an authorizing user id and a reason.
 */
namespace RestaurantPOS.Client.Helpers;

public enum RefundKind
{
    Void,
    Refund
}

public interface IRefundService
{
    Task EnsureSchemaAsync();
    Task<List<RefundableItem>> GetRefundableItemsAsync(int orderId);
    Task<RefundResult> RefundItemsAsync(int orderId, IReadOnlyCollection<RefundItemRequest> items, int authorizedByUserId, string reason);
    Task<RefundResult> RefundFullOrderAsync(int orderId, int authorizedByUserId, string reason);
}
