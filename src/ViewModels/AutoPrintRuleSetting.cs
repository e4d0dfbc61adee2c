using CommunityToolkit.Mvvm.ComponentModel;
using DalveTro.Data;
using DalveTro.Data.Configuration.SettingsNamespace;
using DalveTro.Models.DB;
using DalveTro.Models.Enums;
using System.Text.Json;
using Avalonia.Media;
using DalveTro.Constants;

namespace DalveTro.ViewModels;

public class AutoPrintRuleSetting
{
    public int PackageId { get; set; }
    public string PackageMatchText { get; set; } = string.Empty;
    public MatchType MatchType { get; set; }
    public AutoPrintRuleSource Source { get; set; }
    /// <summary>
    /// This is nullable, so a stored rule can leave the strip choice unset.
    /// </summary>
    public bool? OrderInfoOnTwoInchStrip { get; set; }
}
