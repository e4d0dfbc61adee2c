/*
 * Runs rclone copy as a child process to upload a job's photos. It turns rclone's JSON stats lines
 * on stderr into ProgressChanged events and the process exit into UploadCompleted. A single job
 * runs one process. A combined job runs a low-res and a hi-res process side by side, each with its
 * own filter set, and merges their stats under a lock. Start must come before any event can fire,
 * and Stop kills whichever processes the job type uses. A stats line that reports more errors than
 * the one before leaves the reported progress where it was.
 */
using Avalonia.Threading;
using DalveTro.Models;
using DalveTro.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using Avalonia;
using Serilog;

namespace DalveTro.Rclone
{
    public class RcloneProcess
    {
        public UploadJob UploadJob { get; init; }
        private readonly int _transfers;
        /// <summary>
        /// When set, its source path replaces the job's source directory and its environment is
        /// added to every rclone process this class creates.
        /// </summary>
        private readonly SmbPreparedSource? _preparedSmbSource;
        /// <summary>
        /// SMB all-events jobs report raw transfer counts with a total of 0 and use filters that
        /// match the folders at any depth.
        /// </summary>
        private readonly bool _isSmbAllEventsJob;
        /// <summary>
        /// Process for non-combined jobs; combined jobs use the low-res and hi-res fields instead.
        /// </summary>
        private Process? rcloneProcessSingleUpload;
        private readonly string rcloneExePath;
        private String rcloneLogLevel = "ERROR";

        /// <summary>
        /// Fixed at construction from UploadType.Both; it picks the combined or the single path in
        /// both Start and Stop.
        /// </summary>
        private bool _isCombinedJob;

        private Process? rcloneProcessLowResUpload;
        private Process? rcloneProcessHiResUpload;

        private long _lastBytes = -1;

        /// <summary>
        /// Per-stream image counts for the combined job, derived from rclone stats; they are read
        /// and written only under _progressLock.
        /// </summary>
        private int _lowTransfers;
        private int _lowTotal;
        private int _hiTransfers;
        private int _hiTotal;
        /// <summary>
        /// Last reported image count for single jobs, seeded from the job's UploadedImages so that
        /// a resumed job does not start reporting from 0.
        /// </summary>
        private int _lastSingleUploadedImages;
        /// <summary>
        /// Highest rclone error count seen so far; a stats line with a higher count is a new error
        /// and does not move progress forward.
        /// </summary>
        private int _lastSingleErrors;
        private int _lastLowErrors;
        private int _lastHiErrors;

        /// <summary>
        /// Latest speed, elapsed time and ETA from each stream, merged into one combined report.
        /// </summary>
        private double _speedLow;
        private double _speedHi;
        private double _elapsedLow;
        private double _elapsedHi;
        private double? _etaLow;
        private double? _etaHi;
        /// <summary>
        /// Guards the combined counters, because the two processes' stderr handlers can run at the
        /// same time on different threads.
        /// </summary>
        private readonly Lock _progressLock = new();

        /// <summary>
        /// Exit codes of the two combined processes; each stays null until its process has exited.
        /// </summary>
        private int? _lowExit;
        private int? _hiExit;

        /// <summary>
        /// Last raw transfers and totalTransfers per stream, so a stats line that repeats them
        /// yields no event; they start at -1 so the first line always counts.
        /// </summary>
        private int _lastLowTransfers = -1, _lastLowTotal = -1;
        private int _lastHiTransfers = -1, _lastHiTotal = -1;
        private int _lastReportedPhotosDone = -1;

        public event EventHandler<UploadProgress>? ProgressChanged;
        public event EventHandler<UploadCompletedEventArgs>? UploadCompleted;

        public RcloneProcess(UploadJob uploadJob, int transfers)
            : this(uploadJob, transfers, null)
        {
        }

