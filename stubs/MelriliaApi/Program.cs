// Stand-in for the Melrilia web service and its sign-in service (the real ones can't be had here):
// an in-memory ASP.NET Core minimal API answering the calls MelriliaApiClient makes, plus plain
// web pages. Its login page issues a token for any e-mail and shows the melrilia://auth link; an
// optional workspace name there adds the user to that shared workspace. /account shows the user.
// PUT /stub/flags/{name} (JSON value) sets a feature flag so a run or a test can change them;
// POST /stub/role-requests/approve ({"email", "role"}) approves a pending role request.
// Run: dotnet run --project stubs/MelriliaApi -- --urls http://127.0.0.1:5080
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace MelriliaApi;

public static class Program
{
    private const string WebCookie = "melrilia_web";

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Builds the server without starting it, so a test can start it in-process
    /// (<c>--urls http://127.0.0.1:0</c>) and read the bound address from <c>Urls</c> after start.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<Store>();
        var app = builder.Build();

        var api = app.MapGroup("/api/desktop");
        api.MapGet("/me", (HttpContext ctx, Store store) => Api(ctx, store, user =>
            Task.FromResult(Results.Json(new { user = UserJson(user), orgs = store.OrgsOf(user).Select(o => new { id = o.Id, displayName = o.DisplayName }) }))));

