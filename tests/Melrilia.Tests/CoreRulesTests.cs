/*
 * Tests pin the app's core rules: what follows a finished session (the next story target and the
 * page to open), how the story pill, plus icon and preview button show in each recording state,
 * mini-window height and position checks, cursor mode resolution, API error body parsing, role
 * request status mapping, feature flag loading and configuration from the environment. Most
 * classes call static helpers with fixed inputs. FeatureFlagsService runs through a real
 * MelriliaApiClient over a fake HttpMessageHandler. The config test changes process environment
 * variables and restores them in a finally block.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using Melrilia.Core.Api;
using Melrilia.Core.Configuration;
using Melrilia.Core.Models;
using Melrilia.Core.Recording;
using Melrilia.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace Melrilia.Tests;

public class StoryOutcomeTests
{
    /// <summary>
    /// No trailing slash, so the expected URLs are Root followed directly by "/video/...".
    /// </summary>
    private const string Root = "https://melrilia.test";
    /// <summary>
    /// The target the session started with: story "s1" holding 1 clip, a title, and no duration.
    /// </summary>
    private static readonly StoryTarget.AddClip SessionTarget = new("s1", 1, "Session title", null);
    /// <summary>
    /// Story "s1" with a null title, two scene ids and 125_900 ms of duration; the null title is
    /// why the session title stands in at the saved-clip test.
    /// </summary>
    private static readonly StoryInfo Story = new("s1", null, ["a", "b"], 125_900);

    [Fact]
    public void DiscardedAndRefusedKeepTheSessionTargetAndOpenNothing()
    {
        // Discarded and Refused leave the session target as it is and open no page, even with a
        // story present and quick mode on (the second argument).
        Assert.Equal((SessionTarget, (string?)null), StoryOutcome.Resolve(SessionOutcome.Discarded, true, SessionTarget, null, Story, Root));
        Assert.Equal((SessionTarget, (string?)null), StoryOutcome.Resolve(SessionOutcome.Refused, true, SessionTarget, null, Story, Root));
    }

    [Fact]
    public void FailedStartsANewStory()
    {
        // A failed session always moves on to a new story; no page is opened.
        var (target, url) = StoryOutcome.Resolve(SessionOutcome.Failed, true, SessionTarget, null, Story, Root);

        Assert.IsType<StoryTarget.New>(target);
        Assert.Null(url);
    }

    [Fact]
    public void SavedWithoutAStoryKeepsTheSessionTarget()
    {
        // Saved but with no story info: there is nothing to move to, so the session target stays.
        Assert.Equal((SessionTarget, (string?)null), StoryOutcome.Resolve(SessionOutcome.Saved, true, SessionTarget, null, null, Root));
    }

    [Fact]
    public void QuickModeOpensTheQuickViewAndStartsANewStory()
    {
        // A save in quick mode opens the story's quick view and points the next recording at a new
        // story.
        var (target, url) = StoryOutcome.Resolve(SessionOutcome.Saved, true, SessionTarget, null, Story, Root);

        Assert.IsType<StoryTarget.New>(target);
        Assert.Equal(Root + "/video/s1/view?quick", url);
    }

    [Fact]
    public void ReplacedClipOpensTheEditor()
    {
        // Not in quick mode, but the target replaced a clip, so the editor opens and the next
        // target is a new story.
        var (target, url) = StoryOutcome.Resolve(
            SessionOutcome.Saved, false, new StoryTarget.ReplaceClip("s1", "c1", "T"), null, Story, Root);

        Assert.IsType<StoryTarget.New>(target);
        Assert.Equal(Root + "/video/s1/edit", url);
    }

    [Fact]
    public void SavedClipTargetsTheStoryWithItsSceneCountAndDuration()
    {
        // A save to an AddClip target updates it from the story: the scene count 2 comes from the
        // two scene ids and 125_900 ms becomes the TimeSpan duration.
        var (target, url) = StoryOutcome.Resolve(SessionOutcome.Saved, false, SessionTarget, null, Story, Root);

        // The story has no title, so the session's title stands in.
        Assert.Equal(new StoryTarget.AddClip("s1", 2, "Session title", TimeSpan.FromMilliseconds(125_900)), target);
        Assert.Null(url);
    }

    [Fact]
    public void PendingTargetWinsButTheUrlStays()
    {
        // A pending target (the fifth argument) takes the place of the computed target, while the
        // URL is still worked out from quick mode.
        var pending = new StoryTarget.AddClip("other", 3, "Other", null);

        var (target, url) = StoryOutcome.Resolve(SessionOutcome.Saved, true, SessionTarget, pending, Story, Root);

        Assert.Equal(pending, target);
        Assert.Equal(Root + "/video/s1/view?quick", url);
    }
}

public class StoryTargetPresentationTests
{
    /// <summary>
    /// The empty title makes the pill text fall back to the clip summary; 125.9 s is expected to
    /// show as "2m 5s".
    /// </summary>
    private static readonly StoryTarget.AddClip Add = new("s", 2, "", TimeSpan.FromSeconds(125.9));
    private static readonly StoryTarget.ReplaceClip Replace = new("s", "c", "Demo");

    [Fact]
    public void PillShowsOnlyWhenIdleWithATarget()
    {
        // The pill needs both the Idle state and a target other than New.
        Assert.True(StoryTargetPresentation.IsPillShown(RecordingState.Idle, Add));
        Assert.False(StoryTargetPresentation.IsPillShown(RecordingState.Recording, Add));
        Assert.False(StoryTargetPresentation.IsPillShown(RecordingState.Idle, new StoryTarget.New()));
    }

    [Fact]
    public void PillTextFallsBackToTheClipSummary()
    {
        Assert.Equal("2 Clips • 2m 5s", StoryTargetPresentation.PillText(Add));
        // A count of 1 gives the singular "Clip", and a null duration adds no time part.
        Assert.Equal("1 Clip", StoryTargetPresentation.ClipSummary(1, null));
        Assert.Equal("Replacing clip in Demo", StoryTargetPresentation.PillText(Replace));
        // A title that is only whitespace counts as none and gives the generic text.
        Assert.Equal("Replacing a clip", StoryTargetPresentation.PillText(Replace with { Title = " " }));
        Assert.Null(StoryTargetPresentation.PillText(new StoryTarget.New()));
    }

    /// <summary>
    /// For an AddClip target the plus icon shows in every state but Recording and Paused, and the
    /// preview only when Idle.
    /// </summary>
    [Theory]
    [InlineData(RecordingState.Idle, true, true)]
    [InlineData(RecordingState.Countdown, true, false)]
    [InlineData(RecordingState.Recording, false, false)]
    [InlineData(RecordingState.Paused, false, false)]
    [InlineData(RecordingState.Stopping, true, false)]
    [InlineData(RecordingState.Saving, true, false)]
    public void PreviewForAnAddClipTarget(RecordingState state, bool plus, bool preview)
    {
        Assert.Equal((plus, preview), StoryTargetPresentation.Preview(state, Add));
    }

    [Fact]
    public void FinishingShowsThePlusForANewStoryButNotForAReplacement()
    {
        // While finishing, a new story shows the plus and a replacement does not; a replacement
        // shows none when Idle either.
        Assert.True(StoryTargetPresentation.Preview(RecordingState.Saving, new StoryTarget.New()).ShowsPlusIcon);
        Assert.False(StoryTargetPresentation.Preview(RecordingState.Stopping, Replace).ShowsPlusIcon);
        Assert.False(StoryTargetPresentation.Preview(RecordingState.Idle, Replace).ShowsPlusIcon);
    }

    [Fact]
    public void QuickModeHidesThePreviewButton()
    {
        // In quick mode both parts of the preview button are hidden; otherwise an Idle AddClip
        // target shows both.
        Assert.Equal((false, false), StoryTargetPresentation.PreviewButton(RecordingState.Idle, true, Add));
        Assert.Equal((true, true), StoryTargetPresentation.PreviewButton(RecordingState.Idle, false, Add));
    }

    [Fact]
    public void PlusIconShowsBeforeRecordingWithATarget()
    {
        // Before recording starts, even a replacement target shows the plus icon.
        Assert.True(StoryTargetPresentation.ShowsPlusIcon(RecordingState.Countdown, Replace));
        Assert.False(StoryTargetPresentation.ShowsPlusIcon(RecordingState.Recording, Replace));
        Assert.False(StoryTargetPresentation.ShowsPlusIcon(RecordingState.Idle, new StoryTarget.New()));
    }
}

public class WindowSizingTests
{
    /// <summary>
    /// With target 150 and slop 4, heights 148 to 154 are kept and 147 and 155 are not, so the
    /// allowed range below the target is narrower than above it.
    /// </summary>
    [Theory]
    [InlineData(148, 150, 4, true)]
    [InlineData(147, 150, 4, false)]
    [InlineData(154, 150, 4, true)]
    [InlineData(155, 150, 4, false)]
    public void MiniHeightIsKeptWithinToleranceAndSlop(int current, int target, int slop, bool keep)
    {
        Assert.Equal(keep, WindowSizing.ShouldKeepMiniHeight(current, target, slop));
    }

    [Fact]
    public void DegenerateHeightIsRepairedKeepingTheBottomEdge()
    {
        // Height 40 is raised to the 300 passed in while the bottom edge stays at 500 + 40 = 540,
        // so y becomes 540 - 300 = 240; width 400 is left as it is.
        int y = 500, width = 400, height = 40;

        Assert.True(WindowSizing.TryRepairDegenerateSize(ref y, ref width, ref height, 360, 300));
        Assert.Equal((240, 400, 300), (y, width, height));
    }

    [Fact]
    public void SaneSizeIsLeftAlone()
    {
        // 100 by 100 is smaller than the 360 and 300 passed in yet stays untouched, so only some
        // sizes count as degenerate.
        int y = 10, width = 100, height = 100;

        Assert.False(WindowSizing.TryRepairDegenerateSize(ref y, ref width, ref height, 360, 300));
        Assert.Equal((10, 100, 100), (y, width, height));
    }

    /// <summary>
    /// Only saved heights from 100 to 203 inclusive are accepted as coming from a mini window.
    /// </summary>
    [Theory]
    [InlineData(99, false)]
    [InlineData(100, true)]
    [InlineData(203, true)]
    [InlineData(204, false)]
    public void OnlyAMiniWindowCouldHaveSavedTheHeight(int height, bool plausible)
    {
        Assert.Equal(plausible, WindowSizing.IsPlausibleSavedMiniHeight(height));
    }

    /// <summary>
    /// On a 1920 by 1080 screen at the origin, left must lie in 0 to 1919 and bottom in 1 to 1080.
    /// </summary>
    [Theory]
    [InlineData(0, 1080, true)]
    [InlineData(1919, 1, true)]
    [InlineData(1920, 500, false)]
    [InlineData(100, 0, false)]
    [InlineData(-1, 500, false)]
    public void AnchorMustLieOnTheScreen(int left, int bottom, bool onScreen)
    {
        Assert.Equal(onScreen, WindowSizing.IsAnchorOnScreen(left, bottom, 0, 0, 1920, 1080));
    }
}

public class CursorModesTests
{
    /// <summary>
    /// No stored mode follows the animation setting; a stored Animate falls back to Show when
    /// animation is off, and Hide is kept either way.
    /// </summary>
    [Theory]
    [InlineData(null, true, CursorMode.Animate)]
    [InlineData(null, false, CursorMode.Show)]
    [InlineData(CursorMode.Animate, false, CursorMode.Show)]
    [InlineData(CursorMode.Hide, false, CursorMode.Hide)]
    [InlineData(CursorMode.Hide, true, CursorMode.Hide)]
    public void ResolveFallsBackWhenAnimationIsOff(CursorMode? stored, bool animated, CursorMode expected)
    {
        Assert.Equal(expected, CursorModes.Resolve(stored, animated));
    }

    /// <summary>
    /// Tags match enum names case-sensitively or as numbers ("2" is Animate); anything else, null
    /// included, gives Show.
    /// </summary>
    [Theory]
    [InlineData("Hide", CursorMode.Hide)]
    [InlineData("2", CursorMode.Animate)]
    [InlineData("hide", CursorMode.Show)]
    [InlineData(null, CursorMode.Show)]
    public void FromTagParsesTheSettingsTags(string? tag, CursorMode expected)
    {
        Assert.Equal(expected, CursorModes.FromTag(tag));
    }

    [Fact]
    public void ApiStringsAreLowerCaseAndUnknownHides()
    {
        // Names are lower case, and a value outside the enum maps to "hide".
        Assert.Equal("animate", CursorMode.Animate.ToApiString());
        Assert.Equal("hide", ((CursorMode)42).ToApiString());
    }
}

public class MelriliaApiExceptionTests
{
    [Fact]
    public void ObjectBodyGivesErrorAndDescription()
    {
        // A 403 whose description is "viewer" counts as a viewer refusal; a null reason phrase
        // shows as empty parentheses in the message.
        var ex = MelriliaApiException.FromResponse(HttpStatusCode.Forbidden, null, "/p", """{"error":"forbidden","description":"viewer"}""");

        Assert.Equal(("forbidden", "viewer"), (ex.Error, ex.Description));
        Assert.True(ex.IsViewerRefusal);
        Assert.Contains("403 ()", ex.Message);
    }

    /// <summary>
    /// Arrays, HTML, fields of the wrong JSON type and blank bodies all leave Error and Description
    /// null.
    /// </summary>
    [Theory]
    [InlineData("""["viewer"]""")]
    [InlineData("<html>oops</html>")]
    [InlineData("""{"error":1,"description":null}""")]
    [InlineData(" ")]
    public void OtherBodiesCarryNoFields(string body)
    {
        var ex = MelriliaApiException.FromResponse(HttpStatusCode.Forbidden, "Forbidden", "/p", body);

        Assert.Null(ex.Error);
        Assert.Null(ex.Description);
        Assert.False(ex.IsViewerRefusal);
    }

    [Fact]
    public void ViewerRefusalNeedsA403()
    {
        // The same "viewer" description under 409 is not a refusal.
        var ex = MelriliaApiException.FromResponse(HttpStatusCode.Conflict, "Conflict", "/p", """{"description":"viewer"}""");

        Assert.False(ex.IsViewerRefusal);
    }
}

public class RoleRequestStatesTests
{
    [Theory]
    [InlineData("pending", RoleRequestState.Pending)]
    [InlineData("approved", RoleRequestState.Approved)]
    [InlineData("dismissed", RoleRequestState.Dismissed)]
    [InlineData("weird", RoleRequestState.Unknown)]
    [InlineData(null, RoleRequestState.Unknown)]
    public void StatusMapsToState(string? status, RoleRequestState expected)
    {
        // Lower-case status strings map to their states; any other value, or null, is Unknown.
        Assert.Equal(expected, RoleRequestStates.From(new RoleRequestInfo { Status = status }));
    }

    [Fact]
    public void NoRequestIsNone()
    {
        // No request at all gives None, which is kept apart from Unknown.
        Assert.Equal(RoleRequestState.None, RoleRequestStates.From(null));
    }
}

public class FeatureFlagsServiceTests
{
    /// <summary>
    /// The user id "u1" is what the flag request sends as "key".
    /// </summary>
    private static readonly UserInfo User = new("u1", "a@b.c", "A", null, "o1");

    /// <summary>
    /// A real API client over a fake handler lets the test see the body the service posts; NoToken
    /// supplies no token.
    /// </summary>
    private static FeatureFlagsService Create(Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        // The last argument "7" is the build number that the request sends as winAppBuildNumber.
        var config = new MelriliaConfig("test", "http://flags.test", "http://flags.test/api/desktop/flags", "token", "7");
        var client = new MelriliaApiClient(new HttpClient(new Handler(answer)), config, new NoToken(), NullLogger<MelriliaApiClient>.Instance);
        return new FeatureFlagsService(client, config, NullLogger<FeatureFlagsService>.Instance);
    }

    [Fact]
    public async Task FlagsComeFromTheServiceAndFallBackToDefaults()
    {
        string? sent = null;
        var flags = Create(request =>
        {
            // Keeps the request body so the asserts below can check what was sent.
            sent = request.Content!.ReadAsStringAsync().Result;
            return Json("""{"winMultiClip":false,"winPausing":"yes"}""");
        });
        var updated = 0;
        flags.FlagsUpdated += (_, _) => updated++;

        // Before any load, MultiClipEnabled reads its default, true.
        Assert.True(flags.MultiClipEnabled);    // before load: default

        await flags.UpdateForUserAsync(User);

        // One successful update raises FlagsUpdated exactly once.
        Assert.Equal(1, updated);
        Assert.Contains("\"winAppBuildNumber\":\"7\"", sent);
        Assert.Contains("\"key\":\"u1\"", sent);
        Assert.False(flags.MultiClipEnabled);   // from the service
        Assert.True(flags.PausingEnabled);      // wrong type: default
        Assert.False(flags.AnimatedCursorEnabled); // missing: default
    }

    [Fact]
    public async Task FailedFetchKeepsTheFlagsAlreadyLoaded()
    {
        var fail = false;
        // The first update succeeds; once fail is set, the handler answers 500.
        var flags = Create(_ => fail ? new HttpResponseMessage(HttpStatusCode.InternalServerError) : Json("""{"winMultiClip":false}"""));
        await flags.UpdateForUserAsync(User);
        fail = true;

        await flags.UpdateForUserAsync(User);

        // The 500 leaves the loaded winMultiClip false in place instead of going back to the
        // default.
        Assert.False(flags.MultiClipEnabled);
    }

    private static HttpResponseMessage Json(string body) =>
        new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Answers synchronously with whatever the test's function returns for the request.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request));
    }

    private sealed class NoToken : ITokenStorage
    {
        public bool HasToken => false;
        public string? GetToken() => null;
        public void SetToken(string token) { }
        public void RemoveToken() { }
    }
}

public class MelriliaConfigTests
{
    [Fact]
    public void EnvironmentPicksTheProfileAndOverridesTheUrls()
    {
        // The names array is reused to hold the previous values, which the finally block puts back
        // so other tests see an unchanged environment.
        string?[] saved = ["MELRILIA_ENV", "MELRILIA_ROOT_URL", "MELRILIA_FLAGS_URL"];
        saved = saved.Select(Environment.GetEnvironmentVariable).ToArray();
        try
        {
            Environment.SetEnvironmentVariable("MELRILIA_ENV", "staging");
            // The trailing slash is expected to be trimmed, and with MELRILIA_FLAGS_URL unset the
            // flags URL is built from the root plus "/api/desktop/flags".
            Environment.SetEnvironmentVariable("MELRILIA_ROOT_URL", "http://127.0.0.1:5080/");
            Environment.SetEnvironmentVariable("MELRILIA_FLAGS_URL", null);
            var staging = MelriliaConfig.FromEnvironment();

            Environment.SetEnvironmentVariable("MELRILIA_ENV", null);
            Environment.SetEnvironmentVariable("MELRILIA_ROOT_URL", null);
            // With no environment name set the profile is production, and a flags URL override
            // applies even without a root override.
            Environment.SetEnvironmentVariable("MELRILIA_FLAGS_URL", "http://127.0.0.1:9/flags");
            var production = MelriliaConfig.FromEnvironment();

            Assert.Equal(("staging", "http://127.0.0.1:5080", "http://127.0.0.1:5080/api/desktop/flags"),
                (staging.Environment, staging.RootUrl, staging.FeatureFlagsUrl));
            Assert.Equal("production", production.Environment);
            Assert.Equal("http://127.0.0.1:9/flags", production.FeatureFlagsUrl);
            // Each environment keeps its token under its own key name.
            Assert.NotEqual(staging.TokenKeyName, production.TokenKeyName);
            // Production's root URL is its own default, not the local address set for staging.
            Assert.DoesNotContain("127.0.0.1", production.RootUrl);
        }
        finally
        {
            Environment.SetEnvironmentVariable("MELRILIA_ENV", saved[0]);
            Environment.SetEnvironmentVariable("MELRILIA_ROOT_URL", saved[1]);
            Environment.SetEnvironmentVariable("MELRILIA_FLAGS_URL", saved[2]);
        }
    }
}
