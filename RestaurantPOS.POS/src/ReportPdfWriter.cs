using System;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// Saves a report FlowDocument as a PDF: each page the document paginates into is rendered as an
/// image and placed on a PDF page of the same size.
/// </summary>
internal static class ReportPdfWriter
{
    private const double Dpi = 200;

    public static void Save(FlowDocument document, string fileName)
    {
        var paginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
        paginator.PageSize = new Size(document.PageWidth, document.PageHeight);
        paginator.ComputePageCount();

        using var pdf = new PdfDocument();
        for (var i = 0; i < paginator.PageCount; i++)
        {
            using var page = paginator.GetPage(i);
            var size = page.Size;
            var bitmap = new RenderTargetBitmap(
                (int)Math.Ceiling(size.Width * Dpi / 96), (int)Math.Ceiling(size.Height * Dpi / 96),
                Dpi, Dpi, PixelFormats.Pbgra32);
            // A white background first, since the page visual leaves its empty areas transparent.
            var white = new DrawingVisual();
            using (var context = white.RenderOpen())
                context.DrawRectangle(Brushes.White, null, new Rect(size));
            bitmap.Render(white);
            bitmap.Render(page.Visual);

            var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var image = new MemoryStream();
            encoder.Save(image);
            image.Position = 0;

            // 96 device-independent units per inch against 72 PDF points per inch.
            var pdfPage = pdf.AddPage();
            pdfPage.Width = XUnit.FromPoint(size.Width * 72 / 96);
            pdfPage.Height = XUnit.FromPoint(size.Height * 72 / 96);
            using var graphics = XGraphics.FromPdfPage(pdfPage);
            using var picture = XImage.FromStream(image);
            graphics.DrawImage(picture, 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);
        }
        pdf.Save(fileName);
    }
}
