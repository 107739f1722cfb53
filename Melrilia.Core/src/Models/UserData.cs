/*
 * Holds user data read from JSON. A null quick-mode value means the field was missing or null.
 */
using System.Text.Json.Serialization;

namespace Melrilia.Core.Models;

public sealed class UserData
{
    [JsonPropertyName("quickModeEnabled")]
    public bool? QuickModeEnabled { get; init; }
}
