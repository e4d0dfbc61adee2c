using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Xaml.Interactivity;

namespace DalveTro.Behaviors;

/// <summary>
/// Marks a text control invalid (data-validation error) while its text is outside
/// MinLength..MaxLength or, with IsNumbersOnly, not all digits; with IsRequired, also while it is
/// empty. Otherwise empty text is valid (nothing typed yet).
/// </summary>
public abstract class LengthInvalidBehavior<TControl>(AvaloniaProperty textProperty) : Behavior<TControl>
    where TControl : Control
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
        if (e.Property != textProperty || AssociatedObject is not { } control) return;
        var error = Check(control.GetValue(textProperty) as string);
        DataValidationErrors.SetError(control, error is null ? null : new DataValidationException(error));
    }

    /// <summary>Why the text is invalid, or null when it is valid.</summary>
    private string? Check(string? text)
    {
        if (string.IsNullOrEmpty(text)) return IsRequired ? "Required" : null;
        if (IsNumbersOnly && !text.All(char.IsAsciiDigit)) return "Digits only";
        if (text.Length < MinLength || text.Length > MaxLength)
            return MinLength == MaxLength ? $"{MinLength} characters" : $"{MinLength} to {MaxLength} characters";
        return null;
    }
}

public class TextBoxLengthInvalidBehavior() : LengthInvalidBehavior<TextBox>(TextBox.TextProperty);

public class AutoCompleteBoxLengthInvalidBehavior() : LengthInvalidBehavior<AutoCompleteBox>(AutoCompleteBox.TextProperty);
