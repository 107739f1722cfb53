/*
 * Builds the token storage, API client, feature flags, auth and role-request services as the app
 * joins them, and exercises sign-in, session restore, session patching, role requests and
 * workspace switching against the fixture's HTTP service. Join gives every service in a set one
 * token storage, so a token stored by sign-in is the token the API client sends. SignedInAsync
 * adds a sign-in with a fixture-issued token for tests that start authenticated.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Melrilia.Core.Api;
using Melrilia.Core.Configuration;
using Melrilia.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace Melrilia.Tests;

/// <summary>The app's service classes, joined as App.xaml.cs joins them, against the stand-in service.</summary>
public class ServiceTests : IClassFixture<StubServerFixture>
{
    private readonly StubServerFixture _server;

    public ServiceTests(StubServerFixture server) => _server = server;

    /// <summary>
    /// Keeps the services of one set together so a test can act through one service and check
    /// another.
    /// </summary>
    private sealed record Joined(MelriliaApiClient Api, MemoryTokenStorage Tokens, FeatureFlagsService Flags, AuthService Auth, RoleRequestClient Roles);

    private static Joined Join(MelriliaConfig config)
    {
        var tokens = new MemoryTokenStorage();
        var api = new MelriliaApiClient(new HttpClient(), config, tokens, NullLogger<MelriliaApiClient>.Instance);
        var flags = new FeatureFlagsService(api, config, NullLogger<FeatureFlagsService>.Instance);
        var auth = new AuthService(api, tokens, config, flags, NullLogger<AuthService>.Instance);
        return new Joined(api, tokens, flags, auth, new RoleRequestClient(api, NullLogger<RoleRequestClient>.Instance));
    }

    private async Task<Joined> SignedInAsync(string email, string role = "creator", string? workspace = null)
    {
        var joined = Join(_server.CreateConfig());
        await joined.Auth.SignInAsync(await _server.GetTokenAsync(email, role, workspace));
        return joined;
    }

    [Fact]
    public async Task SignInWithIssuedTokenLoadsUserOrgsAndFlags()
    {
        // The flag is set on the service before sign-in, so enabling it locally shows that sign-in
        // loads the flags.
        await _server.SetFlagAsync("winAnimatedCursor", true);
        var token = await _server.GetTokenAsync("ann@example.com");
        var joined = Join(_server.CreateConfig());
        // Taken before sign-in to show that signing in moves the session to a new generation.
        var generation = joined.Auth.SessionGeneration;

        await joined.Auth.SignInAsync(token);

        Assert.True(joined.Auth.IsAuthenticated);
        Assert.Equal("ann@example.com", joined.Auth.CurrentUser!.Email);
        // The user belongs to one org only, and it is the user's current org.
        Assert.Equal(joined.Auth.CurrentUser.OrgId, Assert.Single(joined.Auth.Orgs!).Id);
        Assert.Equal(token, joined.Auth.Token);
        Assert.NotEqual(generation, joined.Auth.SessionGeneration);
        Assert.True(joined.Flags.AnimatedCursorEnabled);
    }

    /// <summary>
    /// An issued token restores the session and stays stored. A token the service never issued is
    /// refused and removed. An unreachable service restores nothing but keeps the token for a later
    /// try.
    /// </summary>
    [Theory]
    [InlineData("issued", true, true)]
    [InlineData("refused", false, false)]
    [InlineData("unreachable", false, true)]
    public async Task RestoreKeepsTheTokenUnlessTheServiceRefusesIt(string kind, bool restored, bool tokenKept)
    {
        var config = _server.CreateConfig();
        if (kind == "unreachable")
        {
            // A port that was just free, so nothing answers there.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port; stopping the listener frees it again, so
            // requests to it find nothing listening.
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            config = new MelriliaConfig("test", $"http://127.0.0.1:{port}", $"http://127.0.0.1:{port}/api/desktop/flags", "token-test", "1");
        }

        var joined = Join(config);
        // A token the service never issued, so the service refuses it.
        var token = kind == "refused" ? "never-issued" : await _server.GetTokenAsync("restore@example.com");
        joined.Tokens.SetToken(token);

        Assert.Equal(restored, await joined.Auth.TryRestoreSessionAsync());
        Assert.Equal(restored, joined.Auth.IsAuthenticated);
        Assert.Equal(tokenKept ? token : null, joined.Tokens.GetToken());
    }

    [Fact]
    public async Task QuickModePatchRoundTrips()
    {
        var joined = await SignedInAsync("quick@example.com");
        // Null until the user has set quick mode. The patch response and a fresh GET both show the
        // new value, and patching back to false is reflected too.
        Assert.Null((await joined.Api.GetSessionAsync()).QuickModeEnabled);

        Assert.True((await joined.Api.PatchSessionAsync(true)).QuickModeEnabled);
        Assert.True((await joined.Api.GetSessionAsync()).QuickModeEnabled);
        Assert.False((await joined.Api.PatchSessionAsync(false)).QuickModeEnabled);
    }

    [Fact]
    public async Task RoleRequestIsSentOnceThenAlreadyPending()
    {
        var joined = await SignedInAsync("viewer-role@example.com", "viewer");
        Assert.Equal(RoleRequestState.None, await joined.Roles.GetStateAsync("creator"));

        // The first request is sent and leaves the role Pending; asking again reports
        // AlreadyPending instead of sending a second request.
        Assert.Equal(RoleRequestResult.Sent, await joined.Roles.RequestAsync("creator"));
        Assert.Equal(RoleRequestState.Pending, await joined.Roles.GetStateAsync("creator"));
        Assert.Equal(RoleRequestResult.AlreadyPending, await joined.Roles.RequestAsync("creator"));
    }

    [Fact]
    public async Task ViewerCannotCreateARecording()
    {
        var joined = await SignedInAsync("viewer-rec@example.com", "viewer");

        var ex = await Assert.ThrowsAsync<MelriliaApiException>(() => joined.Api.CreateRecordingAsync(null, null));
        // The service's refusal surfaces as an exception that the client marks as a viewer
        // refusal.
        Assert.True(ex.IsViewerRefusal);
    }

    [Fact]
    public async Task SwitchPageLinkSignsInToTheOtherWorkspace()
    {
        // Signing in with a workspace name gives a user in two orgs; the predicate picks the one
        // that isn't current.
        var joined = await SignedInAsync("switch@example.com", workspace: "Switch team");
        var other = Assert.Single(joined.Auth.Orgs!, o => o.Id != joined.Auth.CurrentUser!.OrgId);

        // The fixture's client keeps the login page's cookie, as the browser does.
        var page = await _server.Http.GetStringAsync(joined.Auth.GetSwitchWorkspaceUrl(other.Id));
        // The switch page carries a token for the other org, and signing in with it moves the
        // user's current org there.
        await joined.Auth.SignInAsync(StubServerFixture.TokenOnPage(page));

        Assert.Equal(other.Id, joined.Auth.CurrentUser!.OrgId);
    }
}
