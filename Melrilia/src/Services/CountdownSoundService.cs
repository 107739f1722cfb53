using System;
using System.IO;
using System.Threading.Tasks;
using Melrilia.Core.Configuration;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace Melrilia.Services;

// Plays short cues around the recording countdown: a tick per numeral and
// a distinct tone when recording actually begins.
public class CountdownSoundService
{
    private MediaPlayer? _tickPlayer;
    private MediaPlayer? _beginPlayer;

    /// <summary>
    /// Each cue is optional: a missing asset file, or any exception here, leaves that player null,
    /// and the matching play method then returns without sound. The countdown itself is never
    /// blocked.
    /// </summary>
    public void Initialize()
    {
        try
        {
            var assetsDir = Path.Combine(AppContext.BaseDirectory, "Assets");
            var tickPath = Path.Combine(assetsDir, "countdown-tick.wav");
            var beginPath = Path.Combine(assetsDir, "begin-record.wav");

            if (File.Exists(tickPath))
            {
                _tickPlayer = new MediaPlayer
                {
                    Source = MediaSource.CreateFromUri(new Uri(tickPath)),
                    Volume = 0.4,
                };
            }

            if (File.Exists(beginPath))
            {
                _beginPlayer = new MediaPlayer
                {
                    Source = MediaSource.CreateFromUri(new Uri(beginPath)),
                    Volume = 0.5,
                };
            }
        }
        catch (Exception ex)
        {
            Log($"Failed to initialize countdown sounds: {ex.Message}");
        }
    }

    public void PlayTick()
    {
        try
        {
            if (_tickPlayer == null) return;
            // Rewinding first lets each tick start from the beginning, even if the previous tick
            // is still playing or has stopped at its end.
            _tickPlayer.Position = TimeSpan.Zero;
            _tickPlayer.Play();
        }
        catch (Exception ex)
        {
            Log($"Failed to play tick sound: {ex.Message}");
        }
    }

    // Plays the begin cue and resolves once it has finished (MediaEnded),
    // plus a margin so the cue's tail is not cut off. Waits at most ~700 ms
    // for the cue to end, so the caller is never delayed indefinitely.
    public async Task PlayBeginAndWaitAsync(int marginMs)
    {
        if (_beginPlayer == null) return;
        try
        {
            var tcs = new TaskCompletionSource();
            void OnEnded(MediaPlayer sender, object args) => tcs.TrySetResult();
            // The handler is attached before Play so that a very short cue cannot end before
            // anyone is listening.
            _beginPlayer.MediaEnded += OnEnded;
            try
            {
                _beginPlayer.Position = TimeSpan.Zero;
                _beginPlayer.Play();
                var finished = await Task.WhenAny(tcs.Task, Task.Delay(700));
                // The margin applies only when the cue really ended. On the 700 ms timeout the
                // caller goes on at once, and a margin of zero or less adds no wait.
                if (finished == tcs.Task && marginMs > 0)
                    await Task.Delay(marginMs);
            }
            finally
            {
                // Detaching here stops handlers from piling up on the shared player across calls.
                _beginPlayer.MediaEnded -= OnEnded;
            }
        }
        catch (Exception ex)
        {
            Log($"Failed to play+wait begin sound: {ex.Message}");
        }
    }

    /// <summary>
    /// Write failures are swallowed so that logging can never throw into the countdown.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            File.AppendAllText(AppFlavor.TodaysLogPath,
                $"{DateTime.Now:HH:mm:ss.fff} [CountdownSoundService] {message}{Environment.NewLine}");
        }
        catch { }
    }
}
