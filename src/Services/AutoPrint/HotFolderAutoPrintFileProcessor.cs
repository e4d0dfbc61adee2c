/*
 * Decides whether one hot-folder file is printed and reports the outcome as a result object rather
 * than throwing. Files with other extensions, files no longer on disk and disabled packages come
 * back as "Skipped". Otherwise the file is sent through AutoPrintPackageOutput.Send on a worker
 * thread with the request's package, and any exception except cancellation becomes a "Failed"
 * result that carries the exception message.
 */
using DalveTro.Interfaces;
using Microsoft.Extensions.Logging;

namespace DalveTro.Services.AutoPrint;

/// <summary>Prints one new hot-folder file (JPEG or PDF) through its rule's package.</summary>
public sealed class HotFolderAutoPrintFileProcessor(
    IPhotoPrintService printService,
    IPrinterJobOptionsResolver optionsResolver,
    ILogger<HotFolderAutoPrintFileProcessor> logger,
    IPhotoPreviewService? previewService = null) : IHotFolderAutoPrintFileProcessor
{
    /// <summary>
    /// The hot-folder watcher reads this list too, to filter its events. Comparisons against it
    /// ignore case, so ".JPG" matches.
    /// </summary>
    internal static readonly string[] PrintableExtensions = [".jpg", ".jpeg", ".pdf"];

    public async Task<HotFolderAutoPrintFileProcessResult> ProcessAsync(HotFolderAutoPrintFileProcessRequest request, CancellationToken cancellationToken)
    {
        var path = request.FilePath;
        if (!PrintableExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase) || !File.Exists(path))
            return Result(path, false, "Skipped", "Not a JPEG or PDF file, or the file is gone.");
        if (!request.TargetPackage.IsEnabled)
            return Result(path, false, "Skipped", $"Package {request.TargetPackage.PackageName} is disabled.");

        // Cancellation here reaches the caller as OperationCanceledException, which the catch
        // filter below lets through.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // Send is synchronous, so Task.Run keeps it off the caller's thread. No strip text is
            // passed for hot-folder files.
            var printed = await Task.Run(() => AutoPrintPackageOutput.Send(path, request.TargetPackage, null, null,
                printService, optionsResolver, previewService, logger), cancellationToken);
            logger.LogInformation("Hot folder file {FileName} to package {PackageName}: {Outcome}", AutoPrintLogSanitizer.FileName(path),
                AutoPrintLogSanitizer.Text(request.TargetPackage.PackageName), printed ? "printed" : "failed");
            // A false return from Send and a thrown exception both end as "Failed"; only the
            // exception case has a specific reason.
            return printed ? Result(path, true, "Printed") : Result(path, false, "Failed", "The package output failed.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "Hot folder file {FileName} failed.", AutoPrintLogSanitizer.FileName(path));
            return Result(path, false, "Failed", ex.Message);
        }
    }

    private static HotFolderAutoPrintFileProcessResult Result(string path, bool success, string status, string? reason = null) =>
        new() { FilePath = path, Success = success, Status = status, FailureReason = reason };
}
