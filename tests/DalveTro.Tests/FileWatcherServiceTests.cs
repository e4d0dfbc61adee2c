using DalveTro.Services;
using Microsoft.Extensions.Logging.Abstractions;
using SkiaSharp;

namespace DalveTro.Tests;

public class FileWatcherServiceTests : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    private readonly TempDir _dir = new();
    // A watcher of its own per test (the program's is one shared instance): each test watches its own folder and disposes it.
    private readonly FileWatcherService _watcher = new(NullLogger<FileWatcherService>.Instance);
    private readonly List<string> _arrived = [];
    private readonly List<string> _discarded = [];
    private readonly SemaphoreSlim _signal = new(0);

    public FileWatcherServiceTests()
    {
        _watcher.NewImageArrived += (_, path) => { lock (_arrived) _arrived.Add(path); _signal.Release(); };
        _watcher.NewImageDiscarded += (_, path) => { lock (_discarded) _discarded.Add(path); _signal.Release(); };
        _watcher.StartWatching(_dir.Path);
    }

    public void Dispose()
    {
        _watcher.Dispose();
        _dir.Dispose();
    }

    private string Drop(string name, byte[] bytes)
    {
        var temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllBytes(temp, bytes);
        var target = _dir.File(name);
        File.Move(temp, target); // a rename from outside arrives as a Created event
        return target;
    }

    private async Task NextEvent() => Assert.True(await _signal.WaitAsync(Timeout), "no watcher event within 15 s");

    [Fact]
    public async Task NewJpegIsStagedAndAnnouncedWhileOtherFilesAreIgnored()
    {
        Drop("notes.txt", [1, 2, 3]);
        Drop("scan.png", TestImages.Jpeg(SKColors.Green));
        var source = Drop("shot.jpg", TestImages.Jpeg(SKColors.Red));

        await NextEvent();

        var staged = Assert.Single(_arrived);
        Assert.StartsWith(Path.Combine(_dir.Path, "staging") + Path.DirectorySeparatorChar, staged);
        Assert.Equal("shot.jpg", Path.GetFileName(staged));
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(staged));
        Assert.Empty(_discarded);
    }

    [Fact]
    public async Task WhileBusyANewImageIsDiscardedButADuplicateIsSilent()
    {
        var shot = TestImages.Jpeg(SKColors.Red);
        Drop("a.jpg", shot);
        await NextEvent();

        Drop("a-copy.jpg", shot);
        await Task.Delay(1500);
        var other = Drop("b.jpg", TestImages.Jpeg(SKColors.Blue));
        await NextEvent();

        Assert.Single(_arrived);
        Assert.Equal([other], _discarded);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ResumeDeletesTheSourceOnlyWhenTheStagedFileWasConsumed(bool consumed)
    {
        var source = Drop("a.jpg", TestImages.Jpeg(SKColors.Red));
        await NextEvent();
        var staged = _arrived[0];
        if (consumed) File.Move(staged, _dir.File("sorted.jpg"));

        _watcher.ResumeNewFileNotification();

        Assert.Equal(!consumed, File.Exists(source));
        Assert.False(File.Exists(staged));
        Assert.False(Directory.Exists(Path.GetDirectoryName(staged)));
    }

    [Fact]
    public async Task AfterResumeTheNextImageIsAnnounced()
    {
        Drop("a.jpg", TestImages.Jpeg(SKColors.Red));
        await NextEvent();
        _watcher.ResumeNewFileNotification();

        Drop("b.jpg", TestImages.Jpeg(SKColors.Blue));
        await NextEvent();

        Assert.Equal(["a.jpg", "b.jpg"], _arrived.Select(Path.GetFileName));
        Assert.Empty(_discarded);
    }
}
