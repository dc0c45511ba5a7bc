/*
 * Prints cash-cut reports, order tickets and split-bill tickets through a WPF PrintDialog. Each
 * public method settles on a printer and a paper width, using the caller's arguments and, for the
 * cash cut and plain ticket, the Caja PrinterConfig row read from SQL Server. It then points the
 * dialog at that queue and sets its page media. PrinterPageLayoutResolver turns this into a layout
 * that a document renderer uses to build the paginated document. Errors while reading the
 * configuration are swallowed, so printing goes on with the defaults.
 */
using System.Data.Common;
using System.Printing;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using RestaurantPOS.Client.ViewModels;
using RestaurantPOS.Client.Features.Cash;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Helpers;

public static class PrintHelper
{
    public static void PrintCashCut(string title, DateTime fecha, string usuario,
        decimal totalVendido, decimal totalEsperado, decimal efectivo, decimal tarjeta,
        decimal contado, decimal diferencia, string? printerName = null, int paperWidth = 0,
        int salesCount = 0, string? observations = null,
        IEnumerable<CashCutProductRow>? productSales = null, decimal transferencia = 0m,
        IEnumerable<CashCutCashMovementRow>? cashMovements = null)
    {
        // A width of zero or less means 58 mm. ResolveCashCutPrinter may still replace it with the
        // configured width, so paperWidth 0 with a stored width of 80 prints at 80.
        var configuredWidth = paperWidth > 0 ? paperWidth : 58;
        var selectedPrinter = ResolveCashCutPrinter(printerName, ref configuredWidth);

        var dialog = new PrintDialog();

        if (!string.IsNullOrWhiteSpace(selectedPrinter))
        {
            // If the named queue cannot be opened, the dialog keeps its default queue. This method
            // never shows the dialog, so the cut prints there without asking.
            try { dialog.PrintQueue = new LocalPrintServer().GetPrintQueue(selectedPrinter); }
            catch { selectedPrinter = null; }
        }

        // This must run after PrintQueue is assigned, because the imageable area is read from the
        // dialog's current queue.
        var pageLayout = ResolvePageLayout(dialog, configuredWidth);

        var doc = CashCutDocumentRenderer.Create(title, fecha, usuario, totalVendido, totalEsperado,
            efectivo, tarjeta, contado, diferencia, pageLayout, salesCount, observations, productSales,
            transferencia, cashMovements);

        try
        {
            // A print failure is only shown to the user. The method returns void, so the caller
            // cannot tell whether the cut was printed.
            dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Corte de Caja");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Error al imprimir el corte: {ex.Message}");
        }
    }

    public static bool PrintTicket(Order order, IEnumerable<OrderItem> items, decimal totalAmount, string ticketTitle = "Ticket")
    {
        // This overload has no payment breakdown, order number or printer name. The printer comes
        // from the stored configuration, with a full cut and the current time.
        return PrintTicket(order, items, totalAmount, 0, 0, null, ticketTitle, null, 0, PrintCutMode.CorteCompleto, null, DateTime.Now);
    }

    public static bool PrintTicket(Order order, IEnumerable<OrderItem> items, decimal totalAmount,
        decimal cashAmount, decimal cardAmount, int? orderNumber, string ticketTitle = "Ticket",
        string? printerName = null, int paperWidth = 0, PrintCutMode cutMode = PrintCutMode.CorteCompleto,
        string? folioText = null, DateTime? ticketDate = null)
    {
        var configuredWidth = paperWidth > 0 ? paperWidth : 58;
        // A caller-supplied printer name skips the database lookup completely. The width then
        // stays at the caller's value or 58.
        var selectedPrinter = ResolveTicketPrinter(printerName, ref configuredWidth);
        var hasExplicitPrinter = !string.IsNullOrWhiteSpace(selectedPrinter);

        var dialog = new PrintDialog();

        if (hasExplicitPrinter)
        {
            try { dialog.PrintQueue = new LocalPrintServer().GetPrintQueue(selectedPrinter!); }
            catch { selectedPrinter = null; }
        }

        // The dialog appears only when no printer was resolved or its queue failed to open.
        // Cancelling returns false and prints nothing.
        if (string.IsNullOrWhiteSpace(selectedPrinter) && dialog.ShowDialog() != true) return false;

        var pageLayout = ResolvePageLayout(dialog, configuredWidth);

        var doc = TicketDocumentRenderer.Create(order, items, totalAmount, cashAmount, cardAmount,
            orderNumber, ticketTitle, pageLayout, folioText, ticketDate);

        // If hasExplicitPrinter is true but selectedPrinter was cleared, the queue failed and the
        // user chose one in the dialog. That case takes the else branch, which sends no cut.
        if (hasExplicitPrinter && !string.IsNullOrWhiteSpace(selectedPrinter))
        {
            try
            {
                dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, ticketTitle);
                // The raw cut command is sent only after PrintDocument returns, and only to a
                // printer that was named explicitly.
                RawPrinter.SendCut(selectedPrinter, cutMode);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Windows no confirmó la salida del ticket en {selectedPrinter}. Revisa la cola y la impresora antes de usar Reimprimir. Detalle: {ex.Message}",
                    "Impresión",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                // False tells the caller the ticket may not have come out, even though part of the
                // job could already be queued.
                return false;
            }
        }
        else
        {
            // Exceptions from printing to a printer picked in the dialog are not caught here and
            // reach the caller.
            dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, ticketTitle);
        }

        return true;
    }

    /// <summary>
    /// Imprime TODAS las sub-cuentas en un SOLO documento.
    /// Usa la impresora indicada o, si no hay o no está disponible, la que se elija en el diálogo.
    /// </summary>
    public static void PrintSplitTicketSectioned(IEnumerable<SplitBillPerson> people, Order originalOrder,
        string? printerName = null, int paperWidth = 0, DateTime? ticketDate = null)
    {
        // People without items are dropped. If nobody has items, nothing is printed and no dialog
        // is shown.
        var activePeople = people.Where(p => p.Items.Any()).ToList();
        if (!activePeople.Any()) return;

        var configuredWidth = paperWidth > 0 ? paperWidth : 58;

        var dialog = new PrintDialog();
        // Unlike the other methods, this one never reads PrinterConfig. Only the printerName
        // argument can skip the dialog.
        var hasExplicitPrinter = !string.IsNullOrWhiteSpace(printerName);
        if (!string.IsNullOrWhiteSpace(printerName))
        {
            try
            {
                var queue = new LocalPrintServer().GetPrintQueue(printerName);
                dialog.PrintQueue = queue;
            }
            catch { hasExplicitPrinter = false; }
        }

        // A cancelled dialog ends the method silently, since there is no return value.
        if (!hasExplicitPrinter && dialog.ShowDialog() != true) return;

        var pageLayout = ResolvePageLayout(dialog, configuredWidth);

        var doc = SplitTicketDocumentRenderer.Create(activePeople, originalOrder, pageLayout, ticketDate);

        if (hasExplicitPrinter)
        {
            try
            {
                // No cut command is sent after a split ticket. A failure is shown to the user and
                // the method still returns normally.
                dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Ticket Dividido");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Windows no confirmó la salida del ticket dividido en {printerName}. Revisa la cola y la impresora antes de reimprimir. Detalle: {ex.Message}",
                    "Impresión",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }
        else
        {
            dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Ticket Dividido");
        }
    }

    // ========================================================
    //  PRIVATE HELPERS
    // ========================================================

    private static string? ResolveCashCutPrinter(string? printerName, ref int configuredWidth)
    {
        var selectedPrinter = printerName;

        try
        {
            var config = GetPrinterConfig(ResolveConnectionString(), PrintZone.Caja);
            if (config is not null)
            {
                // A stored width greater than zero overrides even a width the caller passed. A
                // stored printer name only fills in a blank printerName.
                if (config.PaperWidth > 0)
                    configuredWidth = config.PaperWidth;

                if (string.IsNullOrWhiteSpace(selectedPrinter) && !string.IsNullOrWhiteSpace(config.PrinterName))
                    selectedPrinter = config.PrinterName;
            }
        }
        catch { /* silently fail to defaults */ }

        // This is the caller's name, the configured name, or null when both are blank.
        return selectedPrinter;
    }

    private static string? ResolveTicketPrinter(string? printerName, ref int configuredWidth)
    {
        if (!string.IsNullOrWhiteSpace(printerName))
            return printerName;

        try
        {
            var connString = ResolveConnectionString();

            PrinterConfig? ticketConfig = null;
            try
            {
                ticketConfig = GetPrinterConfig(connString, PrintZone.Caja);
            }
            catch
            {
                // Si falla con la instancia MSSQLLocalDB, se intenta con la instancia v11.0.
                if (connString.Contains("(localdb)\\MSSQLLocalDB"))
                {
                    // The retry happens only when the string contains that exact LocalDB instance
                    // text. Any other server just falls back to defaults.
                    var fallbackConnString = connString.Replace("(localdb)\\MSSQLLocalDB", "(localdb)\\v11.0");
                    try { ticketConfig = GetPrinterConfig(fallbackConnString, PrintZone.Caja); } catch { }
                }
            }

            if (ticketConfig != null && !string.IsNullOrWhiteSpace(ticketConfig.PrinterName))
            {
                // A stored printer with no width resets the width to 58, even if the caller passed
                // 80.
                configuredWidth = ticketConfig.PaperWidth > 0 ? ticketConfig.PaperWidth : 58;
                return ticketConfig.PrinterName;
            }
        }
        catch { /* silently fail to defaults */ }

        // Null makes PrintTicket ask the user through the dialog.
        return null;
    }

    private static PrinterConfig? GetPrinterConfig(string connectionString, PrintZone zone)
    {
        // Limita el tiempo de espera de la conexión para evitar que la impresión se quede
        // colgada de manera indefinida si SQL Server no está activo o tarda en responder.
        try
        {
            // A 2-second connect timeout with no retries keeps a missing server from stalling
            // checkout. If the string cannot be parsed, it is used as given.
            var builder = new SqlConnectionStringBuilder(connectionString)
            {
                ConnectTimeout = 2,
                ConnectRetryCount = 0,
                ConnectRetryInterval = 1,
                Encrypt = SqlConnectionEncryptOption.Optional
            };
            connectionString = builder.ConnectionString;
        }
        catch { /* Ignorar si la cadena no se puede parsear */ }

        var optionsBuilder = new DbContextOptionsBuilder<RestaurantDbContext>();
        optionsBuilder.UseSqlServer(connectionString, sqlOptions =>
        {
            // EF Core generates SQL for compatibility level 120.
            sqlOptions.UseCompatibilityLevel(120);
        });

        using var db = new RestaurantDbContext(optionsBuilder.Options);
        // This returns the first row for the zone, or null if there is none. The context is
        // disposed when the method returns.
        return db.PrinterConfigs.FirstOrDefault(c => c.Zone == zone);
    }

    private static string ResolveConnectionString()
    {
        var env = Environment.GetEnvironmentVariable("RESTAURANTPOS_CONN");
        var local = "Server=(localdb)\\MSSQLLocalDB;Database=RestaurantPOS_Prod;Trusted_Connection=True;MultipleActiveResultSets=true";

        // The environment variable wins whenever it is not blank. Otherwise the local production
        // database is used.
        return !string.IsNullOrWhiteSpace(env) ? env : local;
    }

    private static PrinterPageLayout ResolvePageLayout(PrintDialog dialog, int paperWidthMillimeters)
    {
        // The media size is set before Resolve runs so that GetPrintCapabilities reports the
        // imageable area for this roll width.
        PrinterPageLayoutResolver.ConfigurePageMedia(dialog.PrintTicket, paperWidthMillimeters);
        return PrinterPageLayoutResolver.Resolve(
            dialog.PrintQueue,
            dialog.PrintTicket,
            paperWidthMillimeters);
    }
}
