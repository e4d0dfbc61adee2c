/*
 * Shows transient toast notifications and interactive action cards over one TopLevel. Initialize
 * must run first, and until it does every show call silently returns. It creates an Ursa
 * notification manager for plain toasts and an Avalonia WindowNotificationManager for action
 * cards, both with the same item limit and position. Plain toasts go through Show, where each null
 * argument falls back to a per-service default that SetDefaults can change. UI work runs inline
 * when already on the UI thread and is posted otherwise, so calls from background threads return
 * before anything appears.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using Serilog;
using System;
using UrsaNotificationManager = Ursa.Controls.WindowNotificationManager;

namespace DalveTro.Services
{
    public sealed class NotificationService : INotificationService
    {
        private UrsaNotificationManager? _ursaNotificationManager;
        private WindowNotificationManager? _avaloniaNotificationManager;
        /// <summary>
        /// Per-call values win over these defaults; for example, a null expiration uses 5 seconds,
        /// while TimeSpan.FromSeconds(10) uses 10.
        /// </summary>
        private TimeSpan _defaultExpiration = TimeSpan.FromSeconds(5);
        private bool _defaultShowIcon = true;
        private bool _defaultShowClose = true;
        /// <summary>
        /// This starts null, so Show passes no classes unless a caller or SetDefaults supplies
        /// them.
        /// </summary>
        private string[]? _defaultClasses;

        public void Initialize(
            TopLevel topLevel,
            int maxItems = 3,
            NotificationPosition position = NotificationPosition.TopRight)
        {
            // Calling Initialize again replaces both managers with new ones on the given TopLevel.
            _ursaNotificationManager = new UrsaNotificationManager(topLevel)
            {
                MaxItems = maxItems,
                Position = position,
            };

            _avaloniaNotificationManager = new WindowNotificationManager(topLevel)
            {
                MaxItems = maxItems,
                Position = position
            };
        }

        public void SetPosition(NotificationPosition position)
        {
            if (_ursaNotificationManager is null) return;
            // This moves plain toasts, which use the Ursa manager; setting Position is marshalled
            // to the UI thread when called from elsewhere.
            if (Dispatcher.UIThread.CheckAccess()) _ursaNotificationManager.Position = position;
            else Dispatcher.UIThread.Post(() => _ursaNotificationManager.Position = position);
        }

        // Convenience wrappers
        public void Info(
            string title,
            string? message = null,
            TimeSpan? expiration = null,
            bool? showIcon = null,
            bool? showClose = null,
            string[]? classes = null)
        {
            Show(title, message, NotificationType.Information, expiration, showIcon, showClose, classes);
        }

        public void Success(
            string title,
            string? message = null,
            TimeSpan? expiration = null,
            bool? showIcon = null,
            bool? showClose = null,
            string[]? classes = null)
        {
            Show(title, message, NotificationType.Success, expiration, showIcon, showClose, classes);
        }

        public void Warning(
            string title,
            string? message = null,
            TimeSpan? expiration = null,
            bool? showIcon = null,
            bool? showClose = null,
            string[]? classes = null)
        {
            Show(title, message, NotificationType.Warning, expiration, showIcon, showClose, classes);
        }

        public void Error(
            string title,
            string? message = null,
            TimeSpan? expiration = null,
            bool? showIcon = null,
            bool? showClose = null,
            string[]? classes = null)
        {
            Show(title, message, NotificationType.Error, expiration, showIcon, showClose, classes);
        }

        public void Show(
            string title,
            string? message = null,
            NotificationType type = NotificationType.Information,
            TimeSpan? expiration = null,
            bool? showIcon = null,
            bool? showClose = null,
            string[]? classes = null)
        {
            // This is checked before dispatching, so a call made before Initialize is dropped
            // without error.
            if (_ursaNotificationManager is null) return;

            OnUi(() =>
            {
                // A null title or message becomes an empty string, so the notification content
                // always has text.
                var content = new global::Ursa.Controls.Notification(title ?? string.Empty, message ?? string.Empty, NotificationType.Information);

                var exp = expiration ?? _defaultExpiration;
                var icon = showIcon ?? _defaultShowIcon;
                var close = showClose ?? _defaultShowClose;
                var cls = classes ?? _defaultClasses;

                _ursaNotificationManager.Show(content, type, exp, icon, close, classes: cls);
            });
        }

        // Optional: change defaults at runtime
        public void SetDefaults(
            TimeSpan? expiration = null,
            bool? showIcon = null,
            bool? showClose = null,
            string[]? classes = null)
        {
            // Only non-null arguments change a default, so SetDefaults(showIcon: false) leaves
            // expiration at its current value, and a default cannot be reset back to null this
            // way.
            if (expiration is { } e) _defaultExpiration = e;
            if (showIcon is { } i) _defaultShowIcon = i;
            if (showClose is { } c) _defaultShowClose = c;
            if (classes is { } cl) _defaultClasses = cl;
        }


        private static void OnUi(Action action)
        {
            // Post queues the action and returns at once, so the caller does not wait for the
            // notification to be shown.
            if (Dispatcher.UIThread.CheckAccess()) action();
            else Dispatcher.UIThread.Post(action);
        }

        public void ShowActionCard(
        string title,
        string message,
        string actionButtonText,
        Action onActionButtonClicked,
        string? dismissButtonText,
        Action? onDismissButtonClicked,
        NotificationType type = NotificationType.Information,
        TimeSpan? expiration = null,
        string[]? classes = null)
        {
            // Action cards use the Avalonia manager, so they too require Initialize to have run.
            if (_avaloniaNotificationManager is null) return;

            OnUi(() =>
            {
                var vm = new DalveTro.ViewModels.UpdateNotificationViewModel(
                    title,
                    message,
                    actionButtonText,
                    onActionButtonClicked,
                    dismissButtonText,
                    onDismissButtonClicked);

                var view = new UpdateNotificationView
                {
                    DataContext = vm
                };

                // The view model raises RequestClose to dismiss the card; the handler closes this
                // exact view instance, moving to the UI thread if the event is raised elsewhere.
                vm.RequestClose += () =>
                {
                    if (Dispatcher.UIThread.CheckAccess())
                    {
                        _avaloniaNotificationManager!.Close(view);
                    }
                    else
                    {
                        Dispatcher.UIThread.Post(() => _avaloniaNotificationManager!.Close(view));
                    }
                };

                var cls = new[] { "no-icon" };

                // When no expiration is given, TimeSpan.Zero is passed, which in Avalonia keeps
                // the card open until it is closed.
                _avaloniaNotificationManager.Show(
                    view,
                    type,
                    expiration ?? TimeSpan.Zero,
                    null,
                    null,
                    classes: cls);
            });
        }
    }
}
