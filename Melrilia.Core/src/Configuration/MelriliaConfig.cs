using System.Reflection;

namespace Melrilia.Core.Configuration;

// ===================================================================
// MelriliaConfig — which Melrilia service the app talks to. MELRILIA_ENV
// picks a profile (production unless set); MELRILIA_ROOT_URL and
// MELRILIA_FLAGS_URL override its URLs.
// ===================================================================
public sealed class MelriliaConfig
{
    public MelriliaConfig(string environment, string rootUrl, string featureFlagsUrl, string tokenKeyName, string appBuildNumber)
    {
        Environment = environment;
        RootUrl = rootUrl;
        FeatureFlagsUrl = featureFlagsUrl;
        TokenKeyName = tokenKeyName;
        AppBuildNumber = appBuildNumber;
    }

    public string Environment { get; }

    /// <summary>Service root without a trailing slash, so paths are appended as "/…".</summary>
    public string RootUrl { get; }

    public string FeatureFlagsUrl { get; }

    /// <summary>File-name stem of the stored token; kept per profile so tokens never cross services.</summary>
    public string TokenKeyName { get; }

    public string AppBuildNumber { get; }

    public static MelriliaConfig FromEnvironment()
    {
        var environment = System.Environment.GetEnvironmentVariable("MELRILIA_ENV") is { Length: > 0 } env
            ? env.ToLowerInvariant()
            : "production";
        var (defaultRoot, tokenKeyName) = environment switch
        {
            "staging" => ("https://staging.melrilia.com", "token-staging"),
            _ => ("https://app.melrilia.com", "token"),
        };

        var rootUrl = (System.Environment.GetEnvironmentVariable("MELRILIA_ROOT_URL") is { Length: > 0 } root
            ? root
            : defaultRoot).TrimEnd('/');
        var flagsUrl = System.Environment.GetEnvironmentVariable("MELRILIA_FLAGS_URL") is { Length: > 0 } flags
            ? flags
            : rootUrl + "/api/desktop/flags";
        var version = (Assembly.GetEntryAssembly() ?? typeof(MelriliaConfig).Assembly).GetName().Version;

        return new MelriliaConfig(environment, rootUrl, flagsUrl, AppFlavor.InstanceName(tokenKeyName),
            (version?.Build ?? 0).ToString());
    }
}
