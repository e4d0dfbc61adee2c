using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Xaml.Interactivity;
using DalveTro.Behaviors;

namespace DalveTro.Tests;

/// <summary>The input rules of the Get Orders / Team Photos number boxes.</summary>
public class PhotosBehaviorTests
{
    [AvaloniaFact]
    public void LengthRuleMarksShortLongAndNonDigitTextInvalid()
    {
        var box = new TextBox();
        Interaction.GetBehaviors(box).Add(new TextBoxLengthInvalidBehavior { MinLength = 3, MaxLength = 4, IsNumbersOnly = true });

        bool InvalidWith(string text) { box.Text = text; return DataValidationErrors.GetHasErrors(box); }

        Assert.False(InvalidWith(""));
        Assert.True(InvalidWith("50"));
        Assert.False(InvalidWith("503"));
        Assert.False(InvalidWith("5031"));
        Assert.True(InvalidWith("50311"));
        Assert.True(InvalidWith("50a1"));
    }

    [AvaloniaFact]
    public void DigitOnlyBoxRejectsTypedLetters()
    {
        var box = new TextBox();
        Interaction.GetBehaviors(box).Add(new DigitOnlyTextBoxBehavior());
        var window = new Window { Content = box };
        window.Show();
        box.Focus();

        foreach (var key in new[] { "5", "0", "a", "3", "1-" }) window.KeyTextInput(key);

        Assert.Equal("503", box.Text);
        window.Close();
    }
}
