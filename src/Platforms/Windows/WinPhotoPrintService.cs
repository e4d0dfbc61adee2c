/*
 * Prints images and PDFs on Windows through System.Drawing's PrintDocument. Both Print overloads
 * choose a path by MIME type, which is taken from the file extension or given by the caller. PDFs
 * go to PrintPdfDocument, which renders each page to a PNG with PDFtoImage while printing.
 * Everything else is decoded into an Image and printed as one page by PrintImage. Both paths
 * select the printer through TryApplyPrinter and scale content with DrawImageCentered; exceptions
 * are logged and reported as false.
 */
using System.Drawing;
using System.Drawing.Printing;
using DalveTro.Interfaces;
using DalveTro.Models;
using DalveTro.Services.AutoPrint;
using Microsoft.Extensions.Logging;
using PDFtoImage;
using Image = System.Drawing.Image;

namespace DalveTro.Platforms.Windows;

public class WinPhotoPrintService : IPhotoPrintService
{
    private readonly ILogger<WinPhotoPrintService> _logger;

    public WinPhotoPrintService(ILogger<WinPhotoPrintService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Always starts with the default-printer placeholder, then adds each name from
    /// PrinterSettings.InstalledPrinters. If the default-status lookup throws for one printer, it
    /// is logged and that printer is added as non-default rather than dropped.
    /// </summary>
    public Task<IReadOnlyList<PrinterInfo>> GetAvailablePrintersAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run<IReadOnlyList<PrinterInfo>>(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            var printers = new List<PrinterInfo> { PrinterInfo.CreateDefaultPrinterOption() };
            foreach (var printerName in PrinterSettings.InstalledPrinters.Cast<string?>())
            {
                cancellationToken.ThrowIfCancellationRequested();

                var isDefault = false;
                try
                {
                    isDefault = new PrinterSettings { PrinterName = printerName }.IsDefaultPrinter;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to determine default printer status for {PrinterName}.", printerName);
                }

                printers.Add(new PrinterInfo(printerName, printerName, null, false, isDefault));
            }

            return printers;
        }, cancellationToken);
    }

    /// <summary>
    /// Rejects blank or missing paths and picks the MIME type from the extension. A PDF is read
    /// fully into memory for PrintPdfDocument; other files are decoded with embedded color
    /// management on and without image-data validation.
    /// </summary>
    public bool Print(string imageFilePath, string? printerName = null, IReadOnlyList<KeyValuePair<string, string>>? jobOptions = null)
    {
        if (string.IsNullOrWhiteSpace(imageFilePath) || !File.Exists(imageFilePath))
        {
            return false;
        }

        try
        {
            var mimeType = ResolveMimeType(imageFilePath);
            var imageFileName = Path.GetFileName(imageFilePath) ?? "Document";

            if (IsPdf(mimeType))
            {
                var pdfBytes = File.ReadAllBytes(imageFilePath);
                return PrintPdfDocument(pdfBytes, imageFileName, printerName);
            }

            // The file stream is declared before the image so it is disposed after it, since GDI+
            // needs the source stream open for the image's lifetime.
            using var fileStream = new FileStream(imageFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var image = Image.FromStream(fileStream, true, false);
            return PrintImage(image, imageFileName, printerName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Windows print submission failed for file {FileName} and printer {PrinterName}.",
                AutoPrintLogSanitizer.FileName(imageFilePath), printerName ?? "SystemDefault");
            return false;
        }
    }

    /// <summary>
    /// Same routing as the file overload, but the caller supplies mimeType; anything not PDF is
    /// decoded as an image, and a null imageFileName becomes "Document" for the job name.
    /// </summary>
    public bool Print(byte[] imageBytes, string mimeType, string? imageFileName = null, string? printerName = null, IReadOnlyList<KeyValuePair<string, string>>? jobOptions = null)
    {
        if (imageBytes == null || imageBytes.Length == 0)
        {
            return false;
        }

        try
        {
            var fileName = imageFileName ?? "Document";

            if (IsPdf(mimeType))
            {
                return PrintPdfDocument(imageBytes, fileName, printerName);
            }

            using var stream = new MemoryStream(imageBytes);
            using var image = Image.FromStream(stream, true, false);
            return PrintImage(image, fileName, printerName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Windows byte print submission failed for file {FileName}, MIME type {MimeType}, and printer {PrinterName}.",
                AutoPrintLogSanitizer.FileName(imageFileName), mimeType, printerName ?? "SystemDefault");
            return false;
        }
    }

    /// <summary>
    /// Prints a PDF page by page, with currentPage shared between two event handlers.
    /// QueryPageSettings sets the orientation for the page about to print, and PrintPage renders
    /// that page at 300 DPI, draws it, advances the counter and sets HasMorePages. Empty or
    /// zero-page input returns false before any job starts.
    /// </summary>
    private bool PrintPdfDocument(byte[] pdfBytes, string documentName, string? printerName)
    {
        try
        {
            if (pdfBytes.Length == 0)
            {
                return false;
            }

            var pageCount = Conversion.GetPageCount(pdfBytes);
            if (pageCount <= 0)
            {
                return false;
            }

            var currentPage = 0;

            using var printDoc = new PrintDocument();
            printDoc.DocumentName = documentName;
            printDoc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            printDoc.OriginAtMargins = false;

            if (!TryApplyPrinter(printDoc, printerName))
            {
                return false;
            }

            // Duplex is set only for multi-page jobs on duplex-capable printers, with the flip
            // edge chosen from the first page's shape: Horizontal when it is wider than tall,
            // Vertical otherwise.
            if (pageCount > 1 && printDoc.PrinterSettings.CanDuplex)
            {
                var firstPageSize = Conversion.GetPageSize(pdfBytes, 0);
                var isLandscape = firstPageSize.Width > firstPageSize.Height;
                printDoc.PrinterSettings.Duplex = isLandscape ? Duplex.Horizontal : Duplex.Vertical;
            }

            // Runs before each PrintPage, so the orientation matches the page currentPage is about
            // to render; for example, an 842x595 page sets Landscape to true.
            printDoc.QueryPageSettings += (_, e) =>
            {
                if (currentPage >= pageCount)
                    return;

                var currentPageSize = Conversion.GetPageSize(pdfBytes, currentPage);
                var isLandscape = currentPageSize.Width > currentPageSize.Height;
                if (e.PageSettings.Landscape != isLandscape)
                {
                    e.PageSettings.Landscape = isLandscape;
                }
            };

            printDoc.PrintPage += (_, e) =>
            {
                // Guard for a PrintPage call after the last page; it simply ends the job.
                if (currentPage >= pageCount)
                {
                    e.HasMorePages = false;
                    return;
                }

                var g = e.Graphics!;
                var renderOptions = new RenderOptions { Dpi = 300 };

                using var pageStream = new MemoryStream();
                Conversion.SavePng(pageStream, pdfBytes, currentPage, options: renderOptions);
                pageStream.Position = 0;

                using var pageImage = Image.FromStream(pageStream, true, false);
                // Marks the bitmap with the 300 DPI render resolution; DrawImageCentered sizes
                // from pixel width and height only.
                if (pageImage is Bitmap bmp)
                {
                    bmp.SetResolution(300, 300);
                }

                DrawImageCentered(g, pageImage, e.MarginBounds);

                currentPage++;
                e.HasMorePages = currentPage < pageCount;
            };

            printDoc.Print();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Windows PDF print submission failed for document {DocumentName} and printer {PrinterName}.",
                AutoPrintLogSanitizer.FileName(documentName), printerName ?? "SystemDefault");
            return false;
        }
    }

    /// <summary>
    /// Prints one page. Each PrintPage call works on a clone so the caller's image is not rotated.
    /// The clone is turned 90 degrees when its orientation differs from the printable area; for
    /// example, a 3000x2000 photo on a portrait 800x1100 area becomes 2000x3000 before scaling.
    /// </summary>
    private bool PrintImage(Image image, string imageFileName, string? printerName)
    {
        try
        {
            using var printDoc = new PrintDocument();
            printDoc.DocumentName = imageFileName;
            printDoc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            printDoc.OriginAtMargins = false;

            if (!TryApplyPrinter(printDoc, printerName))
            {
                return false;
            }

            printDoc.PrintPage += (_, e) =>
            {
                var marginBounds = e.MarginBounds;

                using var imgClone = (Image)image.Clone();
                var isImgLandscape = imgClone.Width > imgClone.Height;
                var isPageLandscape = marginBounds.Width > marginBounds.Height;

                if (isPageLandscape != isImgLandscape)
                {
                    imgClone.RotateFlip(RotateFlipType.Rotate90FlipNone);
                }

                DrawImageCentered(e.Graphics!, imgClone, marginBounds);
                e.HasMorePages = false;
            };

            printDoc.Print();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Windows image print submission failed for document {DocumentName} and printer {PrinterName}.",
                AutoPrintLogSanitizer.FileName(imageFileName), printerName ?? "SystemDefault");
            return false;
        }
    }

    /// <summary>
    /// A blank printerName keeps the PrintDocument's default printer and succeeds. Otherwise the
    /// name is set and must be IsValid; if not, the error is logged and false is returned so no job
    /// is sent.
    /// </summary>
    private bool TryApplyPrinter(PrintDocument printDoc, string? printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return true;
        }

        printDoc.PrinterSettings.PrinterName = printerName;
        if (printDoc.PrinterSettings.IsValid)
        {
            return true;
        }

        _logger.LogError("Printer {PrinterName} is not valid or is not installed.", printerName);
        return false;
    }

    /// <summary>
    /// Fits the image inside bounds, keeping its aspect ratio, and centers it: width is the limit
    /// when the image is relatively wider than bounds, height otherwise. Example: a 3000x2000 image
    /// (aspect 1.5) in an 800x1100 area (aspect about 0.73) gets width 800, height 533, offset 0
    /// across and 283 down. A null Graphics draws nothing.
    /// </summary>
    private static void DrawImageCentered(Graphics? graphics, Image image, Rectangle bounds)
    {
        if (graphics == null)
        {
            return;
        }

        var imgAspect = (float)image.Width / image.Height;
        var boundsAspect = (float)bounds.Width / bounds.Height;

        int scaledWidth, scaledHeight;
        if (imgAspect > boundsAspect)
        {
            scaledWidth = bounds.Width;
            scaledHeight = (int)(bounds.Width / imgAspect);
        }
        else
        {
            scaledHeight = bounds.Height;
            scaledWidth = (int)(bounds.Height * imgAspect);
        }

        var x = bounds.X + (bounds.Width - scaledWidth) / 2;
        var y = bounds.Y + (bounds.Height - scaledHeight) / 2;

        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

        graphics.DrawImage(image, x, y, scaledWidth, scaledHeight);
    }

    private static bool IsPdf(string? mimeType)
    {
        return string.Equals(mimeType, "application/pdf", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps the lower-cased extension to a MIME type; only "application/pdf" changes behavior in
    /// this class, so unknown extensions fall through to image decoding.
    /// </summary>
    private static string ResolveMimeType(string filePath)
    {
        return Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".bmp" => "image/bmp",
            ".gif" => "image/gif",
            ".tiff" or ".tif" => "image/tiff",
            _ => "application/octet-stream"
        };
    }
}
