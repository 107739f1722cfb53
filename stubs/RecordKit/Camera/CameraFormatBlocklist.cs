// Stand-in for RecordKit's camera format blocklist: counts silent or failed starts per camera and
// video subtype, blocks a subtype on its second strike (VideoFormatPicker then skips it for that
// camera) and can take the last verdict back. Kept in memory for the life of the process.
using Microsoft.Extensions.Logging;
using RecordKit.Internal;

namespace RecordKit.Sources.Internal;

/// <summary>What a format verdict did.</summary>
public enum FormatFailureOutcome
{
    /// <summary>The failure is not the format's (no format, frames flowed, access or in-use).</summary>
    NotBlamed,

    /// <summary>First strike against the format on this camera; still allowed.</summary>
    Suspected,

    /// <summary>The format failed again and is blocked for this camera.</summary>
    ConfirmedOut,

    /// <summary>The camera's MJPG failed again and is blocked, so an uncompressed format takes over.</summary>
    MandatoryMJPGBlocked,
}

public static class CameraFormatBlocklist
{
    private const int StrikesToBlock = 2;

    private static readonly object s_lock = new();
    private static readonly Dictionary<(string Camera, string Subtype), int> s_strikes = new();
    private static readonly HashSet<(string Camera, string Subtype)> s_blocked = new();
    // The subtype each camera's last verdict was about, for RevertSilentVerdict.
    private static readonly Dictionary<string, string> s_lastJudged = new();

    public static FormatFailureOutcome JudgeAndApply(ILogger logger, string cameraId, string? cameraName,
        string? subtype, long framesDelivered, uint hresult, string? message, string role)
    {
        if (subtype is null || framesDelivered > 0
            || CameraFailureCodes.IsAccessDenied(hresult, message) || CameraFailureCodes.IsInUse(hresult, message))
        {
            logger.LogInformation("[{Role}] Camera {Name}: failure 0x{Code:X8} not blamed on format {Subtype} ({Frames} frames)",
                role, cameraName, hresult, subtype, framesDelivered);
            return FormatFailureOutcome.NotBlamed;
        }

        var upperSubtype = subtype.ToUpperInvariant();
        var key = (cameraId, upperSubtype);
        FormatFailureOutcome outcome;
        lock (s_lock)
        {
            var strikes = s_strikes[key] = s_strikes.GetValueOrDefault(key) + 1;
            s_lastJudged[cameraId] = upperSubtype;
            if (strikes < StrikesToBlock)
            {
                outcome = FormatFailureOutcome.Suspected;
            }
            else
            {
                s_blocked.Add(key);
                outcome = upperSubtype == "MJPG" ? FormatFailureOutcome.MandatoryMJPGBlocked : FormatFailureOutcome.ConfirmedOut;
            }
        }
        logger.LogWarning("[{Role}] Camera {Name}: format {Subtype} judged {Outcome} after 0x{Code:X8} '{Message}'",
            role, cameraName, subtype, outcome, hresult, message);
        return outcome;
    }

    /// <summary>Takes back the camera's last verdict: frames arrived after all.</summary>
    public static void RevertSilentVerdict(ILogger logger, string cameraId, string? cameraName,
        FormatFailureOutcome outcome, string role)
    {
        if (outcome == FormatFailureOutcome.NotBlamed) return;
        lock (s_lock)
        {
            if (!s_lastJudged.Remove(cameraId, out var subtype)) return;
            var key = (cameraId, subtype);
            if (s_strikes.TryGetValue(key, out var strikes))
            {
                if (strikes <= 1) s_strikes.Remove(key);
                else s_strikes[key] = strikes - 1;
            }
            if (outcome != FormatFailureOutcome.Suspected)
                s_blocked.Remove(key);
            logger.LogInformation("[{Role}] Camera {Name}: verdict {Outcome} on {Subtype} reverted — frames arrived",
                role, cameraName, outcome, subtype);
        }
    }

    /// <summary>The camera delivers frames, so its strikes that did not block were passing faults.</summary>
    public static void RecordFramesDelivered(string? cameraId)
    {
        if (cameraId is null) return;
        lock (s_lock)
        {
            foreach (var key in s_strikes.Keys.Where(k => k.Camera == cameraId && !s_blocked.Contains(k)).ToList())
                s_strikes.Remove(key);
        }
    }

    internal static bool IsBlocked(string cameraId, string? subtype)
    {
        if (subtype is null) return false;
        lock (s_lock)
            return s_blocked.Contains((cameraId, subtype.ToUpperInvariant()));
    }
}
