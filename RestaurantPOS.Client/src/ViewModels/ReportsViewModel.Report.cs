/*
 * Builds the sales report for the chosen date range. Payments in the range are filtered by waiter,
 * cashier and payment method to find matching orders. All in-range payments of those orders are
 * then reloaded and grouped into one row per order, with table, people, method, totals and refund
 * label. Hourly and per-user summaries are derived from those rows, while a separate item query
 * builds the per-product summary under similar filters. _dbLock is held for the whole run and
 * released in finally, and any exception empties all four result lists and shows an error box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.ViewModels;

public partial class ReportsViewModel : ObservableObject
{
    /// <summary>
    /// Returns nothing; its results are the Resultados, VentasPorHora, VentasPorProducto,
    /// VentasPorUsuario and ReportStatus properties.
    /// </summary>
    private async Task GenerarReporteAsync()
    {
        // The wait happens before the try, so the finally block only calls Release once the lock
        // was actually acquired.
        await _dbLock.WaitAsync();
        IsLoading = true;
        ReportStatus = "Consultando ventas...";

        try
        {
            var fechaInicio = Desde.Date;
            // Makes Hasta inclusive: Hasta on 10 March gives 10 March 23:59:59.9999999, so every
            // payment on the last day passes the <= test.
            var fechaFin = Hasta.Date.AddDays(1).AddTicks(-1);

            var query = _context.Payments
                .Include(p => p.Order).ThenInclude(o => o.Table)
                .Include(p => p.Order).ThenInclude(o => o.User)
                .Include(p => p.Cashier)
                .Include(p => p.Terminal)
                .AsNoTracking()
                .Where(p => p.CreatedAt >= fechaInicio && p.CreatedAt <= fechaFin);

            // Keeps only the date filter and includes, taken before the waiter, cashier and method
            // filters are added, so that every in-range payment of a matching order can be loaded
            // later, not only the payments that matched.
            var periodQuery = query;

            if (MeseroSeleccionado != null)
                query = query.Where(p => p.Order.UserId == MeseroSeleccionado.Id);

            if (CajeroSeleccionado != null)
                query = query.Where(p => p.CashierUserId == CajeroSeleccionado.Id);

            // A payment matches by its split amounts or by its stored method label in Spanish or
            // English. For example, cash 100 plus card 50 matches "Mixto", but it does not match
            // "Efectivo" unless its PaymentMethod says "Efectivo" or "Cash". Any other selected
            // value adds no filter.
            if (MetodoPagoSeleccionado != null)
            {
                if (MetodoPagoSeleccionado == "Mixto")
                {
                    query = query.Where(p =>
                        (p.CashAmount > 0 && (p.CardAmount > 0 || p.TransferAmount > 0)) ||
                        (p.CardAmount > 0 && p.TransferAmount > 0) ||
                        (p.PaymentMethod == "Mixto" || p.PaymentMethod == "Mixed"));
                }
                else if (MetodoPagoSeleccionado == "Tarjeta")
                {
                    query = query.Where(p =>
                        (p.CardAmount > 0 && p.CashAmount == 0 && p.TransferAmount == 0) ||
                        (p.PaymentMethod == "Tarjeta" || p.PaymentMethod == "Card"));
                }
                else if (MetodoPagoSeleccionado == "Efectivo")
                {
                    query = query.Where(p =>
                        (p.CashAmount > 0 && p.CardAmount == 0 && p.TransferAmount == 0) ||
                        (p.PaymentMethod == "Efectivo" || p.PaymentMethod == "Cash"));
                }
                else if (MetodoPagoSeleccionado == "Transferencia")
                {
                    query = query.Where(p =>
                        (p.TransferAmount > 0 && p.CashAmount == 0 && p.CardAmount == 0) ||
                        (p.PaymentMethod == "Transferencia" || p.PaymentMethod == "Transfer"));
                }
            }

            var cajeroDefault = "Desconocido";

            // An order qualifies when at least one of its in-range payments meets all the filters;
            // Distinct leaves one ID per order.
            var matchingOrderIds = await query
                .Select(payment => payment.OrderId)
                .Distinct()
                .ToListAsync();

            // Sorted newest first, and GroupBy below keeps the order in which keys first appear,
            // so report rows end up ordered by each order's latest payment. MesaName prefers a
            // non-empty AccountLabel, then a bar-account label with the order Id, then the table
            // name, then "Cuenta sin mesa".
            var paymentRows = await periodQuery
                .Where(payment => matchingOrderIds.Contains(payment.OrderId))
                .OrderByDescending(p => p.CreatedAt)
                .Select(p => new
                {
                    OrderId = p.OrderId,
                    CreatedAt = p.CreatedAt,
                    TerminalCodeSnapshot = p.TerminalCodeSnapshot,
                    IsExternalSale = p.Order.IsExternalSale,
                    MesaName = p.Order.AccountLabel != ""
                        ? p.Order.AccountLabel
                        : p.Order.ServiceMode == OrderServiceMode.BarAccount
                            ? string.Format("Cuenta de bar #{0}", p.Order.Id)
                            : (p.Order.Table != null ? p.Order.Table.Name : "Cuenta sin mesa"),
                    MeseroName = p.Order.User.FullName,
                    Subtotal = p.Order.Subtotal,
                    TotalOrder = p.Order.Total,
                    Status = p.Order.Status,
                    Payment = p
                })
                .ToListAsync();

            // The IDs passed may repeat, one per payment; the result is looked up below by
            // OrderId, and an order without an entry gets no refund data.
            var orderAdjustmentMap = await LoadRefundInfoAsync(paymentRows.Select(x => x.OrderId));

            var resultados = new List<ReportSaleRow>();

            foreach (var group in paymentRows.GroupBy(row => row.OrderId))
            {
                // Payments of one order, sorted oldest first so index 0 is the first payment.
                var orderPayments = group
                    .OrderBy(row => row.CreatedAt)
                    .Select(row => row.Payment)
                    .ToList();
                // The earliest row supplies the order-level fields (table, waiter, totals,
                // status), which are the same in every row of the group.
                var orderInfo = group.OrderBy(row => row.CreatedAt).First();
                var folio = orderInfo.OrderId;
                // A local folio text is shown only for a single-payment order; otherwise order 42
                // becomes "Venta 000042".
                var folioTexto = orderPayments.Count == 1 && !string.IsNullOrWhiteSpace(orderPayments[0].LocalFolioText)
                    ? orderPayments[0].LocalFolioText!
                    : $"Venta {orderInfo.OrderId:000000}";
                var mesa = orderInfo.MesaName;
                var mesero = orderInfo.MeseroName;

                // External sales and the "TAKEAWAY_INTERNAL" label show the first payment's
                // cashier in the Mesero column instead of the order's waiter, falling back to
                // "Desconocido".
                if (orderInfo.IsExternalSale)
                {
                    mesa = "VENTA EXTERNA";
                    mesero = orderPayments[0].Cashier?.FullName ?? cajeroDefault;
                }
                else if (string.Equals(mesa, "TAKEAWAY_INTERNAL", StringComparison.OrdinalIgnoreCase))
                {
                    mesa = "EN MOSTRADOR";
                    mesero = orderPayments[0].Cashier?.FullName ?? cajeroDefault;
                }

                // Blank names are dropped and duplicates are compared case-insensitively, so two
                // different cashiers give "Varios" and none gives "Desconocido".
                var cajeroNames = orderPayments
                    .Select(payment => payment.Cashier?.FullName)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var cajero = cajeroNames.Count switch
                {
                    0 => cajeroDefault,
                    1 => cajeroNames[0]!,
                    _ => "Varios"
                };

                var metodo = CalcularMetodoPago(orderPayments);
                // Sums only the in-range payments. If a single payment has a zero or negative
                // Amount and the order is not cancelled, the order Total is used instead; for
                // example, Amount 0 on an order totalling 250 gives 250.
                var saleTotal = orderPayments.Sum(payment => payment.Amount);
                if (saleTotal <= 0m && orderPayments.Count == 1 && orderInfo.Status != OrderStatus.Cancelled)
                {
                    saleTotal = orderInfo.TotalOrder;
                }

                orderAdjustmentMap.TryGetValue(orderInfo.OrderId, out var refundInfo);

                // FechaHora is the first payment's time. Caja prefers each payment's terminal code
                // snapshot over the terminal's current Code, then drops blanks and joins distinct
                // codes, for example "C1, C2". A refund at least equal to the order total is
                // labelled "ANULADA" for the Void kind and "REEMBOLSADA" otherwise. A smaller one
                // is "DEVOLUCIÓN PARCIAL", for example 100 refunded on a total of 300.
                resultados.Add(new ReportSaleRow
                {
                    Folio = folio,
                    FolioTexto = folioTexto,
                    FechaHora = orderPayments[0].CreatedAt,
                    Caja = string.Join(", ", orderPayments
                        .Select(payment =>
                            string.IsNullOrWhiteSpace(payment.TerminalCodeSnapshot)
                                ? payment.Terminal?.Code ?? string.Empty
                                : payment.TerminalCodeSnapshot)
                        .Where(code => !string.IsNullOrWhiteSpace(code))
                        .Distinct(StringComparer.OrdinalIgnoreCase)),
                    Mesa = mesa,
                    Mesero = mesero,
                    Cajero = cajero,
                    Subtotal = orderInfo.Subtotal,
                    Total = saleTotal,
                    OrderTotal = orderInfo.TotalOrder,
                    MetodoPago = metodo,
                    CantidadPagos = orderPayments.Count,
                    Pagos = orderPayments
                        .Select(payment => new ReportPaymentDetail
                        {
                            Metodo = payment.PaymentMethod,
                            Efectivo = payment.CashAmount,
                            Tarjeta = payment.CardAmount,
                            Transferencia = payment.TransferAmount,
                            Importe = payment.Amount
                        })
                        .ToList(),
                    Estado = orderInfo.Status.ToString(),
                    OrderId = orderInfo.OrderId,
                    RefundAmount = refundInfo?.Amount ?? 0m,
                    RefundLabel = refundInfo == null
                        ? string.Empty
                        : refundInfo.Amount >= orderInfo.TotalOrder
                            ? refundInfo.Kind == Helpers.RefundKind.Void
                                ? "ANULADA"
                                : "REEMBOLSADA"
                            : "DEVOLUCIÓN PARCIAL",
                    RefundReason = refundInfo?.Reason ?? string.Empty
                });
            }

            Resultados = resultados;

            // Buckets rows by the hour of their first payment, so hour 14 becomes "14:00 - 14:59".
            // Hours without sales produce no row, and totals use each row's NetTotal.
            VentasPorHora = resultados
                .GroupBy(x => x.FechaHora.Hour)
                .OrderBy(g => g.Key)
                .Select(g => new HourlySalesRow
                {
                    Hora = $"{g.Key:00}:00 - {g.Key:00}:59",
                    Ventas = g.Count(),
                    Total = g.Sum(x => x.NetTotal)
                })
                .ToList();

            // With no payments at all, the item query is skipped and the product list is set
            // empty.
            if (paymentRows.Count == 0)
            {
                VentasPorProducto = new List<ProductSalesRow>();
            }
            else
            {
                // Items are queried separately from the payment rows, and cancelled items are
                // excluded.
                var productItemsQuery = _context.OrderItems
                    .Include(i => i.Product)
                    .Include(i => i.Extras)
                    .AsNoTracking()
                    .Where(i => i.Status != ItemStatus.Cancelled);

                // An item counts when its order has any payment in the date range; the filters are
                // applied again per item rather than reusing matchingOrderIds.
                productItemsQuery = productItemsQuery.Where(i => i.Order.Payments.Any(p => p.CreatedAt >= fechaInicio && p.CreatedAt <= fechaFin));

                if (MeseroSeleccionado != null)
                    productItemsQuery = productItemsQuery.Where(i => i.Order.UserId == MeseroSeleccionado.Id);

                // The cashier condition requires one payment that is both in range and made by
                // that cashier.
                if (CajeroSeleccionado != null)
                    productItemsQuery = productItemsQuery.Where(i => i.Order.Payments.Any(p =>
                        p.CreatedAt >= fechaInicio && p.CreatedAt <= fechaFin && p.CashierUserId == CajeroSeleccionado.Id));

                // Here "Mixto" by amounts means cash and card are both positive. "Tarjeta" and
                // "Efectivo" only require the other of cash or card to be zero, while
                // "Transferencia" requires both to be zero. A stored label always matches, and the
                // payment must fall in the range.
                if (MetodoPagoSeleccionado != null)
                {
                    if (MetodoPagoSeleccionado == "Mixto")
                        productItemsQuery = productItemsQuery.Where(i => i.Order.Payments.Any(p =>
                            ((p.CashAmount > 0 && p.CardAmount > 0) || p.PaymentMethod == "Mixto" || p.PaymentMethod == "Mixed")
                            && p.CreatedAt >= fechaInicio && p.CreatedAt <= fechaFin));
                    else if (MetodoPagoSeleccionado == "Tarjeta")
                        productItemsQuery = productItemsQuery.Where(i => i.Order.Payments.Any(p =>
                            ((p.CardAmount > 0 && p.CashAmount == 0) || p.PaymentMethod == "Tarjeta" || p.PaymentMethod == "Card")
                            && p.CreatedAt >= fechaInicio && p.CreatedAt <= fechaFin));
                    else if (MetodoPagoSeleccionado == "Efectivo")
                        productItemsQuery = productItemsQuery.Where(i => i.Order.Payments.Any(p =>
                            ((p.CashAmount > 0 && p.CardAmount == 0) || p.PaymentMethod == "Efectivo" || p.PaymentMethod == "Cash")
                            && p.CreatedAt >= fechaInicio && p.CreatedAt <= fechaFin));
                    else if (MetodoPagoSeleccionado == "Transferencia")
                        productItemsQuery = productItemsQuery.Where(i => i.Order.Payments.Any(p =>
                            ((p.TransferAmount > 0 && p.CashAmount == 0 && p.CardAmount == 0) || p.PaymentMethod == "Transferencia" || p.PaymentMethod == "Transfer")
                            && p.CreatedAt >= fechaInicio && p.CreatedAt <= fechaFin));
                }

                // ProductName takes a non-blank CustomName first, then the product's name,
                // otherwise null. ExtrasTotal is each extra's unit price times its quantity,
                // summed per item.
                var productItemRows = await productItemsQuery
                    .Select(i => new
                    {
                        ProductId = i.ProductId,
                        ProductName = !string.IsNullOrWhiteSpace(i.CustomName)
                            ? i.CustomName
                            : i.Product != null ? i.Product.Name : null,
                        Quantity = i.Quantity,
                        UnitPrice = i.UnitPrice,
                        ExtrasTotal = i.Extras.Sum(e => e.UnitPrice * e.Quantity)
                    })
                    .ToListAsync();

                // Groups by name, using "Producto #id" when the name is blank, so items sharing a
                // name merge even across product IDs. Extras are added once per item, not per
                // unit: 2 × 50 with extras of 10 gives 110.
                VentasPorProducto = productItemRows
                    .GroupBy(i => !string.IsNullOrWhiteSpace(i.ProductName) ? i.ProductName : $"Producto #{i.ProductId}")
                    .Select(g => new ProductSalesRow
                    {
                        Producto = g.Key,
                        Cantidad = g.Sum(i => i.Quantity),
                        Total = g.Sum(i => (i.UnitPrice * i.Quantity) + i.ExtrasTotal)
                    })
                    .OrderByDescending(x => x.Total)
                    .ToList();
            }

            // Per-waiter counts and NetTotal sums; rows with a blank Mesero are left out.
            var porMesero = resultados
                .Where(x => !string.IsNullOrWhiteSpace(x.Mesero))
                .GroupBy(x => x.Mesero)
                .Select(g => new UserSalesRow
                {
                    Tipo = "Mesero",
                    Usuario = g.Key,
                    Ventas = g.Count(),
                    Total = g.Sum(x => x.NetTotal)
                });

            // The cashier labels "Varios" and "Desconocido" form their own groups, like any other
            // name.
            var porCajero = resultados
                .Where(x => !string.IsNullOrWhiteSpace(x.Cajero))
                .GroupBy(x => x.Cajero)
                .Select(g => new UserSalesRow
                {
                    Tipo = "Cajero",
                    Usuario = g.Key,
                    Ventas = g.Count(),
                    Total = g.Sum(x => x.NetTotal)
                });

            // Sorting by Tipo puts "Cajero" entries before "Mesero" entries, each sorted by total
            // from highest to lowest.
            VentasPorUsuario = porMesero
                .Concat(porCajero)
                .OrderBy(x => x.Tipo)
                .ThenByDescending(x => x.Total)
                .ToList();

            ReportStatus = resultados.Count == 0
                ? "No se encontraron ventas en el periodo seleccionado."
                : $"{resultados.Count} venta(s) encontrada(s).";
        }
        catch (Exception ex)
        {
            // All four lists are emptied so the views do not keep showing a previous report after
            // a failure.
            Resultados = new List<ReportSaleRow>();
            VentasPorHora = new List<HourlySalesRow>();
            VentasPorProducto = new List<ProductSalesRow>();
            VentasPorUsuario = new List<UserSalesRow>();
            // GetBaseException gives the innermost exception, whose message is usually the
            // underlying database error.
            ReportStatus = $"No se pudo cargar el reporte: {ex.GetBaseException().Message}";
            MessageBox.Show(ReportStatus, "Reportes", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs on success and on failure, so the loading flag is cleared and the lock is
            // released either way.
            IsLoading = false;
            _dbLock.Release();
        }
    }
}
