using Melrilia.Core.Models;

namespace Melrilia.Core.Recording;

/// <summary>
/// Decides where a session's clip gets added once it has stopped, and which page (if any) to open
/// for the saved story. A pure function of its inputs.
/// </summary>
internal static class StoryOutcome
{
    public static (StoryTarget Target, string? QuickUrl) Resolve(
        SessionOutcome outcome, bool quickMode, StoryTarget sessionTarget, StoryTarget? pendingTarget,
        StoryInfo? story, string rootUrl)
    {
        var (target, quickUrl) = ResolveIgnoringPending(outcome, quickMode, sessionTarget, story, rootUrl);
        // A pending target, if any, overrides whatever the session resolved to.
        return (pendingTarget ?? target, quickUrl);
    }

    private static (StoryTarget Target, string? QuickUrl) ResolveIgnoringPending(
        SessionOutcome outcome, bool quickMode, StoryTarget sessionTarget, StoryInfo? story, string rootUrl)
    {
        // Discarded and Refused keep the session's target and open no page; Failed falls back to a
        // new story. Any other outcome goes on to the saved story.
        switch (outcome)
        {
            case SessionOutcome.Discarded:
            case SessionOutcome.Refused:
                return (sessionTarget, null);
            case SessionOutcome.Failed:
                return (new StoryTarget.New(), null);
        }

        // With no saved story there is no id to build a page from, so the session's target stands.
        if (story is null) return (sessionTarget, null);            // nothing was saved

        // Quick mode opens the quick view and starts the next recording in a new story.
        if (quickMode) return (new StoryTarget.New(), QuickViewUrl(rootUrl, story.Id));
        // A replaced clip sends the user to the editor, and the next recording starts a new story.
        if (sessionTarget is StoryTarget.ReplaceClip) return (new StoryTarget.New(), EditorUrl(rootUrl, story.Id));

        // The saved story's title wins; the session's title is used only when the story has none.
        var title = (sessionTarget as StoryTarget.AddClip)?.Title;
        // The clip count comes from the scene ids, and Duration is read as milliseconds.
        return (new StoryTarget.AddClip(story.Id, story.SceneIds.Length, story.Title ?? title,
            story.Duration is { } d ? TimeSpan.FromMilliseconds(d) : null), null);
    }

    public static string QuickViewUrl(string rootUrl, string storyId) => $"{rootUrl}/video/{storyId}/view?quick";
    public static string EditorUrl(string rootUrl, string storyId) => $"{rootUrl}/video/{storyId}/edit";
}
