using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Melrilia.Core.Configuration;
using Melrilia.Core.Services;
using Microsoft.AspNetCore.Builder;

namespace Melrilia.Tests;

/// <summary>
/// The stand-in Melrilia service (stubs/MelriliaApi) started in-process on a free 127.0.0.1 port,
/// for tests that drive the app's own service classes against it. State lasts for the fixture, so
/// tests use their own e-mail addresses.
/// </summary>
public sealed class StubServerFixture : IDisposable
{
    private readonly WebApplication _app;

    public StubServerFixture()
    {
        _app = MelriliaApi.Program.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        _app.StartAsync().GetAwaiter().GetResult();
        // Port 0 is replaced by the bound port once the server has started.
        BaseUrl = _app.Urls.First().TrimEnd('/');
        Http = new HttpClient { BaseAddress = new Uri(BaseUrl) };
    }

    /// <summary>Root of the running stand-in, e.g. "http://127.0.0.1:41234" (no trailing slash).</summary>
    public string BaseUrl { get; }

    /// <summary>A client without a token, for the stand-in's pages and its /stub control calls.</summary>
    public HttpClient Http { get; }

    /// <summary>The app's config pointed at the stand-in (flags at RootUrl + "/api/desktop/flags").</summary>
    public MelriliaConfig CreateConfig() =>
        new("test", BaseUrl, BaseUrl + "/api/desktop/flags", "token-test", "1");

    /// <summary>Signs in through the stand-in's login form and returns the token from its melrilia://auth link.</summary>
    public async Task<string> GetTokenAsync(string email, string role = "creator", string? workspace = null)
    {
        using var response = await Http.PostAsync("/desktop/login",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = email, ["role"] = role, ["workspace"] = workspace ?? "" }));
        response.EnsureSuccessStatusCode();
        return TokenOnPage(await response.Content.ReadAsStringAsync());
    }

    /// <summary>The token in a stand-in page's melrilia://auth link.</summary>
    public static string TokenOnPage(string page)
    {
        var match = Regex.Match(page, "melrilia://auth\\?token=([^\"<&]+)");
        return match.Success ? Uri.UnescapeDataString(match.Groups[1].Value) : throw new InvalidOperationException("No token on the page");
    }

    /// <summary>Sets a feature flag on the stand-in; value is sent as JSON.</summary>
    public async Task SetFlagAsync(string name, object value)
    {
        using var response = await Http.PutAsync("/stub/flags/" + Uri.EscapeDataString(name), JsonContent.Create(value));
        response.EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        Http.Dispose();
        _app.StopAsync().GetAwaiter().GetResult();
        _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}

/// <summary>Keeps the token in memory; the app's TokenStorage uses DPAPI, which is Windows-only.</summary>
public sealed class MemoryTokenStorage : ITokenStorage
{
    private string? _token;

    public bool HasToken => _token is not null;

    public string? GetToken() => _token;

    public void SetToken(string token) => _token = token;

    public void RemoveToken() => _token = null;
}
