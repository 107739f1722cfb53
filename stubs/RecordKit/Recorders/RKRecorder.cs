// Stand-in for RecordKit's recorder: it captures nothing. It reads the tracks to record from the
// input file it is given and, when stopped, writes one small JSON file per track (source, settings,
// start/stop/pause times, duration in ms) next to that file, so saving and uploading run on real
// files computed from the input. With no device behind it, it measures no sound and meets no device
// trouble unless RECORDKIT_STANDIN_TROUBLE, read at Start, schedules it by seconds of recorded time,
// e.g. "silent@0,micDegraded@2,cameraStopped@3,performance@4,stall@6" (events: silent, micDegraded,
// cameraDegraded, cameraStopped, performance, stall).
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.Media.Capture.Frames;
using RecordKit.Recorders.Camera;

namespace RecordKit.Recorders;

public sealed class RKRecorder
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    private static readonly string[] TroubleEvents =
        ["silent", "micDegraded", "cameraDegraded", "cameraStopped", "performance", "stall"];
    // How often a level meter reports.
    private static readonly TimeSpan MeterInterval = TimeSpan.FromMilliseconds(100);

    private readonly string _outputDirectory;
    private readonly List<(string Name, JsonNode? Source, JsonNode? Settings)> _tracks = [];
    private readonly Stopwatch _recorded = new();
    private readonly JsonArray _pauses = [];
    private DateTimeOffset? _startedAt;
    private DateTimeOffset? _pausedAt;
    private PeriodicTimer? _troubleTicks;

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

    /// <summary>Microphone level, 0 to 1.</summary>
    public event EventHandler<double>? AudioLevelChanged;
    public event EventHandler<bool>? MicrophoneDegradedChanged;
    public event EventHandler<bool>? CameraStoppedChanged;
    public event EventHandler<bool>? CameraDegradedChanged;
    public event EventHandler<string?>? PerformanceWarningChanged;
    /// <summary>The camera track stopped for good; what was recorded before it is kept.</summary>
    public event EventHandler<StallEventArgs>? CameraStalled;

    /// <summary>The camera frames being recorded, for a preview sharing the camera.</summary>
    public MediaFrameSource? CameraFrameSource => null;

    public void Start()
    {
        var schedule = ReadTroubleSchedule();
        _startedAt = DateTimeOffset.UtcNow;
        _recorded.Start();
        if (schedule.Count == 0) return;
        _troubleTicks = new PeriodicTimer(MeterInterval);
        _ = RaiseTroubleAsync(_troubleTicks, schedule);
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
        _troubleTicks?.Dispose();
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
    public void Cancel()
    {
        _recorded.Stop();
        _troubleTicks?.Dispose();
    }

    /// <summary>The requested events, earliest first; none when the variable is unset.</summary>
    private static Queue<(string Event, double At)> ReadTroubleSchedule()
    {
        var entries = new List<(string Event, double At)>();
        var value = Environment.GetEnvironmentVariable("RECORDKIT_STANDIN_TROUBLE") ?? "";
        foreach (var entry in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = entry.Split('@');
            if (parts.Length != 2 || !TroubleEvents.Contains(parts[0]))
                throw new FormatException($"RECORDKIT_STANDIN_TROUBLE: '{entry}' is not event@second");
            entries.Add((parts[0], double.Parse(parts[1], CultureInfo.InvariantCulture)));
        }
        return new(entries.OrderBy(e => e.At));
    }

    // Runs on the thread pool, as a device's events would; pause holds the schedule, stop ends it.
    private async Task RaiseTroubleAsync(PeriodicTimer ticks, Queue<(string Event, double At)> schedule)
    {
        var silent = false;
        while (await ticks.WaitForNextTickAsync().ConfigureAwait(false))
        {
            while (_recorded.IsRunning && schedule.TryPeek(out var next) && next.At <= _recorded.Elapsed.TotalSeconds)
            {
                schedule.Dequeue();
                switch (next.Event)
                {
                    case "silent": silent = true; break;
                    case "micDegraded": MicrophoneDegradedChanged?.Invoke(this, true); break;
                    case "cameraDegraded": CameraDegradedChanged?.Invoke(this, true); break;
                    case "cameraStopped": CameraStoppedChanged?.Invoke(this, true); break;
                    case "performance":
                        PerformanceWarningChanged?.Invoke(this, "The encoder is falling behind; frames may be dropped.");
                        break;
                    case "stall": CameraStalled?.Invoke(this, new StallEventArgs(null)); break;
                }
            }
            if (silent && _recorded.IsRunning)
                AudioLevelChanged?.Invoke(this, 0);
        }
    }
}
