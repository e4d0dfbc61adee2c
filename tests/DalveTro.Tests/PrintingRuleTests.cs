/*
 * Checks how auto-print rules pick a target package. Matches decides one rule against a package
 * name by its match type. FindMatch goes through a rule list and, as these cases expect, returns
 * the first enabled rule of the requested source, or null. Rule defaults the source to Templified
 * and makes a fresh target, so each case sets only what it tests.
 */
using DalveTro.Services.AutoPrint;
using DalveTro.ViewModels;
using static DalveTro.Tests.PrintingTestSupport;
using MatchType = DalveTro.ViewModels.MatchType;

namespace DalveTro.Tests;

/// <summary>Auto-print package rules: which on-site package an order package's name prints to.</summary>
public class PrintingRuleTests
{
    private static AutoPrintRuleSnapshot Rule(MatchType type, string text, PrintPagePackageConfigViewModel? package = null,
        AutoPrintRuleSource source = AutoPrintRuleSource.Templified) =>
        new() { Source = source, MatchType = type, MatchText = text, TargetPackage = package ?? Package("target") };

    /// <summary>
    /// The cases show that matching ignores case and that ExactlyMatches trims the rule text. A
    /// blank text matches nothing, even under Contains.
    /// </summary>
    [Theory]
    [InlineData(MatchType.Contains, "4x6", "Wallet 4X6 Print", true)]
    [InlineData(MatchType.DoesNotContain, "digital", "Digital Only", false)]
    [InlineData(MatchType.ExactlyMatches, " 4x6 print ", "4X6 Print", true)]
    [InlineData(MatchType.Contains, "  ", "4x6 Print", false)]
    public void MatchTypeDecidesOnThePackageName(MatchType type, string text, string packageName, bool matches) =>
        Assert.Equal(matches, Rule(type, text).Matches(packageName));

    [Fact]
    public void FirstMatchingRuleOfTheSourceWinsAndDisabledPackagesAreSkipped()
    {
        var disabled = Package("off");
        disabled.IsEnabled = false;
        var gfOnly = Package("gf");
        var first = Package("first");
        var second = Package("second");
        // The order matters for "4x6 Print": the disabled rule comes first and is passed over, and
        // the AlroVik rule is ignored for Templified. So the third rule wins before the broader
        // "Print" rule.
        var rules = new[]
        {
            Rule(MatchType.Contains, "4x6", disabled),
            Rule(MatchType.Contains, "4x6", gfOnly, AutoPrintRuleSource.AlroVik),
            Rule(MatchType.Contains, "4x6", first),
            Rule(MatchType.Contains, "Print", second),
        };

        Assert.Same(first, AutoPrintRuleSnapshot.FindMatch(rules, AutoPrintRuleSource.Templified, "4x6 Print")!.TargetPackage);
        Assert.Same(gfOnly, AutoPrintRuleSnapshot.FindMatch(rules, AutoPrintRuleSource.AlroVik, "4x6 Print")!.TargetPackage);
        Assert.Null(AutoPrintRuleSnapshot.FindMatch(rules, AutoPrintRuleSource.Templified, "Digital Only"));
    }
}
