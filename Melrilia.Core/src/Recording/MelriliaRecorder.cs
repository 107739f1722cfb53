/*
 * StartRecordingAsync moves the state through Starting and, when enabled, Countdown to Recording.
 * Along the way it creates the service session, writes the input file RecordKit reads, and starts
 * the RKRecorder. A cancel during start works through _startCts and then waits on _startFinished.
 * A stop and a camera stall both go through SaveAsync, and a cancel after start goes through
 * DiscardAsync; TryBeginStopping lets only the first of these proceed. Every ending path runs
 * EndIdle, which resolves the next story target, clears per-recording flags and returns to Idle.
 * RKRecorder events are relayed as property changes only while subscribed.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Windows.Media.Capture.Frames;
using RecordKit.Recorders;
using RecordKit.Recorders.Camera;
using RecordKit.Sources;
using Melrilia.Core.Api;
using Melrilia.Core.Configuration;
using Melrilia.Core.Models;
using Melrilia.Core.Services;
using Melrilia.Core.Upload;

namespace Melrilia.Core.Recording;

/// <summary>
/// Runs one recording at a time: creates its session on the service, counts down, records through
/// RecordKit into <c>recordings/&lt;sessionId&gt;/</c> under the data root, and on stop hands the
/// files to the <see cref="Uploader"/>, completes the session and works out the next story target.
/// Events are raised on the thread that changed the state.
/// </summary>
public sealed class MelriliaRecorder : IRecorder
{
    /// <summary>
    /// SaveAsync deletes this file once RecordKit has stopped, so a folder that still holds it had
    /// a recording that never reached that point.
    /// </summary>
    private const string InputFileName = "input.json";

    /// <summary>
    /// Writes indented camelCase JSON with enums as names, so CursorMode.Animate appears as
    /// "Animate" and not as 2.
    /// </summary>
    private static readonly JsonSerializerOptions InputJsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly ILogger<MelriliaRecorder> _logger;
    private readonly RKSources _sources;
    private readonly MelriliaApiClient _apiClient;
    private readonly MelriliaConfig _config;
    private readonly SettingsService _settings;
    private readonly FeatureFlagsService _featureFlags;
    private readonly Uploader _uploader;
    // Stop and a camera stall may race from different threads; state checks and moves go through it.
    private readonly object _gate = new();
    /// <summary>
    /// Runs only while Recording; pausing stops it, so Elapsed excludes paused time.
    /// </summary>
    private readonly Stopwatch _recorded = new();

    /// <summary>
    /// Written under _gate, but Start, Cancel and SetStoryTarget read it without the lock.
    /// </summary>
    private RecordingState _state;
    private IdleReason _idleReason;
    /// <summary>
    /// _currentTarget is the target the window sees. _sessionTarget is the copy taken when a
    /// recording starts. _pendingTarget holds a target set while the recorder was busy.
    /// </summary>
    private StoryTarget _currentTarget = new StoryTarget.New();
    private StoryTarget _sessionTarget = new StoryTarget.New();
    private StoryTarget? _pendingTarget;
    private RecordingSettings? _currentSettings;
    private RecordingSession? _activeSession;
    private int _countdownSeconds;
    private string? _errorMessage;
    private StallEventArgs? _lastStall;
    private bool _cameraDegraded;
    private bool _cameraStopped;
    private bool _micDegraded;
    private string? _performanceWarning;

    private RKRecorder? _rk;
    private string? _outputDir;
    private Timer? _durationTimer;
    /// <summary>
    /// Non-null only while a start is in flight; CancelRecordingAsync cancels it and then awaits
    /// _startFinished.
    /// </summary>
    private CancellationTokenSource? _startCts;
    private Task _startFinished = Task.CompletedTask;

    public MelriliaRecorder(
        ILogger<MelriliaRecorder> logger,
        ILoggerFactory loggerFactory,
        RKSources sources,
        RKUserPreferred preferred,
        MelriliaApiClient apiClient,
        MelriliaConfig config,
        SettingsService settings,
        FeatureFlagsService featureFlags,
        Uploader uploader)
    {
        _logger = logger;
        _sources = sources;
        _apiClient = apiClient;
        _config = config;
        _settings = settings;
        _featureFlags = featureFlags;
        _uploader = uploader;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<RecordingState>? StateChanged;
    public event EventHandler<RecordingCompletedEventArgs>? RecordingCompleted;
    public event EventHandler<StoryTarget>? StoryTargetChanged;
    public event EventHandler<double>? AudioLevelChanged;

    public Func<CancellationToken, Task>? CountdownRequested { get; set; }
    public Func<Task>? CountdownFinishing { get; set; }

    public RecordingState State => _state;
    public IdleReason IdleReason => _idleReason;
    public StoryTarget CurrentTarget => _currentTarget;
    public RecordingSettings? CurrentSettings => _currentSettings;
    public RecordingSession? ActiveSession => _activeSession;
    public TimeSpan RecordingDuration => _recorded.Elapsed;
    public int CountdownSeconds { get => _countdownSeconds; private set => Set(ref _countdownSeconds, value); }
    public string? ErrorMessage { get => _errorMessage; private set => Set(ref _errorMessage, value); }
    public StallEventArgs? LastStall { get => _lastStall; private set => Set(ref _lastStall, value); }
    public bool CameraDegraded { get => _cameraDegraded; private set => Set(ref _cameraDegraded, value); }
    public bool CameraStopped { get => _cameraStopped; private set => Set(ref _cameraStopped, value); }
    public bool MicDegraded { get => _micDegraded; private set => Set(ref _micDegraded, value); }
    public string? PerformanceWarning { get => _performanceWarning; private set => Set(ref _performanceWarning, value); }
    /// <summary>
    /// Null whenever no RKRecorder exists, which is before a start has written its input file and
    /// after stop or discard.
    /// </summary>
    public MediaFrameSource? RecorderCameraFrameSource => _rk?.CameraFrameSource;

    /// <summary>
    /// Deletes the recorder input files that recordings cut off by an earlier exit left behind;
    /// returns how many there were.
    /// </summary>
    public static int DeleteLeftoverInputJson()
    {
        if (!Directory.Exists(Uploader.RecordingsDirectory)) return 0;
        var count = 0;
        // Only direct subfolders are checked, and only input.json is removed; the folder and any
        // other files stay. For example, two folders each holding input.json return 2.
        foreach (var dir in Directory.EnumerateDirectories(Uploader.RecordingsDirectory))
        {
            var input = Path.Combine(dir, InputFileName);
            if (!File.Exists(input)) continue;
            File.Delete(input);
            count++;
        }
        return count;
    }

    public async Task StartRecordingAsync(RecordingSettings settings)
    {
        // The check is outside the lock, so only a call made while Idle starts anything.
        if (_state != RecordingState.Idle)
        {
            _logger.LogInformation("Start ignored: recorder is {State}", _state);
            return;
        }

        _currentSettings = settings;
        // A failed start discards only the session it created, never the last saved one.
        _activeSession = null;
        // The target is copied here, so a SetStoryTarget during the recording goes to
        // _pendingTarget and not into the session being created.
        _sessionTarget = _currentTarget;
        _pendingTarget = null;
        _recorded.Reset();
        ErrorMessage = null;
        LastStall = null;
        CountdownSeconds = 0;
        // Tells listeners that the reset duration is now zero.
        Raise(nameof(RecordingDuration));
        var cts = new CancellationTokenSource();
        // Continuations run asynchronously, so a CancelRecordingAsync awaiting this task does not
        // resume inline inside the finally block.
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _startCts = cts;
        _startFinished = finished.Task;
        MoveTo(RecordingState.Starting);

        try
        {
            // AddClip sends its story with no clip, ReplaceClip sends its story and clip, and any
            // other target sends both as null for a new story.
            var (storyId, replaceClipId) = _sessionTarget switch
            {
                StoryTarget.AddClip a => (a.StoryId, (string?)null),
                StoryTarget.ReplaceClip r => (r.StoryId, r.ClipId),
                _ => (null, null),
            };
            try
            {
                _activeSession = await _apiClient.CreateRecordingAsync(storyId, replaceClipId, cts.Token);
            }
            catch (MelriliaApiException ex) when (ex.IsViewerRefusal)
            {
                // No session exists yet, so there is nothing to discard; EndIdle runs with the
                // Refused outcome.
                _logger.LogInformation("Recording refused: the user is a viewer");
                EndIdle(IdleReason.Refused, SessionOutcome.Refused, null);
                return;
            }
            _logger.LogInformation("Recording session {SessionId} created (target {Target})", _activeSession.Id, _sessionTarget);

            // The folder is named after the session id, which is also the id written into
            // input.json.
            _outputDir = Path.Combine(Uploader.RecordingsDirectory, _activeSession.Id);
            Directory.CreateDirectory(_outputDir);
            var inputPath = Path.Combine(_outputDir, InputFileName);
            // The input file must exist before the RKRecorder is built, because the RKRecorder
            // takes its path.
            await File.WriteAllTextAsync(inputPath, JsonSerializer.Serialize(
                new RecorderInput(_activeSession.Id, BuildTracks(settings).ToArray()), InputJsonOptions), cts.Token);
            _rk = new RKRecorder(inputPath);
            // Handlers are attached before Start, so device and level changes during the countdown
            // and the recording are relayed.
            Subscribe(_rk);

            if (_settings.CountDownEnabled)
            {
                MoveTo(RecordingState.Countdown);
                await RunCountdownAsync(cts.Token);
            }
            // This catches a cancel that landed when no countdown ran, or one that a countdown
            // callback ignored.
            cts.Token.ThrowIfCancellationRequested();

            // RecordKit starts and the state flips inside one lock, so Pause or TryBeginStopping
            // never sees Recording before RecordKit has started.
            lock (_gate)
            {
                _rk.Start();
                _recorded.Start();
                _state = RecordingState.Recording;
            }
            // Ticks once a second on a timer thread so the duration display updates;
            // TryBeginStopping disposes it.
            _durationTimer = new Timer(_ => Raise(nameof(RecordingDuration)), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            RaiseStateChanged(RecordingState.Recording);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Only cancellation from this start's own token takes this path; any other
            // OperationCanceledException is treated as a failed start below.
            await DiscardAsync();
            EndIdle(IdleReason.Canceled, SessionOutcome.Discarded, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Recording failed to start");
            await DiscardAsync();
            ErrorMessage = "Could not start recording. Please try again.";
            EndIdle(IdleReason.Failed, SessionOutcome.Failed, null);
        }
        finally
        {
            // Not disposed: a cancel racing this finally may still reach it, and it holds no timer.
            _startCts = null;
            // Releases a CancelRecordingAsync that is waiting, after the recorder has already gone
            // idle.
            finished.SetResult();
        }
    }

    /// <summary>
    /// A user stop passes no stall, so no error message is set and the outcome is Completed.
    /// </summary>
    public Task StopRecordingAsync() => SaveAsync(null);

    /// <summary>
    /// This is ignored unless the state is Recording; the state check and the change happen under
    /// the same lock as stopping.
    /// </summary>
    public void PauseRecording()
    {
        lock (_gate)
        {
            if (_state != RecordingState.Recording) return;
            _rk!.Pause();
            _recorded.Stop();
            _state = RecordingState.Paused;
        }
        RaiseStateChanged(RecordingState.Paused);
    }

    public void ResumeRecording()
    {
        lock (_gate)
        {
            if (_state != RecordingState.Paused) return;
            _rk!.Resume();
            _recorded.Start();
            _state = RecordingState.Recording;
        }
        RaiseStateChanged(RecordingState.Recording);
    }

    public async Task CancelRecordingAsync()
    {
        // The state is read without the lock; the start flow does the cleanup itself, so this only
        // signals and waits.
        if (_state is RecordingState.Starting or RecordingState.Countdown)
        {
            // The start flow sees the cancellation, cleans up and goes idle; wait for it.
            _startCts?.Cancel();
            await _startFinished;
            return;
        }

        // Only Recording or Paused can be cancelled here; during Stopping or Saving the call does
        // nothing.
        if (!TryBeginStopping()) return;
        await DiscardAsync();
        EndIdle(IdleReason.Canceled, SessionOutcome.Discarded, null);
    }

    /// <summary>
    /// For example, an AddClip target for story "s1" yields QuickViewUrl(RootUrl, "s1"); every
    /// other target gives null.
    /// </summary>
    public string? Preview() =>
        _currentTarget is StoryTarget.AddClip a ? StoryOutcome.QuickViewUrl(_config.RootUrl, a.StoryId) : null;

    public void SetStoryTarget(StoryTarget target)
    {
        if (_state == RecordingState.Idle)
        {
            // Applied at once, and StoryTargetChanged is raised only when the target differs from
            // the current one.
            SetTarget(target);
        }
        else
        {
            // Applied when the running recording ends, in place of the target it resolves to.
            _pendingTarget = target;
        }
    }

    /// <summary>
    /// A CountdownRequested callback replaces the built-in countdown, which sets CountdownSeconds
    /// to 3, 2 and 1, one second apart. On cancel, Task.Delay throws and the start flow handles it.
    /// </summary>
    private async Task RunCountdownAsync(CancellationToken cancellationToken)
    {
        if (CountdownRequested is { } requested)
        {
            await requested(cancellationToken);
        }
        else
        {
            for (var second = 3; second > 0; second--)
            {
                CountdownSeconds = second;
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            }
        }

        // This catches a callback that returned normally even though the token was cancelled, so
        // CountdownFinishing never runs after a cancel.
        cancellationToken.ThrowIfCancellationRequested();
        if (CountdownFinishing is { } finishing)
            await finishing();
    }

    /// <summary>Stops RecordKit and saves what was recorded; a stall ends the same way.</summary>
    private async Task SaveAsync(StallEventArgs? stall)
    {
        // The first of a stop and a stall wins; a later call returns here without doing anything.
        if (!TryBeginStopping()) return;
        if (stall is not null)
        {
            // LastStall first: the window reads it when the error message changes.
            LastStall = stall;
            ErrorMessage = "The camera stopped recording. What was recorded so far is kept.";
        }

        // These are captured before any await, because the finally block below clears _rk and
        // EndIdle clears _outputDir.
        var rk = _rk!;
        var dir = _outputDir!;
        var sessionId = _activeSession!.Id;
        StoryInfo story;
        try
        {
            try
            {
                // The finally block unhooks events and deletes input.json even when StopAsync
                // throws; the outer catch then treats the save as failed.
                await rk.StopAsync();
            }
            finally
            {
                Unsubscribe(rk);
                _rk = null;
                File.Delete(Path.Combine(dir, InputFileName));
            }

            MoveTo(RecordingState.Saving);
            // The upload cannot be cancelled, so a started save runs until it succeeds or fails.
            await _uploader.UploadAsync(dir, CancellationToken.None);
            story = await _apiClient.CompleteRecordingAsync(sessionId);
            // The folder is removed only after the session has been completed; any failure before
            // that leaves it on disk.
            Directory.Delete(dir, recursive: true);
            _logger.LogInformation("Recording {SessionId} saved to story {StoryId}", sessionId, story.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Saving recording {SessionId} failed", sessionId);
            // Nobody awaits the folder any more, so the marker hands it to the background uploader.
            if (Directory.Exists(dir))
                Uploader.WriteDoneMarker(dir);
            ErrorMessage = "Your recording could not be uploaded yet. It will keep uploading in the background.";
            EndIdle(IdleReason.Failed, SessionOutcome.Failed, null);
            return;
        }

        // A stall still counts as a Saved outcome, but its idle reason is StallMidRecording.
        var url = EndIdle(stall is null ? IdleReason.Completed : IdleReason.StallMidRecording, SessionOutcome.Saved, story);
        // Raised only after the recorder is idle; the URL may be null, depending on how the
        // outcome resolved.
        RecordingCompleted?.Invoke(this, new RecordingCompletedEventArgs(url));
    }

    /// <summary>
    /// Checks and sets the state in one step under _gate. If a stop click and a stall arrive
    /// together, exactly one gets true.
    /// </summary>
    private bool TryBeginStopping()
    {
        lock (_gate)
        {
            if (_state is not (RecordingState.Recording or RecordingState.Paused)) return false;
            _recorded.Stop();
            _state = RecordingState.Stopping;
        }
        // The timer is disposed outside the lock; the final Raise shows the stopped duration.
        _durationTimer?.Dispose();
        _durationTimer = null;
        RaiseStateChanged(RecordingState.Stopping);
        Raise(nameof(RecordingDuration));
        return true;
    }

    /// <summary>Drops the recording: RecordKit, its files and the session on the service.</summary>
    private async Task DiscardAsync()
    {
        // Cancel is used rather than StopAsync, so RecordKit ends without finishing the files; the
        // folder is then deleted anyway.
        if (_rk is { } rk)
        {
            rk.Cancel();
            Unsubscribe(rk);
            _rk = null;
        }
        if (_outputDir is { } dir && Directory.Exists(dir))
            Directory.Delete(dir, recursive: true);
        _outputDir = null;

        if (_activeSession is { } session)
        {
            // The field is cleared before the await, so a second discard does not delete the same
            // session again. A delete failure is only logged.
            _activeSession = null;
            try
            {
                await _apiClient.DeleteRecordingAsync(session.Id);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not delete recording session {SessionId}", session.Id);
            }
        }
    }

    /// <summary>Goes idle with the target the outcome resolves to; returns the page to open, if any.</summary>
    private string? EndIdle(IdleReason reason, SessionOutcome outcome, StoryInfo? story)
    {
        // StoryOutcome gets the outcome, quick mode, the target copied at start, any pending
        // target and the saved story, and picks the next target and the page to open.
        // _activeSession is left as it is, so it still names the last saved session.
        var quickMode = _settings.ResolveQuickMode(_featureFlags.MultiClipEnabled);
        var (target, url) = StoryOutcome.Resolve(outcome, quickMode, _sessionTarget, _pendingTarget, story, _config.RootUrl);
        _pendingTarget = null;
        _currentSettings = null;
        _outputDir = null;
        CameraDegraded = false;
        CameraStopped = false;
        MicDegraded = false;
        PerformanceWarning = null;
        _idleReason = reason;
        SetTarget(target);
        _logger.LogInformation("Recorder idle ({Reason}), next target {Target}", reason, target);
        // Idle is set last, so listeners reacting to it already see the new target and the cleared
        // flags.
        MoveTo(RecordingState.Idle);
        return url;
    }

    /// <summary>
    /// Built lazily, with up to four tracks in a fixed order: screen, camera, microphone, system
    /// audio. A device id missing from the current list gives a source like "id ()". An audio delay
    /// of 12.7 ms is written as 12, because the cast truncates.
    /// </summary>
    private IEnumerable<InputTrack> BuildTracks(RecordingSettings settings)
    {
        if (settings.CaptureSource is { } screen)
        {
            var source = screen switch
            {
                RKDisplay d => $"display {d.Id} ({d.Name})",
                RKWindow w => $"window {w.Title} ({w.ProcessName})",
                _ => $"{screen}",
            };
            yield return new InputTrack("screen", source, new
            {
                Quality = settings.ScreenQuality,
                Fps = settings.ScreenFps,
                settings.VideoEncoder,
                settings.CursorMode,
                settings.Keystrokes,
            });
        }
        if (settings.CameraId is { } cameraId)
        {
            var name = _sources.Cameras.Current.FirstOrDefault(c => c.Id == cameraId)?.Name;
            yield return new InputTrack("camera", $"{cameraId} ({name})", new
            {
                Quality = settings.CameraQuality,
                Fps = settings.CameraFps,
                settings.VideoEncoder,
            });
        }
        if (settings.MicrophoneId is { } microphoneId)
        {
            var name = _sources.Microphones.Current.FirstOrDefault(m => m.Id == microphoneId)?.Name;
            yield return new InputTrack("microphone", $"{microphoneId} ({name})",
                new { AudioDelayMs = (long)settings.AudioDelay.TotalMilliseconds });
        }
        if (settings.CapturesAudio)
            yield return new InputTrack("system-audio", "system audio", new { });
    }

    /// <summary>
    /// This list must match Unsubscribe exactly, or a stopped recorder keeps calling into this
    /// instance.
    /// </summary>
    private void Subscribe(RKRecorder rk)
    {
        rk.AudioLevelChanged += OnAudioLevelChanged;
        rk.MicrophoneDegradedChanged += OnMicrophoneDegradedChanged;
        rk.CameraStoppedChanged += OnCameraStoppedChanged;
        rk.CameraDegradedChanged += OnCameraDegradedChanged;
        rk.PerformanceWarningChanged += OnPerformanceWarningChanged;
        rk.CameraStalled += OnCameraStalled;
    }

    private void Unsubscribe(RKRecorder rk)
    {
        rk.AudioLevelChanged -= OnAudioLevelChanged;
        rk.MicrophoneDegradedChanged -= OnMicrophoneDegradedChanged;
        rk.CameraStoppedChanged -= OnCameraStoppedChanged;
        rk.CameraDegradedChanged -= OnCameraDegradedChanged;
        rk.PerformanceWarningChanged -= OnPerformanceWarningChanged;
        rk.CameraStalled -= OnCameraStalled;
    }

    private void OnAudioLevelChanged(object? sender, double level) => AudioLevelChanged?.Invoke(this, level);
    private void OnMicrophoneDegradedChanged(object? sender, bool degraded) => MicDegraded = degraded;
    private void OnCameraStoppedChanged(object? sender, bool stopped) => CameraStopped = stopped;
    private void OnCameraDegradedChanged(object? sender, bool degraded) => CameraDegraded = degraded;
    private void OnPerformanceWarningChanged(object? sender, string? warning) => PerformanceWarning = warning;

    /// <summary>
    /// Runs on RecordKit's thread and does not wait for the save. A stall after a stop has already
    /// begun is dropped by TryBeginStopping.
    /// </summary>
    private void OnCameraStalled(object? sender, StallEventArgs e)
    {
        _logger.LogWarning("Camera {CameraId} stalled; saving what was recorded", e.CameraId);
        _ = SaveAsync(e);
    }

    private void SetTarget(StoryTarget target)
    {
        if (_currentTarget == target) return;
        _currentTarget = target;
        StoryTargetChanged?.Invoke(this, target);
    }

    /// <summary>
    /// The state is written under the lock, but the event is raised outside it, so handlers never
    /// run while holding _gate.
    /// </summary>
    private void MoveTo(RecordingState state)
    {
        lock (_gate)
        {
            _state = state;
        }
        RaiseStateChanged(state);
    }

    private void RaiseStateChanged(RecordingState state)
    {
        _logger.LogDebug("Recorder state {State}", state);
        StateChanged?.Invoke(this, state);
    }

    /// <summary>
    /// PropertyChanged fires only on a real change, named after the calling property; setting
    /// ErrorMessage raises "ErrorMessage".
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Raise(name);
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>What <c>input.json</c> tells RecordKit to record.</summary>
    private sealed record RecorderInput(string RecordingId, InputTrack[] Tracks);

    /// <summary>
    /// Settings is typed as object, so the serializer writes the runtime anonymous type's
    /// properties, in camelCase.
    /// </summary>
    private sealed record InputTrack(string Name, string Source, object Settings);
}
