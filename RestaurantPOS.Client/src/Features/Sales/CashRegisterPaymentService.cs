using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Sales;

/// <summary>
/// Books a payment to the shift open at the terminal that takes it. Nothing is saved here; the
/// caller saves the payment together with the link.
/// </summary>
public sealed class CashRegisterPaymentService
{
    private readonly RestaurantDbContext _context;

    public CashRegisterPaymentService(RestaurantDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Links the payment to the newest open shift of the terminal (matched by id or code, as
    /// OpenShiftQueryService does); false when the terminal has no open shift.
    /// </summary>
    public async Task<bool> ApplyToOpenRegisterAsync(Payment payment, Terminal terminal, CancellationToken cancellationToken = default)
    {
        var registerId = await _context.CashRegisters
            .AsNoTracking()
            .Where(register => register.ClosedAt == null
                && (terminal.Id > 0
                    ? register.TerminalId == terminal.Id || register.TerminalCodeSnapshot == terminal.Code
                    : register.TerminalCodeSnapshot == terminal.Code))
            .OrderByDescending(register => register.OpenedAt)
            .Select(register => (int?)register.Id)
            .FirstOrDefaultAsync(cancellationToken);

        if (registerId is null)
        {
            return false;
        }

        payment.CashRegisterId = registerId;
        return true;
    }
}
