/*
 * Sets out the notification calls for a window. Initialize takes the TopLevel, an item limit and a
 * position. Info, Success, Warning, Error and Show post a title with an optional message. Any
 * expiration, icon, close button or classes left null are also what SetDefaults takes.
 * ShowActionCard posts a card with an action button and an optional dismiss button.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;

namespace DalveTro;

/// <summary>Toasts, and action cards with one or two buttons, shown on the main window.</summary>
public interface INotificationService
{
    void Initialize(TopLevel topLevel, int maxItems = 3, NotificationPosition position = NotificationPosition.TopRight);
    void SetPosition(NotificationPosition position);
    void Info(string title, string? message = null, TimeSpan? expiration = null, bool? showIcon = null, bool? showClose = null, string[]? classes = null);
    void Success(string title, string? message = null, TimeSpan? expiration = null, bool? showIcon = null, bool? showClose = null, string[]? classes = null);
    void Warning(string title, string? message = null, TimeSpan? expiration = null, bool? showIcon = null, bool? showClose = null, string[]? classes = null);
    void Error(string title, string? message = null, TimeSpan? expiration = null, bool? showIcon = null, bool? showClose = null, string[]? classes = null);
    /// <summary>
    /// The general form of the typed calls, with the notification type passed in and Information
    /// when omitted.
    /// </summary>
    void Show(string title, string? message = null, NotificationType type = NotificationType.Information, TimeSpan? expiration = null, bool? showIcon = null, bool? showClose = null, string[]? classes = null);
    void SetDefaults(TimeSpan? expiration = null, bool? showIcon = null, bool? showClose = null, string[]? classes = null);
    /// <summary>
    /// The dismiss text and callback have no defaults, so callers must pass them, even as null.
    /// </summary>
    void ShowActionCard(string title, string message, string actionButtonText, Action onActionButtonClicked, string? dismissButtonText, Action? onDismissButtonClicked,
        NotificationType type = NotificationType.Information, TimeSpan? expiration = null, string[]? classes = null);
}
