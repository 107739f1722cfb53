using System.IO;

namespace Melrilia.Core.Configuration;

// ===================================================================
// AppFlavor — the fixed identity of the build: its name, per-user data
// root and log location.
// ===================================================================
public static class AppFlavor
{
    /// <summary>
    /// Compile-time constant, so branches testing it are fixed at build time.
    /// </summary>
    public const bool IsStage = false;

    public const string Name = "Melrilia";

    private const string InstanceSuffix = "";

    /// <summary>
    /// Appends the build's instance suffix, letting names be kept distinct per build.
    /// </summary>
    public static string InstanceName(string name) => name + InstanceSuffix;

    // Per-user data root: %LOCALAPPDATA%\<Name>\.
    public static string DataRoot { get; } = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        Name);

    // Log directory under DataRoot.
    public static string LogsDirectory { get; } =
        Path.Combine(DataRoot, "logs");

    /// <summary>
    /// Uses local time and is re-evaluated on every read, so the file name rolls over at local
    /// midnight, e.g. melrilia-2024-03-05.log.
    /// </summary>
    public static string TodaysLogPath =>
        Path.Combine(LogsDirectory, $"melrilia-{System.DateTime.Now:yyyy-MM-dd}.log");
}
