using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Data.SqlClient;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.Services;
using RestaurantPOS.Client.Views;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Core.Services;
using RestaurantPOS.Infrastructure.Data;
using RestaurantPOS.Infrastructure.Repositories;
using RestaurantPOS.Client.Features.Admin;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Client.Features.Tables;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace RestaurantPOS.Client.ViewModels;

public partial class SalesOrderViewModel : ObservableObject
{
    // ViewModel responsable del flujo completo de venta y cobro en el POS de piso.
    internal static bool EsErrorConexionServidor(Exception ex)
        => ex is SqlException or TimeoutException || (ex is DbUpdateException { InnerException: { } inner } && EsErrorConexionServidor(inner)) || (ex.InnerException != null && EsErrorConexionServidor(ex.InnerException));

    // Bloques pendientes exactos por área, para que la app nunca infiera áreas desde un receipt global.
    public class AreaPending
    {
        public string AreaName { get; set; } = string.Empty;
        public int Count { get; set; }
    }

    // Configuración temporal de una promoción combo en el cliente: platos seleccionados y sus extras posicionales.
    private sealed class ComboProductConfiguration
    {
        public Product? Product { get; init; }
        public List<(int ExtraId, int Qty)> Extras { get; init; } = new();
        public string Note { get; init; } = string.Empty;
        public Dictionary<int, Extra> ExtraLookup { get; init; } = new();
    }

    private sealed class TicketSettingsDto
    {
        public bool PrintFinalTicket { get; set; }
    }

    [RelayCommand]
    private async Task AddProductAndOpenNote(Product? product)
    {
        // Acción legada de la UI: primero define extras/notas y luego crea la línea final de venta.
        if (CurrentOrder == null || product == null) return;
        await AddConfiguredProductToOrderAsync(product, null, null, null);
    }

    private async Task AddConfiguredProductToOrderAsync(Product product, IReadOnlyCollection<(int ExtraId, int Qty)>? selectedExtras, string? note, IReadOnlyDictionary<int, Extra>? extraLookup)
    {
        // Agrega o fusiona la línea configurada, la deja seleccionada y recalcula los totales.
        if (CurrentOrder == null) return;

        // The table id falls back to the order's own TableId when no table is selected.
        var result = await _salesOrderItemService.AddOrMergeConfiguredItemAsync(CurrentOrder, product, selectedExtras, note, extraLookup, CurrentTable?.Id ?? CurrentOrder.TableId);
        if (result.Success && result.Item != null)
        {
            // The service can merge into an existing line, so the item is added only when its id
            // is not already in the order.
            if (!CurrentOrder.OrderItems.Any(i => i.Id == result.Item.Id))
            {
                CurrentOrder.OrderItems.Add(result.Item);
            }
            SelectedOrderItem = result.Item;
            // The row refresh runs on the UI dispatcher.
            Application.Current.Dispatcher.Invoke(() => RefreshOrderItemRow(result.Item));
        }

        // Totals are recalculated and persisted even when the add failed.
        await RecalculateTotals(true);
    }

