/*
 * Deletes old log files in the background. Start launches a loop that wakes every five minutes on
 * a PeriodicTimer and scans the top level of Global.LogFolderPath for files matching the name
 * patterns. Any file not written within the retention window is deleted. Start and Stop share one
 * CancellationTokenSource, which is both the running flag and the stop signal, and Dispose simply
 * calls Stop. Errors on single files are logged and skipped, and a failed scan is logged without
 * ending the loop.
 */
using DalveTro.Interfaces;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DalveTro.Services;

public sealed class LogCleanUpService : IBackgroundService, IDisposable
{
    private CancellationTokenSource? _cts;
    private Task? _worker;
    /// <summary>
    /// This is also the delay before the first scan, because the timer's first tick comes one full
    /// period after Start.
    /// </summary>
    private readonly TimeSpan _period = TimeSpan.FromMinutes(5);
    /// <summary>
    /// For example, with 4 days a file last written 5 days ago is deleted and one written 3 days
    /// ago is kept.
    /// </summary>
    private readonly int _retentionDays = 4;
    private readonly string[] _patterns = new[] { "*.txt", "*.log", "*.log.*" };

    public void Start()
    {
        // A non-null source means a loop is already running, so a second Start is ignored; once
        // Stop clears it, Start can run again.
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        _worker = RunAsync(_cts.Token);
    }

    public void Stop()
    {
        if (_cts is null) return;
        try
        {
            _cts?.Cancel();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "LogCleanUpService stopping with warning.");
        }
        finally
        {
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

            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                DeleteLogFiles(token);
            }
        }
        catch (OperationCanceledException)
        {
            // expected during stop
        }
        catch (Exception ex)
        {
            Log.Error(ex, "LogCleanUpService crashed; will stop.");
        }
    }

    private void DeleteLogFiles(CancellationToken token)
    {
        try
        {
            var folder = Global.LogFolderPath;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return;

            var threshold = DateTime.UtcNow.AddDays(-_retentionDays);

            // A file matched by two patterns, such as a.log.txt, is yielded once per matching
            // pattern.
            foreach (var file in EnumerateFiles(folder, _patterns, token))
            {
                token.ThrowIfCancellationRequested();

                try
                {
                    var info = new FileInfo(file);
                    if (info.LastWriteTimeUtc > threshold) continue; // still young

                    if (info.IsReadOnly) info.IsReadOnly = false; // be nice
                    info.Delete();
                }
                catch (IOException ioEx)
                {
                    Log.Debug(ioEx, "File in use or IO error while deleting {File}", file);
                }
                catch (UnauthorizedAccessException uaEx)
                {
                    Log.Warning(uaEx, "No permission to delete {File}", file);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Unexpected error deleting {File}", file);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // expected during stop
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error during log cleanup scan.");
        }
    }

    private static IEnumerable<string> EnumerateFiles(string dir, IEnumerable<string> patterns, CancellationToken token)
    {
        foreach (var p in patterns)
        {
            IEnumerable<string> files;
            // Only errors from this call are skipped; errors raised later while iterating the lazy
            // sequence reach the scan-level catch in DeleteLogFiles.
            try
            {
                files = Directory.EnumerateFiles(dir, p, SearchOption.TopDirectoryOnly);
            }
            catch
            {
                continue; // ignore bad patterns/permissions
            }

            foreach (var f in files)
            {
                if (token.IsCancellationRequested) yield break;
                yield return f;
            }
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
