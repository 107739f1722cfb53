using Melrilia.Core.Configuration;

namespace Melrilia.Core;

/// <summary>Web links into the Melrilia dashboard.</summary>
public static class MelriliaDeepLink
{
    /// <summary>
    /// The dashboard, pointing at the recording session when one is given. Without a dashboard URL
    /// (no auth service) the configured service's dashboard is used, so the browser always gets an
    /// absolute address.
    /// </summary>
    public static string ForSession(string? dashboardUrl, string? sessionId)
    {
        var dashboard = string.IsNullOrEmpty(dashboardUrl)
            ? MelriliaConfig.FromEnvironment().RootUrl + "/videos"
            : dashboardUrl;
        if (string.IsNullOrEmpty(sessionId)) return dashboard;

        return dashboard + (dashboard.Contains('?') ? "&" : "?") + "session=" + Uri.EscapeDataString(sessionId);
    }
}
