using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Xaml.Interactivity;

namespace DalveTro.Behaviors;

/// <summary>Marks a TextBox invalid (data-validation error) while its text is outside MinLength..MaxLength or, with IsNumbersOnly, not all digits; with IsRequired, also while it is empty.</summary>
public class TextBoxLengthInvalidBehavior : Behavior<TextBox>
{
    public int MinLength { get; set; }
    public int MaxLength { get; set; } = int.MaxValue;
    public bool IsNumbersOnly { get; set; }
    public bool IsRequired { get; set; }

    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject!.PropertyChanged += OnPropertyChanged;
    }

    protected override void OnDetaching()
    {
        AssociatedObject!.PropertyChanged -= OnPropertyChanged;
        base.OnDetaching();
    }

    private void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != TextBox.TextProperty || AssociatedObject is not { } textBox) return;
        var error = IsRequired && string.IsNullOrEmpty(textBox.Text)
            ? "Required"
            : LengthRule.Check(textBox.Text, MinLength, MaxLength, IsNumbersOnly);
        DataValidationErrors.SetError(textBox, error is null ? null : new DataValidationException(error));
    }
}
