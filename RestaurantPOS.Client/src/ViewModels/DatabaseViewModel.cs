/*
 * Exports reports from the point-of-sale SQL Server database to Excel, and backs up, restores and
 * wipes that database from a WPF view model. Four relay commands (export, backup, restore, delete
 * all) share the IsBusy flag, so while any one of them runs the others are disabled. Export opens
 * one connection and adds a fixed sequence of worksheets, each filled from a query reader and then
 * formatted by its header text. Backup, restore and wipe repeat their steps for an optional
 * separate layout database, and backup and restore also cover the local images folder, with
 * companion files located by suffix next to the chosen .bak. The export start date, end date and
 * range preset keep each other in sync through a suppression flag.
 */
using System.Data;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Microsoft.Data.SqlClient;
using ClosedXML.Excel;
using RestaurantPOS.Client.Helpers;
using CommunityToolkit.Mvvm.Messaging;
using RestaurantPOS.Core.Models;
using System.IO;
using System.Windows;

namespace RestaurantPOS.Client.ViewModels;

public partial class DatabaseViewModel : ObservableObject
{
    /// <summary>
    /// Every change re-evaluates CanExecute on all four commands, so setting it true before an
    /// await and false in a finally disables export, backup, restore and delete together until the
    /// operation ends.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BackupCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportCommand))]
    [NotifyCanExecuteChangedFor(nameof(RestoreCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteAllDatabaseCommand))]
    private bool _isBusy;

    /// <summary>
    /// Holds progress or result text that the commands set; nothing clears it, so it keeps the last
    /// outcome.
    /// </summary>
    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>
    /// The constructor applies the Mes preset and replaces this value with today minus 29. The
    /// initializer writes the backing field directly and raises no change callback.
    /// </summary>
    [ObservableProperty]
    private DateTime _exportStartDate = DateTime.Today.AddDays(-30);

    [ObservableProperty]
    private DateTime _exportEndDate = DateTime.Today;

    [ObservableProperty]
    private ExportRangePreset _selectedExportPreset = ExportRangePreset.Mes;

    /// <summary>
    /// Set while code is writing one side of the date/preset pair, so the change callbacks for the
    /// other side return early instead of bouncing back and overwriting what was just written.
    /// </summary>
    private bool _suppressPresetSync;

    /// <summary>
    /// Supplies the connection strings; settings are read again on every connection-string lookup
    /// rather than cached here.
    /// </summary>
    private readonly StationSettingsService _stationSettingsService;

    public DatabaseViewModel(StationSettingsService stationSettingsService)
    {
        _stationSettingsService = stationSettingsService;
        // Called directly because initializing the preset field raises no
        // OnSelectedExportPresetChanged, and the dates would otherwise not match the initial
        // preset.
        ApplyExportPreset(SelectedExportPreset);
    }

    /// <summary>
    /// Shared CanExecute for all four commands. It depends only on IsBusy, whose attributes trigger
    /// its re-evaluation.
    /// </summary>
    private bool CanExecuteDatabaseAction() => !IsBusy;

    /// <summary>
    /// A manual edit of either date can turn a preset range into a custom one or back, so both date
    /// callbacks use the same matcher.
    /// </summary>
    partial void OnExportStartDateChanged(DateTime value) => SyncPresetFromDates();

    partial void OnExportEndDateChanged(DateTime value) => SyncPresetFromDates();

    /// <summary>
    /// Returns early when SyncPresetFromDates is the writer, because the dates already match the
    /// preset and applying it again would re-enter the date callbacks.
    /// </summary>
    partial void OnSelectedExportPresetChanged(ExportRangePreset value)
    {
        if (_suppressPresetSync)
            return;

        ApplyExportPreset(value);
    }

    /// <summary>
    /// Rewrites both dates for the fixed presets, with ranges that include today: Semana spans 7
    /// calendar days (today minus 6 through today) and Mes spans 30. Personalizado and any other
    /// value leave the dates untouched, so switching to custom keeps the current range.
    /// </summary>
    private void ApplyExportPreset(ExportRangePreset preset)
    {
        // Raised before the two setters so their callbacks do not derive a preset mid-update.
        // After start is set but before end is, the pair could briefly match a different preset or
        // none.
        _suppressPresetSync = true;
        try
        {
            var today = DateTime.Today;
            switch (preset)
            {
                case ExportRangePreset.Hoy:
                    ExportStartDate = today;
                    ExportEndDate = today;
                    break;
                case ExportRangePreset.Semana:
                    ExportStartDate = today.AddDays(-6);
                    ExportEndDate = today;
                    break;
                case ExportRangePreset.Mes:
                    ExportStartDate = today.AddDays(-29);
                    ExportEndDate = today;
                    break;
                case ExportRangePreset.Personalizado:
                default:
                    break;
            }
        }
        finally
        {
            // Reset in finally so an exception from a setter or handler cannot leave preset
            // syncing switched off for the life of the view model.
            _suppressPresetSync = false;
        }
    }

    /// <summary>
    /// Compares only the date parts against today, and a range that matches no fixed preset becomes
    /// Personalizado. Example: start today minus 6 and end today gives Semana; start today minus 6
    /// and end yesterday gives Personalizado.
    /// </summary>
    private void SyncPresetFromDates()
    {
        if (_suppressPresetSync)
            return;

        var today = DateTime.Today;
        var start = ExportStartDate.Date;
        var end = ExportEndDate.Date;

        ExportRangePreset match =
            start == today && end == today ? ExportRangePreset.Hoy :
            start == today.AddDays(-6) && end == today ? ExportRangePreset.Semana :
            start == today.AddDays(-29) && end == today ? ExportRangePreset.Mes :
            ExportRangePreset.Personalizado;

        // Writes only when the preset actually differs, and does so under the flag, so
        // OnSelectedExportPresetChanged does not apply the preset again and move dates the user
        // just typed.
        if (SelectedExportPreset != match)
        {
            _suppressPresetSync = true;
            try
            {
                SelectedExportPreset = match;
            }
            finally
            {
                _suppressPresetSync = false;
            }
        }
    }

