/*
 * Dialog content for editing a station's display name: Save closes the dialog with this view model
 * as its result, and Cancel closes it with null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalveTro.Services;

namespace DalveTro.ViewModels
{
    public partial class EditStationDisplayNameViewModel : ViewModelBase
    {
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSave))]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        private string displayName;

        public EditStationDisplayNameViewModel(string currentDisplayName)
        {
            DisplayName = currentDisplayName ?? string.Empty;
        }

        /// <summary>
        /// A name that is only whitespace counts as empty; each DisplayName change re-evaluates
        /// this and SaveCommand's enabled state.
        /// </summary>
        public bool CanSave => !string.IsNullOrWhiteSpace(DisplayName);

        [RelayCommand(CanExecute = nameof(CanSave))]
        private void Save()
        {
            DialogHost.Instance.Close(this);
        }

        [RelayCommand]
        private void Cancel()
        {
            DialogHost.Instance.Close<EditStationDisplayNameViewModel>(null);
        }
    }
}