        api.MapGet("/session", (HttpContext ctx, Store store) => Api(ctx, store, user =>
            Task.FromResult(Results.Json(new { quickModeEnabled = user.QuickModeEnabled }))));
        api.MapPatch("/session", (HttpContext ctx, Store store) => Api(ctx, store, async user =>
        {
            var body = await ReadJsonAsync(ctx.Request);
            if (body is not { } b || !b.TryGetProperty("quickModeEnabled", out var quick) || quick.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return Error(400, "bad_request", "quickModeEnabled");
            user.QuickModeEnabled = quick.GetBoolean();
            return Results.Json(new { quickModeEnabled = user.QuickModeEnabled });
        }));

        api.MapPost("/flags", (HttpContext ctx, Store store) => Api(ctx, store, async user =>
        {
            var body = await ReadJsonAsync(ctx.Request);
            // The flag service is asked for one user; a request without its key is malformed.
            if (body is not { } b || !b.TryGetProperty("user", out var u) || u.ValueKind != JsonValueKind.Object
                || !u.TryGetProperty("key", out var key) || key.ValueKind != JsonValueKind.String)
                return Error(400, "bad_request", "user.key");
            return Results.Json(store.Flags());
        }));

        api.MapGet("/role-request", (HttpContext ctx, Store store) => Api(ctx, store, user =>
        {
            var role = ctx.Request.Query["role"].ToString();
            if (role.Length == 0) return Task.FromResult(Error(400, "bad_request", "role"));
            return Task.FromResult(Results.Json(new { request = RoleRequestJson(store.GetRoleRequest(user, role)) }));
        }));
        api.MapPost("/role-request", (HttpContext ctx, Store store) => Api(ctx, store, async user =>
        {
            var body = await ReadJsonAsync(ctx.Request);
            if (body is not { } b || !b.TryGetProperty("requestedRole", out var role) || role.ValueKind != JsonValueKind.String)
                return Error(400, "bad_request", "requestedRole");
            return Results.Json(new { request = RoleRequestJson(store.CreateRoleRequest(user, role.GetString()!)) });
        }));

        api.MapPost("/recordings", (HttpContext ctx, Store store) => Api(ctx, store, async user =>
        {
            var body = await ReadJsonAsync(ctx.Request);
            var recording = store.CreateRecording(user, OptionalString(body, "storyId"), OptionalString(body, "replaceClipId"));
            return Results.Json(new { id = recording.Id, storyId = recording.StoryId });
        }));
        api.MapPut("/recordings/{id}/files/{name}", (HttpContext ctx, Store store, string id, string name) => Api(ctx, store, async user =>
        {
            using var buffer = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(buffer);
            store.AddFile(user, id, name, buffer.ToArray());
            return Results.NoContent();
        }));
        api.MapPost("/recordings/{id}/complete", (HttpContext ctx, Store store, string id) => Api(ctx, store, user =>
            Task.FromResult(Results.Json(StoryJson(store.Complete(user, id))))));
        api.MapDelete("/recordings/{id}", (HttpContext ctx, Store store, string id) => Api(ctx, store, user =>
        {
            store.DeleteRecording(user, id);
            return Task.FromResult(Results.NoContent());
        }));

        app.MapPut("/stub/flags/{name}", async (HttpContext ctx, Store store, string name) =>
        {
            if (await ReadJsonAsync(ctx.Request) is not { } value) return Error(400, "bad_request", "value");
            store.SetFlag(name, value);
            return Results.NoContent();
        });

        // Stands in for an admin approving the request on the web.
        app.MapPost("/stub/role-requests/approve", async (HttpContext ctx, Store store) =>
        {
            var body = await ReadJsonAsync(ctx.Request);
            if (OptionalString(body, "email") is not { } email || OptionalString(body, "role") is not { } role)
                return Error(400, "bad_request", "email, role");
            return store.ApproveRoleRequest(email, role) is null ? Error(404, "not_found", "pending_request") : Results.NoContent();
        });

        // Web pages. The browser is known by the cookie the login page sets.
        foreach (var path in new[] { "/desktop/login", "/desktop/signup" })
        {
            app.MapGet(path, () => LoginPage(path, null));
            app.MapPost(path, async (HttpContext ctx, Store store) =>
            {
                var form = await ctx.Request.ReadFormAsync();
                var email = form["email"].ToString().Trim();
                var role = form["role"].ToString() is { Length: > 0 } r ? r : Store.Creator;
                if (!email.Contains('@')) return LoginPage(path, "Enter an e-mail address.");
                if (role is not (Store.Creator or Store.Viewer)) return LoginPage(path, "Unknown role.");

                var (user, token) = store.IssueToken(email, role, form["workspace"].ToString().Trim());
                ctx.Response.Cookies.Append(WebCookie, token, new CookieOptions { HttpOnly = true });
                return AppLinkPage($"Signed in as {user.Email} ({user.Role})", token);
            });
        }

        app.MapGet("/desktop/logout", (HttpContext ctx, Store store) =>
        {
            if (ctx.Request.Cookies[WebCookie] is { } token) store.RevokeToken(token);
            ctx.Response.Cookies.Delete(WebCookie);
            return Page("Signed out", "<p>You are signed out of Melrilia.</p>");
        });

        app.MapGet("/desktop/switch-workspace", (HttpContext ctx, Store store, string? orgId) =>
        {
            if (WebUser(ctx, store) is not { } user) return SignInFirst();
            if (orgId is null || store.SwitchOrg(user, orgId) is not { } org)
                return Page("Workspace not found", "<p>You are not a member of that workspace.</p>", 404);
            // The app learns the new workspace by signing in again with the browser's token.
            return AppLinkPage($"Switched to {org.DisplayName}", ctx.Request.Cookies[WebCookie]!);
        });

        app.MapGet("/account", (HttpContext ctx, Store store) =>
        {
            if (WebUser(ctx, store) is not { } user) return SignInFirst();
            var orgs = string.Concat(store.OrgsOf(user).Select(o =>
                $"<li>{Enc(o.DisplayName)}{(o.Id == user.CurrentOrgId ? " (current)" : "")}</li>"));
            return Page("Account", $"<p>E-mail: {Enc(user.Email)}</p><p>Role: {Enc(user.Role)}</p><h2>Workspaces</h2><ul>{orgs}</ul>");
        });

        app.MapGet("/videos", (HttpContext ctx, Store store, string? session) =>
        {
            if (WebUser(ctx, store) is not { } user) return SignInFirst();
            var items = string.Concat(store.StoriesOf(user).Select(s =>
                $"<li><a href=\"/video/{Enc(s.Id)}/view\">{Enc(s.Title)}</a> ({s.Scenes.Count} clips)</li>"));
            var note = session is null ? "" : $"<p>Recording session {Enc(session)}</p>";
            return Page("Your videos", $"{note}<ul>{items}</ul>");
        });

        app.MapGet("/video/{id}/view", (Store store, string id) => StoryPage(store, id, "Watch"));
        app.MapGet("/video/{id}/edit", (Store store, string id) => StoryPage(store, id, "Edit"));

        return app;
    }

