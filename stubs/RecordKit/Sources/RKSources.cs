// Stand-in for RecordKit's device sources: two displays side by side, two microphones, two cameras
// and one system-audio device, so a choice can be made, plus the top-level windows it is told about
// (added to Windows.Current).
using System.Collections.ObjectModel;
using System.Drawing;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;

namespace RecordKit.Sources;

public sealed class RKSources
{
    private readonly ILogger<RKSources> _logger;

    private RKSources(ILogger<RKSources> logger)
    {
        _logger = logger;
    }

    public RKDeviceList<RKMicrophone> Microphones { get; } = new();
    public RKDeviceList<RKCamera> Cameras { get; } = new();
    public RKDeviceList<RKDisplay> Displays { get; } = new();
    public RKDeviceList<RKWindow> Windows { get; } = new();
    public RKDeviceList<RKSystemAudio> SystemAudio { get; } = new();

    /// <summary>
    /// The stand-in watches no devices, so nothing is marshalled to the dispatcher queue or tied
    /// to the window.
    /// </summary>
    public static RKSources CreateForApp(DispatcherQueue dispatcherQueue, ILoggerFactory loggerFactory, nint hwnd) =>
        new(loggerFactory.CreateLogger<RKSources>());

    /// <summary>Fills the device lists; calling it again resets them.</summary>
    public Task InitializeAsync()
    {
        Fill(Microphones,
            new RKMicrophone { Id = "standin-mic", Name = "Microphone", Endpoint = "Stand-in input" },
            new RKMicrophone { Id = "standin-headset-mic", Name = "Headset Microphone", Endpoint = "Stand-in headset" });
        Fill(Cameras,
            new RKCamera { Id = "standin-camera", Name = "Camera" },
            new RKCamera { Id = "standin-usb-camera", Name = "USB Camera" });
        Fill(Displays,
            new RKDisplay
            {
                Id = 1,
                SerialNumber = "STANDIN-1",
                Name = "Display 1",
                Bounds = new Rectangle(0, 0, 1920, 1080),
            },
            // To the right of the first.
            new RKDisplay
            {
                Id = 2,
                SerialNumber = "STANDIN-2",
                Name = "Display 2",
                Bounds = new Rectangle(1920, 0, 2560, 1440),
            });
        Fill(SystemAudio, new RKSystemAudio { Id = "standin-speakers", Name = "Speakers" });
        _logger.LogInformation("Stand-in sources ready: 2 displays, 2 microphones, 2 cameras, {Windows} window(s)",
            Windows.Current.Count);
        return Task.CompletedTask;
    }

    private static void Fill<T>(RKDeviceList<T> list, params T[] devices) where T : class
    {
        list.Current.Clear();
        foreach (var device in devices)
            list.Current.Add(device);
    }
}

/// <summary>The devices of one kind that are present now.</summary>
public sealed class RKDeviceList<T> where T : class
{
    public ObservableCollection<T> Current { get; } = new();

    // Set by RKUserPreferred: picks from the present devices by the user's order.
    internal Func<IEnumerable<T>, T?>? PickPreferred { get; set; }

    /// <summary>
    /// The user's most preferred device that is present, else the first present one.
    /// </summary>
    public T? GetPreferred() => PickPreferred?.Invoke(Current) ?? Current.FirstOrDefault();
}
