/*
 * Builds the detail rows for a cash cut by merging its payments and drawer movements into one list
 * with the newest entries first. It also deletes a cut after the user confirms, and exports the
 * filtered cut history to an Excel workbook. The export fills in details for any cut whose
 * HasDetailsLoaded flag is not set, and then sets that flag. Deletion detaches the cut's payments,
 * removes its movements and its register record in a single SaveChangesAsync, then calls
 * CargarHistorialAsync and LoadAsync. Two static helpers format folio and reference text for
 * stored payments and for offline sale payloads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.ViewModels;

public partial class CashControlViewModel : ObservableObject
{
    [ObservableProperty] private decimal _totalVendido;
    [ObservableProperty] private decimal _totalEfectivo;
    [ObservableProperty] private decimal _totalTarjeta;
    [ObservableProperty] private decimal _totalTransferencia;
    [ObservableProperty] private decimal _totalDevoluciones;
    [ObservableProperty] private decimal _ingresos;
    [ObservableProperty] private decimal _retiros;
    [ObservableProperty] private decimal _fondoInicial;
    [ObservableProperty] private decimal _totalEsperado;
    [ObservableProperty] private bool _hasOpenRegister;
    [ObservableProperty] private bool _showOpenShiftButton;
    [ObservableProperty] private bool _showMovementButtons;
    [ObservableProperty] private ObservableCollection<CashMovementRow> _movimientos = new();
    [ObservableProperty] private string _montoContadoText = "0.00";
    [ObservableProperty] private string _observaciones = string.Empty;
    [ObservableProperty] private bool _requirePaymentReferenceFolio = true;
    [ObservableProperty] private bool _requireOpenShiftForSales = true;
    [ObservableProperty] private bool _canViewCashHistory;

    /// <summary>
    /// Fills corte.Movimientos with one row per payment and one row per drawer movement of that
    /// register. The export passes showEmptyMessage false so that a bulk load does not pop a dialog
    /// for each empty cut.
    /// </summary>
    private async Task CargarDetalleAsync(CashCutRow corte, bool showEmptyMessage = true)
    {
        // Cleared first so that loading the same cut again does not add its rows twice.
        corte.Movimientos.Clear();

        var pagos = await _context.Payments
            .Include(p => p.Order)
                .ThenInclude(o => o.User)
            .Include(p => p.Cashier)
            .Where(p => p.CashRegisterId == corte.Id)
            .OrderByDescending(p => p.CreatedAt)
            .ToListAsync();

        var mov = await _context.CashDrawerMovements
            .Where(m => m.CashRegisterId == corte.Id)
            .OrderByDescending(m => m.CreatedAt)
            .ToListAsync();

        var items = new List<SaleHistoryRow>();

        foreach (var p in pagos)
        {
            // When PaymentMethod is blank, the label comes from the amounts. For example, cash 50
            // and card 30 gives "Mixto", and cash 0 and card 30 gives "Tarjeta". If both are zero,
            // or only cash is set, the label falls back to "Efectivo".
            var met = string.IsNullOrEmpty(p.PaymentMethod)
                ? (p.CashAmount > 0 && p.CardAmount > 0 ? "Mixto" : p.CardAmount > 0 ? "Tarjeta" : "Efectivo")
                : p.PaymentMethod;

            // Missing order, waiter or cashier navigations give 0 or an empty string instead of
            // failing.
            items.Add(new SaleHistoryRow
            {
                SortAt = p.CreatedAt,
                Hora = p.CreatedAt.ToString("HH:mm"),
                Tipo = "Venta",
                Venta = p.OrderId,
                MetodoPago = met,
                Referencia = BuildPaymentReference(p),
                Monto = p.Amount,
                TotalOrdenado = p.Order?.Total ?? 0,
                Mesero = p.Order?.User?.FullName ?? "",
                Cajero = p.Cashier?.FullName ?? ""
            });
        }

        foreach (var m in mov)
        {
            // Any movement type not listed here is labelled "Movimiento".
            var tipoMov = m.Type switch
            {
                CashDrawerMovementType.InitialFund => "Fondo inicial",
                CashDrawerMovementType.Deposit => "Ingreso",
                CashDrawerMovementType.Withdrawal => "Retiro",
                CashDrawerMovementType.Adjustment => "Ajuste",
                _ => "Movimiento"
            };

            // Venta 0 marks the row as a non-sale, and every movement is shown as cash.
            // Withdrawals are negated, so a withdrawal of 200 shows as -200, while deposits,
            // adjustments and the initial fund keep their sign.
            items.Add(new SaleHistoryRow
            {
                SortAt = m.CreatedAt,
                Hora = m.CreatedAt.ToString("HH:mm"),
                Tipo = tipoMov,
                Venta = 0,
                MetodoPago = "Efectivo",
                Referencia = string.IsNullOrWhiteSpace(m.Reason) ? "" : m.Reason,
                Monto = m.Type == CashDrawerMovementType.Withdrawal ? -m.Amount : m.Amount,
                TotalOrdenado = 0,
                Mesero = "",
                Cajero = ""
            });
        }

        // Each query was ordered on its own, so the merged list is sorted again by SortAt to
        // interleave sales and movements.
        foreach (var i in items.OrderByDescending(i => i.SortAt))
            corte.Movimientos.Add(i);

        // The notice appears only when the cut has neither payments nor movements.
        if (items.Count == 0 && showEmptyMessage)
            MessageBox.Show("Este corte no tiene ventas ni movimientos asociados.", "Información", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private async Task BorrarCorte(object? parameter)
    {
        // Any command parameter other than a CashCutRow makes the command do nothing.
        if (parameter is not CashCutRow corte) return;

        var confirmar = MessageBox.Show(
            $"¿Borrar el corte #{corte.Id}?",
            "Confirmar",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirmar != MessageBoxResult.Yes)
            return;

        try
        {
            // Desvincular pagos antes de borrar el corte
            var pagosDelCorte = await _context.Payments
                .Where(p => p.CashRegisterId == corte.Id)
                .ToListAsync();
            // Payments are kept but left without a cut by clearing their register link. Only the
            // drawer movements are deleted.
            foreach (var pago in pagosDelCorte)
                pago.CashRegisterId = null;

            var movimientos = await _context.CashDrawerMovements
                .Where(m => m.CashRegisterId == corte.Id)
                .ToListAsync();

            _context.CashDrawerMovements.RemoveRange(movimientos);

            var registro = await _context.CashRegisters.FindAsync(corte.Id);
            // If the register row is already gone, the payment and movement changes are still
            // saved.
            if (registro != null)
            {
                _context.CashRegisters.Remove(registro);
            }

            // All detachments and removals are committed together in this one save.
            await _context.SaveChangesAsync();

            // The history list and the current view are reloaded so that the deleted cut
            // disappears from both.
            await CargarHistorialAsync();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al borrar corte: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task ExportarHistorialExcel()
    {
        // With no cuts in the filtered period, the method returns before the file dialog opens.
        if (HistorialCortes.Count == 0)
        {
            MessageBox.Show(
                "No hay cortes en el período seleccionado.",
                "Exportar historial",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The suggested file name carries the current local date and time down to the minute.
        var dialog = new SaveFileDialog
        {
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            FileName = $"Historial_Cortes_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
            Title = "Exportar historial de cortes"
        };

        // ShowDialog returns a nullable bool, so cancel or null both abort the export.
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // Each product row is paired with its cut id so the workbook can attribute product
            // sales to the right cut.
            var products = new List<(int CashRegisterId, CashCutProductRow Product)>();

            foreach (var cut in HistorialCortes)
            {
                // Distinct is needed because one order can have several payments in the same cut
                // and would otherwise be counted more than once.
                var orderIds = await _context.Payments
                    .AsNoTracking()
                    .Where(p => p.CashRegisterId == cut.Id)
                    .Select(p => p.OrderId)
                    .Distinct()
                    .ToListAsync();

                products.AddRange((await BuildProductSalesSummaryAsync(orderIds, cut.Id))
                    .Select(product => (cut.Id, product)));

                // Details are loaded only once per cut. Rows already loaded in the view are reused
                // as they are.
                if (!cut.HasDetailsLoaded)
                {
                    await CargarDetalleAsync(cut, showEmptyMessage: false);
                    cut.HasDetailsLoaded = true;
                }
            }

            var exportService = new CashCutHistoryExcelService();
            await exportService.ExportAsync(
                dialog.FileName,
                HistorialCortes.ToList(),
                products,
                FechaDesde,
                FechaHasta,
                TerminalNombre,
                UsuarioFiltro?.Id > 0 ? UsuarioFiltro.Display : "Todos los usuarios",
                HistorialTotalVendido,
                HistorialTotalEfectivo,
                HistorialTotalTarjeta,
                HistorialTotalTransferencia,
                HistorialTotalEsperado,
                HistorialCortes.Sum(c => c.TotalContado),
                HistorialDiferencia);

            MessageBox.Show(
                "Historial exportado correctamente.",
                "Exportar historial",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // GetBaseException shows the innermost cause rather than a wrapper message.
            MessageBox.Show(
                $"No se pudo exportar el historial: {ex.GetBaseException().Message}",
                "Exportar historial",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Uses the trimmed local folio, or "Orden #" plus the order id when the folio is blank, and
    /// appends any reference folio. For example, folio " A-12 " with reference "9981" gives "A-12 |
    /// Ref: 9981".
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
    /// Same format as BuildPaymentReference, but a blank folio falls back to "Venta offline"
    /// because there is no order id.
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
