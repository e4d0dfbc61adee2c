using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Xaml.Interactivity;

namespace DalveTro.Behaviors;

/// <summary>Marks an AutoCompleteBox invalid while its text is outside MinLength..MaxLength or, with IsNumbersOnly, not all digits.</summary>
public class AutoCompleteBoxLengthInvalidBehavior : Behavior<AutoCompleteBox>
{
    public int MinLength { get; set; }
    public int MaxLength { get; set; } = int.MaxValue;
    public bool IsNumbersOnly { get; set; }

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
        if (e.Property != AutoCompleteBox.TextProperty || AssociatedObject is not { } box) return;
        var error = LengthRule.Check(box.Text, MinLength, MaxLength, IsNumbersOnly);
        DataValidationErrors.SetError(box, error is null ? null : new DataValidationException(error));
    }
}
