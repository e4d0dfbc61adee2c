using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace DalveTro.Behaviors;

/// <summary>
/// Lets the user drag a list item onto another to move it there in the list's items (an
/// ObservableCollection), as the side menu does.
/// </summary>
public static class ListBoxDragDropBehavior
{
    private const string Format = "DalveTro.ListBoxItem";

    public static readonly AttachedProperty<bool> EnableDragDropProperty =
        AvaloniaProperty.RegisterAttached<ListBoxItem, bool>("EnableDragDrop", typeof(ListBoxDragDropBehavior));

    static ListBoxDragDropBehavior()
    {
        EnableDragDropProperty.Changed.AddClassHandler<ListBoxItem>((item, e) =>
        {
            var enable = e.NewValue is true;
            DragDrop.SetAllowDrop(item, enable);
            if (enable)
            {
                item.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved);
                item.AddHandler(DragDrop.DropEvent, OnDrop);
            }
            else
            {
                item.RemoveHandler(InputElement.PointerMovedEvent, OnPointerMoved);
                item.RemoveHandler(DragDrop.DropEvent, OnDrop);
            }
        });
    }

    public static bool GetEnableDragDrop(ListBoxItem item) => item.GetValue(EnableDragDropProperty);
    public static void SetEnableDragDrop(ListBoxItem item, bool value) => item.SetValue(EnableDragDropProperty, value);

    private static async void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not ListBoxItem item || !e.GetCurrentPoint(item).Properties.IsLeftButtonPressed)
            return;

        var data = new DataObject();
        data.Set(Format, item.DataContext!);
        await DragDrop.DoDragDrop(e, data, DragDropEffects.Move);
    }

    private static void OnDrop(object? sender, DragEventArgs e)
    {
        if (sender is not ListBoxItem target
            || target.FindAncestorOfType<ListBox>()?.ItemsSource is not System.Collections.IList items
            || e.Data.Get(Format) is not { } dragged)
            return;

        var from = items.IndexOf(dragged);
        var to = items.IndexOf(target.DataContext);
        if (from < 0 || to < 0 || from == to)
            return;

        items.RemoveAt(from);
        items.Insert(to, dragged);
    }
}
