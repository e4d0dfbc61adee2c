using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;

namespace DalveTro.Behaviors;

/// <summary>A click into the control's text box selects all its text, so what is typed next replaces it.</summary>
public class SelectAllOnClickBehavior : Behavior<Control>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject!.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    protected override void OnDetaching()
    {
        AssociatedObject!.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
        base.OnDetaching();
    }

    // On release, after the text box has placed its caret on the press.
    private static void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        => (e.Source as Visual)?.FindAncestorOfType<TextBox>(includeSelf: true)?.SelectAll();
}
