/*
 * Writes short raw byte commands to a named Windows printer through the spooler API. Each send
 * opens the printer, starts a RAW document and a page, copies the bytes to unmanaged memory and
 * writes them. It then ends the page and the document and closes the printer in finally blocks, in
 * reverse order. SendCut turns a failed send into an exception, while TryOpenCashDrawer returns it
 * as false plus a message.
 */
using System.Runtime.InteropServices;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Helpers;

/// <summary>
/// Sends raw ESC/POS commands to a Windows printer through the spooler (winspool.drv): the paper
/// cut after a ticket and the cash-drawer pulse.
/// </summary>
public static class RawPrinter
{
    // GS V 0 (corte completo), GS V 1 (corte parcial); ESC p 0 25 250 abre el cajón en el pin 2.
    private static readonly byte[] FullCut = [0x1D, 0x56, 0x00];
    private static readonly byte[] PartialCut = [0x1D, 0x56, 0x01];
    private static readonly byte[] DrawerPulse = [0x1B, 0x70, 0x00, 0x19, 0xFA];

    /// <summary>SinCorte sends nothing; a spooler failure throws, so the caller can report it.</summary>
    public static void SendCut(string printerName, PrintCutMode cutMode)
    {
        // Every mode other than the two cut modes maps to null, so nothing is sent.
        var command = cutMode switch
        {
            PrintCutMode.CorteCompleto => FullCut,
            PrintCutMode.CorteParcial => PartialCut,
            _ => null
        };
        if (command is null)
            return;

        if (!TrySend(printerName, command, "Corte de papel", out var message))
            throw new InvalidOperationException(message);
    }

    public static bool TryOpenCashDrawer(string printerName, out string message)
        => TrySend(printerName, DrawerPulse, "Apertura de cajón", out message);

    /// <summary>
    /// True with an empty message only when the whole array was written; otherwise false, with a
    /// message that includes the Win32 error code.
    /// </summary>
    private static bool TrySend(string printerName, byte[] bytes, string documentName, out string message)
    {
        // Without a handle there is nothing to close, so this failure returns before the try that
        // calls ClosePrinter.
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero))
        {
            message = $"No se pudo abrir la impresora '{printerName}' (error {Marshal.GetLastWin32Error()}).";
            return false;
        }

        try
        {
            var document = new DocInfo { DocumentName = documentName, DataType = "RAW" };
            // Level 1 matches the three-string DocInfo layout; the RAW data type makes the spooler
            // pass the bytes through unchanged.
            if (!StartDocPrinter(printer, 1, document))
            {
                message = $"La impresora '{printerName}' no aceptó el documento (error {Marshal.GetLastWin32Error()}).";
                return false;
            }

            try
            {
                StartPagePrinter(printer);
                // WritePrinter takes a pointer, so the bytes are copied to unmanaged memory that
                // is freed below.
                var buffer = Marshal.AllocHGlobal(bytes.Length);
                try
                {
                    Marshal.Copy(bytes, 0, buffer, bytes.Length);
                    if (!WritePrinter(printer, buffer, bytes.Length, out var written) || written != bytes.Length)
                    {
                        message = $"No se pudo enviar el comando a '{printerName}' (error {Marshal.GetLastWin32Error()}).";
                        return false;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                    // Runs even when the write fails, so the page is closed before the document.
                    EndPagePrinter(printer);
                }
            }
            finally
            {
                EndDocPrinter(printer);
            }

            message = string.Empty;
            return true;
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    /// <summary>
    /// Sequential Unicode layout keeps the fields in order as wide-string pointers for
    /// StartDocPrinterW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string DocumentName = string.Empty;
        /// <summary>
        /// Left null so the job goes to the printer rather than to a file.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string? OutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string DataType = "RAW";
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report the code of the call that failed.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartDocPrinter(IntPtr printer, int level, [In] DocInfo document);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    /// <summary>
    /// written is how many bytes the spooler took; TrySend treats a short count as a failure.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, IntPtr bytes, int count, out int written);
}
