using System.Net;
using Microsoft.Extensions.Logging;
using Melrilia.Core.Api;
using Melrilia.Core.Configuration;
using Melrilia.Core.Models;

namespace Melrilia.Core.Services;

/// <summary>
/// The signed-in session: the stored token, the user and workspaces it belongs to, and the web
/// pages (sign-in, sign-up, sign-out, workspace switch, dashboard) opened in the browser.
/// </summary>
public sealed class AuthService
{
    private readonly MelriliaApiClient _apiClient;
    private readonly ITokenStorage _tokenStorage;
    private readonly MelriliaConfig _config;
    private readonly FeatureFlagsService _featureFlags;
    private readonly ILogger<AuthService> _logger;
    private int _sessionGeneration;

    public AuthService(
        MelriliaApiClient apiClient,
        ITokenStorage tokenStorage,
        MelriliaConfig config,
        FeatureFlagsService featureFlags,
        ILogger<AuthService> logger)
    {
        _apiClient = apiClient;
        _tokenStorage = tokenStorage;
        _config = config;
        _featureFlags = featureFlags;
        _logger = logger;
    }

    public UserInfo? CurrentUser { get; private set; }

    public OrgInfo[]? Orgs { get; private set; }

    public string? Token => _tokenStorage.GetToken();

    public bool IsAuthenticated => CurrentUser is not null;

    /// <summary>
    /// Changes whenever the session does (sign-in, restore, sign-out), so work stamped with an
    /// older value can tell it belongs to another session.
    /// </summary>
    public int SessionGeneration => Volatile.Read(ref _sessionGeneration);

    public string LoginUrl => _config.RootUrl + "/desktop/login";

    public string SignupUrl => _config.RootUrl + "/desktop/signup";

    public string LogoutUrl => _config.RootUrl + "/desktop/logout";

    public string DashboardUrl => _config.RootUrl + "/videos";

    public string GetSwitchWorkspaceUrl(string orgId) =>
        _config.RootUrl + "/desktop/switch-workspace?orgId=" + Uri.EscapeDataString(orgId);

    /// <summary>The switch happens on the web page; the page hands the session back through an auth link.</summary>
    public Task<bool> SwitchWorkspaceAsync(string orgId) => ExternalBrowser.TryOpenAsync(GetSwitchWorkspaceUrl(orgId), _logger);

    public Task<bool> OpenLoginPageAsync() => ExternalBrowser.TryOpenAsync(LoginUrl, _logger);

    public Task<bool> OpenSignupPageAsync() => ExternalBrowser.TryOpenAsync(SignupUrl, _logger);

    /// <summary>
    /// Signs in with the token from an auth link. A token the service refuses is not kept (the
    /// previous one, if any, is put back) and the refusal is thrown.
    /// </summary>
    public async Task SignInAsync(string token)
    {
        var previous = _tokenStorage.GetToken();
        _tokenStorage.SetToken(token);
        try
        {
            await LoadSessionAsync();
        }
        catch (MelriliaApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            if (previous is null) _tokenStorage.RemoveToken();
            else _tokenStorage.SetToken(previous);
            throw;
        }
    }

    /// <summary>
    /// Loads the session from the stored token. A token the service refuses is removed; any other
    /// failure (e.g. offline) keeps it for the next start.
    /// </summary>
    public async Task<bool> TryRestoreSessionAsync()
    {
        if (_tokenStorage.GetToken() is null) return false;

        try
        {
            await LoadSessionAsync();
            return true;
        }
        catch (MelriliaApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            _logger.LogInformation("Stored token was refused; signing out");
            _tokenStorage.RemoveToken();
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not restore the session; keeping the stored token");
            return false;
        }
    }

    /// <summary>Forgets the session here, then opens the web sign-out; returns whether the browser opened.</summary>
    public async Task<bool> LogoutAsync()
    {
        _tokenStorage.RemoveToken();
        CurrentUser = null;
        Orgs = null;
        Interlocked.Increment(ref _sessionGeneration);
        return await ExternalBrowser.TryOpenAsync(LogoutUrl, _logger);
    }

    private async Task LoadSessionAsync()
    {
        var (user, orgs) = await _apiClient.GetMeAsync();
        CurrentUser = user;
        Orgs = orgs;
        Interlocked.Increment(ref _sessionGeneration);
        _logger.LogInformation("Signed in as {UserId} in org {OrgId} ({OrgCount} orgs)", user.Id, user.OrgId, orgs.Length);
        await _featureFlags.UpdateForUserAsync(user);
    }
}
