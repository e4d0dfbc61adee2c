/*
 * Shows modal dialogs through the shared DialogHost and returns when the user closes them. Every
 * method follows the same shape. If it is already on the Avalonia UI thread, it builds the view
 * and awaits DialogHost.Instance.ShowAsync directly. Otherwise it wraps the same work in
 * Dispatcher.UIThread.InvokeAsync, so the control is created and shown on the UI thread. Alerts,
 * errors and successes use the simple view with one OK button and differ only in notification
 * type, while confirmations and ShowModal return the value the dialog closes with.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using DalveTro.Interfaces;
using System;
using System.Threading.Tasks;

namespace DalveTro.Services;

public class MessageBoxService : IMessageBoxService
{
    public async Task ShowAlert(string title, string message)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            var control = new MessageBoxSimpleView(
                new MessageBoxSimpleView.MessageBoxOptions { Title = title, Message = message, PrimaryText = "OK" });

            // The bool the dialog closes with is discarded; awaiting only holds the caller until
            // the alert is dismissed.
            await DialogHost.Instance.ShowAsync<bool>(control);
        }
        else
        {
            // Because the lambda is async, InvokeAsync returns a task for the inner work, so
            // awaiting it waits for the dialog to close and not merely for the work to be queued.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var control = new MessageBoxSimpleView(
                    new MessageBoxSimpleView.MessageBoxOptions
                    {
                        Title = title,
                        Message = message,
                        PrimaryText = "OK"
                    });
                await DialogHost.Instance.ShowAsync<bool>(control);
            });
        }
    }

    public async Task<bool> ShowConfirm(string title, string message, string accept, string cancel)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            // Confirm dialogs built from plain strings always use the Warning notification type.
            var control = new MessageBoxConfirmView(new ConfirmViewModel(title, message, accept, cancel, global::Avalonia.Controls.Notifications.NotificationType.Warning));
            return await DialogHost.Instance.ShowAsync<bool>(control);
        }

        return await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var control = new MessageBoxConfirmView(new ConfirmViewModel(title, message, accept, cancel, global::Avalonia.Controls.Notifications.NotificationType.Warning));
            return await DialogHost.Instance.ShowAsync<bool>(control);
        }
        );
    }

    public async Task<bool> ShowConfirm(ConfirmViewModel confirmViewModel)
    {
        // This is checked before any dispatching, so a null argument throws on the caller's
        // thread.
        ArgumentNullException.ThrowIfNull(confirmViewModel);

        if (Dispatcher.UIThread.CheckAccess())
        {
            // A ConfirmPhotoViewModel gets the photo variant of the confirm view, and any other
            // ConfirmViewModel gets the plain one.
            Control control = confirmViewModel is ConfirmPhotoViewModel p
                ? new MessageBoxPhotoConfirmView(p)
                : new MessageBoxConfirmView(confirmViewModel);
            return await DialogHost.Instance.ShowAsync<bool>(control);
        }

        return await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            Control control = confirmViewModel is ConfirmPhotoViewModel p
                ? new MessageBoxPhotoConfirmView(p)
                : new MessageBoxConfirmView(confirmViewModel);
            return await DialogHost.Instance.ShowAsync<bool>(control);
        }
        );
    }

    public async Task<TViewModel?> ShowModal<TViewModel>(TViewModel vm) where TViewModel : class
    {
        ArgumentNullException.ThrowIfNull(vm);

        if (Dispatcher.UIThread.CheckAccess())
        {
            return await InternalShow();
        }
        else
        {
            // The local function is passed as a method group, so the view lookup and the dialog
            // both run on the UI thread.
            return await Dispatcher.UIThread.InvokeAsync(InternalShow);
        }


        async Task<TViewModel?> InternalShow()
        {
            // ViewLocator maps the view model to its view; a null result throws, and the exception
            // surfaces through the returned task.
            var control = new ViewLocator().Build(vm)
                ?? throw new InvalidOperationException("No view mapped for " + typeof(TViewModel).Name);

            // The DataContext is assigned only when the built view is not already bound to this
            // exact instance, so the dialog always works on the caller's object.
            if (!ReferenceEquals(control.DataContext, vm))
                control.DataContext = vm;

            // Returns what the dialog closes with, which may be null.
            return await DialogHost.Instance.ShowAsync<TViewModel?>(control);
        }
    }

    public async Task ShowError(string title, string message)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            // Same as ShowAlert except for the Error notification type.
            var control = new MessageBoxSimpleView(
                new MessageBoxSimpleView.MessageBoxOptions
                {
                    Title = title,
                    Message = message,
                    PrimaryText = "OK",
                    NotificationType = Avalonia.Controls.Notifications.NotificationType.Error
                });
            await DialogHost.Instance.ShowAsync<bool>(control);
        }
        else
        {
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var control = new MessageBoxSimpleView(
                    new MessageBoxSimpleView.MessageBoxOptions
                    {
                        Title = title,
                        Message = message,
                        PrimaryText = "OK",
                        NotificationType = Avalonia.Controls.Notifications.NotificationType.Error
                    });
                await DialogHost.Instance.ShowAsync<bool>(control);
            });
        }
    }

    public async Task ShowSuccess(string title, string message)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            var control = new MessageBoxSimpleView(
                new MessageBoxSimpleView.MessageBoxOptions
                {
                    Title = title,
                    Message = message,
                    PrimaryText = "OK",
                    NotificationType = global::Avalonia.Controls.Notifications.NotificationType.Success
                });
            await DialogHost.Instance.ShowAsync<bool>(control);
        }
        else
        {
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var control = new MessageBoxSimpleView(
                    new MessageBoxSimpleView.MessageBoxOptions
                    {
                        Title = title,
                        Message = message,
                        PrimaryText = "OK",
                        NotificationType = global::Avalonia.Controls.Notifications.NotificationType.Success
                    });
                await DialogHost.Instance.ShowAsync<bool>(control);
            });
        }
    }
}
