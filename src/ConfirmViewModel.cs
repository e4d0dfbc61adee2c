/*
 * Holds the fixed text and notification type of a confirm dialog and exposes two commands that
 * close DialogHost.Instance, with true for the primary button and false for the secondary one.
 * Icon and IconColor are derived from NotificationType on each read.
 */
using Avalonia.Controls.Notifications;
using DalveTro.Services;
using System.Windows.Input;

namespace DalveTro;

public class ConfirmViewModel : ViewModelBase
{
    public string Title { get; }
    public string Message { get; }
    public string PrimaryText { get; }
    public string SecondaryText { get; }

    /// <summary>
    /// Null, empty or whitespace-only SecondaryText, such as " ", gives false.
    /// </summary>
    public bool HasSecondary => !string.IsNullOrWhiteSpace(SecondaryText);

    public ICommand PrimaryCommand { get; }
    public ICommand SecondaryCommand { get; }
    public NotificationType NotificationType { get; }

    /// <summary>
    /// Any NotificationType without its own arm falls to the default icon and colour below.
    /// </summary>
    public string Icon => NotificationType switch
    {
        NotificationType.Information => "mdi information",
        NotificationType.Warning => "fa-solid fa-circle-exclamation",
        NotificationType.Error => "mdi alert-circle",
        NotificationType.Success => "fa-solid fa-check-circle",
        _ => "fa-solid fa-circle-info"
    };

    public string IconColor => NotificationType switch
    {
        NotificationType.Information => "#2B6CB0",   // dark blue
        NotificationType.Warning => "#FC8800",       // dark orange
        NotificationType.Error => "#E34234",         // terracotta red
        NotificationType.Success => "#4CAF50",       // Material green
        _ => "#2196F3"                                // Material blue
    };

    public ConfirmViewModel(
        string title,
        string message,
        string primaryText,
        string secondaryText,
        NotificationType notificationType = NotificationType.Warning)
    {
        Title = title;
        Message = message;
        PrimaryText = primaryText;
        SecondaryText = secondaryText;
        NotificationType = notificationType;

        // The lambdas read DialogHost.Instance when a command runs, not when this model is built.
        PrimaryCommand = new Relay(() => DialogHost.Instance.Close(true));

        SecondaryCommand = new Relay(() => DialogHost.Instance.Close(false));
    }
}
