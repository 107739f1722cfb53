/*
 * JSON body that sets a session's quick-mode flag, which must always be given.
 */
using System.Text.Json.Serialization;

namespace Melrilia.Core.Models;

public sealed class PatchSessionRequest
{
    [JsonPropertyName("quickModeEnabled")]
    public required bool QuickModeEnabled { get; init; }
}
