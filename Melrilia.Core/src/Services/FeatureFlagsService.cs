/*
 * Keeps the server's feature flags for the current user and answers typed lookups against them.
 * UpdateForUserAsync sends the build number and user details, swaps in the returned dictionary
 * whole and raises FlagsUpdated. Get checks a static override table, then the current dictionary,
 * converting the JSON value to the requested type and falling back to the caller's default at each
 * failure.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Melrilia.Core.Api;
using Melrilia.Core.Configuration;
using Melrilia.Core.Models;

namespace Melrilia.Core.Services;

public sealed class FeatureFlagsService
{
    private readonly MelriliaApiClient _apiClient;
    private readonly MelriliaConfig _config;
    private readonly ILogger<FeatureFlagsService> _logger;
    /// <summary>
    /// Null until the first successful fetch; replaced whole rather than mutated, and volatile so
    /// readers on other threads see the newest reference.
    /// </summary>
    private volatile IReadOnlyDictionary<string, JsonElement>? _flags;

    public FeatureFlagsService(
        MelriliaApiClient apiClient,
        MelriliaConfig config,
        ILogger<FeatureFlagsService> logger)
    {
        _apiClient = apiClient;
        _config = config;
        _logger = logger;

        LogLocalOverrides();
    }

    private void LogLocalOverrides()
    {
        if (LocalOverrides.Count == 0)
            return;

        _logger.LogWarning(
            "MELRILIA_FLAGS overrides active (development aid): {Overrides}",
            string.Join(", ", LocalOverrides.Select(kv => $"{kv.Key}={kv.Value}")));
    }

    /// <summary>
    /// Raised after the flag dictionary is replaced, so consumers can re-evaluate.
    /// </summary>
    public event EventHandler? FlagsUpdated;

    public async Task UpdateForUserAsync(UserInfo user, CancellationToken cancellationToken = default)
    {
        var request = new FeatureFlagsRequest
        {
            Traits = new FeatureFlagsTraits
            {
                WinAppBuildNumber = _config.AppBuildNumber
            },
            User = new FeatureFlagsUser
            {
                Key = user.Id,
                Email = user.Email,
                Name = user.Name,
                Avatar = user.AvatarUrl
            }
        };

        _logger.LogDebug("Fetching flags (winAppBuildNumber: {Build}, user: {UserId})",
            request.Traits.WinAppBuildNumber, user.Id);

        var flags = await _apiClient.FetchFeatureFlagsAsync(request, cancellationToken);
        // A null result leaves the previous flags in place and raises no event.
        if (flags is null) return;

        // Assigned before the event so handlers that call Get see the new values.
        _flags = flags;
        _logger.LogInformation("Feature flags updated ({Count} flags): {Keys}",
            flags.Count, string.Join(", ", flags.Keys.OrderBy(k => k, StringComparer.Ordinal)));
        FlagsUpdated?.Invoke(this, EventArgs.Empty);
    }

    public T Get<T>(string key, T defaultValue)
    {
        // An override wins only if its boxed runtime value is a T: a bool true serves Get<bool>,
        // while the string "true" is logged and skipped, falling through to the server flag.
        if (LocalOverrides.TryGetValue(key, out var raw))
        {
            if (raw is T typedOverride)
                return typedOverride;
            _logger.LogWarning("MELRILIA_FLAGS override for '{Key}' is not a {Type}; ignoring", key, typeof(T).Name);
        }

        // Copying to a local keeps the null check and the lookup on the same dictionary even if an
        // update swaps it in between.
        var flags = _flags; // snapshot — volatile read
        if (flags is null)
        {
            _logger.LogDebug("Requesting flag '{Key}' before flags loaded, returning default", key);
            return defaultValue;
        }

        if (!flags.TryGetValue(key, out var element))
        {
            _logger.LogWarning("Flag '{Key}' not found, returning default", key);
            return defaultValue;
        }

        try
        {
            // A JSON null gives null for reference types and then the default; a mismatch such as
            // a string for bool throws JsonException, handled below.
            return JsonSerializer.Deserialize<T>(element) ?? defaultValue;
        }
        catch (JsonException)
        {
            _logger.LogWarning("Flag '{Key}' is not convertible to {Type}, returning default", key, typeof(T).Name);
            return defaultValue;
        }
    }

    /// <summary>
    /// Each default applies both before the first fetch and when the server omits the key.
    /// </summary>
    public bool PausingEnabled => Get("winPausing", true);
    public bool RecordingInputStallWarningEnabled => Get("recordingInputStallWarning", false);
    public bool MouseRecordingEnabled => Get("winMouseRecording", true);
    public bool AnimatedCursorEnabled => Get("winAnimatedCursor", false);
    public bool KeyboardRecordingEnabled => Get("winKeyboardRecording", false);
    public bool AudioGapFillEnabled => Get("winAudioGapFill", false);
    public bool SystemAudioGapFillEnabled => Get("winSystemAudioGapFill", true);
    public bool WindowCaptureEnabled => Get("winWindowCapture", true);
    public bool MultiClipEnabled => Get("winMultiClip", true);

    // Local overrides for development/controlled experiments. Precedence: this > server flag > default.
    private static readonly IReadOnlyDictionary<string, object> LocalOverrides =
        new Dictionary<string, object>();
}
