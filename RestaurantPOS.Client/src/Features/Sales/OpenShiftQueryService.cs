using System.Linq;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Sales;

/// <summary>
/// Verifies whether the current terminal has at least one active fiscal shift, regardless of which cashier opened it.
/// </summary>
public sealed class OpenShiftQueryService
{
    private readonly RestaurantDbContext _context;

    public OpenShiftQueryService(RestaurantDbContext context)
    {
        _context = context;
    }

    public Task<bool> HasOpenShiftAsync(
        Terminal terminal,
        CancellationToken cancellationToken = default)
    {
        // A terminal with no saved Id (zero or less) is matched only by its code snapshot;
        // otherwise a shift opened under either its Id or its code counts as open.
        return _context.CashRegisters
            .AsNoTracking()
            .AnyAsync(
                register => register.ClosedAt == null
                    && (terminal.Id > 0
                        ? register.TerminalId == terminal.Id
                            || register.TerminalCodeSnapshot == terminal.Code
                        : register.TerminalCodeSnapshot == terminal.Code),
                cancellationToken);
    }
}
