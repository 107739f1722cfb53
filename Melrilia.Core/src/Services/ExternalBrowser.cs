using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Windows.System;

namespace Melrilia.Core.Services;

/// <summary>
/// Opens a URL in the user's default browser, reporting whether any path succeeded and recording
/// which mechanism failed. <c>UseShellExecute = true</c> from an unpackaged WinUI 3 process has been
/// observed to fail even when the default browser is fine, and the failures were previously
/// swallowed, which made the Settings "Visit" buttons impossible to diagnose in the wild.
/// </summary>
public static class ExternalBrowser
{
    /// <summary>
    /// Tells the association query that the string is a URI scheme rather than a file extension.
    /// </summary>
    private const int AssocFIsProtocol = 0x1000;

    /// <summary>
    /// Association string kinds queried for a URI scheme; each is a separate call to
    /// <see cref="QueryAssociation"/>.
    /// </summary>
    private enum AssocStr
    {
        Command = 1,
        Executable = 2,
        FriendlyAppName = 4,
    }

    [DllImport("shlwapi.dll", EntryPoint = "AssocQueryStringW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int AssocQueryStringW(int flags, AssocStr str, string pszAssoc, string? pszExtra, StringBuilder? pszOut, ref uint pcchOut);

    /// <summary>
    /// Tries to open <paramref name="url"/> externally, first through the WinRT launcher and then
    /// through the shell. A final failure is written to the log with the exception identity and a
    /// snapshot of the handler registration.
    /// </summary>
    public static async Task<bool> TryOpenAsync(string url, ILogger logger)
    {
        try
        {
            if (await Launcher.LaunchUriAsync(new Uri(url)))
            {
                return true;
            }

            logger.LogWarning("Launcher.LaunchUriAsync returned false for {Url}", url);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Launcher.LaunchUriAsync failed for {Url}", url);
        }

        // Reached whenever the launcher returned false or threw; a successful start counts even
        // when no process handle comes back, as happens when an already running browser takes the
        // URL.
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(
                "Could not open {Url} in the default browser: {ExceptionType} (HResult=0x{HResult:X8}, NativeErrorCode={NativeErrorCode}): {ExceptionMessage}. {Handler}",
                url,
                ex.GetType().FullName,
                ex.HResult,
                (ex as Win32Exception)?.NativeErrorCode,
                RedactUserProfile(ex.Message),
                DescribeHandler(url));
            return false;
        }
    }

    /// <summary>The exception text can embed the current user's profile path (e.g. the generated
    /// temporary-file name); scrub it so an uploaded log identifies nobody.</summary>
    internal static string RedactUserProfile(string text)
    {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // An empty profile path is skipped, since replacing an empty string would throw; matching
        // ignores case because Windows paths are case-insensitive.
        return string.IsNullOrEmpty(profile) ? text : text.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the current user's handler for the URI scheme from the registry together with what the
    /// shell's own resolver says about it, so a zero-handler result names the cause in the uploaded
    /// session log instead of leaving it to be inferred.
    /// </summary>
    internal static string DescribeHandler(string url)
    {
        try
        {
            // A string that does not parse as an absolute URI is used whole as the scheme, so the
            // log still names what was asked about.
            string scheme = Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ? uri.Scheme : url;
            string assoc = $@"HKEY_CURRENT_USER\Software\Microsoft\Windows\Shell\Associations\UrlAssociations\{scheme}";
            string? userChoice = Registry.GetValue(assoc + @"\UserChoice", "ProgId", null) as string;
            // UserChoiceLatest keeps its ProgId one key deeper than UserChoice, so both are read
            // to show which registration the shell may be using.
            string? userChoiceLatest = Registry.GetValue(assoc + @"\UserChoiceLatest\ProgId", "ProgId", null) as string;
            string? friendlyName = QueryAssociation(AssocStr.FriendlyAppName, scheme);
            string? command = QueryAssociation(AssocStr.Command, scheme);
            string? executable = QueryAssociation(AssocStr.Executable, scheme);

            // "n/a" separates no executable reported from an executable path that does not exist
            // on disk.
            string executableState = executable is null ? "n/a" : File.Exists(executable).ToString();
            return RedactUserProfile(
                $"Handler for {scheme}: UserChoice={userChoice ?? "(none)"}, " +
                $"UserChoiceLatest={userChoiceLatest ?? "(none)"}, app={friendlyName ?? "(none)"}, " +
                $"command={command ?? "(none)"}, executable={executable ?? "(none)"} (exists={executableState})");
        }
        catch (Exception ex)
        {
            // This text goes into the error log entry, so a failed lookup must never throw out of
            // the logging call.
            return "Handler lookup failed: " + ex.GetType().Name + ": " + RedactUserProfile(ex.Message);
        }
    }

    private static string? QueryAssociation(AssocStr str, string scheme)
    {
        uint length = 0;
        // A size query with a null buffer reports success as S_FALSE (1) and writes the needed
        // length, terminator included, into length; any other result or a zero length means no
        // association string to read.
        if (AssocQueryStringW(AssocFIsProtocol, str, scheme, "open", null, ref length) != 1 || length is 0)
        {
            return null;
        }

        var builder = new StringBuilder((int)length);
        // Only S_OK (0) counts here; length already includes the terminator, so the buffer fits
        // the string the first call measured.
        return AssocQueryStringW(AssocFIsProtocol, str, scheme, "open", builder, ref length) == 0 ? builder.ToString() : null;
    }
}
