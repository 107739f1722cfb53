using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace Melrilia.Core.Api;

/// <summary>
/// An HTTP call into the Melrilia API that returned a non-success status. Carries the parsed error body (<see cref="Path"/>, <see cref="Error"/>,
/// <see cref="Description"/>) so callers can branch on it (e.g. a viewer refusal surfaces a read-only notice instead of an error).
/// </summary>
public sealed class MelriliaApiException : HttpRequestException
{
    /// <summary>
    /// Compared exactly and case-sensitively with the body's "description" field.
    /// </summary>
    public const string ViewerDescription = "viewer";
    public const string RequestAlreadyPendingDescription = "request_already_pending";

    /// <summary>
    /// Base message uses the numeric status and reason phrase; a null phrase from FromResponse
    /// arrives here as an empty string.
    /// </summary>
    public MelriliaApiException(HttpStatusCode statusCode, string reasonPhrase, string path, string? error, string? description)
        : base($"Response status code does not indicate success: {(int)statusCode} ({reasonPhrase}).", null, statusCode)
    {
        Path = path;
        Error = error;
        Description = description;
    }

    public string Path { get; }

    public string? Error { get; }

    public string? Description { get; }

    /// <summary>True when this is the API's "this viewer can't request that role" 403 (description "viewer").</summary>
    public bool IsViewerRefusal => StatusCode == HttpStatusCode.Forbidden && Description == ViewerDescription;

    /// <summary>
    /// Never throws on a bad body: blank, non-JSON or non-object bodies yield null Error and
    /// Description, so only the status code remains to branch on.
    /// </summary>
    public static MelriliaApiException FromResponse(HttpStatusCode statusCode, string? reasonPhrase, string path, string? body)
    {
        string? error = null;
        string? description = null;

        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(body);
                // A JSON array or scalar body parses fine but carries no fields, so it is skipped
                // rather than read.
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    error = ReadString(document.RootElement, "error");
                    description = ReadString(document.RootElement, "description");
                }
            }
            catch (JsonException)
            {
                // Not a JSON body — fall through with null error/description.
            }
        }

        return new MelriliaApiException(statusCode, reasonPhrase ?? string.Empty, path, error, description);
    }

    /// <summary>
    /// Returns null when the property is missing or not a string, so a numeric or object "error" is
    /// treated as absent.
    /// </summary>
    private static string? ReadString(JsonElement obj, string name)
    {
        return obj.TryGetProperty(name, out JsonElement property) && property.ValueKind == JsonValueKind.String ? property.GetString() : null;
    }
}
