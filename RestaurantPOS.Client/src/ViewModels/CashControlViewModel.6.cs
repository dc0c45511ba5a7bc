/*
 * Drives the cash-control screen. With an open register it shows that shift's sales; with none
 * open it shows payment totals for the chosen date range. It runs opening, final close and partial
 * cuts through modal dialogs and the cash-register service, and builds the cut history with each
 * cut's expected cash, counted cash and difference. It also prints reprints, period cuts and
 * master cuts with a product summary. CurrentRegister and IsReadOnly decide which commands may
 * run, and changing SelectedTimeRange resets the date filters and reloads the history. A final
 * close follows a fixed order: theoretical cash, dialog, cash paid-out record, service close,
 * optional backup, reset, then recalculation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPOS.Client.Features.Cash;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.Helpers.Solutions;
using RestaurantPOS.Client.Services;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace RestaurantPOS.Client.ViewModels;

public partial class CashControlViewModel : ObservableObject
{
    /// <summary>
    /// Runs history loading and Excel export through its retry wrapper, and formats data-load
    /// errors shown in the details view.
    /// </summary>
    private readonly IServerConnectionService _serverConnection;
    /// <summary>
    /// Created per view model. It supplies open and historical registers, payments, drawer balances
    /// and cash movements, and through GetDb the context that the print helpers query directly.
    /// </summary>
    private readonly CashRegisterService _cashService = new();
    private readonly ClosedXmlExportService _closedXmlExportService = new();
    private readonly CashCutPrintService _cashCutPrintService = new();
    private readonly BackupWindowService _backupWindowService = new();
    /// <summary>
    /// Injected. Used only after a successful final close, and only when the session's sync
    /// configuration enables a backup on cash cut.
    /// </summary>
    private readonly BackupService _backupService;
    
    #region Propiedades
    
    /// <summary>
    /// Set true when an open register is loaded or opened. In read-only viewing it mirrors whether
    /// the viewed register's status is "Open".
    /// </summary>
    [ObservableProperty]
    private bool isCashRegisterOpen;
    
    /// <summary>
    /// Holds either the live open register or, in read-only mode, the historical register being
    /// viewed. Commands check its Status against "Open" or "Closed" before acting, and a null value
    /// fails those checks.
    /// </summary>
    [ObservableProperty]
    private CashRegister? currentRegister;
    
    /// <summary>
    /// Starts at 200.00 before any register exists and is overwritten with the register's
    /// OpenAmount once one is loaded. OpenCashRegister rejects zero or negative values.
    /// </summary>
    [ObservableProperty]
    private decimal fondoInicial = 200.00m;
    
    /// <summary>
    /// For a register, the cash, card and transfer totals sum non-refund payments of that method
    /// only. Payments with any other method are left out of all three.
    /// </summary>
    [ObservableProperty]
    private decimal totalEfectivo;
    
    /// <summary>
    /// Card counterpart of TotalEfectivo, filled by the same register, range or summary paths.
    /// </summary>
    [ObservableProperty]
    private decimal totalTarjeta;

    /// <summary>
    /// Transfer counterpart of TotalEfectivo, filled by the same register, range or summary paths.
    /// </summary>
    [ObservableProperty]
    private decimal totalTransferencia;
    
    /// <summary>
    /// For a register it is cash + card + transfer − all refunds. In range mode no refunds are
    /// subtracted, and RecalculateGlobalSummary replaces it with the summary's TotalGeneral.
    /// </summary>
    [ObservableProperty]
    private decimal totalVendido;
    
    [ObservableProperty]
    private string cashTerminalTitle = "CORTE DE CAJA";
    
    [ObservableProperty]
    private string userName = "Admin";
    
    // Corte de caja
    [ObservableProperty]
    private decimal efectivoEnCaja;
    
    /// <summary>
    /// In read-only viewing this is the stored ExpectedCashAmount when present, otherwise
    /// recomputed from the register and its payments.
    /// </summary>
    [ObservableProperty]
    private decimal efectivoEsperado;
    
    /// <summary>
    /// Difference between declared cash and expected cash, computed by CashDifferenceRules. It is
    /// only set when the viewed register has a declared or close amount.
    /// </summary>
    [ObservableProperty]
    private decimal diferencia;
    
    /// <summary>
    /// Shown and reprinted with a viewed cut. The constructor loads it from the register's
    /// Observations, using an empty string when null.
    /// </summary>
    [ObservableProperty]
    private string observacionesCorte = "";
    
    // Historial y gráficas
    [ObservableProperty]
    private DateTime? fechaDesde;
    
    /// <summary>
    /// Together with FechaDesde, null means "no explicit date". The range helpers then fall back to
    /// defaults, and ApplyQuickFilter sets both dates.
    /// </summary>
    [ObservableProperty]
    private DateTime? fechaHasta;
    
    /// <summary>
    /// Replaced with a new list on each history load rather than mutated. The period and master
    /// print commands refuse to run while it is empty.
    /// </summary>
    [ObservableProperty]
    private List<CashCutRow> historialCortes = new();
    
    [ObservableProperty]
    private List<string> puntosGrafica = new();

    /// <summary>
    /// Recognised values are "Dia Actual", "24 Horas", "Semana Actual" and "Mes Actual". In the
    /// range switch any other value behaves like the current day, and ApplyQuickFilter leaves the
    /// dates untouched for it.
    /// </summary>
    [ObservableProperty]
    private string selectedTimeRange = "Dia Actual";

    /// <summary>
    /// The history totals below are sums over the HistorialCortes rows, or copies of the single cut
    /// in read-only viewing.
    /// </summary>
    [ObservableProperty]
    private decimal historialTotalVendido;
    
    [ObservableProperty]
    private decimal historialTotalEsperado;
    
    [ObservableProperty]
    private decimal historialTotalEfectivo;
    
    [ObservableProperty]
    private decimal historialTotalTarjeta;
    
    [ObservableProperty]
    private decimal historialTotalTransferencia;
    
    /// <summary>
    /// Computed from total counted versus total expected, not as a sum of the per-row differences,
    /// although the two agree when the rule is a plain subtraction.
    /// </summary>
    [ObservableProperty]
    private decimal historialDiferencia;
    
    // Filtros
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UsuarioFiltroDisplay))]
    private UsuarioFiltroItem? usuarioFiltro;
    /// <summary>
    /// An Id greater than zero filters history and summaries by terminal. A null filter falls back
    /// to the current terminal in the range breakdown, but passes null (no terminal filter) to the
    /// history query.
    /// </summary>
    [ObservableProperty]
    private TerminalOption? terminalFiltro;
    
    // Modo visualizar corte previo
    [ObservableProperty]
    private bool isReadOnly;
    
    /// <summary>
    /// The drawer figures below come from one pre-cut balance snapshot. They are filled only for a
    /// live, non-read-only open register and are zero otherwise.
    /// </summary>
    [ObservableProperty]
    private decimal cashDrawerBalance;

    [ObservableProperty]
    private decimal cashDrawerTotalAdded;

    [ObservableProperty]
    private decimal cashDrawerSale;

    /// <summary>
    /// Copied from the snapshot's SaleUntilAutomaticCut field.
    /// </summary>
    [ObservableProperty]
    private decimal cashDrawerSaleUntilAutomaticCut;

    /// <summary>Movimientos de participación desde el último corte parcial (base de esta sesión).</summary>
    [ObservableProperty]
    private decimal saleUntilLastPartialCut;

    /// <summary>Tangible Excel = Sale + Total Cash Added + TEF sin tangible − pre-corte − pre-corte parcial.</summary>
    [ObservableProperty]
    private decimal expectedExcelCount;

    /// <summary>Parte tangible del Excel para mostrar desglose.</summary>
    [ObservableProperty]
    private decimal cashDrawerTangibleExpectedCount;
    
    #endregion
    
    /// <summary>
    /// Rebuilt on every read from the session's global list, keeping only active terminals.
    /// </summary>
    public List<TerminalOption> TodasLasTerminales => ClientSession.Instance.ListaSolucionesGlobales.Where(t => t.IsActive).ToList();
    /// <summary>
    /// Shown only in the consolidated view when more than one active terminal exists.
    /// </summary>
    public bool ShowTerminalSelector => ClientSession.Instance.IsGlobalConsolidatedView && TodasLasTerminales.Count > 1;

    /// <summary>
    /// Generated hook, so any change to SelectedTimeRange resets the dates and starts a history
    /// reload.
    /// </summary>
    partial void OnSelectedTimeRangeChanged(string value)
    {
        ApplyQuickFilter(value);
    }
    
    /// <summary>
    /// Loads the open register synchronously during construction, so the service queries run before
    /// the view binds.
    /// </summary>
    public CashControlViewModel(IServerConnectionService serverConnection, BackupService backupService)
    {
        _serverConnection = serverConnection;
        _backupService = backupService;
        LoadCurrentRegister();

        // The session singleton keeps a reference to this instance through this subscription, and
        // the constructor does not unsubscribe it.
        ClientSession.Instance.PropertyChanged += OnClientSessionPropertyChanged;
    }

    /// <summary>
    /// Reacts only to IsGlobalConsolidatedView. It raises change notifications for the computed
    /// properties that depend on it, because they have no backing fields that would notify on their
    /// own.
    /// </summary>
    private void OnClientSessionPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ClientSession.IsGlobalConsolidatedView)) return;
        OnPropertyChanged(nameof(ShowTerminalSelector));
        OnPropertyChanged(nameof(TodasLasTerminales));
        OnPropertyChanged(nameof(ShowCashTerminalBranchHint));
        OnPropertyChanged(nameof(ShowHistoryTerminalColumn));
    }
    
    // Constructor para visualizar corte previo
    public CashControlViewModel(CashRegister? register, List<Payment> payments, IServerConnectionService serverConnection, BackupService backupService) : this(serverConnection, backupService)
    {
        // The chained constructor has already loaded the live register, so every value shown for
        // the viewed cut is overwritten here. Both the register and its payments are required;
        // otherwise an empty read-only cut is shown.
        if (register != null && payments != null)
        {
            IsReadOnly = true;
            CurrentRegister = register;
            // IsReadOnly is set before the totals, so the drawer figures loaded by the chained
            // constructor for the live register are cleared here.
            RefreshCashDrawerPreCutBalance();
            IsCashRegisterOpen = register.Status == "Open";
            
            // Worked example: cash 500, card 300, transfer 200 and refunds 50 give a TotalVendido
            // of 950. Refunds are subtracted whatever their payment method.
            decimal sumCashTop = payments.Where(p => p.PaymentMethod == "Cash" && !p.IsRefund).Sum(p => p.Amount);
            decimal sumCardTop = payments.Where(p => p.PaymentMethod == "Card" && !p.IsRefund).Sum(p => p.Amount);
            decimal sumTransfTop = payments.Where(p => p.PaymentMethod == "Transfer" && !p.IsRefund).Sum(p => p.Amount);
            decimal sumRefundsTop = payments.Where(p => p.IsRefund).Sum(p => p.Amount);

            TotalEfectivo = sumCashTop;
            TotalTarjeta = sumCardTop;
            TotalTransferencia = sumTransfTop;
            TotalVendido = sumCashTop + sumCardTop + sumTransfTop - sumRefundsTop;
            FondoInicial = register.OpenAmount;
            
            // Cut fields are filled only for registers that have a declared or close amount. A
            // viewed open register keeps the defaults for counted and expected cash.
            if (register.CloseAmount.HasValue || register.DeclaredCloseAmount.HasValue)
            {
                // The declared amount takes precedence over CloseAmount, and the same choice feeds
                // both the displayed count and the difference.
                var declaredForDiff = register.DeclaredCloseAmount ?? register.CloseAmount;
                EfectivoEnCaja = declaredForDiff ?? 0;
                // The stored expected amount wins. The static recalculation runs only for
                // registers saved without one.
                EfectivoEsperado = register.ExpectedCashAmount ?? RestaurantPOS.Client.Features.Cash.CashRegisterService.CalculateExpectedCash(register, payments);
                ObservacionesCorte = register.Observations ?? "";
                Diferencia = RestaurantPOS.Client.Features.Cash.CashDifferenceRules.CalculateDifference(declaredForDiff, EfectivoEsperado);
                // A stored approval flag is kept as is. Without one, the cut counts as approved
                // only when the rules report no difference.
                IsDifferenceApproved = register.DifferenceApproved ?? RestaurantPOS.Client.Features.Cash.CashDifferenceRules.IsNoDifference(Diferencia);
            }
            
            // The history summary panel mirrors this single cut so its totals match the top
            // figures.
            HistorialTotalVendido = TotalVendido;
            HistorialTotalEsperado = EfectivoEsperado;
            HistorialTotalEfectivo = TotalEfectivo;
            HistorialTotalTarjeta = TotalTarjeta;
            HistorialTotalTransferencia = TotalTransferencia;
            // Counted cash for the single viewed cut, shown in the history summary panel.
            HistorialTotalContado = EfectivoEnCaja;
            HistorialDiferencia = Diferencia;
        }
        else
        {
            // Crear corte vacío en modo lectura
            IsReadOnly = true;
            // IsReadOnly is already true, so the drawer refresh below clears the balances loaded
            // by the chained constructor.
            CurrentRegister = null;
            IsCashRegisterOpen = false;
            TotalEfectivo = 0;
            TotalTarjeta = 0;
            TotalTransferencia = 0;
            TotalVendido = 0;
            RefreshCashDrawerPreCutBalance();
            FondoInicial = 0;
            EfectivoEnCaja = 0;
            ObservacionesCorte = "";
        }
    }
    
    /// <summary>
    /// Chooses between shift totals for an open register and range totals when none is open. In
    /// both cases it then reloads drawer movements and the pre-cut balance.
    /// </summary>
    private void LoadCurrentRegister()
    {
        var register = _cashService.GetOpenCashRegister();
        if (register != null)
        {
            CurrentRegister = register;
            IsCashRegisterOpen = true;
            FondoInicial = register.OpenAmount;
            
            // Cargar ventas del turno
            var payments = _cashService.GetPaymentsForCashRegister(register.Id);
            decimal sumCash = payments.Where(p => p.PaymentMethod == "Cash" && !p.IsRefund).Sum(p => p.Amount);
            decimal sumCard = payments.Where(p => p.PaymentMethod == "Card" && !p.IsRefund).Sum(p => p.Amount);
            decimal sumTransf = payments.Where(p => p.PaymentMethod == "Transfer" && !p.IsRefund).Sum(p => p.Amount);
            decimal sumRefunds = payments.Where(p => p.IsRefund).Sum(p => p.Amount);

            TotalEfectivo = sumCash;
            TotalTarjeta = sumCard;
            TotalTransferencia = sumTransf;
            TotalVendido = sumCash + sumCard + sumTransf - sumRefunds;
            // Cleared before the drawer refresh below, which only loads balances when not
            // read-only.
            IsReadOnly = false;
        }
        else
        {
            // With no open register, the top totals reflect the date, user and terminal filters
            // instead of a shift.
            LoadCashBreakdownForSelectedRange();
        }

        LoadCashDrawerMovements();
        RefreshCashDrawerPreCutBalance();
    }

    /// <summary>
    /// Zeroes all seven drawer figures when viewing read-only or when there is no open register.
    /// Otherwise it copies them from one service snapshot so they stay consistent with each other.
    /// </summary>
    private void RefreshCashDrawerPreCutBalance()
    {
        if (IsReadOnly)
        {
            CashDrawerBalance = 0;
            CashDrawerTotalAdded = 0;
            CashDrawerSale = 0;
            CashDrawerSaleUntilAutomaticCut = 0;
            SaleUntilLastPartialCut = 0;
            ExpectedExcelCount = 0;
            CashDrawerTangibleExpectedCount = 0;
            return;
        }

        // A null CurrentRegister also lands here, because a null status is not equal to "Open".
        if (CurrentRegister?.Status != "Open")
        {
            CashDrawerBalance = 0;
            CashDrawerTotalAdded = 0;
            CashDrawerSale = 0;
            CashDrawerSaleUntilAutomaticCut = 0;
            SaleUntilLastPartialCut = 0;
            ExpectedExcelCount = 0;
            CashDrawerTangibleExpectedCount = 0;
            return;
        }

        // CurrentRegister is non-null here, since the status check above passed.
        var b = _cashService.GetCashDrawerBalanceBeforeCut(CurrentRegister.Id);
        CashDrawerBalance = b.Balance;
        CashDrawerTotalAdded = b.TotalAdded;
        CashDrawerSale = b.Sale;
        CashDrawerSaleUntilAutomaticCut = b.SaleUntilAutomaticCut;
        SaleUntilLastPartialCut = b.SaleUntilLastPartialCut;
        ExpectedExcelCount = b.ExpectedExcelCount;
        CashDrawerTangibleExpectedCount = b.TangibleExpectedCount;
    }

    /// <summary>
    /// Uses the breakdown date range. The terminal falls back to the session's current terminal,
    /// and the user id is sent only when greater than zero. TotalVendido here does not subtract
    /// refunds.
    /// </summary>
    private void LoadCashBreakdownForSelectedRange()
    {
        var (desde, hasta) = GetCashBreakdownDateRange();
        var terminalId = TerminalFiltro?.Id ?? ClientSession.Instance.CurrentTerminalId;
        // The lifted comparison is false for a null filter, so no user filter is applied.
        var userId = UsuarioFiltro?.Id > 0 ? UsuarioFiltro.Id : (int?)null;

        var range = _cashService.GetCashCutMovementsForDateRange(terminalId, desde, hasta, userId);
        TotalEfectivo = range.TotalCash;
        TotalTarjeta = range.TotalCard;
        TotalTransferencia = range.TotalTransfer;
        TotalVendido = TotalEfectivo + TotalTarjeta + TotalTransferencia;
    }

    /// <summary>
    /// Applies only to "24 Horas" when both dates carry a time of day, as ApplyQuickFilter stores
    /// them. If either date is exactly midnight, it is treated as date-only and this returns null.
    /// Example: 10:30 yesterday to 10:30 today becomes an end of 10:31 today, so payments in the
    /// final minute are included.
    /// </summary>
    private (DateTime desde, DateTime hasta)? GetLast24HoursRange()
    {
        if (SelectedTimeRange != "24 Horas" || FechaDesde is not { } desde || FechaHasta is not { } hasta || desde.TimeOfDay == TimeSpan.Zero || hasta.TimeOfDay == TimeSpan.Zero)
            return null;
        return (desde, hasta.AddMinutes(1));
    }

    /// <summary>
    /// Precedence runs: exact 24-hour window, then explicit dates, then the quick range. Explicit
    /// dates are whole days with an exclusive end. A missing side is placed one day from the other,
    /// and reversed dates are swapped. Example: only FechaDesde = 5th gives hasta = 6th and returns
    /// [5th, 7th). Only FechaHasta = 10th gives [9th, 11th).
    /// </summary>
    private (DateTime desde, DateTime hasta) GetCashBreakdownDateRange()
    {
        var today = DateTime.Today;
        if (GetLast24HoursRange() is { } last24)
            return last24;

        if (FechaDesde.HasValue || FechaHasta.HasValue)
        {
            DateTime desde = FechaDesde.HasValue
                ? FechaDesde.Value.Date
                : FechaHasta!.Value.Date.AddDays(-1);
            DateTime hasta = FechaHasta.HasValue
                ? FechaHasta.Value.Date
                : FechaDesde!.Value.Date.AddDays(1);

            if (desde > hasta)
                (desde, hasta) = (hasta, desde);

            return (desde, hasta.AddDays(1));
        }

        // Reached only when both dates are null. The week starts on Sunday because
        // DayOfWeek.Sunday is 0. Example: on a Wednesday (3), the range starts three days back.
        return SelectedTimeRange switch
        {
            "24 Horas" => (DateTime.Now.AddHours(-24), DateTime.Now.AddMinutes(1)),
            "Semana Actual" => (today.AddDays(-(int)today.DayOfWeek), today.AddDays(1)),
            "Mes Actual" => (new DateTime(today.Year, today.Month, 1), today.AddDays(1)),
            _ => (today, today.AddDays(1))
        };
    }
    
    /// <summary>
    /// Opens a register for the session's current user and terminal. It does not reload shift
    /// totals, so they keep their previous values until the next load.
    /// </summary>
    [RelayCommand]
    private void OpenCashRegister()
    {
        // Blocks a second open register in this view model. Checking for other open registers is
        // left to the service.
        if (CurrentRegister?.Status == "Open")
        {
            MessageBox.Show("Ya hay una caja abierta.", "Caja Abierta", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        
        if (FondoInicial <= 0)
        {
            MessageBox.Show("El fondo inicial debe ser mayor a 0.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        
        // FondoInicial is passed as the opening amount, and the returned register becomes the live
        // one.
        var register = _cashService.OpenCashRegister(FondoInicial, ClientSession.Instance.CurrentUserId, ClientSession.Instance.CurrentTerminalId);
        CurrentRegister = register;
        IsCashRegisterOpen = true;
        
        MessageBox.Show($"Caja abierta con fondo de {FondoInicial:C2}", "Caja Abierta", MessageBoxButton.OK, MessageBoxImage.Information);
    }
    
    /// <summary>
    /// A final close runs in order: fetch payments once, compute theoretical cash, get the declared
    /// amount from the dialog, record any cash paid out, close in the service, optionally back up,
    /// then reset and recalculate. Any exception shows one error message, and steps already
    /// completed are not undone here.
    /// </summary>
    [RelayCommand]
    private async Task CloseCashRegister()
    {
        if (CurrentRegister?.Status != "Open")
        {
            MessageBox.Show("No hay caja abierta para cerrar y validar.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // 1. Obtener los pagos del turno una sola vez (para literal y calcularTheoreticalCash sin doble DB hit)
            var currentPayments = _cashService.GetPaymentsForCashRegister(CurrentRegister.Id);
            decimal theoreticalCash = _cashService.CalculateExpectedCash(CurrentRegister, currentPayments); // Efectivo teórico en caja física basado en DB
            
            // The dialog receives the database-based theoretical cash and the current
            // EfectivoEnCaja, and it returns the declared amount, observations and approval data.
            var windowInstance = new Windows.WindowCloseCashRegister(theoreticalCash, EfectivoEnCaja)
            {
                Owner = Application.Current.MainWindow
            };
            
            // Cancelling or closing the dialog returns before anything is written.
            if (windowInstance.ShowDialog() != true)
            {
                return;
            }
            
            // 2. Usuario confirmó el desglose final
            var userDeclaredCash = windowInstance.EfectivoFinalUsuario;
            var observaciones = windowInstance.ObservacionesFinal;
            decimal refundCashTotal;
            // A single timestamp, UTC shifted back six hours, is shared by the paid-out record and
            // the close so that both carry the same moment.
            DateTime closeTimestamp = DateTime.UtcNow.AddHours(-6);
            
            // The paid-out step opens windows, so it is marshalled to the UI thread when this
            // continuation runs elsewhere.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                refundCashTotal = await Application.Current.Dispatcher.InvokeAsync(() =>
                    PromptAndApplyCashPaidOut(userDeclaredCash, closeTimestamp, theoreticalCash));
            }
            else
            {
                refundCashTotal = PromptAndApplyCashPaidOut(userDeclaredCash, closeTimestamp, theoreticalCash);
            }
            
            // 3. Consolidar y ejecutar corte de caja final con el efectivo teórico
            var closedRegister = _cashService.CloseCashRegister(
                CurrentRegister.Id,
                observaciones,
                userDeclaredCash,
                EfectivoEnCaja,
                windowInstance.DifferenceApproved,
                windowInstance.DifferenceApprovalReason,
                theoreticalCash,
                refundCashTotal,
                closeTimestamp);

            // The backup runs only after the service close has succeeded.
            if (ClientSession.Instance.SyncConfig.EnableBackupOnCashCut)
            {
                _backupService.CreateBackup("Backup automtico post-Corte de Caja");
            }

            ResetAfterCashClose(closedRegister);
            await RecalculateGlobalSummary();
            // Runs after the reset and recalculation, so the drawer figures follow the register
            // state those steps leave behind.
            RefreshCashDrawerPreCutBalance();
            System.Windows.MessageBox.Show(
                "Corte de caja completado correctamente.",
                "Corte de caja",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al cerrar y validar la caja: {ex.Message}", "Error Crtico", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// In read-only viewing, loaded from the register's stored flag or derived from a zero
    /// difference.
    /// </summary>
    [ObservableProperty]
    private bool isDifferenceApproved;

    [ObservableProperty]
    private string differenceApprovalReason = "";
    
    /// <summary>
    /// Keeps the register open. It records the cut, optionally exports the product breakdown first,
    /// then lets the service close and reopen the register, and finally reloads the new register's
    /// figures.
    /// </summary>
    [RelayCommand]
    private async Task PartialCashCut()
    {
        if (CurrentRegister?.Status != "Open")
        {
            MessageBox.Show("No hay caja abierta para corte parcial.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Uses the overload without a payment list, so the service loads the payments itself.
            var theoreticalCash = _cashService.CalculateExpectedCash(CurrentRegister);

            var windowInstance = new Windows.WindowCloseCashRegister(theoreticalCash, EfectivoEnCaja)
            {
                Owner = Application.Current.MainWindow,
                IsPartialCut = true
            };

            if (windowInstance.ShowDialog() != true)
            {
                return;
            }

            var userDeclaredCash = windowInstance.EfectivoFinalUsuario;
            var observaciones = windowInstance.ObservacionesFinal;
            // Unlike the final close, this is called directly with its own shifted timestamp, not
            // through the dispatcher check.
            decimal refundCashTotal = PromptAndApplyCashPaidOut(
                userDeclaredCash,
                DateTime.UtcNow.AddHours(-6),
                theoreticalCash);

            var exportar = MessageBox.Show(
                "Corte parcial validado.\n\nDeseas generar el Excel del DESGLOSE POR PRODUCTO " +
                "de este turno, con los ingresos obtenidos hasta el momento?",
                "Exportar desglose por producto",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // The export runs before the partial cut is created, so the workbook covers the
            // register as it stands at this moment.
            if (exportar == MessageBoxResult.Yes)
            {
                await ExportarExcelAsync(CurrentRegister.Id);
            }

            // The service closes the current register and opens a new one, using the session's
            // user and terminal.
            _cashService.CreatePartialCashCutAndReopen(
                CurrentRegister.Id,
                ClientSession.Instance.CurrentUserId,
                ClientSession.Instance.CurrentTerminalId,
                observaciones,
                userDeclaredCash,
                EfectivoEnCaja,
                windowInstance.DifferenceApproved,
                windowInstance.DifferenceApprovalReason,
                theoreticalCash,
                refundCashTotal);

            // Refrescar los montos de la ventana al estado de la caja reabierta (desgloses frescos).
            LoadCurrentRegister();

            // Runs after LoadCurrentRegister, so the top totals end as the summary's figures
            // rather than the new shift's.
            await RecalculateGlobalSummary();
            MessageBox.Show(
                "Corte parcial validado.\n\nLa caja sigue abierta, ahora con un nuevo desglose.",
                "Corte parcial realizado",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al realizar el corte parcial: {ex.Message}", "Error Crtico", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Registra salida de efectivo (INE/fondo en efectivo) según rend. Si la caja no cuadra con lo declarado,
    /// pregunta el monto extra entregado desde el fondo (no cuenta la propina entregada a la mesera).
    /// </summary>
    private decimal PromptAndApplyCashPaidOut(decimal userDeclaredCash, DateTime closeTimestamp, decimal theoreticalCashFromCaja)
    {
        if (CurrentRegister == null)
            return 0;

        var movements = _cashService.GetCashMovementsForCashRegister(CurrentRegister.Id);
        var refundRecord = _cashService.CreateCashRefundRecordFromCash(
            CurrentRegister.Id,
            movements,
            theoreticalCashFromCaja,
            userDeclaredCash,
            closeTimestamp);

        if (refundRecord == null || refundRecord.Total <= 0.009m)
            return 0;

        // Finalization comes before the user's confirmation, so the record is kept whatever the
        // window returns.
        _cashService.FinalizeCashRefundForCashCut(refundRecord.Id, CurrentRegister.Id);
        BackgroundAutoSyncService.NotifyDataChanged();

        var window = new WindowCashRefundConfirm(refundRecord, userDeclaredCash, theoreticalCashFromCaja)
        {
            Owner = Application.Current.MainWindow
        };

        // Blank existing observations are filtered out before joining, so a null value yields just
        // the note with no leading separator.
        if (window.ShowDialog() != true)
            refundRecord.Observations = string.Join(
                " | ",
                new[] { refundRecord.Observations, "Omitido en corte de caja: la gerencia cuadra el efectivo." }.Where(s => !string.IsNullOrWhiteSpace(s)));

        // A print failure only warns; the total is still returned so the close proceeds with it.
        try
        {
            CashInvoiceTicketPrintService.PrintCashRefundRecord(refundRecord);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Salida de efectivo en Excel creada, pero no se pudo imprimir: {ex.Message}", "Salida guardada", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        return refundRecord.Total;
    }
    
    /// <summary>
    /// Clears both dates, so the summary is computed from the SelectedTimeRange switch. Only then
    /// does ApplyQuickFilter set new dates and reload history. The summary is skipped when no range
    /// is selected.
    /// </summary>
    [RelayCommand]
    private async Task ApplyTimeRange(string? range)
    {
        FechaDesde = null;
        FechaHasta = null;

        if (!string.IsNullOrEmpty(SelectedTimeRange))
        {
            await RecalculateGlobalSummary();
            ApplyQuickFilter(SelectedTimeRange); 
        }
    }
        
    /// <summary>
    /// Converts a quick range into explicit dates. "24 Horas" stores clock times, which
    /// GetLast24HoursRange later detects by their non-zero time of day. An unknown range leaves the
    /// dates unchanged but still reloads history.
    /// </summary>
    private void ApplyQuickFilter(string range)
    {
        var today = DateTime.Today;
        switch (range)
        {
            case "Dia Actual":
                FechaDesde = today;
                FechaHasta = today;
                break;
            case "24 Horas":
                FechaDesde = DateTime.Now.AddHours(-24);
                FechaHasta = DateTime.Now;
                break;
            case "Semana Actual":
                FechaDesde = today.AddDays(-(int)today.DayOfWeek);
                FechaHasta = today;
                break;
            case "Mes Actual":
                FechaDesde = new DateTime(today.Year, today.Month, 1);
                FechaHasta = today;
                break;
        }
        // Not awaited, so this method returns before the history reload finishes.
        _ = LoadHistorialAsync();
    }
    
    /// <summary>
    /// Uses the history date range and the filters. A user id is sent only when greater than zero,
    /// and the caller's token is wrapped with the short-query timeout.
    /// </summary>
    private async Task<IReadOnlyList<CashRegister>> QueryCashRegistersAsync(CancellationToken ct = default)
    {
        var (desde, hasta) = GetRegisterHistoryDateRange();
        return await _cashService.GetCashRegistersForHistoryRangeAsync(
            UsuarioFiltro?.Id > 0 ? UsuarioFiltro.Id : null, desde, hasta, AppQueryTimeout.CancelShortQuery(ct), TerminalFiltro?.Id);
    }

    /// <summary>
    /// Differs from the breakdown range: a missing date defaults to today, not to one day from the
    /// other side. Example: FechaDesde = 5th with no FechaHasta on the 12th gives [5th, 13th).
    /// Reversed dates are swapped.
    /// </summary>
    private (DateTime desde, DateTime hasta) GetRegisterHistoryDateRange()
    {
        if (GetLast24HoursRange() is { } last24)
            return last24;
        var desde = FechaDesde?.Date ?? DateTime.Today;
        var hasta = FechaHasta?.Date ?? DateTime.Today;
        if (hasta < desde)
            (desde, hasta) = (hasta, desde);

        return (desde, hasta.AddDays(1));
    }
    
    /// <summary>
    /// Reloads the history grid inside the retry wrapper under the tag "CorteCabecera". It queries
    /// payments once per register, builds one row per register, then derives the summary totals and
    /// the top figures.
    /// </summary>
    [RelayCommand]
    public Task LoadHistorialAsync()
    {
        return _serverConnection.RunWithRetryAsync(async ct =>
        {
            await RunHistoryResultAsync(async token =>
            {
                var registers = await QueryCashRegistersAsync(token);
                var cortes = new List<CashCutRow>();
                
                foreach (var register in registers)
                {
                    var payments = await _cashService.GetPaymentsForCashRegisterAsync(
                        register.Id,
                        AppQueryTimeout.CancelMediumQuery(token));
                    
                    var corteCashOpt = payments.Where(p => p.PaymentMethod == "Cash" && !p.IsRefund).Sum(p => p.Amount);
                    var corteCardOpt = payments.Where(p => p.PaymentMethod == "Card" && !p.IsRefund).Sum(p => p.Amount);
                    var corteTransferOpt = payments.Where(p => p.PaymentMethod == "Transfer" && !p.IsRefund).Sum(p => p.Amount);
                    var corteRefunds = payments.Where(p => p.IsRefund).Sum(p => p.Amount);
                    decimal totalVendidoCorte = corteCashOpt + corteCardOpt + corteTransferOpt - corteRefunds;
                    
                    // Same expected, counted and difference rules as the read-only constructor and
                    // the details view, so the grid and the detail window agree.
                    var esperado = register.ExpectedCashAmount ?? CashRegisterService.CalculateExpectedCash(register, payments);
                    var contado = register.DeclaredCloseAmount ?? register.CloseAmount ?? 0;
                    var diferencia = CashDifferenceRules.CalculateDifference(register.DeclaredCloseAmount ?? register.CloseAmount, esperado);
                    var status = CashDifferenceRules.GetStatusLabel(diferencia);
                    // Supplies the sync id and branch name, with "#" and the terminal id as the
                    // display fallback.
                    var terminalSync = SyncCoordinator.Instance.EnsureLocalSyncIdentity(register);
                    
                    var openedAt = register.OpenedAt;
                    var closedAt = register.ClosedAt;

                    // Open registers get 0 minutes. Example: 135 minutes formats as "2h 15m", and
                    // 45 minutes as "45m".
                    int dur = closedAt.HasValue ? (int)(closedAt.Value - openedAt).TotalMinutes : 0;
                    string turnoDur = dur >= 60 ? $"{dur / 60}h {dur % 60}m" : $"{dur}m";

                    cortes.Add(new CashCutRow
                    {
                        Id = register.Id,
                        TerminalId = register.TerminalId,
                        TerminalNombre = terminalSync.DisplayBranchName ?? $"#{register.TerminalId}",
                        SyncIdLocal = terminalSync.SyncId,
                        FechaApertura = openedAt,
                        FechaCierre = closedAt ?? DateTime.MinValue,
                        Turno = turnoDur,
                        TotalCash = corteCashOpt,
                        TotalCard = corteCardOpt,
                        TotalTransfer = corteTransferOpt,
                        TotalVendido = totalVendidoCorte,
                        Retiros = corteRefunds,
                        TotalVentas = payments.Where(p => !p.IsRefund).Sum(p => p.Amount),
                        Esperado = esperado,
                        TotalContado = contado,
                        Diferencia = diferencia,
                        EstadoCorte = status,
                        Observaciones = register.Observations ?? ""
                    });
                }
                
                // Assigned before the totals, which are then summed from the same list.
                HistorialCortes = cortes;

                HistorialTotalVendido = cortes.Sum(c => c.TotalVendido); 
                HistorialTotalEsperado = cortes.Sum(c => c.Esperado);
                HistorialTotalEfectivo = cortes.Sum(c => c.TotalCash);
                HistorialTotalTarjeta = cortes.Sum(c => c.TotalCard);
                HistorialTotalTransferencia = cortes.Sum(c => c.TotalTransfer);
                HistorialTotalContado = cortes.Sum(c => c.TotalContado);
                // Example: counted 1,000 and expected 1,050 give the difference
                // CashDifferenceRules returns for those two totals.
                HistorialDiferencia = CashDifferenceRules.CalculateDifference(HistorialTotalContado, HistorialTotalEsperado);
                
                // Métricas globales
                await RecalculateGlobalSummary();
                
            }, ct);
        }, "CorteCabecera");
    }

    /// <summary>
    /// With a user or terminal filter, it aggregates payments from the filtered registers in the
    /// history range. Without one, it asks the service for all payments in the breakdown range. The
    /// two paths can therefore cover different days.
    /// </summary>
    private async Task RecalculateGlobalSummary()
    {
        GlobalLedgerSummary summary;
        if ((UsuarioFiltro?.Id > 0) || (TerminalFiltro?.Id > 0))
        {
            var (desde, hasta) = GetRegisterHistoryDateRange();
            var registers = await _cashService.GetCashRegistersForHistoryRangeAsync(
                UsuarioFiltro?.Id > 0 ? UsuarioFiltro.Id : null, desde, hasta, CancellationToken.None, TerminalFiltro?.Id);
            var pagos = new List<Payment>();
            foreach (var r in registers)
            {
                var p = await _cashService.GetPaymentsForCashRegisterAsync(r.Id);
                pagos.AddRange(p);
            }

            // Constructor arguments are cash, card and transfer non-refund sums, then total
            // refunds.
            summary = new GlobalLedgerSummary(
                pagos.Where(p => p.PaymentMethod == "Cash" && !p.IsRefund).Sum(p => p.Amount),
                pagos.Where(p => p.PaymentMethod == "Card" && !p.IsRefund).Sum(p => p.Amount),
                pagos.Where(p => p.PaymentMethod == "Transfer" && !p.IsRefund).Sum(p => p.Amount),
                pagos.Where(p => p.IsRefund).Sum(p => p.Amount));
        }
        else
        {
            var (desde, hasta) = GetCashBreakdownDateRange();
            summary = _cashService.GetAllPaymentsBetweenDates(desde, hasta, TerminalFiltro?.Id);
        }

        TotalEfectivo = summary.EfectivoVentas;
        TotalTarjeta = summary.Tarjeta;
        TotalTransferencia = summary.Transferencia;
        TotalVendido = summary.TotalGeneral;
    }
    
    /// <summary>
    /// Ignores a null row, which happens when no row is bound to the command.
    /// </summary>
    [RelayCommand]
    private async Task ViewDetails(CashCutRow? corte)
    {
        if (corte == null) return;
        await ExecuteViewDetailsAsync(corte);
    }

    /// <summary>
    /// Opens the detail window for one history row. The register is read synchronously, and a
    /// failure loading payments shows a formatted warning instead of the window.
    /// </summary>
    private async Task ExecuteViewDetailsAsync(CashCutRow corte)
    {
            var register = _cashService.GetCashRegisterById(corte.Id);
            if (register == null) return;

            List<Payment> payments;
            try
            {
                payments = await _cashService.GetPaymentsForCashRegisterAsync(corte.Id);
            }
            catch (Exception ex)
            {
                MessageBox.Show(_serverConnection.FormatDataLoadError(ex), "Error al cargar corte", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // Calcular datos para la ventana de detalles (usa la misma lógica que CashRegisterService)
            var esperado = register.ExpectedCashAmount ?? CashRegisterService.CalculateExpectedCash(register, payments);
            var contado = register.DeclaredCloseAmount ?? register.CloseAmount ?? 0;
            var diferencia = CashDifferenceRules.CalculateDifference(register.DeclaredCloseAmount ?? register.CloseAmount, esperado);
            var status = CashDifferenceRules.GetStatusLabel(diferencia);
            
            // Preparar listas de pedidos y pagos para el recibo
            var orders = payments
                .Where(p => p.OrderId.HasValue)
                .Select(p => p.Order)
                .Where(o => o != null)
                .Distinct()
                .ToList();
            
            // Abrir ventana de detalle netamente visual (incluye la descarga de XLSX opcional)
            var detailWindow = new Windows.WindowPayments(payments, orders!, register, contado, esperado, diferencia, status)
            {
                Owner = Application.Current.MainWindow
            };
            // Modal; this method returns only after the detail window closes.
            detailWindow.ShowDialog();
    }
    
    /// <summary>
    /// Despite its name, it releases pending charges and ends open shifts. It requires a live open
    /// register while read-only. The release runs before the window opens, so declining the window
    /// only skips cancelling the register and reloading history.
    /// </summary>
    [RelayCommand]
    private async Task ReprintCut()
    {
        if (!(CurrentRegister != null && CurrentRegister.Status == "Open" && IsReadOnly))
        {
            MessageBox.Show("Solo se puede liberar el turno activo. Use Cerrar caja para el corte de turno actual.", "Cortes PDV", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show(
                "Desea liberar los cobros vigentes y finalizar los turnos de caja abiertos?",
                "Liberar cobros y finalizar turnos",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }

        try
        {
            // Returns counts of released orders and closed registers, which are reported only if
            // the window is confirmed.
            var (ordersReleased, cashRegistersClosed) =
                _cashService.ReleaseLogicalCashCutsForRecentAndClosedRegisters();
            var windowInstance = new Windows.WindowReprintCut(CurrentRegister, FondoInicial, TotalEfectivo, TotalTarjeta, TotalVendido)
            {
                Owner = Application.Current.MainWindow
            };
            
            if (windowInstance.ShowDialog() == true)
            {
                _cashService.CancelCashRegister(CurrentRegister.Id);
                _ = LoadHistorialAsync();

                MessageBox.Show(
                    $"Cobros liberados: {ordersReleased}.\nTurnos finalizados automáticamente: {cashRegistersClosed}.",
                    "Liberación completada",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Reprints a closed historical cut viewed read-only. Totals are recomputed from that
    /// register's payments, and expected, counted and difference use the same rules as the history
    /// grid.
    /// </summary>
    [RelayCommand]
    private async Task PrintViewedCut()
    {
        if (!IsReadOnly || CurrentRegister == null)
        {
            MessageBox.Show("Abra un corte del historial para reimprimirlo.", "Reimprimir corte", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (CurrentRegister.Status != "Closed")
        {
            MessageBox.Show("Solo se pueden reimprimir cortes ya cerrados.", "Reimprimir corte", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        List<Payment> currentPayments;
        try
        {
            currentPayments = await _cashService.GetPaymentsForCashRegisterAsync(CurrentRegister.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudieron cargar los pagos del corte: {ex.Message}", "Reimprimir corte", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        decimal totalEfectivo = currentPayments.Where(p => p.PaymentMethod == "Cash" && !p.IsRefund).Sum(p => p.Amount);
        decimal totalTarjeta = currentPayments.Where(p => p.PaymentMethod == "Card" && !p.IsRefund).Sum(p => p.Amount);
        decimal totalTransferencia = currentPayments.Where(p => p.PaymentMethod == "Transfer" && !p.IsRefund).Sum(p => p.Amount);
        decimal totalRetiros = currentPayments.Where(p => p.IsRefund).Sum(p => p.Amount);
        decimal totalVendido = totalEfectivo + totalTarjeta + totalTransferencia - totalRetiros;
        decimal esperado = CurrentRegister.ExpectedCashAmount ?? _cashService.CalculateExpectedCash(CurrentRegister, currentPayments);
        decimal contado = CurrentRegister.DeclaredCloseAmount ?? CurrentRegister.CloseAmount ?? 0m;
        decimal diferencia = CashDifferenceRules.CalculateDifference(CurrentRegister.DeclaredCloseAmount ?? CurrentRegister.CloseAmount, esperado);
        // Counts distinct orders by Id among payments that have a loaded Order.
        var ordenesPagadas = currentPayments
            .Where(p => p.OrderId.HasValue && p.Order != null)
            .Select(p => p.Order!)
            .DistinctBy(o => o.Id)
            .Count();
        // Falls back to "Usuario #" and the user id when the user navigation is not loaded.
        string cajero = CurrentRegister.User?.FullName ?? $"Usuario #{CurrentRegister.UserId}";

        try
        {
            _cashCutPrintService.Print(new CashCutPrintRequest(
                "REIMPRESIÓN DE CORTE",
                DateTime.Now,
                cajero,
                totalVendido,
                esperado,
                totalEfectivo,
                totalTarjeta,
                contado,
                diferencia,
                ordenesPagadas,
                ObservacionesCorte,
                DifferenceApproved: CurrentRegister.DifferenceApproved,
                DifferenceApprovalReason: CurrentRegister.DifferenceApprovalReason,
                ProductSales: await BuildProductSalesSummaryAsync(
                    currentPayments.Select(p => p.Id).Distinct().ToList(),
                    CurrentRegister.Id),
                TotalTransferencia: totalTransferencia,
                CashMovements: GetCashMovementsForReceipt(CurrentRegister)));
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudo reimprimir el corte: {ex.Message}", "Reimprimir corte", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Prints one consolidated cut for every row in the history. Payment ids are fetched in one
    /// query, each cut's product summary is built separately and then merged by product name, and
    /// the history totals are reused for the money figures.
    /// </summary>
    [RelayCommand]
    private async Task PrintPeriodCut()
    {
        if (HistorialCortes.Count == 0)
        {
            MessageBox.Show("No hay cortes en el período seleccionado.", "Corte por período", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            var cutIds = HistorialCortes.Select(c => c.Id).ToList();
            var periodOrderIds = await _context.Payments
                .AsNoTracking()
                .Where(p => p.CashRegisterId.HasValue && cutIds.Contains(p.CashRegisterId.Value))
                .Select(p => new { CashRegisterId = p.CashRegisterId!.Value, p.OrderId, p.Id })
                .ToListAsync();

            // Payment Ids are grouped per register so each cut's products are built with that cut's
            // register as the fallback. Missing keys get an empty list.
            var groupedOrderIds = periodOrderIds
                .GroupBy(p => p.CashRegisterId)
                .ToDictionary(g => g.Key, g => g.Select(p => p.Id).Distinct().ToList());

            // Counts distinct order id values across all payments of the listed cuts.
            int ordenesPagadas = periodOrderIds.Select(p => p.OrderId).Distinct().Count();
            var productRows = new List<CashCutProductRow>();
            foreach (var corte in HistorialCortes)
            {
                // Each per-cut summary is already limited to its top ten products, so the merged
                // list combines those top tens.
                productRows.AddRange(await BuildProductSalesSummaryAsync(
                    groupedOrderIds.GetValueOrDefault(corte.Id, new List<int>()),
                    corte.Id));
            }

            // Rows with the same name are summed, rows where both quantity and amount are zero are
            // dropped, and the rest are ordered by amount.
            var productRowsConsolidated = productRows
                .GroupBy(p => p.Name)
                .Select(g => new CashCutProductRow
                {
                    Name = g.Key,
                    Quantity = g.Sum(x => x.Quantity),
                    Amount = g.Sum(x => x.Amount)
                })
                .Where(x => x.Quantity != 0 || x.Amount != 0m)
                .OrderByDescending(x => x.Amount)
                .ToList();

            // Without filter dates, the printed period comes from the earliest and latest close
            // dates among the rows.
            DateTime fechaDesde = FechaDesde?.Date ?? HistorialCortes.Min(c => c.FechaCierre).Date;
            DateTime fechaHasta = FechaHasta?.Date ?? HistorialCortes.Max(c => c.FechaCierre).Date;
            string cajero = UsuarioFiltro?.Id > 0 ? UsuarioFiltro.Display : "Todos los usuarios";
            string cajaNombre = string.IsNullOrWhiteSpace(TerminalNombre) ? "Todas las cajas" : TerminalNombre;
            string observaciones =
                $"Período: {fechaDesde:dd/MM/yyyy} al {fechaHasta:dd/MM/yyyy}\n" +
                $"Caja: {cajaNombre}\n" +
                $"Usuario: {cajero}\n" +
                $"Cortes incluidos: {HistorialCortes.Count}";

            // Counted cash is re-summed from the rows rather than read from HistorialTotalContado.
            _cashCutPrintService.Print(new CashCutPrintRequest(
                "CORTE POR PERÍODO",
                DateTime.Now,
                cajero,
                HistorialTotalVendido,
                HistorialTotalEsperado,
                HistorialTotalEfectivo,
                HistorialTotalTarjeta,
                HistorialCortes.Sum(c => c.TotalContado),
                HistorialDiferencia,
                ordenesPagadas,
                observaciones,
                ProductSales: productRowsConsolidated,
                TotalTransferencia: HistorialTotalTransferencia));
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudo imprimir el corte por período: {ex.GetBaseException().Message}", "Corte por período", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ================================================================
    //  PRINT CORTE DEL HISTORIAL FILTRADO (por rango de fechas/fin del día)
    // ================================================================

    [RelayCommand]
    private async Task PrintHistorialCut()
    {
        if (HistorialCortes.Count == 0)
        {
            MessageBox.Show("No hay cortes en el historial filtrado para imprimir.", 
                "Imprimir Corte", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // 1. Agrupar todos los cortes del historial (del rango/dia seleccionado)
            var sobreCortesIds = HistorialCortes.Select(c => c.Id).ToList();

            // 2. Obtener todas las ventas (Pagos y Ordenes) de dichos cortes
            var currentPaymentsLocal = await _cashService.GetDb().Payments
                .Where(p => p.CashRegisterId.HasValue && sobreCortesIds.Contains(p.CashRegisterId.Value))
                .ToListAsync();

            // The money totals come from the last history load, not from the payments just
            // queried.
            decimal totalVendidoGlobal = HistorialTotalVendido;
            decimal esperadoGlobal = HistorialTotalEsperado;
            decimal totalEfectivoGlobal = HistorialTotalEfectivo;
            decimal totalTarjetaGlobal = HistorialTotalTarjeta;
            decimal contadoGlobal = HistorialCortes.Sum(c => c.TotalContado);
            decimal diferenciaGlobal = HistorialDiferencia;

            // 3. Ordenes pagadas unicas en lote
            var orderIds = currentPaymentsLocal.Where(p => p.OrderId.HasValue).Select(p => p.OrderId!.Value).Distinct().ToList();
            // Loads the paid orders only so the distinct ones can be counted.
            var ordenesPagadasLocal = await _cashService.GetDb().Orders.Where(o => orderIds.Contains(o.Id)).ToListAsync();

            // 4. Resolver rango de fechas para titulo y filtros
            // Si no hay fechas en el filtro, calculamos el rango real a partir de los datos del historial
            DateTime fechaDesdeActual = FechaDesde?.Date ?? HistorialCortes.Min(c => c.FechaCierre).Date;
            DateTime fechaHastaActual = FechaHasta?.Date ?? HistorialCortes.Max(c => c.FechaCierre).Date;

            // 5. Nombre representativo del cajero
            string cajeroLocal = UsuarioFiltro?.Id > 0 ? UsuarioFiltro.Display : "Todos los usuarios";
            string cajaNombreLocal = string.IsNullOrWhiteSpace(TerminalNombre) ? "Todas las cajas" : TerminalNombre;

            // 6. Observaciones informativas (período + caja + usuario)
            string obsReporte = $"Período: {fechaDesdeActual:dd/MM/yyyy} al {fechaHastaActual:dd/MM/yyyy}\n" +
                                $"Caja: {cajaNombreLocal}\n" +
                                $"Usuario: {cajeroLocal}\n" +
                                $"Cortes incluidos: {HistorialCortes.Count}";

            // 7. Preparar el request de impresión
            var printRequest = new CashCutPrintRequest(
                "CORTE DE CAJA MAESTRO",
                DateTime.Now,
                cajeroLocal,
                totalVendidoGlobal,
                esperadoGlobal,
                totalEfectivoGlobal,
                totalTarjetaGlobal,
                contadoGlobal,
                diferenciaGlobal,
                ordenesPagadasLocal.DistinctBy(o => o.Id).Count(),
                obsReporte,
                ProductSales: (await BuildProductSalesSummaryAsync(currentPaymentsLocal.Select(p => p.Id).ToList()))
                    .GroupBy(p => p.Name)
                    .Select(g => new CashCutProductRow
                    {
                        Name = g.Key,
                        Quantity = g.Sum(x => x.Quantity),
                        Amount = g.Sum(x => x.Amount)
                    })
                    .Where(x => x.Quantity != 0 || x.Amount != 0m)
                    .OrderByDescending(x => x.Amount)
                    .ToList(),
                TotalTransferencia: HistorialTotalTransferencia);

            // 8. Ejecutar la impresión
            _cashCutPrintService.Print(printRequest);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudo imprimir el corte del historial: {ex.GetBaseException().Message}", 
                "Error de Impresión", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ================================================================
    // HELPERS
    // ================================================================

    private static IReadOnlyList<CashCutCashMovementRow>? GetCashMovementsForReceipt(CashRegister register)
    {
        var movements = register.CashRefunds?
            .OrderBy(m => m.MovementAt)
            .ThenBy(m => m.Id)
            .Select(m => new CashCutCashMovementRow(
                m.MovementAt,
                m.Type,
                m.Total,
                m.UserName,
                m.Observations))
            .ToList();

        return movements is { Count: > 0 } ? movements : null;
    }

    private static string GetDisplayName(int clienteId, Dictionary<int, RestaurantPOS.Core.Models.Customer> customerCache) {
        if (clienteId <= 0 || !customerCache.TryGetValue(clienteId, out var customer)) {
            return "Consumidor Final";
        }
        return customer.DisplayName;
    }

    /// <param name="cortePagoIds">Pagos del corte (efectivo, tarjeta y movimientos caja).</param>
    /// <param name="registroIdForConsumoFallback">Registro de caja para buscar vales sin vínculo a Pago (solo cobros).</param>
    private async Task<List<CashCutProductRow>> BuildProductSalesSummaryAsync(
        IReadOnlyCollection<int> cortePagoIds,
        int? registroIdForConsumoFallback = null)
    {
        var summary = new List<CashCutProductRow>();
        if (cortePagoIds.Count == 0 && registroIdForConsumoFallback is null)
            return summary;

        var pagoIdSet = cortePagoIds.ToHashSet();

        var orderedFiscalIds = new HashSet<int>();
        if (cortePagoIds.Count > 0)
        {
            // Fiscal accounts paid by one of the cut's payments open the gate on their own.
            var cuentasDeCorte = await _cashService.GetDb().FiscalAccounts
                .Where(a => a.PaymentId != null && pagoIdSet.Contains(a.PaymentId.Value))
                .Select(a => a.Id)
                .ToListAsync();
            orderedFiscalIds.UnionWith(cuentasDeCorte);
        }

        var consumoExtra = await _cashService.GetDb().FiscalItemSales
            .Where(i =>
                (i.PaymentId != null && pagoIdSet.Contains(i.PaymentId.Value)) ||
                (i.Payment == null && registroIdForConsumoFallback != null && i.CashRegisterId == registroIdForConsumoFallback.Value))
            .ToListAsync();

        var orderIdsForProducts = consumoExtra.Where(i => i.OrderId.HasValue).Select(i => i.OrderId!.Value).Distinct().ToList();
        if (orderIdsForProducts.Count > 0)
        {
            var cuentasDeComandas = await _cashService.GetDb().FiscalAccounts
                .Where(a => a.OrderId != null && orderIdsForProducts.Contains(a.OrderId.Value))
                .Select(a => new { a.Id, a.OrderId })
                .ToListAsync();

            // Maps each order to its account. Two accounts for the same order would make
            // ToDictionary throw.
            var cuentaPorComanda = cuentasDeComandas
                .Where(a => a.OrderId.HasValue)
                .ToDictionary(a => a.OrderId!.Value, a => a.Id);

            foreach (var item in consumoExtra)
            {
                if (item.OrderId.HasValue && cuentaPorComanda.TryGetValue(item.OrderId.Value, out var accId))
                    orderedFiscalIds.Add(accId);
            }
        }

        if (orderedFiscalIds.Count > 0)
        {
            var consumoProductIds = consumoExtra
                .Where(i => i.MenuItemId > 0)
                .Select(i => i.MenuItemId)
                .Distinct()
                .ToList();
            // Groups the item sales per menu item, so each product is summed once over all its
            // sales.
            var consumoByProduct = consumoExtra
                .Where(i => i.MenuItemId > 0)
                .GroupBy(i => i.MenuItemId)
                .ToDictionary(g => g.Key, g => g.ToList());

            if (consumoProductIds.Count > 0)
            {
                var allMenuItems = await _cashService.GetDb().MenuItems
                    .Where(m => consumoProductIds.Contains(m.Id))
                    .ToDictionaryAsync(m => m.Id, m => m);

                foreach (var productId in consumoProductIds)
                {
                    var extraGroup = consumoByProduct[productId];
                    var quantity = extraGroup.Sum(i => i.Quantity);
                    var amount = extraGroup.Sum(i => i.Amount);
                    // A product is skipped only when both quantity and amount are non-positive.
                    // For example, quantity 0 with amount 25 is kept.
                    if (quantity <= 0 && amount <= 0) continue;
                    if (!allMenuItems.TryGetValue(productId, out var productRow))
                        continue;

                    var productName = productRow.Name?.Trim() ?? "";
                    // Combos are excluded by type or by a "[Combo]" name prefix in any case, so
                    // only individual products are listed.
                    if (productRow.Type == "combo" || productName.StartsWith("[Combo]", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Rows are merged by trimmed name, so different menu items with the same name
                    // add into one row.
                    if (summary.Any(x => x.Name == productName))
                    {
                        var existing = summary.First(x => x.Name == productName);
                        existing.Quantity += quantity;
                        existing.Amount += amount;
                    }
                    else
                    {
                        summary.Add(new CashCutProductRow
                        {
                            Name = productName,
                            Quantity = quantity,
                            Amount = amount
                        });
                    }
                }
            }
        }

        // Only the ten highest amounts are returned.
        return summary
            .OrderByDescending(x => x.Amount)
            .Take(10)
            .ToList();
    }

    private string TerminalNombre => IsGlobalConsolidatedView
        ? (postTerminals.FirstOrDefault(p => p.Id == (TerminalFiltro?.Id ?? ClientSession.Instance.CurrentTerminalId))?.Nombre ?? "CAJA")
        : (postTerminals.FirstOrDefault(p => p.Id == (TerminalFiltro?.Id ?? ClientSession.Instance.CurrentTerminalId))?.Nombre ?? "CAJA");

    /// <summary>
    /// Verifica si la vista de HISTORIAL actual consolida información de múltiples 
    /// sucursales mediante un filtro explícito de "Todas las cajas" o valor nulo.
    /// </summary>
    public bool IsGlobalConsolidatedView => ClientSession.Instance.IsGlobalConsolidatedView;

    /// <summary>
    /// The terminal column appears whenever the session is in the consolidated view.
    /// </summary>
    public bool ShowHistoryTerminalColumn => IsGlobalConsolidatedView;

    /// <summary>
    /// True only in the consolidated view when more than one non-virtual active terminal exists and
    /// the current register's terminal is not among the active terminals.
    /// </summary>
    public bool ShowCashTerminalBranchHint =>
        ClientSession.Instance.IsGlobalConsolidatedView &&
        TodasLasTerminales.Count(t => !t.IsVirtual) > 1 &&
        CurrentRegister?.TerminalId is not null &&
        !TodasLasTerminales.Any(t => t.Id == CurrentRegister.TerminalId);

    /// <summary>
    /// Exportador estandarizado directo a ClosedXML para evitar problemas de dependencias
    /// fuera de contexto bloqueadas de Microsoft.Data.SqlClient durante procesos asincronos del ViewModel.
    /// Formatea el desglose plano sin excel dinamico DataTable helper.
    /// </summary>
    private async Task ExportarExcelAsync(int specificCashRegisterId)
    {
        // Runs inside the retry wrapper with the tag "ExportarExcel", and gets the workbook for
        // the given register.
        await _serverConnection.RunWithRetryAsync(async ct =>
        {
            var data = await _closedXmlExportService.BuildSalesReportWorkbookAsync(specificCashRegisterId, ct);
            // A null result means the register was not found. The warning is shown on the UI
            // thread and nothing is saved.
            if (data == null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                    MessageBox.Show("No se encontró el registro de caja seleccionado para el reporte.", "Excel", MessageBoxButton.OK, MessageBoxImage.Warning));
                return;
            }

            // Saving and opening the workbook is queued on the UI thread without being awaited, so
            // the retry delegate completes before the file is written.
            Application.Current.Dispatcher.InvokeAsync(() =>
                ClosedXmlExportService.SaveAndOpenWorkbook(
                    data.Value.Workbook,
                    $"CorteCajaReporte_{data.Value.Timestamp}.xlsx"));
        }, "ExportarExcel");
    }
}
