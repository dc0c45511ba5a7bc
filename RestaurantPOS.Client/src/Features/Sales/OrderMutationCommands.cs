/*
 * Two immutable records carry an order item change's success flag, the affected item (which may be
 * null), and one extra flag.
 */
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Features.Sales;

public sealed record OrderItemMutationResult(
    bool Success,
    OrderItem? Item,
    bool WasMerged);

public sealed record OrderItemCancellationResult(
    bool Success,
    OrderItem? Item,
    bool WasSentToPreparation);
