// Stand-in for the Irihi.Ursa package (not served here): only the members this program calls.
using Avalonia.Controls.Notifications;

namespace Ursa.Controls;

public class Notification : Avalonia.Controls.Notifications.Notification
{
    public Notification(string? title, string? message, NotificationType type = NotificationType.Information)
        : base(title, message, type)
    {
    }
}
