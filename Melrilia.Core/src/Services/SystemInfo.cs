/*
 * Gathers OS, process, power, disk and app-packaging facts and reports them either as one
 * structured log entry or as Sentry scope tags. LogSnapshot and ApplyToSentryScope both draw on
 * the same helpers: the registry read in ReadOsInfo, the packaging check in IsPackaged and the
 * assembly scan in GetWinAppSdkVersion. Every probe is wrapped so that a failing API yields a
 * placeholder such as null, -1, "unknown" or "?" instead of an exception. No state is kept between
 * calls, so the methods can run in any order and each call reads fresh values.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using RecordKit.Recorders.Screen;

namespace Melrilia.Core.Services;

/// <summary>
/// Snapshots OS / app context for logging and Sentry.
/// </summary>
public static class SystemInfo
{
    /// <summary>
    /// Win32 result that GetCurrentPackageFullName gives when the process has no package identity.
    /// </summary>
    private const int APPMODEL_ERROR_NO_PACKAGE = 15700;

    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, [Out] char[]? packageFullName);

    /// <summary>
    /// Writes a single information-level log entry; diskPath only selects which drive's size and
    /// free space are reported.
    /// </summary>
    public static void LogSnapshot(ILogger logger, string? diskPath = null)
    {
        using var proc = Process.GetCurrentProcess();
        var appVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
        // TickCount64 counts milliseconds since the system started, so this is machine uptime, not
        // process uptime.
        var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
        // Memory limit as the GC sees it, which is not necessarily the installed physical RAM.
        var total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        var os = ReadOsInfo();

        var energy = "unknown";
        var batt = -1;
        // If the WinRT power API is unavailable or throws, energy stays "unknown" and batt stays
        // -1.
        try
        {
            energy = Windows.System.Power.PowerManager.EnergySaverStatus.ToString();
            batt = Windows.System.Power.PowerManager.RemainingChargePercent;
        }
        catch
        {
        }

        // -1 marks "not measured" (no path, a path without a root, or a DriveInfo failure);
        // FormatBytes renders it as "-".
        long diskTotal = -1, diskAvailable = -1;
        if (diskPath is not null)
        {
            try
            {
                var root = Path.GetPathRoot(diskPath);
                // A relative path such as "out\\a.mp4" has an empty root, so the disk values stay
                // -1.
                if (!string.IsNullOrEmpty(root))
                {
                    var di = new DriveInfo(root);
                    diskTotal = di.TotalSize;
                    diskAvailable = di.AvailableFreeSpace;
                }
            }
            catch
            {
            }
        }

        SecondaryWindowsState secondaryWindows = WindowCaptureCapabilities.SecondaryWindows;

        logger.LogInformation("System snapshot: " +
            "OS={OS} " +
            "OSProduct={OSProduct} OSEdition={OSEdition} OSInstallType={OSInstallType} " +
            "OSDisplayVer={OSDisplayVer} OSFullBuild={OSFullBuild} OSArch={OSArch} ProcArch={ProcArch} " +
            "Locale={Locale} UILocale={UILocale} Packaging={Packaging} WinAppSDK={WinAppSDK} " +
            "CPUCount={CPUCount} " +
            "TotalMemory={TotalMemory} ({TotalMemoryHuman}) " +
            "WorkingSet={WorkingSet} ({WorkingSetHuman}) " +
            "Process={ProcessName}:{Pid} " +
            "AppVersion={AppVersion} " +
            "Uptime={Uptime} " +
            "EnergySaver={EnergySaver} " +
            "BatteryPercent={BatteryPercent} " +
            "DiskTotal={DiskTotal} ({DiskTotalHuman}) " +
            "DiskAvailable={DiskAvailable} ({DiskAvailableHuman}) " +
            "WgcSecondaryWindows={WgcSecondaryWindows}",
            Environment.OSVersion,
            os.ProductName ?? "?", os.EditionId ?? "?", os.InstallationType ?? "?",
            os.DisplayVersion ?? "?", os.FullBuild ?? "?",
            RuntimeInformation.OSArchitecture, RuntimeInformation.ProcessArchitecture,
            CultureInfo.CurrentCulture.Name, CultureInfo.CurrentUICulture.Name,
            IsPackaged() ? "msix" : "unpackaged", GetWinAppSdkVersion() ?? "?",
            Environment.ProcessorCount,
            total, FormatBytes(total),
            proc.WorkingSet64, FormatBytes(proc.WorkingSet64),
            proc.ProcessName, proc.Id,
            appVersion,
            uptime,
            energy,
            batt,
            diskTotal, FormatBytes(diskTotal),
            diskAvailable, FormatBytes(diskAvailable),
            secondaryWindows);

        // The tag is set only when the state is known, so an Unknown state never overwrites a
        // value that is already on the scope.
        if (secondaryWindows != SecondaryWindowsState.Unknown)
        {
            Sentry.SentrySdk.ConfigureScope(scope =>
                scope.SetTag("winrt.wgc.secondary_windows_set", secondaryWindows.ToString()));
        }
    }

    /// <summary>
    /// Attach OS / app context as Sentry scope tags.
    /// </summary>
    public static void ApplyToSentryScope()
    {
        // All values are read before ConfigureScope so that the registry and assembly lookups run
        // outside the scope callback.
        var os = ReadOsInfo();
        var packaging = IsPackaged() ? "msix" : "unpackaged";
        var winAppSdk = GetWinAppSdkVersion();

        Sentry.SentrySdk.ConfigureScope(scope =>
        {
            SetIfNotEmpty(scope, "os.product_name", os.ProductName);
            SetIfNotEmpty(scope, "os.edition_id", os.EditionId);
            SetIfNotEmpty(scope, "os.installation_type", os.InstallationType);
            SetIfNotEmpty(scope, "os.display_version", os.DisplayVersion);
            SetIfNotEmpty(scope, "os.full_build", os.FullBuild);
            scope.SetTag("os.architecture", RuntimeInformation.OSArchitecture.ToString());
            scope.SetTag("os.locale", CultureInfo.CurrentCulture.Name);
            scope.SetTag("os.ui_locale", CultureInfo.CurrentUICulture.Name);
            scope.SetTag("app.packaging", packaging);
            SetIfNotEmpty(scope, "winappsdk.version", winAppSdk);
        });
    }

    /// <summary>
    /// Skipping null or empty values leaves the tag absent rather than set to a blank string.
    /// </summary>
    private static void SetIfNotEmpty(Sentry.Scope scope, string key, string? value)
    {
        if (!string.IsNullOrEmpty(value)) scope.SetTag(key, value);
    }

    /// <summary>
    /// Probe WinRT type members by name and record their presence as Sentry scope tags, y/n per tag.
    /// </summary>
    public static void ApplyApiPresenceProbeToSentryScope()
    {
        // Each probe is a (type, member, tag) triple, and its tag receives "y", "n" or "?".
        var methodProbes = new (string Type, string Member, string Tag)[]
        {
            ("Windows.Graphics.Capture.GraphicsCaptureItem", "TryCreateFromDisplayId", "winrt.wgc.try_display_id"),
            ("Windows.Graphics.Capture.GraphicsCaptureItem", "TryCreateFromWindowId",  "winrt.wgc.try_window_id"),
        };
        var propertyProbes = new (string Type, string Member, string Tag)[]
        {
            ("Windows.Graphics.Capture.GraphicsCaptureSession", "IsBorderRequired",      "winrt.wgc.border_required"),
            ("Windows.Graphics.Capture.GraphicsCaptureSession", "IncludeSecondaryWindows", "winrt.wgc.secondary_windows"),
            ("Windows.Graphics.Capture.GraphicsCaptureSession", "IsCursorCaptureEnabled",  "winrt.wgc.cursor_enabled"),
        };

        Sentry.SentrySdk.ConfigureScope(scope =>
        {
            foreach (var (type, member, tag) in methodProbes)
                scope.SetTag(tag, ProbeMethod(type, member));
            foreach (var (type, member, tag) in propertyProbes)
                scope.SetTag(tag, ProbeProperty(type, member));
        });
    }

    /// <summary>
    /// Returns "?" when ApiInformation itself throws, which keeps that case distinct from a
    /// confirmed absence ("n").
    /// </summary>
    private static string ProbeMethod(string type, string member)
    {
        try { return global::Windows.Foundation.Metadata.ApiInformation.IsMethodPresent(type, member) ? "y" : "n"; }
        catch { return "?"; }
    }

    private static string ProbeProperty(string type, string member)
    {
        try { return global::Windows.Foundation.Metadata.ApiInformation.IsPropertyPresent(type, member) ? "y" : "n"; }
        catch { return "?"; }
    }

    /// <summary>
    /// Returns an all-null OsInfo when the key is missing or reading it fails; callers show "?" or
    /// skip the tag for each null field.
    /// </summary>
    private static OsInfo ReadOsInfo()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key is null) return new OsInfo(null, null, null, null, null);
            var currentBuild = key.GetValue("CurrentBuild") as string;
            // UBR is read with ToString rather than a string cast because it is not stored as a
            // string value.
            var ubr = key.GetValue("UBR")?.ToString();
            // With CurrentBuild "22631" and UBR 3007 this yields "22631.3007"; without a UBR it
            // yields "22631"; without CurrentBuild it yields null.
            var fullBuild = string.IsNullOrEmpty(currentBuild) ? null :
                string.IsNullOrEmpty(ubr) ? currentBuild : $"{currentBuild}.{ubr}";
            return new OsInfo(
                ProductName: key.GetValue("ProductName") as string,
                EditionId: key.GetValue("EditionID") as string,
                InstallationType: key.GetValue("InstallationType") as string,
                DisplayVersion: key.GetValue("DisplayVersion") as string,
                FullBuild: fullBuild);
        }
        catch
        {
            return new OsInfo(null, null, null, null, null);
        }
    }

    private static bool IsPackaged()
    {
        try
        {
            // A zero length with a null buffer asks only for the size; an unpackaged process gets
            // APPMODEL_ERROR_NO_PACKAGE, and any other result counts as packaged.
            int len = 0;
            return GetCurrentPackageFullName(ref len, null) != APPMODEL_ERROR_NO_PACKAGE;
        }
        catch { return false; }
    }

    private static string? GetWinAppSdkVersion()
    {
        try
        {
            // Takes the first loaded assembly that matches, so the result depends on load order;
            // it is null if none of them is loaded yet.
            var asm = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a =>
                {
                    var name = a.GetName().Name ?? string.Empty;
                    return name == "Microsoft.WinUI"
                        || name.StartsWith("Microsoft.WindowsAppSDK", StringComparison.OrdinalIgnoreCase);
                });
            return asm?.GetName().Version?.ToString();
        }
        catch { return null; }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB, e.g. 1536 gives "1.5
    /// KB" and 2^50 gives "1024.0 TB"; negative input gives "-".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 0) return "-";
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        int i = 0;
        while (size >= 1024 && i < units.Length - 1) { size /= 1024; i++; }
        return $"{size:F1} {units[i]}";
    }

    private record OsInfo(string? ProductName, string? EditionId, string? InstallationType, string? DisplayVersion, string? FullBuild);
}
