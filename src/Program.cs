/*
 * Entry point of the desktop app: it sets up file logging and global exception logging, then lets
 * only one process run the Avalonia UI. A second instance forwards a recognised URI argument to
 * the first one on Windows or Linux and exits without starting a UI. When the primary instance's
 * UI lifetime ends, normally or through an exception, it releases the single-instance claim,
 * disposes the service provider within a time limit and flushes the log.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Drawing.Imaging;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using DalveTro.Infrastructure;
using Serilog;
using Serilog.Events;
using static System.Net.Mime.MediaTypeNames;
using Projektanker.Icons.Avalonia;
using Projektanker.Icons.Avalonia.FontAwesome;
using Projektanker.Icons.Avalonia.MaterialDesign;

namespace DalveTro;

internal class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        ConfigureLogging();
        RegisterGlobalExceptionHandlers();

        // A secondary process still calls Release and flushes its log before returning, just as
        // the primary does on exit.
        if (!AppSingleton.IsPrimaryInstance())
        {
            if (OperatingSystem.IsWindows() || OperatingSystem.IsLinux())
                TrySendActivationAsync(args).GetAwaiter().GetResult();

            AppSingleton.Release();
            Log.CloseAndFlush();
            return;
        }

        try
        {
            // Blocks until the desktop lifetime shuts down; the finally below runs after that or
            // after a fatal exception.
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Application terminated unexpectedly");
        }
        finally
        {            
            AppSingleton.Release();            
            // Runs after the single-instance claim is released, so a new instance can start while
            // these services are still being disposed.
            ShutdownServicesAsync().GetAwaiter().GetResult();
            Log.CloseAndFlush();
        }
    }

    private static void RegisterGlobalExceptionHandlers()
    {
            // Logs crashes from any thread with whether the runtime is terminating; a
            // non-Exception object is logged through its value instead.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (e.ExceptionObject is Exception ex)
                {
                    Log.Fatal(ex, "Unhandled AppDomain exception. IsTerminating:{IsTerminating}", e.IsTerminating);
                }
                else
                {
                    Log.Fatal("Unhandled AppDomain exception. ExceptionObject:{ExceptionObject} IsTerminating:{IsTerminating}",
                        e.ExceptionObject, e.IsTerminating);
                }
            };

            // Logs exceptions from faulted tasks that nobody awaited when they are detected, then
            // marks them observed.
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                Log.Error(e.Exception, "Unobserved task exception");
                e.SetObserved();
            };
    }

    /// <summary>
    /// App.Services is disposed asynchronously when it supports IAsyncDisposable. WhenAny caps the
    /// wait at one second, after which shutdown goes on and the log is flushed even if disposal has
    /// not finished.
    /// </summary>
    private static async Task ShutdownServicesAsync()
    {
        try
        {
            var provider = App.Services;
            if (provider is IAsyncDisposable asyncDisposable)
            {
                await Task.WhenAny(
                    Task.Run(async () => await asyncDisposable.DisposeAsync().ConfigureAwait(false)),
                    Task.Delay(TimeSpan.FromSeconds(1)))
                    .ConfigureAwait(false);
            }
            else if (provider is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error disposing services");
        }
    }

    /// <summary>
    /// Forwards the arguments only when the first one is recognised by AppUriHelper.IsZALDEVIAUri,
    /// so a plain second launch sends nothing. Errors are logged so the secondary process still
    /// exits normally.
    /// </summary>
    private static async Task TrySendActivationAsync(string[] args)
    {
        try
        {
            if (args.Length > 0 && AppUriHelper.IsZALDEVIAUri(args[0], out _))
            {
                Log.Information("Sending activation to primary..");
                await ActivationManager.SendArgumentsToPrimaryInstance(args, 2000);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "error sending activation");
        }
    }

    /// <summary>
    /// Lets other code in the assembly apply the same logger setup.
    /// </summary>
    internal static void ConfigureSerilog()
    {
        ConfigureLogging();
    }

    /// <summary>
    /// Writes Debug and above to log.txt under Global.LogFolderPath, while the two HTTP client
    /// categories log only warnings, which keeps per-request noise out. Files roll daily or at 1 GB
    /// and seven are kept; shared mode lets a secondary instance write to the same file as the
    /// primary.
    /// </summary>
    private static void ConfigureLogging()
    {
        var logFilePath = Path.Combine(Global.LogFolderPath, "log.txt");
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .MinimumLevel.Override("Microsoft.Extensions.Http", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("System.Net.Http.HttpClient.Default", Serilog.Events.LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.File(logFilePath,
                rollingInterval: RollingInterval.Day,
                        fileSizeLimitBytes: 1024 * 1024 * 1024, // 1 GB per file
                        rollOnFileSizeLimit: true,
                        shared: true,
                        flushToDiskInterval: TimeSpan.FromSeconds(1),
                        retainedFileCountLimit: 7,
                        outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} {Level:u3}] {SourceContext} {Message:lj} {Properties:j}{NewLine}{Exception}",
                        restrictedToMinimumLevel: LogEventLevel.Debug)
            .CreateLogger();
    }

    /// <summary>
    /// Icon providers are registered globally before the builder is returned; the app itself starts
    /// only when the caller invokes a lifetime method such as StartWithClassicDesktopLifetime.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        IconProvider.Current
           .Register<FontAwesomeIconProvider>().Register<MaterialDesignIconProvider>();
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
    }
}
