/*
 * Backs a team-name edit dialog: TeamName starts from the given name, with null turned into empty
 * text. Save is enabled only while CanSave holds and passes this instance to
 * DialogHost.Instance.Close, while Cancel passes null instead.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalveTro.Services;

namespace DalveTro.ViewModels;

public partial class EditTeamNameViewModel : ViewModelBase
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string teamName;

    public EditTeamNameViewModel(string teamName)
    {
        TeamName = teamName ?? string.Empty;
    }

    public bool CanSave => !string.IsNullOrWhiteSpace(TeamName);

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        DialogHost.Instance.Close(this);
    }

    [RelayCommand]
    private void Cancel()
    {
        DialogHost.Instance.Close<EditTeamNameViewModel>(null);
    }
}
