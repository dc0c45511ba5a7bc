/*
 * Holds the inputs for recording a sale payment, hands a payment and terminal to the cash register
 * service before saving the database context, and groups what preparation dispatch needs into one
 * value. Both persistence methods share one context, so saving also commits any other changes it
 * tracks.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using TerminalModel = RestaurantPOS.Core.Models.Terminal;

namespace RestaurantPOS.Client.Features.Sales
{
    /// <summary>
    /// Order and OrderId default to null, so a request can be built without an order.
    /// </summary>
    public sealed record SalesPaymentRequest(
        Guid OperationId,
        int? CashierUserId,
        TerminalModel Terminal,
        int LocalFolioNumber,
        string LocalFolioText,
        string PaymentMethod,
        decimal Amount,
        decimal CashAmount,
        decimal CardAmount,
        decimal TransferAmount,
        string ReferenceFolio,
        decimal Tip,
        DateTime CreatedAt,
        Order? Order = null,
        int? OrderId = null);

    public sealed class SalesPaymentPersistenceService
    {
        private readonly RestaurantDbContext _context;
        private readonly CashRegisterPaymentService _cashRegisterPaymentService;

        public SalesPaymentPersistenceService(RestaurantDbContext context, CashRegisterPaymentService cashRegisterPaymentService)
        {
            _context = context;
            _cashRegisterPaymentService = cashRegisterPaymentService;
        }

        /// <summary>
        /// The register service's result is ignored here, so the context is saved even when the
        /// payment was not applied.
        /// </summary>
        public async Task PersistAsync(Payment payment, TerminalModel terminal, CancellationToken cancellationToken = default)
        {
            await _cashRegisterPaymentService.ApplyToOpenRegisterAsync(payment, terminal, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// On false nothing is saved, and any tracked changes stay pending on the shared context
        /// for the caller.
        /// </summary>
        public async Task<bool> TryApplyToRegisterAsync(Payment payment, TerminalModel terminal, CancellationToken cancellationToken = default)
        {
            var applied = await _cashRegisterPaymentService.ApplyToOpenRegisterAsync(payment, terminal, cancellationToken);
            if (!applied)
                return false;

            await _context.SaveChangesAsync(cancellationToken);
            return true;
        }
    }

    /// <summary>
    /// The Func members let the caller supply counter-reference, takeaway-number,
    /// kitchen-notification and print-order logic.
    /// </summary>
    public sealed record SalesPreparationDispatchContext(
        RestaurantDbContext Context,
        IPrinterService PrinterService,
        OperationSettingsService OperationSettingsService,
        Func<int, Task> NotifyKdsAsync,
        Func<Task> EnsureCounterCustomerReferenceAsync,
        Func<Order, Task<int?>> ComputeTakeawayOrderNumberAsync,
        Func<int, Task<string?>> GetCounterCustomerReferenceAsync,
        Func<Order, int?, string?, Order> BuildPreparationPrintOrder);
}
