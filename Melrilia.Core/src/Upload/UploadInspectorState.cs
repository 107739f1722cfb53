namespace Melrilia.Core.Upload;

/// <summary>
/// How many recordings are still uploading or waiting to; the tray shows "Uploading" from it.
/// Changed is raised on the uploading thread.
/// </summary>
public sealed class UploadInspectorState
{
    private int _pendingCount;

    public int PendingCount
    {
        get => Volatile.Read(ref _pendingCount);
        internal set
        {
            if (Interlocked.Exchange(ref _pendingCount, value) != value)
                Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? Changed;
}
