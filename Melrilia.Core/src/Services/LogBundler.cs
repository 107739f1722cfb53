using System.IO;

namespace Melrilia.Core.Services;

/// <summary>
/// Keeps the log a user bundles for support readable: each app session starts with a header line
/// in the day's log.
/// </summary>
public static class LogBundler
{
    /// <summary>Called once at startup, before logging is set up; never throws.</summary>
    public static void InitializeSession(string logPath)
    {
        try
        {
            // Several sessions share a day's file, so the header marks where this one begins.
            File.AppendAllText(logPath,
                $"{Environment.NewLine}===== Session start {DateTime.Now:yyyy-MM-dd HH:mm:ss} (pid {Environment.ProcessId}) ====={Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A locked or read-only file only costs the header; logging goes on.
        }
    }
}
