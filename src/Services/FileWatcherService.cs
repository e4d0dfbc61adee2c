/*
 * Watches a folder tree for new JPEG files, waits until each one stops changing, copies it into
 * its own folder under a staging subfolder, hashes it, and raises NewImageArrived with the staged
 * path for only one image at a time. Watcher events go to ScheduleCandidate, which stores a
 * cancellable PendingCandidate keyed by full path, so a later event for the same path cancels the
 * earlier one. ProcessCandidateAsync then debounces, polls for stability, stages a copy and
 * publishes it under _publishGate. The _isProcessing flag stays set after a publish until
 * ResumeNewFileNotification runs, and candidates that arrive in between raise NewImageDiscarded.
 * StartWatching must run before any events flow, and StopWatching or Dispose cancel all work in
 * flight and reset the state.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace DalveTro.Services;

public class FileWatcherService : IDisposable
{
    /// <summary>
    /// A candidate waits this long after its latest event before stability polling starts, and a
    /// newer event for the same path cancels and replaces it during the wait.
    /// </summary>
    private const int DebounceMilliseconds = 350;
    /// <summary>
    /// The file must show the same length and write time on this many polls in a row after a
    /// baseline poll, so at least four polls about 100 ms apart.
    /// </summary>
    private const int StabilityCheckMilliseconds = 100;
    private const int RequiredStableChecks = 3;
    private const int MaxStabilityAttempts = 100; // 10 seconds total.
    /// <summary>
    /// Covers both kinds of failure: the source changing mid-copy, and IO or access errors.
    /// </summary>
    private const int MaxCopyAttempts = 5;
    private const int CopyRetryDelayMilliseconds = 100;
    /// <summary>
    /// The eleventh distinct published hash evicts the oldest one, so duplicate suppression only
    /// looks back over the last ten publishes.
    /// </summary>
    private const int RecentPublishedHashLimit = 10;
    /// <summary>
    /// The staging folder sits inside the watched tree, so the watcher sees its own copies, and
    /// IsInsideStagingFolder filters them out.
    /// </summary>
    private const string StagingFolderName = "staging";

    private readonly ILogger<FileWatcherService> _logger;

    private FileSystemWatcher? _fileSystemWatcher;
    /// <summary>
    /// Every candidate token is linked to this source, so cancelling it in StopWatching stops all
    /// candidates at once.
    /// </summary>
    private CancellationTokenSource? _watchingCancellation;
    private string? _stagingFolderPath;

    /// <summary>
    /// The three active fields describe the image last handed to the consumer. They are read and
    /// written only under _activeFileLock, set at publish, and cleared by
    /// ResumeNewFileNotification, StopWatching or a failed publish.
    /// </summary>
    private string? _activeStagedFilePath;
    private string? _activeSourceFilePath;
    private string? _activeFileHash;
    /// <summary>
    /// Holds 0 when idle and 1 while the consumer handles a published image or after
    /// PauseNewFileNotification; it is only changed through Interlocked calls.
    /// </summary>
    private int _isProcessing;

    /// <summary>
    /// The argument is the staged copy's path, not the source path.
    /// </summary>
    public event EventHandler<string>? NewImageArrived;
    /// <summary>
    /// The argument is the discarded candidate's source path.
    /// </summary>
    public event EventHandler<string>? NewImageDiscarded;

    /// <summary>
    /// Paths are compared case-insensitively, and there is at most one live candidate per full
    /// path.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingCandidate> _pendingFiles =
        new(StringComparer.OrdinalIgnoreCase);

    // Only stability checking and staging copy may overlap.
    // NewImageArrived itself is serialized with the _isProcessing gate.
    private readonly SemaphoreSlim _publishGate = new(1, 1);
    /// <summary>
    /// Guards _activeStagedFilePath, _activeSourceFilePath and _activeFileHash together so they
    /// always change as one set.
    /// </summary>
    private readonly object _activeFileLock = new();
    private readonly object _hashCacheLock = new();
    /// <summary>
    /// The queue keeps insertion order for eviction, and the set gives fast lookups; both are
    /// changed only under _hashCacheLock and hold the same hashes.
    /// </summary>
    private readonly Queue<string> _recentPublishedHashes = new();
    private readonly HashSet<string> _recentPublishedHashLookup = new(StringComparer.Ordinal);

    public FileWatcherService(ILogger<FileWatcherService> logger)
    {
        _logger = logger;
    }

    public void StartWatching(string path)
    {
        // Stopping first means a restart on another path drops all pending candidates, the hash
        // cache and any active image state.
        StopWatching();

        string watchPath = Path.GetFullPath(path);
        _stagingFolderPath = Path.Combine(watchPath, StagingFolderName);
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(_stagingFolderPath);
        _watchingCancellation = new CancellationTokenSource();

        // NotifyFilters.FileName yields create and rename events but no write-change events, so
        // write completion is detected by polling in IsFileReadyAsync.
        _fileSystemWatcher = new FileSystemWatcher(watchPath)
        {
            IncludeSubdirectories = true,
            InternalBufferSize = 64 * 1024,
            NotifyFilter = NotifyFilters.FileName
        };

        // ScheduleCandidate checks the extension again itself, so these filters are not the only
        // gate.
        _fileSystemWatcher.Filters.Add("*.jpg");
        _fileSystemWatcher.Filters.Add("*.jpeg");

        _fileSystemWatcher.Created += Watcher_FileCreated;
        _fileSystemWatcher.Renamed += Watcher_FileRenamed;
        _fileSystemWatcher.Error += Watcher_Error;
        // Raising is enabled only after all handlers are attached, so no early event is missed.
        _fileSystemWatcher.EnableRaisingEvents = true;

        _logger.LogDebug(
            "File watcher started for path: {WatchPath}. Staging path: {StagingPath}",
            watchPath,
            _stagingFolderPath);
    }

    /// <summary>
    /// The error is only logged, and events lost along with it are not replayed.
    /// </summary>
    private void Watcher_Error(object sender, ErrorEventArgs e)
    {
        _logger.LogError(
            e.GetException(),
            "FileSystemWatcher error occurred.");
    }

    /// <summary>
    /// Each step checks for null or tolerates empty state, so this also works when watching never
    /// started.
    /// </summary>
    public void StopWatching()
    {
        if (_fileSystemWatcher is not null)
        {
            _fileSystemWatcher.EnableRaisingEvents = false;
            _fileSystemWatcher.Created -= Watcher_FileCreated;
            _fileSystemWatcher.Renamed -= Watcher_FileRenamed;
            _fileSystemWatcher.Error -= Watcher_Error;
            _fileSystemWatcher.Dispose();
            _fileSystemWatcher = null;

            _logger.LogDebug("File watcher stopped.");
        }

        // Swapping the field to null first makes a concurrent ScheduleCandidate see no source and
        // schedule nothing new.
        var cancellation = Interlocked.Exchange(ref _watchingCancellation, null);
        cancellation?.Cancel();

        // Candidates are cancelled one by one as well, although their linked tokens already fire
        // from the cancel above.
        foreach (var pending in _pendingFiles)
        {
            pending.Value.Cancel();
        }

        // Each candidate task still disposes its own token source in its finally block after the
        // dictionary is cleared.
        _pendingFiles.Clear();
        // The source is disposed only after cancellation has spread to the linked tokens.
        cancellation?.Dispose();
        ClearRecentPublishedHashes();

        lock (_activeFileLock)
        {
            _activeStagedFilePath = null;
            _activeSourceFilePath = null;
            _activeFileHash = null;
        }

        // Resetting the flag lets the first image after the next StartWatching publish.
        Interlocked.Exchange(ref _isProcessing, 0);
        // With no staging path, IsInsideStagingFolder returns false and CopyToStagingAsync throws
        // InvalidOperationException for any candidate still running.
        _stagingFolderPath = null;
    }

    private void Watcher_FileCreated(object sender, FileSystemEventArgs e)
    {
        if (IsInsideStagingFolder(e.FullPath))
        {
            _logger.LogTrace(
                "Ignoring staged file event: {FilePath}",
                e.FullPath);

            return;
        }

        ScheduleCandidate(e.FullPath);
    }

    private void Watcher_FileRenamed(object sender, RenamedEventArgs e)
    {
        if (IsInsideStagingFolder(e.FullPath))
        {
            _logger.LogTrace(
                "Ignoring rename into staging: {OldPath} -> {NewPath}",
                e.OldFullPath,
                e.FullPath);

            return;
        }

        // The old name can no longer publish, even if its staged copy is already under way.
        bool cancelledPendingOldCandidate = CancelPendingCandidate(e.OldFullPath);

        string oldSourcePath = Path.GetFullPath(e.OldFullPath);
        string newSourcePath = Path.GetFullPath(e.FullPath);

        bool matchedActiveSource = false;
        string? activeStagedPath = null;

        // If the old path is the image the consumer holds, the source path follows the rename so
        // ResumeNewFileNotification deletes the right file.
        lock (_activeFileLock)
        {
            if (string.Equals(
                    _activeSourceFilePath,
                    oldSourcePath,
                    StringComparison.OrdinalIgnoreCase))
            {
                _activeSourceFilePath = newSourcePath;
                activeStagedPath = _activeStagedFilePath;
                matchedActiveSource = true;
            }
        }

        // A rename of the active image never publishes a second time.
        if (matchedActiveSource)
        {
            _logger.LogDebug(
                "Tether rename matched an already-published image by old source path. Updated the active source path without raising another NewImageArrived event. OldSourcePath: {OldSourcePath}, NewSourcePath: {NewSourcePath}, ActiveStagedPath: {ActiveStagedPath}, PendingOldCandidateCancelled: {PendingOldCandidateCancelled}",
                oldSourcePath,
                newSourcePath,
                activeStagedPath,
                cancelledPendingOldCandidate);

            return;
        }

        // Otherwise the new name is treated like a fresh creation; a non-JPEG new name schedules
        // nothing and returns false.
        bool newCandidateScheduled = ScheduleCandidate(e.FullPath);

        if (cancelledPendingOldCandidate)
        {
            _logger.LogDebug(
                "Tether rename matched a pending candidate by old path. Cancelled the old candidate so it cannot publish, then submitted the new path for processing. OldSourcePath: {OldSourcePath}, NewSourcePath: {NewSourcePath}, NewCandidateScheduled: {NewCandidateScheduled}",
                oldSourcePath,
                newSourcePath,
                newCandidateScheduled);
        }
        else
        {
            _logger.LogDebug(
                "Tether file rename observed without a pending or active old-path match. Submitted the new path for processing. OldSourcePath: {OldSourcePath}, NewSourcePath: {NewSourcePath}, NewCandidateScheduled: {NewCandidateScheduled}",
                oldSourcePath,
                newSourcePath,
                newCandidateScheduled);
        }
    }

    /// <summary>
    /// Returns true only when a new processing task was started.
    /// </summary>
    private bool ScheduleCandidate(string filePath)
    {
        if (!IsSupportedImage(filePath) || IsInsideStagingFolder(filePath))
        {
            return false;
        }

        // The field is read once because StopWatching may set it to null at the same time.
        CancellationTokenSource? watcherCancellation = _watchingCancellation;

        if (watcherCancellation is null || watcherCancellation.IsCancellationRequested)
        {
            return false;
        }

        string normalizedPath = Path.GetFullPath(filePath);

        // The linked token fires on StopWatching or when a newer event for the same path replaces
        // this candidate.
        var cancellation =
            CancellationTokenSource.CreateLinkedTokenSource(
                watcherCancellation.Token);

        var candidate =
            new PendingCandidate(normalizedPath, cancellation);

        // If a candidate for this path already exists, it is cancelled and replaced. Its task's
        // finally block then sees a different instance and leaves the new entry alone.
        _pendingFiles.AddOrUpdate(
            normalizedPath,
            candidate,
            (_, existing) =>
            {
                existing.Cancel();
                return candidate;
            });

        // The task is not awaited, and ProcessCandidateAsync catches and logs all of its own
        // exceptions.
        _ = ProcessCandidateAsync(candidate);
        return true;
    }

    /// <summary>
    /// Returns true only if a pending candidate for the path was found, removed and cancelled.
    /// </summary>
    private bool CancelPendingCandidate(string filePath)
    {
        string normalizedPath = Path.GetFullPath(filePath);

        if (_pendingFiles.TryRemove(normalizedPath, out var removed))
        {
            removed.Cancel();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs the pipeline for one candidate: debounce, stability check, staging copy, duplicate
    /// check, then publish. Any cancellation ends it quietly at trace level.
    /// </summary>
    private async Task ProcessCandidateAsync(PendingCandidate candidate)
    {
        var token = candidate.Cancellation.Token;
        // Holds the staged copy until it passes to the consumer, and the finally block deletes it
        // if it is still set.
        StagedCopy? stagedCopyToCleanUp = null;

        try
        {
            _logger.LogDebug(
                "New tether image candidate: {FilePath}",
                candidate.FilePath);

            // A newer event, a rename or StopWatching during this wait throws
            // OperationCanceledException.
            await Task.Delay(
                DebounceMilliseconds,
                token).ConfigureAwait(false);

            if (!await IsFileReadyAsync(
                    candidate.FilePath,
                    token).ConfigureAwait(false))
            {
                _logger.LogDebug(
                    "File did not become stable within 10 seconds; ignoring: {FilePath}",
                    candidate.FilePath);

                return;
            }

            StagedCopy stagedCopy = await CopyToStagingAsync(
                candidate.FilePath,
                token).ConfigureAwait(false);

            // This is set before waiting on the gate, so a copy whose wait is cancelled still gets
            // deleted.
            stagedCopyToCleanUp = stagedCopy;

            // Only one candidate at a time runs the duplicate check and publish, so two identical
            // copies cannot both pass the hash test.
            await _publishGate.WaitAsync(token).ConfigureAwait(false);

            try
            {
                // The gate wait may be long, so a rename or stop that happened during it still
                // prevents publishing.
                token.ThrowIfCancellationRequested();

                // Identical content was published recently, so the return leaves
                // stagedCopyToCleanUp set and the duplicate copy is deleted in finally.
                if (IsRecentlyPublishedHash(stagedCopy.Hash))
                {
                    string? previousActiveSourcePath;
                    string? previousActiveStagedPath;
                    bool matchedCurrentActiveImage = false;

                    lock (_activeFileLock)
                    {
                        previousActiveSourcePath = _activeSourceFilePath;
                        previousActiveStagedPath = _activeStagedFilePath;

                        if (string.Equals(
                                _activeFileHash,
                                stagedCopy.Hash,
                                StringComparison.Ordinal))
                        {
                            // The tethering software can create multiple files for one shutter
                            // event and then rename the preferred one. The newly stable file may
                            // still be identical to the image just published. Do not publish it
                            // a second time, but keep the active source path up to date in case
                            // this duplicate is later renamed to the final JPEG name.
                            _activeSourceFilePath = candidate.FilePath;
                            matchedCurrentActiveImage = true;
                        }
                    }

                    // SHA-256 hex is 64 characters; only the first 12 are logged, and Math.Min
                    // covers shorter strings.
                    string hashPrefix = stagedCopy.Hash[..Math.Min(12, stagedCopy.Hash.Length)];

                    _logger.LogDebug(
                        "Tether candidate matched a recently published SHA-256 hash. The duplicate staging copy will be cleaned up and no second NewImageArrived event was raised. CandidateSourcePath: {CandidateSourcePath}, DuplicateStagedPath: {DuplicateStagedPath}, HashPrefix: {HashPrefix}, MatchedCurrentActiveImage: {MatchedCurrentActiveImage}, PreviousActiveSourcePath: {PreviousActiveSourcePath}, ActiveStagedPath: {ActiveStagedPath}",
                        candidate.FilePath,
                        stagedCopy.FilePath,
                        hashPrefix,
                        matchedCurrentActiveImage,
                        previousActiveSourcePath,
                        previousActiveStagedPath);

                    return;
                }

                // Sets the flag from 0 to 1 atomically. If it is already 1, because the consumer
                // still holds an image or notifications are paused, the candidate is discarded and
                // its copy deleted in finally.
                if (Interlocked.CompareExchange(
                        ref _isProcessing,
                        1,
                        0) != 0)
                {
                    _logger.LogDebug(
                        "Application still processing previous photo, discarding: {FilePath}",
                        candidate.FilePath);

                    NewImageDiscarded?.Invoke(
                        this,
                        candidate.FilePath);

                    return;
                }

                // Active state is set before the event, so a handler that calls
                // ResumeNewFileNotification already sees this image.
                lock (_activeFileLock)
                {
                    _activeStagedFilePath = stagedCopy.FilePath;
                    _activeSourceFilePath = candidate.FilePath;
                    _activeFileHash = stagedCopy.Hash;
                }

                try
                {
                    // Handlers run on this thread while _publishGate is held, so a slow handler
                    // delays every other publish.
                    NewImageArrived?.Invoke(
                        this,
                        stagedCopy.FilePath);

                    // The hash is remembered only after all handlers return without throwing.
                    RememberPublishedHash(stagedCopy.Hash);
                    // The staged copy now belongs to the consumer, so finally must not delete it.
                    stagedCopyToCleanUp = null;

                    string hashPrefix = stagedCopy.Hash[..Math.Min(12, stagedCopy.Hash.Length)];

                    _logger.LogDebug(
                        "Published tether image and raised NewImageArrived once. SourcePath: {SourcePath}, StagedPath: {StagedPath}, HashPrefix: {HashPrefix}",
                        candidate.FilePath,
                        stagedCopy.FilePath,
                        hashPrefix);
                }
                catch
                {
                    // A handler threw. Active state is cleared only if it still refers to this
                    // copy, since a handler may have resumed already. The flag is reset and the
                    // exception rethrown to the outer catch, and the copy is deleted in finally.
                    lock (_activeFileLock)
                    {
                        if (string.Equals(
                                _activeStagedFilePath,
                                stagedCopy.FilePath,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            _activeStagedFilePath = null;
                            _activeSourceFilePath = null;
                            _activeFileHash = null;
                        }
                    }

                    Interlocked.Exchange(
                        ref _isProcessing,
                        0);

                    throw;
                }
            }
            finally
            {
                _publishGate.Release();
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogTrace(
                "Pending tether candidate cancelled: {FilePath}",
                candidate.FilePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error handling tether image candidate: {FilePath}",
                candidate.FilePath);
        }
        finally
        {
            if (stagedCopyToCleanUp is { } copyToCleanUp)
            {
                DeleteStagedCopy(copyToCleanUp.FilePath);
            }

            // The entry is removed only if it is still this instance, so a replacement scheduled
            // for the same path stays pending.
            if (_pendingFiles.TryGetValue(
                    candidate.FilePath,
                    out var current)
                && ReferenceEquals(current, candidate))
            {
                _pendingFiles.TryRemove(
                    candidate.FilePath,
                    out _);
            }

            // Disposes the linked token source; PendingCandidate.Cancel tolerates later calls on
            // it.
            candidate.Dispose();
        }
    }

    /// <summary>
    /// Returns the staged path and the uppercase hex SHA-256 of the staged bytes, or throws after
    /// cleaning up its own files and folder.
    /// </summary>
    private async Task<StagedCopy> CopyToStagingAsync(
        string sourcePath,
        CancellationToken cancellationToken)
    {
        string stagingRoot = _stagingFolderPath
            ?? throw new InvalidOperationException(
                "The tether staging folder is not initialized.");

        // Use a unique capture subfolder for every accepted shot. The original
        // filename stays intact, while the consumer receives an unambiguous
        // staged path for every new shutter event.
        string captureFolder = Path.Combine(
            stagingRoot,
            Guid.NewGuid().ToString("N"));

        // Each shot gets a fresh GUID folder, so two captures with the same file name never
        // collide.
        Directory.CreateDirectory(captureFolder);

        string fileName = Path.GetFileName(sourcePath);
        string stagedPath = Path.Combine(captureFolder, fileName);
        // The copy is written under a .partial name and moved to the final name only after the
        // source is shown to be unchanged.
        string partialStagedPath = stagedPath + ".partial";

        try
        {
            for (int attempt = 1; attempt <= MaxCopyAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Clears leftovers from a failed earlier attempt, so the copy and move below can
                // use overwrite: false.
                DeleteFileIfPresent(partialStagedPath);
                DeleteFileIfPresent(stagedPath);

                try
                {
                    // Snapshots before and after the copy compare length and last write time, and
                    // any difference means the source was written during the copy.
                    FileSnapshot before = GetFileSnapshot(sourcePath);

                    File.Copy(
                        sourcePath,
                        partialStagedPath,
                        overwrite: false);

                    cancellationToken.ThrowIfCancellationRequested();

                    FileSnapshot copied = GetFileSnapshot(sourcePath);
                    if (!before.Equals(copied))
                    {
                        throw new SourceChangedDuringCopyException(sourcePath);
                    }

                    // Compute the hash while still writing to the unique .partial path,
                    // so a changed source is rejected before this staged copy can be published.
                    string hash = ComputeFileHash(partialStagedPath);

                    cancellationToken.ThrowIfCancellationRequested();

                    // A third snapshot covers changes made while the hash was computed.
                    FileSnapshot afterHash = GetFileSnapshot(sourcePath);
                    if (!copied.Equals(afterHash))
                    {
                        throw new SourceChangedDuringCopyException(sourcePath);
                    }

                    // The move stays in the same folder, so the final name appears only after
                    // verification.
                    File.Move(
                        partialStagedPath,
                        stagedPath,
                        overwrite: false);

                    return new StagedCopy(
                        stagedPath,
                        hash);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (SourceChangedDuringCopyException ex) when (attempt < MaxCopyAttempts)
                {
                    DeleteFileIfPresent(partialStagedPath);

                    _logger.LogDebug(
                        ex,
                        "Tether source changed during staging copy attempt {Attempt}/{MaxAttempts} for {SourcePath}; waiting for it to become stable again.",
                        attempt,
                        MaxCopyAttempts,
                        sourcePath);

                    bool stableAgainAfterChange =
                        await IsFileReadyAsync(sourcePath, cancellationToken)
                            .ConfigureAwait(false);

                    if (!stableAgainAfterChange)
                    {
                        throw new IOException(
                            "Tether source did not become stable again after changing during staging copy: "
                            + sourcePath,
                            ex);
                    }
                }
                catch (Exception ex) when (IsRetryableCopyException(ex) && attempt < MaxCopyAttempts)
                {
                    _logger.LogDebug(
                        ex,
                        "Tether staging copy attempt {Attempt}/{MaxAttempts} failed for {SourcePath}; retrying.",
                        attempt,
                        MaxCopyAttempts,
                        sourcePath);

                    await Task.Delay(
                        CopyRetryDelayMilliseconds,
                        cancellationToken).ConfigureAwait(false);
                }
            }

            throw new IOException(
                $"Unable to create a stable staging copy after {MaxCopyAttempts} attempts: {sourcePath}");
        }
        catch
        {
            // On any failure, including cancellation, both files and the GUID folder (if empty)
            // are removed before rethrowing.
            DeleteFileIfPresent(partialStagedPath);
            DeleteFileIfPresent(stagedPath);
            DeleteDirectoryIfEmpty(captureFolder);
            throw;
        }
    }

    private static bool IsRetryableCopyException(Exception exception)
    {
        // Subclasses count too, such as FileNotFoundException and
        // SourceChangedDuringCopyException.
        return exception is IOException or UnauthorizedAccessException;
    }

    /// <summary>
    /// Throws FileNotFoundException if the source is gone, and CopyToStagingAsync treats that as
    /// retryable.
    /// </summary>
    private static FileSnapshot GetFileSnapshot(string filePath)
    {
        var info = new FileInfo(filePath);

        if (!info.Exists)
        {
            throw new FileNotFoundException(
                "The tether source file no longer exists.",
                filePath);
        }

        return new FileSnapshot(
            info.Length,
            info.LastWriteTimeUtc);
    }

    private static string ComputeFileHash(string filePath)
    {
        // The stream opens for reading while allowing other readers, and it is disposed right
        // after hashing.
        using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);

        byte[] hash = SHA256.HashData(stream);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// The consumer calls this when done with the published image. Active state is taken and
    /// cleared under the lock first, so rename and duplicate handling no longer target that image.
    /// </summary>
    public void ResumeNewFileNotification()
    {
        string? stagedFilePath;
        string? sourceFilePath;

        lock (_activeFileLock)
        {
            stagedFilePath = _activeStagedFilePath;
            sourceFilePath = _activeSourceFilePath;

            _activeStagedFilePath = null;
            _activeSourceFilePath = null;
            _activeFileHash = null;
        }

        // With no active image, for example after a bare Pause or a repeated Resume, only the flag
        // is reset.
        if (!string.IsNullOrWhiteSpace(stagedFilePath))
        {
            if (!File.Exists(stagedFilePath))
            {
                // Normal path: the consumer already moved this staged file away.
                // Consuming a tether capture removes the original source too.
                DeleteSourceFileIfPresent(sourceFilePath);
                // Removes the GUID capture folder once it is empty.
                DeleteParentDirectoryIfEmpty(stagedFilePath);
            }
            else
            {
                // The consumer has not moved the staged file. Retain the source for
                // recovery and remove only the disposable staged copy.
                DeleteStagedCopy(stagedFilePath);

                _logger.LogWarning(
                    "Tether processing ended without consuming the staged file. Source retained for recovery: {SourcePath}",
                    sourceFilePath);
            }
        }

        // Always resets the flag, and logs only if it was set.
        if (Interlocked.Exchange(
                ref _isProcessing,
                0) != 0)
        {
            _logger.LogDebug(
                "Processing of previous photo completed. New file notifications resumed.");
        }
    }

    /// <summary>
    /// Sets the flag so later candidates are discarded until ResumeNewFileNotification; active
    /// image state is left untouched.
    /// </summary>
    public void PauseNewFileNotification()
    {
        if (Interlocked.Exchange(
                ref _isProcessing,
                1) == 0)
        {
            _logger.LogDebug(
                "Watcher marked as processing. New file notifications paused.");
        }
    }

    /// <summary>
    /// Errors are logged, not thrown. The finally block still tries to remove the capture folder,
    /// which succeeds only if it is empty.
    /// </summary>
    private void DeleteStagedCopy(string stagedPath)
    {
        try
        {
            if (File.Exists(stagedPath))
            {
                File.Delete(stagedPath);
                _logger.LogDebug(
                    "Removed unconsumed staged tether file: {StagedPath}",
                    stagedPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Unable to remove staged tether file: {StagedPath}",
                stagedPath);
        }
        finally
        {
            string? directory = Path.GetDirectoryName(stagedPath);

            if (!string.IsNullOrWhiteSpace(directory))
            {
                DeleteDirectoryIfEmpty(directory);
            }
        }
    }

    /// <summary>
    /// Does nothing for a null or blank path, and only logs delete failures.
    /// </summary>
    private void DeleteSourceFileIfPresent(string? sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return;
        }

        try
        {
            if (File.Exists(sourcePath))
            {
                File.Delete(sourcePath);

                _logger.LogDebug(
                    "Removed consumed tether source file: {SourcePath}",
                    sourcePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Unable to remove consumed tether source file: {SourcePath}",
                sourcePath);
        }
    }

    /// <summary>
    /// Unlike the helpers that log, this lets delete errors propagate to the caller.
    /// </summary>
    private static void DeleteFileIfPresent(string filePath)
    {
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }

    private void DeleteParentDirectoryIfEmpty(string filePath)
    {
        string? directory = Path.GetDirectoryName(filePath);

        if (!string.IsNullOrWhiteSpace(directory))
        {
            DeleteDirectoryIfEmpty(directory);
        }
    }

    /// <summary>
    /// Reads the set under the same lock RememberPublishedHash uses, so a read never sees it half
    /// updated.
    /// </summary>
    private bool IsRecentlyPublishedHash(string hash)
    {
        lock (_hashCacheLock)
        {
            return _recentPublishedHashLookup.Contains(hash);
        }
    }

    private void RememberPublishedHash(string hash)
    {
        lock (_hashCacheLock)
        {
            // Add returns false for a hash already present, which keeps the queue free of
            // duplicates and in step with the set.
            if (!_recentPublishedHashLookup.Add(hash))
            {
                return;
            }

            _recentPublishedHashes.Enqueue(hash);

            // With a limit of 10, adding the eleventh distinct hash dequeues the first and removes
            // it from the set.
            while (_recentPublishedHashes.Count > RecentPublishedHashLimit)
            {
                string oldestHash = _recentPublishedHashes.Dequeue();
                _recentPublishedHashLookup.Remove(oldestHash);
            }
        }
    }

    private void ClearRecentPublishedHashes()
    {
        lock (_hashCacheLock)
        {
            _recentPublishedHashes.Clear();
            _recentPublishedHashLookup.Clear();
        }
    }

    /// <summary>
    /// Deletes only a folder with no files or subfolders, and any error is logged rather than
    /// thrown.
    /// </summary>
    private void DeleteDirectoryIfEmpty(string directoryPath)
    {
        try
        {
            if (Directory.Exists(directoryPath)
                && Directory.GetFileSystemEntries(directoryPath).Length == 0)
            {
                Directory.Delete(directoryPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Unable to remove empty tether staging directory: {DirectoryPath}",
                directoryPath);
        }
    }

    /// <summary>
    /// The first good poll only records a baseline, and three more matching polls return true. For
    /// example, sizes 1000, 2000, 2000, 2000, 2000 reset the baseline on poll two and return true
    /// on poll five, about 400 ms after poll one. After 100 polls it returns false.
    /// </summary>
    private async Task<bool> IsFileReadyAsync(
        string filename,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(filename))
        {
            return false;
        }

        long? previousLength = null;
        DateTime? previousWriteTime = null;
        int stableChecks = 0;

        for (int attempt = 0;
             attempt < MaxStabilityAttempts;
             attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var info = new FileInfo(filename);

                // A missing or locked file resets the count but keeps the baseline, so the next
                // readable poll is compared against the last good values.
                if (info.Exists && IsFileAvailable(filename))
                {
                    if (previousLength == info.Length
                        && previousWriteTime == info.LastWriteTimeUtc)
                    {
                        if (++stableChecks >= RequiredStableChecks)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        stableChecks = 0;
                        previousLength = info.Length;
                        previousWriteTime = info.LastWriteTimeUtc;
                    }
                }
                else
                {
                    stableChecks = 0;
                }
            }
            catch (IOException)
            {
                stableChecks = 0;
            }
            catch (UnauthorizedAccessException)
            {
                stableChecks = 0;
            }

            await Task.Delay(
                StabilityCheckMilliseconds,
                cancellationToken).ConfigureAwait(false);
        }

        return false;
    }

    /// <summary>
    /// A path counts as inside when its path relative to staging is "." or does not climb out. For
    /// example, with staging C:\w\staging, C:\w\staging\abc\x.jpg gives "abc\x.jpg" and is inside,
    /// while C:\w\a.jpg gives "..\a.jpg" and is outside. A rooted result means another drive.
    /// </summary>
    private bool IsInsideStagingFolder(string path)
    {
        string? stagingPath = _stagingFolderPath;

        if (string.IsNullOrWhiteSpace(stagingPath)
            || string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        string full = Path.GetFullPath(path);

        string relative =
            Path.GetRelativePath(
                stagingPath,
                full);

        return relative == "."
            || (!Path.IsPathRooted(relative)
                && relative != ".."
                && !relative.StartsWith(
                    $"..{Path.DirectorySeparatorChar}",
                    StringComparison.Ordinal)
                && !relative.StartsWith(
                    $"..{Path.AltDirectorySeparatorChar}",
                    StringComparison.Ordinal));
    }

    /// <summary>
    /// The comparison ignores case, so ".JPG" and ".Jpeg" are accepted.
    /// </summary>
    private static bool IsSupportedImage(string path)
    {
        string extension = Path.GetExtension(path);

        return extension.Equals(
                   ".jpg",
                   StringComparison.OrdinalIgnoreCase)
            || extension.Equals(
                   ".jpeg",
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Opening the file is the real test: it fails while another process holds the file with
    /// incompatible sharing, and IO or access errors report it as unavailable.
    /// </summary>
    private static bool IsFileAvailable(string filename)
    {
        try
        {
            using var stream = new FileStream(
                filename,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);

            return stream.Length >= 0;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Pairs a normalized source path with the linked token source that cancels its processing
    /// task.
    /// </summary>
    private sealed class PendingCandidate : IDisposable
    {
        public PendingCandidate(
            string filePath,
            CancellationTokenSource cancellation)
        {
            FilePath = filePath;
            Cancellation = cancellation;
        }

        public string FilePath { get; }
        public CancellationTokenSource Cancellation { get; }

        /// <summary>
        /// The task's finally block may already have disposed the source while StopWatching or a
        /// replacement still holds this candidate, so ObjectDisposedException is ignored.
        /// </summary>
        public void Cancel()
        {
            try
            {
                Cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            Cancellation.Dispose();
        }
    }

    /// <summary>
    /// Record-struct equality compares length and write time, which is what the copy checks rely
    /// on.
    /// </summary>
    private readonly record struct FileSnapshot(
        long Length,
        DateTime LastWriteTimeUtc);

    private readonly record struct StagedCopy(
        string FilePath,
        string Hash);

    /// <summary>
    /// Gets its own catch clause in CopyToStagingAsync, which comes before the general IOException
    /// retry, so a changed source waits for stability instead of a fixed delay.
    /// </summary>
    private sealed class SourceChangedDuringCopyException : IOException
    {
        public SourceChangedDuringCopyException(string sourcePath)
            : base("The tether source changed while it was copied: " + sourcePath)
        {
        }
    }

    /// <summary>
    /// Stops watching and drops all event subscribers, so no handler runs after disposal.
    /// </summary>
    public void Dispose()
    {
        StopWatching();
        NewImageArrived = null;
        NewImageDiscarded = null;
        GC.SuppressFinalize(this);
    }
}
