using Avalonia.Controls;
using Avalonia.LogicalTree;
using DalveTro.Services;

namespace DalveTro.Tests;

internal static class TestWait
{
    /// <summary>Polls until the condition holds; fails after the timeout.</summary>
    public static async Task Until(Func<bool> condition, int timeoutSeconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the condition.");
            await Task.Delay(50);
        }
    }

    /// <summary>The texts of the program's open message box.</summary>
    public static string DialogText() =>
        string.Join(" | ", DialogHost.Instance.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));

    /// <summary>Runs a page command that ends in a message box; answers the box and gives back its texts.</summary>
    public static async Task<string> AnsweringTheDialog(Task run, object? answer = null)
    {
        await Until(() => DialogHost.Instance.IsDialogOpen, 60);
        var text = DialogText();
        DialogHost.Instance.Close(answer ?? true);
        await run;
        return text;
    }
}
