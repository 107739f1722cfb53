using System.IO;
using Microsoft.Extensions.Logging;
using Melrilia.Core.Api;
using Melrilia.Core.Configuration;

namespace Melrilia.Core.Upload;

/// <summary>
/// Uploads recordings kept in <c>recordings/&lt;recordingId&gt;/</c> under the data root, deleting
/// each file once the service has it. The recorder awaits its own folder through
/// <see cref="UploadAsync"/> and completes the recording itself. A folder holding the done marker
/// is one nobody awaits (left by an earlier run, or one whose awaited upload failed); the
/// background loop uploads what is left in it, completes the recording and removes the folder.
/// </summary>
public sealed class Uploader
{
    internal const string DoneMarkerName = ".done";

    // Failed folders are retried on the next pass.
    private static readonly TimeSpan PassInterval = TimeSpan.FromSeconds(30);

    private readonly MelriliaApiClient _apiClient;
    private readonly UploadInspectorState _state;
    private readonly ILogger<Uploader> _logger;
    private int _started;
    private int _active;
    private int _waiting;

    public Uploader(MelriliaApiClient apiClient, UploadInspectorState state, ILogger<Uploader> logger)
    {
        _apiClient = apiClient;
        _state = state;
        _logger = logger;
    }

    internal static string RecordingsDirectory => Path.Combine(AppFlavor.DataRoot, "recordings");

    /// <summary>
    /// Marks every recording folder that has no marker yet. Called at startup, when no recording
    /// of this run exists, so every folder found is one an earlier run never finished.
    /// </summary>
    public static void WriteDoneMarkerToOrphanedDirs()
    {
        if (!Directory.Exists(RecordingsDirectory)) return;
        foreach (var dir in Directory.EnumerateDirectories(RecordingsDirectory))
            WriteDoneMarker(dir);
    }

    internal static void WriteDoneMarker(string dir)
    {
        var marker = Path.Combine(dir, DoneMarkerName);
        if (!File.Exists(marker))
            File.WriteAllText(marker, DateTime.UtcNow.ToString("O"));
    }

    /// <summary>Starts the background loop that finishes marked folders; later calls do nothing.</summary>
    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        _ = Task.Run(RunAsync);
    }

    /// <summary>
    /// Uploads the files of one recording folder, deleting each once accepted; the folder name is
    /// the recording id. The caller completes the recording afterwards.
    /// </summary>
    public async Task UploadAsync(string dir, CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref _active);
        Publish();
        try
        {
            await UploadFilesAsync(dir, cancellationToken);
        }
        finally
        {
            Interlocked.Decrement(ref _active);
            Publish();
        }
    }

    private async Task RunAsync()
    {
        while (true)
        {
            try
            {
                await FinishMarkedFoldersAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Upload pass failed");
            }

            await Task.Delay(PassInterval);
        }
    }

    private async Task FinishMarkedFoldersAsync()
    {
        if (!Directory.Exists(RecordingsDirectory)) return;
        var dirs = Directory.EnumerateDirectories(RecordingsDirectory)
            .Where(d => File.Exists(Path.Combine(d, DoneMarkerName)))
            .ToList();
        Volatile.Write(ref _waiting, dirs.Count);
        Publish();

        foreach (var dir in dirs)
        {
            var recordingId = Path.GetFileName(dir);
            try
            {
                await UploadFilesAsync(dir, CancellationToken.None);
                var story = await _apiClient.CompleteRecordingAsync(recordingId);
                Directory.Delete(dir, recursive: true);
                _logger.LogInformation("Finished orphaned recording {RecordingId} into story {StoryId}", recordingId, story.Id);
                Interlocked.Decrement(ref _waiting);
                Publish();
            }
            catch (Exception ex)
            {
                // The folder keeps its marker and what is still in it, so the next pass resumes it.
                _logger.LogWarning(ex, "Upload of recording {RecordingId} failed; retrying later", recordingId);
            }
        }
    }

    private async Task UploadFilesAsync(string dir, CancellationToken cancellationToken)
    {
        var recordingId = Path.GetFileName(dir);
        foreach (var file in Directory.GetFiles(dir).Order(StringComparer.Ordinal))
        {
            var name = Path.GetFileName(file);
            if (name == DoneMarkerName) continue;

            await using (var content = File.OpenRead(file))
            {
                await _apiClient.UploadRecordingFileAsync(recordingId, name, content, cancellationToken);
            }
            // Deleted only once accepted, so a failed upload resumes with the files still missing.
            File.Delete(file);
            _logger.LogDebug("Uploaded {File} of recording {RecordingId}", name, recordingId);
        }
    }

    private void Publish() => _state.PendingCount = Volatile.Read(ref _active) + Volatile.Read(ref _waiting);
}
