/*
 * Keeps the Windows build up to date in the background. On a timer it reads a version feed chosen
 * by process architecture, downloads a newer installer into an AppUpdates folder under the app
 * data directory, and only then shows a card offering to install it. An installer downloaded
 * earlier is reused when a metadata file written beside it still matches the feed's version, URL,
 * file name and the file's size. Pressing Install runs the installer unattended and shuts the app
 * down, while Skip for now snoozes checks for twelve hours through the settings service. A flag
 * shared between the loop and the card callbacks keeps a second card from appearing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using DalveTro.Extensions;
using DalveTro.Interfaces;
using DalveTro.Models;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DalveTro
{
    public sealed class WinAppUpdateService : IBackgroundService, IDisposable
    {
        /// <summary>
        /// Non-null only while the loop runs; Start checks it to avoid a second loop, and Stop
        /// cancels, disposes and clears it.
        /// </summary>
        private CancellationTokenSource? _cts;
        private Task? _worker;

        /// <summary>
        /// Format string whose {0} is filled by GetPlatformName, giving a separate feed path per
        /// architecture, for example a/arm64/version.json.
        /// </summary>
        private readonly string _updateInfoUrlBase = Global.UpdateFeedUrl + "a/{0}/version.json";

        private bool _updateNotificationVisible =
            false; // to ensures that once the update check is done , notification is displayed only one and clear once user confirms dowload / dismiss

        private readonly TimeSpan _firstDelay = TimeSpan.FromSeconds(2); // allow app to settle
        private readonly TimeSpan _period = TimeSpan.FromMinutes(10); // check cadence

        private readonly IHttpClientFactory _httpclientFactory;
        private readonly INotificationService _notificationService;
        private readonly ISettingsService _settingsService;

        public WinAppUpdateService(IHttpClientFactory httpclientFactory,
            INotificationService notificationService,
            ISettingsService settingsService)
        {
            _httpclientFactory = httpclientFactory;
            _notificationService = notificationService;
            _settingsService = settingsService;
        }

        /// <summary>
        /// Returns early when already running; because RunAsync first awaits the settle delay,
        /// Start returns before any network work happens.
        /// </summary>
        public void Start()
        {
            if (_cts != null) return; // already running
            _cts = new CancellationTokenSource();
            _worker = RunAsync(_cts.Token);
        }

        /// <summary>
        /// Cancelling wakes whichever delay, timer wait or HTTP call is pending; the token source
        /// is disposed and cleared even if Cancel throws.
        /// </summary>
        public void Stop()
        {
            var cts = _cts;
            if (cts == null) return;

            try
            {
                cts.Cancel();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "WinAppUpdateService stopping with warning.");
            }
            finally
            {
                // re-init cts to allow restart
                _worker = null;
                cts.Dispose();
                _cts = null;
            }
        }

        /// <summary>
        /// Dispose only stops the loop; nothing prevents a later Start.
        /// </summary>
        public void Dispose() => Stop();

        // --------------------- Main loop ---------------------

        private async Task RunAsync(CancellationToken token)
        {
            // Checks once after the short settle delay, then once per ten-minute tick. The checks
            // are awaited one after another, and a cancelled token ends the loop quietly.
            try
            {
                // Small initial delay to let app/UI settle
                await Task.Delay(_firstDelay, token).ConfigureAwait(false);
                await RunUpdateCheckAsync(token).ConfigureAwait(false);

                using var timer = new PeriodicTimer(_period);
                while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                {
                    await RunUpdateCheckAsync(token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                /* no-op */
            }
            catch (Exception ex)
            {
                // Reached only if something escapes RunUpdateCheckAsync's own handlers; the loop
                // then stops for good until Start is called again.
                Log.Error(ex, "WinAppUpdateService crashed;it will stop.");
            }
        }

        /// <summary>
        /// Skips the check while the snooze set by Skip for now is in the future. Example: skipping
        /// at 09:00 stores 21:00; ticks up to 21:00 return, and the first later tick resets the
        /// value to DateTime.MinValue and checks.
        /// </summary>
        private async Task RunUpdateCheckAsync(CancellationToken token)
        {
            try
            {
                if (_settingsService.SkipUpdateCheckUntil != DateTime.MinValue)
                {
                    var now = DateTime.Now;
                    if (now <= _settingsService.SkipUpdateCheckUntil)
                        return;

                    // allow checks to resume after the snooze expires
                    _settingsService.SkipUpdateCheckUntil = DateTime.MinValue;
                }

                await CheckAppforUpdates(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                /* no-op */
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in update check");
            }
        }

        /// <summary>
        /// The installer is downloaded and checked before the card appears, so pressing Install
        /// never waits on the network. Each failing step returns without a card, and the next tick
        /// tries again from the start.
        /// </summary>
        private async Task CheckAppforUpdates(CancellationToken cancellationToken)
        {
            try
            {
                // Skips even the feed request while a card from an earlier check is waiting for
                // the user.
                if (_updateNotificationVisible) return;

                // Fetch update metadata
                var updateInfo = await DownloadUpdateInfo(cancellationToken).ConfigureAwait(false);
                if (updateInfo is null) return;

                // Check if newer version exists
                if (!IsUpdateAvailable(updateInfo.LatestVersion))
                    return;

                // An update without a download URL is skipped; the Uri constructor below would
                // throw on it.
                if (string.IsNullOrEmpty(updateInfo.DownloadUrl))
                {
                    Log.Warning("download url is empty");
                    return;
                }

                var downloadUri = new Uri(updateInfo.DownloadUrl);
                // Takes the file name from the URL path only, so a query string never becomes part
                // of it; a URL whose path ends in /files/setup.exe gives setup.exe.
                var setupFileName = Path.GetFileName(downloadUri.AbsolutePath);
                var updatesDirectory = Path.Combine(Global.BaseAppDataDir, "AppUpdates");
                // Created on every check, so the folder exists before the cache is inspected or a
                // download starts.
                Directory.CreateDirectory(updatesDirectory);
                var installerFilePath = Path.Combine(updatesDirectory, setupFileName);

                // Reuses an installer left by an earlier check when its metadata still matches;
                // otherwise downloads it again.
                var installerReady = IsCachedSetupValid(updateInfo, installerFilePath);
                if (!installerReady)
                {
                    installerReady = await DownloadSetup(updateInfo, installerFilePath, cancellationToken)
                        .ConfigureAwait(false);
                }

                // The File.Exists check also catches an installer that was removed after it was
                // validated or moved into place.
                if (!installerReady || !File.Exists(installerFilePath))
                    return;

                var latestVersion = NormalizeToThreePartVersion(updateInfo.LatestVersion);
                // Set before the card is shown, so a button callback that runs at once can clear
                // it without being overwritten.
                _updateNotificationVisible = true;

                _notificationService.ShowActionCard("New version available",
                    $"A new version {latestVersion} is ready to install.\nDo you want to update now?",
                    "Install",
                    onActionButtonClicked: () =>
                    {
                        // Clearing the flag lets later ticks show a new card. The installer launch
                        // runs as a thread-pool task so the button callback returns at once, and
                        // its failures are swallowed.
                        _updateNotificationVisible = false;
                        // Launch the setup executable, terminate the current app
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                // CancellationToken.None keeps Stop from interrupting an install
                                // the user has already confirmed.
                                await RunInstallerAndExitAsync(installerFilePath, CancellationToken.None);
                            }
                            catch
                            {
                            }
                        });
                    },
                    dismissButtonText: "Skip for now",
                    onDismissButtonClicked: () =>
                    {
                        // Snoozes checks for twelve hours in local time; RunUpdateCheckAsync
                        // clears the value once it has passed.
                        _settingsService.SkipUpdateCheckUntil = DateTime.Now.AddHours(12);
                        _updateNotificationVisible = false;
                    });
            }
            catch (OperationCanceledException)
            {
                // ignore show cancellation for shutdown
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error during update check or download.");
            }
        }

        /// <summary>
        /// Every condition must hold: both files exist, the metadata parses, its recorded size is
        /// positive and equals the file length, its file name matches ignoring case, its version
        /// matches the feed ignoring case, and its URL matches exactly. A read or JSON error counts
        /// as invalid and leads to a fresh download.
        /// </summary>
        private bool IsCachedSetupValid(UpdateInfo updateInfo, string setupFilePath)
        {
            try
            {
                var metadataFilePath = GetSetupMetadataFilePath(setupFilePath);
                if (!File.Exists(metadataFilePath) || !File.Exists(setupFilePath))
                    return false;

                var json = File.ReadAllText(metadataFilePath);
                var metadata = JsonSerializer.Deserialize<UpdateSetupMetadata>(json);
                if (metadata is null)
                    return false;

                var fileInfo = new FileInfo(setupFilePath);
                if (metadata.FileSizeBytes <= 0 || fileInfo.Length != metadata.FileSizeBytes)
                    return false;

                var requestedFileName = Path.GetFileName(setupFilePath);
                if (!string.Equals(metadata.FileName, requestedFileName, StringComparison.OrdinalIgnoreCase))
                    return false;

                if (!string.Equals(metadata.LatestVersion, updateInfo.LatestVersion, StringComparison.OrdinalIgnoreCase))
                    return false;

                if (!string.Equals(metadata.DownloadUrl, updateInfo.DownloadUrl, StringComparison.Ordinal))
                    return false;

                Log.Information("Using cached app update installer {SetupFilePath} for version {LatestVersion}",
                    setupFilePath, updateInfo.LatestVersion);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Unable to validate cached app update installer metadata for {SetupFilePath}",
                    setupFilePath);
                return false;
            }
        }

        /// <summary>
        /// Sidecar path beside the installer: setup.exe maps to setup.exe.meta.json in the same
        /// folder.
        /// </summary>
        private static string GetSetupMetadataFilePath(string setupFilePath)
            => $"{setupFilePath}.meta.json";

        /// <summary>
        /// Records the finished file's real name and length together with the feed values that
        /// IsCachedSetupValid compares later. A failure only logs a warning; without metadata the
        /// next check simply downloads again.
        /// </summary>
        private static void TryWriteSetupMetadata(UpdateInfo updateInfo, string setupFilePath)
        {
            try
            {
                var fileInfo = new FileInfo(setupFilePath);
                var metadata = new UpdateSetupMetadata
                {
                    LatestVersion = updateInfo.LatestVersion,
                    DownloadUrl = updateInfo.DownloadUrl,
                    FileName = fileInfo.Name,
                    FileSizeBytes = fileInfo.Length,
                    DownloadedAtUtc = DateTime.UtcNow
                };

                var json = JsonSerializer.Serialize(metadata, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                File.WriteAllText(GetSetupMetadataFilePath(setupFilePath), json);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Unable to write app update installer metadata for {SetupFilePath}", setupFilePath);
            }
        }

        public static string NormalizeToThreePartVersion(string input)
        {
            // Check if null, empty, or whitespace
            if (string.IsNullOrWhiteSpace(input))
                return input;

            // Skip normalization for prerelease versions (containing - or +)
            if (input.IndexOfAny(new[] { '-', '+' }) >= 0)
                return input;

            // Trim whitespace and remove "v" prefix if present
            var trimmed = input.Trim();
            if (trimmed.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                trimmed = trimmed[1..];

            // Try to parse the version string
            if (!Version.TryParse(trimmed, out var version))
                return input; // Return original input unchanged if parsing fails

            // Ensure minor and build are at least 0 (Version defaults to -1 for unspecified)
            var minor = version.Minor >= 0 ? version.Minor : 0;
            var build = version.Build >= 0 ? version.Build : 0;

            // Return formatted version in x.y.z format
            return $"{version.Major}.{minor}.{build}";
        }

        /// <summary>
        /// Streams the installer into a .tmp file and moves it to the final name only after the
        /// size check passes, so a cut-off download never sits under the name IsCachedSetupValid
        /// looks for. Returns true once the final file is in place; writing the metadata is best
        /// effort and does not change the result.
        /// </summary>
        private async Task<bool> DownloadSetup(UpdateInfo updateInfo, string setupFilePath,
            CancellationToken cancellationToken = default)
        {
            var downloadUrl = updateInfo.DownloadUrl;

            if (string.IsNullOrWhiteSpace(downloadUrl) || string.IsNullOrWhiteSpace(setupFilePath))
            {
                Log.Warning("Invalid parameters: DownloadUrl={DownloadUrl}, SetupFilePath={SetupFilePath}",
                    downloadUrl, setupFilePath);
                return false;
            }

            var directory = Path.GetDirectoryName(setupFilePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            // Deletes earlier temp files, installers and their metadata from the folder before
            // downloading, so only the newest installer is kept. In the shown flow this runs only
            // after the cached copy was rejected.
            CleanupStaleUpdateFiles(directory);
            var tempFilePath = setupFilePath + ".tmp";

            try
            {
                if (File.Exists(tempFilePath))
                    File.Delete(tempFilePath);

                using var httpClient = _httpclientFactory.CreateClient();
                // ResponseHeadersRead returns once the headers arrive, so the body streams to disk
                // instead of being buffered in memory first.
                using var downloadResponse = await httpClient
                    .GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false);

                downloadResponse.EnsureSuccessStatusCode();
                // Content-Length may be missing; in that case the size check below is skipped.
                var expectedBytes = downloadResponse.Content.Headers.ContentLength;

                // The file stream is closed at the end of this block, before the length is read
                // and the file is moved.
                await using (var fs = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await downloadResponse.Content.CopyToAsync(fs, cancellationToken).ConfigureAwait(false);
                }

                var fileInfo = new FileInfo(tempFilePath);
                // Example: a header of 52,428,800 bytes with 52,000,000 written means a truncated
                // body, so the temp file is deleted and false is returned.
                if (expectedBytes.HasValue && fileInfo.Length != expectedBytes.Value)
                {
                    Log.Error("Downloaded file size mismatch for {DownloadUrl}. Expected: {Expected}, Actual: {Actual}",
                        downloadUrl, expectedBytes.Value, fileInfo.Length);
                    TryDeleteFile(tempFilePath);
                    return false;
                }

                // File.Move as called here fails when the target exists, so an older installer
                // with the same name is deleted first.
                if (File.Exists(setupFilePath))
                    File.Delete(setupFilePath);

                File.Move(tempFilePath, setupFilePath);
                TryWriteSetupMetadata(updateInfo, setupFilePath);
                Log.Information("Successfully downloaded file from {DownloadUrl} to {SetupFilePath}", downloadUrl,
                    setupFilePath);
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation, for example from Stop, removes the partial temp file and reports
                // failure without logging an error.
                TryDeleteFile(tempFilePath);
                return false;
            }
            catch (Exception ex)
            {
                TryDeleteFile(tempFilePath);
                Log.Error(ex, "Error downloading file from {DownloadUrl} to {SetupFilePath}", downloadUrl,
                    setupFilePath);
                return false;
            }
        }

        /// <summary>
        /// Looks only at the top level of the folder. Each delete goes through TryDeleteFile, so
        /// one locked file does not stop the rest, and an enumeration error is ignored.
        /// </summary>
        private static void CleanupStaleUpdateFiles(string? directory)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                    return;

                foreach (var pattern in new[] { "*.tmp", "*.exe", "*.exe.meta.json" })
                {
                    foreach (var staleFile in Directory.EnumerateFiles(directory, pattern,
                                 SearchOption.TopDirectoryOnly))
                        TryDeleteFile(staleFile);
                }
            }
            catch
            {
                /* ignore cleanup failures */
            }
        }

        /// <summary>
        /// Best-effort delete for cleanup paths where a failure must not replace the original
        /// result.
        /// </summary>
        private static void TryDeleteFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Requests the architecture-specific feed and deserialises it to UpdateInfo. Non-success
        /// status codes, network errors and cancellation are logged and turned into null, which
        /// makes the caller skip this round.
        /// </summary>
        private async Task<UpdateInfo?> DownloadUpdateInfo(CancellationToken cancellationToken = default)
        {
            try
            {
                using var httpClient = _httpclientFactory.CreateClient();
                var localVersionUrl = string.Format(_updateInfoUrlBase, GetPlatformName());
                var response = await httpClient.GetAsync(localVersionUrl, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsAsync<UpdateInfo>().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error downloding updateInfo");
            }

            return null;
        }

        /// <summary>
        /// Only Arm64 gets its own feed; x86 and every other architecture get the x64 feed.
        /// </summary>
        private string GetPlatformName()
        {
            var architecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture;

            if (architecture == System.Runtime.InteropServices.Architecture.Arm64)
                return "arm64";
            return
                // Fallback to x64
                "x64";
        }

        /// <summary>
        /// TrimStart strips every leading v or V, then the feed version must be strictly greater
        /// than Global.AppVersion. Null, empty or unparsable input means no update. Example: "V3.1"
        /// parses to 3.1, which beats a running 3.0.5.
        /// </summary>
        private bool IsUpdateAvailable(string? latestVersion)
        {
            var currentVersion = Global.AppVersion;
            return Version.TryParse(latestVersion?.Trim().TrimStart('v', 'V'), out var parsedNewerAvailableVersion)
                   && parsedNewerAvailableVersion > currentVersion;
        }

        /// <summary>
        /// Starts the installer through the shell with its unattended switches, pauses, asks the
        /// Avalonia desktop lifetime to shut down on the UI thread, then ends the process with exit
        /// code 0. Returns -1 without doing anything when not on Windows or when no process was
        /// started; the final return 0 is never reached because Environment.Exit does not return.
        /// </summary>
        private static async Task<int> RunInstallerAndExitAsync(string installerPath, CancellationToken ct)
        {
            if (!OperatingSystem.IsWindows())
                return -1;

            var argsList = new[]
            {
                "/SILENT",
                "/SUPPRESSMSGBOXES",
                "/NORESTART",
                "/RUNAPP",
                "/SP-"
            };

            // The switches are joined with single spaces into one argument string.
            var args = string.Join(' ', argsList);

            // The shell launches the executable, with the working directory set to the installer's
            // folder; an empty string is used when the path has no directory part.
            var psi = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = args,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(installerPath) ?? "",
            };

            using var proc = Process.Start(psi);
            if (proc is null) return -1;

            // The 100 ms pause comes after the installer has started and before the app begins
            // shutting down.
            await Task.Delay(100, ct);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Shutdown runs only when the app uses the classic desktop lifetime; otherwise the
                // step is skipped.
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime
                    desktop)
                {
                    desktop.Shutdown(); // triggers normal window close + cleanup
                }
            });

            // Ends the process even when no desktop lifetime was found or Shutdown left work
            // running.
            Environment.Exit(0);
            return 0;
        }

        /// <summary>
        /// Shape of the .meta.json sidecar file; DownloadedAtUtc is written but is not compared
        /// when the cache is validated.
        /// </summary>
        private sealed class UpdateSetupMetadata
        {
            public string LatestVersion { get; set; } = string.Empty;
            public string DownloadUrl { get; set; } = string.Empty;
            public string FileName { get; set; } = string.Empty;
            public long FileSizeBytes { get; set; }
            public DateTime DownloadedAtUtc { get; set; }
        }
    }
}
