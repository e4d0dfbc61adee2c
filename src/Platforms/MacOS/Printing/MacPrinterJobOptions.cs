/*
 * Turns per-printer macOS queue settings into key/value job options, the shape
 * MacPhotoPrintService.Print turns into lp -o arguments. MacPrinterJobOptionsResolver looks up the
 * settings for a printer from a print package and delegates to MacPrinterJobOptions.TryBuild,
 * logging the error when building fails.
 */
using DalveTro.Models;
using DalveTro.Interfaces;
using DalveTro.ViewModels;
using Microsoft.Extensions.Logging;

namespace DalveTro.Platforms.MacOS.Printing;

public static class MacPrinterJobOptions
{
    /// <summary>
    /// Only these keys are read from OtherOptions, in this order; any other entries there are
    /// ignored.
    /// </summary>
    public static readonly IReadOnlyList<string> OtherOptionKeys = new[] { "EPIJ_PSrc", "EPIJ_Size", "EPIJ_Medi", "EPIJ_Bdls" };

    /// <summary>
    /// Null settings or UsePrinterDefaults give an empty list and true. Otherwise a non-blank
    /// PaperSizeCode becomes PageSize and a non-blank PaperTypeCode becomes MediaType, then each
    /// listed extra key marked Include adds its ChoiceCode. For example, PaperSizeCode "A4" plus an
    /// included EPIJ_Medi with choice "X" gives [PageSize=A4, EPIJ_Medi=X].
    /// </summary>
    public static bool TryBuild(MacPrinterQueueSettings? settings, out IReadOnlyList<KeyValuePair<string, string>> options, out string? error)
    {
        error = null;
        if (settings is null || settings.UsePrinterDefaults)
        {
            options = [];
            return true;
        }

        var result = new List<KeyValuePair<string, string>>();
        if (!string.IsNullOrWhiteSpace(settings.PaperSizeCode))
        {
            result.Add(new KeyValuePair<string, string>("PageSize", settings.PaperSizeCode!));
        }

        if (!string.IsNullOrWhiteSpace(settings.PaperTypeCode))
        {
            result.Add(new KeyValuePair<string, string>("MediaType", settings.PaperTypeCode!));
        }

        if (settings.OtherOptions is not null)
        {
            foreach (var key in OtherOptionKeys)
            {
                if (settings.OtherOptions.TryGetValue(key, out var selection) && selection?.Include == true)
                {
                    if (string.IsNullOrWhiteSpace(selection.ChoiceCode))
                    {
                        // An included option without a choice fails the whole build, returning no
                        // options instead of a partial list.
                        options = Array.Empty<KeyValuePair<string, string>>();
                        error = $"Included printer option '{key}' has no selected value.";
                        return false;
                    }

                    result.Add(new KeyValuePair<string, string>(key, selection.ChoiceCode!));
                }
            }
        }

        options = result;
        return true;
    }
}

public sealed class MacPrinterJobOptionsResolver : IPrinterJobOptionsResolver
{
    private readonly Microsoft.Extensions.Logging.ILogger<MacPrinterJobOptionsResolver> _logger;

    public MacPrinterJobOptionsResolver(Microsoft.Extensions.Logging.ILogger<MacPrinterJobOptionsResolver> logger) => _logger = logger;

    public bool TryResolve(PrintPagePackageConfigViewModel package, string? printerName, out IReadOnlyList<KeyValuePair<string, string>> options)
    {
        var settings = package.GetPrinterSettings(printerName);
        if (MacPrinterJobOptions.TryBuild(settings, out options, out var error))
        {
            return true;
        }

        _logger.LogError("Cannot print to {PrinterName}: {PrinterSettingsError}", printerName ?? "SystemDefault", error);
        return false;
    }
}
