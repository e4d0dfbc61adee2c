using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalveTro.Services;

/// <summary>
/// The program-wide modal layer: the main window holds <see cref="Instance"/> over its content.
/// A dialog asked for while another is open stands on top of it; Close answers the top one.
/// Called on the UI thread only.
/// </summary>
public class DialogHost : Panel
{
    public static DialogHost Instance { get; } = new();

    private readonly Stack<(Control Layer, Action<object?> Complete)> _open = new();

    public DialogHost()
    {
        IsVisible = false;
    }

    public bool IsDialogOpen => _open.Count > 0;

    public Task<T> ShowAsync<T>(Control content)
    {
        var completion = new TaskCompletionSource<T>();
        var layer = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)),
            Child = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = content
            }
        };

        _open.Push((layer, result => completion.TrySetResult(result is T typed ? typed : default!)));
        Children.Add(layer);
        IsVisible = true;
        return completion.Task;
    }

    public void Close(object? result)
    {
        if (!_open.TryPop(out var top))
            return;

        Children.Remove(top.Layer);
        IsVisible = _open.Count > 0;
        top.Complete(result);
    }

    public void Close<T>(T? result) => Close((object?)result);
}
