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
}
