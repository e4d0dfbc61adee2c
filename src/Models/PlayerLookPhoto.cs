/*
 * One named look and its photo URL, serialized into PlayerItem's PhotoUrl.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DalveTro.Models;

public partial class PlayerLookPhoto : ObservableObject
{
    [ObservableProperty]
    private string lookName;

    [ObservableProperty]
    private string photoUrl;
}
