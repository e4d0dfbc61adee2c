using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using DalveTro.Interfaces;
using SkiaSharp;

namespace DalveTro.Tests;

/// <summary>
/// Points LocalApplicationData (and so Global.BaseAppDataDir and preferences.json) at a throw-away
/// folder before any test touches Global, so tests never read or write the user's settings.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Init()
    {
        var dataHome = Path.Combine(Path.GetTempPath(), "dalvetro-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(dataHome, true); } catch (IOException) { }
        };
    }
}

/// <summary>A fresh folder per test, deleted on dispose.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dalvetro-test-" + Guid.NewGuid().ToString("N"))).FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

internal static class TestImages
{
    /// <summary>A plain JPEG of one colour; different colours give different bytes.</summary>
    public static byte[] Jpeg(SKColor color, int width = 64, int height = 48)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(color);
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90);
        return data.ToArray();
    }
}

/// <summary>
/// Settings of the program's ISettingsService (App.Services, stored in Preferences) set for one test;
/// the earlier values are put back on dispose. Use only in the Preferences collection.
/// </summary>
internal sealed class SettingsScope : IDisposable
{
    private readonly List<(PropertyInfo Property, object? Value)> _saved = [];

    public ISettingsService Settings { get; } = TestApp.Get<ISettingsService>();

    public SettingsScope Set<T>(Expression<Func<ISettingsService, T>> property, T value)
    {
        var info = (PropertyInfo)((MemberExpression)property.Body).Member;
        _saved.Add((info, info.GetValue(Settings)));
        info.SetValue(Settings, value);
        return this;
    }

    public void Dispose()
    {
        for (var i = _saved.Count - 1; i >= 0; i--)
            _saved[i].Property.SetValue(Settings, _saved[i].Value);
    }
}
