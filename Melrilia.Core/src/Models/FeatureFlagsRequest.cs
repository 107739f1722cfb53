/*
 * Builds the JSON body for a feature-flag request. It pairs a user, identified by a required key
 * with optional email, name and avatar, with traits that carry the app build number.
 */
using System.Text.Json.Serialization;

namespace Melrilia.Core.Models;

public sealed class FeatureFlagsRequest
{
    [JsonPropertyName("traits")]
    public required FeatureFlagsTraits Traits { get; init; }

    [JsonPropertyName("user")]
    public required FeatureFlagsUser User { get; init; }
}

public sealed class FeatureFlagsTraits
{
    /// <summary>
    /// The build number is typed as a string, so it is sent as JSON text rather than as a number.
    /// </summary>
    [JsonPropertyName("winAppBuildNumber")]
    public required string WinAppBuildNumber { get; init; }
}

public sealed class FeatureFlagsUser
{
    [JsonPropertyName("key")]
    public required string Key { get; init; }

    [JsonPropertyName("email")]
    public string? Email { get; init; }

    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("avatar")]
    public string? Avatar { get; init; }
}
