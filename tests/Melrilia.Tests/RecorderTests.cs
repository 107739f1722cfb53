/*
 * Drives MelriliaRecorder through start, pause, stop, cancel and failure paths against the
 * fixture's HTTP service, then checks the recorder's state, its events, the session folder on disk
 * and what the service now holds. CreateAsync signs a fresh email in with the given role and
 * builds the recorder graph. SettingsAsync picks the preferred display, camera and microphone, and
 * WaitUntilAsync polls for conditions that the recorder reaches on its own. Each test uses its own
 * email, so stories and recordings on the service don't mix between tests.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging.Abstractions;
using RecordKit.Sources;
using Melrilia.Core.Api;
using Melrilia.Core.Configuration;
using Melrilia.Core.Models;
using Melrilia.Core.Recording;
using Melrilia.Core.Services;
using Melrilia.Core.Upload;
using Melrilia.Services;

namespace Melrilia.Tests;

/// <summary>
/// The recorder wired as App wires it (RecordKit stand-in, real Uploader, SettingsService and
/// FeatureFlagsService) against the in-process stand-in service.
/// </summary>
[Collection("settings.json")]
public sealed class RecorderTests : IClassFixture<StubServerFixture>
{
    private readonly StubServerFixture _server;

    public RecorderTests(StubServerFixture server)
    {
        _server = server;
    }

    [Fact]
    public async Task QuickModeRecordingCompletesAndOpensQuickView()
    {
        var (recorder, _, settings) = await CreateAsync("quick@example.com");
        // The recorder holds this same settings object, so switching quick mode on after
        // construction still changes how the recording completes.
        settings.QuickMode = true;
        string? openUrl = null;
        recorder.RecordingCompleted += (_, e) => openUrl = e.OpenUrl;

        // Countdown is off in CreateAsync, so the recorder is already Recording when this await
        // returns.
        await recorder.StartRecordingAsync(await SettingsAsync());
        Assert.Equal(RecordingState.Recording, recorder.State);
        var dir = RecordingDir(recorder);
        Assert.True(File.Exists(Path.Combine(dir, "input.json")));
        // Stop waits for the upload: afterwards the session folder is gone and, in quick mode, the
        // target is back to a new story.
        await recorder.StopRecordingAsync();

        Assert.Equal((RecordingState.Idle, IdleReason.Completed), (recorder.State, recorder.IdleReason));
        Assert.Matches($"^{_server.BaseUrl}/video/story_\\d+/view\\?quick$", openUrl);
        Assert.IsType<StoryTarget.New>(recorder.CurrentTarget);
        Assert.False(Directory.Exists(dir));
        // The story exists on the service now.
        using var page = await _server.Http.GetAsync(openUrl);
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
    }

    [Fact]
    public async Task MultiClipRecordingsAddClipsToTheServicesStory()
    {
        var (recorder, _, _) = await CreateAsync("multi@example.com");
        // Starting from a non-null value means Assert.Null passes only if the completion event
        // fired and carried no URL.
        string? openUrl = "unset";
        recorder.RecordingCompleted += (_, e) => openUrl = e.OpenUrl;

        await recorder.StartRecordingAsync(await SettingsAsync());
        await recorder.StopRecordingAsync();

        Assert.Null(openUrl);
        var first = Assert.IsType<StoryTarget.AddClip>(recorder.CurrentTarget);
        Assert.Equal(1, first.SceneCount);
        Assert.StartsWith("multi's recording", first.Title);
        // The service took the clip's length from the uploaded track files.
        Assert.NotNull(first.Duration);
        Assert.Equal($"{_server.BaseUrl}/video/{first.StoryId}/view?quick", recorder.Preview());

        // Paused time counts neither in the recorder nor in the tracks.
        await recorder.StartRecordingAsync(await SettingsAsync());
        recorder.PauseRecording();
        Assert.Equal(RecordingState.Paused, recorder.State);
        await Task.Delay(400);
        recorder.ResumeRecording();
        Assert.Equal(RecordingState.Recording, recorder.State);
        await recorder.StopRecordingAsync();

        Assert.True(recorder.RecordingDuration < TimeSpan.FromMilliseconds(400));
        var second = Assert.IsType<StoryTarget.AddClip>(recorder.CurrentTarget);
        // The same story grows from one scene to two and keeps its title.
        Assert.Equal((first.StoryId, 2, first.Title), (second.StoryId, second.SceneCount, second.Title));
        Assert.True(second.Duration - first.Duration < TimeSpan.FromMilliseconds(400));
    }

    [Fact]
    public async Task ReplacingAClipOpensTheEditorAndStartsANewStory()
    {
        var (recorder, _, _) = await CreateAsync("replace@example.com");
        await recorder.StartRecordingAsync(await SettingsAsync());
        await recorder.StopRecordingAsync();
        var story = Assert.IsType<StoryTarget.AddClip>(recorder.CurrentTarget);
        // A clip is known on the service by the id of the recording that made it.
        var clipId = recorder.ActiveSession!.Id;
        string? openUrl = null;
        recorder.RecordingCompleted += (_, e) => openUrl = e.OpenUrl;

        // Replacing the first clip of that story is the one case that returns the editor URL
        // rather than the quick view.
        recorder.SetStoryTarget(new StoryTarget.ReplaceClip(story.StoryId, clipId, story.Title));
        await recorder.StartRecordingAsync(await SettingsAsync());
        await recorder.StopRecordingAsync();

        Assert.Equal($"{_server.BaseUrl}/video/{story.StoryId}/edit", openUrl);
        Assert.IsType<StoryTarget.New>(recorder.CurrentTarget);
    }

    [Fact]
    public async Task TargetSetWhileRecordingIsAppliedAtTheEnd()
    {
        var (recorder, _, settings) = await CreateAsync("pending@example.com");
        // Quick mode would normally reset the target to New after completion; the target set
        // mid-recording must still win.
        settings.QuickMode = true;
        var changes = new List<StoryTarget>();
        recorder.StoryTargetChanged += (_, target) => changes.Add(target);
        var later = new StoryTarget.AddClip("story_later", 3, "Later", null);

        await recorder.StartRecordingAsync(await SettingsAsync());
        // Setting a target while recording only queues it: the current target and the event stay
        // unchanged until the recording ends, and then the event fires exactly once.
        recorder.SetStoryTarget(later);
        Assert.IsType<StoryTarget.New>(recorder.CurrentTarget);
        Assert.Empty(changes);
        await recorder.StopRecordingAsync();

        Assert.Equal(later, recorder.CurrentTarget);
        Assert.Equal([later], changes);
    }

    [Fact]
    public async Task CameraStallEndsTheRecordingAndKeepsTheClipInItsStory()
    {
        var (recorder, _, _) = await CreateAsync("stall@example.com");
        // The camera stalls 0.2 s into recorded time, which is why the story's duration is
        // expected to be at least 200 ms.
        await StartWithTroubleAsync(recorder, "stall@0.2");
        // A stall ends the recording by itself, so the test waits rather than calling stop.
        await WaitUntilAsync(() => recorder.State == RecordingState.Idle);

        Assert.Equal(IdleReason.StallMidRecording, recorder.IdleReason);
        Assert.NotNull(recorder.LastStall);
        Assert.NotNull(recorder.ErrorMessage);
        // The service made a story of the tracks recorded up to the stall.
        var story = Assert.IsType<StoryTarget.AddClip>(recorder.CurrentTarget);
        Assert.Equal(1, story.SceneCount);
        Assert.True(story.Duration >= TimeSpan.FromMilliseconds(200));
    }

    [Fact]
    public async Task DeviceWarningsFollowRecordedTimeAndClearWhenIdle()
    {
        var (recorder, _, _) = await CreateAsync("warnings@example.com");
        // Two troubles, both due 0.2 s into recorded time.
        await StartWithTroubleAsync(recorder, "micDegraded@0.2,performance@0.2");

        // Paused, recorded time stands still and so does the schedule.
        recorder.PauseRecording();
        // The pause outlasts the 0.2 s offset, yet the warning stays off because paused time
        // doesn't advance the schedule.
        await Task.Delay(300);
        Assert.False(recorder.MicDegraded);
        recorder.ResumeRecording();
        await WaitUntilAsync(() => recorder.MicDegraded && recorder.PerformanceWarning is not null);
        Assert.Equal(RecordingState.Recording, recorder.State);
        // Stopping must clear both warnings, even though the troubles that raised them came from
        // the schedule and not from the recorder.
        await recorder.StopRecordingAsync();

        Assert.False(recorder.MicDegraded);
        Assert.Null(recorder.PerformanceWarning);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CancelDiscardsFilesAndTheServiceRecording(bool duringCountdown)
    {
        var (recorder, api, settings) = await CreateAsync("cancel@example.com");
        settings.CountDownEnabled = duringCountdown;
        // The window's countdown runs until it is cancelled.
        recorder.CountdownRequested = ct => Task.Delay(Timeout.Infinite, ct);

        // Not awaited yet, because during a countdown the start doesn't return until the recording
        // is cancelled.
        var start = recorder.StartRecordingAsync(await SettingsAsync());
        var expected = duringCountdown ? RecordingState.Countdown : RecordingState.Recording;
        await WaitUntilAsync(() => recorder.State == expected);
        var dir = RecordingDir(recorder);
        // The session already exists on the service during the countdown, so cancelling must
        // delete it there as well.
        var sessionId = recorder.ActiveSession!.Id;
        await recorder.CancelRecordingAsync();
        // Awaiting the start only after the cancel shows that the cancelled start finishes without
        // throwing.
        await start;

        Assert.Equal((RecordingState.Idle, IdleReason.Canceled), (recorder.State, recorder.IdleReason));
        Assert.False(Directory.Exists(dir));
        // Deleting the recording again returns 404, which proves the cancel removed it from the
        // service.
        var gone = await Assert.ThrowsAsync<MelriliaApiException>(() => api.DeleteRecordingAsync(sessionId));
        Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
    }

    [Theory]
    [InlineData("viewer", IdleReason.Refused)]
    [InlineData("creator", IdleReason.Failed)]
    public async Task StartThatTheServiceRejectsEndsIdle(string role, IdleReason reason)
    {
        // A viewer is refused at create time. A creator first completes a quick-mode recording,
        // then fails because the target names a story the service doesn't have.
        var (recorder, api, settings) = await CreateAsync($"{role}-rejected@example.com", role);
        string? savedId = null;
        if (role == "creator")
        {
            settings.QuickMode = true;
            await recorder.StartRecordingAsync(await SettingsAsync());
            await recorder.StopRecordingAsync();
            savedId = recorder.ActiveSession!.Id;
        }
        // The creator's start fails on a story the service doesn't know.
        recorder.SetStoryTarget(new StoryTarget.AddClip("story_unknown", 1, "Gone", null));

        // A rejected start doesn't throw; it leaves the recorder Idle with no session, so the
        // earlier session id is no longer held.
        await recorder.StartRecordingAsync(await SettingsAsync());

        Assert.Equal((RecordingState.Idle, reason), (recorder.State, recorder.IdleReason));
        Assert.Null(recorder.ActiveSession);
        if (savedId is not null)
        {
            // The earlier recording is still on the service, completed.
            var again = await Assert.ThrowsAsync<MelriliaApiException>(() => api.CompleteRecordingAsync(savedId));
            Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
        }
        // Only a failure is an error; a refusal keeps the target, a failure starts a new story.
        Assert.Equal(reason == IdleReason.Failed, recorder.ErrorMessage is not null);
        Assert.Equal(reason == IdleReason.Failed, recorder.CurrentTarget is StoryTarget.New);
    }

    [Fact]
    public async Task ApprovedViewerRequestLetsTheRecorderRecord()
    {
        var (recorder, api, _) = await CreateAsync("approved@example.com", "viewer");
        var roles = new RoleRequestClient(api, NullLogger<RoleRequestClient>.Instance);
        // The request and the approval both go through the service, while the recorder keeps the
        // token that was issued for a viewer.
        await roles.RequestAsync("creator");
        using var approve = await _server.Http.PostAsync("/stub/role-requests/approve",
            JsonContent.Create(new { email = "approved@example.com", role = "creator" }));
        approve.EnsureSuccessStatusCode();
        Assert.Equal(RoleRequestState.Approved, await roles.GetStateAsync("creator"));

        // Recording now succeeds with that same token, so the approval takes effect without
        // signing in again.
        await recorder.StartRecordingAsync(await SettingsAsync());

        Assert.Equal(RecordingState.Recording, recorder.State);
        await recorder.StopRecordingAsync();
    }

    [Fact]
    public async Task OrphanedFolderIsFinishedByANewUploader()
    {
        // Only the API client is used here; the recorder graph is built just to sign in.
        var (_, api, _) = await CreateAsync("orphan@example.com");
        // Makes a service recording and a folder for it by hand, with a track file and leftover
        // input.json, as an interrupted run would leave them.
        var session = await api.CreateRecordingAsync(null, null);
        var dir = Path.Combine(AppFlavor.DataRoot, "recordings", session.Id);
        Directory.CreateDirectory(dir);
        await File.WriteAllTextAsync(Path.Combine(dir, "screen.json"), "{\"duration\": 1500}");
        await File.WriteAllTextAsync(Path.Combine(dir, "input.json"), "{}");

        // The return value counts the input.json files removed; exactly one is expected here.
        Assert.Equal(1, MelriliaRecorder.DeleteLeftoverInputJson());
        // The marker lets the new uploader treat the folder as finished and upload it.
        Uploader.WriteDoneMarkerToOrphanedDirs();
        var state = new UploadInspectorState();
        new Uploader(api, state, NullLogger<Uploader>.Instance).Start();
        // The uploader deletes the folder once the recording is uploaded and completed.
        await WaitUntilAsync(() => !Directory.Exists(dir));

        // Completed already: the uploader finished it.
        var done = await Assert.ThrowsAsync<MelriliaApiException>(() => api.CompleteRecordingAsync(session.Id));
        // A second completion is refused as already completed, and the inspector state has nothing
        // left pending.
        Assert.Equal("already_completed", done.Description);
        Assert.Equal(0, state.PendingCount);
    }

    [Fact]
    public async Task ApplyUpdateWithNothingPendingIsNoUpdate()
    {
        var (recorder, _, _) = await CreateAsync("update@example.com");
        // With no update downloaded, applying one must report NoUpdate.
        using var updates = new UpdateService(NullLogger<UpdateService>.Instance, recorder);

        Assert.Equal(UpdateApplyResult.NoUpdate, updates.ApplyUpdateAndRestart());
    }

    // The stand-in reads its trouble schedule when recording starts.
    private static async Task StartWithTroubleAsync(MelriliaRecorder recorder, string schedule)
    {
        // The variable is process-wide, so it is cleared in finally. A later test that starts
        // recording therefore runs without trouble even if this start throws.
        Environment.SetEnvironmentVariable("RECORDKIT_STANDIN_TROUBLE", schedule);
        try
        {
            await recorder.StartRecordingAsync(await SettingsAsync());
        }
        finally
        {
            Environment.SetEnvironmentVariable("RECORDKIT_STANDIN_TROUBLE", null);
        }
    }

    private async Task<(MelriliaRecorder Recorder, MelriliaApiClient Api, SettingsService Settings)> CreateAsync(
        string email, string role = "creator")
    {
        // Each call gets its own config, token storage and uploader, so no state is shared between
        // recorders.
        var config = _server.CreateConfig();
        var tokens = new MemoryTokenStorage();
        // The fixture issues a token for this email and role, as a sign-in would.
        tokens.SetToken(await _server.GetTokenAsync(email, role));
        var api = new MelriliaApiClient(new HttpClient(), config, tokens, NullLogger<MelriliaApiClient>.Instance);
        var flags = new FeatureFlagsService(api, config, NullLogger<FeatureFlagsService>.Instance);
        // Countdown is off by default so that starts go straight to Recording; the cancel test
        // turns it back on.
        var settings = new SettingsService { CountDownEnabled = false };
        var sources = await SourcesAsync();
        // Preferred device choices are read from and stored into the same settings object the
        // recorder uses.
        var preferred = new RKUserPreferred(sources,
            new SettingsPreferenceStore(settings, NullLogger<SettingsPreferenceStore>.Instance), NullLogger<RKUserPreferred>.Instance);
        var uploader = new Uploader(api, new UploadInspectorState(), NullLogger<Uploader>.Instance);
        var recorder = new MelriliaRecorder(NullLogger<MelriliaRecorder>.Instance, NullLoggerFactory.Instance,
            sources, preferred, api, config, settings, flags, uploader);
        return (recorder, api, settings);
    }

    private static async Task<RKSources> SourcesAsync()
    {
        // The stand-in sources use neither the dispatcher queue nor the window.
        var sources = RKSources.CreateForApp(null!, NullLoggerFactory.Instance, 0);
        await sources.InitializeAsync();
        return sources;
    }

    /// <summary>
    /// Builds fresh sources on each call. The null-forgiving operators assume a camera and a
    /// microphone are available.
    /// </summary>
    private static async Task<RecordingSettings> SettingsAsync()
    {
        var sources = await SourcesAsync();
        return new RecordingSettings
        {
            CaptureSource = sources.Displays.GetPreferred(),
            CameraId = sources.Cameras.GetPreferred()!.Id,
            MicrophoneId = sources.Microphones.GetPreferred()!.Id,
        };
    }

    /// <summary>
    /// Same folder layout as the orphan test builds by hand: DataRoot/recordings/&lt;session
    /// id&gt;.
    /// </summary>
    private static string RecordingDir(IRecorder recorder) =>
        Path.Combine(AppFlavor.DataRoot, "recordings", recorder.ActiveSession!.Id);

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Polls up to 200 times at 50 ms, about 10 s. The final assert fails the test with the
        // condition still false if the time runs out.
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }
}