        internal RcloneProcess(UploadJob uploadJob, int transfers, SmbPreparedSource? preparedSmbSource)
        {
            // Zero or negative values become 1, so rclone always receives a positive --transfers
            // value.
            _transfers = Math.Max(1, transfers);
            UploadJob = uploadJob;
            _preparedSmbSource = preparedSmbSource;
            _isSmbAllEventsJob = uploadJob.IsSmbAllEventsJob;

            _isCombinedJob = uploadJob.UploadType == UploadType.Both;
            // TotalImages must not be negative here, because Math.Clamp throws when the maximum is
            // below the minimum.
            _lastSingleUploadedImages = Math.Clamp(uploadJob.UploadedImages, 0, uploadJob.TotalImages);

            // Resolves the bundled executable now, so a missing binary makes the constructor throw
            // FileNotFoundException rather than Start.
            rcloneExePath = GetRclonePath();
        }
        /// <summary>
        /// Returns whether the process or processes started; progress and completion arrive later
        /// through the events, raised on threads other than the caller's.
        /// </summary>
        public bool Start()
        {
            if (_isCombinedJob)
                return StartCombineUpload();

            return StartSingleUpload();
        }
        /// <summary>
        /// Kill ignores null processes, so calling Stop before Start has no effect.
        /// </summary>
        public void Stop()
        {
            if (_isCombinedJob)
            {
                Kill(rcloneProcessLowResUpload);
                Kill(rcloneProcessHiResUpload);
                return;
            }

            Kill(rcloneProcessSingleUpload);
        }

        #region Combine Upload Job With HiRes and LowRes
        // Combined upload needs to have nothing to do with the single upload process.
        private bool StartCombineUpload()
        {
            // Resets the per-stream image counts so the Math.Min merge starts from zero.
            _lowTransfers = _lowTotal = 0;
            _hiTransfers = _hiTotal = 0;

            // 1) Start low
            if (!StartLowResUpload())
                return false;

            // 2) Start hi
            try
            {
                // If the hi-res process fails to start or throws, the already running low-res
                // process is killed so that half of the job does not keep uploading alone.
                if (!StartHiResUpload())
                {
                    Kill(rcloneProcessLowResUpload);
                    return false;
                }
            }
            catch
            {
                Kill(rcloneProcessLowResUpload);
                throw;
            }

            return true;
        }
        /// <summary>
        /// Low-res copies go to DestDirectory and pass only the Thumbs and Preview filters.
        /// </summary>
        private bool StartLowResUpload()
        {
            var args = BuildCopyArguments(
                GetSourcePath(),
                UploadJob.DestDirectory,
                UploadType.LowRes);

            rcloneProcessLowResUpload = CreateRcloneProcess(args, GetSourceEnvironment());
            // Handlers are attached before Start so no early stats line or exit is missed;
            // BeginErrorReadLine must follow Start because asynchronous reading needs a running
            // process.
            rcloneProcessLowResUpload.ErrorDataReceived += OnErrorDataReceivedLowResUpload;
            rcloneProcessLowResUpload.Exited += OnProcessExitedLowResUpload;

            var started = rcloneProcessLowResUpload.Start();
            rcloneProcessLowResUpload.BeginErrorReadLine();

            // In a combined job StartHiResUpload runs next and overwrites this value, so
            // JobProcessId ends up holding the hi-res process id.
            UploadJob.JobProcessId = rcloneProcessLowResUpload?.Id;
            return started;
        }

