/*
 * Handles what a user does to one sale in the reports screen: changing its payment method, loading
 * its items, deleting it, reprinting its ticket, refunding items and exporting the listed rows to
 * CSV. The actions that query the database wait on _dbLock and release it in a finally block, so
 * only one of them uses the context at a time. Payment changes, deletions and refunds need an
 * admin, either the current user or one who signs in through a dialog. Payment changes and
 * deletions write an audit entry through _operations after saving. Sales whose payments belong to
 * a closed cash cut are refused for both. After a change, GenerarReporteAsync rebuilds the report
 * and the selection is restored or cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.Views;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.ViewModels
{
    public partial class ReportsViewModel : ObservableObject
    {
        /// <summary>
        /// Replaces the method and split amounts of a sale's single payment. The tracker is cleared
        /// so the order and payment are read fresh from the database, not taken from entities that
        /// earlier queries left tracked. Admin credentials are always requested here, even when the
        /// current user is an admin. The password check may return an upgraded hash, which is saved
        /// together with the payment change.
        /// </summary>
        [RelayCommand]
        public async Task CambiarMetodoPago(ReportSaleRow fila)
        {
            if (fila == null) return;
            // The lock is taken before the try, so the finally releases it only after it was
            // acquired.
            await _dbLock.WaitAsync();

            try
            {
                _context.ChangeTracker.Clear();
                var order = await _context.Orders.Include(o => o.Payments).FirstOrDefaultAsync(o => o.Id == fila.OrderId);
                if (order == null) { MessageBox.Show("La venta ya no existe.", "Cambiar método de pago", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                // Only an order with exactly one payment is edited, because the dialog edits one
                // amount split; an order with zero payments is also refused by this check.
                if (order.Payments.Count != 1) { MessageBox.Show("Esta venta tiene varios pagos registrados y no puede modificarse como un solo método.", "Cambiar método de pago", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                var payment = order.Payments.First();
                // A payment without a CashRegisterId is never treated as part of a closed cut.
                if (payment.CashRegisterId.HasValue && await _context.CashRegisters.AnyAsync(c => c.Id == payment.CashRegisterId.Value && c.ClosedAt != null))
                { MessageBox.Show("No se puede cambiar el método de pago de una venta incluida en un corte cerrado.", "Registro protegido", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                var authorization = new AdminAuthorizationWindow("Autorizar cambio de método de pago") { Owner = Application.Current.MainWindow };
                if (authorization.ShowDialog() != true) return;
                var admin = await _context.Users.FirstOrDefaultAsync(u => u.IsActive && u.Role == UserRole.Admin && u.Username == authorization.AdminUsername);
                if (admin == null || !PasswordSecurity.Verify(authorization.AdminPassword, admin.PasswordHash, out var upgraded))
                { MessageBox.Show("Las credenciales de administrador no son válidas.", "Autorización requerida", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                // The folio rule is read from the payment settings on each call, so a settings
                // change applies to the next edit.
                bool requireFolio = new PaymentSettingsService().GetSettings().RequireReferenceFolio;
                // The dialog starts from the payment's existing Amount; only the method, the three
                // split amounts and the folio are copied back, and Amount itself is left
                // unchanged.
                var dialog = new PaymentMethodWindow(payment.Amount, requireFolio) { Owner = Application.Current.MainWindow };
                if (dialog.ShowDialog() != true) return;
                // The old description is captured before the fields are overwritten, so the audit
                // text can show "before -> after".
                var previous = DescribePayment(payment);
                // A blank or whitespace folio is stored as null, which DescribePayment prints as
                // "sin folio".
                payment.PaymentMethod = dialog.Method; payment.CashAmount = dialog.CashAmount; payment.CardAmount = dialog.CardAmount; payment.TransferAmount = dialog.TransferAmount; payment.ReferenceFolio = string.IsNullOrWhiteSpace(dialog.ReferenceFolio) ? null : dialog.ReferenceFolio;
                if (!string.IsNullOrWhiteSpace(upgraded)) admin.PasswordHash = upgraded;
                // One SaveChangesAsync persists the payment edit and any upgraded hash together;
                // the audit call runs only if that save succeeds.
                await _context.SaveChangesAsync();
                await _operations.AuditAsync("Payment", "ChangeMethod", payment.Id.ToString(), admin.Id, admin.FullName, $"Venta #{order.Id}; {previous} -> {DescribePayment(payment)}");
            }
            catch (Exception ex) { MessageBox.Show("No se pudo cambiar el método de pago: " + ex.GetBaseException().Message, "Cambiar método de pago", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { _dbLock.Release(); }
            // Reached after success or after a caught exception, but not after the early returns
            // inside the try, which leave the method once the finally has run. The selection is
            // then looked up again by OrderId in the refreshed Resultados.
            await GenerarReporteAsync();
            SeleccionActual = Resultados.FirstOrDefault(x => x.OrderId == fila.OrderId);
        }

        /// <summary>
        /// Builds a one-line text of a payment for audit records; the amounts use the current
        /// culture's currency format.
        /// </summary>
        private static string DescribePayment(Payment payment)
            => $"{payment.PaymentMethod}; efectivo {payment.CashAmount:C}; tarjeta {payment.CardAmount:C}; transferencia {payment.TransferAmount:C}; folio {payment.ReferenceFolio ?? "sin folio"}";

        /// <summary>
        /// Selects a row and loads its non-cancelled items into DetalleItems, ordered by item Id.
        /// </summary>
        [RelayCommand]
        public async Task SeleccionarVentaAsync(ReportSaleRow fila)
        {
            SeleccionActual = fila;

            // Limpiamos la lista anterior inmediatamente
            DetalleItems = new List<Core.Models.OrderItem>();

            // A null row still clears the selection and the details, so deselecting empties the
            // detail panel.
            if (fila == null) return;

            await _dbLock.WaitAsync(); // LOCK: Esperamos turno

            // There is no catch: a query failure reaches the command after the lock is released,
            // and DetalleItems stays the empty list set above.
            try
            {
                // Consultamos los productos de la venta, excluyendo los cancelados
                var items = await _context.OrderItems
                    .Include(i => i.Product)
                    .Include(i => i.Extras) // Incluimos la lista de extras
                        .ThenInclude(e => e.Extra) // De esa lista, incluimos los datos del Extra (Nombre)
                    .Where(i => i.OrderId == fila.OrderId && i.Status != ItemStatus.Cancelled)
                    .OrderBy(i => i.Id)
                    .ToListAsync();

                // Asignamos los resultados frescos
                DetalleItems = items;
            }
            finally
            {
                _dbLock.Release(); // Liberamos turno
            }
        }

        /// <summary>
        /// Deletes a sale with its items and payments after a Yes answer and admin authorization,
        /// and puts the sale's stock movements back into inventory. The removals, the stock changes
        /// and any upgraded hash go to the database in one SaveChangesAsync.
        /// </summary>
        [RelayCommand]
        public async Task EliminarVentaAsync(ReportSaleRow fila)
        {
            if (fila == null) return;

            // Confirmación de seguridad
            var confirm = MessageBox.Show(
                $"¿Está seguro de eliminar la venta #{fila.Folio}? Se borrarán sus productos y pagos permanentemente.",
                "Confirmar Eliminación",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes) return;

            try
            {
              
                // Here the lock is taken inside the try, and every exit from the try, including
                // the early returns, passes through the finally release.
                await _dbLock.WaitAsync();
                _context.ChangeTracker.Clear();

                var authorization = await RequestAdminAuthorizationAsync("eliminar una venta del reporte"); if (authorization == null) return;
                // A row whose OrderId is not positive falls back to Folio as the key; for example,
                // OrderId 0 with Folio 57 targets order 57.
                int id = fila.OrderId > 0 ? fila.OrderId : fila.Folio;
                var order = await _context.Orders.FindAsync(id);

                var items = await _context.OrderItems.Where(i => i.OrderId == id).ToListAsync();
                var payments = await _context.Payments.Where(p => p.OrderId == id).ToListAsync();
                // The closed-cut check runs before any stock is touched, so a refused sale leaves
                // inventory as it was.
                if (await IsInClosedCutAsync(payments)) return;
                await RestoreSaleStockAsync(id);


                if (items.Count > 0) _context.OrderItems.RemoveRange(items);
                if (payments.Count > 0) _context.Payments.RemoveRange(payments);
                // The order row may already be gone; items and payments found by the id are still
                // removed.
                if (order != null) _context.Orders.Remove(order);
                if (!string.IsNullOrWhiteSpace(authorization.UpgradedPasswordHash)) authorization.Admin.PasswordHash = authorization.UpgradedPasswordHash;

                // If the affected rows were changed or removed elsewhere since they were read, the
                // save raises DbUpdateConcurrencyException. It is caught below with no message,
                // and the report still refreshes.
                await _context.SaveChangesAsync();
                await _operations.AuditAsync("Sale", "Delete", id.ToString(), authorization.Admin.Id, authorization.Admin.FullName, "Venta #" + fila.FolioTexto + " eliminada desde Reportes.");
            }
            catch (DbUpdateConcurrencyException)
            {
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al eliminar: " + ex.Message);
            }
            finally
            {
                _dbLock.Release();
            }
            // Refrescamos la tabla
            await GenerarReporteAsync();
            // Selection and details are cleared on every path that reaches here, including after a
            // caught error.
            SeleccionActual = null;
            DetalleItems = new List<Core.Models.OrderItem>();
        }

        // 2. MÉTODO PARA ELIMINAR (CANCELAR) VENTA CON AUTORIZACIÓN
        [RelayCommand]
        public async Task CancelarVentaAsync(ReportSaleRow fila)
        {
            // Follows the same confirmation, authorization and closed-cut rules as
            // EliminarVentaAsync. When the order is not found, nothing is changed or audited. Only
            // the Order entity is marked for removal here; items and payments are not removed one
            // by one.
            if (fila == null) return;

            var result = MessageBox.Show(
                $"¿Está seguro de eliminar la venta #{fila.Folio}? Se borrarán sus productos y pagos.",
                "Confirmar Eliminación",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {

                try
                {
                    await _dbLock.WaitAsync();
                    _context.ChangeTracker.Clear();

                    var authorization = await RequestAdminAuthorizationAsync("eliminar una venta del reporte"); if (authorization == null) return;
                    int orderId = fila.OrderId > 0 ? fila.OrderId : fila.Folio;
                    var order = await _context.Orders.FindAsync(orderId);

                    if (order != null)
                    {
                        var payments = await _context.Payments.Where(p => p.OrderId == orderId).ToListAsync();
                        if (await IsInClosedCutAsync(payments)) return;
                        // The stock restoration and the order removal stay pending together, so
                        // the single SaveChangesAsync stores both or neither.
                        await RestoreSaleStockAsync(orderId);
                        _context.Orders.Remove(order);
                        if (!string.IsNullOrWhiteSpace(authorization.UpgradedPasswordHash)) authorization.Admin.PasswordHash = authorization.UpgradedPasswordHash;
                        await _context.SaveChangesAsync();
                        await _operations.AuditAsync("Sale", "Delete", orderId.ToString(), authorization.Admin.Id, authorization.Admin.FullName, "Venta #" + fila.FolioTexto + " eliminada desde Reportes.");
                    }
                }
                catch (DbUpdateConcurrencyException)
                {
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error al eliminar: " + ex.Message);
                }
                finally
                {
                    _dbLock.Release();
                }
                // Runs after a Yes answer whether or not the delete succeeded, except after the
                // early returns inside the try.
                await GenerarReporteAsync();
                SeleccionActual = null;
                DetalleItems = new List<Core.Models.OrderItem>();
            }
        }
        /// <summary>
        /// True, after telling the user, when a payment of the sale is counted in a closed cash cut.
        /// </summary>
        private async Task<bool> IsInClosedCutAsync(List<Payment> payments)
        {
            // Payments without a register are skipped and repeated register ids collapse, so two
            // payments in register 3 give one id. An empty id list skips the query and returns
            // false.
            var registerIds = payments.Where(p => p.CashRegisterId.HasValue).Select(p => p.CashRegisterId!.Value).Distinct().ToList();
            if (registerIds.Count > 0 && await _context.CashRegisters.AnyAsync(c => registerIds.Contains(c.Id) && c.ClosedAt != null))
            {
                MessageBox.Show("No se puede eliminar una venta incluida en un corte cerrado.", "Registro protegido", MessageBoxButton.OK, MessageBoxImage.Warning);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reverses a sale's inventory movements: each Sale transaction that references the order
        /// changes its item's CurrentStock by minus its Quantity, and then the transactions are
        /// marked for removal. Nothing is saved here; the caller's SaveChangesAsync stores these
        /// changes with the deletion.
        /// </summary>
        private async Task RestoreSaleStockAsync(int orderId)
        {
            var inventoryTransactions = await _context.InventoryTransactions.Where(t => t.ReferenceId == orderId && t.Type == TransactionType.Sale).ToListAsync();
            foreach (var transaction in inventoryTransactions)
            {
                var itemInventory = await _context.InventoryItems.FindAsync(transaction.InventoryItemId);
                // A transaction whose inventory item no longer exists is still removed, with no
                // stock change.
                if (itemInventory != null)
                {
                    itemInventory.CurrentStock -= transaction.Quantity;
                    itemInventory.LastUpdated = DateTime.Now;
                }
            }
            _context.InventoryTransactions.RemoveRange(inventoryTransactions);
        }
        // 3. MÉTODO PARA IMPRIMIR TICKET
        [RelayCommand(CanExecute = nameof(CanReimprimirTicket))]
        public void ReimprimirTicket()
        {
            // CanExecute already requires a selection; this guard also covers direct calls. The
            // ticket prints DetalleItems, the items SeleccionarVentaAsync loaded for the selected
            // row.
            if (SeleccionActual == null)
            {
                MessageBox.Show("Selecciona una venta del listado antes de reimprimir.", "Reportes", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                PrintTicket(SeleccionActual, DetalleItems);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al imprimir: " + ex.Message);
            }
        }

        private bool CanReimprimirTicket()
        {
            return SeleccionActual != null;
        }

        /// <summary>
        /// Refunds chosen items of a sale through IRefundService and keeps the sale itself. The
        /// method gets its own DbContext and services from a new DI scope, separate from _context,
        /// yet still holds _dbLock around both service calls. The authorization and selection
        /// dialogs run without the lock.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanProcesarDevolucion))]
        public async Task ProcesarDevolucionAsync(ReportSaleRow? sale)
        {
            using var operationScope = _scopeFactory.CreateScope();
            var context = operationScope.ServiceProvider.GetRequiredService<RestaurantDbContext>();
            var refundService = operationScope.ServiceProvider.GetRequiredService<IRefundService>();
            var cashDrawerService = operationScope.ServiceProvider.GetRequiredService<ICashDrawerService>();

            try
            {
                // A passed row is used first; with no row passed, the current selection is used.
                sale ??= SeleccionActual;

                if (sale == null)
                {
                    MessageBox.Show(
                        "Selecciona una venta del listado antes de anular o reembolsar.",
                        "Devoluciones",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                // Authorization comes before any refund data is read, so cancelling it changes
                // nothing.
                var authorization = await RequestAdminAuthorizationAsync(context, "anular o reembolsar una venta");

                if (authorization == null)
                {
                    return;
                }

                await _dbLock.WaitAsync();

                List<RefundableItem> availableItems;

                try
                {
                    availableItems = await refundService.GetRefundableItemsAsync(sale.OrderId);
                }
                finally
                {
                    _dbLock.Release();
                }

                // When every item has zero quantity left, nothing can be refunded. An empty list
                // also satisfies All and gets the same message.
                if (availableItems.All(x => x.AvailableQuantity == 0))
                {
                    MessageBox.Show(
                        "Todos los productos de esta venta ya fueron devueltos.",
                        "Devoluciones",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                var selectionWindow = new RefundSelectionWindow(availableItems)
                {
                    Owner = Application.Current.MainWindow
                };

                if (selectionWindow.ShowDialog() != true)
                {
                    return;
                }

                var requests = selectionWindow.Requests;
                var reason = selectionWindow.Reason;

                // The estimate shown for confirmation matches each request to its item by
                // OrderItemId and prices it at UnitAmount times the requested quantity. For
                // example, 2 × 45.50 plus 1 × 30.00 gives 121.00. A request with no matching item
                // adds nothing.
                var estimatedAmount = availableItems
                    .Join(
                        requests,
                        item => item.OrderItemId,
                        request => request.OrderItemId,
                        (item, request) => item.UnitAmount * request.Quantity)
                    .Sum();

                var confirmation = MessageBox.Show(
                    $"Se devolverán {estimatedAmount:C} del folio {sale.FolioTexto}.\n\n" +
                    "La venta original se conservará y el inventario seleccionado será restaurado. ¿Continuar?",
                    "Confirmar devolución",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (confirmation != MessageBoxResult.Yes)
                {
                    return;
                }

                await _dbLock.WaitAsync();

                RefundResult result;

                try
                {
                    // The upgraded hash is set before RefundItemsAsync; this method makes no save
                    // call of its own.
                    if (!string.IsNullOrWhiteSpace(authorization.UpgradedPasswordHash))
                    {
                        authorization.Admin.PasswordHash = authorization.UpgradedPasswordHash;
                    }

                    result = await refundService.RefundItemsAsync(sale.OrderId, requests, authorization.Admin.Id, reason);
                }
                finally
                {
                    _dbLock.Release();
                }

                if (!result.Success)
                {
                    MessageBox.Show(
                        result.Message,
                        "Devoluciones",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    return;
                }

                // The cash drawer opens only when part of the refund is paid in cash. If the
                // drawer fails to open, a warning is shown, but the refund result stands.
                if (result.CashAmount > 0)
                {
                    var drawer = await cashDrawerService.OpenAsync();

                    if (!drawer.Success)
                    {
                        MessageBox.Show(
                            result.Message + "\n\nNo se pudo abrir el cajón: " + drawer.Message,
                            "Devoluciones",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }

                // The refresh happens only after a successful refund, and the sale is reselected
                // because it is kept, not deleted.
                await GenerarReporteAsync();
                SeleccionActual = Resultados.FirstOrDefault(x => x.OrderId == sale.OrderId);

                MessageBox.Show(
                    result.Message,
                    "Devoluciones",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No se pudo procesar la devolución: " + ex.GetBaseException().Message,
                    "Devoluciones",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Enabled when a row is passed or one is selected, matching the fallback in
        /// ProcesarDevolucionAsync.
        /// </summary>
        private bool CanProcesarDevolucion(ReportSaleRow? sale)
        {
            return sale != null || SeleccionActual != null;
        }

        /// <summary>
        /// An admin user authorizes with no dialog and no upgraded hash; for anyone else,
        /// AdminAuthorizationService asks for credentials and checks them against _context.
        /// </summary>
        private Task<AdminAuthorizationResult?> RequestAdminAuthorizationAsync(string action)
        {
            if (CurrentUser?.Role == UserRole.Admin) return Task.FromResult<AdminAuthorizationResult?>(new AdminAuthorizationResult(CurrentUser, null));
            return AdminAuthorizationService.RequestAsync(_context, action);
        }

        /// <summary>
        /// Same rule, but the credentials are checked against the caller's context and the dialog
        /// is owned by the main window.
        /// </summary>
        private Task<AdminAuthorizationResult?> RequestAdminAuthorizationAsync(RestaurantDbContext context, string action)
        {
            if (CurrentUser?.Role == UserRole.Admin) return Task.FromResult<AdminAuthorizationResult?>(new AdminAuthorizationResult(CurrentUser, null));
            return AdminAuthorizationService.RequestAsync(context, action, Application.Current.MainWindow);
        }

        /// <summary>
        /// Builds an unsaved Order from the report row so the print service can lay out a reprint.
        /// The order carries only the row's id, table name, waiter, date and totals.
        /// </summary>
        private void PrintTicket(ReportSaleRow sale, List<Core.Models.OrderItem> items)
        {
            // 1. Reconstruimos una Order temporal mínima para el servicio
            var tempOrder = new Order
            {
                Id = sale.OrderId,
                Table = new Table { Name = sale.Mesa },
                User = new User { FullName = sale.Mesero },
                CreatedAt = sale.FechaHora,
                Subtotal = sale.Subtotal,
                Total = sale.Total
            };
            _ticketPrintService.Print(new TicketPrintRequest(tempOrder, items, sale.Total, 0m, 0m, null, "REIMPRESION", _cajaPrinterName, _cajaPaperWidth, _cajaCutMode, sale.FolioTexto, sale.FechaHora));
        }


        /// <summary>
        /// Writes the rows now in Resultados to a CSV file the user picks and reports the outcome
        /// in ReportStatus, not in a message box.
        /// </summary>
        [RelayCommand]
        public async Task ExportarCsvAsync()
        {
            var sfd = new SaveFileDialog
            {
                Title      = "Exportar reporte de ventas",
                FileName   = $"ventas_{DateTime.Today:yyyy-MM-dd}.csv",
                Filter     = "CSV (*.csv)|*.csv|Excel (*.csv)|*.csv",
                DefaultExt = ".csv",
            };
            if (sfd.ShowDialog() != true) return;
            var filePath = sfd.FileName;

            try
            {
                // The rows are copied first, so the count in the status matches the rows written.
                var rows = Resultados.ToList();

                var sb = new System.Text.StringBuilder();
                // Fecha, Total and Estado are written without quoting. An empty Mesero, Cajero or
                // MetodoPago becomes a dash.
                sb.AppendLine("Fecha,Mesa,Mesero,Cajero,Total,Metodo Pago,Estado");

                foreach (var r in rows)
                {
                    // Text fields are quoted when they contain commas, quotes or line breaks.
                    // Total uses the invariant decimal format.
                    sb.AppendLine(
                        $"{r.FechaHora:yyyy-MM-dd HH:mm}," +
                        $"{CsvField(r.Mesa)}," +
                        $"{CsvField(string.IsNullOrEmpty(r.Mesero) ? "—" : r.Mesero)}," +
                        $"{CsvField(string.IsNullOrEmpty(r.Cajero) ? "—" : r.Cajero)}," +
                        $"{r.Total.ToString(System.Globalization.CultureInfo.InvariantCulture)}," +
                        $"{CsvField(string.IsNullOrEmpty(r.MetodoPago) ? "—" : r.MetodoPago)}," +
                        $"{r.Estado}");
                }

                var content = sb.ToString();
                // The text is built on the calling thread and only the file write runs on the
                // thread pool. Encoding.UTF8 writes a byte order mark before the content.
                await Task.Run(() => System.IO.File.WriteAllText(filePath, content, System.Text.Encoding.UTF8));

                ReportStatus = $"CSV exportado: {System.IO.Path.GetFileName(filePath)} ({rows.Count} ventas)";
            }
            catch (Exception ex)
            {
                ReportStatus = $"Error al exportar: {ex.Message}";
            }
        }

        /// <summary>
        /// Quotes a value only when it holds a comma, a quote or a line break, and doubles any
        /// inner quotes: Mesa 5, "T" becomes "Mesa 5, ""T""". A null value becomes an empty field.
        /// </summary>
        private static string CsvField(string? value)
        {
            var s = value ?? "";
            return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
                ? "\"" + s.Replace("\"", "\"\"") + "\""
                : s;
        }
    }
}
