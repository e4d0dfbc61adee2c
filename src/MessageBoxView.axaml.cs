/*
 * Shows a message box dialog. The supplied options are copied into a view-model that becomes the
 * DataContext. The view-model exposes the text, an icon and a colour picked from the notification
 * type, and two commands that close the shared dialog host with true for primary and false for
 * secondary. At design time the parameterless constructor fills in sample content; otherwise it
 * leaves DataContext unset.
 */
using System;

using Avalonia.Controls;
using Avalonia.Controls.Notifications;

using DalveTro.Services;

using System.Windows.Input;

namespace DalveTro;

public partial class MessageBoxView : UserControl
{
    public class MessageBoxOptions
    {
        public required string Title { get; init; }
        public required string Message { get; init; }
        /// <summary>
        /// Callers that give only Title and Message get a single "OK" button label.
        /// </summary>
        public string PrimaryText { get; init; } = "OK";
        public string? SecondaryText { get; init; }
        public NotificationType NotificationType { get; init; }
    }
    public MessageBoxView()
    {
        InitializeComponent();

        if (Avalonia.Controls.Design.IsDesignMode)
        {
            DataContext = new VM(new MessageBoxOptions
            {
                Title = "Confirm delete",
                Message = "This action cannot be undone. Proceed?",
                PrimaryText = "Delete",
                SecondaryText = "Cancel"
            });
        }
    }

    public MessageBoxView(MessageBoxOptions opts)
    {
        InitializeComponent();
        DataContext = new VM(opts);
    }

    public class VM
    {
        public string Title { get; }
        public string Message { get; }
        public string PrimaryText { get; }
        public string? SecondaryText { get; }
        /// <summary>
        /// False for null, empty or whitespace-only text, so "  " counts as having no secondary
        /// choice.
        /// </summary>
        public bool HasSecondary => !string.IsNullOrWhiteSpace(SecondaryText);

        public ICommand PrimaryCommand { get; }
        public ICommand SecondaryCommand { get; }
        public NotificationType NotificationType { get; }

        /// <summary>
        /// Any NotificationType without its own case falls back to the last icon string.
        /// </summary>
        public string Icon => NotificationType switch
        {
            NotificationType.Information => "mdi information",
            NotificationType.Warning => "fa-solid fa-triangle-exclamation",
            NotificationType.Error => "mdi alert-circle",
            NotificationType.Success => "fa-solid fa-check-circle",
            _ => "fa-solid fa-circle-info"
        };

        /// <summary>
        /// Colour strings pair one-to-one with the icon cases above, with the same fallback.
        /// </summary>
        public string IconColor => NotificationType switch
        {
            NotificationType.Information => "#2B6CB0",
            NotificationType.Warning => "#FF9800",
            NotificationType.Error => "#E34234",
            NotificationType.Success => "#4CAF50",
            _ => "#2196F3"
        };

        public VM(MessageBoxOptions o)
        {
            Title = o.Title;
            Message = o.Message;
            PrimaryText = o.PrimaryText;
            SecondaryText = o.SecondaryText;
            NotificationType = o.NotificationType;

            // The bool passed to Close is the dialog result, so the caller can tell which button
            // ended it.
            PrimaryCommand = new Relay(() => DialogHost.Instance.Close(true));
            SecondaryCommand = new Relay(() => DialogHost.Instance.Close(false));
        }
    }

    private class Relay : ICommand
    {
        private readonly Action _execute;
        public Relay(Action execute) => _execute = execute;
        /// <summary>
        /// Always executable and the parameter is ignored, so CanExecuteChanged is never raised.
        /// </summary>
        public bool CanExecute(object? p) => true;
        public void Execute(object? p) => _execute();
        public event EventHandler? CanExecuteChanged;
    }
}
