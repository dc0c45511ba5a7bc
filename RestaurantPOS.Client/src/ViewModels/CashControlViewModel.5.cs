/*
 * Holds the cash-control screen state as observable properties and implements three pieces of
 * behaviour: taking the cash share of a payment, opening a shift on a cash register, and loading a
 * cashier's cash-section permissions. Change hooks on several flags raise PropertyChanged for the
 * derived CanShow… names that depend on them. Two hooks write payment settings back through the
 * settings service. Another hook loads data when a terminal tab is selected. Opening a shift runs
 * in this order: time check, register lookup, balance prompt, a direct database update, optional
 * terminal choice, silent tab selection, logging, then a summary reload.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPOS.Client.Features.Abstractions;
using RestaurantPOS.Client.Features.Cash;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.Services;
using RestaurantPOS.Core.Entities;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace RestaurantPOS.Client.ViewModels;

public partial class CashControlViewModel : ObservableObject
{
    /// <summary>
    /// A payment counts as pure cash when its trimmed method is "Efectivo" or "Cash" in any case,
    /// or when it has cash but no card amount. Then the cash is capped at Amount, so CashAmount 500
    /// with Amount 420 returns 420.
    /// </summary>
    internal static decimal GetCashPortion(Payment p)
    {
        // A null method becomes empty, so neither name matches and only the amount test can select
        // the capped branch.
        var m = (p.PaymentMethod ?? "").Trim();
        if (string.Equals(m, "Efectivo", StringComparison.OrdinalIgnoreCase)
            || string.Equals(m, "Cash", StringComparison.OrdinalIgnoreCase)
            || (p.CashAmount > 0 && p.CardAmount == 0))
            return Math.Min(p.CashAmount, p.Amount);
        // Mixed payments return CashAmount uncapped, e.g. cash 100, card 200, Amount 250 gives
        // 100.
        return p.CashAmount;
    }

    [ObservableProperty] private string _fondoInicial = "";
    [ObservableProperty] private string _faseCaja = "Cerrada";
    [ObservableProperty] private decimal _totalEsperado;
    partial void OnTotalEsperadoChanged(decimal value) => NotifyCashSummaryChanged();
    [ObservableProperty] private string _totalContado = "";
    [ObservableProperty] private ObservableCollection<CashCutDraftRow> _cutCashBreakdown = new();
    [ObservableProperty] private string _corteCalculadoResumen = "";
    [ObservableProperty] private string _corteCalculadoDetalle = "";
    [ObservableProperty] private string _resultadoCorte = "";
    [ObservableProperty] private bool _operacionCajaExitosa;
    [ObservableProperty] private bool _showOpenShiftButton;
    /// <summary>
    /// Raising these names keeps bindings on the derived visibility properties in step with this
    /// flag.
    /// </summary>
    partial void OnShowOpenShiftButtonChanged(bool value)
    {
        OnPropertyChanged(nameof(CanShowCashMovementPanel));
        OnPropertyChanged(nameof(CanShowCashActions));
    }
    [ObservableProperty] private bool _showNoPermission;
    [ObservableProperty] private string _movIngreso = "";
    [ObservableProperty] private decimal _movIngresosPeriodo;
    [ObservableProperty] private decimal _movEgresosPeriodo;
    [ObservableProperty] private decimal _movIngresoAmount;
    [ObservableProperty] private decimal _movEgresoAmount;
    [ObservableProperty] private decimal _movDiferencia;
    [ObservableProperty] private string _retirado = "";
    [ObservableProperty] private string _saldoFinal = "";
    [ObservableProperty] private string _turnoActualInfo = "";
    [ObservableProperty] private ObservableCollection<PaymentMethodOption> _availablePaymentMethods = new();
    [ObservableProperty] private ObservableCollection<TerminalOption> _availableLiveTerminals = new();
    [ObservableProperty] private bool _isLiveTerminalSelectorVisible;
    [ObservableProperty] private string _liveTerminalSelectionHint = "";
    [ObservableProperty] private TerminalOption? _selectedTerminalTab;

    /// <summary>
    /// Nothing loads while _suppressTerminalSelectionLoad is set or when the selection is cleared
    /// to null. The load task is discarded, so the setter returns before loading finishes.
    /// </summary>
    partial void OnSelectedTerminalTabChanged(TerminalOption? value)
    {
        if (_suppressTerminalSelectionLoad || value == null)
            return;
        _ = LoadForTerminalAsync(value);
    }

    [ObservableProperty] private bool _showMovementButtons;
    [ObservableProperty] private bool _showCutResultActions;
    [ObservableProperty] private bool _isCutVisible;
    [ObservableProperty] private bool _isHistoryVisible;
    /// <summary>
    /// Toggling history also raises IsCutVisible, so views bound to it re-read it.
    /// </summary>
    partial void OnIsHistoryVisibleChanged(bool value) => OnPropertyChanged(nameof(IsCutVisible));
    [ObservableProperty] private decimal _historyTotalIngresos;
    [ObservableProperty] private decimal _historyTotalEgresos;
    [ObservableProperty] private decimal _historyTotalDiferencia;
    [ObservableProperty] private decimal _cashIngresosPeriodo;
    [ObservableProperty] private decimal _cashEgresosPeriodo;
    [ObservableProperty] private decimal _cashIngresos;
    [ObservableProperty] private decimal _cashEgresos;
    [ObservableProperty] private decimal _cashDiferencia;
    [ObservableProperty] private decimal _cardIngresos;
    [ObservableProperty] private decimal _transferIngresos;
    [ObservableProperty] private ObservableCollection<CashMovementRow> _cashMovements = new();
    [ObservableProperty] private ObservableCollection<CashCutRow> _cashCutHistory = new();
    [ObservableProperty] private ObservableCollection<SaleHistoryRow> _salesHistory = new();
    [ObservableProperty] private decimal _historyTransferenciaTotal;
    [ObservableProperty] private decimal _historySalesTotal;
    [ObservableProperty] private DateTime _historyFromDate;
    [ObservableProperty] private DateTime _historyToDate;
    [ObservableProperty] private string _historyHourFromText = "06:00";
    [ObservableProperty] private string _historyHourToText = "23:59";
    [ObservableProperty] private string _historySearchTerm = "";
    [ObservableProperty] private string _historyStatus = "Listo";
    // ── Listado PDF diario (solo ventas pagadas, mismo día) ──
    [ObservableProperty] private DateTime _pdfListDate = DateTime.Today;
    [ObservableProperty] private string _pdfListStatus = "";
    [ObservableProperty] private string _reportDateText = "";
    [ObservableProperty] private string _reportResult = "";
    [ObservableProperty] private string _reportFooter = "";
    [ObservableProperty] private string _corteInfo = "";
    [ObservableProperty] private string _lastCutResult = "";
    [ObservableProperty] private string _lastCutHeader = "";
    [ObservableProperty] private string _lastCutCierre = "";
    [ObservableProperty] private ObservableCollection<CashCutBreakdownLine> _lastCutDenomLines = new();
    [ObservableProperty] private string _lastCutFooter = "";
    [ObservableProperty] private string _cutReception = "Recepcion1";
    [ObservableProperty] private string _lastOperationResult = "";
    [ObservableProperty] private string _lastOperationDetail = "";
    [ObservableProperty] private string _movementPaymentMethod = "Efectivo";
    [ObservableProperty] private decimal _totalSalesCalculado;
    [ObservableProperty] private decimal _movIngresoAmountCalculado;
    [ObservableProperty] private decimal _movEgresoAmountCalculado;
    [ObservableProperty] private bool _requirePaymentReferenceFolio;
    [ObservableProperty] private bool _requireOpenShiftForSales;
    /// <summary>
    /// Each toggle reads the full settings, changes one field and saves them back, so the other
    /// settings keep their stored values. The generated setter calls this on every real change,
    /// including changes made in code.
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

    [ObservableProperty] private bool _canViewCashHistory;
    [ObservableProperty] private bool _canViewExpectedAmounts;
    [ObservableProperty] private bool _canViewCutResult;
    [ObservableProperty] private bool _canPerformCashCut;
    [ObservableProperty] private bool _canOpenCashDrawer;
    /// <summary>
    /// Each permission hook below re-raises the derived visibility names that read that permission.
    /// </summary>
    partial void OnCanOpenCashDrawerChanged(bool value)
    {
        OnPropertyChanged(nameof(CanShowOpenDrawerButton));
        OnPropertyChanged(nameof(CanShowCashActions));
    }
    [ObservableProperty] private bool _canManageCashMovements;
    partial void OnCanManageCashMovementsChanged(bool value)
    {
        OnPropertyChanged(nameof(CanShowMovementButtons));
        OnPropertyChanged(nameof(CanShowCashMovementPanel));
        OnPropertyChanged(nameof(CanShowCashActions));
    }
    [ObservableProperty] private bool _canManageCashActions;
    partial void OnCanManageCashActionsChanged(bool value)
    {
        OnPropertyChanged(nameof(CanShowMovementButtons));
        OnPropertyChanged(nameof(CanShowCashActions));
    }

    partial void OnShowMovementButtonsChanged(bool value)
    {
        OnPropertyChanged(nameof(CanShowMovementButtons));
        OnPropertyChanged(nameof(CanShowOpenDrawerButton));
        OnPropertyChanged(nameof(CanShowCashMovementPanel));
        OnPropertyChanged(nameof(CanShowCashActions));
    }

    /// <summary>
    /// The toolkit exposes this as AbrirTurnoCommand.
    /// </summary>
    [RelayCommand]
    private async Task AbrirTurnoAsync()
    {
        // The verification helper deals with alerting the user, so this only stops.
        if (!await EnsureTimeVerifiedOrAlertAsync())
            return;
        try
        {
            // With no usable register the user is warned before any prompt, and nothing is
            // written.
            var register = await LoadPreferredCashRegisterAsync();
            if (register == null)
            {
                MessageBox.Show(
                    "No hay una caja disponible para operar. Ve a Configuración > Cajas y crea o activa una caja.",
                    "Abrir caja",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // A null result means the dialog was cancelled, so the register is left untouched.
            var balance = AbrirTurnoDialog.Prompt();
            if (balance == null)
                return;

            // ExecuteUpdateAsync writes straight to the database without the change tracker. It
            // sets open, the UTC open time, the initial balance, and clears ClosedAt. A
            // CashRegister entity already tracked by _context keeps its old values.
            await _context.CashRegisters
                .Where(c => c.Id == register.Id)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(c => c.IsOpen, true)
                    .SetProperty(c => c.OpenedAt, AppClock.UtcNow)
                    .SetProperty(c => c.ClosedAt, (DateTime?)null)
                    .SetProperty(c => c.InitialBalance, balance));

            // The terminal is resolved from the cached logged-terminals list, before the live
            // options are searched for it.
            var term = RestaurantPOS.Client.Infrastructure.TerminalInfo.ResolveChainTerminal(_loggedTerminalsCache);
            var termOption = _availableLiveTerminals.FirstOrDefault(t => !t.IsAll && t.Id == term.Id);
            var userChoseTerminal = false;
            // The choice dialog appears only when this terminal is among the non-"all" live
            // options. An empty choice leaves the stored terminal selection unchanged.
            if (termOption != null)
            {
                var choice = TerminalChoiceDialog.Prompt(_availableLiveTerminals, termOption.Id).ToList();
                if (choice.Count > 0)
                {
                    // "All" entries are dropped, so only concrete terminal ids are stored before
                    // the single-active-terminal rule is applied.
                    await _cashService.SetTerminalSelectionAsync(choice.Where(t => !t.IsAll).Select(t => t.Id).ToList());
                    _cashService.EnsureSingleActiveTerminalGlobalInDb();
                    userChoseTerminal = true;
                }
            }

            // The backing field is set directly, so OnSelectedTerminalTabChanged does not run and
            // no PropertyChanged is raised for it. Data is refreshed by LoadCashSummaryAsync below
            // instead. If the user chose, an "all" option is never picked: this terminal, then a
            // live one, then the first concrete one. Otherwise any option with this terminal's id
            // may match, ending with the first option of any kind.
            var liveId = _cashService.GetLiveTerminalSelectionIds();
            // Tras abrir y elegir en el diálogo: vista clara (esta terminal / carga completa); no usar "todas".
            _selectedTerminalTab = userChoseTerminal && term.Id > 0
                ? _availableLiveTerminals.FirstOrDefault(t => !t.IsAll && t.Id == term.Id)
                      ?? _availableLiveTerminals.FirstOrDefault(t => !t.IsAll && t.Id > 0 && liveId.Contains(t.Id))
                      ?? _availableLiveTerminals.FirstOrDefault(t => !t.IsAll)
                : _availableLiveTerminals.FirstOrDefault(t => t.Id == term.Id)
                      ?? _availableLiveTerminals.FirstOrDefault(t => !t.IsAll && t.Id > 0 && liveId.Contains(t.Id))
                      ?? _availableLiveTerminals.FirstOrDefault(t => !t.IsAll)
                      ?? _availableLiveTerminals.FirstOrDefault();

            // The log uses the current username, or "Sistema" when no user is logged in.
            await RestaurantPOS.Client.Infrastructure.SecureLogger.LogAction(_authService.GetCurrentUser()?.Username ?? "Sistema", () => $"Caja '{register.Name}' abierta con fondo {balance:C}", terminalId: term.Id, terminalName: term.Name);
            // The summary is reloaded after the register row is updated, so it reads the open
            // state.
            await LoadCashSummaryAsync();
            MessageBox.Show(
                $"Caja '{register.Name}' abierta con fondo inicial de {balance:C}",
                "Éxito",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // The database update is not rolled back. A failure in the terminal, logging or
            // summary steps reports an error while the register stays open.
            MessageBox.Show($"Error al abrir: {ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Only users with the Cajero role are affected. For other roles, or when the user row is
    /// missing, every permission flag keeps its current value.
    /// </summary>
    private async Task LoadCashControlAccessAsync()
    {
        var currentUser = _authService.GetCurrentUser();
        if (currentUser == null || currentUser.Role != UserRole.Cajero)
            return;

        // Only the sections column is read, without tracking, for the current user's id.
        var data = await _context.Users
            .AsNoTracking()
            .Where(u => u.Id == currentUser.Id)
            .Select(u => new { u.CashierAllowedSections })
            .SingleOrDefaultAsync();
        if (data == null)
            return;

        // Entries are separated by semicolons, trimmed, and compared case-insensitively. For
        // example "Caja.VerHistorial; caja.abrircajon;" yields two entries.
        var allowed = (data.CashierAllowedSections ?? string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A cashier has the cash structure when "Caja.Configurado" is present or any other
        // "Caja."-prefixed entry exists.
        var hasCashStructure = allowed.Contains("Caja.Configurado") ||
                               allowed.Any(x => x.StartsWith("Caja.", StringComparison.OrdinalIgnoreCase) &&
                                                !string.Equals(x, "Caja.Configurado", StringComparison.OrdinalIgnoreCase));
        // Without that structure every cash flag is forced to false, whatever else is listed.
        if (!hasCashStructure)
        {
            // Compatibilidad con usuarios existentes sin estructura caja.* guardada.
            CanViewCashHistory = false;
            CanViewExpectedAmounts = false;
            CanViewCutResult = false;
            CanPerformCashCut = false;
            CanOpenCashDrawer = false;
            CanManageCashMovements = false;
            CanManageCashActions = false;
            return;
        }

        // Each flag maps to exactly one entry.
        CanViewCashHistory = allowed.Contains("Caja.VerHistorial");
        CanViewExpectedAmounts = allowed.Contains("Caja.VerMontosEsperados");
        CanViewCutResult = allowed.Contains("Caja.VerResultadoCorte");
        CanPerformCashCut = allowed.Contains("Caja.RealizarCorte");
        CanOpenCashDrawer = allowed.Contains("Caja.AbrirCajon");
        // When "Caja.AccionesConfigurado" is present, actions follow "Caja.Acciones". Otherwise
        // they mirror "Caja.Movimientos", so a list with only "Caja.Movimientos" grants both
        // movements and actions.
        CanManageCashMovements = allowed.Contains("Caja.Movimientos");
        // Compatibilidad: cuentas anteriores tenían un único permiso de movimientos.
        CanManageCashActions = allowed.Contains("Caja.AccionesConfigurado")
            ? allowed.Contains("Caja.Acciones")
            : allowed.Contains("Caja.Movimientos");
    }

}
