/*
 * Registers the HTTP endpoints that phones and kitchen screens use to change order items, send
 * preparation tickets, read an order's current state and take payment. Most handlers load or
 * change data through RestaurantDbContext and recalculate totals with the
 * calculatePromotionsDiscount delegate that the caller supplies. They then broadcast SignalR
 * events to every PosHub client so other screens can refresh. Print requests are tied to an
 * Idempotency-Key header that is stored on a PrintDispatchJob, so a retried request gets the
 * recorded job back instead of printing again. Clients then poll /api/print-jobs for that job's
 * status. The Map* methods share no state beyond the injected services and must be called on the
 * WebApplication before it starts serving.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.KDS;
using RestaurantPOS.Client.Realtime;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using System.Collections.Generic;

namespace RestaurantPOS.Client.Features.Kds;

/// <summary>
/// Static holder for route-registration methods; each Map* method adds one group of routes, and the
/// startup code chooses which groups to map.
/// </summary>
public static class KdsOrderActionEndpoints
{
    /// <summary>
    /// Maps item removal, marking an item served, ticket printing and the two print-status routes.
    /// The discount delegate is captured by the route lambdas and passed to each service call that
    /// recalculates totals.
    /// </summary>
    public static void MapStateActions(WebApplication app, Func<List<RestaurantPOS.Core.Models.OrderItem>, RestaurantDbContext, Task<decimal>> calculatePromotionsDiscount)
    {
        app.MapDelete("/api/orders/{orderId:int}/items/{itemId:int}", async (
            int orderId,
            int itemId,
            RestaurantDbContext database,
            IKdsNotifier notifier,
            IHubContext<PosHub> hub) =>
        {
            // A null result is the only signal that the order or item was not found. Otherwise the
            // result carries the order's recalculated subtotal, tax and total.
            var result = await KdsOrderItemStateService.RemoveAsync(database, orderId, itemId, calculatePromotionsDiscount);
            if (result == null)
            {
                return Results.NotFound();
            }

            // The local KDS notifier is told first, and then every hub client gets the removal
            // followed by the new totals, so a screen never shows totals that still include the
            // removed item.
            await notifier.NotifyOrderRemoved(itemId);
            await hub.Clients.All.SendAsync("OrderItemRemoved", new KdsOrderItemRemovedEventDto
            {
                OrderId = orderId,
                OrderItemId = itemId
            });
            // Totals come straight from the service result, so no second database read is needed
            // here.
            await hub.Clients.All.SendAsync("OrderTotalsUpdated", new KdsOrderTotalsEventDto
            {
                OrderId = result.OrderId,
                Subtotal = result.Subtotal,
                Tax = result.Tax,
                Total = result.Total
            });

            return Results.Ok();
        });

        app.MapPost("/api/orders/{orderId:int}/items/{itemId:int}/served", async (
            int orderId,
            int itemId,
            RestaurantDbContext database,
            IKdsNotifier notifier,
            IHubContext<PosHub> hub) =>
        {
            // Same contract as removal: null means not found, and otherwise the result holds the
            // recalculated totals broadcast below.
            var result = await KdsOrderItemStateService.MarkServedAsync(database, orderId, itemId, calculatePromotionsDiscount);
            if (result == null)
            {
                return Results.NotFound();
            }

            // Two different enums are in play: the KDS notifier takes OrderState.Served, while hub
            // clients receive ItemStatus.Served as its integer value.
            await notifier.NotifyOrderStateChanged(itemId, OrderState.Served);
            await hub.Clients.All.SendAsync("OrderItemUpdated", new KdsOrderItemUpdatedEventDto
            {
                OrderId = orderId,
                OrderItemId = itemId,
                Status = (int)ItemStatus.Served
            });
            await hub.Clients.All.SendAsync("OrderTotalsUpdated", new KdsOrderTotalsEventDto
            {
                OrderId = result.OrderId,
                Subtotal = result.Subtotal,
                Tax = result.Tax,
                Total = result.Total
            });

            return Results.Ok();
        });

        app.MapPost("/api/orders/{orderId:int}/print-ticket", async (
            int orderId,
            HttpRequest request,
            MobileWaiterPermissionsService mobilePermissionsService,
            IServiceScopeFactory scopeFactory) =>
        {
            // The permission check runs before the header is read or anything is queued, so a
            // disallowed phone gets 403 with no side effects.
            if (!mobilePermissionsService.GetSettings().CanPrintTicket)
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            // A missing header reads as an empty string, which is replaced by a fresh 32-character
            // GUID. Such a request can never match a retry, so only clients that send their own
            // key get de-duplication.
            var requestKey = request.Headers["Idempotency-Key"].ToString().Trim();
            if (string.IsNullOrWhiteSpace(requestKey))
            {
                requestKey = Guid.NewGuid().ToString("N");
            }

            // Keys longer than 100 characters are rejected; a 101-character key gets 400. A
            // generated GUID (32 characters) always passes this check.
            if (requestKey.Length > 100)
            {
                return Results.BadRequest(new KdsApiMessageResponseDto { Message = "Clave de solicitud demasiado larga." });
            }

            try
            {
                // Queuing is handed the scope factory rather than the request's context. An
                // InvalidOperationException raised while queuing is reported as 409 with its
                // message.
                var job = await KdsTicketPrintService.QueuePrintAsync(orderId, requestKey, scopeFactory, calculatePromotionsDiscount);
                // 202 Accepted points the client at the status route. The key is URL-escaped
                // because it is arbitrary client text.
                return Results.Accepted($"/api/print-jobs/{Uri.EscapeDataString(requestKey)}", new KdsPrintDispatchReceiptResponseDto
                {
                    JobId = job.Id,
                    RequestKey = job.RequestKey,
                    OrderId = job.OrderId,
                    Kind = job.Kind,
                    Status = job.Status,
                    UpdatedAt = job.UpdatedAt
                });
            }
            catch (InvalidOperationException exception)
            {
                return Results.Conflict(new KdsApiMessageResponseDto { Message = exception.Message });
            }
        });

        app.MapGet("/api/print-jobs/{requestKey}", async (
            string requestKey,
            RestaurantDbContext database,
            OperationSettingsService operationSettings) =>
        {
            var settings = operationSettings.GetSettings();
            // The configured stale-after minutes are passed through to the status lookup; an
            // unknown key gives 404.
            var response = await PrintDispatchJobService.GetStatusAsync(database, requestKey, settings.PrintJobStaleAfterMinutes);
            return response == null ? Results.NotFound() : Results.Json(response);
        });

        app.MapGet("/api/print-dispatch-policy", (OperationSettingsService operationSettings) =>
        {
            var settings = operationSettings.GetSettings();
            // Both values are clamped before being sent. For example, an interval of 100 ms
            // becomes 250 and 0 attempts becomes 1. At the upper bounds, 10000 ms × 60 attempts is
            // a polling window of at most ten minutes.
            return Results.Json(new KdsPrintPolicyResponseDto
            {
                PollIntervalMs = Math.Clamp(settings.PrintStatusPollIntervalMs, 250, 10000),
                PollAttempts = Math.Clamp(settings.PrintStatusPollAttempts, 1, 60)
            });
        });

    }

    /// <summary>
    /// Maps the route that sends every pending item of an order to its preparation printers,
    /// recording the attempt as a PrintDispatchJob of kind "Preparation".
    /// </summary>
    public static void MapPreparationAction(WebApplication app)
    {
        app.MapPost("/api/orders/{orderId:int}/send", async (
            int orderId,
            HttpRequest request,
            RestaurantDbContext database,
            IPrinterService printer,
            IKdsNotifier notifier,
            OperationSettingsService operationSettingsService,
            IServiceScopeFactory scopeFactory) =>
        {
            // Same key handling as print-ticket: a blank header gets a generated GUID, and keys
            // over 100 characters are refused.
            var requestKey = request.Headers["Idempotency-Key"].ToString().Trim();
            if (string.IsNullOrWhiteSpace(requestKey))
            {
                requestKey = Guid.NewGuid().ToString("N");
            }

            if (requestKey.Length > 100)
            {
                return Results.BadRequest(new KdsApiMessageResponseDto { Message = "Clave de solicitud demasiado larga." });
            }

            // Declared outside the try so the later catch blocks can still report the job's id and
            // kind.
            PrintDispatchJob job;
            bool isNew;
            // Creating or finding the job happens before anything is printed. A failure here
            // returns a problem response and leaves no job to update.
            try
            {
                (job, isNew) = await PrintDispatchJobService.GetOrCreateAsync(database, requestKey, orderId, "Preparation");
            }
            catch (Exception exception)
            {
                return Results.Problem($"No se pudo registrar el envío de la comanda: {exception.Message}");
            }

            // A key already used for another order or another kind of job is refused with 409. The
            // kind comparison is ordinal, so it is case-sensitive.
            if (job.OrderId != orderId || !string.Equals(job.Kind, "Preparation", StringComparison.Ordinal))
            {
                return Results.Conflict(new KdsApiMessageResponseDto { Message = "La clave de solicitud ya se utilizó para otro trabajo de impresión." });
            }

            // A job that already exists is replayed as it stands, with no reprint. The stored
            // ResultJson is parsed back into a JsonElement so it is embedded as JSON rather than
            // as a quoted string.
            if (!isNew)
            {
                JsonElement? existingResult = null;
                if (!string.IsNullOrWhiteSpace(job.ResultJson))
                {
                    existingResult = JsonSerializer.Deserialize<JsonElement>(job.ResultJson);
                }

                return Results.Accepted($"/api/print-jobs/{Uri.EscapeDataString(requestKey)}", new KdsPrintDispatchReceiptResponseDto
                {
                    JobId = job.Id,
                    RequestKey = job.RequestKey,
                    OrderId = job.OrderId,
                    Kind = job.Kind,
                    Status = job.Status,
                    Result = existingResult,
                    Error = job.Error,
                    UpdatedAt = job.UpdatedAt
                });
            }

            // The job is marked Processing before any printer is contacted. This write goes
            // through the scope factory, not through this request's context.
            await PrintDispatchJobService.UpdateAsync(scopeFactory, job.Id, "Processing");

            try
            {
                // These are filled inside the gate delegate and read after it returns, which is
                // why they are declared outside it.
                var dispatchResult = new KdsPrintDispatchResultResponseDto();
                var hasUncertain = false;
                // The whole load, select, print and save sequence runs as one delegate passed to
                // PreparationDispatchGate, keyed by the order id.
                await PreparationDispatchGate.RunAsync(orderId, async () =>
                {
                    // The query is tracked (no AsNoTracking) so that changes made to these items
                    // during dispatch can be persisted by the SaveChangesAsync below.
                    var order = await database.Orders
                        .Include(value => value.Table)
                        .Include(value => value.User)
                        .Include(value => value.OrderItems)
                        .ThenInclude(item => item.Product)
                        .Include(value => value.OrderItems)
                        .ThenInclude(item => item.Extras)
                        .ThenInclude(extra => extra.Extra)
                        .FirstOrDefaultAsync(value => value.Id == orderId);
                    // Thrown as InvalidOperationException so the first catch records the job as
                    // Failed and returns 400.
                    if (order == null)
                    {
                        throw new InvalidOperationException("Orden no encontrada.");
                    }

                    // Only items that are not cancelled and not yet sent are dispatched. If none
                    // qualify, the job also ends as Failed.
                    var pending = order.OrderItems
                        .Where(item => item.Status != ItemStatus.Cancelled && item.SendState == SendState.Pending)
                        .ToList();
                    if (!pending.Any())
                    {
                        throw new InvalidOperationException("No hay productos pendientes para enviar.");
                    }

                    // Aliases to the result's own lists, so the area helper appends directly into
                    // what is serialized later.
                    var printed = dispatchResult.Printed;
                    var missing = dispatchResult.Missing;
                    var uncertain = dispatchResult.Uncertain;
                    // When the setting is on and the order's user has a non-blank name, each
                    // ticket title gains a suffix, for example "COCINA - Mesero: <name>".
                    // Otherwise titles are just the area word.
                    var waiterName = operationSettingsService.GetSettings().ShowWaiterNameOnPreparationTicket && !string.IsNullOrWhiteSpace(order.User?.FullName)
                        ? $" - Mesero: {order.User.FullName.Trim()}"
                        : string.Empty;
                    // Kitchen is dispatched first, then bar, then custom areas, each with its own
                    // item selection from the same pending list.
                    await DispatchBuiltInAreaAsync(database, printer, notifier, order, KdsPreparationItemSelector.SelectKitchenItems(pending), PrintZone.Cocina, "Cocina", $"COCINA{waiterName}", printed, missing, uncertain);
                    await DispatchBuiltInAreaAsync(database, printer, notifier, order, KdsPreparationItemSelector.SelectBarItems(pending), PrintZone.Barra, "Barra", $"BARRA{waiterName}", printed, missing, uncertain);
                    // Custom-area outcomes are converted to the same DTO shape, with
                    // MissingPrinter entries going into the missing list. Only the uncertain
                    // entries carry an error text.
                    var custom = await KdsCustomPreparationAreaDispatchService.DispatchAsync(database, printer, notifier, order, pending, waiterName);
                    printed.AddRange(custom.Printed.Select(value => new KdsPrintAreaResponseDto
                    {
                        Area = value.Area,
                        Count = value.Count,
                        Printer = value.PrinterName
                    }));
                    missing.AddRange(custom.MissingPrinter.Select(value => new KdsPrintAreaResponseDto
                    {
                        Area = value.Area,
                        Count = value.Count,
                        Printer = value.PrinterName
                    }));
                    uncertain.AddRange(custom.Uncertain.Select(value => new KdsPrintAreaResponseDto
                    {
                        Area = value.Area,
                        Count = value.Count,
                        Printer = value.PrinterName,
                        Error = value.Error
                    }));

                    // A single save after all areas. If any area throws before this point, nothing
                    // reaches this save and the outer catch decides the job status.
                    await database.SaveChangesAsync();
                    // Set only after the save succeeds, so an exception during the save leads to
                    // the generic catch rather than to a normal status.
                    hasUncertain = uncertain.Count > 0;
                });
                var result = dispatchResult;
                var resultJson = JsonSerializer.Serialize(result);
                // Only uncertain areas change the status. Areas with no configured printer still
                // leave the job as Submitted, and their counts appear in the result's missing
                // list.
                var jobStatus = hasUncertain ? "Uncertain" : "Submitted";
                var uncertaintyMessage = jobStatus == "Uncertain"
                    ? "Una o más impresoras no confirmaron el resultado. Revisa las comandas antes de reenviar."
                    : null;
                // The serialized result is stored on the job so a replay with the same key can
                // return it unchanged.
                await PrintDispatchJobService.UpdateAsync(scopeFactory, job.Id, jobStatus, resultJson, uncertaintyMessage);
                // A fresh dispatch answers 200 with the full result, whereas a replay of an
                // existing job answers 202.
                return Results.Json(new KdsPrintDispatchReceiptResponseDto
                {
                    JobId = job.Id,
                    RequestKey = requestKey,
                    OrderId = job.OrderId,
                    Kind = job.Kind,
                    Status = jobStatus,
                    Result = JsonSerializer.SerializeToElement(result),
                    Error = uncertaintyMessage,
                    UpdatedAt = DateTime.UtcNow
                });
            }
            catch (InvalidOperationException exception)
            {
                // Covers the order-not-found and nothing-pending cases thrown inside the gate,
                // along with any other InvalidOperationException. The job is stored as Failed and
                // the response is 400.
                await PrintDispatchJobService.UpdateAsync(scopeFactory, job.Id, "Failed", error: exception.Message);
                return Results.BadRequest(new KdsPrintDispatchReceiptResponseDto
                {
                    JobId = job.Id,
                    RequestKey = requestKey,
                    OrderId = job.OrderId,
                    Kind = job.Kind,
                    Status = "Failed",
                    Error = exception.Message,
                    UpdatedAt = DateTime.UtcNow
                });
            }
            catch (Exception exception)
            {
                // Any other exception may have happened after a printer received data, so the job
                // is stored as Uncertain rather than Failed. The stored error includes the
                // exception text, but the response leaves it out.
                await PrintDispatchJobService.UpdateAsync(
                    scopeFactory,
                    job.Id,
                    "Uncertain",
                    error: "El envío pudo alcanzar la impresora, pero no se confirmó el resultado. Revisa las comandas antes de reenviar. " + exception.Message);
                return Results.Json(new KdsPrintDispatchReceiptResponseDto
                {
                    JobId = job.Id,
                    RequestKey = requestKey,
                    OrderId = job.OrderId,
                    Kind = job.Kind,
                    Status = "Uncertain",
                    Error = "El envío pudo alcanzar la impresora, pero no se confirmó el resultado. Revisa las comandas antes de reenviar.",
                    UpdatedAt = DateTime.UtcNow
                }, statusCode: StatusCodes.Status202Accepted);
            }
        });

    }

    /// <summary>
    /// Maps a read-only route that returns an order's current items and totals so a client can
    /// resynchronize.
    /// </summary>
    public static void MapSyncQuery(WebApplication app)
    {
        app.MapGet("/api/orders/{orderId:int}/sync", async (int orderId, RestaurantDbContext database) =>
        {
            // Read without tracking because nothing is changed. Cancelled items are dropped, and a
            // missing product or extra yields an empty name rather than a failure.
            var order = await database.Orders
                .Include(value => value.OrderItems)
                .ThenInclude(item => item.Product)
                .Include(value => value.OrderItems)
                .ThenInclude(item => item.Extras)
                .ThenInclude(extra => extra.Extra)
                .AsNoTracking()
                .FirstOrDefaultAsync(value => value.Id == orderId);

            if (order == null)
            {
                return Results.NotFound();
            }

            var items = order.OrderItems
                .Where(item => item.Status != ItemStatus.Cancelled)
                .Select(item => new KdsSyncItemResponseDto
                {
                    Id = item.Id,
                    ProductId = item.ProductId,
                    ProductName = item.Product?.Name ?? string.Empty,
                    Quantity = item.Quantity,
                    UnitPrice = item.UnitPrice,
                    Notes = item.Notes,
                    Status = (int)item.Status,
                    SendState = (int)item.SendState,
                    Extras = item.Extras.Select(extra => new KdsSyncExtraResponseDto
                    {
                        ExtraId = extra.ExtraId,
                        Name = extra.Extra?.Name ?? string.Empty,
                        Quantity = extra.Quantity,
                        UnitPrice = extra.UnitPrice
                    }).ToList()
                })
                .ToList();

            // Totals are returned as stored on the order, not recalculated, and enum fields are
            // sent as their integer values.
            return Results.Json(new KdsSyncOrderResponseDto
            {
                OrderId = order.Id,
                Subtotal = order.Subtotal,
                Tax = order.Tax,
                Total = order.Total,
                PromotionDiscountAmount = order.PromotionDiscountAmount,
                DiscountAmount = order.DiscountAmount,
                DiscountType = (int)order.DiscountType,
                Items = items
            });
        });
    }

    /// <summary>
    /// Maps quantity and notes edits for a single item. Only the quantity edit recalculates totals.
    /// </summary>
    public static void MapItemEdits(WebApplication app, Func<List<RestaurantPOS.Core.Models.OrderItem>, RestaurantDbContext, Task<decimal>> calculatePromotionsDiscount)
    {
        app.MapPost("/api/orders/{orderId:int}/items/{itemId:int}/qty", async (
                int orderId,
                int itemId,
                UpdateQuantityRequest request,
                RestaurantDbContext database,
                IHubContext<PosHub> hub) =>
            {
                // The item is looked up by both ids, so an item id that belongs to a different
                // order gives 404.
                var item = await database.OrderItems
                    .Include(value => value.Order)
                    .FirstOrDefaultAsync(value => value.Id == itemId && value.OrderId == orderId);

                if (item == null)
                {
                    return Results.NotFound();
                }

                // The quantity has a lower bound but no upper bound: 0 or -3 becomes 1, while 500
                // is kept as is.
                item.Quantity = Math.Max(1, request.Quantity);
                // The new quantity is saved before totals are recalculated, and the recalculation
                // runs on the same context.
                await database.SaveChangesAsync();

                await KdsOrderTotalsService.RecalculateAsync(database, orderId, calculatePromotionsDiscount);

                await hub.Clients.All.SendAsync("OrderItemUpdated", new KdsOrderItemUpdatedEventDto
                {
                    OrderId = orderId,
                    OrderItemId = itemId,
                    Quantity = item.Quantity
                });

                // The order is re-read without tracking after recalculation to get the new totals.
                // If it is gone, the totals event is skipped but the response is still 200.
                var order = await database.Orders.AsNoTracking().FirstOrDefaultAsync(value => value.Id == orderId);
                if (order != null)
                {
                    await hub.Clients.All.SendAsync("OrderTotalsUpdated", new KdsOrderTotalsEventDto
                    {
                        OrderId = order.Id,
                        Subtotal = order.Subtotal,
                        Tax = order.Tax,
                        Total = order.Total
                    });
                }

                return Results.Ok();
            });

        // Notes never affect price, so this route saves and broadcasts without any totals
        // recalculation.
        app.MapPost("/api/orders/{orderId:int}/items/{itemId:int}/notes", async (
            int orderId,
            int itemId,
            UpdateNotesRequest request,
            RestaurantDbContext database,
            IHubContext<PosHub> hub) =>
        {
            var item = await database.OrderItems.FirstOrDefaultAsync(value => value.Id == itemId && value.OrderId == orderId);
            if (item == null)
            {
                return Results.NotFound();
            }

            // The notes are stored exactly as sent, with no trimming, unlike item creation, which
            // trims them and turns blank notes into null.
            item.Notes = request.Notes;
            await database.SaveChangesAsync();

            await hub.Clients.All.SendAsync("OrderItemUpdated", new KdsOrderItemUpdatedEventDto
            {
                OrderId = orderId,
                OrderItemId = itemId,
                Notes = item.Notes
            });

            return Results.Ok();
        });

    }

    /// <summary>
    /// Maps the route that replaces an item's whole set of extras with the requested ones and
    /// recalculates totals.
    /// </summary>
    public static void MapExtrasEdit(WebApplication app, Func<List<RestaurantPOS.Core.Models.OrderItem>, RestaurantDbContext, Task<decimal>> calculatePromotionsDiscount)
    {
        app.MapPost("/api/orders/{orderId:int}/items/{itemId:int}/extras", async (
            int orderId,
            int itemId,
            HttpRequest request,
            RestaurantDbContext database,
            IHubContext<PosHub> hub) =>
        {
            // The body is read manually through KdsJsonRequestReader, and the raw text is logged
            // before any validation.
            var readResult = await KdsJsonRequestReader.ReadAsync<UpdateExtrasRequest>(request);
            KdsDebugLogger.Log($"UpdateExtras RAW: {readResult.RawBody}");

            // A parse error or an empty (null) body both give a plain 400.
            if (readResult.Error != null || readResult.Value == null)
            {
                return Results.BadRequest();
            }

            var item = await database.OrderItems
                .Include(value => value.Extras)
                .FirstOrDefaultAsync(value => value.Id == itemId && value.OrderId == orderId);

            if (item == null)
            {
                return Results.NotFound();
            }

            // Ids can come from either ExtraIds or ExtraPayload, and the parser merges them into
            // one list.
            var requestedExtraIds = KdsExtraRequestParser.ParseIds(readResult.Value.ExtraIds, readResult.Value.ExtraPayload);

            // An empty id list skips the query. Unknown or inactive ids are silently dropped: a
            // request for [3, 7, 9] where 9 is inactive applies two extras, and the response
            // reports Applied = 2.
            var extras = requestedExtraIds.Count == 0
                ? new List<Extra>()
                : await database.Extras
                .Where(extra => extra.IsActive && requestedExtraIds.Contains(extra.Id))
                .ToListAsync();

            // Existing extras are all removed before the new ones are added. This makes the edit a
            // full replacement, and an empty request clears every extra.
            if (item.Extras.Count > 0)
            {
                database.OrderItemExtras.RemoveRange(item.Extras);
            }

            foreach (var extra in extras)
            {
                // Each extra is added once with quantity 1, and its price is copied at edit time,
                // so later price changes do not affect this item.
                database.OrderItemExtras.Add(new OrderItemExtra
                {
                    OrderItemId = item.Id,
                    ExtraId = extra.Id,
                    ExtraGroupId = extra.ExtraGroupId,
                    Quantity = 1,
                    UnitPrice = extra.Price
                });
            }

            // One save covers both the removals and the additions.
            await database.SaveChangesAsync();
            await KdsOrderTotalsService.RecalculateAsync(database, orderId, calculatePromotionsDiscount);

            var extrasPayload = extras
                .Select(extra => new KdsMobileExtraResponseDto
                {
                    Id = extra.Id,
                    ExtraId = extra.Id,
                    Name = extra.Name,
                    Quantity = 1,
                    UnitPrice = extra.Price
                })
                .ToList();

            await hub.Clients.All.SendAsync("OrderItemUpdated", new KdsOrderItemUpdatedEventDto
            {
                OrderId = orderId,
                OrderItemId = item.Id,
                Extras = extrasPayload
            });

            var order = await database.Orders.AsNoTracking().FirstOrDefaultAsync(value => value.Id == orderId);
            if (order != null)
            {
                await hub.Clients.All.SendAsync("OrderTotalsUpdated", new KdsOrderTotalsEventDto
                {
                    OrderId = order.Id,
                    Subtotal = order.Subtotal,
                    Tax = order.Tax,
                    Total = order.Total
                });
            }

            // Reports how many extras were actually applied after filtering, not how many were
            // requested.
            return Results.Json(new KdsAppliedCountResponseDto { Applied = extrasPayload.Count });
        });
    }

    /// <summary>
    /// Maps a diagnostic route that lists the extras linked to a product.
    /// </summary>
    public static void MapExtrasDiagnostics(WebApplication app)
    {
        app.MapGet("/api/diag/extras/{productId:int}", async (int productId, RestaurantDbContext database) =>
        {
            // An unknown product is not an error: the response has a null Product and whatever
            // link rows exist for that id.
            var prod = await database.Products.FindAsync(productId);

            // Inactive extras are included and flagged, so the output shows links that item
            // creation would filter out.
            var productExtras = await database.ProductExtras
                .AsNoTracking()
                .Where(value => value.ProductId == productId)
                .Select(value => new KdsExtrasDiagnosticItemDto
                {
                    ExtraId = value.ExtraId,
                    ExtraName = value.Extra.Name,
                    IsActive = value.Extra.IsActive
                })
                .ToListAsync();

            return Results.Json(new KdsExtrasDiagnosticResponseDto
            {
                Product = prod?.Name,
                ProductId = productId,
                Extras = productExtras
            });
        });
    }

    /// <summary>
    /// Maps the route that adds a new item, with optional extras, to an order. It then broadcasts
    /// the item and the new totals, and can optionally notify the local KDS.
    /// </summary>
    public static void MapItemCreation(WebApplication app, Func<List<RestaurantPOS.Core.Models.OrderItem>, RestaurantDbContext, Task<decimal>> calculatePromotionsDiscount)
    {
        app.MapPost("/api/orders/{orderId:int}/items", async (
            int orderId,
            HttpRequest request,
            RestaurantDbContext db,
            IKdsNotifier notifier,
            IHubContext<PosHub> hub) =>
            {
                // Parse failures are logged with their message and answered with 400. The raw body
                // is logged in every case.
                var readResult = await KdsJsonRequestReader.ReadAsync<AddOrderItemRequest>(request);
                KdsDebugLogger.Log($"AddOrderItem RAW: {readResult.RawBody}");

                if (readResult.Error != null)
                {
                    KdsDebugLogger.Log($"JSON Error: {readResult.Error.Message}");
                    return Results.BadRequest();
                }

                var req = readResult.Value;
                if (req == null)
                {
                    return Results.BadRequest();
                }

                // The table is loaded so the location text in the broadcast and in the KDS DTO can
                // be built from it.
                var order = await db.Orders.Include(o => o.Table).FirstOrDefaultAsync(o => o.Id == orderId);
                if (order == null)
                {
                    return Results.NotFound();
                }

                // An unknown product gives 400 with a message, not 404, because the bad value came
                // from the body rather than the route.
                var p = await db.Products.FindAsync(req.ProductId);
                if (p == null)
                {
                    return Results.BadRequest(new KdsApiMessageResponseDto { Message = "Producto invalido" });
                }

                var requestedExtraIds = KdsExtraRequestParser.ParseIds(req.ExtraIds, req.ExtraPayload);

                KdsDebugLogger.Log($"AddOrderItem: ProductId={req.ProductId}, RawReq={JsonSerializer.Serialize(req.ExtraIds)}");
                KdsDebugLogger.Log($"Parsed: {string.Join(",", requestedExtraIds)}");

                List<Extra> extras;
                if (requestedExtraIds.Count == 0)
                {
                    extras = new List<Extra>();
                }
                else
                {
                    // This extra query over all extras exists only to feed the debug log, and it
                    // runs only when some extra ids were requested.
                    var allDbExtras = await db.Extras.AsNoTracking().Select(e => new { e.Id, e.Name }).ToListAsync();
                    KdsDebugLogger.Log($"ALL DB EXTRAS: {string.Join(" | ", allDbExtras.Select(x => $"{x.Id}:{x.Name}"))}");

                    // Only active extras whose ids were requested are kept. Ids that are unknown
                    // or inactive are dropped without error.
                    extras = await db.Extras.Where(e => e.IsActive && requestedExtraIds.Contains(e.Id)).ToListAsync();
                }

                // The price comes from the product at creation time. Quantity has a minimum of 1,
                // and blank notes become null. Both states start as Pending so the item is picked
                // up by the /send route.
                var item = new OrderItem
                {
                    OrderId = order.Id,
                    ProductId = p.Id,
                    Quantity = Math.Max(1, req.Quantity),
                    UnitPrice = p.Price,
                    Notes = string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes.Trim(),
                    Status = ItemStatus.Pending,
                    SendState = SendState.Pending
                };

                db.OrderItems.Add(item);
                // The item is saved first so its generated Id exists before the extra rows refer
                // to it.
                await db.SaveChangesAsync();

                if (extras.Count > 0)
                {
                    foreach (var extra in extras)
                    {
                        db.OrderItemExtras.Add(new OrderItemExtra
                        {
                            OrderItemId = item.Id,
                            ExtraId = extra.Id,
                            ExtraGroupId = extra.ExtraGroupId,
                            Quantity = 1,
                            UnitPrice = extra.Price
                        });
                    }

                    // Only the extras need this second save, which is why it sits inside the count
                    // check.
                    await db.SaveChangesAsync();
                }

                // Totals are recalculated after both saves so they include the item and its
                // extras.
                await KdsOrderTotalsService.RecalculateAsync(db, order.Id, calculatePromotionsDiscount);

                // If this re-read finds no order, the totals broadcast below sends zeros.
                var updatedOrder = await db.Orders.AsNoTracking().FirstOrDefaultAsync(o => o.Id == order.Id);

                var extrasPayload = extras.Select(ex => new KdsMobileExtraResponseDto
                {
                    Id = ex.Id,
                    ExtraId = ex.Id,
                    Name = ex.Name,
                    Quantity = 1,
                    UnitPrice = ex.Price
                }).ToList();

                // Orders without a table are broadcast with TableId 0. TableName comes from the
                // shared location helper, so it covers orders without a table too.
                await hub.Clients.All.SendAsync("OrderItemAdded", new KdsOrderItemAddedEventDto
                {
                    OrderId = order.Id,
                    OrderItemId = item.Id,
                    TableId = order.TableId ?? 0,
                    TableName = RestaurantPOS.Client.Helpers.OrderLocationDisplay.Get(order),
                    ProductId = p.Id,
                    ProductName = p.Name,
                    Quantity = item.Quantity,
                    UnitPrice = item.UnitPrice,
                    Notes = item.Notes,
                    Status = (int)item.Status,
                    Extras = extrasPayload
                });

                await hub.Clients.All.SendAsync("OrderTotalsUpdated", new KdsOrderTotalsEventDto
                {
                    OrderId = order.Id,
                    Subtotal = updatedOrder?.Subtotal ?? 0m,
                    Tax = updatedOrder?.Tax ?? 0m,
                    Total = updatedOrder?.Total ?? 0m
                });

                // KDS notification is optional. Any failure while building or sending it is
                // swallowed, so the item stays created and the client still gets its id.
                if (req.NotifyPreparation)
                {
                    try
                    {
                        var extrasDto = extras.Select(ex => new RestaurantPOS.Client.KDS.KdsExtraDto
                        {
                            Name = ex.Name,
                            Quantity = 1,
                            UnitPrice = ex.Price
                        }).ToList();

                        // New items start with zero priority seconds, and their area is derived
                        // from the product through KitchenAreaHelper.
                        var orderItemDto = new RestaurantPOS.Client.KDS.OrderItemDto
                        {
                            OrderItemId = item.Id,
                            OrderId = order.Id,
                            TableName = RestaurantPOS.Client.Helpers.OrderLocationDisplay.Get(order),
                            ProductName = p.Name,
                            Quantity = item.Quantity,
                            Observations = item.Notes,
                            CreatedAt = item.CreatedAt,
                            State = RestaurantPOS.Client.KDS.OrderState.Pending,
                            Area = RestaurantPOS.Client.Helpers.KitchenAreaHelper.GetDeviceRole(p),
                            PrioritySeconds = 0,
                            CustomAreaName = p.CustomAreaName,
                            Extras = extrasDto
                        };

                        // Solo notificamos al Monitor KDS local, NO ponemos el área en 'Sent' (que la ocultaría del servidor)
                        await notifier.NotifyOrderAdded(orderItemDto);
                    }
                    catch
                    {
                    }
                }

                // Returns the new item's generated id so the client can address it in later edits.
                return Results.Json(new KdsCreatedItemResponseDto { Id = item.Id });
            });
    }

    /// <summary>
    /// Maps the route that charges and closes an order from a phone, covering permission checks,
    /// payment-method mapping, order close, optional cash drawer and broadcasts.
    /// </summary>
    public static void MapMobilePayment(WebApplication app, Func<List<RestaurantPOS.Core.Models.OrderItem>, RestaurantDbContext, Task<decimal>> calculatePromotionsDiscount)
    {
        app.MapPost("/api/orders/{orderId:int}/pay", async (
            int orderId,
            PayOrderRequest req,
            RestaurantDbContext db,
            MobileWaiterPermissionsService mobilePermissionsService,
            TerminalContext terminalContext,
            TerminalStateService terminalStateService,
            ISalesEventService salesEventService,
            IInventoryService inventoryService,
            ICashDrawerService cashDrawerService,
            IHubContext<PosHub> hub) =>
        {
            // The settings are read once here and used again later for the cash-drawer permission.
            var mobilePermissions = mobilePermissionsService.GetSettings();
            if (!mobilePermissions.CanCharge)
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            var order = await db.Orders
                .Include(o => o.OrderItems)
                .ThenInclude(i => i.Product)
                .FirstOrDefaultAsync(o => o.Id == orderId);

            if (order == null)
            {
                return Results.NotFound();
            }

            // A cancelled order cannot be charged. An order that is already paid returns 200 with
            // its status only, so a repeated request does not charge it a second time.
            if (order.Status == OrderStatus.Cancelled)
            {
                return Results.BadRequest(new KdsApiMessageResponseDto { Message = "La orden esta cancelada." });
            }

            if (order.Status == OrderStatus.Paid)
            {
                return Results.Ok(new KdsPayOrderResponseDto
                {
                    OrderId = order.Id,
                    Status = (int)order.Status
                });
            }

            // The tendered amount is what the phone splits over cash, card and transfer.
            var tendered = req.CashAmount + req.CardAmount + req.TransferAmount;
            // The tendered sum is used when positive: cash 100 + card 50 + transfer 0 gives 150.
            // When the sum is zero or less, the order total is charged instead.
            var amount = tendered > 0 ? tendered : order.Total;
            // Method text is matched case-insensitively against three names: "Tarjeta" becomes
            // Card, "Transferencia" becomes Transfer and "Crédito" becomes Credit. A blank value
            // and any other text both become Cash.
            var methodText = string.IsNullOrWhiteSpace(req.Method) ? "En efectivo" : req.Method.Trim();
            var paymentMethod = methodText.Equals("Tarjeta", StringComparison.OrdinalIgnoreCase)
                ? "Card"
                : methodText.Equals("Transferencia", StringComparison.OrdinalIgnoreCase)
                    ? "Transfer"
                    : methodText.Equals("Crédito", StringComparison.OrdinalIgnoreCase)
                        ? "Credit"
                        : "Cash";

            // The terminal is found by its configured code. If none exists, one is created and
            // saved immediately so it has an id before the order is closed against it.
            var terminalSettings = terminalContext.GetSettings();
            var terminal = await db.Terminals.FirstOrDefaultAsync(t => t.Code == terminalSettings.Code);
            if (terminal == null)
            {
                terminal = new Terminal
                {
                    Code = terminalSettings.Code,
                    Name = terminalSettings.Name,
                    IsActive = true,
                    LastSeenAt = DateTime.UtcNow
                };
                db.Terminals.Add(terminal);
                await db.SaveChangesAsync();
            }

            // The close routine returns an error message on failure and uses the callbacks below
            // for item, table, merge and broadcast side effects.
            var message = await TableMergeCloseService.CloseOrderCoreAsync(
                db,
                salesEventService,
                terminalStateService,
                terminal,
                order,
                amount,
                paymentMethod,
                req.ReferenceFolio,
                null,
                onOrderPaid: async paidOrder =>
                {
                    // Every non-cancelled item of the paid order is marked Served and saved before
                    // stock is processed.
                    foreach (var item in paidOrder.OrderItems.Where(i => i.Status != ItemStatus.Cancelled))
                    {
                        item.Status = ItemStatus.Served;
                    }
                    await db.SaveChangesAsync();
                    // Stock for the paid order is taken once per order (the service skips an order
                    // it has already processed).
                    await inventoryService.ProcessSaleAsync(paidOrder);
                },
                onTableOccupiedRecalculate: async tableId => await OrderLifecycleHelper.RecalculateTableStatusAsync(db, tableId),
                () => Task.CompletedTask,
                onChangeTableFreed: async orderForChange =>
                {
                    // The table id is captured before TableId is cleared, so the old table can
                    // still be recalculated and announced.
                    var customerId = orderForChange.CustomerId;
                    var targetTableId = orderForChange.TableId;

                    // Takeaway orders and orders linked to a customer release their table: it is
                    // recalculated and broadcast as Free.
                    if (orderForChange.ServiceMode == OrderServiceMode.Takeaway || customerId.HasValue)
                    {
                        orderForChange.TableId = null;
                        await OrderLifecycleHelper.RecalculateTableStatusAsync(db, targetTableId);
                        await hub.Clients.All.SendAsync("TableStatusUpdated", new TableStatusUpdatedEventDto
                        {
                            TableId = targetTableId,
                            Status = (int)TableStatus.Free
                        });
                    }
                },
                onAfterMergeFinalize: async (order, mergedIds) =>
                {
                    // The merge event is sent only when at least one source order was merged.
                    if (mergedIds.Count > 0)
                    {
                        await hub.Clients.All.SendAsync("TableMerged", new TableMergedEventDto
                        {
                            TargetOrderId = order.Id,
                            SourceOrderIds = mergedIds
                        });
                    }
                },
                onMergedOrderPaid: async paidOrder =>
                {
                    // Each merged order that gets paid is announced with the same pair of events
                    // that is sent for the main order below.
                    await hub.Clients.All.SendAsync("OrderPaid", new OrderPaidEventDto
                    {
                        OrderId = paidOrder.Id,
                        TableName = RestaurantPOS.Client.Helpers.OrderLocationDisplay.Get(paidOrder)
                    });
                    await hub.Clients.All.SendAsync("OrderStateChanged", new OrderStateChangedEventDto
                    {
                        OrderItemId = paidOrder.Id,
                        State = 4
                    });
                });

            // A non-empty message means the close did not go through, so nothing below runs and no
            // paid events are sent.
            if (!string.IsNullOrEmpty(message))
            {
                return Results.BadRequest(new KdsApiMessageResponseDto { Message = message });
            }

            // Change is never negative: amount 150 on a total of 120 gives 30, and an amount below
            // the total gives 0. When no amount was tendered, amount equals the total and change
            // is 0.
            var changeAmount = Math.Max(0m, amount - order.Total);

            try
            {
                // The drawer opens only when the phones may open it and this payment asks for it.
                var drawerResult = mobilePermissions.CanOpenCashDrawer && req.AllowCashDrawer
                    ? await cashDrawerService.OpenAsync()
                    : null;

                // A drawer result exists only when the drawer was both allowed and requested. A
                // failed open is logged, and the payment still succeeds.
                if (drawerResult is { Success: false })
                {
                    KdsDebugLogger.Log(
                        $"Caja no se abrió al cobrar orden móvil #{orderId}: " +
                        $"{drawerResult.Message ?? "No se encontró impresora de caja configurada."}");
                }
            }
            catch (Exception exception)
            {
                // Exceptions from the drawer are logged and swallowed, because the order is
                // already closed at this point.
                KdsDebugLogger.Log($"Caja no se abrió al cobrar orden móvil #{orderId}: {exception.Message}");
            }

            // The paid events are broadcast only after a successful close, whether or not the
            // drawer opened.
            await hub.Clients.All.SendAsync("OrderPaid", new OrderPaidEventDto
            {
                OrderId = order.Id,
                TableName = RestaurantPOS.Client.Helpers.OrderLocationDisplay.Get(order)
            });

            await hub.Clients.All.SendAsync("OrderStateChanged", new OrderStateChangedEventDto
            {
                OrderItemId = order.Id,
                State = 4
            });

            // Status is read from the order after the close routine has run, and the response
            // includes the charged amount and the change.
            return Results.Ok(new KdsPayOrderResponseDto
            {
                OrderId = order.Id,
                Status = (int)order.Status,
                Amount = amount,
                Change = changeAmount
            });
        });
    }

    /// <summary>
    /// Prints one built-in area's items and records the outcome in exactly one of the three lists.
    /// An empty selection adds nothing to any list.
    /// </summary>
    private static async Task DispatchBuiltInAreaAsync(
        RestaurantDbContext database,
        IPrinterService printer,
        IKdsNotifier notifier,
        Order order,
        List<OrderItem> items,
        PrintZone zone,
        string area,
        string title,
        List<KdsPrintAreaResponseDto> printed,
        List<KdsPrintAreaResponseDto> missing,
        List<KdsPrintAreaResponseDto> uncertain)
    {
        if (!items.Any())
        {
            return;
        }

        // The first printer configuration for the zone is used. A missing configuration or a blank
        // printer name counts the items as missing.
        var configuration = await database.PrinterConfigs
            .AsNoTracking()
            .FirstOrDefaultAsync(value => value.Zone == zone);
        if (configuration == null || string.IsNullOrWhiteSpace(configuration.PrinterName))
        {
            missing.Add(new KdsPrintAreaResponseDto { Area = area, Count = items.Count });
            return;
        }

        var printResult = await KdsPreparationPrintService.TryPrintAsync(
            printer,
            order,
            items,
            configuration.PrinterName,
            title,
            configuration.PaperWidth,
            configuration.CutMode);
        // Uncertain is checked before Submitted. Items with an uncertain outcome are not marked
        // sent, so they stay Pending for a later dispatch.
        if (printResult.Uncertain)
        {
            uncertain.Add(new KdsPrintAreaResponseDto
            {
                Area = area,
                Count = items.Count,
                Error = printResult.Error
            });
            return;
        }

        // A print that was not submitted is reported as missing, and its items are likewise left
        // unsent.
        if (!printResult.Submitted)
        {
            missing.Add(new KdsPrintAreaResponseDto { Area = area, Count = items.Count });
            return;
        }

        // Items are marked sent, and the KDS is notified, only after a confirmed submission; the
        // printer name is then recorded with the area's count.
        await KdsPreparationNotificationService.MarkSentAndNotifyAsync(database, order, items, area, notifier);
        printed.Add(new KdsPrintAreaResponseDto { Area = area, Count = items.Count, Printer = configuration.PrinterName });
    }
}
