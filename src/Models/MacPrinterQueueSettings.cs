/*
 * Print settings for one macOS printer queue: whether to keep the printer's own defaults, raw CUPS
 * choice codes for paper size and type, and further options keyed by name. Clone returns a copy
 * whose option dictionary and option entries are new objects, so editing the copy does not change
 * the source.
 */
namespace DalveTro.Models;

public sealed class MacPrinterQueueSettings
{
    public int SchemaVersion { get; set; } = 1;
    public bool UsePrinterDefaults { get; set; } = true;

    /// <summary>Raw CUPS PPD ChoiceCode for media size (e.g. "Custom.6.05x8in_6.05x8in").</summary>
    public string? PaperSizeCode { get; set; }

    /// <summary>Raw CUPS PPD ChoiceCode for paper type (e.g. "4XLUSTRE_SUPER_GLOSS").</summary>
    public string? PaperTypeCode { get; set; }
    /// <summary>
    /// Option keys compare case-sensitively. The clone's dictionary is created by this same
    /// initializer, so it keeps that comparer.
    /// </summary>
    public Dictionary<string, MacPrinterOptionSelection> OtherOptions { get; set; } =
        new(StringComparer.Ordinal);

    public MacPrinterQueueSettings Clone()
    {
        MacPrinterQueueSettings result = new()
        {
            SchemaVersion = SchemaVersion,
            UsePrinterDefaults = UsePrinterDefaults,
            PaperSizeCode = PaperSizeCode,
            PaperTypeCode = PaperTypeCode
        };

        // A setter or deserializer may have stored null here; the copy then keeps its own empty
        // dictionary.
        if (OtherOptions != null)
        {
            foreach ((string key, MacPrinterOptionSelection value) in OtherOptions)
            {
                // A null entry becomes a fresh selection with Include false and no ChoiceCode, so
                // the copy never holds null values.
                result.OtherOptions[key] = value?.Clone() ?? new MacPrinterOptionSelection();
            }
        }

        return result;
    }
}
