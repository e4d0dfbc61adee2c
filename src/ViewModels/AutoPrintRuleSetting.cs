/*
 * Plain settings object for one auto-print rule: package id, match text and type, source, and an
 * optional strip flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json;
using Avalonia.Media;

namespace DalveTro.ViewModels;

public class AutoPrintRuleSetting
{
    public int PackageId { get; set; }
    public string PackageMatchText { get; set; } = string.Empty;
    public MatchType MatchType { get; set; }
    public AutoPrintRuleSource Source { get; set; }
    public bool? OrderInfoOnTwoInchStrip { get; set; }
}
