using DalveTro.ViewModels;

namespace DalveTro.Services.AutoPrint
{
    /// <summary>A new file in a hot folder and the package its rule prints to.</summary>
    public sealed class HotFolderAutoPrintFileProcessRequest
    {
        public required string FilePath { get; init; }

        public required PrintPagePackageConfigViewModel TargetPackage { get; init; }
    }

    public sealed class HotFolderAutoPrintFileProcessResult
    {
        public required string FilePath { get; init; }

        public required bool Success { get; init; }

        /// <summary>"Printed", "Skipped" (not a printable file, or gone) or "Failed".</summary>
        public required string Status { get; init; }

        public string? FailureReason { get; init; }
    }
}
