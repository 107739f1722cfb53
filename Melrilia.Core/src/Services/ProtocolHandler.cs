using System.Globalization;
using System.Net;
using Microsoft.Win32;

namespace Melrilia.Core.Services;

/// <summary>What a melrilia:// link asks the app to do.</summary>
public abstract record DeepLinkAction
{
    /// <summary>melrilia://auth?token=T — sign in with the token the web sign-in issued.</summary>
    public sealed record Auth(string Token) : DeepLinkAction;

    /// <summary>melrilia://addclip?storyId=S&amp;sceneCount=N&amp;title=..&amp;notes=.. — record the next clip into a story.</summary>
    public sealed record AddClip(string StoryId, int SceneCount, string? StoryTitle, string? Notes) : DeepLinkAction;

    /// <summary>melrilia://replaceclip?storyId=S&amp;clipId=C&amp;title=.. — record a clip in place of another.</summary>
    public sealed record ReplaceClip(string StoryId, string ClipId, string? StoryTitle) : DeepLinkAction;

    /// <summary>melrilia://open — just bring the window forward.</summary>
    public sealed record Open : DeepLinkAction;
}

/// <summary>Parses melrilia:// links and registers the scheme for the current user.</summary>
public static class ProtocolHandler
{
    private const string Scheme = "melrilia";

    /// <summary>Returns null for anything that is not a known melrilia:// link with its required values.</summary>
    public static DeepLinkAction? Parse(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Read from the raw text, since Uri may re-escape parts of a custom scheme's query.
        var queryStart = url.IndexOf('?');
        var query = ParseQuery(queryStart < 0 ? string.Empty : url[(queryStart + 1)..]);
        string? Value(string name) => query.TryGetValue(name, out var value) && value.Length > 0 ? value : null;

        return uri.Host.ToLowerInvariant() switch
        {
            "auth" when Value("token") is { } token => new DeepLinkAction.Auth(token),
            "addclip" when Value("storyId") is { } storyId
                && int.TryParse(Value("sceneCount"), NumberStyles.None, CultureInfo.InvariantCulture, out var sceneCount)
                => new DeepLinkAction.AddClip(storyId, sceneCount, Value("title"), Value("notes")),
            "replaceclip" when Value("storyId") is { } storyId && Value("clipId") is { } clipId
                => new DeepLinkAction.ReplaceClip(storyId, clipId, Value("title")),
            "open" => new DeepLinkAction.Open(),
            _ => null,
        };
    }

    /// <summary>
    /// Points melrilia:// at this executable under HKCU, so no elevation is needed. Runs at every
    /// start so the path follows the installed version.
    /// </summary>
    public static void RegisterProtocol()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
            key.SetValue(string.Empty, "URL:Melrilia Protocol");
            key.SetValue("URL Protocol", string.Empty);
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue(string.Empty, $"\"{Environment.ProcessPath}\" \"%1\"");
        }
        catch
        {
            // The app starts without it: links keep the last registration, or only open the app
            // from its own window. Nothing else depends on the write succeeding.
        }
    }

    /// <summary>First occurrence of each name wins; names match case-insensitively.</summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var name = WebUtility.UrlDecode(eq < 0 ? pair : pair[..eq]);
            values.TryAdd(name, WebUtility.UrlDecode(eq < 0 ? string.Empty : pair[(eq + 1)..]));
        }

        return values;
    }
}
