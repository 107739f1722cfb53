// Stand-in for the Melrilia web service (and its sign-in service): the in-memory state behind the
// endpoints in Program.cs. Users, orgs (personal, and shared ones by name), tokens, flags, role
// requests, recordings with their files and stories live here for the life of the process; every
// answer is computed from them.
using System.Security.Cryptography;
using System.Text.Json;

namespace MelriliaApi;

public sealed class StubUser
{
    public required string Id { get; init; }
    public required string Email { get; init; }
    public required string Name { get; init; }
    public required string Role { get; set; }
    public List<string> OrgIds { get; } = [];
    public required string CurrentOrgId { get; set; }
    public bool? QuickModeEnabled { get; set; }
}

public sealed record StubOrg(string Id, string DisplayName);

public sealed record StubRoleRequest(string Status, string RequestedRole, string CreatedAt);

public sealed class StubRecording
{
    public required string Id { get; init; }
    public required string UserId { get; init; }
    public string? StoryId { get; init; }
    public string? ReplaceClipId { get; init; }
    public Dictionary<string, byte[]> Files { get; } = new(StringComparer.Ordinal);
    public bool Completed { get; set; }
}

public sealed class StubStory
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string OrgId { get; init; }
    /// <summary>Scene (clip) ids in order with each clip's duration in ms, null when no track told it.</summary>
    public List<(string Id, double? Duration)> Scenes { get; } = [];

    public double? Duration => Scenes.Any(s => s.Duration is not null) ? Scenes.Sum(s => s.Duration ?? 0) : null;
}

/// <summary>A refusal the endpoint turns into a JSON error body with this status.</summary>
public sealed class StubRefusal(int status, string error, string description) : Exception(description)
{
    public int Status { get; } = status;
    public string Error { get; } = error;
    public string Description { get; } = description;
}

public sealed class Store
{
    public const string Creator = "creator";
    public const string Viewer = "viewer";

    // One lock for everything: the stand-in serves a handful of calls at a time.
    private readonly object _gate = new();
    private readonly Dictionary<string, StubUser> _users = new(StringComparer.Ordinal);
    private readonly Dictionary<string, StubOrg> _orgs = new(StringComparer.Ordinal);
    // Shared workspaces by name, kept apart from personal orgs so naming one never joins someone's own.
    private readonly Dictionary<string, string> _workspaces = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _tokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, JsonElement> _flags = new(StringComparer.Ordinal);
    private readonly Dictionary<(string UserId, string Role), StubRoleRequest> _roleRequests = new();
    private readonly Dictionary<string, StubRecording> _recordings = new(StringComparer.Ordinal);
    private readonly Dictionary<string, StubStory> _stories = new(StringComparer.Ordinal);
    private int _nextId;

    private string NewId(string prefix) => $"{prefix}{Interlocked.Increment(ref _nextId)}";

    /// <summary>
    /// Signs in (or up) the e-mail with the role: the user and a personal org are created on first use.
    /// A workspace name makes the user a member of that shared workspace, created when first named.
    /// </summary>
    public (StubUser User, string Token) IssueToken(string email, string role, string? workspace = null)
    {
        lock (_gate)
        {
            var user = _users.Values.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
            if (user is null)
            {
                var name = email.Split('@')[0];
                var org = new StubOrg(NewId("org_"), $"{name}'s workspace");
                _orgs[org.Id] = org;
                user = new StubUser { Id = NewId("user_"), Email = email, Name = name, Role = role, CurrentOrgId = org.Id };
                user.OrgIds.Add(org.Id);
                _users[user.Id] = user;
            }

            user.Role = role;
            if (workspace is { Length: > 0 })
            {
                if (!_workspaces.TryGetValue(workspace, out var orgId))
                {
                    var org = new StubOrg(NewId("org_"), workspace);
                    _orgs[org.Id] = org;
                    _workspaces[workspace] = orgId = org.Id;
                }
                if (!user.OrgIds.Contains(orgId)) user.OrgIds.Add(orgId);
            }

            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
            _tokens[token] = user.Id;
            return (user, token);
        }
    }

    public StubUser? UserForToken(string? token)
    {
        lock (_gate)
        {
            return token is not null && _tokens.TryGetValue(token, out var id) ? _users[id] : null;
        }
    }

    public void RevokeToken(string token)
    {
        lock (_gate) _tokens.Remove(token);
    }

    public StubOrg[] OrgsOf(StubUser user)
    {
        lock (_gate) return user.OrgIds.Select(id => _orgs[id]).ToArray();
    }

    public StubOrg? SwitchOrg(StubUser user, string orgId)
    {
        lock (_gate)
        {
            if (!user.OrgIds.Contains(orgId)) return null;
            user.CurrentOrgId = orgId;
            return _orgs[orgId];
        }
    }

    public void SetFlag(string name, JsonElement value)
    {
        lock (_gate) _flags[name] = value.Clone();
    }

    public Dictionary<string, JsonElement> Flags()
    {
        lock (_gate) return new Dictionary<string, JsonElement>(_flags);
    }

