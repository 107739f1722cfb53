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
