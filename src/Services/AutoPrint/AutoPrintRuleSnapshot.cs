using DalveTro.ViewModels;
using MatchType = DalveTro.ViewModels.MatchType;

namespace DalveTro.Services.AutoPrint;

/// <summary>
/// One package rule for one source, frozen when a run starts: an order package whose name matches
/// (MatchType, MatchText) prints through TargetPackage.
/// </summary>
public sealed class AutoPrintRuleSnapshot
{
    public required AutoPrintRuleSource Source { get; init; }
    public required MatchType MatchType { get; init; }
    public string MatchText { get; init; } = string.Empty;
    public PrintPagePackageConfigViewModel? TargetPackage { get; init; }
    public bool OrderInfoOnTwoInchStrip { get; init; }
    public OrderStripLayout OrderStripLayout { get; init; }

    /// <summary>
    /// Case-insensitive, on trimmed text. A blank match text, or a rule without an enabled target
    /// package, matches nothing.
    /// </summary>
    public bool Matches(string? packageName)
    {
        if (string.IsNullOrWhiteSpace(MatchText) || TargetPackage is not { IsEnabled: true }) return false;
        var name = packageName?.Trim() ?? string.Empty;
        var text = MatchText.Trim();
        return MatchType switch
        {
            MatchType.Contains => name.Contains(text, StringComparison.OrdinalIgnoreCase),
            MatchType.DoesNotContain => !name.Contains(text, StringComparison.OrdinalIgnoreCase),
            MatchType.ExactlyMatches => string.Equals(name, text, StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    /// <summary>The first rule of the source that matches, in rule order; null when none does.</summary>
    public static AutoPrintRuleSnapshot? FindMatch(IReadOnlyList<AutoPrintRuleSnapshot> rules, AutoPrintRuleSource source, string? packageName) =>
        rules.FirstOrDefault(rule => rule.Source == source && rule.Matches(packageName));

    /// <summary>One snapshot per ticked source of each card, in card order.</summary>
    public static IReadOnlyList<AutoPrintRuleSnapshot> FromCards(IEnumerable<AutoPrintRuleCardItem> cards)
    {
        var result = new List<AutoPrintRuleSnapshot>();
        foreach (var card in cards)
        {
            if (card.IsGlossyFinishSource) result.Add(From(card, AutoPrintRuleSource.AlroVik));
            if (card.IsTemplifiedSource) result.Add(From(card, AutoPrintRuleSource.Templified));
        }

        return result;
    }

    private static AutoPrintRuleSnapshot From(AutoPrintRuleCardItem card, AutoPrintRuleSource source) => new()
    {
        Source = source,
        MatchType = card.SelectedMatchType?.Value ?? MatchType.Contains,
        MatchText = card.MatchText ?? string.Empty,
        TargetPackage = card.SelectedPrintToPackage,
        OrderInfoOnTwoInchStrip = card.OrderInfoOnTwoInchStrip,
        OrderStripLayout = card.SelectedOrderStripLayout?.Value ?? OrderStripLayout.Minimal
    };
}
