using System.Text.Json.Serialization;

namespace Melrilia.Core.Models;

/// <summary>
/// A story as the API returns it; Duration is in milliseconds and null when unknown.
/// </summary>
public sealed record StoryInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("sceneIds")] string[] SceneIds,
    [property: JsonPropertyName("duration")] double? Duration);

/// <summary>A recording session created on the API; StoryId is the story it will land in, if known.</summary>
public sealed record RecordingSession(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("storyId")] string? StoryId);