    /// <summary>A viewer may ask only for the creator role; anyone else asking for a role they don't hold may ask too.</summary>
    private static void CheckRequestable(StubUser user, string role)
    {
        if (user.Role == Viewer && role != Creator)
            throw new StubRefusal(403, "forbidden", "viewer");
    }

    public StubRoleRequest? GetRoleRequest(StubUser user, string role)
    {
        lock (_gate)
        {
            CheckRequestable(user, role);
            return _roleRequests.GetValueOrDefault((user.Id, role));
        }
    }

    public StubRoleRequest CreateRoleRequest(StubUser user, string role)
    {
        lock (_gate)
        {
            CheckRequestable(user, role);
            if (_roleRequests.TryGetValue((user.Id, role), out var existing) && existing.Status == "pending")
                throw new StubRefusal(409, "conflict", "request_already_pending");
            var request = new StubRoleRequest("pending", role, DateTimeOffset.UtcNow.ToString("O"));
            _roleRequests[(user.Id, role)] = request;
            return request;
        }
    }

    /// <summary>Approves the e-mail's pending request for the role and gives the user that role; null when there is none.</summary>
    public StubRoleRequest? ApproveRoleRequest(string email, string role)
    {
        lock (_gate)
        {
            var user = _users.Values.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
            if (user is null || !_roleRequests.TryGetValue((user.Id, role), out var request) || request.Status != "pending")
                return null;
            user.Role = role;
            return _roleRequests[(user.Id, role)] = request with { Status = "approved" };
        }
    }

    public StubRecording CreateRecording(StubUser user, string? storyId, string? replaceClipId)
    {
        lock (_gate)
        {
            if (user.Role == Viewer) throw new StubRefusal(403, "forbidden", "viewer");
            if (replaceClipId is not null && storyId is null) throw new StubRefusal(400, "bad_request", "replace_needs_story");
            if (storyId is not null)
            {
                var story = FindStory(storyId);
                if (replaceClipId is not null && !story.Scenes.Any(s => s.Id == replaceClipId))
                    throw new StubRefusal(404, "not_found", "clip");
            }

            var recording = new StubRecording { Id = NewId("rec_"), UserId = user.Id, StoryId = storyId, ReplaceClipId = replaceClipId };
            _recordings[recording.Id] = recording;
            return recording;
        }
    }

    public void AddFile(StubUser user, string recordingId, string name, byte[] content)
    {
        lock (_gate)
        {
            var recording = FindRecording(user, recordingId);
            if (recording.Completed) throw new StubRefusal(409, "conflict", "already_completed");
            recording.Files[name] = content;
        }
    }

    /// <summary>
    /// Puts the recording into its story as a clip: appended, in place of the clip it replaces, or
    /// as the first clip of a new story. A clip lasts as long as its longest track, since the tracks
    /// (screen, camera, microphone) run side by side.
    /// </summary>
    public StubStory Complete(StubUser user, string recordingId)
    {
        lock (_gate)
        {
            var recording = FindRecording(user, recordingId);
            if (recording.Completed) throw new StubRefusal(409, "conflict", "already_completed");

            var durations = recording.Files.Values.Select(TrackDuration).Where(d => d is not null).ToList();
            var clip = (recording.Id, durations.Count > 0 ? durations.Max() : null);

            StubStory story;
            if (recording.StoryId is null)
            {
                story = new StubStory { Id = NewId("story_"), Title = $"{user.Name}'s recording {DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm}", OrgId = user.CurrentOrgId };
                _stories[story.Id] = story;
                story.Scenes.Add(clip);
            }
            else
            {
                story = FindStory(recording.StoryId);
                if (recording.ReplaceClipId is null)
                {
                    story.Scenes.Add(clip);
                }
                else
                {
                    var index = story.Scenes.FindIndex(s => s.Id == recording.ReplaceClipId);
                    if (index < 0) throw new StubRefusal(409, "conflict", "clip");
                    story.Scenes[index] = clip;
                }
            }

            recording.Completed = true;
            return story;
        }
    }

    public void DeleteRecording(StubUser user, string recordingId)
    {
        lock (_gate)
        {
            FindRecording(user, recordingId);
            _recordings.Remove(recordingId);
        }
    }

    public StubStory? GetStory(string id)
    {
        lock (_gate) return _stories.GetValueOrDefault(id);
    }

    public StubStory[] StoriesOf(StubUser user)
    {
        lock (_gate) return _stories.Values.Where(s => s.OrgId == user.CurrentOrgId).ToArray();
    }

    private StubStory FindStory(string id) =>
        _stories.GetValueOrDefault(id) ?? throw new StubRefusal(404, "not_found", "story");

    private StubRecording FindRecording(StubUser user, string id) =>
        _recordings.TryGetValue(id, out var recording) && recording.UserId == user.Id
            ? recording
            : throw new StubRefusal(404, "not_found", "recording");

    /// <summary>A track file is a small JSON object; its "duration" (ms) counts when it is a number.</summary>
    private static double? TrackDuration(byte[] content)
    {
        try
        {
            using var document = JsonDocument.Parse(content);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("duration", out var duration)
                && duration.ValueKind == JsonValueKind.Number
                ? duration.GetDouble()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
