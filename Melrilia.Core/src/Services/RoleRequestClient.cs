using System.Net;
using Microsoft.Extensions.Logging;
using Melrilia.Core.Api;

namespace Melrilia.Core.Services;

/// <summary>Outcome of sending a role request.</summary>
public enum RoleRequestResult
{
    Sent,
    /// <summary>
    /// Separate from Failed so a duplicate request can be reported without an error.
    /// </summary>
    AlreadyPending,
    Failed,
}

/// <summary>Request state for one role; <see cref="Unknown"/> when it couldn't be fetched or the viewer can't request it.</summary>
public enum RoleRequestState
{
    /// <summary>
    /// Unknown is the default, so an unfetched state reads as Unknown rather than None.
    /// </summary>
    Unknown,
    None,
    Pending,
    Approved,
    Dismissed,
}

/// <summary>Asks the service for a role (a viewer asking to become a creator) and reads where that request stands.</summary>
public sealed class RoleRequestClient
{
    private readonly MelriliaApiClient _apiClient;
    private readonly ILogger<RoleRequestClient> _logger;

    public RoleRequestClient(MelriliaApiClient apiClient, ILogger<RoleRequestClient> logger)
    {
        _apiClient = apiClient;
        _logger = logger;
    }

    public async Task<RoleRequestState> GetStateAsync(string role)
    {
        try
        {
            var response = await _apiClient.GetRoleRequestAsync(role);
            return RoleRequestStates.From(response.Request);
        }
        catch (MelriliaApiException ex) when (ex.IsViewerRefusal)
        {
            return RoleRequestState.Unknown;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the {Role} role request", role);
            return RoleRequestState.Unknown;
        }
    }

    public async Task<RoleRequestResult> RequestAsync(string role)
    {
        try
        {
            await _apiClient.CreateRoleRequestAsync(role);
            return RoleRequestResult.Sent;
        }
        catch (MelriliaApiException ex) when (ex.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.BadRequest
            && ex.Description == MelriliaApiException.RequestAlreadyPendingDescription)
        {
            return RoleRequestResult.AlreadyPending;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not request the {Role} role", role);
            return RoleRequestResult.Failed;
        }
    }
}
