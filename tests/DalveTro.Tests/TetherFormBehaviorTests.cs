using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Xaml.Interactivity;
using DalveTro.Behaviors;

namespace DalveTro.Tests;

/// <summary>The photographer box (digits, 3-4 long) and the required player fields.</summary>
public class TetherFormBehaviorTests
{
    [AvaloniaFact]
    public void PhotographerBoxTakesDigitsAndFlagsABadLength()
    {
        var box = new TextBox();
        new Window { Content = box }.Show();
        Interaction.GetBehaviors(box).Add(new DigitOnlyTextBoxBehavior());
        Interaction.GetBehaviors(box).Add(new TextBoxLengthInvalidBehavior { MinLength = 3, MaxLength = 4, IsNumbersOnly = true, IsRequired = true });

        box.Text = "1a2";
        Assert.Equal("12", box.Text);
        Assert.True(DataValidationErrors.GetHasErrors(box));

        box.Text = "123";
        Assert.False(DataValidationErrors.GetHasErrors(box));
    }

    [AvaloniaFact]
    public void RequiredFieldIsFlaggedOnlyWhileRequired()
    {
        var box = new TextBox();
        new Window { Content = box }.Show();
        var required = new RequiredTextBoxBehavior();
        Interaction.GetBehaviors(box).Add(required);
        Assert.False(DataValidationErrors.GetHasErrors(box));

        required.IsRequired = true;
        Assert.True(DataValidationErrors.GetHasErrors(box));

        box.Text = "Lee";
        Assert.False(DataValidationErrors.GetHasErrors(box));
    }
}
