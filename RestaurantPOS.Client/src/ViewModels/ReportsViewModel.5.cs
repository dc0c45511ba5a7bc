/*
 * Provides the sales-history report screen: it queries sales by date range, waiter, cashier and
 * payment method, enriches each row with its item breakdown, and pages and summarizes the results.
 * It also offers per-sale actions: change payment method, delete, cancel, reprint, refund or
 * discount, and CSV export. Filter changes trigger GenerarReporteAsync, either at once or through
 * a 300 ms date debounce. A generation counter discards results from reports that have been
 * overtaken by newer ones. Every change to the result set goes through reassigning Resultados,
 * whose change handler refreshes the pagination and summary bindings. UI-bound state is written
 * through the dispatcher service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Enums;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Core.Services;

namespace RestaurantPOS.Client.ViewModels;

/// <summary>
/// Historial & búsqueda de ventas con paginación, filtros y acciones show/void/return.
/// </summary>
public partial class ReportsViewModel : ObservableObject
{
    /// <summary>
    /// Only the sale repository is resolved as required by the DI constructor; the rest may be
    /// null. Whether _api is present decides, throughout the class, between the remote service path
    /// and the local repository or filter-service path.
    /// </summary>
    private readonly ISaleRepository? _saleRepo;
    private readonly IRestaurantService? _api;
    private readonly IUserRepository? _users;
    private readonly IPaymentMethodCatalog? _paymentMethods;
    private readonly IDispatcherService? _dispatcher;
    private readonly IPrintService? _print;
    private readonly ReportFilterService? _filterService;
    private readonly IOperatingCostService? _costService;

    /// <summary>
    /// Sets only the default filters; every service stays null, so report generation returns
    /// immediately and the commands hit their null guards.
    /// </summary>
    public ReportsViewModel()
    {
        Desde        = DateTime.Today.AddDays(-7);
        Hasta        = DateTime.Today;
        MetodoPagoSeleccionado = "Todos";
    }

    public ReportsViewModel(
        IServiceProvider services,
        IDispatcherService dispatcher,
        IPrintService print,
        ReportFilterService filterService,
        IOperatingCostService costService)
    {
        // GetRequiredService throws when no repository is registered, while GetService returns
        // null for the optional services.
        _saleRepo       = services.GetRequiredService<ISaleRepository>();
        _api            = services.GetService<IRestaurantService>();
        _users          = services.GetService<IUserRepository>();
        _paymentMethods = services.GetService<IPaymentMethodCatalog>();
        _dispatcher     = dispatcher;
        _print          = print;
        _filterService  = filterService;
        _costService    = costService;

        // Default a últimos 7 días.
        Desde        = DateTime.Today.AddDays(-7);
        // Assigning Desde and Hasta here fires their change handlers, which schedule a debounced
        // report 300 ms later; _filterService is already set by this point.
        Hasta        = DateTime.Today;
        MetodoPagoSeleccionado = "Todos";
        Meseros      = new List<User>();
        Cajeros      = new List<User>();
        MetodosPago  = new List<string>();

        // This equals the field's initializer, so the generated setter sees no change and
        // OnPageSizeChanged does not run.
        PageSize = 25;
    }

    // ── PROPERTIES ───────────────────────────────────────────────────────────

    [ObservableProperty]
    private DateTime _desde;

    [ObservableProperty]
    private DateTime _hasta;

    [ObservableProperty]
    private User? _meseroSeleccionado;

    [ObservableProperty]
    private User? _cajeroSeleccionado;

    [ObservableProperty]
    private string? _metodoPagoSeleccionado;

    [ObservableProperty]
    private List<User> _meseros = new();

    [ObservableProperty]
    private List<User> _cajeros = new();

    [ObservableProperty]
    private List<string> _metodosPago = new();

    [ObservableProperty]
    private List<ReportSaleRow> _resultados = new();

    /// <summary>
    /// One-based page index; GoToPage assigns it without clamping, so the CanExecute checks on the
    /// paging commands keep it in range.
    /// </summary>
    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _pageSize = 25;

    [ObservableProperty]
    private List<HourlySalesRow> _ventasPorHora = new();

    [ObservableProperty]
    private List<ProductSalesRow> _ventasPorProducto = new();

    [ObservableProperty]
    private List<UserSalesRow> _ventasPorUsuario = new();

    /// <summary>
    /// Drives which sale's detail is shown and whether the reprint command is enabled.
    /// </summary>
    [ObservableProperty]
    private ReportSaleRow? _seleccionActual;

    [ObservableProperty]
    private List<OrderItem> _detalleItems = new();

    /// <summary>
    /// Free-text status line shown to the user; most commands overwrite it with their outcome or an
    /// error message.
    /// </summary>
    [ObservableProperty]
    private string _reportStatus = "Listo";

    [ObservableProperty]
    private bool _isLoading;

    // ── OBSERVABLE PROPERTY CHANGED ────────────────
    private bool _suppressFilterRefresh;

    /// <summary>
    /// Date edits are debounced, unlike the waiter, cashier and payment filters below, which start
    /// a report immediately on each change.
    /// </summary>
    partial void OnDesdeChanged(DateTime value) => ScheduleDateRefresh();
    partial void OnHastaChanged(DateTime value) => ScheduleDateRefresh();

    partial void OnMeseroSeleccionadoChanged(User? value)
    {
        // The flag lets LimpiarFiltrosAsync reset several filters at once and run a single report
        // instead of one per property.
        if (!_suppressFilterRefresh)
            _ = GenerarReporteAsync();
    }

    partial void OnCajeroSeleccionadoChanged(User? value)
    {
        if (!_suppressFilterRefresh)
            _ = GenerarReporteAsync();
    }

    partial void OnMetodoPagoSeleccionadoChanged(string? value)
    {
        if (!_suppressFilterRefresh)
            _ = GenerarReporteAsync();
    }

    // Cuando cambia el resultado base o el tamaño de página, recalcular totales acumulativos
    // para mostrarlos correctamente sin depender de lo paginado actual.
    partial void OnResultadosChanged(List<ReportSaleRow> value)
    {
        // Reassigning Resultados is the only path that refreshes totals and page state, which is
        // why the commands below replace the list instead of only editing it in place.
        RefreshPagination();
    }

    partial void OnCurrentPageChanged(int value) => RefreshPagination();

    /// <summary>
    /// Resets to the first page so the view is not left beyond the new page count. For example,
    /// with 100 rows on page 4 at size 25, switching to size 50 lands on page 1.
    /// </summary>
    partial void OnPageSizeChanged(int value)
    {
        CurrentPage = 1;
        RefreshPagination();
    }

    partial void OnSeleccionActualChanged(ReportSaleRow? value)
    {
        // Both commands' CanExecute depend on the selection or row status, so they must be
        // re-queried whenever the selection changes.
        ReimprimirTicketCommand.NotifyCanExecuteChanged();
        ProcesarDevolucionCommand.NotifyCanExecuteChanged();
    }

    // ── DEBOUNCE DE FECHAS ─────────────────────────────────────────────────
    private CancellationTokenSource? _dateDebounce;

    /// <summary>
    /// Each call starts a fresh token and cancels the pending one. For example, editing Desde and
    /// then Hasta within 300 ms produces a single report.
    /// </summary>
    private void ScheduleDateRefresh()
    {
        var cts1 = new CancellationTokenSource();
        // The atomic swap lets exactly one caller take ownership of the previous source, which
        // that caller then cancels and disposes.
        var old = Interlocked.Exchange(ref _dateDebounce, cts1);
        old?.Cancel();
        old?.Dispose();
        _ = DebouncedRefreshAsync(cts1.Token);
    }

    private async Task DebouncedRefreshAsync(CancellationToken ct)
    {
        try
        {
            // When the token is canceled, Task.Delay throws OperationCanceledException, which the
            // empty catch swallows so a superseded refresh ends quietly.
            await Task.Delay(300, ct).ConfigureAwait(false);
            // Covers a cancellation that arrives after the delay completes but before the report
            // starts.
            if (ct.IsCancellationRequested) return;
            await GenerarReporteAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    // ── COMMANDS ─────────────────────────────────────────────────────────────

    [RelayCommand(CanExecute = nameof(CanPreviousPage))]
    private void PreviousPage() => GoToPage(CurrentPage - 1);

    [RelayCommand(CanExecute = nameof(CanNextPage))]
    private void NextPage() => GoToPage(CurrentPage + 1);

    [RelayCommand(CanExecute = nameof(CanPreviousPage))]
    private void FirstPage() => GoToPage(1);

    /// <summary>
    /// Jumps to TotalPages, the computed page count that RefreshPagination announces.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanNextPage))]
    private void LastPage() => GoToPage(TotalPages);

    [RelayCommand]
    private void GoToPage(int page)
    {
        // Setting CurrentPage already triggers RefreshPagination; the explicit notifications
        // repeat the CanExecute refresh for direct calls.
        CurrentPage = page;
        PreviousPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
        FirstPageCommand.NotifyCanExecuteChanged();
        LastPageCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private async Task CargarFiltrosAsync()
    {
        // With the remote service, only active users are kept; the repository fallback returns
        // every user, and with neither source the list is empty.
        var meserosLoad = _api is not null
            ? (await _api.GetUsersAsync().ConfigureAwait(false)).Where(u => u.IsActive).ToList()
            : (_users is not null ? await _users.GetAllAsync().ConfigureAwait(false) : new List<User>());
        // The cashier list is the subset of loaded users whose role is Cajero, while the waiter
        // list keeps all of them.
        var cajerosLoad = meserosLoad.Where(u => u.Rol == UserRole.Cajero).ToList();
        var metodos     = _paymentMethods is not null
            ? await _paymentMethods.GetActiveNamesAsync().ConfigureAwait(false)
            : new List<string>();

        // Assumes a dispatcher was injected. The completion source makes the method wait until the
        // three lists have been assigned on the UI thread.
        var d1 = _dispatcher!;
        var fut = new TaskCompletionSource<object?>();
        if (!d1.IsOnDispatcherThread)
        {
            d1.InvokeAsync(() => { Meseros = meserosLoad; Cajeros = cajerosLoad; MetodosPago = metodos; fut.SetResult(null); });
            await fut.Task;
        }
        else { Meseros = meserosLoad; Cajeros = cajerosLoad; MetodosPago = metodos; }
    }

    [RelayCommand]
    private async Task LimpiarFiltrosAsync()
    {
        // The flag only gates the waiter, cashier and payment handlers. The date assignments still
        // go through the debounce, which may start one more report 300 ms later.
        _suppressFilterRefresh = true;
        Desde = DateTime.Today.AddDays(-7);
        Hasta = DateTime.Today;
        MeseroSeleccionado  = null;
        CajeroSeleccionado = null;
        MetodoPagoSeleccionado = "Todos";
        _suppressFilterRefresh = false;
        await GenerarReporteAsync();
    }

    private int _reportGeneration;

    [RelayCommand]
    private async Task GenerarReporteAsync()
    {
        if (_filterService is null) return;
        // Each run takes a new generation number, so a slower, older run can recognize that a
        // newer one has started and drop its rows.
        var gen = Interlocked.Increment(ref _reportGeneration);
        // Sets the loading flag on the UI thread before the queries start; the finally block
        // clears it even when the query throws.
        await _dispatcher!.RunAsync(() => { IsLoading = true; ReportStatus = "Generando..."; });
        try
        {
            var rows = _api is not null
                ? await _api.GetSalesReportAsync(Desde, Hasta, MeseroSeleccionado?.Id, CajeroSeleccionado?.Id,
                    (string.IsNullOrWhiteSpace(MetodoPagoSeleccionado) || MetodoPagoSeleccionado == "Todos") ? null : MetodoPagoSeleccionado)
                : await _filterService.GenerarReporteAsync(
                    Desde, Hasta, MeseroSeleccionado?.Id, CajeroSeleccionado?.Id,
                    (string.IsNullOrWhiteSpace(MetodoPagoSeleccionado) || MetodoPagoSeleccionado == "Todos") ? null : MetodoPagoSeleccionado);

            // Obtener detalles de items para todos los resultados
            var saleIds = rows.Select(r => r.SaleId).ToList();
            // Items arrive as a dictionary keyed by sale ID; sales with no entry keep whatever
            // breakdown fields the query already filled.
            var items = _api is not null
                ? await _api.GetSaleItemsAsync(saleIds)
                : await _filterService.GetItemsParaVentasAsync(saleIds);

            // Asignar items a cada fila de ReportSaleRow
            foreach (var row in rows)
            {
                // For example, items 2x Burger and 1x Soda give Productos "2x Burger, 1x Soda".
                // Combos, promos and kids' items append their chosen components in parentheses.
                if (items.TryGetValue(row.SaleId, out var itemsList))
                {
                    // Llenar los campos de desglose de items
                    row.Productos = string.Join(", ", itemsList.Select(i => $"{i.Quantity}x {i.MenuItemName}"));

                    // Separar por tipo de item
                    var simples = itemsList.Where(i => i.ItemType == OrderItemType.ProductoSimple);
                    var combos = itemsList.Where(i => i.ItemType == OrderItemType.Combo);
                    var promos = itemsList.Where(i => i.ItemType == OrderItemType.Promo);
                    var niños = itemsList.Where(i => i.ItemType == OrderItemType.NiñosComen);

                    row.Simples = string.Join(", ", simples.Select(i => $"{i.Quantity}x {i.MenuItemName}"));
                    row.Combos = string.Join(", ", combos.Select(i => $"{i.Quantity}x {i.MenuItemName} ({string.Join(", ", i.SelectedItems.Select(s => s.MenuItemName))})"));
                    row.Promos = string.Join(", ", promos.Select(i => $"{i.Quantity}x {i.MenuItemName} ({string.Join(", ", i.SelectedItems.Select(s => s.MenuItemName))})"));
                    row.Niños = string.Join(", ", niños.Select(i => $"{i.Quantity}x {i.MenuItemName} ({string.Join(", ", i.SelectedItems.Select(s => s.MenuItemName))})"));

                    // Resumen de precios del item principal
                    row.ResumenPreciosText = string.Join("; ", simples.Select(i => $"{i.Quantity}x {i.MenuItemName} @ ${i.UnitPrice:N0}"));

                    // Adicionales del item principal (si están serializados separados por " | ")
                    row.Adicionales = simples.FirstOrDefault()?.Adicionales ?? "";

                    // The count reported by the query is kept when it is non-zero; otherwise it
                    // falls back to the number of item lines.
                    if (row.ItemsCount == 0)
                    {
                        row.ItemsCount = itemsList.Count;
                    }
                }
            }

            await _dispatcher!.RunAsync(() =>
            {
                // A run that is no longer the latest returns here, leaving the newer results in
                // place.
                if (gen != Volatile.Read(ref _reportGeneration)) return;
                Resultados = rows;
                ReportStatus = $"{rows.Count} ventas";
                if (rows.Count == 0 && _api is not null)
                    ReportStatus = "Obmetix Search: 0 ventas (hoy=" + DateTime.Today.ToString("d") + ")";

                // Analytics start only after Resultados has been replaced, so they read this run's
                // rows; the call is not awaited.
                _ = CargarAnalyticsAsync();
            });
        }
        catch (Exception ex) { ReportStatus = "Error: " + ex.Message; }
        finally { await _dispatcher!.RunAsync(() => IsLoading = false); }
    }

    private async Task CargarAnalyticsAsync()
    {
        // With no results the method exits early, so the hourly, product and user charts keep
        // their previous values.
        if (_filterService is null || !Resultados.Any()) return;

        var snapshot = Resultados;
        var saleIds = snapshot.Select(r => r.SaleId).ToList();
        var desde = Desde;
        // Extends Hasta to the last tick of that day, 23:59:59.9999999, so sales made on the final
        // day are included in the per-user query.
        var hasta = Hasta.Date.AddDays(1).AddTicks(-1);

        // The three queries run concurrently. Hourly and product figures are keyed by the sale IDs
        // of the snapshot, while per-user figures use the date range.
        var horarioTask = _filterService.GetVentasPorHoraAsync(saleIds);
        var productosTask = _filterService.GetVentasPorProductoAsync(saleIds);
        var usuariosTask = _filterService.GetVentasPorUsuarioAsync(desde, hasta);

        await Task.WhenAll(horarioTask, productosTask, usuariosTask);

        var horario = await horarioTask;
        var productos = await productosTask;
        var usuarios = await usuariosTask;

        foreach (var row in snapshot)
        {
            if (row.TotalRefunded <= 0) continue;
            // Refunds are folded into the row itself. For example, a GrandTotal of 50,000 with
            // 12,000 refunded becomes 38,000, and a refund of 60,000 clamps to 0.
            var net = row.GrandTotal - row.TotalRefunded;
            if (net < 0) net = 0;

            row.GrandTotal = net;
            row.TotalPagado = net;
            // For courtesy sales the net amount is recorded as courtesy and nothing counts as
            // paid.
            if (row.PaymentMethod != null &&
                row.PaymentMethod.Equals("Cortesía", StringComparison.OrdinalIgnoreCase))
            {
                row.MontoCortesia = net;
                row.TotalPagado = 0;
            }
        }
        // Rows were changed in place, so a new list is assigned to re-fire RefreshPagination. This
        // is skipped when a newer report has already replaced the list.
        if (ReferenceEquals(Resultados, snapshot))
            Resultados = new(snapshot);

        // Chart series are assigned on the UI thread in a single callback.
        await _dispatcher!.RunAsync(() =>
        {
            VentasPorHora = horario;
            VentasPorProducto = productos;
            VentasPorUsuario = usuarios;
        });
    }

    /// <summary>Recalcula Page / TotalPages y notifica dependientes (CanExecute y texto).</summary>
    private void RefreshPagination()
    {
        // These properties are computed from Resultados and the paging fields, so raising change
        // notifications makes the bindings re-read them.
        OnPropertyChanged(nameof(Page));
        OnPropertyChanged(nameof(TotalPages));
        OnPropertyChanged(nameof(PageStatus));
        OnPropertyChanged(nameof(TotalVentas));
        OnPropertyChanged(nameof(ClientesUnicos));
        OnPropertyChanged(nameof(ClientesUnicosActivos));
        OnPropertyChanged(nameof(ClientesRecurrentes));
        OnPropertyChanged(nameof(InversionTotal));
        OnPropertyChanged(nameof(ZReportNeto));
        PreviousPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
        FirstPageCommand.NotifyCanExecuteChanged();
        LastPageCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private async Task CambiarMetodoPago(ReportSaleRow row)
    {
        if (_dispatcher is null) return;

        // The dialog returns the new list of payments, or null when the user cancels.
        var pagos = await _dispatcher.RunAsync(async () =>
        {
            return await _showOrderDetailDialog.ShowAsync(
                "Cambiar Método de Pago",
                $"Mesa {row.NumeroMesa} — {row.SaleDate:dd/MM/yyyy HH:mm} — ${row.Total:N0}",
                DetalleItems.ToList(),
                row.Total);
        });

        if (pagos is null) return; // Cancelado

        // The sale's headline method becomes the first payment's method, or an empty string when
        // the list is empty.
        var metodoPago = pagos.Count > 0 ? pagos[0].MetodoPago : "";
        await _dispatcher.RunAsync(async () =>
        {
            var sale = await _saleRepo!.GetByIdAsync(row.SaleId);
            if (sale is null) return;

            sale.MetodoPago = metodoPago;
            sale.Pagos = pagos;

            await _saleRepo.SaveChangesAsync();

            // Refrescar la lista
            var index = Resultados.FindIndex(r => r.SaleId == row.SaleId);
            if (index >= 0)
            {
                // The replacement row copies only a subset of fields from the reloaded sale, so
                // breakdown text and refund figures are missing until the next report. The list is
                // then reassigned, because an indexed write on a List does not notify the view.
                Resultados[index] = new ReportSaleRow
                {
                    SaleId = sale.Id,
                    SaleDate = sale.ClosedAt ?? sale.CreatedAt,
                    NumeroMesa = sale.Order?.Table?.TableNumber ?? "",
                    MeseroNombre = sale.Order?.Mesero?.FullName ?? "",
                    CajeroNombre = sale.Cajero?.FullName ?? "",
                    ItemsCount = sale.Order?.Items?.Count ?? 0,
                    Total = sale.Total,
                    PaymentMethod = sale.MetodoPago,
                    Status = sale.Status,
                    TotalPagado = sale.TotalPagado,
                };
                Resultados = new(Resultados);
            }

            ReportStatus = $"Método de pago actualizado para Mesa {row.NumeroMesa}";

            // Recargar detalle de la venta actual si es la misma
            if (SeleccionActual?.SaleId == row.SaleId)
                DetalleItems = await _filterService!.GetItemsParaVentaAsync(row.SaleId);
        });
    }

    [RelayCommand]
    private async Task SeleccionarVentaAsync(ReportSaleRow? row)
    {
        if (row is null || _dispatcher is null) return;

        // The completion source lets a caller on another thread await the load and receive any
        // exception it raises.
        var d = _dispatcher;
        var tcs = new TaskCompletionSource<object?>();
        var action = async () =>
        {
            try
            {
                // Items are loaded before SeleccionActual is set, so the detail is already filled
                // when the selection handler re-evaluates the commands.
                var items = await _filterService!.GetItemsParaVentaAsync(row.SaleId);
                DetalleItems = items;
                SeleccionActual = row;
                tcs.SetResult(null);
            }
            catch (Exception ex) { tcs.SetException(ex); }
        };
        if (!d.IsOnDispatcherThread)
        {
            d.InvokeAsync(action);
            await tcs.Task;
        }
        else { await action(); }
    }

    [RelayCommand]
    private async Task EliminarVentaAsync(ReportSaleRow? row)
    {
        if (row is null || _saleRepo is null) return;
        var confirm = Confirm($"¿Eliminar la venta de la Mesa {row.NumeroMesa} del {row.SaleDate:dd/MM/yyyy HH:mm} por ${row.Total:N0}? Esta acción no se puede deshacer.",
            "Confirmar eliminación");
        // Any answer other than Yes leaves the sale untouched.
        if (confirm != MessageBoxResult.Yes) return;

        await _dispatcher!.RunAsync(async () =>
        {
            var sale = await _saleRepo.GetByIdAsync(row.SaleId);
            // SaveChangesAsync still runs and the row is still removed from the list when the sale
            // is no longer in the repository.
            if (sale is not null)
                _saleRepo.Remove(sale);
            await _saleRepo.SaveChangesAsync();
            // Filtering into a new list both removes the row and fires the change handler that
            // refreshes the totals.
            Resultados = Resultados.Where(r => r.SaleId != row.SaleId).ToList();
            ReportStatus = $"Venta eliminada (Mesa {row.NumeroMesa})";
            if (SeleccionActual?.SaleId == row.SaleId)
            {
                SeleccionActual = null;
                DetalleItems = new();
            }
        });
    }

    [RelayCommand]
    private async Task CancelarVentaAsync(ReportSaleRow? row)
    {
        if (row is null || _saleRepo is null) return;
        var confirm = Confirm($"¿Cancelar la venta de la Mesa {row.NumeroMesa} del {row.SaleDate:dd/MM/yyyy HH:mm} por ${row.Total:N0}? Esta acción no se puede deshacer.",
            "Confirmar cancelación");
        if (confirm != MessageBoxResult.Yes) return;

        await _dispatcher!.RunAsync(async () =>
        {
            var sale = await _saleRepo.GetByIdAsync(row.SaleId);
            if (sale is not null)
            {
                // The status is persisted only when the sale exists. The list row below is rebuilt
                // as Cancelada whenever it is present.
                sale.Status = SaleStatus.Cancelada;
                await _saleRepo.SaveChangesAsync();
            }
            var index = Resultados.FindIndex(r => r.SaleId == row.SaleId);
            if (index >= 0)
            {
                // The rebuilt row carries only the basic columns; breakdown text and refund
                // figures are absent until the next report.
                Resultados[index] = new ReportSaleRow
                {
                    SaleId = row.SaleId,
                    SaleDate = row.SaleDate,
                    NumeroMesa = row.NumeroMesa,
                    MeseroNombre = row.MeseroNombre,
                    CajeroNombre = row.CajeroNombre,
                    ItemsCount = row.ItemsCount,
                    Total = row.Total,
                    PaymentMethod = row.PaymentMethod,
                    Status = SaleStatus.Cancelada
                };
                Resultados = new(Resultados);
            }
            ReportStatus = $"Venta cancelada (Mesa {row.NumeroMesa})";
            if (SeleccionActual?.SaleId == row.SaleId)
            {
                // The old row object was replaced, so the selection is rebound to the new instance
                // for the detail and the CanExecute checks.
                SeleccionActual = Resultados.FirstOrDefault(r => r.SaleId == row.SaleId);
                DetalleItems = await _filterService!.GetItemsParaVentaAsync(row.SaleId);
            }
        });
    }

    [RelayCommand(CanExecute = nameof(CanReimprimirTicket))]
    private void ReimprimirTicket()
    {
        if (SeleccionActual is null || _print is null || _saleRepo is null) return;
        var row = SeleccionActual;

        _ = _dispatcher!.RunAsync(() =>
        {
            var confirm = Confirm($"¿Reimprimir ticket de la Mesa {row.NumeroMesa}?", "Reimprimir");
            if (confirm != MessageBoxResult.Yes) return;

            // Runs inside the dispatcher callback and waits synchronously for the lookup before
            // printing.
            var sale = _saleRepo.GetByIdAsync(row.SaleId).GetAwaiter().GetResult();
            if (sale is null) return;

            var pagos = sale.Pagos ?? new();
            // A missing payment list is passed as empty; the returned flag picks the success or
            // error message.
            var ok = _print!.PrintPaymentTicket(
                sale, sale.Order, pagos,
                sale.CashReceived, sale.Cambio,
                payNote: sale.Notes);

            ReportStatus = ok
                ? $"Ticket reimpreso (Mesa {row.NumeroMesa})"
                : $"Error al reimprimir ticket (Mesa {row.NumeroMesa})";
        });
    }

    private bool CanReimprimirTicket()
        => SeleccionActual is not null && _print is not null && SeleccionActual.Status == SaleStatus.Cerrada;

    [RelayCommand(CanExecute = nameof(CanProcesarDevolucion))]
    private async Task ProcesarDevolucionAsync(ReportSaleRow? row)
    {
        if (row is null || _dispatcher is null || _saleRepo is null || _filterService is null) return;

        var r = await _showRefundDialog.ShowAsync(row.SaleId, row.NumeroMesa, row.Total);
        if (r is null) return;

        // Monto efectivamente revertido (puede ser menor al del diálogo
        // cuando ValidarDesglose / global cap recortan el monto).
        decimal amount = r.Amount;

        // The dialog amount is the default; on the remote path it is replaced by the amount the
        // service reports as actually refunded.
        await _dispatcher.RunAsync(async () =>
        {
            // Comanda adjustments, and every adjustment when there is no remote service, take the
            // local branch.
            if (_api is not null && r.Kind != RefundKind.Comanda)
            {
                var res = await _api.CreateReversalAsync(row.SaleId, new CreditNote
                {
                    Amount       = r.Amount,
                    Reason       = r.Reason,
                    RefundMethod = r.Kind == RefundKind.Devolucion
                                   ? RefundMethod.Efectivo : RefundMethod.Descuento
                });
                // A rejected reversal shows the service's message and returns before the list is
                // touched.
                if (!res.Success)
                {
                    ReportStatus = res.Message ?? "VOID/RETURN rechazado por el Obmetix";
                    return;
                }
                amount = res.AmountRefunded;
                ReportStatus = $"{(r.Kind == RefundKind.Devolucion ? "Devolución" : "Descuento")} " +
                               $"de ${amount:N0} aplicada en el OBMETIX (Mesa {row.NumeroMesa})";
            }
            else
            {
                // A missing sale ends the callback here, before the service is called and without
                // a status message.
                var sale = await _saleRepo.GetByIdAsync(row.SaleId);
                if (sale is null) return;

                // Centralizado en el servicio: deriva los flags NC legacy del
                // CreditNote y descarta el montoMaximo para mantener el caller desacoplado.
                await _filterService.AplicarVoidOReturnAsync(
                    row.SaleId, r.Amount, r.Reason, r.Kind == RefundKind.Devolucion);
                ReportStatus = $"{(r.Kind == RefundKind.Devolucion ? "Devolución" : "Descuento")} " +
                               $"de ${amount:N0} aplicada (Mesa {row.NumeroMesa})";

                // The cost recalculation runs after the adjustment has been applied, so a failure
                // here only changes the status message; the refund or discount itself stands.
                try
                {
                    _costService!.Calcular(sale);
                    await _saleRepo.SaveChangesAsync();
                }
                catch { ReportStatus = "⚠ Ganancia no recalculada, verificar costos"; }
            }

            // The grid is updated only when a positive amount was applied; a zero refund from the
            // service leaves the row unchanged.
            if (amount > 0)
            {
                var idx = Resultados.FindIndex(x => x.SaleId == row.SaleId);
                if (idx >= 0)
                {
                    // Preservar el estado original (Cerrada puede transitar a Cancelada por
                    // NC DEVOLUCION / DESCUENTO 100%) — reconstruimos el row con todos los campos.
                    var originalRow = Resultados[idx];
                    var newStatus = originalRow.Status;
                    // A Devolucion or Descuento that covers the full total marks the row
                    // Cancelada. For example, 40,000 against a 40,000 total cancels it, while
                    // 15,000 keeps it Cerrada. Other kinds keep the original status.
                    if (r.Kind == RefundKind.Devolucion && amount >= originalRow.Total)
                        newStatus = SaleStatus.Cancelada;
                    if (r.Kind == RefundKind.Descuento && amount >= originalRow.Total)
                        newStatus = SaleStatus.Cancelada;

                    Resultados[idx] = new ReportSaleRow
                    {
                        SaleId       = originalRow.SaleId,
                        SaleDate     = originalRow.SaleDate,
                        NumeroMesa   = originalRow.NumeroMesa,
                        MeseroNombre = originalRow.MeseroNombre,
                        CajeroNombre = originalRow.CajeroNombre,
                        ItemsCount   = originalRow.ItemsCount,
                        Total        = originalRow.Total,
                        PaymentMethod = originalRow.PaymentMethod,
                        Status       = newStatus,
                    };
                    Resultados = new(Resultados);
                }

                if (SeleccionActual?.SaleId == row.SaleId)
                {
                    // The selection is rebound to the replacement row, and its items are reloaded
                    // only when that row is found.
                    SeleccionActual = Resultados.FirstOrDefault(x => x.SaleId == row.SaleId);
                    if (SeleccionActual is not null)
                    {
                        var items = await _filterService.GetItemsParaVentaAsync(row.SaleId);
                        DetalleItems = items;
                    }
                }
            }
        });
    }

    private bool CanProcesarDevolucion(ReportSaleRow? row)
        => row is not null && row.Status == SaleStatus.Cerrada;

    // ── Exportar CSV ─────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task ExportarCsvAsync()
    {
        if (_dispatcher is null) return;

        var sfd = new SaveFileDialog
        {
            Title      = "Exportar reporte de ventas",
            FileName   = $"ventas_{DateTime.Today:yyyy-MM-dd}.csv",
            Filter     = "CSV (*.csv)|*.csv|Excel (*.csv)|*.csv",
            DefaultExt = ".csv",
        };
        // A cancelled save dialog ends the command without touching ReportStatus.
        if (sfd.ShowDialog() != true) return;
        var filePath = sfd.FileName;

        try
        {
            // With the filter service, the export covers its complete result set; otherwise it
            // uses the current Resultados list.
            var rows = _filterService is not null
                ? await _filterService.GetResultadosCompletosAsync()
                : Resultados.ToList();

            var sb = new System.Text.StringBuilder();
            // Seven columns, matching the seven fields written for each row below.
            sb.AppendLine("Fecha,Mesa,Mesero,Cajero,Total,Metodo Pago,Estado");

            foreach (var r in rows)
            {
                // Text fields are quoted when they contain commas, quotes or line breaks.
                // Total uses the invariant decimal format.
                sb.AppendLine(
                    $"{r.SaleDate:yyyy-MM-dd HH:mm}," +
                    $"{CsvField($"Mesa {r.NumeroMesa}")}," +
                    $"{CsvField(string.IsNullOrEmpty(r.MeseroNombre) ? "—" : r.MeseroNombre)}," +
                    $"{CsvField(string.IsNullOrEmpty(r.CajeroNombre) ? "—" : r.CajeroNombre)}," +
                    $"{r.Total.ToString(CultureInfo.InvariantCulture)}," +
                    $"{CsvField(string.IsNullOrEmpty(r.PaymentMethod) ? "—" : r.PaymentMethod)}," +
                    $"{r.Status switch { SaleStatus.Cerrada => "Cerrada", SaleStatus.Pendiente => "Pendiente", SaleStatus.Cancelada => "Cancelada", _ => r.Status.ToString() }}");
            }

            // Escribir con BOM (UTF-8) off-load a background thread
            var content = sb.ToString();
            // The write runs off the UI thread; any I/O error reaches the catch and is shown in
            // the status line.
            await Task.Run(() => File.WriteAllText(filePath, content, System.Text.Encoding.UTF8));

            ReportStatus = $"CSV exportado: {Path.GetFileName(filePath)} ({rows.Count} ventas)";
        }
        catch (Exception ex)
        {
            ReportStatus = $"Error al exportar: {ex.Message}";
        }
    }

    /// <summary>
    /// Null becomes empty. For example, Pérez, Juan becomes "Pérez, Juan", and a value containing a
    /// double quote has that quote doubled inside the surrounding quotes.
    /// </summary>
    private static string CsvField(string? value)
    {
        var s = value ?? "";
        return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
            ? "\"" + s.Replace("\"", "\"\"") + "\""
            : s;
    }

    // Private record para distinguir tipo de ajuste en el diálogo.
    private sealed record RefundInfo(RefundKind Kind, decimal Amount, string Reason);
}
