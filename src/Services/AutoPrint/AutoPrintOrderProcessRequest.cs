using DalveTro.Models;

namespace DalveTro.Services.AutoPrint
{
    /// <summary>
    /// Inputs for automatically processing one GF order against a snapshot of the print rules.
    /// </summary>
    public sealed class AutoPrintOrderProcessRequest
    {
        public required Order OrderToProcess { get; init; }

        /// <summary>"gf:&lt;MainEventID&gt;:&lt;InvoiceNumber&gt;".</summary>
        public required string OrderKey { get; init; }

        public required IReadOnlyList<AutoPrintRuleSnapshot> Rules { get; init; }

        /// <summary>Optional; when null, no progress is reported.</summary>
        public Func<AutoPrintOrderProgress, Task>? ReportProgressAsync { get; init; }
    }

    /// <summary>Outcome of one GF order; the flags tell the caller whether to retry or mark it processed.</summary>
    public sealed class AutoPrintOrderProcessResult
    {
        public required string OrderKey { get; init; }

        public required string OrderIdentifier { get; init; }

        public required bool Success { get; init; }

        public required bool ShouldRetry { get; init; }

        public required bool ShouldMarkProcessed { get; init; }

        public required string Status { get; init; }

        public string? FailureReason { get; init; }

        public int PrintedCount { get; init; }
    }

}
