/*
 * Keeps an editable copy of the settings held by ISettingsService, and writes it back or reloads
 * it on demand. Each property setter records whether it changed anything in HasChanges, and that
 * flag enables the Save and Cancel commands. Saving copies every value to the service and then
 * creates the local working folders. Two other features live here. An SMB connection test can be
 * stopped through a CancellationTokenSource shared with the cancel command, and retries on macOS.
 * A report command closes Serilog, uploads the log files to S3 and then reopens logging, keeping
 * its own progress in a buffer while logging is closed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalveTro.Enums;
using DalveTro.Helpers;
using DalveTro.Interfaces;
using DalveTro.Rclone;
using Serilog;

namespace DalveTro.ViewModels
{
    public partial class SettingsViewModel : ViewModelBase
    {
        private readonly ISettingsService _settingsService;
        private readonly IMessageBoxService _messageBoxService;
        private readonly S3Helper _s3Helper;
        private readonly SmbRcloneClient _smbRcloneClient;
        /// <summary>
        /// Shared by TestPhotoStorageConnection and CancelPhotoStorageConnection. It is set when a
        /// test starts and disposed and nulled in that test's finally block, so it is null whenever
        /// no test is running.
        /// </summary>
        private CancellationTokenSource? photoStorageConnectionCts;

        /// <summary>
        /// Both Save and Cancel use HasChanges as their CanExecute, so each change to this flag
        /// makes those commands query it again.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SaveSettingsCommand))]
        [NotifyCanExecuteChangedFor(nameof(CancelSettingsCommand))]
        private bool hasChanges;
        
        /// <summary>
        /// True while SendReport runs and cleared in its finally block.
        /// </summary>
        [ObservableProperty]
        private bool isSubmittingReport;

        /// <summary>
        /// Set by CancelPhotoStorageConnection and checked there so one test is cancelled only
        /// once.
        /// </summary>
        [ObservableProperty]
        private bool isCancellingPhotoStorageConnection;

        /// <summary>
        /// True for the whole of TestPhotoStorageConnection, including the macOS retry prompt and
        /// delays.
        /// </summary>
        [ObservableProperty]
        private bool isTestingPhotoStorageConnection;

        /// <summary>
        /// Backing fields for the hand-written properties below. InitializeFromSettings writes some
        /// of them directly to skip the setters' HasChanges logic.
        /// </summary>
        private string processPhotoStagingFolder;
        private string photoStorageFolder;
        private string photoStorageServer;
        private string photoStorageShareName;
        private string photoStorageShareFolder;
        private string photoStorageUsername;
        private string photoStoragePassword;
        private PhotoStorageMode selectedPhotoStorageMode;
        private string graphicsWorkspaceFolder;
        private int maxConcurrentHiResUploadJobs;
        private int maxConcurrentLowResUploadJobs;
        private int maxConcurrentHiResUploadPhotos;
        private int maxConcurrentLowResUploadPhotos;
        private bool webHookIsLowRes;
        private bool webHookIsHiRes;
        private string webHookUrl;

        public SettingsViewModel(
            ISettingsService settingsService,
            IMessageBoxService messageBoxService,
            S3Helper s3Helper,
            SmbRcloneClient smbRcloneClient)
        {
            _settingsService = settingsService;
            _messageBoxService = messageBoxService;
            _s3Helper = s3Helper;
            _smbRcloneClient = smbRcloneClient;

            // Load settings from service at instantiation
            InitializeFromSettings();
        }

        /// <summary>
        /// Called from the constructor and from CancelSettings. The first nine values go straight
        /// into backing fields, so they raise no events. The limits and webhook values go through
        /// their setters, which may set HasChanges. The blanket notification then refreshes every
        /// binding, including the derived IsLocalFolderSelected and IsNetworkShareSelected.
        /// </summary>
        internal void InitializeFromSettings()
        {
            // Load all settings from service
            processPhotoStagingFolder = _settingsService.ProcessPhotoStagingFolder;
            photoStorageFolder = _settingsService.PhotoStorageFolder;
            selectedPhotoStorageMode = _settingsService.SelectedPhotoStorageMode;
            photoStorageServer = _settingsService.PhotoStorageServer;
            photoStorageShareName = _settingsService.PhotoStorageShareName;
            photoStorageShareFolder = _settingsService.PhotoStorageShareFolder;
            photoStorageUsername = _settingsService.PhotoStorageUsername;
            photoStoragePassword = _settingsService.PhotoStoragePassword;
            graphicsWorkspaceFolder = _settingsService.GraphicsWorkspaceFolder;
            MaxConcurrentLowResUploadJobs = _settingsService.MaxConcurrentLowResUploadJobs;
            MaxConcurrentHiResUploadJobs = _settingsService.MaxConcurrentHiResUploadJobs;
            MaxConcurrentHiResUploadPhotos = _settingsService.MaxConcurrentHiResUploadPhotos;
            MaxConcurrentLowResUploadPhotos = _settingsService.MaxConcurrentLowResUploadPhotos;
            WebHookIsLowRes = _settingsService.WebHookIsLowRes;
            WebHookIsHiRes = _settingsService.WebHookIsHiRes;
            WebHookUrl = _settingsService.WebHookUrl;
            // An empty property name tells bindings that all properties changed. This covers the
            // fields assigned above without their own notification.
            OnPropertyChanged(string.Empty);
            // This must come after the setter calls above, which may have set HasChanges to true
            // while loading.
            HasChanges = false;
        }

        public string ProcessPhotoStagingFolder
        {
            get => processPhotoStagingFolder;
            // SetProperty raises PropertyChanged and returns true only when the new value differs.
            // That result goes straight into HasChanges, which in turn updates the Save and Cancel
            // commands.
            set => HasChanges = SetProperty(ref processPhotoStagingFolder, value);
        }

        public string PhotoStorageFolder
        {
            get => photoStorageFolder;
            set => HasChanges = SetProperty(ref photoStorageFolder, value);
        }

        public string PhotoStorageServer
        {
            get => photoStorageServer;
            set => HasChanges = SetProperty(ref photoStorageServer, value);
        }

        public string PhotoStorageShareName
        {
            get => photoStorageShareName;
            set => HasChanges = SetProperty(ref photoStorageShareName, value);
        }

        public string PhotoStorageShareFolder
        {
            get => photoStorageShareFolder;
            set => HasChanges = SetProperty(ref photoStorageShareFolder, value);
        }

        public string PhotoStorageUsername
        {
            get => photoStorageUsername;
            set => HasChanges = SetProperty(ref photoStorageUsername, value);
        }

        public string PhotoStoragePassword
        {
            get => photoStoragePassword;
            set => HasChanges = SetProperty(ref photoStoragePassword, value);
        }

        public PhotoStorageMode SelectedPhotoStorageMode
        {
            get => selectedPhotoStorageMode;
            // Routed through SetPhotoStorageMode so the two boolean views of the mode are notified
            // too.
            set => SetPhotoStorageMode(value);
        }

        /// <summary>
        /// A radio-button style view of the mode. Assigning false is ignored because the mode
        /// changes only when the other option is set to true.
        /// </summary>
        public bool IsLocalFolderSelected
        {
            get => selectedPhotoStorageMode == PhotoStorageMode.LocalFolder;
            set
            {
                if (value)
                {
                    SetPhotoStorageMode(PhotoStorageMode.LocalFolder);
                }
            }
        }

        public bool IsNetworkShareSelected
        {
            get => selectedPhotoStorageMode == PhotoStorageMode.NetworkShare;
            set
            {
                if (value)
                {
                    SetPhotoStorageMode(PhotoStorageMode.NetworkShare);
                }
            }
        }

        /// <summary>
        /// Passes SelectedPhotoStorageMode's name explicitly, so the notification names that
        /// property and not whichever wrapper called this method. HasChanges is set and the two
        /// derived flags are raised only when the mode actually changed.
        /// </summary>
        private void SetPhotoStorageMode(PhotoStorageMode mode)
        {
            if (SetProperty(ref selectedPhotoStorageMode, mode, nameof(SelectedPhotoStorageMode)))
            {
                HasChanges = true;
                OnPropertyChanged(nameof(IsLocalFolderSelected));
                OnPropertyChanged(nameof(IsNetworkShareSelected));
            }
        }

        public string GraphicsWorkspaceFolder
        {
            get => graphicsWorkspaceFolder;
            set => HasChanges = SetProperty(ref graphicsWorkspaceFolder, value);
        }

        public int MaxConcurrentHiResUploadJobs
        {
            get => maxConcurrentHiResUploadJobs;
            set => HasChanges = SetProperty(ref maxConcurrentHiResUploadJobs, value);
        }

        public int MaxConcurrentLowResUploadJobs
        {
            get => maxConcurrentLowResUploadJobs;
            set => HasChanges = SetProperty(ref maxConcurrentLowResUploadJobs, value);
        }

        public int MaxConcurrentHiResUploadPhotos
        {
            get => maxConcurrentHiResUploadPhotos;
            set => HasChanges = SetProperty(ref maxConcurrentHiResUploadPhotos, value);
        }
        public int MaxConcurrentLowResUploadPhotos
        {
            get => maxConcurrentLowResUploadPhotos;
            set => HasChanges = SetProperty(ref maxConcurrentLowResUploadPhotos, value);
        }
        public bool WebHookIsLowRes
        {
            get => webHookIsLowRes;
            set => HasChanges = SetProperty(ref webHookIsLowRes, value);
        }
        public bool WebHookIsHiRes
        {
            get => webHookIsHiRes;
            set => HasChanges = SetProperty(ref webHookIsHiRes, value);
        }
        public string WebHookUrl
        {
            get => webHookUrl;
            set => HasChanges = SetProperty(ref webHookUrl, value);
        }

        /// <summary>
        /// Enabled only while HasChanges is true.
        /// </summary>
        [RelayCommand(CanExecute = nameof(HasChanges))]
        private void SaveSettings()
        {
            SaveSettingsCore();

            // Create folders immediately after saving for better configuration flow
            CreateWorkingFoldersIfNotExists();
        }

        /// <summary>
        /// Copies every edited value to the service and clears HasChanges, which disables Save and
        /// Cancel. It does not create folders.
        /// </summary>
        public void SaveSettingsCore()
        {
            // Save all settings to service
            _settingsService.ProcessPhotoStagingFolder = ProcessPhotoStagingFolder;
            _settingsService.PhotoStorageFolder = PhotoStorageFolder;
            _settingsService.SelectedPhotoStorageMode = SelectedPhotoStorageMode;
            _settingsService.PhotoStorageServer = PhotoStorageServer;
            _settingsService.PhotoStorageShareName = PhotoStorageShareName;
            _settingsService.PhotoStorageShareFolder = PhotoStorageShareFolder;
            _settingsService.PhotoStorageUsername = PhotoStorageUsername;
            _settingsService.PhotoStoragePassword = PhotoStoragePassword;
            _settingsService.GraphicsWorkspaceFolder = GraphicsWorkspaceFolder;
            _settingsService.MaxConcurrentHiResUploadJobs = MaxConcurrentHiResUploadJobs;
            _settingsService.MaxConcurrentLowResUploadJobs = MaxConcurrentLowResUploadJobs;
            _settingsService.MaxConcurrentHiResUploadPhotos = MaxConcurrentHiResUploadPhotos;
            _settingsService.MaxConcurrentLowResUploadPhotos = MaxConcurrentLowResUploadPhotos;
            _settingsService.WebHookIsLowRes = WebHookIsLowRes;
            _settingsService.WebHookIsHiRes = WebHookIsHiRes;
            _settingsService.WebHookUrl = WebHookUrl;

            HasChanges = false;
        }

        /// <summary>
        /// Creates the staging folder, the graphics workspace and, in local-folder mode, the photo
        /// storage folder. Null, empty or existing paths are skipped. The first exception stops the
        /// remaining creations, and folders made before it are kept.
        /// </summary>
        public void CreateWorkingFoldersIfNotExists()
        {
            try
            {
                if (!string.IsNullOrEmpty(ProcessPhotoStagingFolder) && !Directory.Exists(ProcessPhotoStagingFolder))
                {
                    Directory.CreateDirectory(ProcessPhotoStagingFolder);
                }

                // In network-share mode photos go to the SMB server and share, so no local storage
                // folder is created.
                if (SelectedPhotoStorageMode == PhotoStorageMode.LocalFolder &&
                    !string.IsNullOrEmpty(PhotoStorageFolder) &&
                    !Directory.Exists(PhotoStorageFolder))
                {
                    Directory.CreateDirectory(PhotoStorageFolder);
                }

                if (!string.IsNullOrEmpty(GraphicsWorkspaceFolder) && !Directory.Exists(GraphicsWorkspaceFolder))
                {
                    Directory.CreateDirectory(GraphicsWorkspaceFolder);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error creating working folders. {Message}", ex.Message);
                _messageBoxService.ShowError("Error", "Could not create working folders. Please check the folder paths in settings.");
            }
        }

        /// <summary>
        /// Discards edits by reloading every value from the service.
        /// </summary>
        [RelayCommand(CanExecute = nameof(HasChanges))]
        private void CancelSettings()
        {
            // Reload settings from service
            InitializeFromSettings();
            HasChanges = false;
        }

        /// <summary>
        /// With concurrent execution disabled, the command reports itself as not executable while a
        /// test runs. A second test therefore cannot replace the shared cancellation source.
        /// </summary>
        [RelayCommand(AllowConcurrentExecutions = false)]
        private async Task TestPhotoStorageConnection()
        {
            IsTestingPhotoStorageConnection = true;
            IsCancellingPhotoStorageConnection = false;

            // Awaiting an empty action at Render priority lets the dispatcher handle its pending
            // work at that priority first. This gives the busy flags set above a chance to reach
            // the UI before the test starts.
            await Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Render);

            // Disposes any source still held before replacing it.
            photoStorageConnectionCts?.Dispose();
            photoStorageConnectionCts = new CancellationTokenSource();
            // The token is captured locally, so nulling the field in finally does not affect work
            // already using it.
            var cancellationToken = photoStorageConnectionCts.Token;

            // Built from the current edited values, which may not be saved yet, so the test checks
            // what is on screen.
            var options = new SmbConnectionOptions(
                PhotoStorageServer,
                PhotoStorageShareName,
                PhotoStorageShareFolder,
                PhotoStorageUsername,
                PhotoStoragePassword);

            // The alert is only prepared inside the try block. It is shown after finally, so the
            // busy flags are cleared and the source disposed before the dialog is awaited.
            string? alertTitle = null;
            string? alertMessage = null;
            var showSuccessMessage = false;

            try
            {
                // macOS gets the permission-prompt retry path; other systems make a single attempt
                // on the thread pool. Passing the token to Task.Run also cancels a task that has
                // not yet started.
                var result = OperatingSystem.IsMacOS()
                    ? await TestPhotoStorageConnectionWithMacOsPermissionRetries(options, cancellationToken)
                    : await Task.Run(() => _smbRcloneClient.TestConnectionAsync(options, cancellationToken), cancellationToken);

                // The user declined the macOS retry prompt, so no alert is shown. The finally
                // block still runs.
                if (result.FailureKind == SmbConnectionFailureKind.UserCancelled)
                {
                    return;
                }

                if (result.IsSuccessful)
                {
                    showSuccessMessage = true;
                    alertTitle = "Connection Successful";
                    alertMessage = result.Message;
                }
                else
                {
                    Log.Warning("SMB connection test failed. FailureKind: {FailureKind}, Message: {Message}", result.FailureKind, result.Message);
                    alertTitle = "Connection Failed";
                    alertMessage = result.Message;
                }
            }
            catch (OperationCanceledException)
            {
                // The Cancel command stopped the test, which ends silently.
                return;
            }
            catch (Exception ex)
            {
                // Any other exception gets a generic message; the details go only to the log.
                Log.Error(ex, "Unexpected error testing the SMB photo storage connection.");
                alertTitle = "Connection Failed";
                alertMessage = "Could not test the SMB connection. Please verify the settings and try again.";
            }
            finally
            {
                // Runs before any of the early returns above take effect, so the flags and source
                // are always reset.
                photoStorageConnectionCts?.Dispose();
                photoStorageConnectionCts = null;
                IsCancellingPhotoStorageConnection = false;
                IsTestingPhotoStorageConnection = false;
            }

            if (alertTitle == null || alertMessage == null)
            {
                return;
            }

            if (showSuccessMessage)
            {
                await _messageBoxService.ShowSuccess(alertTitle, alertMessage);
            }
            else
            {
                await _messageBoxService.ShowError(alertTitle, alertMessage);
            }
        }

        /// <summary>
        /// Has no effect unless a test is running, it has not already been cancelled and a source
        /// exists.
        /// </summary>
        [RelayCommand]
        private async Task CancelPhotoStorageConnection()
        {
            if (!IsTestingPhotoStorageConnection || IsCancellingPhotoStorageConnection || photoStorageConnectionCts == null)
            {
                return;
            }

            // Keeps a local reference because the test's finally block may null the field at any
            // time.
            var cancellationTokenSource = photoStorageConnectionCts;
            IsCancellingPhotoStorageConnection = true;
            await Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Render);
            
            // Cancel runs registered cancellation callbacks synchronously, so it is called on the
            // thread pool rather than the UI thread.
            await Task.Run(() =>
            {
                try
                {
                    cancellationTokenSource.Cancel();
                }
                catch (Exception)
                {
                    // Happens when object is disposed in TestPhotoStorageConnection thread
                }
            });
        }

        /// <summary>
        /// Makes one attempt and returns its result unless it failed with NoRouteToHost. After that
        /// failure it asks the user to grant macOS Local Network access. Declining returns a
        /// UserCancelled result with an empty message, which the caller treats silently. Accepting
        /// retries after a 1 second delay and then a further 3 seconds, so about 1 and 4 seconds
        /// after the prompt plus test time. The first success is returned.
        /// </summary>
        private async Task<SmbConnectionTestResult> TestPhotoStorageConnectionWithMacOsPermissionRetries(
            SmbConnectionOptions options,
            CancellationToken cancellationToken)
        {
            var result = await Task.Run(() => _smbRcloneClient.TestConnectionAsync(options, cancellationToken), cancellationToken);
            if (result.IsSuccessful ||
                result.FailureKind != SmbConnectionFailureKind.NoRouteToHost)
            {
                return result;
            }

            var retry = await _messageBoxService.ShowConfirm(
                "Local Network Permission",
                "macOS may ask for permission to access devices on your local network. Please choose Allow, then click Retry.",
                "Retry",
                "Cancel");
            if (!retry)
            {
                return new SmbConnectionTestResult(false, string.Empty, SmbConnectionFailureKind.UserCancelled);
            }

            TimeSpan[] retryDelays =
            [
                TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(3)
            ];

            foreach (var retryDelay in retryDelays)
            {
                // Cancellation during a delay throws OperationCanceledException, which the caller
                // catches and ends silently.
                await Task.Delay(retryDelay, cancellationToken);

                result = await Task.Run(() => _smbRcloneClient.TestConnectionAsync(options, cancellationToken), cancellationToken);
                if (result.IsSuccessful)
                {
                    return result;
                }
            }

            // Both retries failed. The last attempt's message gets a hint appended, and its
            // FailureKind is kept, which may no longer be NoRouteToHost.
            return new SmbConnectionTestResult(
                false,
                result.Message + " Please verify the SMB settings and DalveTro's macOS Local Network permission, then try again.",
                result.FailureKind);
        }

        [RelayCommand]
        private async Task SendReport()
        {
            IsSubmittingReport = true;
            Exception? sendReportException = null;
            var sendReportBuffer = new StringBuilder();
            // Each buffered line is stamped with the local time in the round-trip "O" format,
            // including its offset.
            static void AppendReportLine(string msg, StringBuilder sb) => sb.AppendLine($"[{DateTimeOffset.Now:O}] {msg}");

            try
            {
                var logFolder = Global.LogFolderPath;

                Log.Information("Preparing to send log files. Closing Serilog to release file handles.");
                AppendReportLine("Preparing to send log files. Closing Serilog…", sendReportBuffer);
                // After this, static Log calls are not written until Program.ConfigureSerilog runs
                // in finally. That is why progress goes to the buffer until then.
                await Log.CloseAndFlushAsync();
                AppendReportLine("Serilog closed and flushed.", sendReportBuffer);

                // Sorted case-insensitively so upload order and the report listing are stable.
                var logFiles = Directory.EnumerateFiles(logFolder, "*.txt", SearchOption.TopDirectoryOnly)
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                AppendReportLine("Log folder: " + logFolder, sendReportBuffer);
                AppendReportLine($"Log file count: {logFiles.Count}", sendReportBuffer);

                // With no files the upload loop does nothing and failed stays 0, so the success
                // dialog is still shown.
                if (logFiles.Count == 0)
                {
                    AppendReportLine("No log files found (*.txt).", sendReportBuffer);
                }
                else
                {
                    foreach (var f in logFiles)
                    {
                        try
                        {
                            var fi = new FileInfo(f);
                            AppendReportLine($"Found: {f} ({fi.Length} bytes, modified {fi.LastWriteTimeUtc:O} UTC)", sendReportBuffer);
                        }
                        catch
                        {
                            AppendReportLine("Found: " + f + " (metadata unavailable)", sendReportBuffer);
                        }
                    }
                }

                var success = 0;
                var failed = 0;

                // Each upload has its own try block, so one failure does not stop the rest. For
                // example, with three files where the second throws, success ends at 2 and failed
                // at 1, and the error dialog appears.
                foreach (var logFile in logFiles)
                {
                    try
                    {
                        AppendReportLine("Uploading: " + logFile, sendReportBuffer);
                        await _s3Helper.UploadLogFileToS3(logFile);
                        success++;
                        AppendReportLine("Uploaded OK: " + logFile, sendReportBuffer);
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        AppendReportLine($"Upload FAILED: {logFile} :: {ex.GetType().Name}: {ex.Message}", sendReportBuffer);
                    }
                }

                if (failed > 0)
                {
                    await _messageBoxService.ShowError("Error", "Could not send report");
                }
                else
                {
                    await _messageBoxService.ShowSuccess("Complete", "Report sent successfully.");
                }
            }
            catch (Exception ex)
            {
                sendReportException = ex;
                AppendReportLine("SendReport threw: " + ex.GetType().Name + ": " + ex.Message, sendReportBuffer);
                await _messageBoxService.ShowError("Error", "Could not send report");
            }
            finally
            {
                IsSubmittingReport = false;
                // Logging is reopened whether or not the report succeeded.
                Program.ConfigureSerilog();
                Log.Information("Serilog reconfigured after SendReport.");

                if (sendReportBuffer.Length > 0)
                {
                    // The whole buffer is written as a single log entry once logging works again.
                    Log.Information("SendReport (buffered during Serilog shutdown):{NewLine}{Buffered}",
                        Environment.NewLine,
                        sendReportBuffer.ToString());
                }

                if (sendReportException != null)
                {
                    // Logged only after reconfiguration, so the exception reaches the new log
                    // files.
                    Log.Error(sendReportException, "Error in SendReport." + sendReportException.Message);
                }
            }
        }
    }
}
