using Avalonia;
using Avalonia.Headless;
using Semi.Avalonia;

[assembly: AvaloniaTestApplication(typeof(DalveTro.Tests.TestApp))]

namespace DalveTro.Tests;

/// <summary>The headless application the view tests run in, with the theme the views use.</summary>
public class TestApp : Application
{
    public override void Initialize() => Styles.Add(new SemiTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
