/*
 * Sets up and runs the Avalonia desktop application. The dependency container is built before the
 * XAML loads, and a key-map resource dictionary for the current OS is merged in after it. When the
 * framework finishes starting, the main window is created and incoming app links are wired up. On
 * Windows and Linux, links arrive as command-line arguments, both at startup and later through
 * ActivationManager. On macOS they arrive through the activatable lifetime's Activated event. Both
 * paths end in HandleAppUriAsync, which acts only on a "login" link that carries a non-empty api
 * value, resetting the UI to the welcome screen and logging in again with that key.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Clients;
using DalveTro.ImageProcessing;
using DalveTro.Infrastructure;
using DalveTro.Interfaces;
using DalveTro.Models;
using DalveTro.Platforms.MacOS;
using DalveTro.Platforms.MacOS.Printing;
using DalveTro.Platforms.Windows;
using DalveTro.Rclone;
using DalveTro.Services;
using DalveTro.Services.AutoPrint;
using DalveTro.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using IAutoPrintOrderProcessor = DalveTro.Services.AutoPrint.IAutoPrintOrderProcessor;


namespace DalveTro;

public partial class App : Application
{
    /// <summary>
    /// Static, so the check below holds across App instances and the dispatcher handler is attached
    /// at most once per process.
    /// </summary>
    private static bool _isUiUnhandledExceptionRegistered;

    /// <summary>
    /// Assigned only on Windows and Linux, together with the Startup and Exit hooks that use it, so
    /// it stays null on macOS.
    /// </summary>
    internal ActivationManager activationManager;

    public App()
    {
    }

    /// <summary>
    /// Null until ConfigureServices runs in Initialize; the logger lookup during framework
    /// completion depends on it already being set.
    /// </summary>
    internal static IServiceProvider Services { get; private set; }

    public override void Initialize()
    {
        // The container is built before the XAML loads, so Services exists by the time
        // OnFrameworkInitializationCompleted resolves from it.
        ConfigureServices();
        AvaloniaXamlLoader.Load(this);
        MergePlatformKeyMap();
    }

    private void MergePlatformKeyMap()
    {
        // Every non-Windows OS, Linux included, gets the MacKeys dictionary.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // The first URI is the base for resolving relative references inside the included
            // file; Source gives the absolute asset location.
            var winKeys = new ResourceInclude(new Uri("avares://DalveTro/"))
            {
                Source = new Uri("avares://DalveTro/Assets/Resources/Windowskeys.axaml")
            };
            Resources.MergedDictionaries.Add(winKeys);
        }
        else
        {
            var macKeys = new ResourceInclude(new Uri("avares://DalveTro/"))
            {
                Source = new Uri("avares://DalveTro/Assets/Resources/MacKeys.axaml")
            };
            Resources.MergedDictionaries.Add(macKeys);
        }
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Removes the first entry from Avalonia's binding data-validator list, so that validator
        // no longer checks bindings.
        BindingPlugins.DataValidators.RemoveAt(0);
        RegisterUiUnhandledExceptionHandler();

        // Under a non-desktop lifetime, the version setup, view registration, window creation,
        // link wiring and startup log are all skipped.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            InitializeVersion();
            RegisterViews();

            // The minimum size equals the initial size, so the window cannot be shrunk below 1200
            // by 780.
            desktop.MainWindow = new MainWindow
            {
                Width = 1200,
                Height = 780,

                MinWidth = 1200,
                MinHeight = 780,
                WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen
            };

            // Linux has no activation event for links, so it takes links as arguments as Windows does.
            if (OperatingSystem.IsWindows() || OperatingSystem.IsLinux())
            {
                // Initialize activation manager
                activationManager = new ActivationManager();

                // Hook startup and exit for activation
                desktop.Startup += OnDesktopStartup;
                // Exit stops the activation listener that Startup began.
                desktop.Exit += OnDesktopExit;
            }

            if (OperatingSystem.IsMacOS())
            {
                // Returns null when the platform lacks the feature; then macOS gets no link
                // handling at all.
                var activatable = Current.TryGetFeature<IActivatableLifetime>();
                if (activatable != null)
                    activatable.Activated += OnActivated;
            }

            // Log startup
            var logger = Services.GetRequiredService<ILogger<App>>();
            logger.LogInformation("DalveTro App starting.");
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Logs a UI-thread exception as fatal, then leaves it unhandled so the dispatcher's default
    /// behaviour continues after logging.
    /// </summary>
    private static void RegisterUiUnhandledExceptionHandler()
    {
        if (_isUiUnhandledExceptionRegistered)
        {
            return;
        }

        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Log.Fatal(e.Exception, "Unhandled UI dispatcher exception");
            // False keeps the exception propagating instead of letting the UI carry on as if
            // nothing happened.
            e.Handled = false;
        };

        _isUiUnhandledExceptionRegistered = true;
    }

    private void OnActivated(object? sender, ActivatedEventArgs e)
    {
        // Only OpenUri protocol activations are handled; every other activation kind is ignored.
        if (e is ProtocolActivatedEventArgs protocolArgs &&
            protocolArgs.Kind == ActivationKind.OpenUri)
        {
            var uri = protocolArgs.Uri;
            // The dispatcher operation is not awaited, so failures are caught and logged inside
            // the lambda rather than surfacing to the caller.
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try
                {
                    await HandleAppUriAsync(uri);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error handling App Uri");
                }
            }, DispatcherPriority.Normal);
        }
    }
    /// <summary>
    /// This is an async void event handler, so the try/catch is the only place its exceptions can
    /// be observed. Startup arguments are handled first. Then StartAsync receives HandleStartupArgs
    /// as the callback for links that arrive later.
    /// </summary>
    private async void OnDesktopStartup(object? sender, ControlledApplicationLifetimeStartupEventArgs e)
    {
        try
        {
            // Handle initial protocol/file args
            if (e.Args is { Length: > 0 })
                HandleStartupArgs(e.Args);

            // Listen for new activations
            if (activationManager != null)
            {
                await activationManager.StartAsync(HandleStartupArgs);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in OnDesktopStartup");
        }
    }

    /// <summary>
    /// Being async void, the Exit event returns at the first incomplete await, so shutdown does not
    /// wait for StopAsync to finish.
    /// </summary>
    private async void OnDesktopExit(object? sender, ControlledApplicationLifetimeExitEventArgs e)
    {
        try
        {
            if (activationManager != null)
                await activationManager.StopAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in OnDesktopExit");
        }
    }

    void InitializeVersion()
    {
        // Skipped in the designer, so design-time previews never set the global version.
        if (Avalonia.Controls.Design.IsDesignMode)
            return;

        // An assembly with no version falls back to 1.0.0.0.
        var ver = typeof(App).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);
        Global.SetVersion(ver);
    }

    /// <summary>
    /// Pairs each view model type with its view for ViewLocator. Five of the pairs (Main,
    /// OnSitePrinting, ProcessPhotos, Uploader and Tether) pass cache: true.
    /// </summary>
    internal static void RegisterViews()
    {
        ViewLocator.Register<WelcomeViewModel, WelcomeView>();
        ViewLocator.Register<MainViewModel, MainView>(cache: true);
        ViewLocator.Register<EditStationDisplayNameViewModel, EditStationDisplayNameView>();
        ViewLocator.Register<OnSitePrintingViewModel, OnsitePrintingView>(cache: true);
        ViewLocator.Register<OnsitePrintingSettingsViewModel, OnSitePrintingSettingsView>();
        ViewLocator.Register<PrinterSettingsModalViewModel, PrinterSettingsModalView>();
        ViewLocator.Register<ProcessPhotosViewModel, ProcessPhotosView>(cache: true);
        ViewLocator.Register<SettingsViewModel, SettingsView>();
        ViewLocator.Register<UploaderViewModel, UploaderView>(cache: true);
        ViewLocator.Register<TagPhotosViewModel, TagPhotosView>();
        ViewLocator.Register<GetOrderViewModel, GetOrdersView>();
        ViewLocator.Register<TeamPhotosViewModel, TeamPhotosView>();
        ViewLocator.Register<SetLogoViewModel, SetLogoView>();
        ViewLocator.Register<EditTeamNameViewModel, EditTeamNameView>();
        ViewLocator.Register<AddNewPlayerViewModel, AddNewPlayerView>();
        ViewLocator.Register<TetherViewModel, TetherView>(cache: true);
        ViewLocator.Register<AutoPrintViewModel, AutoPrintView>();
        ViewLocator.Register<AutoPrintSettingsViewModel, AutoPrintSettingsView>();
    }

    /// <summary>
    /// Configures the dependency injection container and registers all application services, view models, and platform-specific implementations required for the application to function.
    /// </summary>
    /// <remarks>
    /// This method should be called during application startup to ensure all dependencies are properly registered before use. It registers logging, networking, notification, file I/O, printing, and view model services, as well as platform-specific services for Windows and macOS as needed. The configured service provider is assigned to the static Services property for application-wide access.
    /// </remarks>
    public static void ConfigureServices()
    {
        var services = new ServiceCollection();
        // Routes Microsoft ILogger<T> output into Serilog's static logger, the same sink that
        // Log.Fatal and Log.Error write to elsewhere in this class.
        services.AddLogging(logBuilder => { logBuilder.AddSerilog(); });
        // Registers IHttpClientFactory so consumers can obtain HttpClient instances from the
        // container.
        services.AddHttpClient();

        services.AddSingleton<INotificationService, NotificationService>();

        // Register MainWindowViewModel explicitly as singleton
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<GFApiClient>();
        services.AddSingleton<GFCorrectionApiClient>();
        services.AddSingleton<TemplifiedApiClient>();
        services.AddSingleton<IMessageBoxService, MessageBoxService>();
        services.AddSingleton<MacPrinterPpdService>();

        // Network Services Singleton
        services.AddSingleton<INetworkErrorPromptService, NetworkErrorPromptService>();

        // Singletons
        services.AddSingleton<IMessenger, StrongReferenceMessenger>();

        // Config services
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<QrCodeService>();

        // Clients
        services.AddSingleton<ZapierClient>();
        services.AddSingleton<GoogleSheetsClient>();
        services.AddSingleton<CsvFileClient>();

        services.AddSingleton<IPlayerPersistanceService, PlayerPersistanceService>();

        // Services for File handling
        services.AddSingleton<FileWatcherService>();
        // Transient, so each resolution gets a new watcher, unlike the single shared
        // FileWatcherService.
        services.AddTransient<HotFolderWatcherService>();
        services.AddSingleton<SkiaSharpConverter>();
        services.AddSingleton<SmbRcloneClient>();
        services.AddSingleton<TetherPhotoUploadJobProcessor>();
        services.AddSingleton<DownloadClient>();

        // BackgroundServiceManagement
        services.AddSingleton<IBackgroundService, LogCleanUpService>();
        services.AddSingleton<IBackgroundService, TempFileCleaningService>();
        services.AddSingleton<BackgroundServiceManager>();

        // Log Service
        services.AddSingleton<TetherActivityLogService>();
        services.AddSingleton<SettingsMigration>();

        // AutoPrint services
        services.AddSingleton<IAutoPrintOrderProcessor, AutoPrintOrderProcessor>();
        services.AddSingleton<ITemplifiedAutoPrintOrderProcessor, TemplifiedAutoPrintOrderProcessor>();
        services.AddSingleton<IHotFolderAutoPrintFileProcessor, HotFolderAutoPrintFileProcessor>();


        // Internal API Singleton, using the socket api
        services.AddSingleton(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<ZaldeviaSignalRClient>>();
            // The factory runs on first resolution, so the hub URL and key are read from Global at
            // that moment, not while registering.
            return new ZaldeviaSignalRClient(Global.QueueHubUrl,
                Global.QueueHubKey, logger);
        });

        // AWS clients
        AwsBootstrapper.RegisterAwsClients(services);
        // Database Singleton

        services.AddSingleton(new LiteDbClient<UploadJob>(Global.DatabaseFilePath));
        services.AddSingleton(new LiteDbClient<TetherPhotoUploadJob>(Global.TetherDbFilePath));

        // Platform-specific services registration
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<IKeyboardService, WindowsKeyboardService>();
            services.AddSingleton<ISystemThumbnailService, WindowsThumbnailService>();
            services.AddSingleton<IBackgroundService, WinAppUpdateService>();
            services.AddSingleton<IPhotoPrintService, WinPhotoPrintService>();
            services.AddSingleton<IPrinterJobOptionsResolver, DalveTro.Platforms.Windows.WindowsPrinterJobOptionsResolver>();
            services.AddSingleton<IPhotoPreviewService, WinPhotoPreviewService>();
        }
        else if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
        {
            services.AddSingleton<IKeyboardService, MacOsKeyboardService>();
            services.AddSingleton<ISystemThumbnailService, MacOsThumbnailService>();
            services.AddSingleton<IBackgroundService, MacAppUpdateService>();
            services.AddSingleton<IPhotoPrintService, MacPhotoPrintService>();
            services.AddSingleton<IPrinterJobOptionsResolver, MacPrinterJobOptionsResolver>();
            services.AddSingleton<IPhotoPreviewService, MacPhotoPreviewService>();
        }

        // View Models
        services.AddSingleton<EventSelectionViewModel>();
        services.AddSingleton<WelcomeViewModel>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<GetOrderViewModel>();
        services.AddSingleton<TeamPhotosViewModel>();
        services.AddSingleton<OnSitePrintingViewModel>();
        services.AddSingleton<OnsitePrintingSettingsViewModel>();
        services.AddSingleton<ProcessPhotosViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<UploaderViewModel>();
        services.AddSingleton<SetLogoViewModel>();
        services.AddSingleton<TetherViewModel>();
        services.AddSingleton<AutoPrintViewModel>();
        services.AddSingleton<AutoPrintSettingsViewModel>();

        // Build the service provider
        Services = services.BuildServiceProvider();
    }

    /// <summary>
    /// Picks the first argument that parses as an app URI; null or empty args yield nothing. The
    /// winning string is parsed a second time to obtain the Uri.
    /// </summary>
    internal void HandleStartupArgs(string[] args)
    {
        // 1. Detect DalveTro URI
        var firstUri = args?.FirstOrDefault(a => AppUriHelper.IsZALDEVIAUri(a, out _));
        // Loaded priority queues the handling behind pending layout and load work, so the welcome
        // and main view models are resolved after the window has loaded.
        if (firstUri != null && AppUriHelper.IsZALDEVIAUri(firstUri, out var uri))
        {
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    await HandleAppUriAsync(uri);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error handling App Uri");
                }
            }, DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// The action is compared case-insensitively, and only "login" proceeds. Only a query value of
    /// "staging", in any case, selects staging; an absent or other env means not staging. For
    /// example, ?api=k1&amp;env=Staging gives apiKey "k1" and isStaging true. A link without api
    /// returns before any view model is touched.
    /// </summary>
    private async Task HandleAppUriAsync(Uri uri)
    {
        var action = AppUriHelper.GetAction(uri);
        if (!action.Equals("login", StringComparison.OrdinalIgnoreCase))
            return;

        var qs = HttpUtility.ParseQueryString(uri.Query);
        string apiKey = qs["api"] ?? string.Empty;
        string env = qs["env"] ?? string.Empty;
        var isStaging = string.Equals(env, "staging", StringComparison.OrdinalIgnoreCase);

        if (string.IsNullOrEmpty(apiKey))
            return;

        var welcomeVM = ServiceHelper.GetRequiredService<WelcomeViewModel>();
        var mainWindowVM = ServiceHelper.GetRequiredService<MainWindowViewModel>();

        // Suppress any auto-restore while resetting
        welcomeVM.SuppressAutoLoginOnLoaded = true;

        // The reset is awaited before logout and login, so the new session starts from the welcome
        // state, with auto-login already suppressed.
        await mainWindowVM.ResetToWelcome();

        // Log out and log in again with the new key
        await welcomeVM.LogoutAndLoginAsync(apiKey, isStaging);
    }
}
