/*
 * Queues a cash-register ticket print for an order under a request key and runs the printing in
 * the background. QueuePrintAsync gets or creates a job row through PrintDispatchJobService and
 * starts ProcessPrintAsync only when its own call inserted that row, so repeated requests with the
 * same key return the stored job without printing again. The background path marks the job
 * Processing, recalculates the order totals, and loads the order with its items, products and
 * extras. It then reads the Caja printer configuration and prints the items that are not cancelled
 * inside KdsPrintExecutionService.RunOnSta. Results are written back as Failed, Submitted or
 * Uncertain, each in a fresh scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Kds;

public static class KdsTicketPrintService
{
    public static async Task<PrintDispatchJob> QueuePrintAsync(
        int orderId,
        string requestKey,
        IServiceScopeFactory scopeFactory,
        Func<List<OrderItem>, RestaurantDbContext, Task<decimal>> calculatePromotionsDiscount)
    {
        using var scope = scopeFactory.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<RestaurantDbContext>();
        var (job, inserted) = await PrintDispatchJobService.GetOrCreateAsync(
            database,
            requestKey,
            orderId,
            "Ticket");

        // A key already used for another order or kind is rejected rather than returning that job;
        // for example, a key first used for order 12 and then sent with order 15 throws here.
        if (job.OrderId != orderId || !string.Equals(job.Kind, "Ticket", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("La clave de solicitud ya se utilizó para otro trabajo de impresión.");
        }

        // When the row was not inserted, no second print starts, so one key gets at most one print
        // attempt from this method.
        if (inserted)
        {
            // The task is not awaited. It creates its own scopes because the scope above is
            // disposed when this method returns.
            _ = Task.Run(
                () => ProcessPrintAsync(job.Id, orderId, scopeFactory, calculatePromotionsDiscount),
                CancellationToken.None);
        }

        return job;
    }

    private static async Task ProcessPrintAsync(
        Guid jobId,
        int orderId,
        IServiceScopeFactory scopeFactory,
        Func<List<OrderItem>, RestaurantDbContext, Task<decimal>> calculatePromotionsDiscount)
    {
        try
        {
            // This write uses its own scope. GetStatusAsync can later turn a Processing job that
            // is never updated again into Uncertain.
            await PrintDispatchJobService.UpdateAsync(scopeFactory, jobId, "Processing");

            using var scope = scopeFactory.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<RestaurantDbContext>();
            // Runs before the order is loaded, so the query below reads the order after the
            // recalculation.
            await KdsOrderTotalsService.RecalculateAsync(database, orderId, calculatePromotionsDiscount);

            var order = await database.Orders
                .Include(value => value.Table)
                .Include(value => value.User)
                .Include(value => value.OrderItems).ThenInclude(value => value.Product)
                .Include(value => value.OrderItems).ThenInclude(value => value.Extras).ThenInclude(value => value.Extra)
                .FirstOrDefaultAsync(value => value.Id == orderId);

            if (order == null)
            {
                await PrintDispatchJobService.UpdateAsync(scopeFactory, jobId, "Failed", error: "Orden no encontrada.");
                return;
            }

            var configuration = await database.PrinterConfigs
                .AsNoTracking()
                .FirstOrDefaultAsync(value => value.Zone == PrintZone.Caja);

            // Covers both a missing Caja configuration row and one whose printer name is blank.
            if (string.IsNullOrWhiteSpace(configuration?.PrinterName))
            {
                await PrintDispatchJobService.UpdateAsync(scopeFactory, jobId, "Failed", error: "No hay impresora de caja configurada.");
                return;
            }

            var items = order.OrderItems
                .Where(item => item.Status != ItemStatus.Cancelled)
                .ToList();
            // Captured by the lambda and set from Print's return value.
            var submitted = false;

            KdsPrintExecutionService.RunOnSta(() =>
            {
                submitted = new TicketPrintService().Print(new TicketPrintRequest(
                    order,
                    items,
                    order.Total,
                    0,
                    0,
                    null,
                    "Ticket",
                    configuration.PrinterName,
                    configuration.PaperWidth,
                    configuration.CutMode,
                    null,
                    DateTime.Now));
            });

            // A false result from Print is recorded as Uncertain rather than Failed, since the
            // output was not confirmed.
            await PrintDispatchJobService.UpdateAsync(
                scopeFactory,
                jobId,
                submitted ? "Submitted" : "Uncertain",
                error: submitted
                    ? null
                    : "No se confirmó la salida. Revisa la cola antes de solicitar otra copia.");
        }
        catch (Exception exception)
        {
            // An exception from any step above, including the database reads, is also recorded as
            // Uncertain, with its message appended to the error.
            await PrintDispatchJobService.UpdateAsync(
                scopeFactory,
                jobId,
                "Uncertain",
                error: "Windows no confirmó si el ticket salió. Revisa la impresora antes de solicitar otra copia. " + exception.Message);
        }
    }

}