    [RelayCommand]
    private async Task ToggleItemExtra(object? parameter)
    {
        // Resuelve el Extra real desde payload tipado + lookup del item para evitar errores por tipos de Windows.Controls.
        if (CurrentOrder == null || SelectedOrderItem == null) return;

        Extra? extra = ResolveExtraCommandArgument(parameter, SelectedOrderItem);
        if (extra == null)
        {
            MessageBox.Show("El complemento seleccionado no es válido.", "Complementos", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Extras are toggled only on a line that still belongs to the current order.
        if (CurrentOrder.OrderItems.Contains(SelectedOrderItem))
        {
            var result = await _salesOrderItemService.ToggleExtraAsync(SelectedOrderItem, extra.Id, Extras, CurrentTable?.Id ?? CurrentOrder?.TableId, CurrentOrder);
            if (!result.Success)
            {
                MessageBox.Show(result.ErrorMessage, "Complementos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            RefreshOrderItemRow(result.Item);
            await RecalculateTotals();
        }
    }

    [RelayCommand]
    private async Task UpdateItemNote(OrderItem? item)
    {
        // Persiste la nota en el item real y refresca la línea sin reconstruir toda la lista visible.
        if (item != null && CurrentOrder != null && CurrentOrder.OrderItems.Contains(item))
        {
            _salesOrderItemService.UpdateNote(item, item.Notes);
            RefreshOrderItemRow(item);
            await Task.CompletedTask;
        }
    }

    [RelayCommand]
    private async Task DeleteOrderItem(OrderItem? item)
    {
        // Política actual: piezas todavía no enviadas a cocina/barra se pueden borrar sin trail.
        // Solo se exige motivo y registra cancelación cuando el item YA fue enviado (Sent/Partial/Preparing)
        // y por tanto requiere revisión de auditoría.
        if (item == null || CurrentOrder == null || !CurrentOrder.OrderItems.Contains(item)) return;
        // A line that is already cancelled cannot be deleted again.
        if (item.Status == ItemStatus.Cancelled) return;

        // Lines already sent to a prep area need the "cancel" permission and a typed reason.
        // Unsent lines skip both and are given a fixed reason.
        bool eraEnviado = IsItemCancellationAuditable(item);
        if (eraEnviado && !CanApprove("cancel"))
        {
            SetStatus("No tienes permiso para cancelar platillos enviados ni revisar su motivo por DeleteOrderItem.", ToastKind.Error);
            return;
        }

        var confirm = MessageBox.Show(
            eraEnviado
                ? $"El platillo \"{item.Product?.Name ?? $"#{item.ProductId}"}\" ya fue enviado a cocina/barra. Se registrará en el historial y en el monitor de auditorías.\n\n¿Continuar?"
                : $"¿Eliminar \"{item.Product?.Name ?? $"#{item.ProductId}"}\" de la cuenta?\n\nSe guardará el registro en el log de cancelaciones.",
            "Eliminar platillo", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        // The prompt allows an empty answer, with "Revisión desde comanda" as its default text.
        string reason = eraEnviado
            ? PromptCancellationReason(allowEmpty: true, "Revisión desde comanda")
            : "Eliminado desde comanda";

        // The cascade list starts with the chosen line itself and then adds the combo children
        // that the preview finds would be left without a parent.
        List<OrderItem> cascadeTargets = [item];
        if (item.Status != ItemStatus.Cancelled)
        {
            cascadeTargets.AddRange(BuildComboCascadeTargetsPreview([item]));
        }

        // Distinct stops a line that is both the seed and a preview target from being cancelled
        // twice.
        foreach (var cascadeTarget in cascadeTargets.Distinct())
        {
            await ApplySingleLineCancellation(cascadeTarget, reason);
        }
    }

    private async Task<(int cancelledCount, string finalReason)> ApplySingleLineCancellation(OrderItem item, string reason)
    {
        // Ejecuta la mutación y el recálculo de un único item; los hijos heredan la misma razón y quedan
        // marcados como auto-cancelación para distinguirlos de una cancelación iniciada por el padre.
        var result = item.Status == ItemStatus.Cancelled
            ? new Features.Sales.OrderItemDeletionResult("El platillo ya estaba cancelado.", false, 0)
            : await _salesOrderItemService.DeleteForOrderAsync(item, CurrentOrder, reason, CurrentUserSession.Nombre, _isOffline, OfflineRepo, Extras);
        ApplyDeletionSideEffects(result);
        await RecalculateTotals();
        // The count is 1 only when the service reports success, and the reason is passed back
        // unchanged.
        return (result.Success ? 1 : 0, reason);
    }
    /// <summary>
    /// True si el item es un APARTADO de promoción / combo (Titanio en Pizza equipada a un combo,
    /// Magic platillo padre en promoción, etc.). Se detecta por la marca textual que SIEMPRE deja
    /// el flujo de apartado de combo: en el plato padre, "Combo: …"; en el modificador, "[Combo]…".
    /// </summary>
    private static bool IsComboChildForParentMarker(OrderItem? item)
    {
        return item != null && !string.IsNullOrWhiteSpace(item.PromotionComboApartadoReason);
    }

    /// <summary>
    /// Vista previa NO destructiva de la cascada de combo: devuelve los modificadores activos
    /// que quedarían sin plato padre si el usuario cancela los items listados en <paramref name="seedItems"/>.
    /// La cascada existente (RpcCancelItemInServer.CancelChildItemsAsync) sólo cancela los combos que
    /// quedan HUÉRFANOS — una pepsi compartiendo plato Magis con otro Tropical Clásico vivo NO se borra
    /// (esperado operativo). Esta vista previa lo replica client-side: remueve del cálculo a padres
    /// cuyos seeds estén todos cancelados y agrega sus hijos exclusivos como cascada candidata.
    /// <para>
    /// NO mutar nada — sólo lee la colección y devuelve los items resultantes. El caller hace un único
    /// roundtrip amortizado si los targets están vacíos (NO-OP server-side).
    /// </para>
    /// </summary>
    private List<OrderItem> BuildComboCascadeTargetsPreview(IEnumerable<OrderItem> seedItems)
    {
        var result = new List<OrderItem>();
        // With no current order or an empty order, the preview is empty and nothing is scanned.
        if (CurrentOrder == null || CurrentOrder.OrderItems.Count == 0) return result;

        // A null seed list or null entries are tolerated. The set is used only for membership
        // checks during evaluation.
        var seedsSet = (seedItems ?? Enumerable.Empty<OrderItem>()).Where(i => i != null).ToHashSet();
        // Only lines with a non-blank apartado reason are combo children. When there are none, the
        // preview is empty.
        var children = CurrentOrder.OrderItems.Where(IsComboChildForParentMarker).ToList();
        if (children.Count == 0) return result;

        // padres lógicos: los hijos se agrupan por PromotionId y, cuando existe,
        // por PromotionComboGroupId + nombre de combo.
        var childrenByParent = children
            .GroupBy(c => new CascadeParentKey(c.PromotionId ?? 0, c.PromotionComboGroupId ?? 0, (c.PromotionComboName ?? string.Empty).Trim()))
            .ToList();

        // Necesitamos un índice de los items del padre por TableId+ProductId para reconocer a los semilla seleccionados.
        foreach (var group in childrenByParent)
        {
            // Only children with a non-zero PromotionId are used to resolve the parent product.
            var entradas = group.Where(c => c.PromotionId.GetValueOrDefault() != 0).ToList();
            var seed = ResolveParentSeedForChildren(entradas);
            var parentLabel = seed != null ? $"PRODUCTO #{seed.Id}" : "ORIGEN";
            var holder = group.Where(c => c.PromotionId.GetValueOrDefault() != 0).ToList();
            var (valid, parentItem) = ComboCascadePreview.Evaluate(
                seedsSet,
                CurrentOrder.OrderItems,
                promotionId: group.Key.PromotionId,
                promotionName: group.Key.PromotionName,
                promotionComboGroupId: group.Key.Subgroup,
                subitemLabel: group.Key.PromotionName,
                entradaLabel: seed?.Name ?? $"PRODUCTO #{seed?.Id}",
                childrenCandidates: group,
                mealLabel: parentLabel);
            // A group that Evaluate rejects, or that has no parent line, adds nothing to the
            // preview.
            if (!valid || parentItem == null) continue;

            // One child is taken per distinct promo slot. For example, slots [1, 1, 2] give the
            // first child in slot 1 and the first child in slot 2.
            var candidate = valid ? holder.Select(c => c.PromotionComboPromoSlot).Distinct().ToList() : new List<int?>();
            result.AddRange(candidate.Select(s => holder.FirstOrDefault(c => s == 0 ? c.PromotionComboPromoSlot == null : s == c.PromotionComboPromoSlot)).Where(c => c != null).Cast<OrderItem>());
            // Duplicates are removed after each group, so a child reached from two groups is
            // listed once.
            result = result.Distinct().ToList();
        }

        return result;
    }

    private readonly record struct CascadeParentKey(int PromotionId, int Subgroup, string PromotionName);

    /// <summary>
    /// The parent is looked up in order of preference: first the first group sharing a positive
    /// PromotionSeedKey, then a positive combo group within a positive promotion, and finally any
    /// grouping by promotion (or combo group) id and trimmed name.
    /// </summary>
    internal Product? ResolveParentSeedForChildren(IEnumerable<OrderItem> children)
    {
        var materialized = children.Where(c => c != null).ToList();
        IEnumerable<OrderItem>? byKey = materialized
            .Where(c => c.PromotionSeedKey is > 0)
            .GroupBy(c => c.PromotionSeedKey!.Value)
            .FirstOrDefault();

        byKey ??= materialized
            .Where(c => c.PromotionComboGroupId.HasValue && c.PromotionComboGroupId.Value > 0 && c.PromotionId.GetValueOrDefault() > 0)
            .GroupBy(c => new
            {
                PromotionId = c.PromotionId ?? 0,
                Group = c.PromotionComboGroupId ?? 0,
                Name = (c.PromotionComboName ?? string.Empty).Trim(),
            })
            .FirstOrDefault();

        byKey ??= materialized
            .GroupBy(c => new
            {
                PromotionId = c.PromotionId ?? c.PromotionComboGroupId ?? 0,
                Name = (c.PromotionComboName ?? string.Empty).Trim(),
            })
            .FirstOrDefault();

        // A child whose Product is loaded is preferred. If none has one, the result may be null.
        return byKey?.FirstOrDefault(c => c.Product != null)?.Product
            ?? byKey?.FirstOrDefault()?.Product;
    }

    [RelayCommand]
    private async Task PayOrder()
    {
        // Flujo de pago mostrador/withrow/conexion-local que registra el pago y envía ticket/cajón.
        if (CurrentOrder == null) return;

        // Cancelación previa — si el flujo ya estaba dirty (carga inicial, refresco de catálogo),
        // recalculamos ahora antes de escribir en la BD para que el Pago nunca quede con montos viejos.
        if (_isOrderDirty)
        {
            // Totals are persisted before any payment is written, so the payment never uses
            // amounts from a stale recalculation.
            await RecalculateTotals(persist: true);
        }
        // When the split flow opens, direct payment stops here and the split window finishes the
        // payment.
        if (await TryOpenSplitBillBeforeDirectPaymentAsync())
        {
            SetStatus("Aún hay platillos pendientes: se abrió Dividir cuenta para completar el pago.", ToastKind.Warn);
            return;
        }

        var payStopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Nothing below runs unless the local payment completes, so no ticket is printed and no
        // drawer is opened for a failed payment.
        if (!TryCompleteLocalPaymentFirst(out var localCheckoutTicketResult))
        {
            return;
        }
        LogPayTelemetry("local_complete", payStopwatch.ElapsedMilliseconds, new { checkoutTicketScheduled = localCheckoutTicketResult.ShouldScheduleTicket, total = localCheckoutTicketResult.PaidTotal });

        // The final ticket prints if either the app setting is on or the stored setting is exactly
        // the string "true".
        var printFinalTicket = AppSettings.Current.PrintFinalTicket
            || DbSettings.GetSetting("PrintFinalTicket") == "true";

        // Cancelled lines are left off the final ticket. The list and the payment amounts are
        // captured before the background task starts.
        var itemsForFinalTicket = CurrentOrder.OrderItems
            .Where(item => item.Status != ItemStatus.Cancelled)
            .ToList();
        var cashReceivedAmount = CashAmount;
        var cardAmount = CardAmount;
        var transferAmount = TransferAmount;
        var payment = localCheckoutTicketResult.CloudPayment;

        // Printing and the drawer run in the background without being awaited. A print failure is
        // swallowed, and the drawer still opens afterwards.
        _ = Task.Run(async () =>
        {
            if (printFinalTicket)
            {
                try
                {
                    _ticketPrintService.Print(new TicketPrintRequest(CurrentOrder, itemsForFinalTicket, TotalAmount, cashReceivedAmount, cardAmount + transferAmount, null, "Ticket final", _cajaPrinterName, _cajaPaperWidth, _cajaCutMode, payment.LocalFolioText, DateTime.Now));
                }
                catch
                {
                    // El ticket post-pago no bloquea el cobro cerrado.
                }
            }

            await OpenCashDrawerForPaymentAsync(payment.CashAmount);
        });
    }

    [RelayCommand]
    private async Task OpenSplitBill()
    {
        // Ventana de división de cuenta que devuelve pagos ya procesados por parte.
        if (CurrentOrder == null) return;

        // The split window receives the order total and the expected down payment, and returns
        // payments that are already processed.
        var splitWindow = new SplitBillWindow(CurrentOrder.TotalAmount, GetExpectedDownPaymentForSplit());
        
        if (splitWindow.ShowDialog() == true)
        {
            // The shift id and active window are captured before the caches are reset and the
            // split result is applied.
            Guid? activeShiftId = this.ActiveShift?.Id;

            var activeWindow = Application.Current.Windows
                .OfType<Window>()
                .FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;

            if (_isOffline)
            {
                // When offline, the order is cached locally if it is not already there, so the
                // split result has a local record to apply to.
                if (OfflineRepo is OfflineOrderRepository offRepo && offRepo.GetLocal(CurrentOrder.Id) == null)
                    offRepo.CacheOrder(CurrentOrder);
            }

            // RESET DURO DE CACHES STALE:
            // 1) DetachOrdersFromChangeTracker detacha TODAS las entidades Order trackeadas, no solo CurrentOrder.
            //    Antes solo se hacía para CurrentOrder y el resto se quedaba en el ChangeTracker; SaveChanges
            //    posteriores de otras mesas se intentaban persistir contra el state mezclado y obligaban a usar
            //    el IDbContextFactory fresco solo cuando había InvalidOperationException. Ahora limpiamos siempre.
            // 2) _lastLoadedOrder = null y _lastLoadedTableId = -1 fuerzan a LoadOrderForTableAsync a re-cargar
            //    desde Infrastructure (incluyendo OrderPayments) en lugar de devolver la instancia detachada.
            DetachOrdersFromChangeTracker();
            _lastLoadedOrder = null;
            // A table id of -1 together with a null last order forces the next load to read fresh
            // data instead of reusing a detached instance.
            _lastLoadedTableId = -1;

            await _splitBillCheckoutService.ApplySplitBillResultAsync(
                _context, CurrentOrder, splitWindow.OrderPaymentResults, _isOffline, OfflineRepo,
                TablesView, (text, kind) => SetStatus(text, kind),
                activeShiftId, activeWindow, Version,
                expectedDownPayment: GetExpectedDownPaymentForSplit(),
                printFinalTicket: false,
                printerName: AppSettings.Current.CajaPrinterName,
                paperWidthMm: AppSettings.Current.CajaPaperWidthMm > 0
                    ? AppSettings.Current.CajaPaperWidthMm
                    : int.TryParse(DbSettings.GetSetting("CajaPaperWidthMm"), out var width) ? width : 80,
                cutMode: string.IsNullOrWhiteSpace(AppSettings.Current.CajaCutMode)
                    ? RestaurantPOS.Client.Properties.Settings.Default.TicketCutMode
                    : AppSettings.Current.CajaCutMode,
                downPayment: _appliedDownPayment,
                downPaymentMethod: _appliedDownPaymentMethod);

            // RESET POST-PERSIST:
            // El flujo de SplitBill pudo mutar _context (Disposed post-cierre + RecreateValidCurrentContextAsync).
            // Sin esta segunda pasada, si el usuario vuelve a abrir la MISMA mesa sin cambiarla, el guard en
            // EnsureCurrentOrderFromStateAsync devolvía la instancia _lastLoadedOrder.State == Paid +
            // _lastLoadedOrder.OrderPayments == null, lo que disparaba el bucle M.1 con "Cuenta no disponible
            // para cobrar". Resetear aquí es seguro: la siguiente acción del usuario reabre vía el
            // _factory.CreateDbContext() frontal que carga datos frescos.
            DetachOrdersFromChangeTracker();
            // The caches are reset a second time because the split flow may have replaced
            // _context. Without this, reopening the same table could return a Paid order with no
            // payments loaded.
            _lastLoadedOrder = null;
            _lastLoadedTableId = -1;

            var confirmChaosDisplayItems = CurrentOrder.OrderItems
                .Where(item => item.Status != ItemStatus.Cancelled)
                .ToList();
            // This print is not awaited, so a slow printer does not delay the table refresh.
            _ = SafeTicketPrinter.TryPrintWindowsAsync(new TicketPrintRequest(CurrentOrder, confirmChaosDisplayItems, CurrentOrder.TotalAmount, PaymentMethod: "Dividir cuenta", PrinterName: AppSettings.Current.CajaPrinterName));
            ScheduleTableRefresh();
        }
        else
        {
            // Si se cancela o falla el término, refresca mesas asíncrono y libera el cajón en hilo separado para evitar cuelgues.
            _ = OpenCashDrawerForPaymentAsync(0.01m);
            ScheduleTableRefresh();
        }
    }

    [RelayCommand]
    private async Task SendToKitchen()
    {
        // Envía items pendientes a cocina via pipeline de preparaciones (porciones + ticket).
        await SendToAreaAsync(PreparationRouterService.PreparationAreaKind.Kitchen);
    }

    [RelayCommand]
    private async Task SendToBar()
    {
        // Envía items pendientes a barra via pipeline de preparaciones (porciones + ticket).
        await SendToAreaAsync(PreparationRouterService.PreparationAreaKind.Bar);
    }

    /// <summary>
    /// Reimprime los tickets de preparación desde cocina y/o barra usando
    /// la MISMA tabla y el MISMO motor con que se envió inicialmente. No crea preparaciones nuevas,
    /// no cambia estado, no libera mesa. Pre-requisito: la comanda ya fue enviada al menos una vez.
    /// </summary>
    [RelayCommand]
    private async Task ReprintPreparationTickets()
    {
        if (CurrentOrder == null) return;
        if (_isOffline)
        {
            SetStatus("Reimpresión de preparaciones no disponible offline. Reconéctate y vuelve a intentar.", ToastKind.Warn);
            return;
        }

        var router = App.Services.GetRequiredService<PreparationRouterService>();
        var preparaciones = await router.GetPreparacionesForOrderAsync(CurrentOrder.Id);

        if (preparaciones.Count == 0)
        {
            MessageBox.Show(
                "Esta comanda todavía no tiene tickets de cocina ni barra generados.\nUsa \"Enviar a Cocina\" o \"Enviar a Barra\" primero, y luego podrás reimprimir.",
                "Reimprimir ticket",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // These are the distinct area kinds among the existing preparations.
        var kindsDisponibles = preparaciones.Select(p => router.ClasificarArea(p.TipoCocina)).Distinct().ToList();
        PreparationRouterService.PreparationAreaKind? refreshKind = null;

        // The choice is only offered when both kinds exist. "Yes" keeps both, "No" keeps only
        // kitchen, and "Cancel" keeps only bar.
        if (kindsDisponibles.Count > 1)
        {
            var choice = MessageBox.Show(
                "Esta comanda tiene tickets de cocina y barra. ¿Reimprimir ambos?\n\n• Sí → cocina y barra\n• No → solo cocina\n• Cancelar → solo barra",
                "Reimprimir ticket",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (choice == MessageBoxResult.No)
                kindsDisponibles = kindsDisponibles.Where(k => k == PreparationRouterService.PreparationAreaKind.Kitchen).ToList();
            else if (choice == MessageBoxResult.Cancel)
                kindsDisponibles = kindsDisponibles.Where(k => k == PreparationRouterService.PreparationAreaKind.Bar).ToList();
        }

        bool reimpreso = false;
        foreach (var kind in kindsDisponibles)
        {
            var filtradas = preparaciones.Where(p => router.ClasificarArea(p.TipoCocina) == kind).ToList();
            // A kind that has no preparations is skipped without attempting a print.
            if (filtradas.Count == 0) continue;

            bool ok = await router.IntentarReimprimirTicketAsync(CurrentOrder.Id, kind, AppSettings.Current.CajaPrinterName);
            if (ok)
                reimpreso = true;
        }

        // The reprint counts as a success if at least one kind printed.
        if (!reimpreso)
        {
            SetStatus("No se pudo enviar el ticket a impresión. El botón sigue disponible para reintentar.", ToastKind.Warn);
        }
        else
        {
            SetStatus("Ticket de preparación reimpreso.", ToastKind.Success);
        }
    }

    [RelayCommand]
    private async Task ReprintLastTicket()
    {
        if (CurrentOrder == null) return;
        if (_isOffline)
        {
            SetStatus("Reimpresión no disponible offline. Reconéctate y vuelve a intentar.", ToastKind.Warn);
            return;
        }

        var printer = AppSettings.Current.CajaPrinterName;
        // The order is read without tracking, so the reprint does not attach entities to the
        // shared context.
        var order = _context.Orders.AsNoTracking()
            .Include(o => o.OrderItems).ThenInclude(oi => oi.Product)
            .Include(o => o.OrderPayments)
            .FirstOrDefault(o => o.Id == CurrentOrder.Id);
        // The local draft is reloaded even when the order is not found. It is applied only when an
        // order exists.
        var draftResult = await Features.Sales.LocalDraftOrderSession.ReloadActiveOrderAsync(_context, CurrentOrder.TableId);
        if (order != null)
        {
            draftResult.Apply(order, CurrentOrder.TableId);
        }
        if (order == null) return;

        var items = order.OrderItems?.Where(oi => oi.Status != ItemStatus.Cancelled).ToList() ?? new List<OrderItem>();
        decimal pagado = order.OrderPayments
            .Where(p => p.Status == OrderPaymentStatus.Paid)
            .Sum(p => p.Amount);
        // The remaining balance is the total minus Paid payments, rounded only when positive. For
        // example, 250.00 − 99.544 = 150.456, which becomes 150.46. A zero or negative balance is
        // printed as computed.
        decimal restante = order.TotalAmount - pagado;
        if (restante > 0) restante = Math.Round(restante, 2);

        bool printOk = SafeTicketPrinter.TryPrintWindows(new TicketPrintRequest(
            order,
            items,
            restante,
            Copies: 1,
            ExplicitFolio: order.Folio,
            PrinterName: printer,
            ForcedPaperWidthMm: AppSettings.Current.CajaPaperWidthMm,
            CutMode: AppSettings.Current.CajaCutMode,
            SalesFolio: order.NumeroVentaDia,
            SaleListDate: order.CloseTime ?? DateTime.Now));

        string dateText = (order.CloseTime ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss");
        // A NumeroCuenta greater than 1 is labelled as a pre-bill reprint; any other value is
        // labelled as a released folio.
        string typeLabel = order.NumeroCuenta > 1 ? "Reimpresión de precuenta" : "Folio liberado";

        SetStatus(printOk
                ? $"[OK] Reimpresión enviada a la cola — {typeLabel} folio #{order.NumeroVentaDia} del {dateText}"
                : $"[X] Reimpresión pendiente de reintentar — {typeLabel} folio #{order.NumeroVentaDia}; quedará en Monitoreo",
            printOk ? ToastKind.Success : ToastKind.Warn);
    }

    [RelayCommand]
    private void GoBack()
    {
        // Salida del editor de venta hacia el mapa de mesas.
        NavigationRequested?.Invoke(NavigationTarget.Tables);
    }

    [RelayCommand]
    private void OpenCounterHistory()
    {
        // Ventana local para reimprimir/copiar la última venta de mostrador.
        NavigationRequested?.Invoke(NavigationTarget.ExternalSale);
        SetStatus("Venta externa lista para captura", ToastKind.Info);
    }

    [RelayCommand]
    private async Task OpenExternalSale()
    {
        // venta externa abierta (recoger, uber o withrow) por aplicación y crudo de levantamiento de barra para validación
        var fromExternalQrStrOki = OpenExternalMenuQr();
        if (string.IsNullOrWhiteSpace(fromExternalQrStrOki)) {
            return;
        }
        var amountJsonApplting = ApplyExternalItemRev(fromExternalQrStrOki);
        var scanAndroidEncryptedIdValue = (fromExternalQrStrOki.Length == 255 || fromExternalQrStrOki.Length == 0);
        if (!scanAndroidEncryptedIdValue) {
            _ = UpdateExternalTableIfNeeded(amountJsonApplting);
        }
        PrepareOrderItemsForMenuChange();
        var orderInstancia = await LoadOrderForTable(amountJsonApplting);
        if (orderInstancia == null) {
            SetStatus("No se pudo abrir el pedido de la venta externa.", ToastKind.Warn);
            return;
        }
        CurrentOrder = orderInstancia;
        await RecalculateTotals(true);
        FilterProducts();
        InvalidateFilteredItemsCache();
        SetStatus($"Venta externa: \"{fromExternalQrStrOki}\"", ToastKind.Info);
        NavigationRequested?.Invoke(NavigationTarget.Sales);
    }

    [RelayCommand]
    private async Task SendToCustomArea(string? areaName)
    {
        // Forma de resolver el texto reciven del CRUD remoto en crudo con el valor trigger servido.
        if (CurrentOrder == null || string.IsNullOrWhiteSpace(areaName)) return;

        var router = App.Services.GetRequiredService<PreparationRouterService>();
        var orderRequest = new CreateCustomAreaPreparationRequest(
            CurrentOrder,
            CurrentUserSession.Nombre,
            areaName!,
            true,
            "Mesas",
            AppSettings.Current.CajaPrinterName);
        // The trimmed area name is used for the local mark, while the status message below shows
        // the name as the request holds it.
        var printAreaForKdsData = orderRequest.AreaName.Trim();
        var preparaciones = await router.CreatePreparationsForCustomAreaAsync(orderRequest);
        // A line counts as sent only when more units were served than cancelled: served 2 and
        // cancelled 1 is included, while served 1 and cancelled 1 is left out. Ids of 0 or below
        // are dropped, and Distinct keeps one entry per order item even when several preparations
        // hold it.
        var itemsSentData = preparaciones
            .SelectMany(prep => prep.Items ?? new List<PreparacionItem>())
            .Where(item => item.OrderItemId > 0 && item.CantidadServida > item.CantidadCancelada)
            .Select(item => item.OrderItemId)
            .Distinct()
            .ToList();
        // The server-side mark is not awaited, so the local mark and dock refresh below run
        // without waiting for the server round trip.
        _ = MarkItemsSentAtServerAsync(itemsSentData);
        MarkSentToKitchen(orderRequest.CurrentOrder, printAreaForKdsData, itemsSentData);
        await LoadCustomAreasInDockAsync();
        SetStatus($"Item pendientes de envío a \"{orderRequest.AreaName}\"", ToastKind.Info);
    }
}
