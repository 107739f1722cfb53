/*
 * Defines the JSON body that names the role a user is requesting.
 */
using System.Text.Json.Serialization;

namespace Melrilia.Core.Models;

public sealed class CreateRoleRequestRequest
{
    [JsonPropertyName("requestedRole")]
    public required string RequestedRole { get; init; }
}
