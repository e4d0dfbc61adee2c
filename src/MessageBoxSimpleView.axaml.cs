/*
 * Defines a simple message box control that shows a title, a message and one button. Options are
 * copied into a view model that becomes the DataContext. The view model derives an icon class and
 * a color from the notification type. Its button command calls Close(true) on the shared
 * DialogHost instance. In the designer, the parameterless constructor supplies sample error
 * content so the layout previews populated.
 */
using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using DalveTro.Services;

namespace DalveTro
{
    public partial class MessageBoxSimpleView : UserControl
    {
        public MessageBoxSimpleView()
        {
            InitializeComponent();

            // Sample data is set only at design time, so at runtime this constructor leaves
            // DataContext unset and the caller must assign one.
            if (Design.IsDesignMode)
            {
                DataContext = new VM(new MessageBoxOptions
                {
                    Title = "Data not found",
                    Message = "Unable to process data.Try again",
                    PrimaryText = "Ok",
                    NotificationType = NotificationType.Error
                });
            }
        }

        /// <summary>
        /// The VM copies the values once and exposes get-only properties, so the view shows a fixed
        /// snapshot of these options.
        /// </summary>
        public MessageBoxSimpleView(MessageBoxOptions opts)
        {
            InitializeComponent();
            DataContext = new VM(opts);
        }

        public class MessageBoxOptions
        {
            public required string Title { get; init; }
            public required string Message { get; init; }
            /// <summary>
            /// PrimaryText falls back to "OK" when it is not set, while the object initializer must
            /// give Title and Message.
            /// </summary>
            public string PrimaryText { get; init; } = "OK";
            public NotificationType NotificationType { get; init; }

        }

        public class VM
        {
            public string Title { get; }
            public string Message { get; }
            public string PrimaryText { get; }
            public ICommand PrimaryCommand { get; }
            public NotificationType NotificationType { get; }
            public string Icon
            {
                get
                {
                    // For example, NotificationType.Warning yields "fa-solid
                    // fa-triangle-exclamation", and any value not listed falls to the default arm.
                    var icon = NotificationType switch
                    {
                        NotificationType.Information => "mdi information",
                        NotificationType.Warning => "fa-solid fa-triangle-exclamation",
                        NotificationType.Error => "fa-solid fa-circle-xmark",
                        NotificationType.Success => "fa-solid fa-check-circle",
                        _ => "fa-solid fa-circle-info"
                    };
                    return icon;
                }
            }
            public string IconColor
            {
                get
                {
                    // This uses the same cases as Icon, so each notification type pairs one icon
                    // with one color.
                    var color = NotificationType switch
                    {
                        NotificationType.Information => "#2B6CB0",
                        NotificationType.Warning => "#FF9800",
                        NotificationType.Error => "#F93920",
                        NotificationType.Success => "#3BB346",
                        _ => "#2196F3"
                    };
                    return color;
                }
            }
            public VM(MessageBoxOptions o)
            {
                Title = o.Title;
                Message = o.Message;
                PrimaryText = o.PrimaryText;
                NotificationType = o.NotificationType;
                // The primary button calls Close(true) on DialogHost.Instance, passing true as the
                // result.
                PrimaryCommand = new Relay(() =>
                {
                    DialogHost.Instance.Close(true);
                });
            }
        }
        /// <summary>
        /// This command wrapper can always execute, and it runs the stored action without using the
        /// parameter.
        /// </summary>
        private class Relay : ICommand
        {
            private readonly Action _execute;
            public Relay(Action execute) { _execute = execute; }
            public bool CanExecute(object? parameter) => true;
            public void Execute(object? parameter) => _execute();
            public event EventHandler? CanExecuteChanged;
        }
    }
}
