// Stand-in for the Irihi.Ursa package (not served here): only the members this program calls.
using Avalonia.Controls;
using Avalonia.Controls.Notifications;

namespace Ursa.Controls;

/// <summary>
/// Hands on to Avalonia's manager, and takes its look from Avalonia's theme for that manager.
/// MaxItems and Position come from the base class.
/// </summary>
public class WindowNotificationManager : Avalonia.Controls.Notifications.WindowNotificationManager
{
    public WindowNotificationManager(TopLevel? host) : base(host)
    {
    }

    protected override Type StyleKeyOverride => typeof(Avalonia.Controls.Notifications.WindowNotificationManager);

    /// <summary>
    /// Avalonia's card has no switch for its icon or close button, so showIcon and showClose are
    /// taken and not used.
    /// </summary>
    public void Show(
        object content,
        NotificationType type = NotificationType.Information,
        TimeSpan? expiration = null,
        bool showIcon = true,
        bool showClose = true,
        string[]? classes = null)
    {
        Show(content, type, expiration, null, null, classes);
    }
}
