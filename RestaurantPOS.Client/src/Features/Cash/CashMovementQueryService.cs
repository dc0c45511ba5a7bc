/*
 * Reads the deposits, withdrawals and adjustments recorded against one cash register, oldest
 * first, as untracked entities for a cash cut.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Cash;

public static class CashMovementQueryService
{
    public static Task<List<CashDrawerMovement>> LoadForCashCutAsync(RestaurantDbContext context, int cashRegisterId)
    {
        return context.CashDrawerMovements
            .AsNoTracking()
            .Where(movement => movement.CashRegisterId == cashRegisterId)
            .Where(movement => movement.Type == CashDrawerMovementType.Deposit
                            || movement.Type == CashDrawerMovementType.Withdrawal
                            || movement.Type == CashDrawerMovementType.Adjustment)
            .OrderBy(movement => movement.CreatedAt)
            .ToListAsync();
    }
}
