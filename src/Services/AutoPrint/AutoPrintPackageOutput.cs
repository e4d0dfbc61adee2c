/*
 * Sends one file to its package's output: it checks that the file exists, decides whether it needs
 * composing, then branches on the output option. Composing builds a SkiaImageBuilder that Compose
 * hands to the caller, who disposes it with using. A folder gets a JPEG or a plain copy, the
 * preview app gets a temporary PNG, and the printer gets the file's path or PNG bytes. Exceptions
 * from these steps are not caught here.
 */
using DalveTro.Helpers;
using DalveTro.ImageProcessing;
using DalveTro.Interfaces;
using DalveTro.ViewModels;
using Microsoft.Extensions.Logging;

namespace DalveTro.Services.AutoPrint;

/// <summary>
/// Sends one file through a print package's output, as on-site printing does: a copy in the
/// destination folder, the preview app, or the package's printer with its resolved job options.
/// A watermark or 2" strip composes the picture first (PDFs go as they are).
/// </summary>
internal static class AutoPrintPackageOutput
{
    /// <summary>The strip's size: a 4x6 photo grows by 2" on its long side.</summary>
    internal const float PhotoShortInches = 4f, PhotoLongInches = 6f, StripInches = 2f;

    /// <param name="stripText">Text for the strip; null uses the package's file-name option.</param>
    /// <param name="orderSlip">When set, the strip carries this order slip instead of text.</param>
    public static bool Send(string filePath, PrintPagePackageConfigViewModel package, string? stripText, OrderStripContent? orderSlip,
        IPhotoPrintService printService, IPrinterJobOptionsResolver optionsResolver, IPhotoPreviewService? previewService, ILogger logger)
    {
        var fileInfo = new FileInfo(filePath);
        // A missing file gives false before any output is tried.
        if (!fileInfo.Exists) return false;

        // A PDF is never composed, even with a watermark or strip enabled; for any other file,
        // either option forces composing.
        var compose = !PdfPreviewHelper.IsPdf(fileInfo.FullName) && (package.IsWatermarkEnabled || package.AddAditionalStrip);
        // With no output option selected, the package prints. An unknown value reaches default and
        // gives false.
        switch (package.SelectedOutputOption?.Value ?? OutputOption.DefaultPrinter)
        {
            case OutputOption.Folder:
            {
                if (string.IsNullOrWhiteSpace(package.DestinationPath)) return false;
                Directory.CreateDirectory(package.DestinationPath);
                // A composed result is saved as JPEG, so its name takes .jpg (A.png becomes
                // A.jpg). A plain copy keeps its own name.
                var target = AutoPrintFileNameHelper.GetNextFileName(Path.Combine(package.DestinationPath,
                    compose ? Path.ChangeExtension(fileInfo.Name, ".jpg") : fileInfo.Name));
                if (!compose)
                {
                    // This overload does not overwrite, so an existing target throws an
                    // IOException out of Send.
                    File.Copy(fileInfo.FullName, target);
                    return true;
                }

                using var builder = Compose(fileInfo, package, stripText, orderSlip);
                builder.SaveAsJpeg(target);
                return true;
            }
            case OutputOption.DefaultPreviewApp:
            {
                // Without a preview service this output cannot run.
                if (previewService is null) return false;
                if (!compose) return previewService.OpenPreview(fileInfo.FullName);
                Directory.CreateDirectory(Global.AutoPrintTempDir);
                // A GUID suffix gives each preview its own file: A.jpg becomes A_ followed by 32
                // hex digits and .png.
                var previewPath = Path.Combine(Global.AutoPrintTempDir, $"{Path.GetFileNameWithoutExtension(fileInfo.Name)}_{Guid.NewGuid():N}.png");
                // The builder is disposed before the preview opens. The temporary PNG is not
                // deleted here.
                using (var builder = Compose(fileInfo, package, stripText, orderSlip))
                    File.WriteAllBytes(previewPath, builder.ToPngBytes());
                return previewService.OpenPreview(previewPath);
            }
            case OutputOption.DefaultPrinter:
            {
                // A blank name becomes null, the value PrinterInfo uses for the system default
                // printer.
                var printerName = string.IsNullOrWhiteSpace(package.SelectedPrinterName) ? null : package.SelectedPrinterName;
                if (!optionsResolver.TryResolve(package, printerName, out var options))
                {
                    logger.LogError("Auto print: printer options for package {PackageName} did not resolve.", AutoPrintLogSanitizer.Text(package.PackageName));
                    return false;
                }

                // A composed picture prints as PNG bytes, with the original file name as the
                // document name.
                if (!compose) return printService.Print(fileInfo.FullName, printerName, options);
                using var builder = Compose(fileInfo, package, stripText, orderSlip);
                return printService.Print(builder.ToPngBytes(), "image/png", fileInfo.Name, printerName, options);
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// If any step throws, the builder is disposed and the exception rethrown.
    /// </summary>
    private static SkiaImageBuilder Compose(FileInfo fileInfo, PrintPagePackageConfigViewModel package, string? stripText, OrderStripContent? orderSlip)
    {
        var builder = new SkiaImageBuilder(fileInfo.FullName);
        try
        {
            if (package.IsWatermarkEnabled) builder.AddWatermark(package.WatermarkFilePath);
            if (!package.AddAditionalStrip) return builder;

            builder.AddStrip(PhotoShortInches, PhotoLongInches, StripInches);
            // An order slip replaces any text or graphic, whatever the file-name option.
            if (orderSlip is not null) return builder.AddOrderSlipToStrip(orderSlip);

            var option = package.SelectedFileNameOption?.Value ?? FileNameOption.NoText;
            // stripText wins. Otherwise AddPathAndFileName uses the full path and the other
            // options use the bare name, so C:\Out\A.jpg gives A.jpg.
            var text = stripText ?? (option == FileNameOption.AddPathAndFileName ? fileInfo.FullName : fileInfo.Name);
            switch (option)
            {
                case FileNameOption.AddFileName:
                case FileNameOption.AddPathAndFileName:
                    builder.AddTextToStrip(text);
                    break;
                case FileNameOption.GraphicsOnly:
                    builder.AddGraphicToStrip(package.GraphicsFilePath);
                    break;
                case FileNameOption.GraphicsAndFileName:
                    builder.AddGraphicToStrip(package.GraphicsFilePath);
                    builder.AddTextToStrip(text, autoSizeFont: false, location: StripTextLocation.End);
                    break;
                default:
                    // Under NoText, only an explicit stripText is written, never the file name.
                    if (stripText is not null) builder.AddTextToStrip(stripText);
                    break;
            }

            return builder;
        }
        catch
        {
            builder.Dispose();
            throw;
        }
    }
}
