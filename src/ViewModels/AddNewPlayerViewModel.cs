using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalveTro.Services;

namespace DalveTro.ViewModels;

/// <summary>
/// The add-player (or add-coach) dialog of the Tether page. Save closes the dialog with this view
/// model, Cancel with null; the caller saves the player.
/// </summary>
public partial class AddNewPlayerViewModel : ViewModelBase
{
    /// <summary>May stay empty: the caller then gives the player the next free barcode.</summary>
    [ObservableProperty]
    private string? barcode;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string? firstName;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string? lastName;

    [ObservableProperty]
    private string? jersey;

    [ObservableProperty]
    private string? ageGroup;

    [ObservableProperty]
    private string? team;

    [ObservableProperty]
    private string? mainEventCode;

    [ObservableProperty]
    private string? eventCode;

    [ObservableProperty]
    private string? location;

    /// <summary>False when the barcode comes from the main event's data and may not be typed.</summary>
    [ObservableProperty]
    private bool isBarcodeEditable = true;

    public bool IsCoach { get; }

    public string Title => IsCoach ? "Add New Coach" : "Add New Player";

    public AddNewPlayerViewModel(string? barcode, string? firstName, string? lastName, string? jersey, string? ageGroup,
        string? team, string? mainEventCode, string? eventCode, string? location, bool isCoach)
    {
        Barcode = barcode;
        FirstName = firstName;
        LastName = lastName;
        Jersey = jersey;
        AgeGroup = ageGroup;
        Team = team;
        MainEventCode = mainEventCode;
        EventCode = eventCode;
        Location = location;
        IsCoach = isCoach;
    }

    /// <summary>A player needs a first and a last name.</summary>
    public bool CanSave => !string.IsNullOrWhiteSpace(FirstName) && !string.IsNullOrWhiteSpace(LastName);

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save() => DialogHost.Instance.Close(this);

    [RelayCommand]
    private void Cancel() => DialogHost.Instance.Close<AddNewPlayerViewModel>(null);
}
