/*
 * Kinds of cash drawer movement, with explicit numbers so each member's stored value does not
 * depend on declaration order.
 */
namespace RestaurantPOS.Core.Models;

public enum CashDrawerMovementType
{
    Opening = 0,
    Deposit = 1,
    Withdrawal = 2,
    Adjustment = 3
}
