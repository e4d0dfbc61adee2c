/*
 * Polls a remote version feed in the background and, when the feed lists a version newer than the
 * running app, shows a notification card offering to download it in the browser. Start launches
 * RunAsync, which waits briefly, checks once and then checks again on every timer tick until Stop
 * cancels the token. Each check passes through RunUpdateCheckAsync, which honours a snooze time
 * kept in the settings service, then CheckAppforUpdates, which fetches the feed, compares versions
 * and shows the card. A flag set while the card is shown stops later ticks from showing it again
 * until the user presses one of its buttons.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DalveTro.Extensions;
using DalveTro.Helpers;
using DalveTro.Interfaces;
using DalveTro.Models;
using Serilog;

namespace DalveTro
{
    public sealed class MacAppUpdateService : IBackgroundService, IDisposable
    {
        /// <summary>
        /// Non-null only while the loop is running; Start uses it as the running guard, and Stop
        /// cancels, disposes and clears it so Start can run again.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Holds the loop task returned by RunAsync; nothing awaits it, so RunAsync handles its own
        /// exceptions.
        /// </summary>
        private Task? _worker;

        /// <summary>
        /// Feed address built by appending the macOS path to Global.UpdateFeedUrl, so that base
        /// value must end with a slash.
        /// </summary>
        private readonly string _updateInfoUrl = Global.UpdateFeedUrl + "mac/version.json";
        /// <summary>
        /// True while an update card is on screen; it is set before the card is shown and cleared
        /// by either button, so ticks in between do nothing.
        /// </summary>
        private bool _updateNotificationVisible;
        private readonly TimeSpan _firstDelay = TimeSpan.FromSeconds(2); // allow app to settle
        private readonly TimeSpan _period = TimeSpan.FromMinutes(10); // check cadence

        private readonly IHttpClientFactory _httpclientFactory;
        private readonly INotificationService _notificationService;
        private readonly ISettingsService _settingsService;

        public MacAppUpdateService(IHttpClientFactory httpclientFactory,
            INotificationService notificationService,
            ISettingsService settingsService)
        {
            _httpclientFactory = httpclientFactory;
            _notificationService = notificationService;
            _settingsService = settingsService;
        }

        /// <summary>
        /// A second call while running returns early. RunAsync runs synchronously only up to its
        /// first await, so Start returns as soon as the initial delay begins.
        /// </summary>
        public void Start()
        {
            if (_cts != null) return; // already running
            _cts = new CancellationTokenSource();
            _worker = RunAsync(_cts.Token);
        }

        /// <summary>
        /// Cancelling wakes the pending delay or timer wait in RunAsync, which then ends by
        /// catching OperationCanceledException. The token source is disposed and cleared in finally
        /// even if Cancel throws from a registered callback.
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
                Log.Warning(ex, "MacAppUpdateService stopping with warning.");
            }
            finally
            {
                _worker = null;
                cts.Dispose();
                _cts = null;
            }
        }

        /// <summary>
        /// Dispose only stops the loop; nothing prevents a later Start.
        /// </summary>
        public void Dispose() => Stop();

        /// <summary>
        /// Runs the first check after the two-second delay instead of waiting a full ten-minute
        /// period, then one check per PeriodicTimer tick. Checks are awaited one after another, so
        /// they never overlap, and ticks that pass during a slow check are merged by the timer into
        /// one.
        /// </summary>
        private async Task RunAsync(CancellationToken token)
        {
            try
            {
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
                // Reached only if something escapes the handlers in RunUpdateCheckAsync; the loop
                // then ends and does not restart by itself.
                Log.Error(ex, "MacAppUpdateService crashed; will stop.");
            }
        }

        /// <summary>
        /// Skips the check while the snooze set by the card's dismiss button is in the future.
        /// Example: dismissing at 09:00 stores 21:00; ticks up to and including 21:00 return early,
        /// and the first later tick resets the value to DateTime.MinValue, which means no snooze,
        /// and checks.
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
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in update check loop");
            }
        }

        /// <summary>
        /// Fetches the feed JSON and deserialises it to UpdateInfo through the ReadAsAsync
        /// extension. Non-success status codes, network errors and cancellation are all logged and
        /// turned into null, so the caller just skips this round.
        /// </summary>
        private async Task<UpdateInfo?> DownloadUpdateInfo(CancellationToken cancellationToken = default)
        {
            try
            {
                using var httpClient = _httpclientFactory.CreateClient();
                var localVersionUrl = _updateInfoUrl;
                var response =
                    await httpClient.GetAsync(localVersionUrl, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsAsync<UpdateInfo>().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error downloding updateInfo");
            }

            return null;
        }

        private async Task CheckAppforUpdates(CancellationToken cancellationToken)
        {
            // Skips the network request entirely while a card from an earlier check is still
            // waiting for the user.
            if (_updateNotificationVisible) return;

            try
            {
                // Fetch update metadata
                var updateInfo = await DownloadUpdateInfo(cancellationToken);
                if (updateInfo is null)
                    return;

                // Check if newer version exists
                if (!IsUpdateAvailable(updateInfo.LatestVersion))
                    return;

                // Normalised only for the card text; the version comparison above used the raw
                // feed value.
                var latestVersion = NormalizeToThreePartVersion(updateInfo.LatestVersion);
                // Set before ShowActionCard so the flag is already true if a button callback runs
                // straight away; setting it afterwards could overwrite the callback's reset.
                _updateNotificationVisible = true;
                _notificationService.ShowActionCard("New version available",
                    $"A new version {latestVersion} is available.\nDo you want to download now?",
                    "Download",
                    onActionButtonClicked: () =>
                    {
                        // Pressing Download counts as handling the card, so later ticks check
                        // again and show a new card if the running version is still older.
                        _updateNotificationVisible = false;
                        try
                        {
                            BrowserUtils.OpenUrl(updateInfo.DownloadUrl);
                        }
                        catch
                        {
                        }
                    },
                    dismissButtonText: "Skip for now",
                    onDismissButtonClicked: () =>
                    {
                        // Snoozes checks for twelve hours from now in local time;
                        // RunUpdateCheckAsync reads this value and clears it once it has passed.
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
                Log.Error(ex, "Error while trying to download version.json file");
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
            // Only one leading v or V is removed here, so "vv1.2" fails to parse and comes back
            // unchanged.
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
        /// TrimStart strips every leading v or V, then the parsed feed version must be strictly
        /// greater than Global.AppVersion. A null, empty or unparsable value counts as no update.
        /// Example: "v2.0.1" parses to 2.0.1, which beats a running 1.9.0.
        /// </summary>
        private bool IsUpdateAvailable(string? latestVersion)
        {
            var currentVersion = Global.AppVersion;
            return Version.TryParse(latestVersion?.Trim().TrimStart('v', 'V'), out var parsedNewerAvailableVersion)
                   && parsedNewerAvailableVersion > currentVersion;
        }
    }
}
