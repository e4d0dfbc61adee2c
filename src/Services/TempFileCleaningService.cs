/*
 * Periodically deletes old image files (png, jpg, jpeg) from the print-preview and auto-print temp
 * folders and their subfolders, then prunes empty subfolders of the auto-print folder. Start
 * launches one background loop driven by a PeriodicTimer; each tick runs a full scan against a
 * cutoff of now minus the retention hours. Stop cancels the shared token and clears the state, and
 * Dispose calls Stop. File-level and folder-level errors are logged or skipped so one bad entry
 * does not end the scan.
 */
using DalveTro.Interfaces;
using Serilog;

namespace DalveTro.Services;

public sealed class TempFileCleaningService : IBackgroundService, IDisposable
{
    /// <summary>
    /// PeriodicTimer's first tick arrives one full period after Start, so no scan runs at startup.
    /// </summary>
    private readonly TimeSpan _period = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Each pattern is a separate recursive pass over the folder.
    /// </summary>
    private readonly string[] _patterns = { "*.png", "*.jpg", "*.jpeg" };

    // Multiple temp folders to scan
    private readonly string[] _tempDirectories =
    {
        Global.PrintPreviewTempDir,
        Global.AutoPrintTempDir
    };

    /// <summary>
    /// At 12:00 UTC with 4 hours the cutoff is 08:00; a file last written at 08:30 is kept, one
    /// written at 08:00 or earlier is deleted, since only strictly newer entries are skipped.
    /// </summary>
    private int _retentionHours = 4;

    /// <summary>
    /// A non-null token source is the only marker that the loop is running.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _worker;

    public void Start()
    {
        // A repeated Start is a no-op, so only one loop exists at a time.
        if (_cts != null)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        // Not awaited; RunAsync catches its own exceptions, so the task ends without faulting.
        _worker = RunAsync(_cts.Token);
    }

    public void Stop()
    {
        if (_cts == null)
        {
            return;
        }

        try
        {
            // Cancelling wakes the timer wait or stops a scan at its next token check; Stop does
            // not wait for the loop to finish.
            _cts?.Cancel();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "TempFileCleaningService stopping with warning.");
        }
        finally
        {
            // Clearing the fields lets a later Start create a fresh loop.
            _worker = null;
            _cts?.Dispose();
            _cts = null;
        }
    }


    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            using var timer = new PeriodicTimer(_period);
            // Cancellation surfaces here as OperationCanceledException; any other exception ends
            // the loop, and Start does nothing until Stop clears _cts.
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                DeleteTempFiles(token);
            }
        }
        catch (OperationCanceledException)
        {
            /* normal */
        }
        catch (Exception ex)
        {
            Log.Error(ex, "TempFileCleaningService crashed; will stop.");
        }
    }

    private void DeleteTempFiles(CancellationToken token)
    {
        try
        {
            // One cutoff per scan, shared by every folder in it.
            var cutoffUtc = DateTime.UtcNow.AddHours(-_retentionHours);
            foreach (var tempDir in _tempDirectories)
            {
                // Unset or absent folders are skipped without logging.
                if (string.IsNullOrWhiteSpace(tempDir) || !Directory.Exists(tempDir))
                {
                    continue;
                }

                DeleteTempFilesFromDir(tempDir, cutoffUtc, token);
                // Files go first so folders they emptied can be pruned in the same pass.
                if (string.Equals(tempDir, Global.AutoPrintTempDir, StringComparison.OrdinalIgnoreCase))
                {
                    DeleteEmptyDirectories(tempDir, cutoffUtc, token);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // normal
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error during log cleanup scan.");
        }
    }

    private void DeleteTempFilesFromDir(string tempDir, DateTime cutoffUtc, CancellationToken token)
    {
        foreach (var file in EnumerateFiles(tempDir, _patterns, token))
        {
            // Throws into DeleteTempFiles, which treats it as a normal end of the scan.
            token.ThrowIfCancellationRequested();

            // Errors are caught per file, so one locked or protected file is logged and the rest
            // are still processed.
            try
            {
                var fi = new FileInfo(file);
                if (fi.LastWriteTimeUtc > cutoffUtc)
                {
                    continue;
                }

                // Windows refuses to delete a read-only file, so the flag is cleared first.
                if (fi.IsReadOnly)
                {
                    fi.IsReadOnly = false;
                }

                fi.Delete();
            }
            catch (IOException ioEx)
            {
                Log.Error(ioEx, "File in use or IO error while deleting {File}", file);
            }
            catch (UnauthorizedAccessException uaEx)
            {
                Log.Error(uaEx, "No permission to delete {File}", file);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unexpected error deleting {File}", file);
            }
        }
    }

    private static IEnumerable<string> EnumerateFiles(
        string dir,
        IEnumerable<string> patterns,
        CancellationToken token)
    {
        // Folders that cannot be read are skipped instead of aborting the enumeration.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };

        foreach (var pattern in patterns)
        {
            IEnumerable<string> files;
            try
            {
                files = Directory.EnumerateFiles(dir, pattern, options);
            }
            catch
            {
                // A pattern whose enumeration cannot be started is skipped and the next one is
                // tried.
                continue;
            }

            foreach (var f in files)
            {
                // Ends quietly instead of throwing; the caller's own token check handles
                // cancellation.
                if (token.IsCancellationRequested)
                {
                    yield break;
                }

                yield return f;
            }
        }
    }

    private static void DeleteEmptyDirectories(string tempDir, DateTime cutoffUtc, CancellationToken token)
    {
        if (!Directory.Exists(tempDir))
        {
            return;
        }

        // A child path is always longer than its parent ("a\b\c" before "a\b"), so inner folders
        // are removed before their parents are tested for emptiness.
        foreach (var subDir in Directory
                     .EnumerateDirectories(tempDir, "*", SearchOption.AllDirectories)
                     .OrderByDescending(path => path.Length)) // delete deepest first
        {
            token.ThrowIfCancellationRequested();

            try
            {
                var di = new DirectoryInfo(subDir);
                if (di.LastWriteTimeUtc > cutoffUtc)
                {
                    continue;
                }

                // Only folders with no files or subfolders are removed; Delete here is not
                // recursive.
                var hasAny = Directory.EnumerateFileSystemEntries(subDir).Any();
                if (!hasAny)
                {
                    di.Delete();
                }
            }
            catch (IOException)
            {
                // directory in use; try again next cycle
            }
            catch (UnauthorizedAccessException)
            {
                // no permission; skip
            }
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
