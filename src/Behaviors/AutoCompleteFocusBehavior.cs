using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;

namespace DalveTro.Behaviors;

/// <summary>When an AutoCompleteBox gets focus, its inner TextBox takes it with the text selected, so typing replaces the old value.</summary>
public class AutoCompleteFocusBehavior : Behavior<AutoCompleteBox>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject!.GotFocus += OnGotFocus;
    }

    protected override void OnDetaching()
    {
        AssociatedObject!.GotFocus -= OnGotFocus;
        base.OnDetaching();
    }

    private void OnGotFocus(object? sender, GotFocusEventArgs e)
    {
        if (AssociatedObject?.FindDescendantOfType<TextBox>() is not { } textBox) return;
        if (!textBox.IsFocused) textBox.Focus();
        textBox.SelectAll();
    }
}
