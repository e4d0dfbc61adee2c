using DalveTro.Services;
using SkiaSharp;

namespace DalveTro.Tests;

/// <summary>The program's tether file watcher (from its container) on a folder of the test's own: the cases the tether page's
/// shooting test does not take.</summary>
[Collection("Preferences")] // the tether page uses the same watcher
public class FileWatcherServiceTests
{
    [Fact]
    public async Task OnlyJpegsAreStagedWhileBusyADuplicateIsSilentAndAnUnconsumedImageKeepsItsSource()
    {
        using var dir = new TempDir();
        var watcher = TestApp.Get<FileWatcherService>();
        var (arrived, discarded, signal) = (new List<string>(), new List<string>(), new SemaphoreSlim(0));
        EventHandler<string> onArrived = (_, path) => { lock (arrived) arrived.Add(path); signal.Release(); };
        EventHandler<string> onDiscarded = (_, path) => { lock (discarded) discarded.Add(path); signal.Release(); };
        string Drop(string name, byte[] bytes)
        {
            var temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, dir.File(name)); // a rename from outside arrives as a Created event
            return dir.File(name);
        }
        async Task NextEvent() => Assert.True(await signal.WaitAsync(TimeSpan.FromSeconds(15)), "no watcher event within 15 s");
        watcher.NewImageArrived += onArrived;
        watcher.NewImageDiscarded += onDiscarded;
        watcher.StartWatching(dir.Path);
        try
        {
            Drop("notes.txt", [1, 2, 3]);
            Drop("scan.png", TestImages.Jpeg(SKColors.Green));
            var shot = TestImages.Jpeg(SKColors.Red);
            var source = Drop("a.jpg", shot);
            await NextEvent();
            var copy = Drop("a-copy.jpg", shot); // the same picture again (the camera's preferred copy): silent, and now the active source
            await Task.Delay(1500);
            var other = Drop("b.jpg", TestImages.Jpeg(SKColors.Blue));
            await NextEvent();

            var staged = Assert.Single(arrived);
            Assert.StartsWith(Path.Combine(dir.Path, "staging") + Path.DirectorySeparatorChar, staged);
            Assert.Equal("a.jpg", Path.GetFileName(staged));
            Assert.Equal([other], discarded);

            watcher.ResumeNewFileNotification(); // the staged copy was not taken: the sources stay for recovery
            Assert.True(File.Exists(source) && File.Exists(copy));
            Assert.False(Directory.Exists(Path.GetDirectoryName(staged)));
        }
        finally
        {
            watcher.NewImageArrived -= onArrived;
            watcher.NewImageDiscarded -= onDiscarded;
            watcher.StopWatching();
        }
    }
}
