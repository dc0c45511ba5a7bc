/*
 * Opens the cash drawer through the printer configured for the Caja print zone, turning a missing
 * configuration or a printer failure into a CashDrawerResult with a user-facing message rather
 * than an exception.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Helpers;

public sealed record CashDrawerResult(bool Success, string Message);

public sealed class CashDrawerService : ICashDrawerService
{
    private readonly RestaurantDbContext _context;

    public CashDrawerService(RestaurantDbContext context)
    {
        _context = context;
    }

    public async Task<CashDrawerResult> OpenAsync()
    {
        var receiptConfiguration = await _context.PrinterConfigs
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Zone == PrintZone.Caja);

        // A blank printer name is treated the same as no configuration row.
        if (receiptConfiguration is null || string.IsNullOrWhiteSpace(receiptConfiguration.PrinterName))
        {
            return new CashDrawerResult(false,
                "Configura una impresora en Configuración > Impresoras > Caja.");
        }

        // On failure the message from RawPrinter is passed through unchanged.
        return RawPrinter.TryOpenCashDrawer(receiptConfiguration.PrinterName, out var message)
            ? new CashDrawerResult(true, "Cajón abierto.")
            : new CashDrawerResult(false, message);
    }
}