    /// <summary>Runs an API call for the bearer token's user: 401 without one, refusals as JSON errors.</summary>
    private static async Task<IResult> Api(HttpContext ctx, Store store, Func<StubUser, Task<IResult>> answer)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : null;
        if (store.UserForToken(token) is not { } user) return Error(401, "unauthorized", "token");
        try
        {
            return await answer(user);
        }
        catch (StubRefusal refusal)
        {
            return Error(refusal.Status, refusal.Error, refusal.Description);
        }
    }

    private static IResult Error(int status, string error, string description) =>
        Results.Json(new { error, description }, statusCode: status);

    private static async Task<JsonElement?> ReadJsonAsync(HttpRequest request)
    {
        try
        {
            using var document = await JsonDocument.ParseAsync(request.Body);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? OptionalString(JsonElement? body, string name) =>
        body is { ValueKind: JsonValueKind.Object } b && b.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static object UserJson(StubUser user) =>
        new { id = user.Id, email = user.Email, name = user.Name, avatarUrl = (string?)null, orgId = user.CurrentOrgId };

    private static object? RoleRequestJson(StubRoleRequest? request) =>
        request is null ? null : new { status = request.Status, requestedRole = request.RequestedRole, createdAt = request.CreatedAt };

    private static object StoryJson(StubStory story) =>
        new { id = story.Id, title = story.Title, sceneIds = story.Scenes.Select(s => s.Id).ToArray(), duration = story.Duration };

    private static StubUser? WebUser(HttpContext ctx, Store store) => store.UserForToken(ctx.Request.Cookies[WebCookie]);

    private static string Enc(string text) => WebUtility.HtmlEncode(text);

    private static IResult Page(string title, string body, int status = 200) =>
        Results.Content($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{Enc(title)} - Melrilia</title></head>" +
            $"<body><h1>{Enc(title)}</h1>{body}</body></html>", "text/html; charset=utf-8", null, status);

    private static IResult LoginPage(string path, string? problem) =>
        Page(path.EndsWith("signup", StringComparison.Ordinal) ? "Sign up" : "Sign in",
            (problem is null ? "" : $"<p>{Enc(problem)}</p>") +
            $"<form method=\"post\" action=\"{path}\"><label>E-mail <input name=\"email\" type=\"email\" required></label> " +
            "<label>Role <select name=\"role\"><option>creator</option><option>viewer</option></select></label> " +
            "<label>Workspace (optional) <input name=\"workspace\"></label> " +
            "<button type=\"submit\">Continue</button></form>",
            problem is null ? 200 : 400);

    private static IResult AppLinkPage(string title, string token)
    {
        var link = "melrilia://auth?token=" + Uri.EscapeDataString(token);
        return Page(title, $"<p><a id=\"app-link\" href=\"{Enc(link)}\">Open Melrilia</a></p><p><code>{Enc(link)}</code></p>");
    }

    private static IResult SignInFirst() =>
        Page("Sign in first", "<p><a href=\"/desktop/login\">Sign in</a> to continue.</p>", 401);

    private static IResult StoryPage(Store store, string id, string verb)
    {
        if (store.GetStory(id) is not { } story) return Page("Video not found", "", 404);
        var seconds = story.Duration is { } ms ? $"{ms / 1000:0.#} s" : "unknown length";
        return Page($"{verb}: {story.Title}", $"<p>{story.Scenes.Count} clips, {seconds}</p>");
    }
}
