/*
 * Models the JSON reply to a role request. Each field is nullable, so a missing value deserializes
 * to null.
 */
using System.Text.Json.Serialization;

namespace Melrilia.Core.Models;

public sealed class RoleRequestResponse
{
    [JsonPropertyName("request")]
    public RoleRequestInfo? Request { get; init; }
}

public sealed class RoleRequestInfo
{
    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("requestedRole")]
    public string? RequestedRole { get; init; }

    /// <summary>
    /// Kept as the raw string; no date parsing happens here.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public string? CreatedAt { get; init; }
}
