using System.Collections.Concurrent;
using DalveTro.Services.AutoPrint;
using DalveTro.ViewModels;
using Microsoft.Extensions.Logging;

namespace DalveTro.Services;

/// <summary>
/// Watches one hot folder (not its subfolders) and hands each new JPEG or PDF, once its size has
/// settled, to the hot-folder processor with the rule's package. Files already there at start are
/// left alone; a file is printed once however many events it raises, and again only if its
/// content changes.
/// </summary>
public sealed class HotFolderWatcherService(IHotFolderAutoPrintFileProcessor processor, ILogger<HotFolderWatcherService> logger) : IDisposable
{
    private const int StableCheckMilliseconds = 200;
    private const int RequiredStableChecks = 3;
    private const int MaxStableAttempts = 150; // 30 seconds

    private readonly ConcurrentDictionary<string, byte> _inFlight = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _handled = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _printGate = new(1, 1);
    private FileSystemWatcher? _watcher;
    private CancellationTokenSource? _cts;
    private PrintPagePackageConfigViewModel? _package;

    public string? FolderPath { get; private set; }

    /// <summary>Raised after each file the processor handled.</summary>
    public event EventHandler<HotFolderAutoPrintFileProcessResult>? FileProcessed;

    public void Start(string folderPath, PrintPagePackageConfigViewModel package)
    {
        Stop();
        FolderPath = Path.GetFullPath(folderPath);
        _package = package;
        _cts = new CancellationTokenSource();
        _watcher = new FileSystemWatcher(FolderPath)
        {
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
        };
        _watcher.Created += (_, e) => OnFileEvent(e.FullPath);
        _watcher.Changed += (_, e) => OnFileEvent(e.FullPath);
        _watcher.Renamed += (_, e) => OnFileEvent(e.FullPath);
        _watcher.Error += (_, e) => logger.LogError(e.GetException(), "Hot folder watcher error in {Folder}", FolderPath);
        _watcher.EnableRaisingEvents = true;
        logger.LogInformation("Watching hot folder {Folder}", FolderPath);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        _watcher?.Dispose();
        _watcher = null;
    }

    private void OnFileEvent(string path)
    {
        if (!HotFolderAutoPrintFileProcessor.PrintableExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)) return;
        var token = _cts?.Token ?? CancellationToken.None;
        if (token.IsCancellationRequested || !_inFlight.TryAdd(path, 0)) return;
        _ = Task.Run(() => HandleAsync(path, token));
    }

    private async Task HandleAsync(string path, CancellationToken token)
    {
        try
        {
            var signature = await WaitUntilStableAsync(path, token);
            if (signature is null || !_handled.TryAdd(signature, 0)) return;

            await _printGate.WaitAsync(token);
            try
            {
                var result = await processor.ProcessAsync(new HotFolderAutoPrintFileProcessRequest { FilePath = path, TargetPackage = _package! }, token);
                FileProcessed?.Invoke(this, result);
            }
            finally
            {
                _printGate.Release();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Hot folder file {FileName} could not be handled.", AutoPrintLogSanitizer.FileName(path));
        }
        finally
        {
            _inFlight.TryRemove(path, out _);
        }
    }

    /// <summary>
    /// Waits until size and write time stay the same for three checks and the file opens for
    /// reading; returns "path|size|ticks", or null if the file went away or never settled.
    /// </summary>
    private static async Task<string?> WaitUntilStableAsync(string path, CancellationToken token)
    {
        string? last = null;
        var stable = 0;
        for (var attempt = 0; attempt < MaxStableAttempts; attempt++)
        {
            await Task.Delay(StableCheckMilliseconds, token);
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            var current = $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
            stable = current == last && info.Length > 0 ? stable + 1 : 0;
            last = current;
            if (stable < RequiredStableChecks) continue;
            try
            {
                using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                return current;
            }
            catch (IOException)
            {
                stable = 0;
            }
        }

        return null;
    }

    public void Dispose()
    {
        Stop();
        _printGate.Dispose();
    }
}
