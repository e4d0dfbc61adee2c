/*
 * Avalonia control for a confirmation message, whose text and buttons come from the
 * ConfirmViewModel in its DataContext, either given by the caller or a sample shown in the
 * designer.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;

namespace DalveTro;

public partial class MessageBoxConfirmView : UserControl
{
    public MessageBoxConfirmView()
    {
        InitializeComponent();
        // A sample warning model fills the designer preview only; at runtime this constructor sets
        // no DataContext.
        if (Design.IsDesignMode)
        {
            DataContext = new ConfirmViewModel(
                "Ingest Lock file Detected",
                "There is an ingestion lock present. Do you want to continue anyway?",
                "Continue to Process",
                "Cancel",
                NotificationType.Warning);
        }
    }

    /// <summary>
    /// Chaining to this() runs InitializeComponent before the caller's model is assigned.
    /// </summary>
    public MessageBoxConfirmView(ConfirmViewModel veiwModel) : this()
        => DataContext = veiwModel;
}