    /// <summary>
    /// Builds the per-user application-data folder for the app. CreateDirectory creates it on the
    /// first call and does nothing when it already exists.
    /// </summary>
    private static string GetAppBaseDir()
    {
        var baseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RALDATIXRestaurant"
        );
        Directory.CreateDirectory(baseDir);
        return baseDir;
    }

    /// <summary>
    /// Returns the images folder under the app folder. The folder is created on every call, so
    /// callers always receive a path that exists at that moment.
    /// </summary>
    private static string GetImagesBaseDir()
    {
        var imagesDir = Path.Combine(GetAppBaseDir(), "Images");
        Directory.CreateDirectory(imagesDir);
        return imagesDir;
    }

    /// <summary>
    /// Validates the range, asks for a target file and builds the whole workbook in memory. It
    /// saves the workbook to a unique temp file and only then copies it over the chosen path, so a
    /// failure while building leaves an existing target file untouched.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecuteDatabaseAction))]
    private async Task ExportAsync()
    {
        // Checked before the save dialog, so an inverted range never prompts for a file. Equal
        // dates are allowed and export a single day.
        if (ExportEndDate.Date < ExportStartDate.Date)
        {
            MessageBox.Show("La fecha final no puede ser anterior a la fecha inicial.", "Exportación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var sfd = new SaveFileDialog
        {
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            FileName = $"Reporte_RALDATIX_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
            Title = "Exportar reporte ejecutivo a Excel"
        };

        if (sfd.ShowDialog() != true)
            return;

        IsBusy = true;
        StatusMessage = "Preparando reporte ejecutivo...";
        string? tempPath = null;

        try
        {
            // The GUID-based name keeps this file from clashing with other exports in the shared
            // temp folder.
            tempPath = Path.Combine(Path.GetTempPath(), $"RALDATIX_Export_{Guid.NewGuid():N}.xlsx");
            var reportStartDate = ExportStartDate.Date;
            var reportEndDate = ExportEndDate.Date;
            // Turns the inclusive end date into its last tick, so queries using <= @end include
            // every time on that day. Example: end date D becomes D plus 1 day minus 1 tick, i.e.
            // 23:59:59.9999999 on D.
            var reportRangeEnd = reportEndDate.AddDays(1).AddTicks(-1);

            using var workbook = new XLWorkbook();
            await BuildExecutiveWorkbookAsync(workbook, reportStartDate, reportRangeEnd);

            workbook.SaveAs(tempPath);
            // Overwrite is enabled because the chosen file may already exist.
            File.Copy(tempPath, sfd.FileName, true);

            StatusMessage = "Reporte exportado.";
            MessageBox.Show("Se generó el reporte ejecutivo en Excel correctamente.", "Exportación", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            StatusMessage = "Error al exportar reporte.";
            MessageBox.Show($"Error al exportar el reporte a Excel:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Cleanup runs on both success and failure. A temp file that cannot be deleted is left
            // behind rather than replacing the error already shown.
            if (!string.IsNullOrWhiteSpace(tempPath) && File.Exists(tempPath))
            {
                try { File.Delete(tempPath); } catch { /* ignored */ }
            }
            IsBusy = false;
        }
    }

    /// <summary>
    /// Opens one connection that every sheet query shares. Each sheet method disposes its reader
    /// before returning, so readers never overlap on the connection. The first eight sheets are
    /// filtered by the report range; the last five show current state and take no dates.
    /// </summary>
    private async Task BuildExecutiveWorkbookAsync(XLWorkbook workbook, DateTime reportStart, DateTime reportEnd)
    {
        await using var conn = new SqlConnection(GetMainConnectionString());
        await conn.OpenAsync();

        // Added first, so it becomes the leftmost tab. It runs synchronous scalar queries on the
        // already-open connection.
        AddOverviewSheet(workbook, conn, reportStart, reportEnd);
        await AddSalesDetailSheetAsync(workbook, conn, reportStart, reportEnd);
        await AddDailySalesSheetAsync(workbook, conn, reportStart, reportEnd);
        await AddTopProductsSheetAsync(workbook, conn, reportStart, reportEnd);
        await AddUtilitySheetAsync(workbook, conn, reportStart, reportEnd);
        await AddCategorySummarySheetAsync(workbook, conn, reportStart, reportEnd);
        await AddStaffSummarySheetAsync(workbook, conn, reportStart, reportEnd);
        await AddPaymentMixSheetAsync(workbook, conn, reportStart, reportEnd);
        await AddInventorySheetAsync(workbook, conn);
        await AddProductsSheetAsync(workbook, conn);
        await AddCustomersSheetAsync(workbook, conn);
        await AddUsersSheetAsync(workbook, conn);
        await AddCashRegistersSheetAsync(workbook, conn);
    }

    /// <summary>
    /// Lays out a fixed block: the title in row 1, the period in row 2, a wrapped note in row 4 on
    /// how each sheet dates its data, and metric/value pairs from row 6. This sheet is not built by
    /// FillWorksheetAsync, so it gets no header styling, auto-filter or header-driven formats.
    /// </summary>
    private void AddOverviewSheet(XLWorkbook workbook, SqlConnection conn, DateTime reportStart, DateTime reportEnd)
    {
        var ws = workbook.Worksheets.Add("Resumen");

        ws.Cell(1, 1).Value = "Reporte ejecutivo de la operación";
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 18;

        // reportEnd is the last tick of the end day, and the dd/MM/yyyy format drops the time, so
        // the chosen end date is what appears.
        ws.Cell(2, 1).Value = $"Periodo de ventas analizado: {reportStart:dd/MM/yyyy} a {reportEnd:dd/MM/yyyy}";
        ws.Cell(2, 1).Style.Font.Italic = true;

        ws.Cell(4, 1).Value =
            "Fechas: cobros, utilidad, personal y métodos de pago usan fecha de pago; Top productos y Ventas por categoría usan creación de orden. Tickets cuenta órdenes distintas; Ticket promedio promedia pagos. Utilidad usa costos vigentes al generar el reporte y no descuenta devoluciones en esa hoja. Inventario y catálogos muestran estado actual.";
        ws.Cell(4, 1).Style.Alignment.WrapText = true;

        // Computed once and used for both the utility row and the margin row.
        var utilityTotals = GetUtilityTotals(conn, reportStart, reportEnd);

        // Period metrics use payment dates and only orders with the paid status bound as
        // @paidStatus. Tickets counts distinct orders, while Ticket promedio averages individual
        // payments. Example: one order paid as 100 plus 50 gives sales 150, tickets 1 and average
        // 75. The remaining counts ignore the range.
        var summaryRows = new List<(string Metric, object? Value)>
        {
            ("Ventas del periodo ($)", GetScalarDecimal(conn, @"
SELECT COALESCE(SUM(p.Amount), 0)
FROM dbo.Payments p
INNER JOIN dbo.Orders o ON o.Id = p.OrderId
WHERE p.CreatedAt >= @start AND p.CreatedAt <= @end AND o.Status = @paidStatus;", reportStart, reportEnd)),
            ("Utilidad estimada ($)", utilityTotals.Utility),
            ("Tickets del periodo (ventas)", GetScalarInt(conn, @"
SELECT COUNT(DISTINCT p.OrderId)
FROM dbo.Payments p
INNER JOIN dbo.Orders o ON o.Id = p.OrderId
WHERE p.CreatedAt >= @start AND p.CreatedAt <= @end AND o.Status = @paidStatus;", reportStart, reportEnd)),
            ("Ticket promedio ($)", GetScalarDecimal(conn, @"
SELECT COALESCE(AVG(CAST(p.Amount AS decimal(18,2))), 0)
FROM dbo.Payments p
INNER JOIN dbo.Orders o ON o.Id = p.OrderId
WHERE p.CreatedAt >= @start AND p.CreatedAt <= @end AND o.Status = @paidStatus;", reportStart, reportEnd)),
            ("Margen estimado (%)", utilityTotals.Margin),
            ("Productos activos (registros)", GetScalarInt(conn, "SELECT COUNT(*) FROM dbo.Products WHERE IsActive = 1;")),
            ("Inventario en alerta (insumos)", GetScalarInt(conn, "SELECT COUNT(*) FROM dbo.InventoryItems WHERE CurrentStock <= MinimumStock;")),
            ("Clientes activos (registros)", GetScalarInt(conn, "SELECT COUNT(*) FROM dbo.Customers WHERE IsActive = 1;")),
            ("Usuarios activos (registros)", GetScalarInt(conn, "SELECT COUNT(*) FROM dbo.Users WHERE IsActive = 1;")),
            ("Cajas abiertas (registros)", GetScalarInt(conn, "SELECT COUNT(*) FROM dbo.CashRegisters WHERE ClosedAt IS NULL;"))
        };

        // With ten metrics, values land in rows 6 through 15 of column 2. SetWorksheetCellValue
        // keeps the decimals and ints as numeric cells.
        for (int i = 0; i < summaryRows.Count; i++)
        {
            int row = 6 + i;
            ws.Cell(row, 1).Value = summaryRows[i].Metric;
            SetWorksheetCellValue(ws.Cell(row, 2), summaryRows[i].Value);
        }

        // The range end comes from the list size, so adding a metric extends the styling
        // automatically.
        ws.Range(6, 1, 6 + summaryRows.Count - 1, 2).Style.Font.FontSize = 12;
        ws.Range(6, 1, 6 + summaryRows.Count - 1, 1).Style.Font.Bold = true;
        ws.Columns(1, 2).AdjustToContents();
        // Freezes rows 1 to 5 so the title, period and note stay visible while the metrics scroll.
        ws.SheetView.FreezeRows(5);
    }

    /// <summary>
    /// Produces one row per payment, not per order. An order settled in several payments appears
    /// several times, each row showing the order's subtotal and tax but only that payment's
    /// amounts.
    /// </summary>
    private async Task AddSalesDetailSheetAsync(XLWorkbook workbook, SqlConnection conn, DateTime reportStart, DateTime reportEnd)
    {
        var ws = workbook.Worksheets.Add("Ventas detalladas");

        // Folio uses the stored local folio text when present; otherwise it left-pads the order Id
        // to six digits, so Id 42 gives 000042. Mesa is chosen in this order: external sale, bar
        // account (its label or a numbered default), any non-empty account label, the internal
        // takeaway table shown as counter service, then the table name. Rows are sorted newest
        // payment first.
        await using var reader = await CreateCommandReaderAsync(conn, @"
SELECT
    COALESCE(p.LocalFolioText, RIGHT('000000' + CAST(o.Id AS varchar(20)), 6)) AS Folio,
    p.CreatedAt AS [Fecha y hora],
    CASE
        WHEN o.IsExternalSale = 1 THEN N'Venta externa'
        WHEN o.ServiceMode = 1 THEN CASE WHEN NULLIF(o.AccountLabel,N'') IS NULL THEN CONCAT(N'Cuenta de bar #',o.Id) ELSE o.AccountLabel END
        WHEN NULLIF(o.AccountLabel,N'') IS NOT NULL THEN o.AccountLabel
        WHEN t.Name = N'TAKEAWAY_INTERNAL' THEN N'En mostrador'
        ELSE t.Name
    END AS Mesa,
    COALESCE(w.FullName, N'Desconocido') AS Mesero,
    COALESCE(ca.FullName, N'Desconocido') AS Cajero,
    CASE p.PaymentMethod
        WHEN N'Cash' THEN N'Efectivo'
        WHEN N'Card' THEN N'Tarjeta'
        WHEN N'Mixed' THEN N'Mixto'
        WHEN N'' THEN N'Sin definir'
        ELSE p.PaymentMethod
    END AS MetodoPago,
    o.Status AS Estado,
    o.Subtotal AS Subtotal,
    o.Tax AS IVA,
    p.Amount AS Total,
    p.Tip AS Propina,
    p.CashAmount AS Efectivo,
    p.CardAmount AS Tarjeta,
    p.TransferAmount AS Transferencia
FROM dbo.Payments p
INNER JOIN dbo.Orders o ON o.Id = p.OrderId
LEFT JOIN dbo.Tables t ON t.Id = o.TableId
LEFT JOIN dbo.Users w ON w.Id = o.UserId
LEFT JOIN dbo.Users ca ON ca.Id = p.CashierUserId
WHERE p.CreatedAt >= @start AND p.CreatedAt <= @end AND o.Status = @paidStatus
ORDER BY p.CreatedAt DESC;", reportStart, reportEnd);
        await FillWorksheetAsync(ws, reader);
    }

    /// <summary>
    /// Produces one row per calendar day that had at least one qualifying payment; days without
    /// sales are absent rather than shown as zero. Tickets counts distinct orders per day and
    /// Ticket promedio averages payments, as on the overview.
    /// </summary>
    private async Task AddDailySalesSheetAsync(XLWorkbook workbook, SqlConnection conn, DateTime reportStart, DateTime reportEnd)
    {
        var ws = workbook.Worksheets.Add("Ventas por día");

        await using var reader = await CreateCommandReaderAsync(conn, @"
SELECT
    CAST(p.CreatedAt AS date) AS Fecha,
    COUNT(DISTINCT p.OrderId) AS Tickets,
    COALESCE(SUM(p.Amount), 0) AS Total,
    COALESCE(AVG(CAST(p.Amount AS decimal(18,2))), 0) AS [Ticket promedio]
FROM dbo.Payments p
INNER JOIN dbo.Orders o ON o.Id = p.OrderId
WHERE p.CreatedAt >= @start AND p.CreatedAt <= @end AND o.Status = @paidStatus
GROUP BY CAST(p.CreatedAt AS date)
ORDER BY Fecha;", reportStart, reportEnd);
        await FillWorksheetAsync(ws, reader);
    }

    private async Task AddTopProductsSheetAsync(XLWorkbook workbook, SqlConnection conn, DateTime reportStart, DateTime reportEnd)
    {
        var ws = workbook.Worksheets.Add("Top productos");

        await using var reader = await CreateCommandReaderAsync(conn, @"
SELECT TOP 30
    COALESCE(NULLIF(i.CustomName, N''), p.Name) AS Producto,
    COALESCE(c.Name, N'Sin categoría') AS Categoria,
    SUM(i.Quantity) AS Cantidad,
    SUM(i.UnitPrice * i.Quantity) AS Total
FROM dbo.OrderItems i
INNER JOIN dbo.Orders o ON o.Id = i.OrderId
LEFT JOIN dbo.Products p ON p.Id = i.ProductId
LEFT JOIN dbo.Categories c ON c.Id = p.CategoryId
WHERE o.Status = @paidStatus
  AND i.Status <> @cancelledStatus
  AND o.CreatedAt >= @start AND o.CreatedAt <= @end
GROUP BY COALESCE(NULLIF(i.CustomName, N''), p.Name), COALESCE(c.Name, N'Sin categoría')
ORDER BY Total DESC;", reportStart, reportEnd);
        await FillWorksheetAsync(ws, reader);
    }

    /// <summary>
    /// Estimates profit per item name for paid orders that have a payment in range, using current
    /// ingredient costs. Only the 50 most profitable names are kept.
    /// </summary>
    private async Task AddUtilitySheetAsync(XLWorkbook workbook, SqlConnection conn, DateTime reportStart, DateTime reportEnd)
    {
        var ws = workbook.Worksheets.Add("Utilidad");

        // ProductCost gives each product's unit cost: the summed recipe ingredient cost for
        // inventory type 1, the linked stock item's cost for type 2, and 0 otherwise. Extras are
        // summed per order item before the join, so each item row meets at most one extras row and
        // its quantity is not multiplied. Margen % is 0 when revenue is 0. Example: revenue 200
        // and cost 150 give Utilidad 50 and Margen 25.
        await using var reader = await CreateCommandReaderAsync(conn, @"
WITH PaidOrders AS (
    SELECT DISTINCT o.Id
    FROM dbo.Orders o
    INNER JOIN dbo.Payments p ON p.OrderId = o.Id
    WHERE p.CreatedAt >= @start AND p.CreatedAt <= @end
      AND o.Status = @paidStatus
),
ProductCost AS (
    SELECT
        p.Id AS ProductId,
        COALESCE(
            CASE
                WHEN p.InventoryType = 1 THEN (
                    SELECT SUM(rd.Quantity * ii.CostPerUnit)
                    FROM dbo.RecipeDetails rd
                    INNER JOIN dbo.InventoryItems ii ON ii.Id = rd.InventoryItemId
                    WHERE rd.Type = N'producto'
                      AND rd.ReferenceId = p.Id
                )
                WHEN p.InventoryType = 2 AND p.StockInventoryItemId IS NOT NULL THEN (
                    SELECT TOP 1 ii.CostPerUnit
                    FROM dbo.InventoryItems ii
                    WHERE ii.Id = p.StockInventoryItemId
                )
                ELSE 0
            END, 0) AS UnitCost
    FROM dbo.Products p
),
ExtraCost AS (
    SELECT
        e.Id AS ExtraId,
        COALESCE(SUM(rd.Quantity * ii.CostPerUnit), 0) AS UnitCost
    FROM dbo.Extras e
    LEFT JOIN dbo.RecipeDetails rd ON rd.Type = N'extra' AND rd.ReferenceId = e.Id
    LEFT JOIN dbo.InventoryItems ii ON ii.Id = rd.InventoryItemId
    GROUP BY e.Id
)
SELECT TOP 50
    COALESCE(NULLIF(oi.CustomName, N''), p.Name) AS Producto,
    COALESCE(c.Name, N'Sin categoría') AS Categoria,
    SUM(oi.Quantity) AS Cantidad,
    SUM(oi.Quantity * oi.UnitPrice) AS [Ingreso producto],
    SUM(oi.Quantity * pc.UnitCost) AS [Costo producto],
    COALESCE(SUM(oe.ExtraRevenue), 0) AS [Ingreso extras],
    COALESCE(SUM(oe.ExtraCost), 0) AS [Costo extras],
    SUM(oi.Quantity * oi.UnitPrice) + COALESCE(SUM(oe.ExtraRevenue), 0) AS [Ingreso total],
    SUM(oi.Quantity * pc.UnitCost) + COALESCE(SUM(oe.ExtraCost), 0) AS [Costo total],
    (SUM(oi.Quantity * oi.UnitPrice) + COALESCE(SUM(oe.ExtraRevenue), 0))
      - (SUM(oi.Quantity * pc.UnitCost) + COALESCE(SUM(oe.ExtraCost), 0)) AS Utilidad,
    CASE
        WHEN (SUM(oi.Quantity * oi.UnitPrice) + COALESCE(SUM(oe.ExtraRevenue), 0)) = 0 THEN 0
        ELSE
            ((SUM(oi.Quantity * oi.UnitPrice) + COALESCE(SUM(oe.ExtraRevenue), 0))
              - (SUM(oi.Quantity * pc.UnitCost) + COALESCE(SUM(oe.ExtraCost), 0)))
            / (SUM(oi.Quantity * oi.UnitPrice) + COALESCE(SUM(oe.ExtraRevenue), 0)) * 100
    END AS [Margen %]
FROM dbo.OrderItems oi
INNER JOIN PaidOrders po ON po.Id = oi.OrderId
INNER JOIN dbo.Products p ON p.Id = oi.ProductId
LEFT JOIN dbo.Categories c ON c.Id = p.CategoryId
LEFT JOIN ProductCost pc ON pc.ProductId = p.Id
LEFT JOIN (
    SELECT
        oie.OrderItemId,
        SUM(oie.Quantity * oie.UnitPrice) AS ExtraRevenue,
        SUM(oie.Quantity * COALESCE(ec.UnitCost, 0)) AS ExtraCost
    FROM dbo.OrderItemExtras oie
    LEFT JOIN ExtraCost ec ON ec.ExtraId = oie.ExtraId
    GROUP BY oie.OrderItemId
) oe ON oe.OrderItemId = oi.Id
WHERE oi.Status <> @cancelledStatus
GROUP BY COALESCE(NULLIF(oi.CustomName, N''), p.Name), COALESCE(c.Name, N'Sin categoría')
ORDER BY Utilidad DESC;", reportStart, reportEnd);
        await FillWorksheetAsync(ws, reader);
    }

    /// <summary>
    /// Uses the same filters as Top productos (order creation date, paid orders, non-cancelled
    /// items) but rolls results up by category with no row limit.
    /// </summary>
    private async Task AddCategorySummarySheetAsync(XLWorkbook workbook, SqlConnection conn, DateTime reportStart, DateTime reportEnd)
    {
        var ws = workbook.Worksheets.Add("Ventas por categoría");

        await using var reader = await CreateCommandReaderAsync(conn, @"
SELECT
    COALESCE(c.Name, N'Sin categoría') AS Categoria,
    SUM(i.Quantity) AS Cantidad,
    SUM(i.UnitPrice * i.Quantity) AS Total
FROM dbo.OrderItems i
INNER JOIN dbo.Orders o ON o.Id = i.OrderId
LEFT JOIN dbo.Products p ON p.Id = i.ProductId
LEFT JOIN dbo.Categories c ON c.Id = p.CategoryId
WHERE o.Status = @paidStatus
  AND i.Status <> @cancelledStatus
  AND o.CreatedAt >= @start AND o.CreatedAt <= @end
GROUP BY COALESCE(c.Name, N'Sin categoría')
ORDER BY Total DESC;", reportStart, reportEnd);
        await FillWorksheetAsync(ws, reader);
    }

    /// <summary>
    /// Credits each payment to its cashier when one is recorded, otherwise to the order's waiter,
    /// so one person can appear under both roles. Tickets here is COUNT(*) of payments, not of
    /// distinct orders.
    /// </summary>
    private async Task AddStaffSummarySheetAsync(XLWorkbook workbook, SqlConnection conn, DateTime reportStart, DateTime reportEnd)
    {
        var ws = workbook.Worksheets.Add("Ventas por personal");

        await using var reader = await CreateCommandReaderAsync(conn, @"
SELECT
    Rol,
    Persona,
    COUNT(*) AS Tickets,
    COALESCE(SUM(Total), 0) AS Total
FROM (
    SELECT
        CASE
            WHEN p.CashierUserId IS NOT NULL THEN N'Cajero'
            ELSE N'Mesero'
        END AS Rol,
        COALESCE(ca.FullName, w.FullName, N'Desconocido') AS Persona,
        p.OrderId,
        p.Amount AS Total
    FROM dbo.Payments p
    INNER JOIN dbo.Orders o ON o.Id = p.OrderId
    LEFT JOIN dbo.Users w ON w.Id = o.UserId
    LEFT JOIN dbo.Users ca ON ca.Id = p.CashierUserId
    WHERE p.CreatedAt >= @start AND p.CreatedAt <= @end AND o.Status = @paidStatus
) x
GROUP BY Rol, Persona
ORDER BY Rol, Total DESC;", reportStart, reportEnd);
        await FillWorksheetAsync(ws, reader);
    }

    private async Task AddPaymentMixSheetAsync(XLWorkbook workbook, SqlConnection conn, DateTime reportStart, DateTime reportEnd)
    {
        var ws = workbook.Worksheets.Add("Métodos de pago");

        // The translation CASE is repeated in GROUP BY because SQL Server cannot group by a
        // select-list alias. Method codes without a translation pass through as their raw text.
        await using var reader = await CreateCommandReaderAsync(conn, @"
SELECT
    CASE p.PaymentMethod
        WHEN N'Cash' THEN N'Efectivo'
        WHEN N'Card' THEN N'Tarjeta'
        WHEN N'Mixed' THEN N'Mixto'
        WHEN N'' THEN N'Sin definir'
        ELSE p.PaymentMethod
    END AS Metodo,
    COUNT(*) AS Pagos,
    COALESCE(SUM(p.Amount), 0) AS Total,
    COALESCE(SUM(p.Tip), 0) AS Propinas
FROM dbo.Payments p
INNER JOIN dbo.Orders o ON o.Id = p.OrderId
WHERE p.CreatedAt >= @start AND p.CreatedAt <= @end AND o.Status = @paidStatus
GROUP BY CASE p.PaymentMethod
        WHEN N'Cash' THEN N'Efectivo'
        WHEN N'Card' THEN N'Tarjeta'
        WHEN N'Mixed' THEN N'Mixto'
        WHEN N'' THEN N'Sin definir'
        ELSE p.PaymentMethod
    END
ORDER BY Total DESC;", reportStart, reportEnd);
        await FillWorksheetAsync(ws, reader);
    }

    /// <summary>
    /// Shows a current stock snapshot with no date filter. Items at or below their minimum come
    /// first, flagged En alerta, then the rest alphabetically. Valor estimado is stock times unit
    /// cost. The inner join lists only items whose unit row exists.
    /// </summary>
    private async Task AddInventorySheetAsync(XLWorkbook workbook, SqlConnection conn)
    {
        var ws = workbook.Worksheets.Add("Inventario");

        await using var reader = await CreateCommandReaderAsync(conn, @"
SELECT
    i.Name AS Insumo,
    u.Name AS Unidad,
    i.CurrentStock AS Existencia,
    i.MinimumStock AS Minimo,
    CASE WHEN i.CurrentStock <= i.MinimumStock THEN N'En alerta' ELSE N'OK' END AS Estado,
    i.CostPerUnit AS [Costo unitario],
    i.CurrentStock * i.CostPerUnit AS [Valor estimado],
    i.LastUpdated AS [Actualizado]
FROM dbo.InventoryItems i
INNER JOIN dbo.Units u ON u.Id = i.UnitId
ORDER BY CASE WHEN i.CurrentStock <= i.MinimumStock THEN 0 ELSE 1 END, i.Name;");
        await FillWorksheetAsync(ws, reader);
    }

    /// <summary>
    /// Lists the full product catalogue, active or not, with numeric area and inventory codes
    /// turned into labels in SQL. Codes outside the listed values show No definido.
    /// </summary>
    private async Task AddProductsSheetAsync(XLWorkbook workbook, SqlConnection conn)
    {
        var ws = workbook.Worksheets.Add("Productos");

        await using var reader = await CreateCommandReaderAsync(conn, @"
SELECT
    p.Name AS Producto,
    COALESCE(c.Name, N'Sin categoría') AS Categoria,
    p.Price AS Precio,
    CASE p.KitchenArea
        WHEN 0 THEN N'Cocina'
        WHEN 1 THEN N'Barra'
        WHEN 2 THEN N'Ambos'
        ELSE N'No definido'
    END AS Area,
    CASE p.InventoryType
        WHEN 0 THEN N'Ninguno'
        WHEN 1 THEN N'Receta'
        WHEN 2 THEN N'Directo'
        ELSE N'No definido'
    END AS ControlInventario,
    CASE WHEN p.IsActive = 1 THEN N'Sí' ELSE N'No' END AS Activo,
    p.CreatedAt AS [Creado]
FROM dbo.Products p
LEFT JOIN dbo.Categories c ON c.Id = p.CategoryId
ORDER BY p.Name;");
        await FillWorksheetAsync(ws, reader);
    }

    /// <summary>
    /// Lists every customer, active or not, sorted by name, with the active flag shown as Sí/No.
    /// </summary>
    private async Task AddCustomersSheetAsync(XLWorkbook workbook, SqlConnection conn)
    {
        var ws = workbook.Worksheets.Add("Clientes");

        await using var reader = await CreateCommandReaderAsync(conn, @"
SELECT
    Name AS Cliente,
    Phone AS Telefono,
    Address AS Direccion,
    CASE WHEN IsActive = 1 THEN N'Sí' ELSE N'No' END AS Activo,
    CreatedAt AS [Creado]
FROM dbo.Customers
ORDER BY Name;");
        await FillWorksheetAsync(ws, reader);
    }

    /// <summary>
    /// Lists staff with the numeric role code mapped to a label in SQL. Password data is not
    /// selected.
    /// </summary>
    private async Task AddUsersSheetAsync(XLWorkbook workbook, SqlConnection conn)
    {
        var ws = workbook.Worksheets.Add("Personal");

        await using var reader = await CreateCommandReaderAsync(conn, @"
SELECT
    Username AS Usuario,
    FullName AS Nombre,
    CASE Role
        WHEN 0 THEN N'Administrador'
        WHEN 1 THEN N'Cajero'
        WHEN 2 THEN N'Mesero'
        WHEN 3 THEN N'Cocina'
        ELSE N'No definido'
    END AS Rol,
    CASE WHEN IsActive = 1 THEN N'Sí' ELSE N'No' END AS Activo,
    CreatedAt AS [Creado]
FROM dbo.Users
ORDER BY FullName;");
        await FillWorksheetAsync(ws, reader);
    }

    /// <summary>
    /// Lists every cash session, newest opening first. An unclosed session shows an empty Cierre
    /// and CerradoPor, and a missing opener shows Desconocido.
    /// </summary>
    private async Task AddCashRegistersSheetAsync(XLWorkbook workbook, SqlConnection conn)
    {
        var ws = workbook.Worksheets.Add("Cajas");

        await using var reader = await CreateCommandReaderAsync(conn, @"
SELECT
    cr.SessionNumber AS Sesion,
    COALESCE(u.FullName, N'Desconocido') AS AbiertoPor,
    COALESCE(uc.FullName, N'') AS CerradoPor,
    COALESCE(t.Code, N'') AS Terminal,
    cr.OpenedAt AS Apertura,
    cr.ClosedAt AS Cierre,
    cr.OpeningBalance AS Fondo,
    cr.TotalSold AS Ventas,
    cr.TotalCash AS Efectivo,
    cr.TotalCard AS Tarjeta,
    cr.TotalMixed AS Mixto,
    cr.TotalTips AS Propinas,
    cr.TotalExpected AS Esperado,
    cr.Difference AS Diferencia
FROM dbo.CashRegisters cr
LEFT JOIN dbo.Users u ON u.Id = cr.UserId
LEFT JOIN dbo.Users uc ON uc.Id = cr.ClosedByUserId
LEFT JOIN dbo.Terminals t ON t.Id = cr.TerminalId
ORDER BY cr.OpenedAt DESC;");
        await FillWorksheetAsync(ws, reader);
    }

    /// <summary>
    /// Builds and runs a command on the shared connection and returns the open reader, which the
    /// caller disposes. Both status parameters are always bound and the dates only when supplied,
    /// so one helper serves ranged and unranged queries alike.
    /// </summary>
    private async Task<SqlDataReader> CreateCommandReaderAsync(SqlConnection conn, string sql, DateTime? start = null, DateTime? end = null)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // These status values must match the ones bound in GetScalarDecimal, GetScalarInt and
        // GetUtilityTotals, or the sheets and the overview would count different orders.
        cmd.Parameters.AddWithValue("@paidStatus", 3);
        cmd.Parameters.AddWithValue("@cancelledStatus", 4);

        if (start.HasValue)
            cmd.Parameters.AddWithValue("@start", start.Value);
        if (end.HasValue)
            cmd.Parameters.AddWithValue("@end", end.Value);

        // SequentialAccess streams each row, so columns must be read in ascending order.
        // FillWorksheetAsync reads them left to right, calling IsDBNull before GetValue on the
        // same column.
        return await cmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess);
    }

    /// <summary>
    /// Runs synchronously and always binds the range and the paid status. A null or DBNull result
    /// becomes 0, although the queries passed here already COALESCE empty sums and averages to 0.
    /// </summary>
    private static decimal GetScalarDecimal(SqlConnection conn, string sql, DateTime start, DateTime end)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@start", start);
        cmd.Parameters.AddWithValue("@end", end);
        cmd.Parameters.AddWithValue("@paidStatus", 3);
        var value = cmd.ExecuteScalar();
        return value == null || value == DBNull.Value ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uses the same cost model as the Utilidad sheet but collapses all items into one row. Utility
    /// is revenue minus cost, and margin is utility as a percent of revenue, or 0 when revenue is
    /// 0. Example: revenue 1000 and cost 600 give utility 400 and margin 40.
    /// </summary>
    private static (decimal Revenue, decimal Cost, decimal Utility, decimal Margin) GetUtilityTotals(SqlConnection conn, DateTime start, DateTime end)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
WITH PaidOrders AS (
    SELECT DISTINCT o.Id
    FROM dbo.Orders o
    INNER JOIN dbo.Payments p ON p.OrderId = o.Id
    WHERE p.CreatedAt >= @start AND p.CreatedAt <= @end
      AND o.Status = @paidStatus
),
ProductCost AS (
    SELECT
        p.Id AS ProductId,
        COALESCE(
            CASE
                WHEN p.InventoryType = 1 THEN (
                    SELECT SUM(rd.Quantity * ii.CostPerUnit)
                    FROM dbo.RecipeDetails rd
                    INNER JOIN dbo.InventoryItems ii ON ii.Id = rd.InventoryItemId
                    WHERE rd.Type = N'producto'
                      AND rd.ReferenceId = p.Id
                )
                WHEN p.InventoryType = 2 AND p.StockInventoryItemId IS NOT NULL THEN (
                    SELECT TOP 1 ii.CostPerUnit
                    FROM dbo.InventoryItems ii
                    WHERE ii.Id = p.StockInventoryItemId
                )
                ELSE 0
            END, 0) AS UnitCost
    FROM dbo.Products p
),
ExtraCost AS (
    SELECT
        e.Id AS ExtraId,
        COALESCE(SUM(rd.Quantity * ii.CostPerUnit), 0) AS UnitCost
    FROM dbo.Extras e
    LEFT JOIN dbo.RecipeDetails rd ON rd.Type = N'extra' AND rd.ReferenceId = e.Id
    LEFT JOIN dbo.InventoryItems ii ON ii.Id = rd.InventoryItemId
    GROUP BY e.Id
)
SELECT
    COALESCE(SUM(oi.Quantity * oi.UnitPrice), 0) AS Revenue,
    COALESCE(SUM(oi.Quantity * pc.UnitCost), 0)
      + COALESCE(SUM(oe.ExtraCost), 0) AS Cost
FROM dbo.OrderItems oi
INNER JOIN PaidOrders po ON po.Id = oi.OrderId
INNER JOIN dbo.Products p ON p.Id = oi.ProductId
LEFT JOIN ProductCost pc ON pc.ProductId = p.Id
LEFT JOIN (
    SELECT
        oie.OrderItemId,
        SUM(oie.Quantity * COALESCE(ec.UnitCost, 0)) AS ExtraCost
    FROM dbo.OrderItemExtras oie
    LEFT JOIN ExtraCost ec ON ec.ExtraId = oie.ExtraId
    GROUP BY oie.OrderItemId
) oe ON oe.OrderItemId = oi.Id
WHERE oi.Status <> @cancelledStatus;";
        cmd.Parameters.AddWithValue("@start", start);
        cmd.Parameters.AddWithValue("@end", end);
        cmd.Parameters.AddWithValue("@paidStatus", 3);
        cmd.Parameters.AddWithValue("@cancelledStatus", 4);

        using var reader = cmd.ExecuteReader();
        // An aggregate without GROUP BY returns one row even when no items match, so this zero
        // tuple covers only a result with no rows at all.
        if (!reader.Read())
            return (0m, 0m, 0m, 0m);

        var revenue = reader.IsDBNull(0) ? 0m : reader.GetDecimal(0);
        var cost = reader.IsDBNull(1) ? 0m : reader.GetDecimal(1);
        var utility = revenue - cost;
        var margin = revenue == 0m ? 0m : (utility / revenue * 100m);
        return (revenue, cost, utility, margin);
    }

    /// <summary>
    /// Date parameters are bound only when supplied, so the catalogue counts run without them,
    /// while the paid status is bound regardless. COUNT comes back as int and is converted with the
    /// invariant culture.
    /// </summary>
    private static int GetScalarInt(SqlConnection conn, string sql, DateTime? start = null, DateTime? end = null)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        if (start.HasValue)
            cmd.Parameters.AddWithValue("@start", start.Value);
        if (end.HasValue)
            cmd.Parameters.AddWithValue("@end", end.Value);
        cmd.Parameters.AddWithValue("@paidStatus", 3);
        var value = cmd.ExecuteScalar();
        return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes the reader's column names as a styled header in row 1, then one data row per record
    /// from row 2, and returns the number of data rows. Example: reading 3 records leaves row at 5,
    /// the formatted range covers rows 1 to 4, and the method returns 3. An empty result still
    /// formats row 1 and returns 0.
    /// </summary>
    private static async Task<int> FillWorksheetAsync(IXLWorksheet worksheet, SqlDataReader reader)
    {
        for (int i = 0; i < reader.FieldCount; i++)
        {
            var cell = worksheet.Cell(1, i + 1);
            cell.Value = reader.GetName(i);
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#1F4E78");
            cell.Style.Font.FontColor = XLColor.White;
        }

        int row = 2;
        while (await reader.ReadAsync())
        {
            for (int c = 0; c < reader.FieldCount; c++)
            {
                var cell = worksheet.Cell(row, c + 1);
                // DBNull becomes an empty string, so SetWorksheetCellValue writes a blank text
                // cell instead of taking its null branch.
                var value = reader.IsDBNull(c) ? string.Empty : reader.GetValue(c);
                SetWorksheetCellValue(cell, value);
            }
            row++;
        }

        // Math.Max keeps the range at least one row and one column even when the query returned no
        // rows.
        var lastRow = Math.Max(1, row - 1);
        var lastCol = Math.Max(1, reader.FieldCount);
        worksheet.Range(1, 1, lastRow, lastCol).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        worksheet.Range(1, 1, lastRow, lastCol).Style.Alignment.WrapText = false;
        worksheet.SheetView.FreezeRows(1);
        worksheet.Range(1, 1, lastRow, lastCol).SetAutoFilter();
        worksheet.Columns().AdjustToContents();
        ApplyFriendlyFormats(worksheet, lastCol);
        return Math.Max(0, row - 2);
    }

    /// <summary>
    /// Picks a column format from the header text, and the first matching branch wins. Formats
    /// apply to the whole column, and the text header in row 1 is unaffected by them.
    /// </summary>
    private static void ApplyFriendlyFormats(IXLWorksheet worksheet, int lastCol)
    {
        for (int c = 1; c <= lastCol; c++)
        {
            var header = worksheet.Cell(1, c).GetString();
            if (string.IsNullOrWhiteSpace(header))
                continue;

            var column = worksheet.Column(c);

            if (header.Contains("Fecha y hora", StringComparison.OrdinalIgnoreCase))
            {
                column.Style.DateFormat.Format = "dd/MM/yyyy HH:mm";
            }
            else if (header.Contains("Apertura", StringComparison.OrdinalIgnoreCase) ||
                     header.Contains("Cierre", StringComparison.OrdinalIgnoreCase) ||
                     header.Contains("Creado", StringComparison.OrdinalIgnoreCase) ||
                     header.Contains("Actualizado", StringComparison.OrdinalIgnoreCase) ||
                     header.Equals("Fecha", StringComparison.OrdinalIgnoreCase))
            {
                column.Style.DateFormat.Format = "dd/MM/yyyy";
            }
            else if (IsMoneyHeader(header))
            {
                // Reached by any header holding a money keyword, for example Ingreso extras, Costo
                // unitario, Propinas or Ticket promedio.
                column.Style.NumberFormat.Format = "$#,##0.00";
            }
            else if (header.Contains("%", StringComparison.OrdinalIgnoreCase))
            {
                column.Style.NumberFormat.Format = "0.00";
            }
            else if (header.Contains("Cantidad", StringComparison.OrdinalIgnoreCase) ||
                     header.Contains("Tickets", StringComparison.OrdinalIgnoreCase) ||
                     header.Contains("Pagos", StringComparison.OrdinalIgnoreCase) ||
                     header.Contains("registros", StringComparison.OrdinalIgnoreCase) ||
                     header.Contains("Existencia", StringComparison.OrdinalIgnoreCase) ||
                     header.Contains("Minimo", StringComparison.OrdinalIgnoreCase))
            {
                // Counts and stock quantities show up to three decimals, since stock can be
                // fractional.
                column.Style.NumberFormat.Format = "0.###";
            }
        }
    }

    /// <summary>
    /// Performs a case-insensitive substring test, so compound or plural headers such as Costo
    /// total or Propinas count as money.
    /// </summary>
    private static bool IsMoneyHeader(string header)
    {
        return new[]
        {
            "subtotal", "iva", "total", "propina", "efectivo", "tarjeta", "transferencia",
            "ingreso", "costo", "utilidad", "precio", "valor estimado", "fondo", "ventas",
            "esperado", "diferencia", "ticket promedio"
        }.Any(keyword => header.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Maps a .NET value to a typed cell value. Numeric types of every width become decimal,
    /// DateTimeOffset keeps only its DateTime part, byte arrays become hex text, and anything else
    /// falls back to ToString.
    /// </summary>
    private static void SetWorksheetCellValue(IXLCell cell, object? value)
    {
        switch (value)
        {
            case null:
                cell.Clear(XLClearOptions.All);
                break;
            case string s:
                cell.Value = s;
                break;
            case DateTime dateTime:
                cell.Value = dateTime;
                break;
            case DateTimeOffset dateTimeOffset:
                cell.Value = dateTimeOffset.DateTime;
                break;
            case TimeSpan timeSpan:
                cell.Value = timeSpan;
                break;
            case bool boolValue:
                cell.Value = boolValue;
                break;
            case byte[] bytes:
                cell.Value = Convert.ToHexString(bytes);
                break;
            case Guid guid:
                cell.Value = guid.ToString();
                break;
            case decimal or double or float or int or long or short or byte or sbyte or uint or ulong or ushort:
                cell.Value = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                break;
            default:
                cell.Value = value.ToString() ?? string.Empty;
                break;
        }
    }

    private static string SanitizeWorksheetName(string value)
    {
        var invalidChars = new[] { ':', '\\', '/', '?', '*', '[', ']' };
        var cleaned = new string(value.Where(ch => !invalidChars.Contains(ch)).ToArray()).Trim();
        if (string.IsNullOrWhiteSpace(cleaned))
            cleaned = "Hoja";

        return cleaned.Length <= 31 ? cleaned : cleaned[..31];
    }

    private static string EnsureUniqueSheetName(XLWorkbook workbook, HashSet<string> usedSheetNames, string baseName)
    {
        var candidate = baseName;
        int suffix = 1;

        while (usedSheetNames.Contains(candidate) || workbook.Worksheets.Any(ws => string.Equals(ws.Name, candidate, StringComparison.OrdinalIgnoreCase)))
        {
            var suffixText = $"_{suffix++}";
            var maxBaseLength = Math.Max(1, 31 - suffixText.Length);
            candidate = baseName.Length > maxBaseLength
                ? baseName[..maxBaseLength] + suffixText
                : baseName + suffixText;
        }

        usedSheetNames.Add(candidate);
        return candidate;
    }

    private static string GetRoleLabel(UserRole role) => role switch
    {
        UserRole.Admin => "Administrador",
        UserRole.Cashier => "Cajero",
        UserRole.Waiter => "Mesero",
        UserRole.Kitchen => "Cocina",
        _ => role.ToString()
    };

    /// <summary>
    /// Copies files and subfolders recursively, overwriting files of the same name. Files already
    /// in the destination that the source lacks are left in place. A missing source folder is a
    /// silent no-op.
    /// </summary>
    static void CopyDirectory(string sourceDir, string destDir)
    {
        if (!Directory.Exists(sourceDir)) return;

        Directory.CreateDirectory(destDir);

        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var fileName = Path.GetFileName(file);
            var destFile = Path.Combine(destDir, fileName);
            File.Copy(file, destFile, true);
        }

        foreach (var dir in Directory.GetDirectories(sourceDir))
        {
            var dirName = Path.GetFileName(dir);
            var destSubDir = Path.Combine(destDir, dirName);
            CopyDirectory(dir, destSubDir);
        }
    }
    /// <summary>
    /// Tries the station settings first, then the RESTAURANTPOS_CONN environment variable, then a
    /// local SQL Server Express instance with Windows authentication. Blank or whitespace values
    /// fall through to the next source.
    /// </summary>
    private string GetMainConnectionString()
    {
        var settings = _stationSettingsService.GetSettings();
        if (!string.IsNullOrWhiteSpace(settings.ConnectionString))
            return settings.ConnectionString;

        var envConn = Environment.GetEnvironmentVariable("RESTAURANTPOS_CONN");
        if (!string.IsNullOrWhiteSpace(envConn))
            return envConn;

        return "Server=.\\SQLEXPRESS;Database=RestaurantPOS;Trusted_Connection=True;TrustServerCertificate=True;MultipleActiveResultSets=true";
    }

    /// <summary>
    /// Returns null when neither the settings nor RESTAURANTPOS_LAYOUT_CONN provide a value.
    /// Backup, restore and wipe treat null as no separate layout database and skip those steps.
    /// </summary>
    private string? GetLayoutConnectionString()
    {
        var settings = _stationSettingsService.GetSettings();
        if (!string.IsNullOrWhiteSpace(settings.LayoutConnectionString))
            return settings.LayoutConnectionString;

        var envConn = Environment.GetEnvironmentVariable("RESTAURANTPOS_LAYOUT_CONN");
        if (!string.IsNullOrWhiteSpace(envConn))
            return envConn;

        return null;
    }

    /// <summary>
    /// Backs up the main database, then the optional layout database, then the images folder, all
    /// beside the file the user picked. The first failure stops the sequence and leaves the outputs
    /// already written in place.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecuteDatabaseAction))]
    private async Task BackupAsync()
    {
        var sfd = new SaveFileDialog
        {
            Filter = "Archivos de Respaldo (*.bak)|*.bak",
            FileName = $"Respaldo_RALDATIX_{DateTime.Now:yyyyMMdd_HHmmss}.bak",
            Title = "Guardar Respaldo de Base de Datos"
        };

        if (sfd.ShowDialog() == true)
        {
            IsBusy = true;
            StatusMessage = "Creando respaldo...";
            
            try
            {
                var finalPath = sfd.FileName;
                var connString = GetMainConnectionString();
                var dbName = GetDatabaseName(connString);

                // Guardamos siempre en carpeta pública para evitar problemas de permisos del servicio SQL Server (Error 5)
                var publicFolder = Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public";
                // The GUID keeps simultaneous or leftover temp backups from clashing. The server
                // writes this path, so it must be valid from the server's side as well.
                var tempBackupPath = Path.Combine(publicFolder, $"RALDATIX_TempBackup_{Guid.NewGuid()}.bak");

                await using var conn = new SqlConnection(connString);
                await conn.OpenAsync();

                // WITH FORMAT, INIT overwrites any existing media at the target path, so the file
                // holds only this backup. The database name is passed as a parameter, which BACKUP
                // accepts in place of a literal name.
                string backupQuery = "BACKUP DATABASE @dbName TO DISK = @path WITH FORMAT, INIT, NAME = 'Respaldo Completo'";
                await using var cmd = new SqlCommand(backupQuery, conn);
                cmd.Parameters.AddWithValue("@dbName", dbName);
                cmd.Parameters.AddWithValue("@path", tempBackupPath);
                await cmd.ExecuteNonQueryAsync();

                // Mover de vuelta al destino del usuario
                if (File.Exists(tempBackupPath))
                {
                    // The file is visible here only when the server writes to a path this machine
                    // also sees; otherwise the else branch reports the missing file.
                    File.Copy(tempBackupPath, finalPath, true);
                    File.Delete(tempBackupPath);
                }
                else
                {
                    throw new IOException($"No se encontró en este equipo el archivo de respaldo generado por el servidor:\n{tempBackupPath}");
                }

                // Backup del Layout (si existe conexión separada)
                var layoutConnString = GetLayoutConnectionString();
                if (!string.IsNullOrWhiteSpace(layoutConnString))
                {
                    var layoutDb = GetDatabaseName(layoutConnString);
                    // The layout file is named after the chosen backup: Respaldo.bak gets
                    // Respaldo_LAYOUT.bak beside it, which is exactly the name restore looks for.
                    var layoutFinal = Path.Combine(Path.GetDirectoryName(finalPath) ?? "", Path.GetFileNameWithoutExtension(finalPath) + "_LAYOUT.bak");
                    var layoutTemp = Path.Combine(publicFolder, $"RALDATIX_TempBackupLayout_{Guid.NewGuid()}.bak");

                    await using var connLayout = new SqlConnection(layoutConnString);
                    await connLayout.OpenAsync();
                    string backupQueryLayout = "BACKUP DATABASE @dbName TO DISK = @path WITH FORMAT, INIT, NAME = 'Respaldo Layout'";
                    await using var cmdLayout = new SqlCommand(backupQueryLayout, connLayout);
                    cmdLayout.Parameters.AddWithValue("@dbName", layoutDb);
                    cmdLayout.Parameters.AddWithValue("@path", layoutTemp);
                    await cmdLayout.ExecuteNonQueryAsync();

                    if (File.Exists(layoutTemp))
                    {
                        File.Copy(layoutTemp, layoutFinal, true);
                        File.Delete(layoutTemp);
                    }
                    else
                    {
                        throw new IOException($"No se encontró en este equipo el archivo de respaldo generado por el servidor:\n{layoutTemp}");
                    }
                }

                // Backup de Imágenes (Carpeta local)
                var sourceImages = GetImagesBaseDir();
                // GetImagesBaseDir has just created the folder if it was missing, so an empty
                // images folder still yields an empty copy.
                if (Directory.Exists(sourceImages))
                {
                    // Respaldo.bak gets a Respaldo_IMAGES folder. An older folder of that name is
                    // removed first so stale images are not mixed in; if removal fails,
                    // CopyDirectory overwrites what it can.
                    var finalImagesDir = Path.Combine(Path.GetDirectoryName(finalPath) ?? "", Path.GetFileNameWithoutExtension(finalPath) + "_IMAGES");
                    try
                    {
                        if (Directory.Exists(finalImagesDir))
                            Directory.Delete(finalImagesDir, recursive: true);
                    }
                    catch { }

                    CopyDirectory(sourceImages, finalImagesDir);
                }

                StatusMessage = "Respaldo creado con éxito.";
                MessageBox.Show("El respaldo se creó correctamente.", "Respaldo", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusMessage = "Error al crear respaldo.";
                MessageBox.Show($"Error al crear el respaldo:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// Restores the main database from the chosen .bak, then the layout database if a matching
    /// _LAYOUT.bak sits beside it, then replaces the local images from a matching _IMAGES folder.
    /// On success it shuts the application down.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecuteDatabaseAction))]
    private async Task RestoreAsync()
    {
        var ofd = new OpenFileDialog
        {
            Filter = "Archivos de Respaldo (*.bak)|*.bak",
            Title = "Seleccionar Respaldo a Restaurar"
        };

        if (ofd.ShowDialog() == true)
        {
            var result = MessageBox.Show(
                "¿Estás seguro de que deseas restaurar este respaldo? Se sobrescribirán todos los datos actuales y la aplicación se cerrará al finalizar.",
                "Confirmar Restauración", 
                MessageBoxButton.YesNo, 
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                IsBusy = true;
                StatusMessage = "Restaurando base de datos... Por favor espera.";
                string tempBackupPath = string.Empty;
                string tempLayoutBackupPath = string.Empty;

                try
                {
                    var sourcePath = ofd.FileName;
                    var connString = GetMainConnectionString();
                    var dbName = GetDatabaseName(connString);

                    // Copiar el .bak a una carpeta pública para garantizar los permisos de lectura del servicio SQL (Error 5 Access Denied)
                    var publicFolder = Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public";
                    // The GUID keeps this copy distinct, and the outer finally deletes it whether
                    // or not the restore succeeds.
                    tempBackupPath = Path.Combine(publicFolder, $"RALDATIX_TempRestore_{Guid.NewGuid()}.bak");
                    File.Copy(sourcePath, tempBackupPath, true);

                    // Conectarse a master para forzar Single_User y Restore
                    var builder = new SqlConnectionStringBuilder(connString) { InitialCatalog = "master" };

                    await using var conn = new SqlConnection(builder.ConnectionString);
                    await conn.OpenAsync();

                    // 1. Matar conexiones activas
                    string killSql = $"ALTER DATABASE [{dbName.Replace("]", "]]")}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE";
                    // ROLLBACK IMMEDIATE rolls back and disconnects other sessions so RESTORE can
                    // take exclusive access. The name is bracket-quoted with any ] doubled because
                    // ALTER DATABASE takes it as literal text here.
                    await using var cmd1 = new SqlCommand(killSql, conn);
                    await cmd1.ExecuteNonQueryAsync();

                    // The nested finally returns the database to MULTI_USER even when RESTORE
                    // throws, so a failed restore does not leave it limited to one connection.
                    try
                    {
                        // 2. Restaurar Usando la ruta temporal segura
                        string restoreSql = "RESTORE DATABASE @dbName FROM DISK = @path WITH REPLACE";
                        await using var cmd2 = new SqlCommand(restoreSql, conn);
                        cmd2.Parameters.AddWithValue("@dbName", dbName);
                        cmd2.Parameters.AddWithValue("@path", tempBackupPath);
                        await cmd2.ExecuteNonQueryAsync();
                    }
                    finally
                    {
                        // 3. Devolver a Multi_User
                        string restoreMultiSql = $"ALTER DATABASE [{dbName.Replace("]", "]]")}] SET MULTI_USER";
                        await using var cmd3 = new SqlCommand(restoreMultiSql, conn);
                        await cmd3.ExecuteNonQueryAsync();
                    }

                    // Restauración del Layout (si existe)
                    var layoutConnString = GetLayoutConnectionString();
                    // Runs only when a layout connection is configured and its companion file
                    // exists. If this step fails, the main database stays restored and the error
                    // is reported without shutting down.
                    if (!string.IsNullOrWhiteSpace(layoutConnString))
                    {
                        var layoutSourcePath = Path.Combine(Path.GetDirectoryName(sourcePath) ?? "", Path.GetFileNameWithoutExtension(sourcePath) + "_LAYOUT.bak");
                        if (File.Exists(layoutSourcePath))
                        {
                            var layoutDb = GetDatabaseName(layoutConnString);
                            tempLayoutBackupPath = Path.Combine(publicFolder, $"RALDATIX_TempRestoreLayout_{Guid.NewGuid()}.bak");
                            File.Copy(layoutSourcePath, tempLayoutBackupPath, true);

                            var builderLayout = new SqlConnectionStringBuilder(layoutConnString) { InitialCatalog = "master" };
                            await using var connLayout = new SqlConnection(builderLayout.ConnectionString);
                            await connLayout.OpenAsync();

                            string killSqlLayout = $"ALTER DATABASE [{layoutDb.Replace("]", "]]")}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE";
                            await using var cmdLayout1 = new SqlCommand(killSqlLayout, connLayout);
                            await cmdLayout1.ExecuteNonQueryAsync();

                            try
                            {
                                string restoreSqlLayout = "RESTORE DATABASE @dbName FROM DISK = @path WITH REPLACE";
                                await using var cmdLayout2 = new SqlCommand(restoreSqlLayout, connLayout);
                                cmdLayout2.Parameters.AddWithValue("@dbName", layoutDb);
                                cmdLayout2.Parameters.AddWithValue("@path", tempLayoutBackupPath);
                                await cmdLayout2.ExecuteNonQueryAsync();
                            }
                            finally
                            {
                                string restoreMultiSqlLayout = $"ALTER DATABASE [{layoutDb.Replace("]", "]]")}] SET MULTI_USER";
                                await using var cmdLayout3 = new SqlCommand(restoreMultiSqlLayout, connLayout);
                                await cmdLayout3.ExecuteNonQueryAsync();
                            }
                        }
                    }

                    // Restauración de Imágenes
                    var sourceImagesDir = Path.Combine(Path.GetDirectoryName(sourcePath) ?? "", Path.GetFileNameWithoutExtension(sourcePath) + "_IMAGES");
                    // The local images folder is deleted and rebuilt from the backup copy. If
                    // deletion fails, copied files overwrite same-named ones and any other files
                    // remain.
                    if (Directory.Exists(sourceImagesDir))
                    {
                        var localImagesBase = GetImagesBaseDir();
                        try
                        {
                            if (Directory.Exists(localImagesBase))
                                Directory.Delete(localImagesBase, recursive: true);
                        }
                        catch { }

                        CopyDirectory(sourceImagesDir, localImagesBase);
                    }

                    // Shutdown is reached only on success; after an error the catch reports it and
                    // the app keeps running.
                    MessageBox.Show("La base de datos se ha restaurado correctamente. La aplicación se cerrará ahora.", "Restauración Completada", MessageBoxButton.OK, MessageBoxImage.Information);

                    // Cerrar aplicación forzosamente
                    System.Windows.Application.Current.Shutdown();
                }
                catch (Exception ex)
                {
                    StatusMessage = "Error al restaurar respaldo.";
                    MessageBox.Show($"Error al restaurar el respaldo:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Temp paths start empty and are set only when a copy is about to be made, so
                    // these checks skip files that were never created.
                    if (!string.IsNullOrEmpty(tempBackupPath) && File.Exists(tempBackupPath))
                    {
                        try { File.Delete(tempBackupPath); } catch { }
                    }
                    if (!string.IsNullOrEmpty(tempLayoutBackupPath) && File.Exists(tempLayoutBackupPath))
                    {
                        try { File.Delete(tempLayoutBackupPath); } catch { }
                    }
                    IsBusy = false;
                }
            }
        }
    }

    /// <summary>
    /// Guards the wipe with a warning, the admin username and password checked against the
    /// database, and typing BORRAR; cancelling any prompt ends the command quietly. It then empties
    /// the main database and reseeds the units, empties the layout database if one is configured,
    /// and shuts down.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecuteDatabaseAction))]
    private async Task DeleteAllDatabaseAsync()
    {
        var confirm = MessageBox.Show(
            "Esta accion borrara ventas, productos, inventario, mesas, caja, reportes y configuraciones de la base de datos. Antes de continuar se recomienda crear un respaldo.\n\nDeseas continuar?",
            "Borrar base de datos",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.Yes)
            return;

        if (!TryPromptText("Usuario administrador:", "Confirmacion de administrador", out var adminUser))
            return;

        if (!TryPromptText("Contrasena administrador:", "Confirmacion de administrador", out var adminPassword))
            return;

        if (!await ValidateAdminCredentialsAsync(adminUser, adminPassword))
        {
            MessageBox.Show("Usuario o contrasena de administrador invalidos.", "Borrar base de datos", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The comparison trims and ignores case, so borrar also confirms. A cancelled dialog and
        // wrong text both show the cancellation message.
        if (!TryPromptText("Escribe BORRAR para confirmar:", "Confirmacion final", out var confirmation) ||
            !string.Equals(confirmation.Trim(), "BORRAR", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("Confirmacion cancelada.", "Borrar base de datos", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        IsBusy = true;
        StatusMessage = "Borrando base de datos...";

        try
        {
            // The main database is wiped before the layout one, so if the layout wipe fails the
            // main database is already empty and the app stays open.
            await DeleteDatabaseDataAsync(GetMainConnectionString(), reseedCoreData: true);

            var layoutConnString = GetLayoutConnectionString();
            if (!string.IsNullOrWhiteSpace(layoutConnString))
                await DeleteDatabaseDataAsync(layoutConnString, reseedCoreData: false);

            StatusMessage = "Base de datos borrada.";
            MessageBox.Show("La base de datos se borró correctamente. Al abrir el POS se solicitará configurar una contraseña segura para el administrador.", "Borrar base de datos", MessageBoxButton.OK, MessageBoxImage.Information);
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            StatusMessage = "Error al borrar base de datos.";
            MessageBox.Show($"Error al borrar la base de datos:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Opens a modal input dialog owned by the main window and returns false only when the dialog
    /// is not accepted. Accepted text is trimmed, and a null result becomes an empty string.
    /// </summary>
    private static bool TryPromptText(string prompt, string title, out string value)
    {
        var dialog = new Views.InputBoxWindow(prompt, title, "")
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        if (dialog.ShowDialog() == true)
        {
            value = dialog.ResultText?.Trim() ?? string.Empty;
            return true;
        }

        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Looks up the password hash of an active user with role code 0 by trimmed username.
    /// PasswordSecurity.Verify decides on the hash.
    /// </summary>
    private async Task<bool> ValidateAdminCredentialsAsync(string username, string password)
    {
        await using var conn = new SqlConnection(GetMainConnectionString());
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT TOP 1 PasswordHash FROM dbo.Users WHERE Username = @username AND IsActive = 1 AND Role = 0";
        cmd.Parameters.AddWithValue("@username", username.Trim());
        // The pattern rejects null, DBNull and non-string results alike, and a blank hash also
        // returns false before verification.
        if (await cmd.ExecuteScalarAsync() is not string rawHash || string.IsNullOrWhiteSpace(rawHash))
            return false;
        return PasswordSecurity.Verify(password, rawHash, out _);
    }

    /// <summary>
    /// Runs one T-SQL batch with a 300-second timeout on its own connection. Every table except
    /// __EFMigrationsHistory is emptied, so the migration record survives the wipe.
    /// </summary>
    private static async Task DeleteDatabaseDataAsync(string connectionString, bool reseedCoreData)
    {
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        cmd.CommandTimeout = 300;
        // First disables all constraints so deletes cannot fail on foreign keys, then deletes
        // every table's rows in one concatenated batch. WITH CHECK revalidates constraints, which
        // succeeds because the tables are now empty. RESEED 0 restarts identity numbering, so a
        // previously used table with increment 1 gets Id 1 for its next row.
        cmd.CommandText = @"
DECLARE @sql nvarchar(max) = N'';

SELECT @sql = @sql + N'ALTER TABLE ' + QUOTENAME(s.name) + N'.' + QUOTENAME(t.name) + N' NOCHECK CONSTRAINT ALL;'
FROM sys.tables t
INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
WHERE t.name <> N'__EFMigrationsHistory';
EXEC sp_executesql @sql;

SET @sql = N'';
SELECT @sql = @sql + N'DELETE FROM ' + QUOTENAME(s.name) + N'.' + QUOTENAME(t.name) + N';'
FROM sys.tables t
INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
WHERE t.name <> N'__EFMigrationsHistory'
ORDER BY t.name DESC;
EXEC sp_executesql @sql;

SET @sql = N'';
SELECT @sql = @sql + N'ALTER TABLE ' + QUOTENAME(s.name) + N'.' + QUOTENAME(t.name) + N' WITH CHECK CHECK CONSTRAINT ALL;'
FROM sys.tables t
INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
WHERE t.name <> N'__EFMigrationsHistory';
EXEC sp_executesql @sql;

DECLARE @table nvarchar(512);
DECLARE table_cursor CURSOR LOCAL FAST_FORWARD FOR
SELECT QUOTENAME(s.name) + N'.' + QUOTENAME(t.name)
FROM sys.tables t
INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
WHERE t.name <> N'__EFMigrationsHistory'
AND EXISTS (
    SELECT 1
    FROM sys.identity_columns ic
    WHERE ic.object_id = t.object_id
);

OPEN table_cursor;
FETCH NEXT FROM table_cursor INTO @table;
WHILE @@FETCH_STATUS = 0
BEGIN
    DBCC CHECKIDENT (@table, RESEED, 0) WITH NO_INFOMSGS;
    FETCH NEXT FROM table_cursor INTO @table;
END
CLOSE table_cursor;
DEALLOCATE table_cursor;";
        await cmd.ExecuteNonQueryAsync();

        // Only the main database gets seed data; the layout database is left empty.
        if (reseedCoreData)
        {
            await using var seedCmd = conn.CreateCommand();
            seedCmd.CommandTimeout = 300;
            // IDENTITY_INSERT lets the five units keep the fixed Ids 1 to 5 right after the
            // reseed. Base units have factor 1, while kilogram and litre have 1000, so 1 kg equals
            // 1000 g and 1 L equals 1000 ml.
            seedCmd.CommandText = @"
SET IDENTITY_INSERT dbo.Units ON;
INSERT INTO dbo.Units (Id, Name, Abbreviation, Type, IsBaseUnit, ConversionFactor)
VALUES
(1, N'Gramo', N'g', N'Peso', 1, 1),
(2, N'Kilogramo', N'kg', N'Peso', 0, 1000),
(3, N'Mililitro', N'ml', N'Volumen', 1, 1),
(4, N'Litro', N'L', N'Volumen', 0, 1000),
(5, N'Pieza', N'pza', N'Unidad', 1, 1);
SET IDENTITY_INSERT dbo.Units OFF;";
            await seedCmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Returns the Initial Catalog value from the connection string, which names the database for
    /// BACKUP, RESTORE and ALTER DATABASE.
    /// </summary>
    private string GetDatabaseName(string connectionString)
    {
        var builder = new SqlConnectionStringBuilder(connectionString);
        return builder.InitialCatalog;
    }
}
