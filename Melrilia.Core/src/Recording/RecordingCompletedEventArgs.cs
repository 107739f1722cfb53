namespace Melrilia.Core.Recording;

/// <summary>A recording was saved; OpenUrl is the page to show for it, or null for none.</summary>
public sealed class RecordingCompletedEventArgs : EventArgs
{
    public RecordingCompletedEventArgs(string? openUrl)
    {
        OpenUrl = openUrl;
    }

    public string? OpenUrl { get; }
}
