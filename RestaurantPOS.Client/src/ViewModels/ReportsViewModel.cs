/*
 * Backs the sales report screen. CargarFiltrosAsync prepares the schema, printer settings and
 * filter lists, then calls GenerarReporteAsync. Filter changes call GenerarReporteAsync again:
 * waiter, cashier and payment method at once, and dates after a 300 ms debounce. Every new
 * Resultados list goes through RefreshPagination, which slices out the visible page and raises the
 * computed paging properties. Drill-down methods filter Resultados by hour or user,
 * LoadRefundInfoAsync merges refunds per order through a separate ADO.NET connection, and
 * CalcularMetodoPago turns an order's payments into one label.
 */
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using ClosedXML.Excel;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.ViewModels;

public partial class ReportsViewModel : ObservableObject
{
    private readonly RestaurantDbContext _context;
    private readonly IAuthenticationService _authService;
    private readonly IRefundService _refundService;
    private readonly ICashDrawerService _cashDrawerService;
    private readonly IRestaurantOperationsService _operations;
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// True only while LimpiarFiltrosAsync clears the three filters, so their change handlers do
    /// not each start a report.
    /// </summary>
    private bool _suppressFilterRefresh;
    private readonly SemaphoreSlim _dbLock = new(1, 1);
    private readonly TicketPrintService _ticketPrintService = new();

    /// <summary>
    /// The default range covers the last 30 days up to today.
    /// </summary>
    [ObservableProperty] private DateTime _desde = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime _hasta = DateTime.Today;
    public IReadOnlyList<int> PageSizeOptions { get; } = [25, 50, 100];
    [ObservableProperty] private List<User> _meseros = [];
    [ObservableProperty] private List<User> _cajeros = [];
    [ObservableProperty] private List<string> _metodosPago = ["Efectivo", "Tarjeta", "Mixto", "Transferencia"];
    [ObservableProperty] private List<ReportSaleRow> _resultados = [];
    /// <summary>
    /// The current page's slice of Resultados. It is a plain property, so RefreshPagination raises
    /// its change notification by hand.
    /// </summary>
    public List<ReportSaleRow> ResultadosPagina { get; private set; } = [];
    [ObservableProperty] private int _currentPage = 1;
    [ObservableProperty] private int _pageSize = 25;
    [ObservableProperty] private List<HourlySalesRow> _ventasPorHora = [];
    [ObservableProperty] private List<ProductSalesRow> _ventasPorProducto = [];
    [ObservableProperty] private List<UserSalesRow> _ventasPorUsuario = [];
    public List<ReportSaleRow> DrillDownSales { get; private set; } = [];
    public string DrillDownTitle { get; private set; } = string.Empty;
    [ObservableProperty] private List<OrderItem> _detalleItems = [];
    [ObservableProperty] private string _reportStatus = string.Empty;
    [ObservableProperty] private User? _currentUser;

    [ObservableProperty] private User? _meseroSeleccionado;
    [ObservableProperty] private User? _cajeroSeleccionado;
    [ObservableProperty] private string? _metodoPagoSeleccionado;
    /// <summary>
    /// Holds the pending date debounce. It is replaced on every date change so that only the latest
    /// change survives.
    /// </summary>
    private CancellationTokenSource? _dateRefreshDebounce;

    [ObservableProperty] private ReportSaleRow? _seleccionActual;
    [ObservableProperty] private bool _isLoading;

    /// <summary>
    /// Both dates go through the debounce, so changing Desde and then Hasta quickly produces a
    /// single report.
    /// </summary>
    partial void OnDesdeChanged(DateTime value) => ScheduleDateRefresh();
    partial void OnHastaChanged(DateTime value) => ScheduleDateRefresh();

    partial void OnMeseroSeleccionadoChanged(User? value)
    {
        // The report runs fire-and-forget; the handler does not wait for it.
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
        RefreshPagination();
    }

    partial void OnCurrentPageChanged(int value) => RefreshPagination();

    partial void OnPageSizeChanged(int value)
    {
        // If CurrentPage is already 1 the generated setter raises no change, so the explicit
        // refresh below is still needed. If the page did change, pagination is refreshed twice.
        CurrentPage = 1;
        RefreshPagination();
    }

    partial void OnSeleccionActualChanged(ReportSaleRow? value)
    {
        // Both commands depend on the selection, so their CanExecute is re-evaluated whenever the
        // selection changes.
        ReimprimirTicketCommand.NotifyCanExecuteChanged();
        ProcesarDevolucionCommand.NotifyCanExecuteChanged();
    }

