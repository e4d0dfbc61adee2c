namespace DalveTro.Platforms.MacOS.Printing;

/// <summary>
/// Holds one parsed PPD. The lists keep file order, and the two dictionaries are keyed by the size
/// code without its translation.
/// </summary>
public class PpdDocument
{
    public string NickName { get; set; } = "";
    public string ModelName { get; set; } = "";
    public List<PpdGroup> Groups { get; } = new();
    public List<PpdOption> Options { get; } = new();
    public List<PpdConstraint> Constraints { get; } = new();

    /// <summary>Paper dimensions in points (PaperDimension lines from the PPD).</summary>
    public Dictionary<string, (double Width, double Height)> PaperDimensions { get; } = new();
    /// <summary>Imageable area (left, bottom, right, top) in points per paper size.</summary>
    public Dictionary<string, (double L, double B, double R, double T)> ImageableAreas { get; } = new();

    /// <summary>
    /// Option keywords match case-insensitively. On duplicates, the first option wins.
    /// </summary>
    public PpdOption? GetOption(string keyword) =>
        Options.FirstOrDefault(o => o.Keyword.Equals(keyword, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Choice codes match case-sensitively, unlike the option keyword.
    /// </summary>
    public PpdChoice? GetChoice(string optionKeyword, string choiceCode) =>
        GetOption(optionKeyword)?.Choices.FirstOrDefault(c => c.Code.Equals(choiceCode, StringComparison.Ordinal));

    /// <summary>
    /// True when the named page size is a PageSize choice whose imageable area spans the complete
    /// paper, within a tolerance of 0.05 pt.
    /// </summary>
    public bool IsBorderlessPageSize(string pageSizeCode)
    {
        // Returns false unless the size is a PageSize choice and has both a PaperDimension and an
        // ImageableArea entry.
        if (GetChoice("PageSize", pageSizeCode) is null ||
            !PaperDimensions.TryGetValue(pageSizeCode, out var paper) ||
            !ImageableAreas.TryGetValue(pageSizeCode, out var area)) return false;
        const double tolerance = 0.05;
        // Paper 288 x 432 with area 0 0 287.96 432 counts as borderless, since 0.04 is within
        // tolerance. An area of 8.5 8.5 279.5 423.5 does not.
        return Math.Abs(area.L) <= tolerance && Math.Abs(area.B) <= tolerance
            && Math.Abs(area.R - paper.Width) <= tolerance && Math.Abs(area.T - paper.Height) <= tolerance;
    }
}

/// <summary>
/// A group keeps its options in declaration order. The General group collects options found outside
/// any group block.
/// </summary>
public class PpdGroup
{
    public string Name { get; set; } = "General";
    public string DisplayName { get; set; } = "General";
    public List<PpdOption> Options { get; } = new();
}

public class PpdOption
{
    public string Keyword { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string UiType { get; set; } = "PickOne";
    public string DefaultChoice { get; set; } = "";
    public List<PpdChoice> Choices { get; } = new();
    /// <summary>Display name of the *OpenGroup:*CloseGroup block this option was declared in (defaults to "General").</summary>
    public string GroupName { get; set; } = "General";
}

public class PpdChoice
{
    public string Code { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

/// <summary>
/// Filled by position from the first four tokens of a constraint line. Lines with fewer tokens
/// never produce one.
/// </summary>
public class PpdConstraint
{
    public string Option1 { get; set; } = "";
    public string Choice1 { get; set; } = "";
    public string Option2 { get; set; } = "";
    public string Choice2 { get; set; } = "";
}
