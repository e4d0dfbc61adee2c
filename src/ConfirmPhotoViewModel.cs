/*
 * Extends the confirm dialog model with three read-only photo details, passing the dialog fields
 * and icon type to the base, which keeps Warning as the default.
 */
namespace DalveTro;

public sealed class ConfirmPhotoViewModel : ConfirmViewModel
{
    public string Photographer { get; }
    public string PhotoDate { get; }
    public string StartNumber { get; }

    public ConfirmPhotoViewModel(
        string title,
        string message,
        string acceptText,
        string rejectText,
        string photographer,
        string photoDate,
        string startNumber,
        Avalonia.Controls.Notifications.NotificationType notificationType = Avalonia.Controls.Notifications.NotificationType.Warning)
        : base(title, message, acceptText, rejectText, notificationType)
    {
        // Values are stored as given, without null checks.
        Photographer = photographer;
        PhotoDate = photoDate;
        StartNumber = startNumber;
    }
}
