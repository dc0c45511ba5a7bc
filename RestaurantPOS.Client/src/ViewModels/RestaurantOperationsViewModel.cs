/*
 * Backs an operations screen for reservations, suppliers and purchase orders, external delivery
 * orders and an audit log, all held in memory after LoadAsync reads them from the operations
 * service and the database context. Each section keeps a full collection plus a Visible collection
 * that holds one page. Filter, search, page-size and page properties fire generated change hooks,
 * which rebuild that page through RefreshPage and raise notifications for the derived count,
 * summary and navigation properties. Commands run their work inside Run, which turns any exception
 * into a warning box, and most of them end by calling LoadAsync, which re-reads everything and
 * restores the current selections by Id. Choosing an inventory item narrows the purchase units to
 * its unit type and seeds the unit cost; changing the unit afterwards rescales that cost by the
 * conversion factors.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using System.Collections.ObjectModel;
using System.Windows;

namespace RestaurantPOS.Client.ViewModels;

public partial class RestaurantOperationsViewModel : ObservableObject
{
    private readonly IRestaurantOperationsService _operations;
    private readonly IAuthenticationService _auth;
    private readonly RestaurantDbContext _db;
    /// <summary>
    /// Cache of every unit, ordered by name and refilled on each LoadAsync.
    /// OnSelectedInventoryItemChanged filters it by the item's unit type to build
    /// PurchaseUnitOptions, so the options are only as fresh as the last full load.
    /// </summary>
    private readonly List<Unit> _knownUnits = [];
    /// <summary>
    /// Set while OnSelectedInventoryItemChanged swaps the unit list and unit cost, so
    /// OnSelectedPurchaseUnitChanged does not rescale a cost that is about to be overwritten.
    /// </summary>
    private bool _changingInventorySelection;
    [ObservableProperty] private bool _isLoading;
    /// <summary>
    /// Only the date part is used, both to build the new reservation's timestamp and to limit the
    /// reservation list to that single day; the time comes from ReservationTime.
    /// </summary>
    [ObservableProperty] private DateTime _reservationDate = DateTime.Now.AddHours(1);
    [ObservableProperty] private string _reservationTime = DateTime.Now.AddHours(1).ToString("HH:mm");
    [ObservableProperty] private string _reservationCustomer = string.Empty;
    [ObservableProperty] private string _reservationPhone = string.Empty;
    [ObservableProperty] private int _reservationGuests = 2;
    [ObservableProperty] private Table? _reservationTable;
    [ObservableProperty] private ReservationRow? _selectedReservation;
    [ObservableProperty] private string _reservationNotes = string.Empty;
    [ObservableProperty] private string _reservationSearch = string.Empty;
    /// <summary>
    /// "Todas" is the sentinel that turns this filter off; GetReservationsFiltered compares against
    /// the same literal, and RefreshFilterOptions puts it first in ReservationStatusOptions.
    /// </summary>
    [ObservableProperty] private string _reservationStatusFilter = "Todas";
    [ObservableProperty] private int _reservationPage = 1;
    [ObservableProperty] private int _reservationPageSize = 20;
    [ObservableProperty] private string _supplierName = string.Empty;
    [ObservableProperty] private string _supplierContact = string.Empty;
    [ObservableProperty] private string _supplierPhone = string.Empty;
    [ObservableProperty] private string _supplierEmail = string.Empty;
    [ObservableProperty] private SupplierRow? _selectedSupplier;
    [ObservableProperty] private string _supplierSearch = string.Empty;
    /// <summary>
    /// Switches between the supplier list and the purchase-order list; OnShowPurchaseOrdersChanged
    /// sends the shown list back to its first page.
    /// </summary>
    [ObservableProperty] private bool _showPurchaseOrders;
    [ObservableProperty] private int _supplierPage = 1;
    [ObservableProperty] private int _purchasePage = 1;
    /// <summary>
    /// Sets the page size for both the supplier list and the purchase-order list; there is no
    /// separate supplier page size.
    /// </summary>
    [ObservableProperty] private int _purchasePageSize = 20;
    [ObservableProperty] private PurchaseOrderRow? _selectedPurchaseOrder;
    [ObservableProperty] private string _purchaseNotes = string.Empty;
    [ObservableProperty] private InventoryOptionRow? _selectedInventoryItem;
    [ObservableProperty] private decimal _purchaseQuantity = 1;
    [ObservableProperty] private decimal _purchaseUnitCost;
    [ObservableProperty] private Unit? _selectedPurchaseUnit;
    [ObservableProperty] private string _externalChannel = "Web";
    [ObservableProperty] private string _externalReference = string.Empty;
    [ObservableProperty] private string _externalCustomer = string.Empty;
    [ObservableProperty] private string _externalPhone = string.Empty;
    [ObservableProperty] private decimal _externalTotal;
    [ObservableProperty] private string _externalNotes = string.Empty;
    [ObservableProperty] private ExternalOrderRow? _selectedExternalOrder;
    [ObservableProperty] private string _externalSearch = string.Empty;
    [ObservableProperty] private string _externalChannelFilter = "Todos";
    [ObservableProperty] private string _externalStatusFilter = "Todos";
    [ObservableProperty] private int _externalPage = 1;
    [ObservableProperty] private int _externalPageSize = 20;
    [ObservableProperty] private DateTime _auditFrom = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime _auditTo = DateTime.Today;
    [ObservableProperty] private AuditRow? _selectedAuditEntry;
    [ObservableProperty] private string _auditEntityFilter = "Todas";
    [ObservableProperty] private string _auditActionFilter = "Todas";
    [ObservableProperty] private string _auditUserFilter = "Todos";
    [ObservableProperty] private string _auditSearch = string.Empty;
    [ObservableProperty] private int _auditPage = 1;
    [ObservableProperty] private int _auditPageSize = 20;
    /// <summary>
    /// Read on each use. When no session exists it throws; inside Run that exception becomes a
    /// warning message and the command stops before its service call.
    /// </summary>
    private User CurrentUser => _auth.GetCurrentUser() ?? throw new InvalidOperationException("Sesión no disponible.");

    public BulkObservableCollection<ReservationRow> Reservations { get; } = [];
    public BulkObservableCollection<ReservationRow> VisibleReservations { get; } = [];
    public BulkObservableCollection<SupplierRow> Suppliers { get; } = [];
    public BulkObservableCollection<SupplierRow> VisibleSuppliers { get; } = [];
    public BulkObservableCollection<PurchaseOrderRow> PurchaseOrders { get; } = [];
    public BulkObservableCollection<PurchaseOrderRow> VisiblePurchaseOrders { get; } = [];
    public BulkObservableCollection<PurchaseOrderItemRow> PurchaseItems { get; } = [];
    public BulkObservableCollection<InventoryOptionRow> InventoryItems { get; } = [];
    public BulkObservableCollection<ExternalOrderRow> ExternalOrders { get; } = [];
    public BulkObservableCollection<ExternalOrderRow> VisibleExternalOrders { get; } = [];
    public BulkObservableCollection<AuditRow> AuditEntries { get; } = [];
    public BulkObservableCollection<AuditRow> VisibleAuditEntries { get; } = [];
    public ObservableCollection<AuditChangeRow> SelectedAuditChanges { get; } = [];
    public BulkObservableCollection<Table> Tables { get; } = [];
    public BulkObservableCollection<Unit> PurchaseUnitOptions { get; } = [];
    public ObservableCollection<string> Channels { get; } = ["Salón", "Teléfono", "Web", "Uber Eats", "DiDi Food", "Rappi", "Otro"];
    public ObservableCollection<string> ReservationStatusOptions { get; } = ["Todas"];
    public ObservableCollection<string> ExternalStatusOptions { get; } = ["Todos"];
    public ObservableCollection<string> AuditEntityOptions { get; } = ["Todas"];
    public ObservableCollection<string> AuditActionOptions { get; } = ["Todas"];
    public ObservableCollection<string> AuditUserOptions { get; } = ["Todos"];
    public ObservableCollection<int> PageSizes { get; } = [10, 20, 50, 100];
    /// <summary>
    /// Each derived paging property re-runs the whole filter when read, so reading
    /// ReservationPages, ReservationFilteredCount and the summary filters Reservations several
    /// times; RefreshPage raises their notifications together after each rebuild.
    /// </summary>
    public int ReservationPages => PageCount(ReservationFilteredCount, ReservationPageSize);
    public int ReservationFilteredCount => GetReservationsFiltered().Count();
    public bool HasVisibleReservations => VisibleReservations.Count > 0;
    /// <summary>
    /// Text derived from page, page size and filtered count, e.g. page 3 of 20 with 45 matches
    /// gives "Mostrando 41–45 de 45 reservaciones".
    /// </summary>
    public string ReservationPageSummary => PageSummary(ReservationPage, ReservationPageSize, ReservationFilteredCount, "reservaciones");
    public bool CanPreviousReservationPage => ReservationPage > 1;
    public bool CanNextReservationPage => ReservationPage < ReservationPages;
    /// <summary>
    /// Suppliers are paged with PurchasePageSize, the same size as purchase orders, and filtered by
    /// SupplierSearch.
    /// </summary>
    public int SupplierPages => PageCount(SuppliersFilteredCount, PurchasePageSize);
    public int SuppliersFilteredCount => GetSuppliersFiltered().Count();
    public bool HasVisibleSuppliers => VisibleSuppliers.Count > 0;
    public string SupplierPageSummary => PageSummary(SupplierPage, PurchasePageSize, SuppliersFilteredCount, "proveedores");
    public bool CanPreviousSupplierPage => SupplierPage > 1;
    public bool CanNextSupplierPage => SupplierPage < SupplierPages;
    public int PurchasePages => PageCount(PurchaseOrdersFilteredCount, PurchasePageSize);
    public int PurchaseOrdersFilteredCount => GetPurchaseOrdersFiltered().Count();
    public bool HasVisiblePurchaseOrders => VisiblePurchaseOrders.Count > 0;
    public string PurchasePageSummary => PageSummary(PurchasePage, PurchasePageSize, PurchaseOrdersFilteredCount, "órdenes");
    public bool CanPreviousPurchasePage => PurchasePage > 1;
    public bool CanNextPurchasePage => PurchasePage < PurchasePages;
    public int ExternalPages => PageCount(ExternalOrdersFilteredCount, ExternalPageSize);
    public int ExternalOrdersFilteredCount => GetExternalOrdersFiltered().Count();
    public bool HasVisibleExternalOrders => VisibleExternalOrders.Count > 0;
    public string ExternalPageSummary => PageSummary(ExternalPage, ExternalPageSize, ExternalOrdersFilteredCount, "pedidos");
    public bool CanPreviousExternalPage => ExternalPage > 1;
    public bool CanNextExternalPage => ExternalPage < ExternalPages;
    public int AuditPages => PageCount(AuditEntriesFilteredCount, AuditPageSize);
    public int AuditEntriesFilteredCount => GetAuditFiltered().Count();
    public bool HasVisibleAuditEntries => VisibleAuditEntries.Count > 0;
    public string AuditPageSummary => PageSummary(AuditPage, AuditPageSize, AuditEntriesFilteredCount, "registros");
    public bool CanPreviousAuditPage => AuditPage > 1;
    public bool CanNextAuditPage => AuditPage < AuditPages;
    public string PurchaseLinesCount => $"{PurchaseItems.Count} partida(s)";
    /// <summary>
    /// Sums quantity times unit cost over the loaded lines of the selected order, e.g. 3 × 12.5
    /// plus 2 × 4 gives 45.5. It is notified by hand after PurchaseItems changes because it does
    /// not observe the collection.
    /// </summary>
    public decimal PurchaseItemsTotal => PurchaseItems.Sum(item => item.Quantity * item.UnitCost);

    public RestaurantOperationsViewModel(IRestaurantOperationsService operations, IAuthenticationService auth, RestaurantDbContext db)
    { _operations = operations; _auth = auth; _db = db; }
    [RelayCommand]
    public async Task LoadAsync()
    {
        // Re-entrant calls return at once without reloading. This includes a command that calls
        // LoadAsync while another load is still running, so that command's changes appear only
        // after the next load.
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            // Runs before any query so the later reads find their tables.
            await _operations.EnsureSchemaAsync();
            int? selectedReservationId = SelectedReservation?.Id;
            int? selectedSupplierId = SelectedSupplier?.Id;
            int? selectedPurchaseId = SelectedPurchaseOrder?.Id;
            int? selectedExternalId = SelectedExternalOrder?.Id;
            long? selectedAuditId = SelectedAuditEntry?.Id;
            var reservations = await _operations.GetReservationsAsync();
            var suppliers = await _operations.GetSuppliersAsync();
            var purchases = await _operations.GetPurchaseOrdersAsync();
            var inventory = await _operations.GetInventoryOptionsAsync();
            var external = await _operations.GetExternalOrdersAsync();
            // Widens the range to whole days: AuditFrom's midnight to the last tick of AuditTo's
            // day. For example, a range ending at 15:00 on some day still includes entries logged
            // at 23:59 that day.
            var audit = await _operations.GetAuditAsync(AuditFrom.Date, AuditTo.Date.AddDays(1).AddTicks(-1));
            // Leaves out the two internal takeaway tables so they cannot be picked for a
            // reservation.
            var tables = await _db.Tables.AsNoTracking().Where(t => t.Name != "TAKEAWAY_INTERNAL" && t.Name != "PARA LLEVAR").OrderBy(t => t.Name).ToListAsync();
            _knownUnits.Clear();
            _knownUnits.AddRange(await _db.Units.AsNoTracking().OrderBy(u => u.Name).ToListAsync());
            Replace(Reservations, reservations); Replace(Suppliers, suppliers); Replace(PurchaseOrders, purchases);
            Replace(InventoryItems, inventory); Replace(ExternalOrders, external); Replace(AuditEntries, audit); Replace(Tables, tables);
            // Must run after the collections are replaced, because the options are taken from the
            // loaded rows. Any filter whose value disappeared is reset, which fires its change
            // hook and refreshes that page early.
            RefreshFilterOptions();
            // Assigning the purchase-order selection fires OnSelectedPurchaseOrderChanged, which
            // reloads that order's lines without being awaited.
            SelectedReservation = Reservations.FirstOrDefault(row => row.Id == selectedReservationId);
            SelectedSupplier = Suppliers.FirstOrDefault(row => row.Id == selectedSupplierId);
            SelectedPurchaseOrder = PurchaseOrders.FirstOrDefault(row => row.Id == selectedPurchaseId);
            SelectedExternalOrder = ExternalOrders.FirstOrDefault(row => row.Id == selectedExternalId);
            SelectedAuditEntry = AuditEntries.FirstOrDefault(row => row.Id == selectedAuditId);
            // Rebuilds every visible page after the selections are restored. A restored
            // reservation, external order or audit entry that is not on the current page is
            // cleared there.
            RefreshAllPages();
        }
        catch (Exception ex) { MessageBox.Show(ex.GetBaseException().Message, "Operación", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { IsLoading = false; }
    }
    public string SelectedAuditFileName => SelectedAuditEntry?.ImportPayload?.FileName ?? string.Empty;
    /// <summary>
    /// Prefers the import payload's summary, then the entry's plain Details, then an empty string.
    /// </summary>
    public string SelectedAuditSummary => SelectedAuditEntry?.ImportPayload?.Summary ?? SelectedAuditEntry?.Details ?? string.Empty;
    public bool HasSelectedAuditChanges => SelectedAuditChanges.Count > 0;
    /// <summary>
    /// Loads the lines of the selected order, or empties them when nothing is selected, then
    /// notifies the total and line count that depend on them.
    /// </summary>
    private async Task LoadPurchaseItemsAsync()
    {
        if (SelectedPurchaseOrder is null)
        { PurchaseItems.Clear(); }
        else
        { Replace(PurchaseItems, await _operations.GetPurchaseOrderItemsAsync(SelectedPurchaseOrder.Id)); }
        OnPropertyChanged(nameof(PurchaseItemsTotal));
        OnPropertyChanged(nameof(PurchaseLinesCount));
    }
    [RelayCommand]
    private async Task SaveReservation()
    {
        await Run(async () =>
        {
            // ReservationTime is parsed as a TimeSpan and added to the date's midnight, e.g.
            // "19:30" on the chosen day gives 19:30 that day. Text that does not parse aborts the
            // save with a message.
            if (!TimeSpan.TryParse(ReservationTime, out var time)) throw new InvalidOperationException("La hora debe tener formato HH:mm.");
            var date = ReservationDate.Date.Add(time);
            // The null first argument is passed for the new reservation this form creates; guests,
            // table and notes are sent as entered, and the service does any further checking.
            await _operations.SaveReservationAsync(null, date, ReservationCustomer, ReservationPhone, ReservationGuests, ReservationTable?.Id, ReservationNotes, CurrentUser.Id, CurrentUser.FullName);
            // Chained assignment clears customer, phone and notes but keeps date, time, guests and
            // table for the next booking.
            ReservationCustomer = ReservationPhone = ReservationNotes = string.Empty;
            await LoadAsync();
        });
    }
    [RelayCommand]
    private async Task SaveSupplier()
    {
        await Run(async () =>
        {
            await _operations.SaveSupplierAsync(SupplierName, SupplierContact, SupplierPhone, SupplierEmail, CurrentUser.Id, CurrentUser.FullName);
            SupplierName = SupplierContact = SupplierPhone = SupplierEmail = string.Empty;
            await LoadAsync();
        });
    }
    [RelayCommand]
    private async Task CreatePurchaseOrder()
    {
        await Run(async () =>
        {
            if (SelectedSupplier is null) throw new InvalidOperationException("Selecciona un proveedor.");
            // The returned Id is kept so that, after the full reload, the new order becomes the
            // selection, which in turn loads its (empty) item list.
            var id = await _operations.CreatePurchaseOrderAsync(SelectedSupplier.Id, 0, PurchaseNotes, CurrentUser.Id, CurrentUser.FullName);
            await LoadAsync();
            SelectedPurchaseOrder = PurchaseOrders.FirstOrDefault(x => x.Id == id);
        });
    }
    [RelayCommand]
    private async Task AddPurchaseItem()
    {
        await Run(async () =>
        {
            // All three selections are needed because the item is stored against an order, an
            // inventory item and the unit it was bought in.
            if (SelectedPurchaseOrder is null || SelectedInventoryItem is null || SelectedPurchaseUnit is null) throw new InvalidOperationException("Selecciona orden, insumo y unidad de compra.");
            // Checks against the status text of the row loaded in memory, so a receipt made
            // elsewhere since the last load is not seen here.
            if (SelectedPurchaseOrder.Status == "Recibida") throw new InvalidOperationException("La orden ya fue recibida.");
            await _operations.AddPurchaseOrderItemAsync(SelectedPurchaseOrder.Id, SelectedInventoryItem.Id, SelectedPurchaseUnit.Id, PurchaseQuantity, PurchaseUnitCost, CurrentUser.Id, CurrentUser.FullName);
            // Refreshes only the order lines and the purchase-order list, not the other sections,
            // and restores the selected order by Id.
            await LoadPurchaseItemsAsync(); await RefreshPurchasesAsync();
        });
    }
    [RelayCommand]
    private async Task ReceivePurchaseOrder()
    {
        await Run(async () =>
        {
            if (SelectedPurchaseOrder is null) throw new InvalidOperationException("Selecciona una orden.");
            // Counts the lines loaded for the selection, so an order with no loaded lines cannot
            // be received from this screen.
            if (PurchaseItems.Count == 0) throw new InvalidOperationException("Agrega al menos un insumo.");
            await _operations.ReceivePurchaseOrderAsync(SelectedPurchaseOrder.Id, CurrentUser.Id, CurrentUser.FullName);
            await LoadAsync();
        });
    }
    [RelayCommand]
    private async Task CreateExternalOrder()
    {
        await Run(async () =>
        {
            await _operations.CreateExternalOrderAsync(ExternalChannel, ExternalReference, ExternalCustomer, ExternalPhone, ExternalTotal, ExternalNotes, CurrentUser.Id, CurrentUser.FullName);
            ExternalReference = ExternalCustomer = ExternalPhone = ExternalNotes = string.Empty;
            // Clears the entered order fields but keeps the channel, since successive orders often
            // come from the same source.
            ExternalTotal = 0;
            await LoadAsync();
        });
    }
    [RelayCommand]
    private async Task AdvanceExternalOrder()
    {
        await Run(async () =>
        {
            if (SelectedExternalOrder is null) throw new InvalidOperationException("Selecciona un pedido.");
            // Moves one step along Recibido → En preparación → Listo → Entregado. Any other
            // status, including Entregado itself, maps to Entregado, so advancing a delivered
            // order re-sends the same status.
            var next = SelectedExternalOrder.Status switch { "Recibido" => "En preparación", "En preparación" => "Listo", "Listo" => "Entregado", _ => "Entregado" };
            await _operations.UpdateExternalOrderStatusAsync(SelectedExternalOrder.Id, next, CurrentUser.Id, CurrentUser.FullName);
            await LoadAsync();
        });
    }
    /// <summary>
    /// Reloads only the audit entries for the current date range. Filter options are rebuilt for
    /// every section from what is in memory, and then only the audit page is rebuilt.
    /// </summary>
    [RelayCommand] private async Task RefreshAudit() { Replace(AuditEntries, await _operations.GetAuditAsync(AuditFrom.Date, AuditTo.Date.AddDays(1).AddTicks(-1))); RefreshFilterOptions(); RefreshAuditPage(); }
    [RelayCommand] private void ShowSuppliers() => ShowPurchaseOrders = false;
    [RelayCommand] private void ShowPurchaseOrdersTab() => ShowPurchaseOrders = true;
    /// <summary>
    /// The section argument is a fixed key ("reservations", "suppliers", "purchases", "external",
    /// "audit") handed in by the view; SetPage ignores any other value.
    /// </summary>
    [RelayCommand] private void FirstPage(string section) => SetPage(section, first: true);
    [RelayCommand] private void PreviousPage(string section) => SetPage(section, -1);
    [RelayCommand] private void NextPage(string section) => SetPage(section, 1);
    [RelayCommand] private void LastPage(string section) => SetPage(section, last: true);
    /// <summary>
    /// Copies the entry's Details when there is no import payload. Otherwise it copies the summary,
    /// the file name and one line per change in the form "record · field: before → after (type)",
    /// using an empty string when the text is null.
    /// </summary>
    [RelayCommand] private void CopyAuditDetails() { if (SelectedAuditEntry is null) return; var payload = SelectedAuditEntry.ImportPayload; var text = payload is null ? SelectedAuditEntry.Details : $"{payload.Summary}{Environment.NewLine}Archivo: {payload.FileName}{Environment.NewLine}" + string.Join(Environment.NewLine, payload.Changes.Select(change => $"{change.RecordName} · {change.Field}: {change.Before} → {change.After} ({change.ChangeType})")); Clipboard.SetText(text ?? string.Empty); }
    /// <summary>
    /// Keeps the current selection by Id across the list replacement so the user stays on the order
    /// being edited.
    /// </summary>
    private async Task RefreshPurchasesAsync() { var selected = SelectedPurchaseOrder?.Id; Replace(PurchaseOrders, await _operations.GetPurchaseOrdersAsync()); SelectedPurchaseOrder = PurchaseOrders.FirstOrDefault(x => x.Id == selected); }
    private static void Replace<T>(BulkObservableCollection<T> target, IEnumerable<T> values) => target.ReplaceRange(values);
    /// <summary>
    /// Every command body goes through here, so validation exceptions thrown on purpose become a
    /// warning box showing the innermost exception's message instead of escaping the command.
    /// </summary>
    private static async Task Run(Func<Task> action) { try { await action(); } catch (Exception ex) { MessageBox.Show(ex.GetBaseException().Message, "Operación", MessageBoxButton.OK, MessageBoxImage.Warning); } }
    private IEnumerable<ReservationRow> GetReservationsFiltered()
    {
        // Limits reservations to the chosen day first; status and text search then narrow it, and
        // results are ordered by reserved time.
        IEnumerable<ReservationRow> rows = Reservations.Where(row => row.ReservedFor.Date == ReservationDate.Date);
        if (ReservationStatusFilter != "Todas") rows = rows.Where(row => row.Status.Equals(ReservationStatusFilter, StringComparison.OrdinalIgnoreCase));
        var search = ReservationSearch.Trim();
        // Search is trimmed and matched case-insensitively against customer, phone and table name;
        // an empty or all-blank search applies no text filter.
        if (search.Length > 0) rows = rows.Where(row => row.CustomerName.Contains(search, StringComparison.OrdinalIgnoreCase) || row.Phone.Contains(search, StringComparison.OrdinalIgnoreCase) || row.TableName.Contains(search, StringComparison.OrdinalIgnoreCase));
        return rows.OrderBy(row => row.ReservedFor);
    }

    private IEnumerable<SupplierRow> GetSuppliersFiltered()
    {
        var search = SupplierSearch.Trim();
        return Suppliers.Where(row => search.Length == 0 || row.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || row.ContactName.Contains(search, StringComparison.OrdinalIgnoreCase) || row.Phone.Contains(search, StringComparison.OrdinalIgnoreCase) || row.Email.Contains(search, StringComparison.OrdinalIgnoreCase));
    }

    private IEnumerable<PurchaseOrderRow> GetPurchaseOrdersFiltered()
    {
        // Uses the same SupplierSearch box as the supplier list, so one search narrows both lists;
        // it also matches the order Id as text, so "12" finds orders 12, 112 and 120.
        var search = SupplierSearch.Trim();
        return PurchaseOrders.Where(row => search.Length == 0 || row.Id.ToString().Contains(search, StringComparison.OrdinalIgnoreCase) || row.SupplierName.Contains(search, StringComparison.OrdinalIgnoreCase) || row.Status.Contains(search, StringComparison.OrdinalIgnoreCase));
    }

    private IEnumerable<ExternalOrderRow> GetExternalOrdersFiltered()
    {
        IEnumerable<ExternalOrderRow> rows = ExternalOrders;
        if (ExternalChannelFilter != "Todos") rows = rows.Where(row => row.Channel.Equals(ExternalChannelFilter, StringComparison.OrdinalIgnoreCase));
        if (ExternalStatusFilter != "Todos") rows = rows.Where(row => row.Status.Equals(ExternalStatusFilter, StringComparison.OrdinalIgnoreCase));
        var search = ExternalSearch.Trim();
        if (search.Length > 0) rows = rows.Where(row => row.ExternalReference.Contains(search, StringComparison.OrdinalIgnoreCase) || row.CustomerName.Contains(search, StringComparison.OrdinalIgnoreCase) || row.Phone.Contains(search, StringComparison.OrdinalIgnoreCase) || row.Notes.Contains(search, StringComparison.OrdinalIgnoreCase));
        // Newest orders come first, after channel, status and text filters are applied in that
        // order.
        return rows.OrderByDescending(row => row.CreatedAt);
    }

    private IEnumerable<AuditRow> GetAuditFiltered()
    {
        IEnumerable<AuditRow> rows = AuditEntries;
        if (AuditEntityFilter != "Todas") rows = rows.Where(row => row.EntityName.Equals(AuditEntityFilter, StringComparison.OrdinalIgnoreCase));
        if (AuditActionFilter != "Todas") rows = rows.Where(row => row.Action.Equals(AuditActionFilter, StringComparison.OrdinalIgnoreCase));
        if (AuditUserFilter != "Todos") rows = rows.Where(row => row.UserName.Equals(AuditUserFilter, StringComparison.OrdinalIgnoreCase));
        var search = AuditSearch.Trim();
        // Text search looks at the entity Id, the display text and the raw details,
        // case-insensitively.
        if (search.Length > 0) rows = rows.Where(row => row.EntityId.Contains(search, StringComparison.OrdinalIgnoreCase) || row.DisplayDetails.Contains(search, StringComparison.OrdinalIgnoreCase) || row.Details.Contains(search, StringComparison.OrdinalIgnoreCase));
        return rows.OrderByDescending(row => row.CreatedAt);
    }

    private void RefreshFilterOptions()
    {
        // Each option list is rebuilt as its sentinel followed by the distinct values of the
        // loaded rows, compared without case and sorted, e.g. statuses "Listo", "listo" and
        // "Entregado" give "Todas", "Entregado", "Listo".
        ReplaceOptions(ReservationStatusOptions, new[] { "Todas" }.Concat(Reservations.Select(row => row.Status).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value)));
        ReplaceOptions(ExternalStatusOptions, new[] { "Todos" }.Concat(ExternalOrders.Select(row => row.Status).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value)));
        ReplaceOptions(AuditEntityOptions, new[] { "Todas" }.Concat(AuditEntries.Select(row => row.EntityName).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value)));
        ReplaceOptions(AuditActionOptions, new[] { "Todas" }.Concat(AuditEntries.Select(row => row.Action).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value)));
        ReplaceOptions(AuditUserOptions, new[] { "Todos" }.Concat(AuditEntries.Select(row => row.UserName).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value)));
        ExternalChannelFilters.Clear();
        ExternalChannelFilters.Add("Todos");
        foreach (var channel in ExternalOrders.Select(row => row.Channel).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value)) ExternalChannelFilters.Add(channel);
        OnPropertyChanged(nameof(ExternalChannelFilters));
        // The selected filters are checked against the new options with the collection's default,
        // case-sensitive Contains. A value no longer offered resets to its sentinel, which fires
        // the change hook that returns that list to page 1.
        if (!ReservationStatusOptions.Contains(ReservationStatusFilter)) ReservationStatusFilter = "Todas";
        if (!ExternalStatusOptions.Contains(ExternalStatusFilter)) ExternalStatusFilter = "Todos";
        if (!ExternalChannelFilters.Contains(ExternalChannelFilter)) ExternalChannelFilter = "Todos";
        if (!AuditEntityOptions.Contains(AuditEntityFilter)) AuditEntityFilter = "Todas";
        if (!AuditActionOptions.Contains(AuditActionFilter)) AuditActionFilter = "Todas";
        if (!AuditUserOptions.Contains(AuditUserFilter)) AuditUserFilter = "Todos";
    }

    /// <summary>
    /// Clears and re-adds the items one at a time, keeping the same collection instance the view is
    /// bound to.
    /// </summary>
    private static void ReplaceOptions<T>(ObservableCollection<T> target, IEnumerable<T> values)
    {
        target.Clear();
        foreach (var value in values) target.Add(value);
    }

    public ObservableCollection<string> ExternalChannelFilters { get; } = ["Todos"];

    /// <summary>
    /// The purchase total and line count are notified here too, because a reload can change the
    /// selected order's lines.
    /// </summary>
    private void RefreshAllPages() { RefreshReservationsPage(); RefreshSuppliersPage(); RefreshPurchaseOrdersPage(); RefreshExternalOrdersPage(); RefreshAuditPage(); OnPropertyChanged(nameof(PurchaseItemsTotal)); OnPropertyChanged(nameof(PurchaseLinesCount)); }
    private void RefreshReservationsPage()
    {
        // The returned page is the requested page clamped to the valid range. If it differs from
        // ReservationPage, the assignment fires OnReservationPageChanged, which rebuilds once more
        // with a page that is now in range.
        ReservationPage = RefreshPage(GetReservationsFiltered(), VisibleReservations, ReservationPage, ReservationPageSize, nameof(ReservationPages), nameof(ReservationFilteredCount), nameof(ReservationPageSummary), nameof(CanPreviousReservationPage), nameof(CanNextReservationPage));
        OnPropertyChanged(nameof(HasVisibleReservations));
        // A selection that fell off the visible page is dropped. Suppliers and purchase orders
        // keep their selection even when hidden.
        if (SelectedReservation is not null && !VisibleReservations.Any(row => row.Id == SelectedReservation.Id)) SelectedReservation = null;
    }

    private void RefreshSuppliersPage()
    {
        SupplierPage = RefreshPage(GetSuppliersFiltered(), VisibleSuppliers, SupplierPage, PurchasePageSize, nameof(SupplierPages), nameof(SuppliersFilteredCount), nameof(SupplierPageSummary), nameof(CanPreviousSupplierPage), nameof(CanNextSupplierPage));
        OnPropertyChanged(nameof(HasVisibleSuppliers));
    }

    private void RefreshPurchaseOrdersPage()
    {
        PurchasePage = RefreshPage(GetPurchaseOrdersFiltered(), VisiblePurchaseOrders, PurchasePage, PurchasePageSize, nameof(PurchasePages), nameof(PurchaseOrdersFilteredCount), nameof(PurchasePageSummary), nameof(CanPreviousPurchasePage), nameof(CanNextPurchasePage));
        OnPropertyChanged(nameof(HasVisiblePurchaseOrders));
    }

    private void RefreshExternalOrdersPage()
    {
        ExternalPage = RefreshPage(GetExternalOrdersFiltered(), VisibleExternalOrders, ExternalPage, ExternalPageSize, nameof(ExternalPages), nameof(ExternalOrdersFilteredCount), nameof(ExternalPageSummary), nameof(CanPreviousExternalPage), nameof(CanNextExternalPage));
        OnPropertyChanged(nameof(HasVisibleExternalOrders));
        if (SelectedExternalOrder is not null && !VisibleExternalOrders.Any(row => row.Id == SelectedExternalOrder.Id)) SelectedExternalOrder = null;
    }

    private void RefreshAuditPage()
    {
        AuditPage = RefreshPage(GetAuditFiltered(), VisibleAuditEntries, AuditPage, AuditPageSize, nameof(AuditPages), nameof(AuditEntriesFilteredCount), nameof(AuditPageSummary), nameof(CanPreviousAuditPage), nameof(CanNextAuditPage));
        OnPropertyChanged(nameof(HasVisibleAuditEntries));
        if (SelectedAuditEntry is not null && !VisibleAuditEntries.Any(row => row.Id == SelectedAuditEntry.Id)) SelectedAuditEntry = null;
    }

    /// <summary>
    /// Materializes the filtered rows once, clamps the page to 1..page count, copies that page's
    /// slice into target, raises the given property names and returns the clamped page. For
    /// example, 45 rows at size 20 with page 5 requested clamps to 3 and shows rows 41–45.
    /// </summary>
    private int RefreshPage<T>(IEnumerable<T> source, BulkObservableCollection<T> target, int page, int pageSize, params string[] properties)
    {
        var rows = source.ToList();
        var pages = PageCount(rows.Count, pageSize);
        page = Math.Clamp(page, 1, pages);
        target.ReplaceRange(rows.Skip((page - 1) * pageSize).Take(pageSize));
        foreach (var property in properties) OnPropertyChanged(property);
        return page;
    }

    /// <summary>
    /// Exactly one of first, last or delta applies, with first taking precedence. Each case assigns
    /// the section's page, and the generated change hook rebuilds its visible rows; assigning the
    /// current value fires no hook.
    /// </summary>
    private void SetPage(string section, int delta = 0, bool first = false, bool last = false)
    {
        switch (section)
        {
            case "reservations": ReservationPage = first ? 1 : last ? ReservationPages : Math.Clamp(ReservationPage + delta, 1, ReservationPages); break;
            case "suppliers": SupplierPage = first ? 1 : last ? SupplierPages : Math.Clamp(SupplierPage + delta, 1, SupplierPages); break;
            case "purchases": PurchasePage = first ? 1 : last ? PurchasePages : Math.Clamp(PurchasePage + delta, 1, PurchasePages); break;
            case "external": ExternalPage = first ? 1 : last ? ExternalPages : Math.Clamp(ExternalPage + delta, 1, ExternalPages); break;
            case "audit": AuditPage = first ? 1 : last ? AuditPages : Math.Clamp(AuditPage + delta, 1, AuditPages); break;
        }
    }

    /// <summary>
    /// The page size is treated as at least 1, and there is always at least one page, so an empty
    /// list still has page 1. For example, 45 rows at size 20 gives ceil(2.25) = 3.
    /// </summary>
    private static int PageCount(int count, int pageSize) => Math.Max(1, (int)Math.Ceiling(count / (double)Math.Max(1, pageSize)));
    /// <summary>
    /// Shows the 1-based range of rows on the page, capped at the total, e.g. page 2 of size 10
    /// with 14 rows gives "Mostrando 11–14 de 14"; with no rows it gives "No hay" plus the label.
    /// </summary>
    private static string PageSummary(int page, int pageSize, int count, string label) => count == 0 ? $"No hay {label}" : $"Mostrando {(page - 1) * pageSize + 1}–{Math.Min(page * pageSize, count)} de {count} {label}";
    /// <summary>
    /// Any change to the day, search, status filter or page size returns the list to page 1 before
    /// rebuilding, so the view never shows a page beyond the new results.
    /// </summary>
    partial void OnReservationDateChanged(DateTime value) { ReservationPage = 1; RefreshReservationsPage(); }
    partial void OnSelectedReservationChanged(ReservationRow? value) => OnPropertyChanged(nameof(SelectedReservation));
    partial void OnReservationSearchChanged(string value) { ReservationPage = 1; RefreshReservationsPage(); }
    partial void OnReservationStatusFilterChanged(string value) { ReservationPage = 1; RefreshReservationsPage(); }
    partial void OnReservationPageChanged(int value) => RefreshReservationsPage();
    partial void OnReservationPageSizeChanged(int value) { ReservationPage = 1; RefreshReservationsPage(); }
    /// <summary>
    /// One search drives both lists, so both go back to page 1 and both are rebuilt.
    /// </summary>
    partial void OnSupplierSearchChanged(string value) { SupplierPage = PurchasePage = 1; RefreshSuppliersPage(); RefreshPurchaseOrdersPage(); }
    /// <summary>
    /// Only the list being shown goes back to page 1. Its rebuild runs through the page's change
    /// hook, which fires only if the page was not already 1.
    /// </summary>
    partial void OnShowPurchaseOrdersChanged(bool value) { if (value) PurchasePage = 1; else SupplierPage = 1; }
    partial void OnSupplierPageChanged(int value) => RefreshSuppliersPage();
    partial void OnPurchasePageChanged(int value) => RefreshPurchaseOrdersPage();
    partial void OnPurchasePageSizeChanged(int value) { SupplierPage = PurchasePage = 1; RefreshSuppliersPage(); RefreshPurchaseOrdersPage(); }
    /// <summary>
    /// Starts the item load without awaiting it, so PurchaseItems and the total update when the
    /// query finishes, after the selection has already changed.
    /// </summary>
    partial void OnSelectedPurchaseOrderChanged(PurchaseOrderRow? value) { _ = LoadPurchaseItemsAsync(); }
    partial void OnSelectedInventoryItemChanged(InventoryOptionRow? value)
    {
        _changingInventorySelection = true;
        try
        {
            // Only units of the item's unit type are offered, taken from the cache filled by the
            // last LoadAsync; no item selected means no units.
            var units = value is null ? [] : _knownUnits.Where(unit => unit.Type == value.UnitType).ToArray();
            Replace(PurchaseUnitOptions, units);
            // Picks the item's own unit if it is among the options, otherwise none. Then the cost
            // is set to the item's cost per unit, or 0 when no item is selected.
            SelectedPurchaseUnit = units.FirstOrDefault(unit => unit.Id == value?.UnitId);
            PurchaseUnitCost = value?.CostPerUnit ?? 0;
        }
        finally { _changingInventorySelection = false; }
    }
    partial void OnSelectedPurchaseUnitChanged(Unit? oldValue, Unit? newValue)
    {
        // Skips the rescale while the inventory selection is being applied, on the first unit pick
        // (old value null), when the unit is cleared, and when no item is selected.
        if (_changingInventorySelection || oldValue is null || newValue is null || SelectedInventoryItem is null) return;
        // Rescales the cost by the ratio of conversion factors when both units share a type and
        // the old factor is positive, which avoids dividing by zero. For example, a cost of 50
        // with an old factor of 1 and a new factor of 1000 becomes 50000.
        if (oldValue.Type == newValue.Type && oldValue.ConversionFactor > 0)
        { PurchaseUnitCost = PurchaseUnitCost * newValue.ConversionFactor / oldValue.ConversionFactor; }
    }
    partial void OnExternalSearchChanged(string value) { ExternalPage = 1; RefreshExternalOrdersPage(); }
    partial void OnExternalChannelFilterChanged(string value) { ExternalPage = 1; RefreshExternalOrdersPage(); }
    partial void OnExternalStatusFilterChanged(string value) { ExternalPage = 1; RefreshExternalOrdersPage(); }
    partial void OnExternalPageChanged(int value) => RefreshExternalOrdersPage();
    partial void OnExternalPageSizeChanged(int value) { ExternalPage = 1; RefreshExternalOrdersPage(); }
    partial void OnSelectedAuditEntryChanged(AuditRow? value)
    {
        // Rebuilds the change list from the import payload of the new selection; entries without a
        // payload leave it empty, which makes HasSelectedAuditChanges false.
        SelectedAuditChanges.Clear();
        var payload = value?.ImportPayload;
        if (payload is not null)
            foreach (var change in payload.Changes) SelectedAuditChanges.Add(change);
        // The derived file name, summary and has-changes flag read the selection, so they are
        // notified after each change of entry.
        OnPropertyChanged(nameof(SelectedAuditEntry));
        OnPropertyChanged(nameof(SelectedAuditFileName));
        OnPropertyChanged(nameof(SelectedAuditSummary));
        OnPropertyChanged(nameof(HasSelectedAuditChanges));
    }
    /// <summary>
    /// Each audit filter, the search and the page size return the audit list to page 1 before
    /// rebuilding it, matching the other sections.
    /// </summary>
    partial void OnAuditEntityFilterChanged(string value) { AuditPage = 1; RefreshAuditPage(); }
    partial void OnAuditActionFilterChanged(string value) { AuditPage = 1; RefreshAuditPage(); }
    partial void OnAuditUserFilterChanged(string value) { AuditPage = 1; RefreshAuditPage(); }
    partial void OnAuditSearchChanged(string value) { AuditPage = 1; RefreshAuditPage(); }
    /// <summary>
    /// A page change alone only rebuilds the visible slice; it keeps the filters and does not
    /// reload from the service.
    /// </summary>
    partial void OnAuditPageChanged(int value) => RefreshAuditPage();
    partial void OnAuditPageSizeChanged(int value) { AuditPage = 1; RefreshAuditPage(); }
}
