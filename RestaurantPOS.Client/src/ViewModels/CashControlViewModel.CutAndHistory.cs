/*
 * Handles the shift-level cash actions of the view model: cash withdrawals, opening the drawer,
 * the end-of-shift cut, printing or exporting that cut, and browsing and exporting the history of
 * closed cuts. Most commands first check the selected terminal tab and the open register held in
 * _currentRegister. They then resolve the terminal from the database and verify credentials
 * against _context.Users before handing work to the cash register operations service. A successful
 * cut copies the live totals into the Resultado* properties, which the print and PDF commands
 * later read, and only then zeroes the live totals and drops _currentRegister. The history side
 * fills HistorialCortes from a filter, sums it into the Historial* totals, and loads per-cut
 * detail rows lazily on expansion or in bulk before an Excel export.
 */
using System.Data.Common;
using System.Windows;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.Features.Cash;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.ViewModels
{
    public partial class CashControlViewModel : ObservableObject
    {
        /// <summary>
        /// Records a cash withdrawal against the open shift. Checks run in order: a tab is
        /// selected, a shift is open, the terminal resolves, a user is logged in, an amount and a
        /// reason are entered, and an authorizer is identified. Cancelling any prompt ends the
        /// command without writing anything.
        /// </summary>
        [RelayCommand]
        private async Task RetirarDineroAsync()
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
                // Any exception here, and also a resolved terminal with Id zero or below, ends up
                // in the catch and is reported as offline mode, so a missing terminal shows the
                // same message as a lost connection.
                terminal = await ResolveTerminalEntityAsync(SelectedTerminalTab);
                if (terminal.Id <= 0) throw new Exception("Terminal no encontrada.");
            }
            catch
            {
                MessageBox.Show("Sin conexión: no es posible registrar movimientos mientras estás en modo offline.", "Modo Offline", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var currentUser = _authService.GetCurrentUser();
            if (currentUser == null)
            {
                MessageBox.Show("No se detectó un usuario activo.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // allowZero false means a zero amount is refused at the prompt, so a withdrawal of 0
            // never reaches the service.
            if (!TryPromptDecimal("Monto a retirar de caja:", "Retirar dinero", out var monto, allowZero: false))
                return;

            if (!TryPromptText("Motivo / para qué se usó:", "Retirar dinero", out var motivo))
                return;

            int? authorizedByUserId = null;
            // Admin: no se pide clave
            if (currentUser.Role == UserRole.Admin)
            {
                // An admin authorizes their own withdrawal, so the movement carries the same id as
                // both performer and authorizer.
                authorizedByUserId = currentUser.Id;
            }
            else
            {
                // Otros roles: se pide autorización de un admin
                if (!TryPromptText("Usuario (Admin) para autorizar:", "Autorización", out var u))
                    return;
                if (!TryPromptText("Contraseña (Admin):", "Autorización", out var p))
                    return;

                // The authorizer is looked up by exact username. The account must exist, be
                // active, have the Admin role and match the password, and any failed condition
                // gives the same generic message.
                var authUser = await _context.Users.FirstOrDefaultAsync(x => x.Username == u);
                if (authUser == null || !authUser.IsActive || authUser.Role != UserRole.Admin ||
                    !PasswordSecurity.Verify(p, authUser.PasswordHash, out var upgradedHash))
                {
                    MessageBox.Show("Autorización inválida.", "Caja", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Verify may hand back a rehashed password. It is saved here, before the movement
                // is registered, so the upgrade is kept even if the withdrawal later fails.
                if (upgradedHash != null)
                {
                    authUser.PasswordHash = upgradedHash;
                    await _context.SaveChangesAsync();
                }

                authorizedByUserId = authUser.Id;
            }

            try
            {
                // The movement is written with the logged-in user as performer and
                // authorizedByUserId as approver. A failure here returns before the screen
                // refresh, so totals shown stay as they were.
                await _cashRegisterOperationsService.RegisterMovementAsync(
                    _currentRegister,
                    terminal,
                    CashDrawerMovementType.Withdrawal,
                    monto,
                    motivo,
                    currentUser.Id,
                    authorizedByUserId);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al retirar dinero: " + ex.Message, "Caja", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                // The reload runs only after the withdrawal succeeded. Its failure gets its own
                // warning so the cashier knows the money was already recorded and does not
                // register it twice.
                await LoadForTerminalAsync(SelectedTerminalTab);
            }
            catch (Exception refreshEx)
            {
                MessageBox.Show(
                    "El retiro quedó registrado, pero no se pudo actualizar la pantalla. Actualice la caja antes de volver a registrar el movimiento. Detalle: " + refreshEx.Message,
                    "Retiro registrado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Opens the cash drawer on demand, but only while a shift is open for this tab, and shows
        /// the driver message on success as well.
        /// </summary>
        [RelayCommand]
        private async Task AbrirCajonAsync()
        {
            if (_currentRegister == null)
            {
                MessageBox.Show("Primero abre un turno para esta caja.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await OpenCashDrawerAsync(showSuccess: true);
        }

        /// <summary>
        /// A failed open is always shown as a warning with the service message. showSuccess
        /// controls only whether a successful open also shows a message.
        /// </summary>
        private async Task OpenCashDrawerAsync(bool showSuccess)
        {
            var result = await _cashDrawerService.OpenAsync();
            if (!result.Success)
            {
                MessageBox.Show(result.Message, "Cajón de dinero", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (showSuccess)
                MessageBox.Show(result.Message, "Cajón de dinero", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Closes the current shift. Guards run in order: terminal tab, terminal resolution, open
        /// shift, pending offline sales, credentials typed, counted amount parsed, credentials
        /// verified. No write happens until all of them pass.
        /// </summary>
        [RelayCommand]
        public async Task RealizarCorteAsync()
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
                if (terminal.Id <= 0) throw new Exception("Terminal no encontrada.");
            }
            catch
            {
                MessageBox.Show("Sin conexión: no es posible realizar el corte de caja mientras estás en modo offline.", "Modo Offline", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_currentRegister == null)
            {
                MessageBox.Show("No hay un turno abierto para realizar el corte.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Standalone stations skip this check. Otherwise any sale still queued offline for
            // this terminal code blocks the cut, because those orders would be missing from the
            // totals and the product detail.
            if (!_terminalContext.IsStandaloneStation && _offlineOutboxService.GetPendingSales(terminal.Code).Count > 0)
            {
                MessageBox.Show(
                    "Hay ventas offline pendientes de sincronizar. Sincronízalas antes de cerrar el turno para que el corte y su detalle de productos sean completos.",
                    "Caja",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(AuthUser) || string.IsNullOrWhiteSpace(AuthPassword))
            {
                MessageBox.Show("Debe ingresar usuario y contraseña para confirmar.", "Seguridad", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // MontoContadoText is parsed with the current culture, so the decimal separator typed
            // by the cashier must match it.
            if (!decimal.TryParse(MontoContadoText, out decimal contado))
            {
                MessageBox.Show("El monto contado no es válido.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Any active user with a matching password may confirm the cut. Unlike withdrawal
            // authorization, no role is checked here.
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Username == AuthUser);
            if (user == null ||
                !user.IsActive ||
                !PasswordSecurity.Verify(AuthPassword, user.PasswordHash, out var upgradedHash))
            {
                MessageBox.Show("Credenciales incorrectas.", "Seguridad", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (upgradedHash != null)
            {
                user.PasswordHash = upgradedHash;
                await _context.SaveChangesAsync();
            }

            List<CashCutProductRow> productSummary;
            try
            {
                // The product detail is built from the orders behind the loaded payments, plus
                // refunds recorded on this register, before the shift is closed. A query failure
                // therefore aborts with the shift still open.
                productSummary = await BuildProductSalesSummaryAsync(_payments.Select(p => p.OrderId), _currentRegister.Id);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo preparar el detalle del corte: " + ex.Message,
                    "Caja", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                // The request carries the live totals as shown on screen. Payment ids are filtered
                // to positive values and deduplicated, e.g. ids 3, 0, 3, 5 become 3, 5.
                var closeRequest = new CashShiftCloseRequest(
                    _currentRegister.Id,
                    terminal,
                    user.Id,
                    contado,
                    TotalEfectivo,
                    TotalTarjeta,
                    TotalTransferencia,
                    TotalVendido,
                    TotalEsperado,
                    CashCutCalculationService.CalculateDifference(contado, TotalEsperado),
                    (Observaciones ?? "").Trim(),
                    _payments
                        .Select(payment => payment.Id)
                        .Where(id => id > 0)
                        .Distinct()
                        .ToList());

                // CloseShiftAsync returns the register id and closing time used below. The
                // difference put on screen is the one computed for the request, not one read back
                // from the database.
                var closedRegisterIds = await _cashRegisterOperationsService.CloseShiftAsync(closeRequest);

                var closedRegisterId = closedRegisterIds.CashRegisterId;
                var closedAt = closedRegisterIds.ClosedAt;
                var difference = closeRequest.Difference;

                // The closed values are also mirrored onto the in-memory register, whose ClosedAt
                // later sets _lastCutTime.
                _currentRegister.ClosedAt = closedAt;
                _currentRegister.ClosingBalance = contado;
                _currentRegister.Difference = difference;
                // Every Resultado* value is copied here, before the live totals are zeroed further
                // down. Moving the reset above this block would print and show a cut of zeros.
                ResultadoTotalEsperado = TotalEsperado;
                ResultadoTotalContado = contado;
                ResultadoDiferencia = _currentRegister.Difference;
                ResultadoUsuario = user.FullName;
                ResultadoCaja = terminal.Name;
                ResultadoFecha = DateTime.Now;

                ResultadoTotalEfectivo = TotalEfectivo;
                ResultadoTotalTarjeta = TotalTarjeta;
                ResultadoTotalTransferencia = TotalTransferencia;
                ResultadoTotalVendido = TotalVendido;
                // Sales are counted by distinct order, so an order split over several payments
                // counts once, e.g. payments for orders 10, 10 and 12 give 2.
                ResultadoNumeroVentas = _payments.Select(p => p.OrderId).Distinct().Count();
                ResultadoProductos.Clear();
                foreach (var item in productSummary)
                    ResultadoProductos.Add(item);
                ResultadoMovimientos.Clear();
                // Movements are read back for the closed register id, so they reflect what the
                // close actually saved.
                foreach (var movement in await BuildCashCutMovementsAsync(closedRegisterId))
                    ResultadoMovimientos.Add(movement);

                var obs = (Observaciones ?? "").Trim();
                // The fund summary is always added to the observations, formatted as currency in
                // the current culture, and placed after any text the cashier typed.
                var resumenFondo =
                    $"Fondo: {FondoInicial.ToString("C", System.Globalization.CultureInfo.CurrentCulture)}\n" +
                    $"Ingresos: {Ingresos.ToString("C", System.Globalization.CultureInfo.CurrentCulture)}\n" +
                    $"Retiros: {Retiros.ToString("C", System.Globalization.CultureInfo.CurrentCulture)}";
                ResultadoObservaciones = string.IsNullOrWhiteSpace(obs) ? resumenFondo : obs + "\n" + resumenFondo;

                // Swaps the input panel for the result panel, which is what ImprimirCorte and
                // ExportarCortePdf work from.
                IsInputVisible = false;
                IsResultVisible = true;

                // Falls back to the local clock if the close left ClosedAt empty.
                _lastCutTime = _currentRegister.ClosedAt ?? DateTime.Now;
                // Dropping the register makes withdrawal, drawer and cut commands refuse until a
                // new shift is opened.
                _currentRegister = null!;

                TotalVendido = 0;
                TotalEfectivo = 0;
                TotalTarjeta = 0;
                Ingresos = 0;
                Retiros = 0;
                FondoInicial = 0;
                TotalEsperado = 0;
                TotalTransferencia = 0;
                TotalDevoluciones = 0;
                // The totals are cleared only after their values were copied to the Resultado*
                // fields above.
                NotifyCashSummaryChanged();

                Movimientos.Clear();
            }
            catch (Exception ex)
            {
                // Clearing the change tracker discards any entity changes left pending by the
                // failed close, so a later SaveChangesAsync does not try to write them again. The
                // tab is then reloaded to show the real state.
                _context.ChangeTracker.Clear();
                MessageBox.Show("Error al realizar el corte: " + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                if (SelectedTerminalTab != null)
                    await LoadForTerminalAsync(SelectedTerminalTab);
            }
        }

        /// <summary>
        /// Prints the last cut from the Resultado* values through the cut print service. A blank
        /// terminal name gives the title "CORTE DE CAJA", an unset date becomes now, and a blank
        /// user becomes "Usuario".
        /// </summary>
        [RelayCommand]
        public void ImprimirCorte()
        {
            try
            {
                _cashCutPrintService.Print(new CashCutPrintRequest(
                    string.IsNullOrWhiteSpace(ResultadoCaja) ? "CORTE DE CAJA" : "CORTE DE " + ResultadoCaja.ToUpperInvariant(),
                    ResultadoFecha == default ? DateTime.Now : ResultadoFecha,
                    string.IsNullOrWhiteSpace(ResultadoUsuario) ? "Usuario" : ResultadoUsuario,
                    ResultadoTotalVendido,
                    ResultadoTotalEsperado,
                    ResultadoTotalEfectivo,
                    ResultadoTotalTarjeta,
                    ResultadoTotalContado,
                    ResultadoDiferencia,
                    ResultadoNumeroVentas,
                    ResultadoObservaciones,
                    ResultadoProductos,
                    ResultadoTotalTransferencia,
                    ResultadoMovimientos));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al imprimir: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same data and fallbacks as ImprimirCorte, but sent through PrintHelper with the printer
        /// name "Microsoft Print to PDF", so the output is a PDF file rather than a paper ticket.
        /// </summary>
        [RelayCommand]
        private void ExportarCortePdf()
        {
            try
            {
                PrintHelper.PrintCashCut(
                    string.IsNullOrWhiteSpace(ResultadoCaja) ? "CORTE DE CAJA" : "CORTE DE " + ResultadoCaja.ToUpperInvariant(),
                    ResultadoFecha == default ? DateTime.Now : ResultadoFecha,
                    string.IsNullOrWhiteSpace(ResultadoUsuario) ? "Usuario" : ResultadoUsuario,
                    ResultadoTotalVendido,
                    ResultadoTotalEsperado,
                    ResultadoTotalEfectivo,
                    ResultadoTotalTarjeta,
                    ResultadoTotalContado,
                    ResultadoDiferencia,
                    "Microsoft Print to PDF",
                    0,
                    ResultadoNumeroVentas,
                    ResultadoObservaciones,
                    ResultadoProductos,
                    ResultadoTotalTransferencia,
                    ResultadoMovimientos);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al exportar PDF: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns from the result panel to input. The Resultado* values are kept, so the cut can
        /// still be reprinted until another cut overwrites them.
        /// </summary>
        [RelayCommand]
        private void CerrarResultado()
        {
            IsResultVisible = false;
            IsInputVisible = true;
        }

        /// <summary>
        /// Combines sold products for the given orders with refunded products of the register into
        /// one list. Refund rows get a "DEV: " prefix and negated quantity and amount. Sorting by
        /// amount, highest first, pushes refunds to the bottom, e.g. sales of 120 and 80 and a
        /// refund of 30 come out as 120, 80, -30. Ties are ordered by name.
        /// </summary>
        private async Task<List<CashCutProductRow>> BuildProductSalesSummaryAsync(
            IEnumerable<int> orderIds,
            int cashRegisterId)
        {
            var salesRecords = await CashCutProductQueryService.LoadSalesSummaryAsync(_context, orderIds);
            var salesRows = salesRecords.Select(row => new CashCutProductRow
            {
                Name = row.Name,
                Quantity = row.Quantity,
                Amount = row.Amount
            });

            var refundRecords = await CashRefundQueryService.LoadProductSummaryAsync(
                _context,
                _refundService,
                cashRegisterId);
            var refundRows = refundRecords.Select(row => new CashCutProductRow
            {
                Name = "DEV: " + row.ProductName,
                Quantity = -row.Quantity,
                Amount = -row.Amount
            });

            return salesRows
                .Concat(refundRows)
                .OrderByDescending(x => x.Amount)
                .ThenBy(x => x.Name)
                .ToList();
        }

        /// <summary>
        /// Builds the movement rows printed on a cut. Rows whose reason starts with "Reembolso" or
        /// "Anulación", ignoring case, are left out. Deposits read "Ingreso", withdrawals read
        /// "Retiro", and every other type, the opening fund included, reads "Ajuste".
        /// </summary>
        private async Task<List<CashCutCashMovementRow>> BuildCashCutMovementsAsync(int cashRegisterId)
        {
            var records = await CashMovementQueryService.LoadForCashCutAsync(_context, cashRegisterId);
            // Withdrawals are forced negative whatever sign was stored, e.g. 200 or -200 both
            // become -200. Other types keep their stored sign.
            return records
                .Where(m => !m.Reason.StartsWith("Reembolso", StringComparison.OrdinalIgnoreCase)
                    && !m.Reason.StartsWith("Anulación", StringComparison.OrdinalIgnoreCase))
                .Select(m => new CashCutCashMovementRow
                {
                    Time = m.CreatedAt,
                    Type = m.Type == CashDrawerMovementType.Deposit ? "Ingreso" : m.Type == CashDrawerMovementType.Withdrawal ? "Retiro" : "Ajuste",
                    Concept = string.IsNullOrWhiteSpace(m.Reason) ? "Sin concepto" : m.Reason,
                    Amount = m.Type == CashDrawerMovementType.Withdrawal ? -Math.Abs(m.Amount) : m.Amount
                })
                .ToList();
        }

        /// <summary>
        /// The history panel is shown first, then its rows are loaded with the current filter.
        /// </summary>
        [RelayCommand]
        private async Task MostrarHistorial()
        {
            IsHistoryVisible = true;
            await CargarHistorialAsync();
        }

        [RelayCommand]
        private void MostrarCorte()
        {
            IsHistoryVisible = false;
        }

        [RelayCommand]
        private async Task BuscarHistorial()
        {
            await CargarHistorialAsync();
        }

        [RelayCommand]
        private async Task LimpiarHistorial()
        {
            await EnsureUsuariosAsync();
            FechaDesde = DateTime.Today.AddDays(-7);
            FechaHasta = DateTime.Today;
            UsuarioFiltro = UsuariosFiltro.FirstOrDefault();
            await CargarHistorialAsync();
        }

        /// <summary>
        /// Toggles a history row open or closed. Details load only the first time it opens.
        /// Collapsing keeps the loaded rows, and if the load throws the flag stays false so the
        /// next opening retries.
        /// </summary>
        [RelayCommand]
        private async Task VerDetalle(object? parameter)
        {
            if (parameter is not CashCutRow corte)
                return;

            corte.IsExpanded = !corte.IsExpanded;
            if (corte.IsExpanded && !corte.HasDetailsLoaded)
            {
                await CargarDetalleAsync(corte, true);
                corte.HasDetailsLoaded = true;
            }
        }

        /// <summary>
        /// Fills the user filter once. Later calls return early because the list is no longer
        /// empty.
        /// </summary>
        private async Task EnsureUsuariosAsync()
        {
            if (UsuariosFiltro.Count > 0)
                return;

            // Option Id 0 stands for no user filter. ExportarHistorialExcel relies on this when it
            // checks Id > 0 for the label.
            UsuariosFiltro.Add(new UserOption { Id = 0, Display = "Todos" });
            // Every user is listed, whatever the role, sorted by full name.
            var admins = await _context.Users
                .OrderBy(u => u.FullName)
                .ToListAsync();
            foreach (var u in admins)
            {
                UsuariosFiltro.Add(new UserOption { Id = u.Id, Display = u.FullName });
            }

            UsuarioFiltro = UsuariosFiltro.FirstOrDefault();
        }

        /// <summary>
        /// Reloads HistorialCortes from the database and recomputes the summary totals. With no tab
        /// selected, the terminal id and code are passed as null.
        /// </summary>
        private async Task CargarHistorialAsync()
        {
            await EnsureUsuariosAsync();
            HistorialCortes.Clear();
            ResetHistorialResumen();

            var filter = new CashHistoryFilter(
                SelectedTerminalTab?.Id,
                SelectedTerminalTab?.Code,
                FechaDesde,
                FechaHasta,
                UsuarioFiltro?.Id);

            var records = await CashHistoryQueryService.LoadAsync(_context, filter);
            foreach (var cut in records)
            {
                // TotalGeneral adds cash, card and transfer, e.g. 500 + 300 + 200 = 1,000.
                var totalGeneral = cut.TotalCash + cut.TotalCard + cut.TotalTransfer;
                HistorialCortes.Add(new CashCutRow
                {
                    Id = cut.Id,
                    FechaApertura = cut.OpenedAt,
                    FechaCierre = cut.ClosedAt,
                    Caja = cut.TerminalCode,
                    UsuarioApertura = cut.OpeningUser,
                    UsuarioCierre = cut.ClosingUser,
                    TotalVendido = cut.TotalSold,
                    FondoInicial = cut.OpeningBalance,
                    TotalEfectivo = cut.TotalCash,
                    TotalTarjeta = cut.TotalCard,
                    TotalTransferencia = cut.TotalTransfer,
                    TotalGeneral = totalGeneral,
                    TotalEsperado = cut.TotalExpected,
                    TotalContado = cut.ClosingBalance,
                    Diferencia = cut.Difference,
                    EfectivoEsperado = cut.TotalExpected,
                    EfectivoContado = cut.ClosingBalance,
                    DiferenciaEfectivo = cut.ClosingBalance - cut.TotalExpected,
                    Observaciones = cut.Observations
                });
            }

            // Summary totals are recomputed only after every row has been added, so they match the
            // list shown.
            ActualizarHistorialResumen();
        }

        private void ResetHistorialResumen()
        {
            HistorialTotalVendido = 0;
            HistorialTotalEfectivo = 0;
            HistorialTotalTarjeta = 0;
            HistorialTotalTransferencia = 0;
            HistorialDiferencia = 0;
            HistorialTotalEsperado = 0;
        }

        /// <summary>
        /// Each Historial* total is a plain sum over the loaded rows, so with a period and user
        /// filter it covers only the cuts shown.
        /// </summary>
        private void ActualizarHistorialResumen()
        {
            if (HistorialCortes.Count == 0)
            {
                ResetHistorialResumen();
                return;
            }

            HistorialTotalVendido = HistorialCortes.Sum(c => c.TotalVendido);
            HistorialTotalEfectivo = HistorialCortes.Sum(c => c.TotalEfectivo);
            HistorialTotalTarjeta = HistorialCortes.Sum(c => c.TotalTarjeta);
            HistorialTotalTransferencia = HistorialCortes.Sum(c => c.TotalTransferencia);
            HistorialDiferencia = HistorialCortes.Sum(c => c.Diferencia);
            HistorialTotalEsperado = HistorialCortes.Sum(c => c.TotalEsperado);
        }

        /// <summary>
        /// Rebuilds a cut's detail list from its payments and drawer movements, newest first. The
        /// list is cleared first, so calling it again does not duplicate rows.
        /// </summary>
        private async Task CargarDetalleAsync(CashCutRow corte, bool showEmptyMessage = true)
        {
            corte.Movimientos.Clear();

            // Payments bring their order with the waiter and the cashier, because the detail rows
            // show both names.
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
                // When no method was stored it is inferred from the amounts: cash and card both
                // above zero gives "Mixto", only card gives "Tarjeta", and anything else, even two
                // zeros, gives "Efectivo".
                var met = string.IsNullOrEmpty(p.PaymentMethod)
                    ? (p.CashAmount > 0 && p.CardAmount > 0 ? "Mixto" : p.CardAmount > 0 ? "Tarjeta" : "Efectivo")
                    : p.PaymentMethod;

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
                // Unlike the printed cut, the detail shows the opening fund as its own type and
                // keeps refund and cancellation movements.
                var tipoMov = m.Type switch
                {
                    CashDrawerMovementType.Opening => "Fondo inicial",
                    CashDrawerMovementType.Deposit => "Ingreso",
                    CashDrawerMovementType.Withdrawal => "Retiro",
                    CashDrawerMovementType.Adjustment => "Ajuste",
                    _ => "Movimiento"
                };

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

            // Sales and movements are merged and ordered by their full timestamp, not by the HH:mm
            // text, so entries within the same minute keep their true order.
            foreach (var i in items.OrderByDescending(i => i.SortAt))
                corte.Movimientos.Add(i);

            // Export passes false here so that a run over many cuts does not raise one message per
            // empty cut.
            if (items.Count == 0 && showEmptyMessage)
                MessageBox.Show("Este corte no tiene ventas ni movimientos asociados.", "Información", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Exports the loaded history to an .xlsx file. Nothing is exported when the list is empty
        /// or the save dialog is cancelled.
        /// </summary>
        [RelayCommand]
        private async Task ExportarHistorialExcel()
        {
            if (HistorialCortes.Count == 0)
            {
                MessageBox.Show(
                    "No hay cortes en el período seleccionado.",
                    "Exportar historial",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = $"Historial_Cortes_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
                Title = "Exportar historial de cortes"
            };

            if (dialog.ShowDialog() != true)
                return;

            try
            {
                var products = new List<(int CashRegisterId, CashCutProductRow Product)>();

                // Product summaries and details are gathered one cut at a time, so a long period
                // issues several queries for each cut before anything is written.
                foreach (var cut in HistorialCortes)
                {
                    // Order ids are read with AsNoTracking and made distinct, so an order paid in
                    // several parts is summarized once.
                    var orderIds = await _context.Payments
                        .AsNoTracking()
                        .Where(p => p.CashRegisterId == cut.Id)
                        .Select(p => p.OrderId)
                        .Distinct()
                        .ToListAsync();

                    products.AddRange((await BuildProductSalesSummaryAsync(orderIds, cut.Id))
                        .Select(product => (cut.Id, product)));

                    // Details not yet opened are loaded now, so each exported row carries its
                    // movements.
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
                // GetBaseException shows the innermost error, which is usually more telling than a
                // wrapper from the database or file layer.
                MessageBox.Show(
                    $"No se pudo exportar el historial: {ex.GetBaseException().Message}",
                    "Exportar historial",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
