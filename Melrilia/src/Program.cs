using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Sentry;
using Velopack;
using Melrilia.Core.Configuration;

namespace Melrilia;

/// <summary>
/// Process entry point (the XAML-generated Main is disabled): Velopack hooks, crash logging and
/// Sentry come up before the XAML application starts.
/// </summary>
public static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();

        // Velopack handles its install/update hooks first; on such a run it exits here.
        VelopackApp.Build().Run();

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception exception)
                LogCrash("AppDomain.UnhandledException", exception);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
            LogCrash("TaskScheduler.UnobservedTaskException", e.Exception);

        // Telemetry is opt-in per build: without a DSN no Sentry client is created.
        using var sentry = InitSentry();

        Application.Start(_ =>
        {
            var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            new App();
        });
    }

    private static IDisposable? InitSentry()
    {
        var dsn = Environment.GetEnvironmentVariable("SENTRY_DSN");
        if (string.IsNullOrWhiteSpace(dsn)) return null;

        return SentrySdk.Init(o =>
        {
            o.Dsn = dsn;
            // One user per process: scope changes (SystemInfo tags) apply app-wide.
            o.IsGlobalModeEnabled = true;
        });
    }

    /// <summary>
    /// Appends the exception to today's log without DI, so it works before the service provider
    /// exists and while the process is going down; failures are swallowed.
    /// </summary>
    internal static void LogCrash(string source, Exception exception)
    {
        try
        {
            var logPath = AppFlavor.TodaysLogPath;
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss.fff} [Crash] {source}: {exception}{Environment.NewLine}");
        }
        catch { }
    }
}
