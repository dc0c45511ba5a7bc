/*
 * Backs the cash control screen for one terminal at a time. LoadAsync first applies the current
 * cashier's cash permissions, then builds the terminal tabs and selects the current terminal. It
 * then awaits LoadForTerminalAsync for that tab. Opening a shift and adding money prompt for input
 * through dialogs, hand persistence to CashRegisterOperationsService and then reload the selected
 * terminal. _currentRegister holds the open shift that both commands check.
 * _suppressTerminalSelectionLoad stops programmatic tab changes from starting a second load. The
 * partial change handlers re-raise the computed visibility properties, and the two payment toggles
 * save their settings as soon as they change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.Features.Cash;
using RestaurantPOS.Client.ViewModels;
using RestaurantPOS.Client.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace RestaurantPOS.Client.ViewModels
{
    public partial class CashControlViewModel : ObservableObject
    {
        /// <summary>
        /// Shared EF context used for user and terminal queries, and also for the default
        /// CashRegisterOperationsService built in the constructor, so both work on the same
        /// instance.
        /// </summary>
        private readonly RestaurantDbContext _context;
        private readonly IAuthenticationService _authService;
        private readonly TerminalContext _terminalContext;
        private readonly OfflineOutboxService _offlineOutboxService;
        private readonly ICashDrawerService _cashDrawerService;
        private readonly IRefundService _refundService;
        /// <summary>
        /// This service and the next two are optional constructor arguments; when they are omitted,
        /// the constructor creates default instances.
        /// </summary>
        private readonly OperationSettingsService _operationSettingsService;
        private readonly CashRegisterOperationsService _cashRegisterOperationsService;
        private readonly CashCutPrintService _cashCutPrintService;

        [ObservablePropertyAttribute]
        private decimal _totalVendido;
        
        [ObservablePropertyAttribute]
        private decimal _totalEfectivo;
        
        [ObservablePropertyAttribute]
        private decimal _totalTarjeta;
        
        [ObservablePropertyAttribute]
        private decimal _totalTransferencia;
        
        [ObservablePropertyAttribute]
        private decimal _totalDevoluciones;
        
        [ObservablePropertyAttribute]
        private decimal _ingresos;
        
        [ObservablePropertyAttribute]
        private decimal _retiros;
        
        [ObservablePropertyAttribute]
        private decimal _fondoInicial;
        
        /// <summary>
        /// Expected cash amount; TotalEsperadoTurno adds the non-cash totals to it.
        /// </summary>
        [ObservablePropertyAttribute]
        private decimal _totalEsperado;

        [ObservablePropertyAttribute]
        private bool _hasOpenRegister;

        [ObservablePropertyAttribute]
        private bool _showOpenShiftButton;

        [ObservablePropertyAttribute]
        private bool _showMovementButtons;

        [ObservablePropertyAttribute]
        private bool _requirePaymentReferenceFolio;

        [ObservablePropertyAttribute]
        private bool _requireOpenShiftForSales;

        /// <summary>
        /// Non-null means a shift is open for the selected terminal: AbrirTurnoAsync refuses to
        /// open another, and AgregarDineroAsync refuses to run without one. It is set right after
        /// OpenShiftAsync succeeds.
        /// </summary>
        private CashRegister? _currentRegister;
        private DateTime _lastCutTime;
        /// <summary>
        /// True only while LoadAsync assigns SelectedTerminalTab, so OnSelectedTerminalTabChanged
        /// skips its fire-and-forget load and LoadAsync can await the load itself.
        /// </summary>
        private bool _suppressTerminalSelectionLoad;
        
        /// <summary>
        /// Expected non-cash amount: with card 300 and transfer 200 this gives 500. Computed
        /// properties get no generated change notification, so NotifyCashSummaryChanged has to be
        /// called after the totals change.
        /// </summary>
        public decimal TotalEsperadoEnCuenta
        {
            get => TotalTarjeta + TotalTransferencia;
        }

        /// <summary>
        /// Whole-shift expectation: with TotalEsperado 1000 and 500 in card and transfer, this
        /// gives 1500.
        /// </summary>
        public decimal TotalEsperadoTurno
        {
            get => TotalEsperado + TotalEsperadoEnCuenta;
        }

        /// <summary>
        /// The movement buttons need both the shift-state flag and the cashier's actions
        /// permission.
        /// </summary>
        public bool CanShowMovementButtons
        {
            get => ShowMovementButtons && CanManageCashActions;
        }

        /// <summary>
        /// Drawer button shares the shift-state flag with the movement buttons, but is gated by its
        /// own drawer permission.
        /// </summary>
        public bool CanShowOpenDrawerButton
        {
            get => ShowMovementButtons && CanOpenCashDrawer;
        }

        /// <summary>
        /// True when at least one of the three cash action buttons would be visible, so the
        /// surrounding action area can be hidden when empty.
        /// </summary>
        public bool CanShowCashActions
        {
            get => ShowOpenShiftButton || CanShowMovementButtons || CanShowOpenDrawerButton;
        }

        /// <summary>
        /// The panel appears either for users allowed to manage movements or while the open-shift
        /// button is offered.
        /// </summary>
        public bool CanShowCashMovementPanel
        {
            get => CanManageCashMovements || ShowOpenShiftButton;
        }

        /// <summary>
        /// Created here rather than injected; the constructor reads it, and the two payment toggle
        /// handlers write it.
        /// </summary>
        private readonly PaymentSettingsService _paymentSettingsService = new();

        [ObservablePropertyAttribute]
        private ObservableCollection<CashMovementRow> _movimientos = new();

        [ObservablePropertyAttribute]
        private string _montoContadoText = "";
        
        [ObservablePropertyAttribute]
        private string _observaciones = "";

        /// <summary>
        /// This permission flag and the six that follow start true; only LoadCashControlAccessAsync
        /// lowers them, and it only does so for users with the Cashier role.
        /// </summary>
        [ObservablePropertyAttribute]
        private bool _canViewCashHistory = true;

        [ObservablePropertyAttribute]
        private bool _canViewExpectedAmounts = true;

        [ObservablePropertyAttribute]
        private bool _canViewCutResult = true;

        [ObservablePropertyAttribute]
        private bool _canPerformCashCut = true;

        [ObservablePropertyAttribute]
        private bool _canOpenCashDrawer = true;

        [ObservablePropertyAttribute]
        private bool _canManageCashMovements = true;

        [ObservablePropertyAttribute]
        private bool _canManageCashActions = true;

        [ObservablePropertyAttribute]
        private string _authUser = "";

        [ObservablePropertyAttribute]
        private string _authPassword = "";

        // Panel de resultado (se muestra después de Realizar Corte)
        [ObservablePropertyAttribute]
        private bool _isInputVisible = true;

        [ObservablePropertyAttribute]
        private bool _isResultVisible;

        [ObservablePropertyAttribute]
        private decimal _resultadoDiferencia;

        [ObservablePropertyAttribute]
        private DateTime _resultadoFecha;

        [ObservablePropertyAttribute]
        private string _resultadoUsuario = "";

        [ObservablePropertyAttribute]
        private string _resultadoCaja = "";

        [ObservablePropertyAttribute]
        private string _resultadoObservaciones = "";

        [ObservablePropertyAttribute]
        private decimal _resultadoTotalContado;

        [ObservablePropertyAttribute]
        private decimal _resultadoTotalEsperado;

        [ObservablePropertyAttribute]
        private decimal _resultadoTotalEfectivo;

        [ObservablePropertyAttribute]
        private decimal _resultadoTotalTarjeta;

        [ObservablePropertyAttribute]
        private decimal _resultadoTotalTransferencia;

        [ObservablePropertyAttribute]
        private decimal _resultadoTotalVendido;

        [ObservablePropertyAttribute]
        private int _resultadoNumeroVentas;

        /// <summary>
        /// Get-only collections keep the same instance for bindings, so their contents must be
        /// changed in place.
        /// </summary>
        public ObservableCollection<CashCutProductRow> ResultadoProductos { get; } = new();
        public ObservableCollection<CashCutCashMovementRow> ResultadoMovimientos { get; } = new();

        [ObservablePropertyAttribute]
        private string _terminalNombre = "";

        [ObservablePropertyAttribute]
        private bool _isHistoryVisible;

        /// <summary>
        /// The constructor sets this to seven days before today, with FechaHasta as today: on the
        /// 15th the range runs from the 8th to the 15th.
        /// </summary>
        [ObservablePropertyAttribute]
        private DateTime? _fechaDesde;

        [ObservablePropertyAttribute]
        private DateTime? _fechaHasta;

        [ObservablePropertyAttribute]
        private UserOption _usuarioFiltro;

        /// <summary>
        /// Assigning a non-null tab outside LoadAsync starts a load for that terminal through
        /// OnSelectedTerminalTabChanged.
        /// </summary>
        [ObservablePropertyAttribute]
        private TerminalOption _selectedTerminalTab;

        /// <summary>
        /// Tabs are shown only when more than one terminal is listed.
        /// </summary>
        [ObservablePropertyAttribute]
        private bool _showTerminalTabs;

        [ObservablePropertyAttribute]
        private decimal _historialTotalVendido;

        [ObservablePropertyAttribute]
        private decimal _historialTotalEfectivo;

        [ObservablePropertyAttribute]
        private decimal _historialTotalTarjeta;

        [ObservablePropertyAttribute]
        private decimal _historialTotalTransferencia;

        [ObservablePropertyAttribute]
        private decimal _historialDiferencia;

        [ObservablePropertyAttribute]
        private decimal _historialTotalEsperado;

        public ObservableCollection<UserOption> UsuariosFiltro { get; } = new();
        public ObservableCollection<TerminalOption> TerminalTabs { get; } = new();
        public ObservableCollection<CashCutRow> HistorialCortes { get; } = new();

        /// <summary>
        /// Assigning the two payment flags runs their change handlers. When a stored flag is true,
        /// the handler writes the same value back; when it is false nothing fires, because the
        /// field already holds false.
        /// </summary>
        public CashControlViewModel(RestaurantDbContext context, IAuthenticationService authService, TerminalContext terminalContext, OfflineOutboxService offlineOutboxService, ICashDrawerService cashDrawerService, IRefundService refundService, OperationSettingsService? operationSettingsService = null, CashRegisterOperationsService? cashRegisterOperationsService = null, CashCutPrintService? cashCutPrintService = null)
        {
            _context = context;
            _authService = authService;
            _terminalContext = terminalContext;
            _offlineOutboxService = offlineOutboxService;
            _cashDrawerService = cashDrawerService;
            _refundService = refundService;
            _operationSettingsService = operationSettingsService ?? new OperationSettingsService();
            _cashRegisterOperationsService = cashRegisterOperationsService ?? new CashRegisterOperationsService(_context);
            _cashCutPrintService = cashCutPrintService ?? new CashCutPrintService();

            FechaDesde = DateTime.Today.AddDays(-7);
            FechaHasta = DateTime.Today;
            RequirePaymentReferenceFolio = _paymentSettingsService.GetSettings().RequireReferenceFolio;
            RequireOpenShiftForSales = _paymentSettingsService.GetSettings().RequireOpenShiftForSales;
        }

        /// <summary>
        /// Cut view and history view are mutually exclusive; OnIsHistoryVisibleChanged raises the
        /// notification for this property.
        /// </summary>
        public bool IsCutVisible
        {
            get => !IsHistoryVisible;
        }

        /// <summary>
        /// Raises notifications for the two derived totals, which read TotalTarjeta,
        /// TotalTransferencia and TotalEsperado but are not generated properties.
        /// </summary>
        private void NotifyCashSummaryChanged()
        {
            OnPropertyChanged(nameof(TotalEsperadoEnCuenta));
            OnPropertyChanged(nameof(TotalEsperadoTurno));
        }

        /// <summary>
        /// A null value or a programmatic selection is ignored. Otherwise the load task is
        /// discarded, so the handler returns at once and no exception from that load surfaces here.
        /// </summary>
        partial void OnSelectedTerminalTabChanged(TerminalOption value)
        {
            if (_suppressTerminalSelectionLoad || value == null)
                return;
            _ = LoadForTerminalAsync(value);
        }

        partial void OnIsHistoryVisibleChanged(bool value) => OnPropertyChanged(nameof(IsCutVisible));

        /// <summary>
        /// Each handler re-raises every computed property that reads the changed field; a new
        /// computed property must be added to the matching handlers or the view will not refresh.
        /// </summary>
        partial void OnShowOpenShiftButtonChanged(bool value)
        {
            OnPropertyChanged(nameof(CanShowCashMovementPanel));
            OnPropertyChanged(nameof(CanShowCashActions));
        }

        /// <summary>
        /// The drawer permission feeds CanShowOpenDrawerButton, which in turn feeds
        /// CanShowCashActions.
        /// </summary>
        partial void OnCanOpenCashDrawerChanged(bool value)
        {
            OnPropertyChanged(nameof(CanShowOpenDrawerButton));
            OnPropertyChanged(nameof(CanShowCashActions));
        }
        /// <summary>
        /// The movements permission is read by the movement buttons, the movement panel and,
        /// through them, the overall actions flag.
        /// </summary>
        partial void OnCanManageCashMovementsChanged(bool value)
        {
            OnPropertyChanged(nameof(CanShowMovementButtons));
            OnPropertyChanged(nameof(CanShowCashMovementPanel));
            OnPropertyChanged(nameof(CanShowCashActions));
        }
        /// <summary>
        /// The actions permission only affects the movement buttons and the overall actions flag,
        /// not the panel.
        /// </summary>
        partial void OnCanManageCashActionsChanged(bool value)
        {
            OnPropertyChanged(nameof(CanShowMovementButtons));
            OnPropertyChanged(nameof(CanShowCashActions));
        }

        /// <summary>
        /// This shift-state flag feeds all four computed visibility properties.
        /// </summary>
        partial void OnShowMovementButtonsChanged(bool value)
        {
            OnPropertyChanged(nameof(CanShowMovementButtons));
            OnPropertyChanged(nameof(CanShowOpenDrawerButton));
            OnPropertyChanged(nameof(CanShowCashMovementPanel));
            OnPropertyChanged(nameof(CanShowCashActions));
        }

        /// <summary>
        /// Each toggle reloads the stored settings, changes only its own flag and saves, so the
        /// other flag keeps its stored value.
        /// </summary>
        partial void OnRequirePaymentReferenceFolioChanged(bool value)
        {
            var p = _paymentSettingsService.GetSettings();
            p.RequireReferenceFolio = value;
            _paymentSettingsService.SaveSettings(p);
        }
        partial void OnRequireOpenShiftForSalesChanged(bool value)
        {
            var p = _paymentSettingsService.GetSettings();
            p.RequireOpenShiftForSales = value;
            _paymentSettingsService.SaveSettings(p);
        }

        /// <summary>
        /// Restricts the permission flags for cashiers only; any other role, or a missing user,
        /// returns early and leaves the flags unchanged. Sections come from a semicolon-separated
        /// string, e.g. "Caja.Configurado; caja.verhistorial" gives CanViewCashHistory true (the
        /// comparison ignores case) and every other cash flag false.
        /// </summary>
        private async Task LoadCashControlAccessAsync()
        {
            var currentUser = _authService.GetCurrentUser();
            if (currentUser == null || currentUser.Role != UserRole.Cashier)
                return;

            var data = await _context.Users
                .AsNoTracking()
                .Where(u => u.Id == currentUser.Id)
                .Select(u => new { u.CashierAllowedSections })
                .SingleOrDefaultAsync();
            if (data == null)
                return;

            // A null list is treated as empty; entries are trimmed and blank ones dropped before
            // building the set.
            var allowed = (data.CashierAllowedSections ?? string.Empty)
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // A user counts as having cash settings when the marker entry is present or when any
            // other entry starts with "Caja.".
            var hasCashStructure = allowed.Contains("Caja.Configurado") ||
                                   allowed.Any(x => x.StartsWith("Caja.", StringComparison.OrdinalIgnoreCase) &&
                                                    !string.Equals(x, "Caja.Configurado", StringComparison.OrdinalIgnoreCase));
            if (!hasCashStructure)
            {
                // Compatibilidad con usuarios existentes sin estructura caja.* guardada.
                CanViewCashHistory = false;
                // Without cash settings, every cash permission is turned off.
                CanViewExpectedAmounts = false;
                CanViewCutResult = false;
                CanPerformCashCut = false;
                CanOpenCashDrawer = false;
                CanManageCashMovements = false;
                CanManageCashActions = false;
                return;
            }

            // With cash settings, each flag is on only when its exact entry is in the set.
            CanViewCashHistory = allowed.Contains("Caja.VerHistorial");
            CanViewExpectedAmounts = allowed.Contains("Caja.VerMontosEsperados");
            CanViewCutResult = allowed.Contains("Caja.VerResultadoCorte");
            CanPerformCashCut = allowed.Contains("Caja.RealizarCorte");
            CanOpenCashDrawer = allowed.Contains("Caja.AbrirCajon");
            // Caja.Movimientos also decides the actions flag in the next statement when
            // Caja.AccionesConfigurado is absent. For example, {Caja.Movimientos} alone turns on
            // both flags, while {Caja.AccionesConfigurado, Caja.Movimientos} leaves the actions
            // flag off.
            CanManageCashMovements = allowed.Contains("Caja.Movimientos");
            // Compatibilidad: cuentas anteriores tenían un único permiso de movimientos.
            CanManageCashActions = allowed.Contains("Caja.AccionesConfigurado")
                ? allowed.Contains("Caja.Acciones")
                : allowed.Contains("Caja.Movimientos");
        }

// Cache de pagos tal cual lo captura la caja (efectivo/tarjeta/transferencia).
        // Se usa para cálculos de esperado/contado sin depender de si el usuario incluyó o no la venta en la cuenta.
        private List<Payment> _payments = new();

        /// <summary>
        /// The order matters: permissions are applied before any data loads, and tabs must exist
        /// before one can be selected. The selection tries the terminal Id first, then a
        /// case-insensitive Code match, then the first tab.
        /// </summary>
        public async System.Threading.Tasks.Task LoadAsync()
        {
            await LoadCashControlAccessAsync();
            var currentTerminal = ResolveCurrentTerminal();
            await EnsureTerminalTabsAsync(currentTerminal);

            // The flag is reset in finally so a throwing setter cannot leave tab changes
            // permanently ignored.
            _suppressTerminalSelectionLoad = true;
            try
            {
                SelectedTerminalTab = TerminalTabs.FirstOrDefault(t => t.Id == currentTerminal.Id)
                    ?? TerminalTabs.FirstOrDefault(t => string.Equals(t.Code, currentTerminal.Code, StringComparison.OrdinalIgnoreCase))
                    ?? TerminalTabs.FirstOrDefault();
            }
            finally
            {
                _suppressTerminalSelectionLoad = false;
            }

            // Null only when no tab exists; otherwise the selected terminal is loaded once, here.
            if (SelectedTerminalTab != null)
                await LoadForTerminalAsync(SelectedTerminalTab);
        }

        /// <summary>
        /// On any failure it builds an unsaved Terminal from local settings with Id 0. That Id
        /// matches no stored tab, so LoadAsync falls back to matching by Code.
        /// </summary>
        private Terminal ResolveCurrentTerminal()
        {
            try
            {
                return _terminalContext.GetCurrentTerminal(_context);
            }
            catch
            {
                var settings = _terminalContext.GetSettings();
                return new Terminal { Id = 0, Code = settings.Code, Name = settings.Name, Mode = settings.Mode };
            }
        }

        /// <summary>
        /// Tabs are built only once. Later calls only recompute ShowTerminalTabs. A failed query is
        /// treated like an empty result, which leaves the current terminal as the only tab.
        /// </summary>
        private async System.Threading.Tasks.Task EnsureTerminalTabsAsync(Terminal currentTerminal)
        {
            if (TerminalTabs.Count > 0)
            {
                ShowTerminalTabs = TerminalTabs.Count > 1;
                return;
            }

            List<Terminal> terminals;
            try
            {
                terminals = await _context.Terminals
                    .AsNoTracking()
                    .Where(t => t.IsActive)
                    .OrderBy(t => t.Code)
                    .ToListAsync();
            }
            catch
            {
                terminals = new List<Terminal>();
            }

            if (terminals.Count == 0)
            {
                terminals.Add(currentTerminal);
            }

            TerminalTabs.Clear();
            foreach (var t in terminals)
            {
                // Display uses the name, or the code when the name is blank.
                TerminalTabs.Add(new TerminalOption
                {
                    Id = t.Id,
                    Code = t.Code,
                    Name = t.Name,
                    Display = string.IsNullOrWhiteSpace(t.Name) ? t.Code : t.Name
                });
            }

            ShowTerminalTabs = TerminalTabs.Count > 1;
        }

/// <summary>
/// Builds the payment-method label for a refund. Unknown transfer attribution takes precedence over
/// the amounts. Only positive amounts count: cash 50, card 0, transfer 20 gives "Mixto", and all
/// zeros gives "Sin desglose".
/// </summary>
private static string GetRefundPaymentMethod(CashRefundRecord refund)
        {
            if (refund.HasUnknownTransferAttribution)
            {
                return "Revisión de medio histórico";
            }

            var methods = new List<string>(3);
            if (refund.CashAmount > 0) methods.Add("Efectivo");
            if (refund.CardAmount > 0) methods.Add("Tarjeta");
            if (refund.TransferAmount > 0) methods.Add("Transferencia");

            return methods.Count switch
            {
                0 => "Sin desglose",
                1 => methods[0],
                _ => "Mixto"
            };
        }
/// <summary>
/// Looks up a tracked entity by Id (when positive), then by Code. If neither is found, it returns
/// an unsaved Terminal; callers treat an Id of 0 or less as "not found".
/// </summary>
private async System.Threading.Tasks.Task<Terminal> ResolveTerminalEntityAsync(TerminalOption selected)
        {
            if (selected.Id > 0)
            {
                var t = await _context.Terminals.FirstOrDefaultAsync(x => x.Id == selected.Id);
                if (t != null) return t;
            }

            if (!string.IsNullOrWhiteSpace(selected.Code))
            {
                var t = await _context.Terminals.FirstOrDefaultAsync(x => x.Code == selected.Code);
                if (t != null) return t;
            }

            // fallback
            return new Terminal { Id = selected.Id, Code = selected.Code, Name = selected.Name, Mode = TerminalMode.Standalone, IsActive = true };
        }

        /// <summary>
        /// Returns false silently when the dialog is cancelled, and with a warning when the text
        /// does not parse or the amount is out of range. The value is 0 on every false return that
        /// happens before parsing.
        /// </summary>
        private bool TryPromptDecimal(string prompt, string title, out decimal value, bool allowZero = false)
        {
            value = 0;
            var input = new InputBoxWindow(prompt, title, "");
            if (input.ShowDialog() != true)
                return false;

            var text = (input.ResultText ?? "").Trim();

            // Current culture is tried first without group separators, then invariant, then the
            // current culture with group separators, so both "1.234,50" style and "1234.50" input
            // are accepted depending on the machine's locale.
            if (!decimal.TryParse(text, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out value) &&
                !decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value) &&
                !decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out value))
            {
                MessageBox.Show("Monto inválido.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Negative amounts are always rejected; zero only when allowZero is false. For
            // example, "0" without allowZero shows "El monto debe ser mayor a 0.".
            if (value < 0 || (!allowZero && value == 0))
            {
                MessageBox.Show(allowZero ? "El monto no puede ser negativo." : "El monto debe ser mayor a 0.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Cancelling returns false with no message; text that is empty after trimming returns
        /// false with a warning.
        /// </summary>
        private bool TryPromptText(string prompt, string title, out string text)
        {
            text = "";
            var input = new InputBoxWindow(prompt, title, "");
            if (input.ShowDialog() != true)
                return false;

            text = (input.ResultText ?? "").Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                MessageBox.Show("Este campo es obligatorio.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks run in order: a tab is selected, the terminal resolves to a stored row, no shift
        /// is open, and a user is signed in. Then it prompts for the opening fund, opens the shift,
        /// opens the drawer and reloads.
        /// </summary>
        [RelayCommand]
        private async System.Threading.Tasks.Task AbrirTurnoAsync()
        {
            if (SelectedTerminalTab == null)
            {
                MessageBox.Show("Seleccione una caja.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Terminal terminal;
            try
            {
                terminal = await ResolveTerminalEntityAsync(SelectedTerminalTab);
                // Id 0 or less means ResolveTerminalEntityAsync fell back to an unsaved terminal.
                // Throwing sends this case to the same catch as a database failure, so both show
                // the offline message.
                if (terminal.Id <= 0)
                    throw new InvalidOperationException("Terminal no encontrada.");
            }
            catch
            {
                MessageBox.Show("Sin conexión: no es posible abrir turno mientras estás en modo offline.", "Modo Offline", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_currentRegister != null)
            {
                MessageBox.Show("Ya hay un turno abierto para esta caja.", "Caja", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var user = _authService.GetCurrentUser();
            if (user == null)
            {
                MessageBox.Show("No se detectó un usuario activo.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // An operation setting decides whether an opening fund of 0 is accepted by the prompt.
            var allowZeroOpeningFund = _operationSettingsService.GetSettings().AllowZeroOpeningCashFund;

            if (!TryPromptDecimal(
                    "Ingresa el fondo inicial (efectivo) para abrir el turno:",
                    "Abrir turno",
                    out var fondo,
                    allowZeroOpeningFund))
                return;

            try
            {
                var openCut = await _cashRegisterOperationsService
                    .OpenShiftAsync(terminal, user.Id, fondo);

                // Stored before the drawer opens and the screen reloads, so even if those steps
                // throw, the shift is remembered and a second open is refused.
                _currentRegister = openCut;

                // The drawer opens only after the shift is persisted; a failure here lands in the
                // catch below.
                await OpenCashDrawerAsync(false);

                // Refrescar UI
                await LoadForTerminalAsync(SelectedTerminalTab);
            }
            catch (Exception ex)
            {
                // GetBaseException shows the innermost error message, such as a database error
                // wrapped by an outer exception.
                MessageBox.Show("Error al abrir turno: " + ex.GetBaseException().Message, "Caja", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Unlike opening a shift, this checks for an open shift before resolving the terminal. It
        /// requires an amount greater than 0 and a non-empty reason, then records a Deposit
        /// movement and reloads.
        /// </summary>
        [RelayCommand]
        private async System.Threading.Tasks.Task AgregarDineroAsync()
        {
            if (SelectedTerminalTab == null)
            {
                MessageBox.Show("Seleccione una caja.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_currentRegister == null)
            {
                MessageBox.Show("Primero abre el turno (fondo inicial) para esta caja.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Terminal terminal;
            try
            {
                terminal = await ResolveTerminalEntityAsync(SelectedTerminalTab);
                if (terminal.Id <= 0)
                    throw new InvalidOperationException("Terminal no encontrada.");
            }
            catch
            {
                MessageBox.Show("Sin conexión: no es posible registrar movimientos mientras estás en modo offline.", "Modo Offline", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var user = _authService.GetCurrentUser();
            if (user == null)
            {
                MessageBox.Show("No se detectó un usuario activo.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!TryPromptDecimal("Monto a agregar a caja:", "Agregar dinero", out var monto, allowZero: false))
                return;

            if (!TryPromptText("Concepto / motivo:", "Agregar dinero", out var motivo))
                return;

            try
            {
                // If this call fails, the method returns before reloading, so the screen still
                // shows the previous totals.
                await _cashRegisterOperationsService.RegisterMovementAsync(
                    _currentRegister,
                    terminal,
                    CashDrawerMovementType.Deposit,
                    monto,
                    motivo,
                    user.Id);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al agregar dinero: " + ex.Message, "Caja", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The deposit is already saved at this point, so a refresh failure gets its own
            // warning. The message asks the user to refresh before retrying, so the same deposit
            // is not recorded twice.
            try
            {
                await LoadForTerminalAsync(SelectedTerminalTab);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "El ingreso quedó registrado, pero no se pudo actualizar la pantalla. Actualice la caja antes de volver a registrar el movimiento. " +
                    "Detalle: " + ex.Message,
                    "Caja registrada",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
    }
}
