using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(DalveTro.Tests.TestApp))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace DalveTro.Tests;

/// <summary>The program's own App on the headless platform; its views are registered as at start.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont()
            .AfterSetup(_ => App.RegisterViews());

    private static readonly Lazy<HeadlessUnitTestSession> Session = new(() => HeadlessUnitTestSession.GetOrStartForAssembly(typeof(TestApp).Assembly));

    /// <summary>Sets the app up on the session's thread (with the first job it runs) unless that has happened.
    /// Never waits on the session's thread from that thread: there the app is already set up.</summary>
    private static void EnsureApp()
    {
        if (App.Services is null)
            Session.Value.Dispatch(() => { }, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The program's container (App.Services, built by App.ConfigureServices when the app starts). A plain [Fact]
    /// may run before any [AvaloniaFact] has started the app, so this starts it first (the same session the tests run in).
    /// </summary>
    public static IServiceProvider Services
    {
        get
        {
            EnsureApp();
            return App.Services;
        }
    }

    /// <summary>A service from the program's container, as ServiceHelper.GetRequiredService gives it.</summary>
    public static T Get<T>() where T : notnull
    {
        EnsureApp();
        return ServiceHelper.GetRequiredService<T>();
    }
}
