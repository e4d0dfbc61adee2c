using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Xaml.Interactivity;

namespace DalveTro.Behaviors;

/// <summary>A NumericUpDown whose text box takes only digits (<see cref="DigitOnlyTextBoxBehavior"/> on its template's text box).</summary>
public class NumericOnlyBehaviorNumericControl : Behavior<NumericUpDown>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject!.TemplateApplied += OnTemplateApplied;
    }

    protected override void OnDetaching()
    {
        AssociatedObject!.TemplateApplied -= OnTemplateApplied;
        base.OnDetaching();
    }

    private static void OnTemplateApplied(object? sender, TemplateAppliedEventArgs e)
    {
        if (e.NameScope.Find<TextBox>("PART_TextBox") is { } textBox)
            Interaction.GetBehaviors(textBox).Add(new DigitOnlyTextBoxBehavior());
    }
}
