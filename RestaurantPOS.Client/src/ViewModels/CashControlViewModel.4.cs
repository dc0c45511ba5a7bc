/*
 * Holds the cash-control screen's bindable state: permission flags, the credentials typed for
 * authorization, which of the input, result and history panels shows, the figures of a finished
 * cash cut, history filters and history totals. Every setter goes through SetProperty, which
 * stores the value and raises PropertyChanged only when the new value differs from the stored one.
 * Five setters then call a per-property hook, so each hook runs after bindings have seen the new
 * value and never on a repeated assignment of the same value. The card and transfer handlers both
 * forward to NotifyCashSummaryChanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPOS.Core.Entities;
using RestaurantPOS.Infrastructure;
using RestaurantPOS.Infrastructure.Interfaces;
using RestaurantPOS.Infrastructure.Services;
using RestaurantPOS.Infrastructure.Services.Reports;
using RestaurantPOS.Infrastructure.DTOs;
using MaterialDesignThemes.Wpf;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Windows;
using System.Text.Json;

namespace RestaurantPOS.Client.ViewModels
{
    public partial class CashControlViewModel : ObservableObject
    {
        /// <summary>
        /// Plain flags like this one have no hook, so setting one only stores the value and
        /// notifies bindings.
        /// </summary>
        public bool CanViewExpectedAmounts { get => _canViewExpectedAmounts; set => SetProperty(ref _canViewExpectedAmounts, value); }
        public bool CanViewCutResult { get => _canViewCutResult; set => SetProperty(ref _canViewCutResult, value); }
        public bool CanPerformCashCut { get => _canPerformCashCut; set => SetProperty(ref _canPerformCashCut, value); }
        /// <summary>
        /// The hook depends on SetProperty's result. Assigning true when the flag is already true
        /// does nothing more, so OnCanOpenCashDrawerChanged sees only real transitions and receives
        /// the new value.
        /// </summary>
        public bool CanOpenCashDrawer { get => _canOpenCashDrawer; set { if (SetProperty(ref _canOpenCashDrawer, value)) OnCanOpenCashDrawerChanged(value); } }
        public bool CanManageCashMovements { get => _canManageCashMovements; set { if (SetProperty(ref _canManageCashMovements, value)) OnCanManageCashMovementsChanged(value); } }
        public bool CanManageCashActions { get => _canManageCashActions; set { if (SetProperty(ref _canManageCashActions, value)) OnCanManageCashActionsChanged(value); } }
        public string AuthUser { get => _authUser; set => SetProperty(ref _authUser, value); }
        public string AuthPassword { get => _authPassword; set => SetProperty(ref _authPassword, value); }
        public bool IsResultVisible { get => _isResultVisible; set => SetProperty(ref _isResultVisible, value); }
        public bool IsInputVisible { get => _isInputVisible; set => SetProperty(ref _isInputVisible, value); }
        public decimal ResultadoDiferencia { get => _resultadoDiferencia; set => SetProperty(ref _resultadoDiferencia, value); }
        public string ResultadoUsuario { get => _resultadoUsuario; set => SetProperty(ref _resultadoUsuario, value); }
        public string ResultadoCaja { get => _resultadoCaja; set => SetProperty(ref _resultadoCaja, value); }
        public DateTime ResultadoFecha { get => _resultadoFecha; set => SetProperty(ref _resultadoFecha, value); }
        public decimal ResultadoTotalContado { get => _resultadoTotalContado; set => SetProperty(ref _resultadoTotalContado, value); }
        public decimal ResultadoTotalEsperado { get => _resultadoTotalEsperado; set => SetProperty(ref _resultadoTotalEsperado, value); }
        public decimal ResultadoTotalEfectivo { get => _resultadoTotalEfectivo; set => SetProperty(ref _resultadoTotalEfectivo, value); }
        public decimal ResultadoTotalTarjeta { get => _resultadoTotalTarjeta; set => SetProperty(ref _resultadoTotalTarjeta, value); }
        public decimal ResultadoTotalTransferencia { get => _resultadoTotalTransferencia; set => SetProperty(ref _resultadoTotalTransferencia, value); }
        public decimal ResultadoTotalVendido { get => _resultadoTotalVendido; set => SetProperty(ref _resultadoTotalVendido, value); }
        public int ResultadoNumeroVentas { get => _resultadoNumeroVentas; set => SetProperty(ref _resultadoNumeroVentas, value); }
        public string ResultadoObservaciones { get => _resultadoObservaciones; set => SetProperty(ref _resultadoObservaciones, value); }
        /// <summary>
        /// Showing or hiding the history reaches OnIsHistoryVisibleChanged only when the flag
        /// actually flips, and only after PropertyChanged for IsHistoryVisible has been raised.
        /// </summary>
        public bool IsHistoryVisible { get => _isHistoryVisible; set { if (SetProperty(ref _isHistoryVisible, value)) OnIsHistoryVisibleChanged(value); } }
        /// <summary>
        /// Both dates are nullable, so either end of the range can be left unset. This setter and
        /// FechaHasta's call nothing beyond SetProperty, so changing a date does not start any work
        /// by itself.
        /// </summary>
        public DateTime? FechaDesde { get => _fechaDesde; set => SetProperty(ref _fechaDesde, value); }
        public DateTime? FechaHasta { get => _fechaHasta; set => SetProperty(ref _fechaHasta, value); }
        public UserOption UsuarioFiltro { get => _usuarioFiltro; set => SetProperty(ref _usuarioFiltro, value); }
        public string TerminalNombre { get => _terminalNombre; set => SetProperty(ref _terminalNombre, value); }
        /// <summary>
        /// Selecting a terminal tab, including clearing it to null, calls
        /// OnSelectedTerminalTabChanged with the new value. Reassigning an equal tab does not,
        /// because SetProperty compares with the default equality comparer.
        /// </summary>
        public TerminalOption SelectedTerminalTab { get => _selectedTerminalTab; set { if (SetProperty(ref _selectedTerminalTab, value)) OnSelectedTerminalTabChanged(value); } }
        public bool ShowTerminalTabs { get => _showTerminalTabs; set => SetProperty(ref _showTerminalTabs, value); }
        public decimal HistorialTotalVendido { get => _historialTotalVendido; set => SetProperty(ref _historialTotalVendido, value); }
        public decimal HistorialTotalEfectivo { get => _historialTotalEfectivo; set => SetProperty(ref _historialTotalEfectivo, value); }
        public decimal HistorialTotalTarjeta { get => _historialTotalTarjeta; set => SetProperty(ref _historialTotalTarjeta, value); }
        public decimal HistorialTotalTransferencia { get => _historialTotalTransferencia; set => SetProperty(ref _historialTotalTransferencia, value); }
        public decimal HistorialDiferencia { get => _historialDiferencia; set => SetProperty(ref _historialDiferencia, value); }
        public decimal HistorialTotalEsperado { get => _historialTotalEsperado; set => SetProperty(ref _historialTotalEsperado, value); }

        /// <summary>
        /// The new card total is passed in but not used. The method only calls
        /// NotifyCashSummaryChanged, so card and transfer changes share one notification path.
        /// </summary>
        private void OnTotalTarjetaChanged(decimal value)
        {
            NotifyCashSummaryChanged();
        }

        /// <summary>
        /// This mirrors the card handler: the transfer value is ignored and the shared summary
        /// notification is raised.
        /// </summary>
        private void OnTotalTransferenciaChanged(decimal value)
        {
            NotifyCashSummaryChanged();
        }
    }
}
