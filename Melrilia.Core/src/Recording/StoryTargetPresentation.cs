/*
 * Computes what the recording selector shows for the story a clip would join, as pure functions of
 * the recording state, the target and quick mode. PreviewButton turns both preview flags off in
 * quick mode and otherwise defers to Preview. PillText falls back to ClipSummary when an AddClip
 * target has no usable title.
 */
using Melrilia.Core.Models;

namespace Melrilia.Core.Recording;

/// <summary>
/// Decisions the selector's UI makes about the story a recording would land in, as plain functions
/// of the recording state and the target so they can be tested on their own.
/// </summary>
public static class StoryTargetPresentation
{
    public static bool IsPillShown(RecordingState state, StoryTarget target)
        => state == RecordingState.Idle && target is not StoryTarget.New;

    /// <summary>
    /// An untitled ReplaceClip gets generic text, while New and any other target yield null.
    /// </summary>
    public static string? PillText(StoryTarget target) => target switch
    {
        StoryTarget.AddClip a when !string.IsNullOrWhiteSpace(a.Title)      => a.Title,
        StoryTarget.AddClip a                                               => ClipSummary(a.SceneCount, a.Duration),
        StoryTarget.ReplaceClip r when !string.IsNullOrWhiteSpace(r.Title)  => $"Replacing clip in {r.Title}",
        StoryTarget.ReplaceClip                                             => "Replacing a clip",
        _                                                                   => null,
    };

    public static string ClipSummary(int clipCount, TimeSpan? duration)
    {
        var clips = clipCount == 1 ? "1 Clip" : $"{clipCount} Clips";
        if (duration is not { } d) return clips;
        // The cast truncates to whole seconds, so 125.9 seconds gives 125, which prints as "2m
        // 5s".
        var secs = (long)d.TotalSeconds;
        return $"{clips} • {secs / 60}m {secs % 60}s";
    }

    public static bool ShowsPlusIcon(RecordingState state, StoryTarget target)
        => target is not StoryTarget.New
        && state is RecordingState.Idle or RecordingState.Countdown;

    public static bool PillOffersPreview(StoryTarget target) => target is StoryTarget.AddClip;

    public static (bool ShowsPlusIcon, bool PillOffersPreview) Preview(RecordingState state, StoryTarget target)
    {
        // While stopping or saving, every target except ReplaceClip shows the icon, New included.
        // Idle, Countdown and other states need an AddClip target.
        var shows = state switch
        {
            RecordingState.Recording or RecordingState.Paused => false,
            RecordingState.Stopping or RecordingState.Saving  => target is not StoryTarget.ReplaceClip,
            _                                                 => target is StoryTarget.AddClip,
        };
        // The preview is offered only when idle, so Countdown with AddClip shows the icon without
        // a preview.
        return (shows, shows && state == RecordingState.Idle);
    }

    public static (bool ShowsPlusIcon, bool PillOffersPreview) PreviewButton(
        RecordingState state, bool quickMode, StoryTarget target)
        => quickMode ? (false, false) : Preview(state, target);
}
