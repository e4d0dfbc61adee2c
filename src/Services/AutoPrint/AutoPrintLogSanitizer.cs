/*
 * Turns auto-print values into short single-line strings for logs and copies rules into flat log
 * records. Text is the common step that every string goes through. Rules filters a rule list by
 * source and hands each kept rule to Rule, which builds one record using Text and PrinterName.
 */
using DalveTro.ViewModels;

namespace DalveTro.Services.AutoPrint;

internal static class AutoPrintLogSanitizer
{
    private const int MaximumTextLength = 256;

    public static string Text(string? value, string fallback = "(none)")
    {
        // Null, empty and whitespace-only input all become the fallback.
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        // Trimming runs before line breaks are replaced, so inner breaks become spaces: "a\r\nb"
        // becomes "a  b".
        string normalized = value
            .Trim()
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Replace('\t', ' ');

        // Longer text is cut to its first 256 characters.
        return normalized.Length <= MaximumTextLength
            ? normalized
            : normalized[..MaximumTextLength];
    }

    public static string FileName(string? pathOrName)
    {
        if (string.IsNullOrWhiteSpace(pathOrName))
        {
            return "(none)";
        }

        // A path ending in a separator has an empty file name, which Text turns into "(none)".
        return Text(Path.GetFileName(pathOrName));
    }

    public static string PrinterName(PrintPagePackageConfigViewModel? package)
    {
        // A missing package or a blank printer name is logged as "SystemDefault".
        return string.IsNullOrWhiteSpace(package?.SelectedPrinterName)
            ? "SystemDefault"
            : Text(package.SelectedPrinterName);
    }

    public static IReadOnlyList<AutoPrintRuleLogSnapshot> Rules(
        IReadOnlyList<AutoPrintRuleSnapshot> rules,
        AutoPrintRuleSource source)
    {
        // The index is taken before filtering, so each record keeps its 1-based position in the
        // full list. If only the second and third rules match, they are logged as 2 and 3.
        return rules
            .Select((rule, index) => new { Rule = rule, Index = index + 1 })
            .Where(item => item.Rule.Source == source)
            .Select(item => Rule(item.Rule, item.Index))
            .ToList();
    }

    public static AutoPrintRuleLogSnapshot Rule(AutoPrintRuleSnapshot rule, int ruleIndex)
    {
        // A rule with no target package gets a null id, "(none)" as its name, "DefaultPrinter" as
        // its output and "SystemDefault" as its printer.
        return new AutoPrintRuleLogSnapshot
        {
            RuleIndex = ruleIndex,
            Source = rule.Source.ToString(),
            MatchType = rule.MatchType.ToString(),
            MatchText = Text(rule.MatchText),
            TargetPackageId = rule.TargetPackage?.PackageId,
            TargetPackageName = Text(rule.TargetPackage?.PackageName),
            OutputOption = rule.TargetPackage?.SelectedOutputOption?.Value.ToString() ?? "DefaultPrinter",
            PrinterName = PrinterName(rule.TargetPackage),
            OrderInfoOnTwoInchStrip = rule.OrderInfoOnTwoInchStrip,
            OrderStripLayout = rule.OrderStripLayout.ToString()
        };
    }
}

/// <summary>
/// Holds only strings, numbers and a flag copied from a rule, so the log never refers to the live
/// view-model objects.
/// </summary>
internal sealed class AutoPrintRuleLogSnapshot
{
    public int RuleIndex { get; init; }
    public string Source { get; init; } = string.Empty;
    public string MatchType { get; init; } = string.Empty;
    public string MatchText { get; init; } = string.Empty;
    public int? TargetPackageId { get; init; }
    public string TargetPackageName { get; init; } = string.Empty;
    public string OutputOption { get; init; } = string.Empty;
    public string PrinterName { get; init; } = string.Empty;
    public bool OrderInfoOnTwoInchStrip { get; init; }
    public string OrderStripLayout { get; init; } = string.Empty;
}
