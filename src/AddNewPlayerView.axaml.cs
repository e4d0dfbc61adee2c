/*
 * Focuses the jersey text box, with the caret after any existing text, each time the view is
 * attached to the visual tree.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DalveTro.ViewModels;

namespace DalveTro;

public partial class AddNewPlayerView : UserControl
{
    public AddNewPlayerView()
    {
        InitializeComponent();
        AttachedToVisualTree += AddNewPlayerView_AttachedToVisualTree;
    }
    private void AddNewPlayerView_AttachedToVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Posting at Input priority runs the focus call in a later dispatcher pass rather than
        // inside the attach event; null Text gives a caret position of 0.
        Dispatcher.UIThread.Post(() =>
        {
            int len = textBoxJersey.Text?.Length ?? 0;
            textBoxJersey.Focus();
            textBoxJersey.SelectionStart = len;
            textBoxJersey.SelectionEnd = len;
        }, DispatcherPriority.Input);
    }
}
