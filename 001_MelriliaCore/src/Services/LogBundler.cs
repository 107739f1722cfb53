using System.IO;

namespace Melrilia.Core.Services;

/// <summary>
/// Keeps the log folder a user bundles for support readable: each app session starts with a
/// header line in the day's log, and daily logs past <see cref="KeptDays"/> are removed.
/// </summary>
public static class LogBundler
{
    private const int KeptDays = 14;

    /// <summary>Called once at startup, before logging is set up; never throws.</summary>
    public static void InitializeSession(string logPath)
    {
        try
        {
            // Several sessions share a day's file, so the header marks where this one begins.
            File.AppendAllText(logPath,
                $"{Environment.NewLine}===== Session start {DateTime.Now:yyyy-MM-dd HH:mm:ss} (pid {Environment.ProcessId}) ====={Environment.NewLine}");

            var cutoff = DateTime.Now.AddDays(-KeptDays);
            foreach (var file in Directory.EnumerateFiles(Path.GetDirectoryName(logPath)!, "melrilia-*.log"))
            {
                if (File.GetLastWriteTime(file) < cutoff)
                    File.Delete(file);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A locked or read-only file only costs the header or the pruning; logging goes on.
        }
    }
}
