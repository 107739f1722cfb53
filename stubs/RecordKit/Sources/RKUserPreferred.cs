// Stand-in for RecordKit's device preferences: the user's preferred order of microphones,
// cameras and displays, kept through the IPreferenceStore the app gives it.
using Microsoft.Extensions.Logging;

namespace RecordKit.Sources;

/// <summary>Where the preferred orders are read from and written to, most preferred first.</summary>
public interface IPreferenceStore
{
    IReadOnlyList<string>? ReadCameraIds();
    void WriteCameraIds(IReadOnlyList<string> ids);
    IReadOnlyList<string>? ReadMicrophoneIds();
    void WriteMicrophoneIds(IReadOnlyList<string> ids);
    IReadOnlyList<DisplayPreference>? ReadDisplayPreferences();
    void WriteDisplayPreferences(IReadOnlyList<DisplayPreference> prefs);
}

/// <summary>A display id can change between sessions; the serial number identifies the panel.</summary>
public sealed record DisplayPreference(ulong Id, string SerialNumber);

/// <summary>
/// Makes the sources' GetPreferred follow the stored order, and moves a chosen device to the
/// front of it.
/// </summary>
public sealed class RKUserPreferred
{
    private readonly IPreferenceStore _store;
    private readonly ILogger<RKUserPreferred> _logger;

    public RKUserPreferred(RKSources sources, IPreferenceStore store, ILogger<RKUserPreferred> logger)
    {
        _store = store;
        _logger = logger;
        sources.Microphones.PickPreferred = present =>
            FirstPresent(present, _store.ReadMicrophoneIds(), (m, id) => m.Id == id);
        sources.Cameras.PickPreferred = present =>
            FirstPresent(present, _store.ReadCameraIds(), (c, id) => c.Id == id);
        sources.Displays.PickPreferred = present =>
            FirstPresent(present, _store.ReadDisplayPreferences(), Matches);
    }

    public void UpdateMicrophone(string microphoneId) =>
        _store.WriteMicrophoneIds(MoveToFront(_store.ReadMicrophoneIds(), microphoneId, (a, b) => a == b));

    public void UpdateCamera(string cameraId) =>
        _store.WriteCameraIds(MoveToFront(_store.ReadCameraIds(), cameraId, (a, b) => a == b));

    public void UpdateDisplay(ulong displayId, string serialNumber)
    {
        var preference = new DisplayPreference(displayId, serialNumber);
        _store.WriteDisplayPreferences(MoveToFront(_store.ReadDisplayPreferences(), preference,
            (a, b) => a.Id == b.Id || SameSerial(a.SerialNumber, b.SerialNumber)));
        _logger.LogDebug("Preferred display is now {Id} ({Serial})", displayId, serialNumber);
    }

    // A stored serial number wins over the id, which the OS may reassign.
    private static bool Matches(RKDisplay display, DisplayPreference preference) =>
        string.IsNullOrEmpty(preference.SerialNumber)
            ? display.Id == preference.Id
            : display.SerialNumber == preference.SerialNumber;

    private static bool SameSerial(string? a, string? b) => !string.IsNullOrEmpty(a) && a == b;

    private static TDevice? FirstPresent<TDevice, TPref>(
        IEnumerable<TDevice> present, IReadOnlyList<TPref>? order, Func<TDevice, TPref, bool> matches)
        where TDevice : class
    {
        foreach (var preference in order ?? [])
        {
            var device = present.FirstOrDefault(d => matches(d, preference));
            if (device != null) return device;
        }
        return null;
    }

    private static TPref[] MoveToFront<TPref>(IReadOnlyList<TPref>? order, TPref chosen, Func<TPref, TPref, bool> same) =>
        [chosen, .. (order ?? []).Where(p => !same(p, chosen))];
}