        /// <summary>
        /// Hi-res copies go to DestHiResDirectory, with only HiRes files passing the filters.
        /// </summary>
        private bool StartHiResUpload()
        {
            var args = BuildCopyArguments(
                GetSourcePath(),
                UploadJob.DestHiResDirectory,
                UploadType.HiRes);

            rcloneProcessHiResUpload = CreateRcloneProcess(args, GetSourceEnvironment());
            rcloneProcessHiResUpload.ErrorDataReceived += OnErrorDataReceivedHiResUpload;
            rcloneProcessHiResUpload.Exited += OnProcessExitedHiResUpload;

            var started = rcloneProcessHiResUpload.Start();
            rcloneProcessHiResUpload.BeginErrorReadLine();

            UploadJob.JobProcessId = rcloneProcessHiResUpload?.Id;
            return started;
        }
        #endregion
        /// <summary>
        /// Uses the job's own UploadType for the filters, so LowRes gets the Thumbs and Preview
        /// rules and any other type gets the hi-res rules, both sent to DestDirectory.
        /// </summary>
        private bool StartSingleUpload()
        {
            var uploadArgs = BuildCopyArguments(
                GetSourcePath(),
                UploadJob.DestDirectory,
                UploadJob.UploadType);

            rcloneProcessSingleUpload = CreateRcloneProcess(uploadArgs, GetSourceEnvironment());
            rcloneProcessSingleUpload.Exited += OnProcessExited;
            rcloneProcessSingleUpload.ErrorDataReceived += OnErrorDataReceived;

            var uploadStarted = rcloneProcessSingleUpload.Start();
            rcloneProcessSingleUpload.BeginErrorReadLine();

            UploadJob.JobProcessId = rcloneProcessSingleUpload?.Id;
            Log.Debug("#Rclone UploadJob Process Started:{started} EventCode:{EventCode} ProcessId: {Id} Type:{UploadType} Total Images:{TotalImages}",
                uploadStarted, UploadJob.EventCode, rcloneProcessSingleUpload?.Id, UploadJob.UploadType, UploadJob.TotalImages);
            return uploadStarted;
        }
        /// <summary>
        /// Handles one stderr line of a single job; each line is an rclone JSON log entry, and only
        /// entries with a stats object update progress.
        /// </summary>
        private void OnErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            try
            {
                var root = JsonNode.Parse(e.Data);
                var stats = root?["stats"];
                if (stats == null)
                {
                    LogNonStatMessage(root, e.Data);
                    return;
                }

                // A missing field defaults to 0 or false; a field of the wrong JSON type throws,
                // and the general catch below logs it.
                long bytes = stats["bytes"]?.GetValue<long>() ?? 0;
                int errors = stats?["errors"]?.GetValue<int>() ?? 0;
                bool fatalError = stats?["fatalError"]?.GetValue<bool>() ?? false;
                bool retryError = stats?["retryError"]?.GetValue<bool>() ?? false;
                int transfers = stats?["transfers"]?.GetValue<int>() ?? 0;
                int totalTransfers = stats?["totalTransfers"]?.GetValue<int>() ?? 0;
                bool hasRcloneError = HasRcloneError(errors, fatalError, retryError);
                // The comparison is against the highest count seen so far, so each error counts
                // once: counts of 0, 1, 1 mark only the second line as new.
                bool hasNewError = errors > _lastSingleErrors;
                _lastSingleErrors = Math.Max(_lastSingleErrors, errors);

                // A line with nothing counted and an error flag set produces no progress event,
                // only a debug log.
                if (transfers == 0 && totalTransfers == 0 && hasRcloneError)
                {
                    Log.Debug("#Rclone transfer error EventCode:{EventCode} UploadType:{UploadType} Errors:{Errors} FatalError:{FatalError} RetryError:{RetryError}",
                        UploadJob.EventCode, UploadJob.UploadType, errors, fatalError, retryError);
                    return;
                }
                double speed = stats?["speed"]?.GetValue<double>() ?? 0;
                double elapsedTime = stats?["elapsedTime"]?.GetValue<double>() ?? 0;
                double? eta = stats?["eta"]?.GetValue<double?>();

                // SMB all-events jobs have no known total, so the raw transfers count is sent with
                // a total of 0 and only grows through Math.Max.
                if (_isSmbAllEventsJob)
                {
                    if (!hasNewError)
                    {
                        _lastSingleUploadedImages = Math.Max(_lastSingleUploadedImages, transfers);
                    }

                    ProgressChanged?.Invoke(this, new UploadProgress(
                        _lastSingleUploadedImages,
                        0,
                        speed,
                        elapsedTime,
                        eta));
                    return;
                }

                // Lines sent before rclone has counted anything, where either value is 0, raise no
                // event.
                if (transfers > 0 && totalTransfers > 0)
                {
                    int currentTotal = _lastSingleUploadedImages;
                    // On a new error the previous count is sent again; otherwise it is recomputed
                    // and stored. For example, with TotalImages 100, HiRes, totalTransfers 40 and
                    // transfers 10, the value sent is 70.
                    if (hasNewError)
                    {
                        LogProgressFrozen(transfers, totalTransfers, errors, fatalError, retryError, _lastSingleUploadedImages);
                    }
                    else
                    {
                        currentTotal = GetUploadedImages(transfers, totalTransfers);
                        _lastSingleUploadedImages = currentTotal;
                    }

                    _lastBytes = bytes;
                    var up = new UploadProgress(currentTotal,
                        UploadJob.TotalImages,
                        speed,
                        elapsedTime,
                        eta);
                    ProgressChanged?.Invoke(this, up);
                }
            }
            catch (System.Text.Json.JsonException ex)
            {
                // A line that is not valid JSON is logged as a warning; neither catch rethrows, so
                // a bad line never ends the handler with an exception.
                Log.Warning(ex,
                    "#Rclone emitted an unreadable status line EventCode:{EventCode} UploadType:{UploadType} RawLine:{RawLine}",
                    UploadJob.EventCode,
                    UploadJob.UploadType,
                    e.Data);
            }
            catch (Exception ex)
            {
                Log.Error(ex,
                    "#Rclone status processing failed EventCode:{EventCode} UploadType:{UploadType} RawLine:{RawLine}",
                    UploadJob.EventCode,
                    UploadJob.UploadType,
                    e.Data);
            }
        }
        /// <summary>
        /// Logs rclone entries that carry no stats, such as its own error messages, with their
        /// level and msg when present.
        /// </summary>
        private void LogNonStatMessage(JsonNode? root, string rawLine)
        {
            var message = root?["msg"]?.ToString();
            var rcloneLevel = root?["level"]?.ToString();

            Log.Warning("#Rclone non-stat message EventCode:{EventCode} UploadType:{UploadType} RcloneLevel:{RcloneLevel} Message:{RcloneMessage} RawLine:{RawLine}",
                UploadJob.EventCode,
                UploadJob.UploadType,
                rcloneLevel ?? "Unknown",
                message ?? "<missing msg>",
                rawLine);
        }

