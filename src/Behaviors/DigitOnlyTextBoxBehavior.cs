using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;

namespace DalveTro.Behaviors;

/// <summary>A TextBox that takes only digits: typed or pasted text with anything else is rejected.</summary>
public class DigitOnlyTextBoxBehavior : Behavior<TextBox>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject!.AddHandler(InputElement.TextInputEvent, OnTextInput, RoutingStrategies.Tunnel);
        AssociatedObject.PastingFromClipboard += OnPasting;
    }

    protected override void OnDetaching()
    {
        AssociatedObject!.RemoveHandler(InputElement.TextInputEvent, OnTextInput);
        AssociatedObject.PastingFromClipboard -= OnPasting;
        base.OnDetaching();
    }

    private static void OnTextInput(object? sender, TextInputEventArgs e)
    {
        if (e.Text is { } text && !text.All(char.IsAsciiDigit)) e.Handled = true;
    }

    private async void OnPasting(object? sender, RoutedEventArgs e)
    {
        if (sender is not TextBox textBox || TopLevel.GetTopLevel(textBox)?.Clipboard is not { } clipboard) return;
        e.Handled = true;
        var text = await clipboard.GetTextAsync();
        if (!string.IsNullOrEmpty(text) && text.All(char.IsAsciiDigit)) textBox.SelectedText = text;
    }
}
