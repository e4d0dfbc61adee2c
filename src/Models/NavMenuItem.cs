/*
 * Navigation menu entry. Its title, target page and optional icon are fixed by the constructor.
 * Its visibility and an optional right-side icon, with tooltip, animation and color, are
 * observable, so bound views update when they change.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DalveTro.Models;

public partial class NavMenuItem : ObservableObject
{
    /// <summary>
    /// The type is nullable and null! still assigns null, so the icon starts unset.
    /// </summary>
    [ObservableProperty]
    public partial string? RightIcon { get; set; } = null!;

    [ObservableProperty]
    public partial string? RightIconTooltip { get; set; } = null!;

    [ObservableProperty]
    public partial bool IsRightIconVisible { get; set; } = false;

    [ObservableProperty]
    public partial bool IsVisible { get; set; } = true;

    /// <summary>
    /// New items start with the animation "None", a "Transparent" color and the right icon hidden.
    /// </summary>
    [ObservableProperty]
    public partial string RightIconAnimation { get; set; } = "None";

    [ObservableProperty]
    public partial string RightIconColor { get; set; } = "Transparent";

    public NavMenuItem(string title, string targetPage, string? icon = null)
    {
        Title = title;
        Icon = icon;
        TargetPage = targetPage;
    }

    public string Title { get; }
    public string? Icon { get; }
    public string TargetPage { get; }
}
