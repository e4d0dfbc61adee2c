using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Xaml.Interactivity;
using DalveTro.Behaviors;

namespace DalveTro.Tests;

/// <summary>The required player fields.</summary>
public class TetherFormBehaviorTests
{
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
