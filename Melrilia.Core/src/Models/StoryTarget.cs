/*
 * Abstract record with three sealed nested cases that callers distinguish by type, and records
 * give each case value-based equality.
 */
namespace Melrilia.Core.Models;

public abstract record StoryTarget
{
    public sealed record New : StoryTarget;

    public sealed record AddClip(
        string StoryId,
        int SceneCount,
        string Title,
        TimeSpan? Duration) : StoryTarget;

    public sealed record ReplaceClip(
        string StoryId,
        string ClipId,
        string Title) : StoryTarget;
}
