using System.Printing;
using System.Windows;

namespace RestaurantPOS.Client.Helpers;

/// <summary>
/// Calcula el ancho útil de un rollo usando las capacidades del PrintQueue.
/// </summary>
public static class PrinterPageLayoutResolver
{
    /// <summary>
    /// WPF measures in 1/96 inch, so 1 mm is about 3.78 DIPs; a 58 mm roll is about 219.2 DIPs
    /// wide.
    /// </summary>
    private const double DipsPerMillimeter = 96.0 / 25.4;

    // Margen de seguridad a cada lado del contenido.
    private const double SafeMarginMillimeters = 4.0;

    public static double GetPaperWidthDips(int paperWidthMillimeters)
    {
        // Widths outside 40 to 120 mm are clamped, so 0 or a negative width still yields a 40 mm
        // page rather than a zero-width one.
        var clampedWidth = Math.Clamp(paperWidthMillimeters, 40, 120);
        return clampedWidth * DipsPerMillimeter;
    }

    /// <summary>
    /// Configura el papel lógico antes de calcular la zona imprimible.
    /// Se usa un alto generoso para el rollo, así admite tickets largos.
    /// </summary>
    public static void ConfigurePageMedia(PrintTicket ticket, int paperWidthMillimeters)
    {
        ArgumentNullException.ThrowIfNull(ticket);

        var paperWidthDips = GetPaperWidthDips(paperWidthMillimeters);
        ticket.PageOrientation = PageOrientation.Portrait;

        try
        {
            // A 3000 DIP height is about 794 mm, so a long ticket stays on one logical page
            // instead of being split.
            ticket.PageMediaSize = new PageMediaSize(paperWidthDips, 3000);
        }
        catch
        {
            // Algunos drivers ajustan o rechazan el tamaño lógico. En ese caso se
            // respeta el tamaño por defecto y GetPrintCapabilities da la zona real.
        }
    }

    public static PrinterPageLayout Resolve(PrintQueue? queue, PrintTicket? ticket, int paperWidthMillimeters)
    {
        var paperWidthDips = GetPaperWidthDips(paperWidthMillimeters);
        var physicalLeftOffsetDips = 0d;
        var physicalImageableWidthDips = paperWidthDips;

        try
        {
            var capabilities = queue?.GetPrintCapabilities(ticket);
            var imageableArea = capabilities?.PageImageableArea;

            // Extents wider than the roll plus 5% are ignored as implausible, so the logical roll
            // width stays the printable width.
            if (imageableArea is not null
                && imageableArea.ExtentWidth > 0
                && imageableArea.ExtentWidth <= paperWidthDips * 1.05)
            {
                var rawOffset = imageableArea.OriginWidth;
                // The offset must be finite, non-negative and inside the roll; otherwise the
                // printable area keeps its full-width default and no offset applies.
                if (double.IsFinite(rawOffset) && rawOffset >= 0 && rawOffset < paperWidthDips)
                {
                    physicalLeftOffsetDips = rawOffset;
                    var rightSpace = Math.Max(1.0, paperWidthDips - physicalLeftOffsetDips);
                    // Width is capped at the space right of the offset, so offset plus width never
                    // exceeds the roll.
                    physicalImageableWidthDips = Math.Clamp(
                        imageableArea.ExtentWidth,
                        1.0,
                        rightSpace);
                }
            }
        }
        catch
        {
            // Fallback seguro: se usa el ancho lógico del rollo. Nunca bloquear el cobro.
        }

        // The safe margin is 4 mm but at most 8% of the roll, e.g. a 40 mm roll gets 3.2 mm per
        // side.
        var safeMarginDips = Math.Min(
            SafeMarginMillimeters * DipsPerMillimeter,
            paperWidthDips * 0.08);

        var rightUnusableWidth = Math.Max(0, paperWidthDips - physicalLeftOffsetDips - physicalImageableWidthDips);
        var leftPaddingDips = physicalLeftOffsetDips + safeMarginDips;
        var rightPaddingDips = rightUnusableWidth + safeMarginDips;
        // At least 1 DIP of content width is kept, so layout never gets a zero or negative width.
        var contentWidthDips = Math.Max(1.0, paperWidthDips - leftPaddingDips - rightPaddingDips);

        return new PrinterPageLayout(
            paperWidthDips,
            contentWidthDips,
            leftPaddingDips,
            rightPaddingDips);
    }
}
