/*
 * Init-only audio delay settings; as a record, instances compare by value.
 */
namespace Melrilia.Core.Services;

public sealed record MicrophoneSettingsEntry
{
    public bool AudioDelayEnabled { get; init; }

    public double AudioDelay { get; init; }
}
