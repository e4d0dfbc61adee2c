/*
 * Turns one queued Templified order into a result whose flags tell the caller whether to retry,
 * mark the order processed and acknowledge success. The order's package name selects a rule from
 * the request's rule list. The image is downloaded to a per-order path under the auto-print temp
 * folder through a shared retry pipeline, then printed one copy at a time through the rule's
 * target package. Progress goes through the request's optional callback. ShouldRetry is set only
 * by a download error or a download timeout; every other outcome marks the order processed.
 */
using DalveTro.Clients;
using DalveTro.Interfaces;
using DalveTro.ViewModels;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;

namespace DalveTro.Services.AutoPrint;

/// <summary>
/// Prints one Templified print order: its package name picks the first matching Templified rule,
/// the picture is downloaded (three tries) into the auto-print temp folder and printed Quantity
/// times through the rule's package. The result tells the caller what to acknowledge: success
/// after a print, failure after a failed print; a failed download asks for a retry instead.
/// </summary>
public sealed class TemplifiedAutoPrintOrderProcessor(
    DownloadClient downloadClient,
    IPhotoPrintService printService,
    IPrinterJobOptionsResolver optionsResolver,
    ILogger<TemplifiedAutoPrintOrderProcessor> logger,
    IPhotoPreviewService? previewService = null) : ITemplifiedAutoPrintOrderProcessor
{
    /// <summary>
    /// One first try plus MaxRetryAttempts = 2, 500 ms apart, and only for HttpRequestException and
    /// IOException. The pipeline is static, so every order shares it.
    /// </summary>
    private static readonly ResiliencePipeline DownloadRetry = new ResiliencePipelineBuilder()
        .AddRetry(new RetryStrategyOptions
        {
            ShouldHandle = new PredicateBuilder().Handle<HttpRequestException>().Handle<IOException>(),
            MaxRetryAttempts = 2,
            Delay = TimeSpan.FromMilliseconds(500)
        })
        .Build();

    public async Task<TemplifiedAutoPrintOrderProcessResult> ProcessAsync(TemplifiedAutoPrintOrderProcessRequest request, CancellationToken cancellationToken)
    {
        var order = request.OrderToProcess;
        // The order number is preferred; an order without one is identified by its PrintId in the
        // strip text and in the result.
        var identifier = string.IsNullOrWhiteSpace(order.OrderNumber) ? order.PrintId : order.OrderNumber!;
        // ShouldAckSuccess always mirrors success, so only the final "Printed" result asks for a
        // success acknowledgment.
        TemplifiedAutoPrintOrderProcessResult Result(bool success, bool retry, bool markProcessed, string status, string? reason = null, string? file = null) => new()
        {
            OrderKey = request.OrderKey, OrderIdentifier = identifier, Success = success, ShouldRetry = retry,
            ShouldMarkProcessed = markProcessed, Status = status, ShouldAckSuccess = success, FailureReason = reason, DownloadedFilePath = file
        };

        var rule = AutoPrintRuleSnapshot.FindMatch(request.Rules, AutoPrintRuleSource.Templified, order.PackageName);
        if (rule is null)
            return Result(false, false, true, "Skipped", $"No package rule matches '{order.PackageName}'.");
        if (string.IsNullOrWhiteSpace(order.ImageUrl))
            return Result(false, false, true, "Failed", "The order has no image.");

        // Without a FileName, the name comes from the URL with its query string cut off: a URL
        // ending in pic.jpg?sig=1 gives pic.jpg.
        var fileName = string.IsNullOrWhiteSpace(order.FileName) ? Path.GetFileName(order.ImageUrl.Split('?')[0]) : order.FileName;
        // The PrintId keeps only letters and digits and prefixes the name, so PrintId "A-12/3"
        // with "pic.jpg" becomes "A123_pic.jpg" in the tpl subfolder. Path.GetFileName drops any
        // folder part of FileName.
        var localPath = Path.Combine(Global.AutoPrintTempDir, "tpl", $"{string.Concat(order.PrintId.Where(char.IsLetterOrDigit))}_{Path.GetFileName(fileName)}");
        try
        {
            await Report(request, "Downloading");
            await DownloadRetry.ExecuteAsync(async token => await downloadClient.DownloadFileAsync(order.ImageUrl, localPath, cancellationToken: token), cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                   || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)) // a timeout
        {
            logger.LogWarning(ex, "Auto print {OrderKey}: the image download failed.", request.OrderKey);
            // A timeout shows up as OperationCanceledException while the caller's token is still
            // live. Like HTTP and IO errors, it leaves the order unmarked so it can be retried.
            return Result(false, true, false, "Failed", $"Download failed: {ex.Message}");
        }
        catch (OperationCanceledException)
        {
            // A real cancellation marks the order processed, with no retry and no reason.
            return Result(false, false, true, AutoPrintOrderStatusRow.CancelledStatus);
        }

        try
        {
            // A Quantity of zero or less still prints one copy.
            var copies = Math.Max(1, order.Quantity);
            for (var copy = 1; copy <= copies; copy++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Report(request, "Printing", $"{copy} of {copies}");
                // Trim removes the trailing space when CustomerName is empty, so "#1042 " becomes
                // "#1042".
                var text = rule.OrderInfoOnTwoInchStrip ? $"#{identifier} {order.CustomerName}".Trim() : null;
                var ok = await Task.Run(() => AutoPrintPackageOutput.Send(localPath, rule.TargetPackage!, text, null,
                    printService, optionsResolver, previewService, logger), cancellationToken);
                // The first failed copy ends the loop. The result does not say how many copies
                // were already printed, but it still carries the downloaded path.
                if (!ok)
                    return Result(false, false, true, "Failed", $"Printing through {rule.TargetPackage!.PackageName} failed.", localPath);
            }
        }
        catch (OperationCanceledException)
        {
            return Result(false, false, true, AutoPrintOrderStatusRow.CancelledStatus, null, localPath);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Auto print {OrderKey}: printing failed.", request.OrderKey);
            return Result(false, false, true, "Failed", ex.Message, localPath);
        }

        await Report(request, "Printed");
        return Result(true, false, true, "Printed", null, localPath);
    }

    /// <summary>
    /// A request without a progress callback gets a completed task, so the awaits above need no
    /// null checks.
    /// </summary>
    private static Task Report(TemplifiedAutoPrintOrderProcessRequest request, string status, string? detail = null) =>
        request.ReportProgressAsync?.Invoke(new AutoPrintOrderProgress(request.OrderKey, status, detail)) ?? Task.CompletedTask;
}
