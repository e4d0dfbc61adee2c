/*
 * Switches the window between the welcome page and the main shell in response to messenger events,
 * and starts or stops the background work tied to a logged-in session. A LoginSuccessMessage
 * imports any pending old settings, shows MainViewModel and awaits its Initialize, then starts
 * services on the thread pool without waiting. LogoutMessage and ResetToWelcome go the other way:
 * welcome page first, then the main-shell reset, then service shutdown. PartnerDataUpdatedMessage
 * only forwards to MainViewModel.SetTenant.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Messages;
using DalveTro.Services;
using System;
using System.IO;
using System.Threading.Tasks;

namespace DalveTro.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        private readonly WelcomeViewModel _welcomeViewModel;
        private readonly MainViewModel _mainViewModel;
        private readonly IMessenger _messenger;

        [ObservableProperty]
        private ViewModelBase currentPageViewModel;

        public MainWindowViewModel(WelcomeViewModel welcomeViewModel, MainViewModel mainViewModel, IMessenger messenger)
        {
            _welcomeViewModel = welcomeViewModel;
            _mainViewModel = mainViewModel;
            // The window opens on the welcome page.
            CurrentPageViewModel = _welcomeViewModel;
            _messenger = messenger;

            _messenger.Register<LoginSuccessMessage>(this, OnLoginSuccessMessageReceived);
            _messenger.Register<LogoutMessage>(this, OnLogoutMessageRecieved);
            _messenger.Register<PartnerDataUpdatedMessage>(this, OnPartnerDataUpdatedMessageReceived);
        }

        private void OnPartnerDataUpdatedMessageReceived(object recipient, PartnerDataUpdatedMessage message)
        {
            _mainViewModel.SetTenant();
        }

        /// <summary>
        /// This handler is async void, so the try/catch keeps a failure from escaping the method
        /// and logs it instead.
        /// </summary>
        private async void OnLogoutMessageRecieved(object recipient, LogoutMessage message)
        {
            try
            {
                // The page switches before the awaited steps. The welcome page then shows while
                // logout, reset and shutdown run in that order, and a failure in any of them skips
                // the rest.
                CurrentPageViewModel = _welcomeViewModel;

                await _welcomeViewModel.LogoutCommand.ExecuteAsync(null);
                await _mainViewModel.ResetAsync();



                await StopServicesAsync();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error during logout: {Message}", ex.Message);
            }
        }

        public async Task ResetToWelcome()
        {
            // The guard makes repeated calls do nothing once the welcome page is current, so reset
            // and shutdown run once per return.
            if (CurrentPageViewModel != _welcomeViewModel)
            {
                CurrentPageViewModel = _welcomeViewModel;          


                await _mainViewModel.ResetAsync();
                await StopServicesAsync();

            }
        }

        private async void OnLoginSuccessMessageReceived(object recipient, LoginSuccessMessage message)
        {
            // The import runs before the main page is shown, so Initialize below sees whatever
            // settings it brought in.
            ImportOldSettings();


            CurrentPageViewModel = _mainViewModel;

            
            
            await _mainViewModel.Initialize();                        
            // Not awaited: the handler returns while services start on the thread pool, and
            // InitializeServicesAsync logs its own failures.
            InitializeServicesAsync();


        }

        private void ImportOldSettings()
        {

            SettingsMigration migration = ServiceHelper.GetRequiredService<SettingsMigration>();


            // The pending import file lives in V2MigrationData under the app data folder, or under
            // Documents/DalveTro on macOS.
            var tempSubfolder = System.IO.Path.Combine(Global.BaseAppDataDir, "V2MigrationData");


            // Update temp subfolder depending on OS:
            if (OperatingSystem.IsMacOS())
            {
                tempSubfolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DalveTro", "V2MigrationData");
            }





            var tempSettingsFilePath = System.IO.Path.Combine(tempSubfolder, "settings-migration.json");
            var settingsArchiveFile = System.IO.Path.Combine(tempSubfolder, "settings-migration-imported.json");



            // If there is no file, there is nothing to import and the method returns quietly.
            if (File.Exists(tempSettingsFilePath))
            {
                try
                {
                    migration.ImportFromJsonFile(tempSettingsFilePath);
                    // The settings page was built before log-in; it takes the imported values now.
                    ServiceHelper.GetRequiredService<SettingsViewModel>().InitializeFromSettings();



                    Serilog.Log.Information("Settings imported successfully from {FilePath}", tempSettingsFilePath);


                    // Renaming the file to the imported name keeps it from being imported again at
                    // the next log-in. File.Move throws if the archive name already exists; that
                    // is caught below, and the source file stays for another try.
                    File.Move(tempSettingsFilePath, settingsArchiveFile);

                    //Create the working folders.
                    var settingsViewModel = ServiceHelper.GetRequiredService<SettingsViewModel>();
                    settingsViewModel.CreateWorkingFoldersIfNotExists();



                }
                catch (Exception ex)
                {
                    // A failure in the import, refresh, move or folder creation is logged and
                    // log-in continues.
                    Serilog.Log.Error(ex, "Failed to import settings from {FilePath}: {Message}", tempSettingsFilePath, ex.Message);
                }
            }
        }

        private Task InitializeServicesAsync()
        {
            // Runs on the thread pool, in this order: tether processor, uploader, auto-print
            // prompt, background services. Each step has its own try/catch, so one failing service
            // does not stop the later ones.
            return Task.Run(async () =>
            {

                // The tenant flag is read at this moment.
                if(Global.IsTetherPageAllowed)
                {
                    try
                    {
                        var tetherUploadProcessor = ServiceHelper.GetRequiredService<TetherPhotoUploadJobProcessor>();
                        tetherUploadProcessor.Initialize();
                        Serilog.Log.Information("TetherPhotoUploadJobProcessor initialized.");
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error(ex, "Failed to initialize TetherPhotoUploadJobProcessor: {Message}", ex.Message);
                    }

                }				                


                try
                {
                    var uploadVM = ServiceHelper.GetRequiredService<UploaderViewModel>();
                    // The pending-upload check runs only after InitializeAsync has completed.
                    await uploadVM.InitializeAsync();
                    await uploadVM.CheckAndPromptPendingUploads();                    
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Failed to initialize UploaderViewModel: {Message}", ex.Message);
                }

                try
                {
                    if (Global.IsAutoPrintPageAllowed)
                    {
                        var autoPrintVM = ServiceHelper.GetRequiredService<AutoPrintViewModel>();
                        // The resume prompt runs through the UI thread dispatcher and is awaited,
                        // so background services start only after it returns.
                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                        {                            
                            await autoPrintVM.CheckAndPromptResumeAutoPrintAsync();
                        });

                    }

                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Failed to initialize AutoPrintViewModel startup resume: {Message}", ex.Message);
                }

                try
                {                    
                    ServiceHelper.GetRequiredService<BackgroundServiceManager>().StartServices();
                    Serilog.Log.Information("Background services started.");
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Failed to start background services: {Message}", ex.Message);
                }
            });
        }

        private Task StopServicesAsync()
        {
            // Mirrors InitializeServicesAsync in the same order, with each step isolated by its
            // own try/catch.
            return Task.Run(async () =>
            {

                // The flag is read again at stop time, not carried over from log-in.
                if (Global.IsTetherPageAllowed )
                {
                    try
                    {
                        var tetherUploadProcessor = ServiceHelper.GetRequiredService<TetherPhotoUploadJobProcessor>();                        
                        tetherUploadProcessor.StopProcessing();
                        Serilog.Log.Information("TetherPhotoUploadJobProcessor Stopped.");
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error(ex, "Failed to Stop TetherPhotoUploadJobProcessor: {Message}", ex.Message);
                    }

                }				                


                try
                {
                    var uploadVM = ServiceHelper.GetRequiredService<UploaderViewModel>();

                    // Running jobs are awaited until they stop, and only then is the scheduler
                    // stopped.
                    await uploadVM.StopAllJobs();
                    uploadVM.StopScheduler();
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Failed to Stop UploaderViewModel jobs: {Message}", ex.Message);
                }


                try
                {
                    ServiceHelper.GetRequiredService<BackgroundServiceManager>().StopServices();
                    Serilog.Log.Information("Background services stopped.");
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Failed to stop background services: {Message}", ex.Message);
                }
            });
        }


    }
}
