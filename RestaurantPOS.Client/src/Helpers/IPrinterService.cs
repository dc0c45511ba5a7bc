/*
 * Lists installed printers and prints an order's items, with an optional cancellation flag, paper
 * width and cut mode.
 */
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Helpers;

public interface IPrinterService
{
    List<string> GetInstalledPrinters();
    Task PrintAsync(Order order, IEnumerable<OrderItem> items, string printerName, string title, bool isCancellation, int paperWidth = 58, PrintCutMode cutMode = PrintCutMode.CorteParcial);
}
