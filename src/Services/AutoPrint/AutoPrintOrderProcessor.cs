/*
 * Prints one order's rule-matched packages and returns an AutoPrintOrderProcessResult whose
 * Success, ShouldRetry and ShouldMarkProcessed flags tell the caller what to do next. ProcessAsync
 * pairs packages with rules, downloads each image that has a path into a temp folder, and sends it
 * through the rule's target package once per copy via AutoPrintPackageOutput.Send. Along the way
 * it reports Downloading, Printing and Printed through the request's optional callback. The first
 * failed download or print ends processing. The fulfilment update runs only after every print has
 * succeeded.
 */
using DalveTro.Clients;
using DalveTro.ImageProcessing;
using DalveTro.Interfaces;
using DalveTro.Models;
using DalveTro.ViewModels;
using Microsoft.Extensions.Logging;

namespace DalveTro.Services.AutoPrint;

/// <summary>
/// Prints one GF order: every package whose name matches a Glossy Finish rule prints its images
/// (from the hi-res bucket) Quantity times through the rule's package; then the order is marked
/// fulfilled. A failed download asks for a retry; a failed print marks the order processed as
/// Failed (it can be replayed); an order no rule matches is Skipped.
/// </summary>
public sealed class AutoPrintOrderProcessor(
    GFApiClient gfApiClient,
    S3Helper s3Helper,
    IPhotoPrintService printService,
    IPrinterJobOptionsResolver optionsResolver,
    ILogger<AutoPrintOrderProcessor> logger,
    IPhotoPreviewService? previewService = null) : IAutoPrintOrderProcessor
{
    public async Task<AutoPrintOrderProcessResult> ProcessAsync(AutoPrintOrderProcessRequest request, CancellationToken cancellationToken)
    {
        var order = request.OrderToProcess;
        // Uses the invoice number when present, otherwise the numeric order id; the value appears
        // in results and in the temp path.
        var identifier = order.InvoiceNumber ?? order.OrderId.ToString();
        // Every return builds its result here, so OrderKey and the identifier are always filled
        // in.
        AutoPrintOrderProcessResult Result(bool success, bool retry, bool markProcessed, string status, string? reason = null, int printed = 0) => new()
        {
            OrderKey = request.OrderKey, OrderIdentifier = identifier, Success = success, ShouldRetry = retry,
            ShouldMarkProcessed = markProcessed, Status = status, FailureReason = reason, PrintedCount = printed
        };

        // Packages that no rule from the AlroVik source matches are dropped; a null Packages list
        // counts as empty.
        var work = (order.Packages ?? [])
            .Select(package => (Package: package, Rule: AutoPrintRuleSnapshot.FindMatch(request.Rules, AutoPrintRuleSource.AlroVik, package.Name)))
            .Where(item => item.Rule is not null)
            .ToList();
        // Skipped orders are still marked processed and are not retried.
        if (work.Count == 0)
            return Result(false, false, true, "Skipped", "No package rule matches this order.");

        var printed = 0;
        try
        {
            foreach (var (package, rule) in work)
            {
                // A Quantity of 0 or less still prints one copy.
                var copies = Math.Max(1, package.Quantity);
                // Images without a path are skipped with no progress report.
                foreach (var image in (package.Images ?? []).Where(i => !string.IsNullOrWhiteSpace(i.ImagePath)))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await Report(request, "Downloading", image.ImageName);
                    // Each path part goes through Safe, so a name containing a slash stays a
                    // single file inside temp/gf/event/order.
                    var localPath = Path.Combine(Global.AutoPrintTempDir, "gf", Safe(order.MainEventID), Safe(identifier),
                        Safe(image.ImageName ?? Path.GetFileName(image.ImagePath)));
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
                        // The image path names the thumbnail; the hi-res photo has "HiRes" in its place, as Get Orders takes it.
                        await s3Helper.DownloadAsync(localPath, Global.HiResAwsBucket, image.ImagePath!.Replace("Thumbs", "HiRes"));
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        logger.LogWarning(ex, "Auto print {OrderKey}: download of {ImageName} failed.", request.OrderKey, AutoPrintLogSanitizer.FileName(image.ImageName));
                        // A failed download asks for a retry and does not mark the order
                        // processed; printed counts the copies already sent for earlier images.
                        return Result(false, true, false, "Failed", $"Download of {image.ImageName} failed: {ex.Message}", printed);
                    }

                    // Each copy is a separate Send, and the first failure ends the order with the
                    // count printed so far.
                    for (var copy = 1; copy <= copies; copy++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        await Report(request, "Printing", $"{image.ImageName} ({copy} of {copies})");
                        var (text, slip) = StripContent(order, package, image, rule!, copy, copies);
                        // Send runs on the thread pool; the token only stops the task from
                        // starting, not a Send already in progress.
                        var ok = await Task.Run(() => AutoPrintPackageOutput.Send(localPath, rule!.TargetPackage!, text, slip,
                            printService, optionsResolver, previewService, logger), cancellationToken);
                        if (!ok)
                            return Result(false, false, true, "Failed", $"Printing {image.ImageName} through {rule!.TargetPackage!.PackageName} failed.", printed);
                        printed++;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation, whether from a token check or from Task.Run, marks the order processed
            // with the cancelled status instead of retrying it.
            return Result(false, false, true, AutoPrintOrderStatusRow.CancelledStatus, null, printed);
        }
        catch (Exception ex)
        {
            // Any other error while downloading or printing marks the order Failed and processed,
            // with the exception message as the reason.
            logger.LogError(ex, "Auto print {OrderKey}: printing failed.", request.OrderKey);
            return Result(false, false, true, "Failed", ex.Message, printed);
        }

        await Report(request, "Printed", null);
        try
        {
            await gfApiClient.UpdateOrderFulfillmentStatus(order.MainEventID ?? string.Empty, order.InvoiceNumber ?? string.Empty, 1);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Auto print {OrderKey}: printed, but the fulfilment update failed.", request.OrderKey);
            // The prints stand, so a failed fulfilment update still counts as success without a
            // retry; the reason carries the error.
            return Result(true, false, true, "Printed", $"Fulfilment update failed: {ex.Message}", printed);
        }

        return Result(true, false, true, "Printed", null, printed);
    }

    private static (string? Text, OrderStripContent? Slip) StripContent(Order order, Package package, Image image, AutoPrintRuleSnapshot rule, int copy, int copies)
    {
        // Returns no strip content unless the rule asks for order info on the two-inch strip.
        if (!rule.OrderInfoOnTwoInchStrip) return (null, null);
        var customer = $"{order.FirstName} {order.LastName}".Trim();
        // Minimal layout is a single text line: invoice 1001 with an empty customer name gives
        // "#1001" after trimming.
        if (rule.OrderStripLayout == OrderStripLayout.Minimal)
            return ($"#{order.InvoiceNumber} {customer}".Trim(), null);

        // Otherwise builds a full slip whose copy label reads, for example, "2 of 3";
        // OtherPackages lists the names of the order's other packages, compared by reference.
        return (null, new OrderStripContent
        {
            EventName = order.MainEventName ?? string.Empty,
            OrderDate = order.TransactionDate?.ToString("yyyy-MM-dd") ?? string.Empty,
            CustomerName = customer,
            Phone = order.Phone ?? string.Empty,
            OrderNumber = order.InvoiceNumber ?? string.Empty,
            CopyLabel = $"{copy} of {copies}",
            PackageName = package.Name ?? string.Empty,
            PackageQuantity = package.Quantity.ToString(),
            PhotoCode = Path.GetFileNameWithoutExtension(image.ImageName) ?? string.Empty,
            PhotoTag = package.PlayerName ?? string.Empty,
            OtherPackages = string.Join(", ", (order.Packages ?? []).Where(p => p != package).Select(p => p.Name)),
            QrText = order.InvoiceNumber ?? string.Empty,
            IsShip = order.IsShip
        });
    }

    /// <summary>
    /// With no callback set, returns a completed task so callers can always await it.
    /// </summary>
    private static Task Report(AutoPrintOrderProcessRequest request, string status, string? detail) =>
        request.ReportProgressAsync?.Invoke(new AutoPrintOrderProgress(request.OrderKey, status, detail)) ?? Task.CompletedTask;

    /// <summary>
    /// Blank names become "_", and each invalid file-name character becomes "_", so "a/b.jpg" gives
    /// "a_b.jpg".
    /// </summary>
    private static string Safe(string? name)
    {
        var value = string.IsNullOrWhiteSpace(name) ? "_" : name;
        return string.Concat(value.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
    }
}
