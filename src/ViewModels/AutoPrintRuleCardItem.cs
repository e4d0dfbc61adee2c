/*
 * View model for one auto-print rule card. It holds fixed option lists for the pickers, the
 * observable selections bound to them, and derived flags that enable the order-strip controls. The
 * constructor sets the default selections. The Apply methods load saved values and fall back to
 * those same defaults when a value is null or not in the option list. ReplacePackageOptions
 * rebuilds the package list and tries to keep the current package selected by its id. Derived
 * properties are re-raised through NotifyPropertyChangedFor whenever a field they read changes.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Collections;
using Avalonia.Data;
using DalveTro.Services;
using Projektanker.Icons.Avalonia;
using Avalonia.Media;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using DalveTro.Helpers;
using System.Linq;
using System.Collections.ObjectModel;
using Avalonia;


namespace DalveTro.ViewModels;

public partial class AutoPrintRuleCardItem : ObservableObject
{
    public IReadOnlyList<MatchTypeOptionItem> MatchTypeOptions { get; } = MatchTypeEnumHelper.GetValuesWithDescriptions();
    public ObservableCollection<PrintPagePackageConfigViewModel> PrintToPackageOptions { get; } = new();
    /// <summary>
    /// ApplyOrderTextSettings accepts only sizes in this list, so a saved size of 13 falls back to
    /// 24.
    /// </summary>
    public IReadOnlyList<int> OrderTextFontSizeOptions { get; } = new[] { 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 32, 36, 40, 44, 48, 54, 60, 72 };
    public IReadOnlyList<OrderTextColorOptionItem> OrderTextColorOptions { get; } = new[]
    {
        new OrderTextColorOptionItem { Name = "White", Hex = "#FFFFFF" },
        new OrderTextColorOptionItem { Name = "Black", Hex = "#000000" },
        new OrderTextColorOptionItem { Name = "Red", Hex = "#FF0000" },
        new OrderTextColorOptionItem { Name = "Yellow", Hex = "#FFFF00" },
        new OrderTextColorOptionItem { Name = "Blue", Hex = "#0000FF" }
    };
    public IReadOnlyList<OrderTextPlacementOptionItem> OrderTextPlacementOptions { get; } = new[]
    {
        new OrderTextPlacementOptionItem { Description = "Top-Left", Value = "TopLeft" },
        new OrderTextPlacementOptionItem { Description = "Top-Right", Value = "TopRight" },
        new OrderTextPlacementOptionItem { Description = "Bottom-Left", Value = "BottomLeft" },
        new OrderTextPlacementOptionItem { Description = "Bottom-Right", Value = "BottomRight" }
    };
    public IReadOnlyList<OrderStripLayoutOptionItem> OrderStripLayoutOptions { get; } = new[]
    {
        new OrderStripLayoutOptionItem { Description = "Minimal", Value = OrderStripLayout.Minimal },
        new OrderStripLayoutOptionItem { Description = "Full order", Value = OrderStripLayout.FullOrder }
    };

    [ObservableProperty]
    private int ruleNumber;

    [ObservableProperty]
    private MatchTypeOptionItem selectedMatchType;

    [ObservableProperty]
    private string matchText = string.Empty;

    /// <summary>
    /// Changing the package re-raises all three dependent properties, since each reads the
    /// package's extra-strip flag directly or indirectly.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAnySource))]
    [NotifyPropertyChangedFor(nameof(IsOrderInfoOnTwoInchStripVisible))]
    [NotifyPropertyChangedFor(nameof(IsOrderStripLayoutEnabled))]
    private PrintPagePackageConfigViewModel selectedPrintToPackage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAnySource))]
    private bool isGlossyFinishSource;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAnySource))]
    private bool isTemplifiedSource;

    /// <summary>
    /// Defaults to true, but the layout picker stays disabled unless the selected package also adds
    /// an extra strip.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOrderStripLayoutEnabled))]
    private bool orderInfoOnTwoInchStrip = true;

    [ObservableProperty]
    private OrderStripLayoutOptionItem selectedOrderStripLayout;

    [ObservableProperty]
    private bool addOrderNumberToPrint;

    /// <summary>
    /// 24 matches the fallback size in ApplyOrderTextSettings, and it is in
    /// OrderTextFontSizeOptions.
    /// </summary>
    [ObservableProperty]
    private int selectedOrderTextFontSize = 24;

    [ObservableProperty]
    private OrderTextColorOptionItem selectedOrderTextColor;

    [ObservableProperty]
    private OrderTextPlacementOptionItem selectedOrderTextPlacement;

    public AutoPrintRuleCardItem()
    {
        // These are the same white and bottom-left defaults that ApplyOrderTextSettings falls back
        // to.
        SelectedOrderTextColor = OrderTextColorOptions.FirstOrDefault(x => x.Hex == "#FFFFFF");
        SelectedOrderTextPlacement = OrderTextPlacementOptions.FirstOrDefault(x => x.Value == "BottomLeft");
        // The first entry is Minimal, which ApplyOrderStripLayout also uses as its fallback.
        SelectedOrderStripLayout = OrderStripLayoutOptions[0];
    }

    public bool HasAnySource => IsGlossyFinishSource || IsTemplifiedSource;

    /// <summary>
    /// Yields false when no package is selected, which also makes IsOrderStripLayoutEnabled false.
    /// </summary>
    public bool IsOrderInfoOnTwoInchStripVisible => SelectedPrintToPackage?.AddAditionalStrip ?? false;
    public bool IsOrderStripLayoutEnabled => IsOrderInfoOnTwoInchStripVisible && OrderInfoOnTwoInchStrip;

    public void ApplyOrderStripLayout(OrderStripLayout? layout)
    {
        // A null layout, or one absent from the list, matches nothing and selects the first
        // option, Minimal.
        SelectedOrderStripLayout = OrderStripLayoutOptions.FirstOrDefault(x => layout.HasValue && x.Value == layout.Value)
                                   ?? OrderStripLayoutOptions[0];
    }

    public void ApplyOrderTextSettings(bool? addOrderNumberToPrint, int? fontSize, string? colorHex, string? placement)
    {
        // A null size becomes 24 here, and a non-null size outside the list is also replaced by 24
        // below.
        var resolvedFontSize = fontSize ?? 24;
        AddOrderNumberToPrint = addOrderNumberToPrint ?? false;
        SelectedOrderTextFontSize = OrderTextFontSizeOptions.Contains(resolvedFontSize) ? resolvedFontSize : 24;
        // Hex strings are compared exactly, so a saved "#ffffff" in lower case matches nothing and
        // falls back to the white entry.
        SelectedOrderTextColor = OrderTextColorOptions.FirstOrDefault(x => x.Hex == colorHex)
                                 ?? OrderTextColorOptions.FirstOrDefault(x => x.Hex == "#FFFFFF");
        SelectedOrderTextPlacement = OrderTextPlacementOptions.FirstOrDefault(x => x.Value == placement)
                                     ?? OrderTextPlacementOptions.FirstOrDefault(x => x.Value == "BottomLeft");
    }

    public void ReplacePackageOptions(IReadOnlyList<PrintPagePackageConfigViewModel> options)
    {
        // The id is read before the list is rebuilt, so the selection can be restored by id even
        // when the new options are different instances.
        var previousPackageId = SelectedPrintToPackage?.PackageId;

        PrintToPackageOptions.Clear();
        foreach (var option in options)
        {
            PrintToPackageOptions.Add(option);
        }

        // Ids of zero or less are never restored. The selection then falls to the first option, or
        // to null if the new list is empty.
        if (previousPackageId.HasValue && previousPackageId.Value > 0)
        {
            var match = PrintToPackageOptions.FirstOrDefault(p => p.PackageId == previousPackageId.Value);
            if (match is not null)
            {
                SelectedPrintToPackage = match;
                return;
            }
        }

        SelectedPrintToPackage = PrintToPackageOptions.FirstOrDefault();
    }
}

/// <summary>Order strip color picker entry (name + hex).</summary>
public class OrderTextColorOptionItem
{
    public string Name { get; set; } = string.Empty;
    public string Hex { get; set; } = string.Empty;
}

/// <summary>Order strip placement entry for the rule card UI.</summary>
public class OrderTextPlacementOptionItem
{
    public string Description { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}
