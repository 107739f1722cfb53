using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sentry;
using Sentry.Extensions.Logging;
using Sentry.Protocol;
using System.Net.Http;
using Melrilia.Core.Api;
using Melrilia.Core.Configuration;
using Melrilia.Core.Recording;
using Melrilia.Core.Services;
using Melrilia.Core.Upload;
using Melrilia.Services;
using Melrilia.ViewModels;

namespace Melrilia;

/// <summary>
/// Application entry point.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Signals the XAML window is ready. Must be called before RecordKit is injected.
    /// </summary>
    internal static void SignalWindowReady(Window window) => _windowReadyTcs.TrySetResult(window);
    /// <summary>
    /// Built once in the constructor, before anything is resolved from it; every registration in
    /// ConfigureServices is a singleton.
    /// </summary>
    public IServiceProvider Services { get; }

    /// <summary>
    /// Kept in a static field so the owned mutex stays referenced for the life of the process.
    /// </summary>
    private static Mutex? _mutex;
    private static readonly string MutexName = AppFlavor.InstanceName("MelriliaWindows_SingleInstance");
    private static readonly string PipeName = AppFlavor.InstanceName("MelriliaWindows_Pipe");
    /// <summary>
    /// Only the first SignalWindowReady call sets the window, because TrySetResult ignores later
    /// calls.
    /// </summary>
    private static readonly TaskCompletionSource<Window> _windowReadyTcs = new();
    private static readonly System.Text.RegularExpressions.Regex TokenParamRegex =
        new(@"(?i)((?:token|notes)=)[^\s&|]+", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Deep link URL from command line or handoff.
    /// </summary>
    public static string? PendingDeepLink { get; private set; }

    /// <summary>
    /// Deprecated. Use PendingDeepLink instead.
    /// </summary>
    [Obsolete("Use PendingDeepLink instead")]
    public static string? PendingAuthUrl => PendingDeepLink;

    private Window? _window;
    private MainWindow? _mainWindow;

    public App()
    {
        InitializeComponent();
        UnhandledException += OnXamlUnhandledException;

        // Must run before the logger and config are resolved below.
        Services = ConfigureServices();

        // Log a startup snapshot of the system.
        var logger = Services.GetRequiredService<ILogger<App>>();
        Melrilia.Core.Services.SystemInfo.LogSnapshot(logger, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

        // Log the active server profile.
        var cfg = Services.GetRequiredService<MelriliaConfig>();
        Services.GetRequiredService<ILogger<App>>()
            .LogInformation("Active environment: {Env} (root: {Root}, flags: {Flags})",
                cfg.Environment,
                cfg.RootUrl,
                cfg.FeatureFlagsUrl);

        Melrilia.Core.Services.SystemInfo.ApplyToSentryScope();
        Melrilia.Core.Services.SystemInfo.ApplyApiPresenceProbeToSentryScope();

        // Register protocol handler for melrilia:// URLs
        ProtocolHandler.RegisterProtocol();
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        Log("App OnLaunched");
        var cmdLineArgs = Environment.GetCommandLineArgs();
        Log("Command line args: " + Redact(string.Join(" | ", cmdLineArgs)));

        // Check for melrilia:// deep link in command line
        string? deepLink = null;
        foreach (var arg in cmdLineArgs)
        {
            if (arg.StartsWith("melrilia://", StringComparison.OrdinalIgnoreCase))
            {
                deepLink = arg;
                break;
            }
        }
        Log("Deep link from args: " + (deepLink == null ? "(none)" : Redact(deepLink)));

        // initiallyOwned is true, so createdNew is false only when another process already created
        // the mutex.
        _mutex = new Mutex(true, MutexName, out var createdNew);
        Log("Mutex created new: " + createdNew);

        if (!createdNew)
        {
            Log("Another instance running, forwarding to it via pipe");
            SendUrlToExistingInstance(string.IsNullOrEmpty(deepLink) ? "melrilia://open" : deepLink);
            // Ends the process here, so the return after it is not reached.
            Environment.Exit(0);
            return;
        }

        // Started before _mainWindow is assigned; a URL that arrives in that gap is read but
        // dropped by the null-conditional in PipeServerLoop.
        StartPipeServer();

        Log("Pipe server started");

        // Clean up leftover input.json files from previous sessions
        var inputJsonLogger = Services.GetRequiredService<ILogger<App>>();
        // Runs on the thread pool and is not awaited, so launch continues while old files are
        // removed.
        _ = Task.Run(() =>
        {
            var cleaned = MelriliaRecorder.DeleteLeftoverInputJson();
            if (cleaned > 0)
                inputJsonLogger.LogInformation("Deleted {Count} leftover input.json file(s)", cleaned);
        });

        // Set before the main window is constructed.
        PendingDeepLink = deepLink;

        _mainWindow = new MainWindow();
        _window = _mainWindow;

        // Initialize RecordKit sources and resolve user preferences.
        await Services.GetRequiredService<RecordKit.Sources.RKSources>().InitializeAsync();
        // Resolving the singleton forces it to be built now, after the sources are initialised;
        // the instance itself is discarded.
        _ = Services.GetRequiredService<RecordKit.Sources.RKUserPreferred>();

        _window.Activate();

        Log("Window activated");

        // A failure here is only logged, so the already activated window stays up.
        try
        {
            // Write done markers for any orphaned upload dirs.
            Uploader.WriteDoneMarkerToOrphanedDirs();
            // Orphaned directories get their done markers before the uploader starts.
            Services.GetRequiredService<Uploader>().Start();
        }
        catch (Exception ex)
        {
            Log("Failed to start uploader: " + ex.Message);
        }
    }

    /// <summary>
    /// Replace any token=/notes= value in <paramref name="message"/> with [REDACTED].
    /// </summary>
    private static string Redact(string message) => TokenParamRegex.Replace(message, "$1[REDACTED]");

    /// <summary>
    /// Writes a crash log first, then reports to Sentry marked as unhandled. The wait is capped at
    /// 3 seconds, with a 2-second flush inside it.
    /// </summary>
    private void OnXamlUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        Program.LogCrash("Xaml.UnhandledException", e.Exception);

        // Route through Sentry and attempt to deliver before process termination.
        try
        {
            e.Exception.Data[Mechanism.HandledKey] = false;
            e.Exception.Data[Mechanism.MechanismKey] = "Application.UnhandledException";
        }
        catch { }

        try
        {
            SentrySdk.CaptureException(e.Exception);
            // Task.Run starts the flush on the thread pool, so the blocking Wait does not depend
            // on the UI thread's context.
            Task.Run(() => SentrySdk.FlushAsync(TimeSpan.FromSeconds(2))).Wait(TimeSpan.FromSeconds(3));
        }
        catch { /* telemetry must not crash with the host */ }
    }

    /// <summary>
    /// Writes straight to today's log file, without the DI loggers, so it works before and outside
    /// the container; any I/O error is swallowed.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            var logPath = AppFlavor.TodaysLogPath;
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss.fff} [App] {message}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Waits up to 1000 ms to connect, then writes one line. A failure is only logged, and the
    /// caller exits either way.
    /// </summary>
    private static void SendUrlToExistingInstance(string url)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(1000);
            using var writer = new StreamWriter(client);
            writer.WriteLine(url);
            writer.Flush();
        }
        catch (Exception ex)
        {
            Log("Failed to send URL to existing instance: " + ex.Message);
        }
    }

    private void StartPipeServer()
    {
        // A background thread, so it does not keep the process alive after the UI closes.
        var thread = new System.Threading.Thread(PipeServerLoop);
        thread.IsBackground = true;
        thread.Start();
    }

    /// <summary>
    /// Each pass creates a fresh server instance, accepts one client, reads one line and disposes
    /// both. After an error it logs and goes on listening, so only the process exit ends the loop.
    /// </summary>
    private void PipeServerLoop()
    {
        while (true)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In);
                pipe.WaitForConnection();
                using var reader = new StreamReader(pipe);
                var url = reader.ReadLine();
                if (!string.IsNullOrEmpty(url))
                {
                    // Marshals handling onto the UI thread; if TryEnqueue fails, the URL is
                    // dropped.
                    _mainWindow?.DispatcherQueue.TryEnqueue(async () =>
                    {
                        await _mainWindow.HandleDeepLinkAsync(url);
                    });
                }
            }
            catch (Exception ex)
            {
                Log("Pipe server error: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Registers every service as a singleton; the RecordKit sources are built lazily from the
    /// window handed over through the TaskCompletionSource.
    /// </summary>
    private static IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        // Logging
        var logPath = AppFlavor.TodaysLogPath;
        Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);

        LogBundler.InitializeSession(logPath);

        services.AddLogging(builder =>
        {
            builder.AddProvider(new FileLoggerProvider(logPath));
            builder.AddProvider(new DebugLoggerProvider());
            // Forwards log entries to Sentry, with InitializeSdk false so this provider does not
            // initialise the SDK itself.
            builder.AddSentry(o => o.InitializeSdk = false);
        });
        services.AddSingleton<HttpClient>();
        services.AddSingleton(MelriliaConfig.FromEnvironment());
        services.AddSingleton<ITokenStorage, TokenStorage>();
        services.AddSingleton<AuthService>();
        services.AddSingleton<MelriliaApiClient>();
        services.AddSingleton<FeatureFlagsService>();

        services.AddSingleton<UploadInspectorState>();
        services.AddSingleton<Uploader>();

        // RKSources needs the XAML window, so it waits until the window is ready.
        services.AddSingleton(sp =>
        {
            // Blocks the resolving thread until SignalWindowReady runs; resolving this on the UI
            // thread before that would never return.
            var xamlWindow = _windowReadyTcs.Task.GetAwaiter().GetResult();
            var xamlHandle = WinRT.Interop.WindowNative.GetWindowHandle(xamlWindow);
            return RecordKit.Sources.RKSources.CreateForApp(
                xamlWindow.DispatcherQueue,
                sp.GetRequiredService<ILoggerFactory>(),
                xamlHandle);
        });
        services.AddSingleton<SettingsService>();
        services.AddSingleton<RecordKit.Sources.IPreferenceStore, SettingsPreferenceStore>();
        services.AddSingleton<RecordKit.Sources.RKUserPreferred>();
        // A factory passes each dependency explicitly into the recorder's constructor.
        services.AddSingleton<IRecorder>(sp => new MelriliaRecorder(
            sp.GetRequiredService<ILogger<MelriliaRecorder>>(),
            sp.GetRequiredService<ILoggerFactory>(),
            sp.GetRequiredService<RecordKit.Sources.RKSources>(),
            sp.GetRequiredService<RecordKit.Sources.RKUserPreferred>(),
            sp.GetRequiredService<MelriliaApiClient>(),
            sp.GetRequiredService<MelriliaConfig>(),
            sp.GetRequiredService<SettingsService>(),
            sp.GetRequiredService<FeatureFlagsService>(),
            sp.GetRequiredService<Uploader>()));
        services.AddSingleton<DeviceSelectionService>();
        services.AddSingleton<Melrilia.Services.UpdateService>();
        services.AddSingleton<MainWindowViewModel>();

        return services.BuildServiceProvider();
    }

}
