/*
 * Builds Avalonia bitmaps for previews. A PDF's first page is rendered to PNG through PDFtoImage
 * with a white background, scaled so its longer side equals a given maximum dimension. A missing
 * file, an empty file, a PDF with no pages or a rendering failure falls back to a bundled PDF
 * icon. Other files are loaded directly as photos for hover previews, giving null when that fails.
 */
using System.Drawing;
using Avalonia.Media.Imaging;
using Bitmap = Avalonia.Media.Imaging.Bitmap;
using Avalonia.Platform;
using PDFtoImage;
using Serilog;
using SkiaSharp;

namespace DalveTro.Helpers;

internal static class PdfPreviewHelper
{
    public const int ThumbnailMaxDimension = 256;
    public const int HoverPreviewMaxDimension = 1200;

    public static bool IsPdf(string filePath)
    {
        return string.Equals(Path.GetExtension(filePath), ".pdf", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The hover preview of a photo or PDF; null when the photo can't be read.</summary>
    public static Bitmap? CreateHoverPreview(string filePath)
    {
        // PDFs never yield null here: any rendering problem ends in the placeholder icon, unlike
        // photos.
        if (IsPdf(filePath)) return CreateFirstPagePreviewOrPlaceholder(filePath, HoverPreviewMaxDimension);
        try { return new Bitmap(filePath); }
        catch { return null; }
    }

    public static Bitmap CreateFirstPagePreviewOrPlaceholder(string filePath, int maxDimension)
    {
        try
        {
            // A null result means the file is missing, empty or has no pages; an exception means
            // rendering failed and is logged; both paths end with the placeholder.
            var preview = TryCreateFirstPagePreview(filePath, maxDimension);
            if (preview is not null)
            {
                return preview;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Unable to render PDF preview for {FilePath}", filePath);
        }

        return LoadPdfPlaceholder();
    }

    private static Bitmap? TryCreateFirstPagePreview(string filePath, int maxDimension)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return null;
        }

        var pdfBytes = File.ReadAllBytes(filePath);
        if (pdfBytes.Length == 0)
        {
            return null;
        }

        var pageCount = Conversion.GetPageCount(pdfBytes);
        if (pageCount <= 0)
        {
            return null;
        }

        // Render the first page only, preserving its aspect ratio.
        var pageSize = Conversion.GetPageSize(pdfBytes, Index.FromStart(0));
        // Square pages count as landscape. Only the longer side is fixed at maxDimension and the
        // other follows from the aspect ratio, so a 600×800 portrait page with maxDimension 256
        // gets height 256 and a width of about 192.
        var isLandscape = pageSize.Width >= pageSize.Height;

        var options = new RenderOptions
        {
            Width = isLandscape ? maxDimension : null,
            Height = isLandscape ? null : maxDimension,
            WithAspectRatio = true,
            BackgroundColor = SKColors.White
        };

        using var pngStream = new MemoryStream();
        Conversion.SavePng(pngStream, pdfBytes, Index.FromStart(0), options: options);
        pngStream.Position = 0;

        // The rendered PNG bytes are copied into a fresh stream so the Bitmap decodes them from
        // the start.
        using var bitmapStream = new MemoryStream(pngStream.ToArray());
        return new Bitmap(bitmapStream);
    }

    private static Bitmap LoadPdfPlaceholder()
    {
        using var stream = AssetLoader.Open(new Uri("avares://DalveTro/Assets/Images/pdf_file_icon.png"));
        using var memoryStream = new MemoryStream();
        stream.CopyTo(memoryStream);
        memoryStream.Position = 0;
        return new Bitmap(memoryStream);
    }
}