        /// <summary>
        /// Reports -1 when no single-upload process is recorded.
        /// </summary>
        private void OnProcessExited(object sender, EventArgs e)
        {
            var exitCode = rcloneProcessSingleUpload?.ExitCode ?? -1;
            UploadCompleted?.Invoke(this, new UploadCompletedEventArgs(exitCode));
        }
        private void OnErrorDataReceivedLowResUpload(object sender, DataReceivedEventArgs e)
            => HandleCombinedProgress(e.Data, isLow: true);

        private void OnErrorDataReceivedHiResUpload(object sender, DataReceivedEventArgs e)
            => HandleCombinedProgress(e.Data, isLow: false);

        private void OnProcessExitedLowResUpload(object? sender, EventArgs e)
        {
            var exit = rcloneProcessLowResUpload?.ExitCode ?? -1;
            HandleProcessExitCombined(isLow: true, exitCode: exit);
        }

        private void OnProcessExitedHiResUpload(object? sender, EventArgs e)
        {
            var exit = rcloneProcessHiResUpload?.ExitCode ?? -1;
            HandleProcessExitCombined(isLow: false, exitCode: exit);
        }
        /// <summary>
        /// Parses the same way as the single handler, but for one half of a combined job; isLow
        /// selects which counters the line updates.
        /// </summary>
        private void HandleCombinedProgress(string? data, bool isLow)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(data))
                    return;

                var root = JsonNode.Parse(data);
                var stats = root?["stats"];
                if (stats == null)
                {
                    LogNonStatMessage(root, data);
                    return;
                }

                int transfers = stats["transfers"]?.GetValue<int>() ?? 0;
                int totalTransfers = stats["totalTransfers"]?.GetValue<int>() ?? 0;
                int errors = stats["errors"]?.GetValue<int>() ?? 0;
                bool fatalError = stats["fatalError"]?.GetValue<bool>() ?? false;
                bool retryError = stats["retryError"]?.GetValue<bool>() ?? false;
                bool hasRcloneError = HasRcloneError(errors, fatalError, retryError);

                // As in the single handler, lines that only flag errors before anything is counted
                // raise no event.
                if (transfers == 0 && totalTransfers == 0 && hasRcloneError)
                    return;

                double speed = stats["speed"]?.GetValue<double>() ?? 0;
                double elapsedTime = stats["elapsedTime"]?.GetValue<double>() ?? 0;
                double? eta = stats["eta"]?.GetValue<double?>();

                // Everything below runs under the lock, including the ProgressChanged call, so a
                // slow subscriber delays the other stream's handler.
                lock (_progressLock)
                {
                    // Error counts are updated before the duplicate check, so a new error is
                    // recorded even on a line that is then dropped as a repeat.
                    bool hasNewError = errors > (isLow ? _lastLowErrors : _lastHiErrors);
                    if (isLow)
                        _lastLowErrors = Math.Max(_lastLowErrors, errors);
                    else
                        _lastHiErrors = Math.Max(_lastHiErrors, errors);

                    // For SMB all-events jobs the two streams' raw counts are added together and
                    // sent with a total of 0.
                    if (_isSmbAllEventsJob)
                    {
                        if (!hasNewError)
                        {
                            if (isLow)
                                _lowTransfers = Math.Max(_lowTransfers, transfers);
                            else
                                _hiTransfers = Math.Max(_hiTransfers, transfers);
                        }

                        int smbDone = _lowTransfers + _hiTransfers;
                        ProgressChanged?.Invoke(this, new UploadProgress(smbDone, 0, speed, elapsedTime, eta));
                        return;
                    }

                    int total = Math.Max(0, UploadJob.TotalImages);

                    if (isLow)
                    {
                        // A stats line that repeats this stream's last transfers and
                        // totalTransfers is dropped; rclone emits stats every 500ms even when
                        // nothing has changed.
                        if (transfers == _lastLowTransfers && totalTransfers == _lastLowTotal)
                            return;

                        _lastLowTransfers = transfers;
                        _lastLowTotal = totalTransfers;

                        // LowRes counts two files per image (Thumbs and Preview), which
                        // GetUploadedImages halves.
                        if (hasNewError)
                            LogProgressFrozen(transfers, totalTransfers, errors, fatalError, retryError, _lowTransfers);
                        else
                            _lowTransfers = GetUploadedImages(
                                transfers,
                                totalTransfers,
                                UploadType.LowRes);
                        _lowTotal = total;
                        _speedLow = speed;
                        _elapsedLow = elapsedTime;
                        _etaLow = eta;
                    }
                    else
                    {
                        if (transfers == _lastHiTransfers && totalTransfers == _lastHiTotal)
                            return;

                        _lastHiTransfers = transfers;
                        _lastHiTotal = totalTransfers;

                        if (hasNewError)
                            LogProgressFrozen(transfers, totalTransfers, errors, fatalError, retryError, _hiTransfers);
                        else
                            _hiTransfers = GetUploadedImages(
                                transfers,
                                totalTransfers,
                                UploadType.HiRes);
                        _hiTotal = total;
                        _speedHi = speed;
                        _elapsedHi = elapsedTime;
                        _etaHi = eta;
                    }

                    // A photo counts as done only when both of its versions are done: low 30 and
                    // hi 12 give 12.
                    int done = Math.Min(_lowTransfers, _hiTransfers);

                    _lastReportedPhotosDone = done;

                    int outTotal = total;
                    // Speeds add up because both processes run at once; elapsed time and ETA take
                    // the larger value, so the job ends when the slower stream does.
                    double outSpeed = _speedLow + _speedHi;
                    double outElapsed = Math.Max(_elapsedLow, _elapsedHi);
                    double? outEta = MaxNullable(_etaLow, _etaHi);

                    ProgressChanged?.Invoke(this, new UploadProgress(done, outTotal, outSpeed, outElapsed, outEta));
                }
            }
            catch (System.Text.Json.JsonException ex)
            {
                Log.Warning(ex,
                    "#Rclone emitted an unreadable combined status line EventCode:{EventCode} UploadType:{UploadType} RawLine:{RawLine}",
                    UploadJob.EventCode,
                    UploadJob.UploadType,
                    data);
            }
            catch (Exception ex)
            {
                Log.Error(ex,
                    "#Rclone combined status processing failed EventCode:{EventCode} UploadType:{UploadType} RawLine:{RawLine}",
                    UploadJob.EventCode,
                    UploadJob.UploadType,
                    data);
            }
        }

        /// <summary>
        /// Called from each process's Exited handler; completion is raised only when both exit
        /// codes are known.
        /// </summary>
        private void HandleProcessExitCombined(bool isLow, int exitCode)
        {
            int? lowExitSnapshot;
            int? hiExitSnapshot;

            lock (_progressLock)
            {
                if (isLow)
                    _lowExit = exitCode;
                else
                    _hiExit = exitCode;

                lowExitSnapshot = _lowExit;
                hiExitSnapshot = _hiExit;
            }

            if (lowExitSnapshot.HasValue && hiExitSnapshot.HasValue)
            {
                // The low-res code wins when it is non-zero: low 3 and hi 1 give 3, low 0 and hi 1
                // give 1, and two zeros give 0.
                var finalExit = (lowExitSnapshot.Value != 0) ? lowExitSnapshot.Value :
                                (hiExitSnapshot.Value != 0) ? hiExitSnapshot.Value : 0;

                UploadCompleted?.Invoke(this, new UploadCompletedEventArgs(finalExit));
            }
        }

        /// <summary>
        /// Null means unknown: null and 5 give 5, and two nulls give null.
        /// </summary>
        private static double? MaxNullable(double? a, double? b)
            => a == null ? b : b == null ? a : Math.Max(a.Value, b.Value);
        private int GetUploadedImages(int transfers, int totalTransfers)
            => GetUploadedImages(transfers, totalTransfers, UploadJob.UploadType);

        /// <summary>
        /// Counts remaining files rather than finished ones, so images outside rclone's
        /// totalTransfers count as done. For example, with TotalImages 100, LowRes, totalTransfers
        /// 200 and transfers 51, the ceiled values are 100 and 26, leaving 74, so the result is 26.
        /// Because remaining is clamped to the range 0 to TotalImages, the result stays in that
        /// range.
        /// </summary>
        private int GetUploadedImages(int transfers, int totalTransfers, UploadType uploadType)
        {
            var uploadTotal = Math.Max(0, UploadJob.TotalImages);
            // The low-res filters pass two files per image, so both counts are halved with
            // rounding up.
            var multiplier = uploadType == UploadType.LowRes ? 2 : 1;
            var totalTransfersCeiled = (totalTransfers + multiplier - 1) / multiplier;
            var transfersCeiled = (transfers + multiplier - 1) / multiplier;
            var remainingImages = Math.Clamp(totalTransfersCeiled - transfersCeiled, 0, uploadTotal);

            return uploadTotal - remainingImages;
        }

        /// <summary>
        /// Any one of a positive error count, fatalError or retryError counts as an error.
        /// </summary>
        private static bool HasRcloneError(int errors, bool fatalError, bool retryError)
            => errors > 0 || fatalError || retryError;

        private void LogProgressFrozen(
            int transfers,
            int totalTransfers,
            int errors,
            bool fatalError,
            bool retryError,
            int lastUploadedImages)
        {
        }
        /// <summary>
        /// Picks the bundled binary under the app folder: macOS chooses arm64 or amd64 by process
        /// architecture, and every other OS gets the win-amd64 rclone.exe.
        /// </summary>
        private string GetRclonePath()
        {
            var isMac = OperatingSystem.IsMacOS();
            var platform = isMac
                ? RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                    ? "macos-arm64"
                    : "macos-amd64"
                : "win-amd64";
            var executableName = isMac ? "rclone" : "rclone.exe";
            var path = Path.Combine(AppContext.BaseDirectory, "Rclone", platform, executableName);
            if (!File.Exists(path))
                throw new FileNotFoundException("Rclone executable not found.", path);

            return path;
        }
        /// <summary>
        /// Filters sit between source and destination; each argument is a separate list item, so
        /// paths with spaces need no quoting.
        /// </summary>
        private List<string> BuildCopyArguments(
    string sourcePath,
    string destinationPath,
    UploadType uploadType)
        {
            var args = new List<string>
            {
                "copy",
                sourcePath
            };

            args.AddRange(GetFilterArguments(uploadType));

            args.Add(destinationPath);
            args.Add("--checkers=4");
            args.Add($"--transfers={_transfers}");
            // --size-only compares files by size alone, so a re-run skips files already at the
            // destination with the same size.
            args.Add("--size-only");
            // --check-first finishes all checks before any transfer starts, so totalTransfers is
            // settled while progress is shown.
            args.Add("--check-first");
            // Log level ERROR together with --stats-log-level ERROR keeps the stats lines in the
            // output, and --use-json-log makes each stderr line a JSON object for the handlers;
            // --stats=500ms sets the update rate.
            args.Add("--log-level");
            args.Add(rcloneLogLevel);
            args.Add("--use-json-log");
            args.Add("--stats=500ms");
            args.Add("--stats-log-level");
            args.Add("ERROR");

            return args;
        }

        /// <summary>
        /// rclone applies filter rules in order and the first match wins: dot files in the wanted
        /// folders are excluded first, the wanted folders' files are then included, and the other
        /// folders and finally everything else are excluded.
        /// </summary>
        private IEnumerable<string> GetFilterArguments(UploadType uploadType)
        {
            string[] vals;

            if (_isSmbAllEventsJob)
            {
                vals = uploadType == UploadType.LowRes
                    ? ["- **/Thumbs/.*", "- **/Preview/.*", "+ **/Thumbs/*", "+ **/Preview/*", "- **/HiRes/**", "- **"]
                    : ["- **/HiRes/.*", "+ **/HiRes/*", "- **/Thumbs/**", "- **/Preview/**", "- **"];
            }
            else
            {
                string step = UploadJob.EventCode == "All" ? "*/" : "/";
                vals = uploadType == UploadType.LowRes
                    ? [$"- {step}Thumbs/.*", $"- {step}Preview/.*", $"+ {step}Thumbs/*", $"+ {step}Preview/*", $"- {step}HiRes/**", "- *"]
                    : [$"- {step}HiRes/.*", $"+ {step}HiRes/*", $"- {step}Thumbs/**", $"- {step}Preview/**", "- *"];
            }

            foreach (var value in vals)
            {
                yield return "--filter";
                yield return value;
            }
        }

        private string GetSourcePath()
            => _preparedSmbSource?.SourcePath ?? UploadJob.SourceDirectory;

        private IReadOnlyDictionary<string, string>? GetSourceEnvironment()
            => _preparedSmbSource?.Environment;

        private Process CreateRcloneProcess(
            IEnumerable<string> arguments,
            IReadOnlyDictionary<string, string>? environment = null)
        {
            // UseShellExecute must be false to redirect stderr and to set Environment, and
            // EnableRaisingEvents is what makes Exited fire.
            var rcloneProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = rcloneExePath,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true
                },
                EnableRaisingEvents = true
            };

            rcloneProcess.StartInfo.ArgumentList.Add("--config=");
            foreach (var argument in arguments)
                rcloneProcess.StartInfo.ArgumentList.Add(argument);

            AwsBootstrapper.ApplyEnvironmentVariables(rcloneProcess.StartInfo);

            if (environment == null)
                return rcloneProcess;

            // Runs after the AWS variables are applied, so a key present in both takes the
            // prepared SMB value.
            foreach (var pair in environment)
                rcloneProcess.StartInfo.Environment[pair.Key] = pair.Value;

            return rcloneProcess;
        }

        /// <summary>
        /// Each step has its own try, so a failure in Kill or Close still lets the later steps run;
        /// the caller's field keeps pointing at the disposed process.
        /// </summary>
        private static void Kill(Process? p)
        {
            if (p == null) return;

            try { if (!p.HasExited) p.Kill(); } catch { }
            try { p.Close(); } catch { }
            try { p.Dispose(); } catch { }
        }

    }
    // EventArgs class to send progress updates
    public class UploadProgress : EventArgs
    {
        /// <summary>
        /// Images done, except in SMB all-events jobs, where it is the raw rclone transfer count.
        /// </summary>
        public int Transfers { get; }
        /// <summary>
        /// Total images of the job; 0 for SMB all-events jobs, which have no known total.
        /// </summary>
        public int TotalTransfers { get; }
        /// <summary>
        /// Speed from rclone stats; in a combined job, the sum of both streams.
        /// </summary>
        public double BytesPerSecond { get; }
        public double ElapsedTime { get; }
        public double? ETA { get; }
        /// <summary>
        /// Leaves every other property at its default of 0.
        /// </summary>
        public UploadProgress(double? ETA)
        {
            this.ETA = ETA;
        }
        public UploadProgress(
            int transfers,
            int totalTransfers,
            double bytesPerSecond,
            double elapsedTime,
            double? ETA)
        {
            Transfers = transfers;
            TotalTransfers = totalTransfers;
            BytesPerSecond = bytesPerSecond;
            this.ETA = ETA;
            ElapsedTime = elapsedTime;
        }

    }
    // EventArgs class to send upload completion information
    public class UploadCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// rclone's exit code, or -1 when no process was recorded; for a combined job, the low-res
        /// code if it is non-zero, otherwise the hi-res code.
        /// </summary>
        public int ExitCode { get; }
        public UploadCompletedEventArgs(int exitCode)
        {
            ExitCode = exitCode;
        }
    }
}
