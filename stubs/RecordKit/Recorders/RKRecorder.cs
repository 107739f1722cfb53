// Stand-in for RecordKit's recorder: it captures nothing. It reads the tracks to record from the
// input file it is given and, when stopped, writes one small JSON file per track (source, settings,
// start/stop/pause times, duration in ms) next to that file, so saving and uploading run on real
// files computed from the input. With no device behind it, it never measures sound or meets
// device trouble or a stall; those events are here for the caller's handlers.
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.Media.Capture.Frames;
using RecordKit.Recorders.Camera;

namespace RecordKit.Recorders;

public sealed class RKRecorder
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    private readonly string _outputDirectory;
    private readonly List<(string Name, JsonNode? Source, JsonNode? Settings)> _tracks = [];
    private readonly Stopwatch _recorded = new();
    private readonly JsonArray _pauses = [];
    private DateTimeOffset? _startedAt;
    private DateTimeOffset? _pausedAt;

    /// <summary>
    /// Reads <c>{ "tracks": [ { "name", "source", "settings" } ] }</c>; track files go to the
    /// input file's folder as <c>&lt;name&gt;.json</c>.
    /// </summary>
    public RKRecorder(string inputPath)
    {
        _outputDirectory = Path.GetDirectoryName(Path.GetFullPath(inputPath))!;
        var input = JsonNode.Parse(File.ReadAllText(inputPath))!;
        foreach (var track in input["tracks"]!.AsArray())
            _tracks.Add((track!["name"]!.GetValue<string>(), track["source"]?.DeepClone(), track["settings"]?.DeepClone()));
    }

#pragma warning disable CS0067 // nothing is captured, so nothing is measured or goes wrong
    /// <summary>Microphone level, 0 to 1.</summary>
    public event EventHandler<double>? AudioLevelChanged;
    public event EventHandler<bool>? MicrophoneDegradedChanged;
    public event EventHandler<bool>? CameraStoppedChanged;
    public event EventHandler<bool>? CameraDegradedChanged;
    public event EventHandler<string?>? PerformanceWarningChanged;
    /// <summary>The camera track stopped for good; what was recorded before it is kept.</summary>
    public event EventHandler<StallEventArgs>? CameraStalled;
#pragma warning restore CS0067

    /// <summary>The camera frames being recorded, for a preview sharing the camera.</summary>
    public MediaFrameSource? CameraFrameSource => null;

    public void Start()
    {
        _startedAt = DateTimeOffset.UtcNow;
        _recorded.Start();
    }

    public void Pause()
    {
        if (!_recorded.IsRunning) return;
        _recorded.Stop();
        _pausedAt = DateTimeOffset.UtcNow;
    }

    public void Resume()
    {
        if (_pausedAt is not { } pausedAt) return;
        _pauses.Add(new JsonObject { ["pausedAt"] = pausedAt, ["resumedAt"] = DateTimeOffset.UtcNow });
        _pausedAt = null;
        _recorded.Start();
    }

    public async Task StopAsync()
    {
        _recorded.Stop();
        var stoppedAt = DateTimeOffset.UtcNow;
        if (_pausedAt is { } pausedAt)
            _pauses.Add(new JsonObject { ["pausedAt"] = pausedAt, ["resumedAt"] = null });
        _pausedAt = null;

        foreach (var (name, source, settings) in _tracks)
        {
            var track = new JsonObject
            {
                ["source"] = source?.DeepClone(),
                ["settings"] = settings?.DeepClone(),
                ["startedAt"] = _startedAt,
                ["stoppedAt"] = stoppedAt,
                ["pauses"] = _pauses.DeepClone(),
                ["duration"] = (long)_recorded.Elapsed.TotalMilliseconds,
            };
            await File.WriteAllTextAsync(Path.Combine(_outputDirectory, name + ".json"), track.ToJsonString(Indented));
        }
    }

    /// <summary>Ends the recording without writing any track.</summary>
    public void Cancel() => _recorded.Stop();
}
