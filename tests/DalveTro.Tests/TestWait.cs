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
}
