using System.Windows.Input;

namespace DalveTro.ViewModels;

/// <summary>The action card's model: each button runs its action, then asks for the card to close.</summary>
public class UpdateNotificationViewModel : ViewModelBase
{
    public string Title { get; }
    public string Message { get; }
    public string PrimaryButtonText { get; }
    public string? SecondaryButtonText { get; }
    public ICommand PrimaryCommand { get; }
    public ICommand SecondaryCommand { get; }

    public event Action? RequestClose;

    public UpdateNotificationViewModel(string title, string message, string primaryButtonText, Action onPrimary, string? secondaryButtonText, Action? onSecondary)
    {
        Title = title;
        Message = message;
        PrimaryButtonText = primaryButtonText;
        SecondaryButtonText = secondaryButtonText;
        PrimaryCommand = new Relay(() => { onPrimary(); RequestClose?.Invoke(); });
        SecondaryCommand = new Relay(() => { onSecondary?.Invoke(); RequestClose?.Invoke(); });
    }
}
