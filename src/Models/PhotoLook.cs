/*
 * Bindable settings for one photo look: an id, a name and the flags Sorted, Upload and Flat, which
 * raise change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DalveTro.Models;

public partial class PhotoLook : ObservableObject
{
    [ObservableProperty]
    public partial int Id { get; set; }

    [ObservableProperty]
    public partial string PhotoLookName { get; set; } = null!;

    [ObservableProperty]
    public partial bool Sorted { get; set; }

    [ObservableProperty]
    public partial bool Upload { get; set; }

    [ObservableProperty]
    public partial bool Flat { get; set; }
}