    private string? _cajaPrinterName;
    private int _cajaPaperWidth = 58;
    private PrintCutMode _cajaCutMode;

    public ReportsViewModel(
        RestaurantDbContext context,
        IAuthenticationService authService,
        IRefundService refundService,
        ICashDrawerService cashDrawerService,
        IRestaurantOperationsService operations,
        IServiceScopeFactory scopeFactory)
    {
        _context = context;
        _authService = authService;
        // The current user is read once, at construction.
        CurrentUser = _authService.GetCurrentUser();
        _refundService = refundService;
        _cashDrawerService = cashDrawerService;
        _operations = operations;
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Loads the cash-zone printer settings. With no matching row, or on any error, the fields keep
    /// their previous values: a 58 width and a null printer name at first.
    /// </summary>
    private async Task LoadPrinterConfigAsync()
    {
        try
        {
            var cfg = await _context.PrinterConfigs.AsNoTracking().FirstOrDefaultAsync(c => (int)c.Zone == (int)PrintZone.Caja);
            if (cfg != null)
            {
                _cajaPrinterName = cfg.PrinterName;
                // A width of zero or less falls back to 58.
                _cajaPaperWidth = cfg.PaperWidth > 0 ? cfg.PaperWidth : 58;
                _cajaCutMode = cfg.CutMode;
            }
        }
        catch { }
    }

    [RelayCommand]
    public async Task CargarFiltrosAsync()
    {
        // The schema steps come first, so later queries can rely on the added Payments columns and
        // the refund table. The report is generated last, once the filter lists are filled.
        await EnsurePaymentsSchemaAsync();
        await _refundService.EnsureSchemaAsync();
        await LoadPrinterConfigAsync();
        // Only active users are listed, sorted by full name. Waiters and cashiers are loaded
        // separately by role.
        Meseros = await _context.Users
            .Where(u => (int)u.Role == (int)UserRole.Waiter && u.IsActive)
            .OrderBy(u => u.FullName)
            .ToListAsync();

        Cajeros = await _context.Users
            .Where(u => (int)u.Role == (int)UserRole.Cashier && u.IsActive)
            .OrderBy(u => u.FullName)
            .ToListAsync();

        await GenerarReporteAsync();
    }


    /// <summary>
    /// Each call cancels and disposes the previous delay before starting a new one. For example, a
    /// change at t=0 followed by another at t=100 ms gives one report at about t=400 ms.
    /// </summary>
    private void ScheduleDateRefresh()
    {
        _dateRefreshDebounce?.Cancel();
        _dateRefreshDebounce?.Dispose();
        _dateRefreshDebounce = new CancellationTokenSource();
        _ = DebouncedDateRefreshAsync(_dateRefreshDebounce.Token);
    }

    private async Task DebouncedDateRefreshAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation throws here, and the method returns without generating a report.
            await Task.Delay(300, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        await GenerarReporteAsync();
    }


    [RelayCommand]
    public async Task LimpiarFiltrosAsync()
    {
        _suppressFilterRefresh = true;
        try
        {
            MeseroSeleccionado = null;
            CajeroSeleccionado = null;
            MetodoPagoSeleccionado = null;
        }
        finally
        {
            // The finally block resets the flag even if a setter throws, so later filter changes
            // refresh again.
            _suppressFilterRefresh = false;
        }

        // One report covers all three cleared filters.
        await GenerarReporteAsync();
    }

    private async Task EnsurePaymentsSchemaAsync()
    {
        try
        {
            // COL_LENGTH is NULL only when the column is missing, so running this again adds
            // nothing. The NOT NULL column carries a default so existing rows get a value.
            await _context.Database.ExecuteSqlRawAsync(@"
                    IF COL_LENGTH('Payments', 'CashierUserId') IS NULL
                    ALTER TABLE Payments ADD CashierUserId int NULL;

                    IF COL_LENGTH('Payments', 'TerminalId') IS NULL
                    ALTER TABLE Payments ADD TerminalId int NULL;

                    IF COL_LENGTH('Payments', 'TerminalCodeSnapshot') IS NULL
                    ALTER TABLE Payments ADD TerminalCodeSnapshot nvarchar(20) NOT NULL CONSTRAINT DF_Payments_TerminalCodeSnapshot_Reports DEFAULT('');

                ");

            // Fills CashierUserId from the order's user, only for payments still lacking it on
            // orders whose table has one of the two listed names or whose ServiceMode equals 1.
            await _context.Database.ExecuteSqlRawAsync(@"
                    UPDATE p
                    SET p.CashierUserId = o.UserId
                    FROM Payments p
                    INNER JOIN Orders o ON p.OrderId = o.Id
                    LEFT JOIN Tables t ON o.TableId = t.Id
                    WHERE p.CashierUserId IS NULL AND (t.Name IN ('TAKEAWAY_INTERNAL','PARA LLEVAR') OR o.ServiceMode = 1);
                ");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns one merged RefundInfo per order that has refunds. Orders without refunds are absent
    /// from the dictionary. Empty input, or a blank connection string, returns an empty dictionary;
    /// empty input returns before any database work.
    /// </summary>
    private async Task<Dictionary<int, RefundInfo>> LoadRefundInfoAsync(IEnumerable<int> orderIds)
    {
        var ids = orderIds.Distinct().ToList();
        var result = new Dictionary<int, RefundInfo>();
        if (ids.Count == 0) return result;

        await _refundService.EnsureSchemaAsync();
        var connectionString = _context.Database.GetConnectionString();
        if (string.IsNullOrWhiteSpace(connectionString)) return result;

        // A separate SqlConnection is opened from the context's connection string, so this reader
        // does not use the context's own connection.
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();
        // Each id gets its own parameter (@id0, @id1, …) instead of being pasted into the SQL
        // text. Ids are queried in batches so each command stays below SQL Server's parameter limit.
        foreach (var batch in ids.Chunk(2000))
        {
            // Names restart at @id0 in every batch, because each batch is its own command.
            var parameterNames = batch.Select((_, index) => $"@id{index}").ToList();
            await using var command = connection.CreateCommand();
            command.CommandText = $@"SELECT OrderId, Kind, Amount, Reason
                FROM dbo.Refunds WHERE OrderId IN ({string.Join(",", parameterNames)}) ORDER BY OrderId,CreatedAt";
            for (var i = 0; i < batch.Length; i++)
                command.Parameters.AddWithValue(parameterNames[i], batch[i]);
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var orderId = reader.GetInt32(0);
                var kind = (RefundKind)reader.GetInt32(1);
                var amount = reader.GetDecimal(2);
                var reason = reader.IsDBNull(3) ? string.Empty : reader.GetString(3);
                // Rows come oldest first per order, so reasons join in time order with "; " and
                // blanks are skipped. The kind with the higher numeric value wins, and amounts add
                // up; refunds of 50 "a" and 20 with no reason become 70 "a".
                if (result.TryGetValue(orderId, out var current))
                {
                    var combinedReason = string.IsNullOrWhiteSpace(current.Reason) ? reason : string.IsNullOrWhiteSpace(reason) ? current.Reason : $"{current.Reason}; {reason}";
                    result[orderId] = new RefundInfo((RefundKind)Math.Max((int)current.Kind, (int)kind), current.Amount + amount, combinedReason);
                }
                else result[orderId] = new RefundInfo(kind, amount, reason);
            }
        }
        return result;
    }

    public IReadOnlyList<int> PageNumbers => Enumerable.Range(1, TotalPages).ToList();
    /// <summary>
    /// Never below 1, even with no rows. With 51 rows and a page size of 25, Ceiling(2.04) gives 3.
    /// </summary>
    public int TotalPages => Math.Max(1, (int)Math.Ceiling(Resultados.Count / (double)PageSize));
    /// <summary>
    /// PageStart and PageEnd are 1-based. Page 3 of 51 rows at size 25 shows 51 - 51, and an empty
    /// list shows 0 - 0.
    /// </summary>
    public int PageStart => Resultados.Count == 0 ? 0 : ((CurrentPage - 1) * PageSize) + 1;
    public int PageEnd => Math.Min(CurrentPage * PageSize, Resultados.Count);
    public string PaginationStatus => $"Mostrando {PageStart} - {PageEnd} de {Resultados.Count}";

    private void RefreshPagination()
    {
        var totalPages = TotalPages;
        // When results shrink below the current page, the page is clamped to the last one. That
        // setter re-enters RefreshPagination through OnCurrentPageChanged, so this call stops
        // here.
        if (CurrentPage > totalPages) { CurrentPage = totalPages; return; }
        ResultadosPagina = Resultados.Skip((CurrentPage - 1) * PageSize).Take(PageSize).ToList();
        OnPropertyChanged(nameof(ResultadosPagina));
        // These computed properties have no generated notifications, so each one is raised here.
        OnPropertyChanged(nameof(TotalPages)); OnPropertyChanged(nameof(PageStart)); OnPropertyChanged(nameof(PageEnd));
        OnPropertyChanged(nameof(PaginationStatus)); OnPropertyChanged(nameof(PageNumbers));
        PreviousPageCommand.NotifyCanExecuteChanged(); NextPageCommand.NotifyCanExecuteChanged();
        FirstPageCommand.NotifyCanExecuteChanged(); LastPageCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// FirstPage shares CanPreviousPage and LastPage shares CanNextPage, so both are disabled on
    /// the matching edge page.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPreviousPage))]
    private void PreviousPage() => CurrentPage--;

    [RelayCommand(CanExecute = nameof(CanNextPage))]
    private void NextPage() => CurrentPage++;

    [RelayCommand(CanExecute = nameof(CanPreviousPage))]
    private void FirstPage() => CurrentPage = 1;

    [RelayCommand(CanExecute = nameof(CanNextPage))]
    private void LastPage() => CurrentPage = TotalPages;

    private bool CanPreviousPage() => CurrentPage > 1;
    private bool CanNextPage() => CurrentPage < TotalPages;

    [RelayCommand]
    private void GoToPage(int page)
    {
        // Page numbers outside 1..TotalPages are ignored.
        if (page >= 1 && page <= TotalPages) CurrentPage = page;
    }

    public void SelectHourlyRow(HourlySalesRow? row)
    {
        if (row == null)
        {
            return;
        }

        var hour = -1;
        // The hour is read from the first two characters of Hora; for example, "14:00" gives 14.
        // Text that is too short or not numeric gives -1, and the drill-down list is then empty.
        var hourStart = row.Hora.Length >= 2 && int.TryParse(row.Hora.AsSpan(0, 2), out hour) ? hour : -1;
        DrillDownSales = hourStart < 0
            ? []
            : Resultados
                .Where(x => x.FechaHora.Hour == hour)
                .OrderByDescending(x => x.FechaHora)
                .ToList();
        DrillDownTitle = $"Ventas de {row.Hora}";
        OnPropertyChanged(nameof(DrillDownSales));
        OnPropertyChanged(nameof(DrillDownTitle));
    }

    public void SelectUserRow(UserSalesRow? row)
    {
        if (row == null)
        {
            return;
        }

        // The match uses the user's name string. Tipo "Cajero", ignoring case, filters by the
        // Cajero column; any other Tipo filters by Mesero.
        DrillDownSales = string.Equals(row.Tipo, "Cajero", StringComparison.OrdinalIgnoreCase)
            ? Resultados.Where(x => x.Cajero == row.Usuario).OrderByDescending(x => x.FechaHora).ToList()
            : Resultados.Where(x => x.Mesero == row.Usuario).OrderByDescending(x => x.FechaHora).ToList();
        DrillDownTitle = $"Ventas de {row.Usuario}";
        OnPropertyChanged(nameof(DrillDownSales));
        OnPropertyChanged(nameof(DrillDownTitle));
    }

    /// <summary>
    /// Turns an order's payments into one display label. The four known method names are
    /// translated, any other non-blank name is kept as it is, and a blank name is inferred from the
    /// amounts.
    /// </summary>
    private static string CalcularMetodoPago(List<Payment> payments)
    {
        static string Normalize(Payment payment)
            => payment.PaymentMethod switch
            {
                "Cash" => "Efectivo",
                "Card" => "Tarjeta",
                "Mixed" => "Mixto",
                "Transfer" => "Transferencia",
                _ when !string.IsNullOrWhiteSpace(payment.PaymentMethod) => payment.PaymentMethod!,
                _ when payment.CashAmount > 0 && (payment.CardAmount > 0 || payment.TransferAmount > 0) => "Mixto",
                _ when payment.CardAmount > 0 => "Tarjeta",
                _ when payment.TransferAmount > 0 => "Transferencia",
                _ when payment.CashAmount > 0 => "Efectivo",
                _ => ""
            };
        if (payments == null || payments.Count == 0)
            return "";

        var methods = payments
            .Select(Normalize)
            .Where(method => !string.IsNullOrWhiteSpace(method))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A single payment returns just its label, which may be "".
        if (payments.Count == 1)
            return methods.FirstOrDefault() ?? "";

        // Blank labels are dropped before counting. Two card payments give "Tarjeta (2 pagos)",
        // and one cash payment plus one blank payment give "Efectivo (2 pagos)". Different labels
        // give "Dividido (n pagos)".
        if (methods.Count == 1)
            return $"{methods[0]} ({payments.Count} pagos)";

        return $"Dividido ({payments.Count} pagos)";
    }
}
