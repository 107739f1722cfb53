/*
 * Maps a role request's status text to a state: known statuses directly, Unknown for other or null
 * status, None when there is no request.
 */
using Melrilia.Core.Models;

namespace Melrilia.Core.Services;

public static class RoleRequestStates
{
    public static RoleRequestState From(RoleRequestInfo? request) => request?.Status switch
    {
        "pending" => RoleRequestState.Pending,
        "approved" => RoleRequestState.Approved,
        "dismissed" => RoleRequestState.Dismissed,
        _ when request is not null => RoleRequestState.Unknown,
        _ => RoleRequestState.None
    };
}
