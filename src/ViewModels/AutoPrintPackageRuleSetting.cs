using DalveTro.Services;

namespace DalveTro.ViewModels;

/// <summary>
/// Carries one persisted package match-rule selection from the settings step into auto-print runtime logic.
/// </summary>
public class AutoPrintPackageRuleSetting
{
    public int PackageId { get; set; }

    public MatchType MatchType { get; set; }

    public string MatchText { get; set; } = string.Empty;

    public bool IsGlossyFinishSource { get; set; }

    public bool IsTemplifiedSource { get; set; }

    /// <summary>
    /// These nullable label settings stay null unless assigned, unlike MatchText, which starts
    /// empty.
    /// </summary>
    public bool? OrderInfoOnTwoInchStrip { get; set; }

    public OrderStripLayout? OrderStripLayout { get; set; }

    public bool? AddOrderNumberToPrint { get; set; }

    public int? OrderTextFontSize { get; set; }

    public string? OrderTextColorHex { get; set; }

    public string? OrderTextPlacement { get; set; }
}
