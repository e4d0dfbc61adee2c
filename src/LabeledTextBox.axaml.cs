/*
 * Wraps the markup's inner text box, textBoxLabeled, and a label border, and exposes the label,
 * text, font sizes and a numeric-only switch as styled properties. The constructor attaches tunnel
 * handlers for key and text input to the inner box. When IsNumericOnly is true, OnKeyDown and
 * OnTextInput mark non-digit input as handled before the text box gets it. Direct pointer handlers
 * swap the label border's brushes while the pointer is over the text box.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace DalveTro;

public partial class LabeledTextBox : UserControl
{
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<LabeledTextBox, string?>(nameof(Label));

    /// <summary>
    /// The default binding mode is two-way, so a plain binding on Text writes edits back to its
    /// source without stating Mode.
    /// </summary>
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<LabeledTextBox, string?>(nameof(Text), null, false, Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<double> LabelFontSizeProperty =
        AvaloniaProperty.Register<LabeledTextBox, double>(nameof(LabelFontSize), 10);

    public static readonly StyledProperty<double> TextFontSizeProperty =
        AvaloniaProperty.Register<LabeledTextBox, double>(nameof(TextFontSize), 14);

    public static readonly StyledProperty<bool> IsNumericOnlyProperty =
        AvaloniaProperty.Register<LabeledTextBox, bool>(nameof(IsNumericOnly), false);

    public LabeledTextBox()
    {
        InitializeComponent();

        // Tunnel routing runs these handlers before the inner text box's own handling, so setting
        // Handled here keeps the key or character from it.
        textBoxLabeled.AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        textBoxLabeled.AddHandler(TextInputEvent, OnTextInput, RoutingStrategies.Tunnel);

        textBoxLabeled.AddHandler(PointerEnteredEvent, TextBox_PointerEntered, RoutingStrategies.Direct);
        textBoxLabeled.AddHandler(PointerExitedEvent, TextBox_PointerExited, RoutingStrategies.Direct);
    }

    /// <summary>
    /// Sends focus to the inner text box, not to the user control itself.
    /// </summary>
    public void Focus()
    {
        textBoxLabeled.Focus();
    }


    public bool IsNumericOnly
    {
        get => GetValue(IsNumericOnlyProperty);
        set => SetValue(IsNumericOnlyProperty, value);
    }

    public string? Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public double LabelFontSize
    {
        get => GetValue(LabelFontSizeProperty);
        set => SetValue(LabelFontSizeProperty, value);
    }

    public double TextFontSize
    {
        get => GetValue(TextFontSizeProperty);
        set => SetValue(TextFontSizeProperty, value);
    }

    private void TextBox_PointerEntered(object? sender, PointerEventArgs e)
    {
        borderLabel.Background = new SolidColorBrush(Color.Parse("#ECECED"));
        borderLabel.BorderBrush = new SolidColorBrush(Color.Parse("#ECECED"));
    }

    /// <summary>
    /// Puts back the resting label background; the border brush gets the same value as on enter.
    /// </summary>
    private void TextBox_PointerExited(object? sender, PointerEventArgs e)
    {
        borderLabel.Background = new SolidColorBrush(Color.Parse("#F4F4F5"));
        borderLabel.BorderBrush = new SolidColorBrush(Color.Parse("#ECECED"));
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (!IsNumericOnly)
            return;

        if (IsControlKey(e.Key))
            return;

        if (IsDigitKey(e.Key))
            return;

        // While numeric-only is on, any other key, such as Up or a letter, is swallowed.
        e.Handled = true;
    }

    private void OnTextInput(object? sender, TextInputEventArgs e)
    {
        if (!IsNumericOnly)
            return;

        if (string.IsNullOrEmpty(e.Text))
            return;

        // One non-ASCII-digit character rejects the whole input, so "12a" inserts nothing rather
        // than "12".
        if (e.Text.Any(ch => ch < '0' || ch > '9'))
            e.Handled = true;
    }

    private static bool IsDigitKey(Key key)
    {
        return key >= Key.D0 && key <= Key.D9
            || key >= Key.NumPad0 && key <= Key.NumPad9;
    }

    private static bool IsControlKey(Key key)
    {
        // These editing and navigation keys stay allowed, so a numeric field can still be
        // corrected and left with Tab or Enter.
        return key == Key.Back
               || key == Key.Delete
               || key == Key.Left
               || key == Key.Right
               || key == Key.Home
               || key == Key.End
               || key == Key.Tab
               || key == Key.Enter;
    }
}
