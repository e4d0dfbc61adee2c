/*
 * Defines the input and output for processing one Templified print order. The request carries the
 * order, its key, the rule snapshots and an optional progress callback. The result carries a
 * status and flags telling the caller whether to retry, mark the order processed or acknowledge
 * success, plus a failure reason and a downloaded file path when they are set.
 */
using System.Net.Sockets;
using DalveTro;
using DalveTro.Models;
using DalveTro.Models.Templified;
using DalveTro.ViewModels;
using Serilog;
using Polly;
using Polly.CircuitBreaker;
using Polly.Retry;

namespace DalveTro.Services.AutoPrint
{
    public sealed class TemplifiedAutoPrintOrderProcessRequest
    {
        public required TemplifiedPrintOrder OrderToProcess { get; init; }

        public required string OrderKey { get; init; }

        public required IReadOnlyList<AutoPrintRuleSnapshot> Rules { get; init; }

        public Func<AutoPrintOrderProgress, Task>? ReportProgressAsync { get; init; }
    }

    public sealed class TemplifiedAutoPrintOrderProcessResult
    {
        public required string OrderKey { get; init; }

        public required string OrderIdentifier { get; init; }

        public required bool Success { get; init; }

        public required bool ShouldRetry { get; init; }

        public required bool ShouldMarkProcessed { get; init; }

        public required string Status { get; init; }

        public required bool ShouldAckSuccess { get; init; }

        public string? FailureReason { get; init; }

        public string? DownloadedFilePath { get; init; }
    }
}
