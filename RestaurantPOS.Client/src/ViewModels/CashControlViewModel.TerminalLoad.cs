/*
 * Builds the cash-cut screen for one terminal: clears the entry fields, then loads the last closed
 * register, the open register, payments, pending offline sales, refunds and drawer movements.
 * Payments, offline sales and refunds feed the per-method totals. Deposits and withdrawals feed
 * the expected-cash figure. Every source also becomes a row in Movimientos, newest first. The load
 * sets the shared fields _lastCutTime, _currentRegister and _payments, and _lastCutTime must be
 * set before the payment and movement windows are computed from it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Features.Cash;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RestaurantPOS.Client.ViewModels;

public partial class CashControlViewModel : ObservableObject
{
    /// <summary>
    /// Runs its queries one after another on the same _context. Each query filters by terminal
    /// before the totals and rows are built.
    /// </summary>
    private async Task LoadForTerminalAsync(TerminalOption selected)
    {
        var terminal = await ResolveTerminalEntityAsync(selected);

        TerminalNombre = string.IsNullOrWhiteSpace(terminal.Name)
            ? terminal.Code
            : terminal.Name;

        // Clears the counted amount, notes and authorization credentials so values typed for
        // another terminal are not kept.
        IsResultVisible = false;
        IsInputVisible = true;
        MontoContadoText = "";
        Observaciones = "";
        AuthUser = "";
        AuthPassword = "";

        var closedRegistersQuery = _context.CashRegisters
            .AsNoTracking()
            .Where(c => c.ClosedAt != null);

        // A terminal with a positive Id matches records by foreign key or by stored code snapshot.
        // Otherwise only the code snapshot can match.
        if (terminal.Id > 0)
        {
            closedRegistersQuery = closedRegistersQuery.Where(c =>
                c.TerminalId == terminal.Id ||
                c.TerminalCodeSnapshot == terminal.Code);
        }
        else
        {
            closedRegistersQuery = closedRegistersQuery.Where(c =>
                c.TerminalCodeSnapshot == terminal.Code);
        }

        var lastClosedRegister = await closedRegistersQuery
            .OrderByDescending(c => c.ClosedAt)
            .FirstOrDefaultAsync();

        // With no closed register, DateTime.MinValue makes the window below admit every unassigned
        // payment and movement for this terminal.
        _lastCutTime = lastClosedRegister?.ClosedAt ?? DateTime.MinValue;

        // Unlike the other queries this one has no AsNoTracking, so EF Core tracks the returned
        // register in _context.
        var currentRegisterQuery = _context.CashRegisters
            .AsQueryable()
            .Where(c => c.ClosedAt == null);

        if (terminal.Id > 0)
        {
            currentRegisterQuery = currentRegisterQuery.Where(c =>
                c.TerminalId == terminal.Id ||
                c.TerminalCodeSnapshot == terminal.Code);
        }
        else
        {
            currentRegisterQuery = currentRegisterQuery.Where(c =>
                c.TerminalCodeSnapshot == terminal.Code);
        }

        // If several registers are open, the one opened most recently is used.
        _currentRegister = await currentRegisterQuery
            .OrderByDescending(c => c.OpenedAt)
            .FirstOrDefaultAsync();

        // The window starts when the open register was opened, or at the last cut if none is open.
        var paymentWindowStart = _currentRegister?.OpenedAt ?? _lastCutTime;

        var paymentsQuery = _context.Payments
            .Include(p => p.CashRegister)
            .AsQueryable();

        if (terminal.Id > 0)
        {
            paymentsQuery = paymentsQuery.Where(p =>
                p.TerminalId == terminal.Id ||
                p.TerminalCodeSnapshot == terminal.Code);
        }
        else
        {
            paymentsQuery = paymentsQuery.Where(p =>
                p.TerminalCodeSnapshot == terminal.Code);
        }

        // Keeps payments with no register created at or after the window start, plus payments on
        // any still-open register of this terminal, whatever their date.
        var payments = await paymentsQuery
            .Where(p =>
                ((p.CashRegisterId == null || p.CashRegister == null) &&
                 p.CreatedAt >= paymentWindowStart) ||
                (p.CashRegister != null && p.CashRegister.ClosedAt == null))
            .ToListAsync();

        _payments = payments;

        TotalVendido = payments.Sum(p => p.Amount);
        TotalEfectivo = payments.Sum(p => GetCashPortion(p));
        TotalTarjeta = payments.Sum(p => p.CardAmount);
        TotalTransferencia = payments.Sum(p => p.TransferAmount);

        // Standalone stations skip the offline outbox, so only non-standalone stations add queued
        // sales that have not reached the database.
        var pendingOfflineClose = _terminalContext.IsStandaloneStation
            ? Array.Empty<OfflineSaleOutboxItem>()
            : _offlineOutboxService.GetPendingSales(terminal.Code);

        if (pendingOfflineClose.Count > 0)
        {
            TotalVendido += pendingOfflineClose.Sum(x => x.Sale.Total);
            TotalEfectivo += pendingOfflineClose.Sum(x =>
            {
                // Uses the same rule as GetCashPortion. For example, Total 100, CashAmount 150 and
                // CardAmount 0 count 100 as cash. CashAmount 40 with CardAmount 60 counts 40.
                var pm = (x.Sale.PaymentMethod ?? "").Trim();
                bool isCashOnly =
                    string.Equals(pm, "Efectivo", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(pm, "Cash", StringComparison.OrdinalIgnoreCase) ||
                    (x.Sale.CashAmount > 0m && x.Sale.CardAmount == 0m);

                return isCashOnly
                    ? Math.Min(x.Sale.CashAmount, x.Sale.Total)
                    : x.Sale.CashAmount;
            });

            TotalTarjeta += pendingOfflineClose.Sum(x => x.Sale.CardAmount);
            TotalTransferencia += pendingOfflineClose.Sum(x => x.Sale.TransferAmount);
        }

        Ingresos = 0m;
        Retiros = 0m;

        // Refunds are loaded only for an open register. Without one the list is empty and the
        // totals are not reduced.
        var refunds = _currentRegister == null
            ? new List<CashRefundRecord>()
            : await CashRefundQueryService.LoadForCashRegisterAsync(
                _context,
                _refundService,
                _currentRegister.Id);

        TotalDevoluciones = refunds.Sum(r => r.Amount);
        // Refund amounts are subtracted from the overall total and from each payment-method total.
        TotalVendido -= TotalDevoluciones;
        TotalEfectivo -= refunds.Sum(r => r.CashAmount);
        TotalTarjeta -= refunds.Sum(r => r.CardAmount);
        TotalTransferencia -= refunds.Sum(r => r.TransferAmount);

        HasOpenRegister = _currentRegister != null;
        ShowOpenShiftButton = !HasOpenRegister;
        ShowMovementButtons = HasOpenRegister;

        var openingBalance = _currentRegister?.OpeningBalance ?? 0m;
        FondoInicial = openingBalance;

        var windowStart = _currentRegister?.OpenedAt ?? _lastCutTime;
        var movsQuery = _context.CashDrawerMovements
            .AsNoTracking()
            .Include(m => m.CashRegister)
            .AsQueryable();

        if (terminal.Id > 0)
        {
            movsQuery = movsQuery.Where(m =>
                m.TerminalId == terminal.Id ||
                m.TerminalCodeSnapshot == terminal.Code);
        }
        else
        {
            movsQuery = movsQuery.Where(m =>
                m.TerminalCodeSnapshot == terminal.Code);
        }

        // Keeps movements made since the window start that have no register or belong to an open
        // one.
        var movements = await movsQuery
            .Where(m => m.CreatedAt >= windowStart)
            .Where(m =>
                m.CashRegisterId == null ||
                m.CashRegister == null ||
                m.CashRegister.ClosedAt == null)
            .ToListAsync();

        // Opening-type movements are not counted here. The opening balance enters through
        // FondoInicial instead.
        Ingresos = movements
            .Where(m =>
                m.Type == CashDrawerMovementType.Deposit ||
                (m.Type == CashDrawerMovementType.Adjustment && m.Amount > 0))
            .Sum(m => m.Amount);

        // Negative adjustments whose reason starts with "Reembolso" or "Anulación" are left out. A
        // withdrawal of 200 plus an adjustment of -30 for another reason gives Retiros 230.
        Retiros = movements
            .Where(m =>
                m.Type == CashDrawerMovementType.Withdrawal ||
                (m.Type == CashDrawerMovementType.Adjustment &&
                    m.Amount < 0 &&
                    !m.Reason.StartsWith("Reembolso", StringComparison.OrdinalIgnoreCase) &&
                    !m.Reason.StartsWith("Anulación", StringComparison.OrdinalIgnoreCase)))
            .Sum(m => Math.Abs(m.Amount));

        // Receives the opening balance, cash sales net of refunds, deposits and withdrawals. It is
        // computed before the grid rows are built.
        var expectedCash = CashCutCalculationService.CalculateExpectedCash(
            openingBalance,
            TotalEfectivo,
            Ingresos,
            Retiros);

        TotalEsperado = expectedCash;
        NotifyCashSummaryChanged();

        // Rows from all four sources are collected first, then added in one pass sorted by SortAt
        // descending.
        Movimientos.Clear();
        var rows = new List<CashMovementRow>();

        foreach (var p in payments)
        {
            rows.Add(new CashMovementRow
            {
                SortAt = p.CreatedAt,
                Hora = p.CreatedAt.ToString("HH:mm"),
                Tipo = "Venta",
                MetodoPago = p.PaymentMethod,
                Referencia = BuildPaymentReference(p),
                Monto = p.Amount
            });
        }

        foreach (var offline in pendingOfflineClose)
        {
            rows.Add(new CashMovementRow
            {
                SortAt = offline.Sale.CreatedAt,
                Hora = offline.Sale.CreatedAt.ToString("HH:mm"),
                Tipo = "Venta (Offline)",
                MetodoPago = offline.Sale.PaymentMethod,
                Referencia = BuildOfflinePaymentReference(offline.Sale),
                Monto = offline.Sale.Total
            });
        }

        foreach (var m in movements)
        {
            var tipo = m.Type switch
            {
                CashDrawerMovementType.Opening => "Fondo inicial",
                CashDrawerMovementType.Deposit => "Ingreso",
                CashDrawerMovementType.Withdrawal => "Retiro",
                CashDrawerMovementType.Adjustment => "Ajuste",
                _ => "Movimiento"
            };

            // Withdrawals are shown as negative amounts. Adjustments keep their stored sign, and
            // deposits and openings stay positive.
            var signed = m.Type == CashDrawerMovementType.Withdrawal ? -m.Amount : m.Amount;

            rows.Add(new CashMovementRow
            {
                SortAt = m.CreatedAt,
                Hora = m.CreatedAt.ToString("HH:mm"),
                Tipo = tipo,
                MetodoPago = "Efectivo",
                Referencia = string.IsNullOrWhiteSpace(m.Reason) ? "" : m.Reason,
                Monto = signed
            });
        }

        foreach (var refund in refunds)
        {
            rows.Add(new CashMovementRow
            {
                SortAt = refund.CreatedAt,
                Hora = refund.CreatedAt.ToString("HH:mm"),
                Tipo = refund.Kind == RefundKind.Void ? "Anulación" : "Reembolso",
                MetodoPago = GetRefundPaymentMethod(refund),
                Referencia = $"Orden #{refund.OrderId} - {refund.Reason}",
                Monto = -refund.Amount
            });
        }

        foreach (var row in rows.OrderByDescending(r => r.SortAt))
            Movimientos.Add(row);

        // The user list is ensured after the summary is filled. History is reloaded only while its
        // panel is visible.
        await EnsureUsuariosAsync();
        if (IsHistoryVisible)
            await CargarHistorialAsync();
    }

    /// <summary>
    /// For a method named Efectivo or Cash, or cash with no card part, returns the smaller of cash
    /// tendered and the amount, which drops change. For example, Amount 100 with CashAmount 120
    /// returns 100. Otherwise it returns CashAmount unchanged, so a split of 30 cash and 70 card
    /// returns 30.
    /// </summary>
    internal static decimal GetCashPortion(Payment p)
    {
        var m = (p.PaymentMethod ?? "").Trim();
        if (string.Equals(m, "Efectivo", StringComparison.OrdinalIgnoreCase)
            || string.Equals(m, "Cash", StringComparison.OrdinalIgnoreCase)
            || (p.CashAmount > 0 && p.CardAmount == 0))
            return Math.Min(p.CashAmount, p.Amount);
        return p.CashAmount;
    }

    /// <summary>
    /// Uses the local folio text, or falls back to the order number. For example, an empty folio,
    /// OrderId 15 and ReferenceFolio "A1" give "Orden #15 | Ref: A1".
    /// </summary>
    private static string BuildPaymentReference(Payment payment)
    {
        var localFolio = !string.IsNullOrWhiteSpace(payment.LocalFolioText)
            ? payment.LocalFolioText.Trim()
            : $"Orden #{payment.OrderId}";

        var paymentReference = (payment.ReferenceFolio ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(paymentReference)
            ? localFolio
            : $"{localFolio} | Ref: {paymentReference}";
    }

    /// <summary>
    /// Works like BuildPaymentReference, but falls back to "Venta offline" because an offline sale
    /// has no order number here.
    /// </summary>
    private static string BuildOfflinePaymentReference(OfflineSalePayload sale)
    {
        var localFolio = string.IsNullOrWhiteSpace(sale.LocalFolioText)
            ? "Venta offline"
            : sale.LocalFolioText.Trim();

        var paymentReference = (sale.ReferenceFolio ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(paymentReference)
            ? localFolio
            : $"{localFolio} | Ref: {paymentReference}";
    }
}
