/*
 * Turns PPD text into a PpdDocument in a single forward pass over trimmed lines. Parse streams a
 * file and ParseText splits a string, and both hand their lines to ParseLines. ParseLines tracks
 * the open group and the option under construction, and dispatches each line by its keyword
 * prefix. Labels pass through SplitCodeAndTranslation, which separates a code from its display
 * text and decodes hex-bracketed names.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DalveTro.Platforms.MacOS.Printing;

/// <summary>
/// Reads a PPD file (PostScript Printer Description) and parses out the options, choices and
/// UI constraints that the printer driver exposes. Parsing is deliberately tolerant: unknown
/// directives are ignored.
/// </summary>
public static class PpdReader
{
    public static PpdDocument Parse(string filePath)
    {
        return ParseLines(File.ReadLines(filePath));
    }

    public static PpdDocument ParseText(string ppdContent)
    {
        using var reader = new StringReader(ppdContent);
        var lines = new List<string>();
        for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine()) lines.Add(line);
        return ParseLines(lines);
    }

    private static PpdDocument ParseLines(IEnumerable<string> lines)
    {
        var document = new PpdDocument();
        // Registered first, so Groups always begins with General, and options outside any
        // OpenGroup land there.
        var defaultGroup = new PpdGroup { Name = "General", DisplayName = "General" };
        document.Groups.Add(defaultGroup);

        var currentGroup = defaultGroup;
        PpdOption? current = null;
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            // Blank lines, *% comments and lines not starting with * (such as body lines of quoted
            // values spanning several lines) are skipped.
            if (line.Length == 0 || line.StartsWith("*%") || !line.StartsWith("*")) continue;

            if (line.StartsWith("*OpenGroup:", StringComparison.Ordinal))
            {
                var (name, displayName) = SplitCodeAndTranslation(line["*OpenGroup:".Length..].Trim());
                // A group name seen again reuses the existing group, so reopening a group appends
                // to it instead of adding a duplicate.
                var existing = document.Groups.FirstOrDefault(g => g.Name == name);
                currentGroup = existing ?? new PpdGroup { Name = name, DisplayName = displayName };
                if (!document.Groups.Contains(currentGroup)) document.Groups.Add(currentGroup);
            }
            else if (line.StartsWith("*CloseGroup", StringComparison.Ordinal))
            {
                currentGroup = defaultGroup;
            }
            else if (line.StartsWith("*OpenUI", StringComparison.Ordinal))
            {
                var colon = line.IndexOf(':');
                if (colon <= 0) continue;
                // For "*OpenUI *PageSize/Media Size: PickOne" the header is "PageSize/Media Size".
                // That gives keyword PageSize, display name Media Size and UI type PickOne.
                var header = line.Substring("*OpenUI".Length, colon - "*OpenUI".Length).Trim().TrimStart('*');
                var uiType = line[(colon + 1)..].Trim();
                var (keyword, displayName) = SplitCodeAndTranslation(header);
                // PageRegion/PageSize describe the same paper size; treat PageSize as authoritative
                // and leave out the redundant PageRegion option.
                if (keyword.Equals("PageRegion", StringComparison.OrdinalIgnoreCase))
                    current = null;
                else
                    current = new PpdOption { Keyword = keyword, DisplayName = displayName, UiType = uiType, GroupName = currentGroup.DisplayName };
            }
            else if (line.StartsWith("*CloseUI", StringComparison.Ordinal))
            {
                // An option is stored only here, so one opened without a matching CloseUI is never
                // added, and a second OpenUI before CloseUI discards the first. A null current, as
                // after PageRegion, adds nothing.
                if (current is not null)
                {
                    document.Options.Add(current);
                    currentGroup.Options.Add(current);
                    current = null;
                }
            }
            else if (line.StartsWith("*UIConstraints:", StringComparison.Ordinal) || line.StartsWith("*NonUIConstraints:", StringComparison.Ordinal))
            {
                var colon = line.IndexOf(':');
                var tokens = line[(colon + 1)..].Trim().Trim('"').Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Lines with fewer than four tokens are dropped. "*UIConstraints: *Duplex
                // DuplexTumble *PageSize Env10" gives Duplex, DuplexTumble, PageSize and Env10.
                // Only the option tokens lose a leading asterisk; choice tokens are kept as
                // written.
                if (tokens.Length >= 4)
                {
                    document.Constraints.Add(new PpdConstraint
                    {
                        Option1 = tokens[0].TrimStart('*'),
                        Choice1 = tokens[1],
                        Option2 = tokens[2].TrimStart('*'),
                        Choice2 = tokens[3]
                    });
                }
            }
            else if (line.StartsWith("*PaperDimension ", StringComparison.Ordinal))
            {
                var colon = line.IndexOf(':');
                if (colon <= 0) continue;
                // "*PaperDimension A4/A4: "595 842"" stores key A4 as (595, 842). The key is the
                // part before any slash, and a later line for the same size overwrites the earlier
                // one.
                var keyword = SplitCodeAndTranslation(line["*PaperDimension ".Length..colon].Trim()).Name;
                var tokens = line[(colon + 1)..].Trim().Trim('"').Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length >= 2 && double.TryParse(tokens[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var w) && double.TryParse(tokens[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var h))
                    document.PaperDimensions[keyword] = (w, h);
            }
            else if (line.StartsWith("*ImageableArea ", StringComparison.Ordinal))
            {
                var colon = line.IndexOf(':');
                if (colon <= 0) continue;
                var keyword = SplitCodeAndTranslation(line["*ImageableArea ".Length..colon].Trim()).Name;
                var tokens = line[(colon + 1)..].Trim().Trim('"').Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Exactly four numbers are required. Any other count, or an unparsable value,
                // leaves the size without an area, so IsBorderlessPageSize returns false for it.
                if (tokens.Length == 4 &&
                    double.TryParse(tokens[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var l) && double.TryParse(tokens[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var b) &&
                    double.TryParse(tokens[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var r) && double.TryParse(tokens[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var t))
                    document.ImageableAreas[keyword] = (l, b, r, t);
            }
            else if (line.StartsWith("*NickName:", StringComparison.Ordinal))
            {
                document.NickName = ExtractQuotedValue(line);
            }
            else if (line.StartsWith("*ModelName:", StringComparison.Ordinal))
            {
                document.ModelName = ExtractQuotedValue(line);
            }
            else if (current is not null)
            {
                // Reached only when no earlier prefix matched and an option is open. So dimension,
                // area and constraint lines inside a UI block never become choices.
                var defaultPrefix = "*Default" + current.Keyword + ":";
                if (line.StartsWith(defaultPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // "*DefaultPageSize: A4" sets DefaultChoice to A4, and the prefix is matched
                    // ignoring case.
                    current.DefaultChoice = line[defaultPrefix.Length..].Trim();
                    continue;
                }

                // The trailing space stops a longer keyword sharing the prefix from matching.
                // "*PageSize A4/A4: ..." yields choice code A4 with display name A4.
                var choicePrefix = "*" + current.Keyword + " ";
                if (!line.StartsWith(choicePrefix, StringComparison.Ordinal)) continue;
                var colon = line.IndexOf(':');
                if (colon <= 0) continue;
                var (code, displayName) = SplitCodeAndTranslation(line[choicePrefix.Length..colon].Trim());
                current.Choices.Add(new PpdChoice { Code = code, DisplayName = displayName });
            }
        }

        return document;
    }

    private static (string Name, string DisplayName) SplitCodeAndTranslation(string input)
    {
        var slash = input.IndexOf('/');
        // Without a slash the code doubles as its display name, and empty text after the slash
        // also falls back to the code.
        if (slash < 0) return (input.Trim(), input.Trim());
        var name = input[..slash].Trim();
        var translation = input[(slash + 1)..].Trim();
        return (name, string.IsNullOrEmpty(translation) ? name : DecodeDisplayName(translation));
    }

    /// <summary>
    /// Decodes PPD translation strings that carry bytes as hex wrapped in angle brackets
    /// (for example &lt;426C6F636B&gt;), reading the bytes as Latin-1 text.
    /// </summary>
    private static string DecodeDisplayName(string display)
    {
        // Only bracketed runs with an even number of hex digits match; all other text, including
        // unmatched brackets, is returned unchanged.
        return Regex.Replace(display, "<(?:[0-9A-Fa-f]{2})+>",
            match => System.Text.Encoding.Latin1.GetString(Convert.FromHexString(match.Value.AsSpan(1, match.Length - 2))));
    }

    private static string ExtractQuotedValue(string line)
    {
        var colon = line.IndexOf(':');
        if (colon < 0) return "";
        // Returns an empty string when there is no colon. Trim('"') strips every leading and
        // trailing quote, not just one pair.
        return line[(colon + 1)..].Trim().Trim('"');
    }
}
