using System.Text.Json.Serialization;

namespace Melrilia.Core.Models;

/// <summary>
/// The signed-in user as the API returns it; OrgId is the workspace the session is in.
/// </summary>
public sealed record UserInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("avatarUrl")] string? AvatarUrl,
    [property: JsonPropertyName("orgId")] string? OrgId);

/// <summary>A workspace the user belongs to.</summary>
public sealed record OrgInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("displayName")] string DisplayName);
