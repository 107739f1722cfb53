/*
 * Runs a small camera preview on one of two paths. The first is a Windows MediaCapture with a
 * MediaFrameReader; the second is a DirectShowFrameSource. Either path turns each frame into a
 * BGRA8 bitmap and presents it on a Win2D swap chain, and the same bitmap is then cropped,
 * mirrored, blurred and tinted into a second swap chain behind a bar. Public start, stop, quality
 * re-apply and recording-handoff calls run one at a time under a semaphore, while frame, fault and
 * device-lost callbacks only record timestamps or queue a gated work item on the dispatcher. A
 * generation counter, bumped by every start, stop and dispose, lets queued work and timers see
 * that the preview they were scheduled for is gone. Faults are settled by a grace timer, a
 * first-frame check, a two-second retry timer and a format blocklist, and a recorder-state
 * callback defers or skips most of that work while a recording runs.
 */
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.DirectX;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using RecordKit.Internal;
using RecordKit.Sources;
using RecordKit.Sources.Internal;
using Melrilia.Core.Services;
using System;
using System.Threading;
using System.Threading.Tasks;
using RecordKit.Recorders;
using RecordKit.Recorders.Camera;

namespace Melrilia.Services;

/// <summary>
/// Owns the small camera preview inside Settings.
///
/// THREE RULES:
/// 1. Control ops (Start/Stop/Reapply/ReleaseForRecording) are serialized through a
///    control gate because they `await` while touching shared capture/reader state;
///    the event handlers (frame / Failed / DeviceLost) only dispatch back to the gate.
///    Frame processing stays lock-guarded.
/// 2. MediaCaptureFailedEventHandler is captured once at start so StopPreviewCore
///    removes the SAME instance (`capture.Failed += _failedHandler`, not a new lambda).
/// 3. DeviceLost on the Win2D CanvasDevice is unsubscribed before the device is disposed.
/// </summary>
public class CameraPreviewService : IDisposable
{
    /// <summary>
    /// Callbacks raised off the UI thread by the capture, the Win2D device or the DirectShow source
    /// hop onto this queue before they touch XAML elements or control state.
    /// </summary>
    private readonly DispatcherQueue _dispatcherQueue;
    /// <summary>
    /// Shows an error text: ShowRetryablePanel passes retryable messages here, and
    /// HandleCameraError passes a "Failed to start camera" message for anything else.
    /// </summary>
    private readonly Action<string> _onError;
    /// <summary>
    /// Invoked by RetireRetryAndClearPanel only when a retry timer was actually running, so the
    /// error is cleared once per retry episode.
    /// </summary>
    private readonly Action _onClearError;
    /// <summary>
    /// Read for CameraQualityLevel at each preview start, so a start picks up the current setting.
    /// </summary>
    private readonly SettingsService _settings;

    /// <summary>
    /// Every control op takes the gate; FrameArrived / MediaCapture.Failed /
    /// CanvasDevice.DeviceLost handlers only dispatch a work item onto the UI
    /// thread and return.
    /// </summary>
    private readonly SemaphoreSlim _controlGate = new(1, 1);

    private readonly ILogger<CameraPreviewService> _logger;
    /// <summary>
    /// Returns the recorder's state as a string. "Idle", or a missing callback (read as "unknown"),
    /// means the preview may act; any other value makes the control operations defer or skip their
    /// work.
    /// </summary>
    private readonly Func<string>? _getRecorderState;

    /// <summary>
    /// Set only after InitializeAsync succeeds. The fault handlers, the first-frame check and the
    /// recording handoff compare against it to tell the current capture from one already replaced.
    /// </summary>
    private MediaCapture? _previewCapture;
    private MediaCaptureFailedEventHandler? _failedHandler;
    /// <summary>
    /// OnPreviewFrameArrived compares its sender with this field, so frames from a reader that
    /// StopPreviewCore has already detached are dropped.
    /// </summary>
    private MediaFrameReader? _previewReader;

    // DirectShow preview source. Stored as the concrete type so the event handlers
    // can be removed by reference later.
    private DirectShowFrameSource? _previewFrameSource;
    /// <summary>
    /// Non-null while the two-second retry loop runs. The first-frame check also reads it and
    /// stands aside, and RetireRetryAndClearPanel tests it before clearing the error.
    /// </summary>
    private DispatcherTimer? _cameraRetryTimer;
    /// <summary>
    /// Kept across StopPreviewCore so the retry timer and quality re-apply can restart the same
    /// camera. It is cleared by an explicit stop, by a handoff teardown, or by a start refused
    /// while recording with no preview running.
    /// </summary>
    private RecordKit.Sources.RKCamera? _currentCamera;
    private bool _previewWanted; // true between Start and Stop
    /// <summary>
    /// Collapsed with its Source cleared on each start and stop; frames are shown on the swap-chain
    /// panel instead.
    /// </summary>
    private Image? _previewElement;
    /// <summary>
    /// Shown whenever no frame is on screen; StopPreviewCore also blanks its text when it is a
    /// TextBlock.
    /// </summary>
    private UIElement? _placeholder;
    private FrameworkElement? _dshowViewbox; // hosts the swap-chain panel

    // Win2D CanvasSwapChain presented directly from the frame thread.
    private Microsoft.Graphics.Canvas.UI.Xaml.CanvasSwapChainPanel? _dshowSwapPanel;
    /// <summary>
    /// A fresh device is made by each EnsurePreviewSwapChain and shared by the preview swap chain,
    /// the frame bitmap and every bar surface, so DisposeSwapChain releases them together.
    /// </summary>
    private Microsoft.Graphics.Canvas.CanvasDevice? _canvasDevice;
    private Microsoft.Graphics.Canvas.CanvasSwapChain? _swapChain;
    /// <summary>
    /// GPU copy of the latest frame: the present path uploads into it, and both the preview and the
    /// bar blur draw from it.
    /// </summary>
    private Microsoft.Graphics.Canvas.CanvasBitmap? _canvasBitmap;
    /// <summary>
    /// CPU staging buffer of width × height × 4 bytes; for example, 1280×720 gives 3,686,400 bytes.
    /// Each frame is copied here before being uploaded to the bitmap.
    /// </summary>
    private byte[]? _dshowScratch;
    /// <summary>
    /// Pixel size the swap chain was built for. Frames of any other size are not shown, and zero
    /// means no swap chain exists.
    /// </summary>
    private int _swapWidth;
    private int _swapHeight;
    private volatile bool _dshowRevealed;   // first frame presented → panel revealed once
    /// <summary>
    /// Guards the swap chain, bitmap, scratch buffer, sizes and bar surfaces between frame threads
    /// (which present) and the UI/control side (which builds and disposes them).
    /// </summary>
    private readonly object _swapLock = new();

    // Blur-behind-the-bar surface: each preview present also draws the part of the
    // preview that lies behind the bar into a render target, Gaussian-blurs it and tints it.
    private CanvasSwapChainPanel? _barSwapPanel;
    /// <summary>
    /// The bar's swap chain, the render target holding the cropped frame strip, and the blur effect
    /// reading that target are created and disposed together.
    /// </summary>
    private CanvasSwapChain? _barSwapChain;
    private CanvasRenderTarget? _barRenderTarget;
    private Microsoft.Graphics.Canvas.Effects.GaussianBlurEffect? _barBlur;
    private float _barDpi = 96f;            // = 96 × the rasterization scale
    /// <summary>
    /// Bar size in DIP; when either side is under 1, no bar surface is built.
    /// </summary>
    private float _barWidthDip;
    private float _barHeightDip;
    private float _previewAreaW;            // width of the preview area, DIP
    private float _previewAreaH;
    private bool _barRevealed;              // first blur present → panel shown once
    /// <summary>
    /// Tint alpha for the near-white fill over the blur: 0.75 × 255 = 191.25, which the byte cast
    /// turns into 191.
    /// </summary>
    private const float BarTintOpacity = 0.75f;
    /// <summary>
    /// Blur amount handed to the GaussianBlurEffect each time the bar surfaces are rebuilt.
    /// </summary>
    private const float BarBlurAmount = 24f;

    // Idempotency guard: Dispose can be called more than once.
    private bool _disposed;

    // Frame/start generation + capture ownership (faults must not cross stop→start).
    private int _generation;                         // +1 per stop / restart; stale callbacks dropped
    /// <summary>
    /// Set by the Failed handler on the capture's thread and cleared by stop, by a start, or when a
    /// fault proves spurious; volatile so those writes are seen across threads.
    /// </summary>
    private volatile bool _captureFaulted;
    private bool _rebuildAtIdle;                     // device loss during recording: rebuild after recorder finishes
    private long _lastFrameTicks;                    // Environment.TickCount64 of the last delivered frame
    private long _frameCountThisPreview;             // frames delivered since StartPreview
    private long _previewReaderStartTicks;           // Environment.TickCount64 when the reader started
    /// <summary>
    /// Used as 0/1 flags with Interlocked.Exchange, so only one thread logs the first mismatch of a
    /// preview.
    /// </summary>
    private int _loggedFrameSizeMismatch;
    private int _loggedFrameWithoutBitmap;           // log the first undisplayable frame per preview only
    /// <summary>
    /// Used by the first-frame check to word its verdict: frames that came without an image, as
    /// opposed to no frames at all.
    /// </summary>
    private long _framesWithoutImageThisPreview;

    // Last MediaCapture.Failed of the current capture.
    private long _faultTicks;
    /// <summary>
    /// Pairs with _faultTicks. A start treats a fault as its own only when this reference equals
    /// its capture and the timestamp is not earlier than the start.
    /// </summary>
    private volatile MediaCapture? _faultCapture;
    private volatile string? _faultMessage;
    private volatile uint _faultCode;
    /// <summary>
    /// Non-null while a grace period runs before a fault verdict. The first-frame check and the
    /// retry tick both skip their work while it is pending.
    /// </summary>
    private DispatcherTimer? _faultResolveTimer;
    /// <summary>
    /// Lets a fault that re-fires during its grace period extend the wait once before a verdict is
    /// reached.
    /// </summary>
    private bool _faultGraceExtended;
    /// <summary>
    /// Grace period, in milliseconds, between a MediaCapture.Failed and the check of whether frames
    /// kept arriving after it.
    /// </summary>
    private const int FaultGraceMs = 2500;
    /// <summary>
    /// At recording handoff, a last frame older than 2000 ms marks the shared capture as unhealthy.
    /// </summary>
    private const int StaleSharedCaptureMs = 2000;

    /// <summary>
    /// Subtype of the frame source's negotiated format, reported to the blocklist on failures. It
    /// is null before the reader is set up and after a stop.
    /// </summary>
    private string? _appliedSubtype;
    /// <summary>
    /// Delay, in milliseconds, after a reader starts before the first-frame check looks for a
    /// delivered frame.
    /// </summary>
    private const int FirstFrameCheckMs = 5000;

    /// <summary>Longest wait for the control gate before a recording start proceeds without the handoff.</summary>
    private static readonly TimeSpan ReleaseForRecordingGateTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Only stores dependencies: nothing is captured or drawn until SetPreviewElements wires the
    /// XAML and StartPreviewAsync runs.
    /// </summary>
    public CameraPreviewService(
        DispatcherQueue dispatcherQueue,
        Action<string> onError,
        Action onClearError,
        SettingsService settings,
        ILogger<CameraPreviewService> logger,
        Func<string>? getRecorderState = null)
    {
        _dispatcherQueue = dispatcherQueue;
        _onError = onError;
        _onClearError = onClearError;
        _settings = settings;
        _logger = logger;
        _getRecorderState = getRecorderState;
    }

    /// <summary>
    /// True on either path. The capture is set only after it initialises, and the DirectShow source
    /// only after it starts with a valid size.
    /// </summary>
    public bool IsPreviewActive => _previewCapture != null || _previewFrameSource != null;

    /// <summary>
    /// Reports an unresolved capture fault or a device loss deferred during recording.
    /// </summary>
    public bool PreviewNeedsRebuild => _captureFaulted || _rebuildAtIdle;

    public string? CurrentCameraId => _currentCamera?.Id;

    /// <summary>
    /// Null on the DirectShow path and when stopped; ReleaseForRecordingAsync decides whether this
    /// capture is healthy enough to share.
    /// </summary>
    public MediaCapture? SharedCapture => _previewCapture;

    /// <summary>Video format the preview is currently running at, or null when stopped.</summary>
    public string? CurrentFormatDescription { get; private set; }

    /// <summary>Raised on the UI thread when <see cref="CurrentFormatDescription"/> changes.</summary>
    public event EventHandler? FormatChanged;

    /// <summary>
    /// The preview could not display its first frame shortly after start — judge the
    /// format and restart the preview when another format is worth trying.
    /// </summary>
    private async Task CheckFirstFrameAsync(int gen, bool waitedOutRecording = false)
    {
        // Waits without holding the gate, then queues the check onto the UI thread and the gate.
        // The generation captured at scheduling makes the check return if a stop or start happened
        // in between.
        await Task.Delay(FirstFrameCheckMs);
        _dispatcherQueue.TryEnqueue(() => _ = RunExclusiveAsync("FirstFrameCheck", () => FirstFrameCheckCore(gen, waitedOutRecording)));
    }

    private async Task FirstFrameCheckCore(int gen, bool waitedOutRecording)
    {
        // Nothing to judge when the preview was superseded, when no MediaCapture runs (the
        // DirectShow path or a stop), or when a frame was already counted.
        if (gen != Volatile.Read(ref _generation)) return;
        if (_previewCapture == null) return;
        if (Interlocked.Read(ref _frameCountThisPreview) != 0) return;

        // While recording, the check is rescheduled with waitedOutRecording set. That suppresses a
        // second log line, and a preview still silent afterwards is later restarted instead of
        // left alone.
        var recorderState = _getRecorderState?.Invoke() ?? "unknown";
        if (recorderState != "Idle" && recorderState != "unknown")
        {
            // While recording, look again once the recording ends.
            if (!waitedOutRecording)
                _logger.LogInformation("Camera preview: no displayable frame yet, recorder is {State} — checking again after the recording", recorderState);
            CheckFirstFrameAsync(gen, waitedOutRecording: true);
            return;
        }
        // Time since the reader started, used only for the log line and the blocklist message.
        long elapsed = Environment.TickCount64 - _previewReaderStartTicks;
        long withoutImage = Interlocked.Read(ref _framesWithoutImageThisPreview);
        _logger.LogWarning("Camera preview: no displayable frame {Ms}ms after start (camera {Name}, format {Subtype}, {WithoutImage} frames without an image)",
            elapsed, _currentCamera?.Name, _appliedSubtype, withoutImage);

        // Failure already owned by MediaCapture.Failed / retry — don't double-act.
        if (_captureFaulted || _faultResolveTimer != null) return;
        // A running retry loop will restart the preview anyway, so the check stays out of it.
        if (_cameraRetryTimer != null) return;
        // The camera is held in a local through the pattern, so it stays fixed across the awaits
        // below.
        if (!(_previewWanted && _currentCamera is { } camera)) return;
        // The current subtype is judged as having produced no frame, with a frame count of zero
        // and a fixed code. The message tells frames that came without an image apart from no
        // frames at all.
        var outcome = CameraFormatBlocklist.JudgeAndApply(_logger, camera.Id, camera.Name,
            _appliedSubtype, 0L, 0x800705B4u,
            withoutImage > 0
                ? $"no displayable frame within {elapsed}ms ({withoutImage} without an image)"
                : $"no frame within {elapsed}ms",
            "preview");
        // A frame that arrived after the verdict means the stream is running after all.
        if (Interlocked.Read(ref _frameCountThisPreview) != 0)
        {
            // A frame raced in between the count check and the verdict, so the verdict is
            // withdrawn.
            CameraFormatBlocklist.RevertSilentVerdict(_logger, camera.Id, camera.Name, outcome, "preview");
            return;
        }

        // A confirmed verdict schedules another check 5 s later under the same generation.
        if (outcome == FormatFailureOutcome.ConfirmedOut) { CheckFirstFrameAsync(gen, waitedOutRecording); return; }
        // The preview is restarted only when the blocklist blocked a mandatory MJPG format, or
        // when it stayed silent through a recording. Any other outcome on a first pass is logged
        // and left running.
        if (outcome != FormatFailureOutcome.MandatoryMJPGBlocked && !waitedOutRecording)
        {
            _logger.LogWarning("Camera preview: still no frame on {Subtype} and no other format is known to help — leaving the preview as is", _appliedSubtype);
            return;
        }
        _logger.LogInformation("Camera preview: restarting after a silent start ({Reason})",
            outcome == FormatFailureOutcome.MandatoryMJPGBlocked ? "MJPG blocked" : "silent through a recording");
        // Stop and start run inside the same gate hold. The stop bumps the generation, so other
        // queued work from the silent preview is dropped.
        await StopPreviewCore();
        await StartPreviewCore(camera, "silentStartFallback");
    }

    // ──────────────────────────────────────────────────────────────────
    // DirectShow preview path
    // ──────────────────────────────────────────────────────────────────

    private async Task StartDirectShowPreviewAsync(RKCamera camera, QualityLevel quality)
    {
        // An earlier source is unpublished and detached before being stopped, so its late frames
        // fail the sender check and its failures no longer reach the handlers.
        var previous = _previewFrameSource;
        if (previous != null)
        {
            _previewFrameSource = null;
            try { previous.FrameCaptured -= OnDirectShowPreviewFrame; } catch { }
            try { previous.CaptureFailed -= OnDirectShowCaptureFailed; } catch { }
            try { await previous.StopCaptureAsync(); } catch { }
            DisposeSwapChain();
        }

        var source = new DirectShowFrameSource(_logger.WithRole("preview"), 720);
        try
        {
            await source.StartCaptureAsync(camera, quality, (MediaCapture?)null);
        }
        catch
        {
            // A source that failed to start is stopped before the exception is rethrown, so
            // StartPreviewCore's catch sees the original error.
            await source.StopCaptureAsync();
            throw;
        }

        // A zero or negative size cannot back a swap chain, so the source is stopped and the start
        // fails into the error handling.
        var (w, h) = source.Resolution;
        if (w <= 0 || h <= 0)
        {
            await source.StopCaptureAsync();
            throw new Exception($"DirectShow preview source reported invalid dimensions: {w}x{h}");
        }

        _previewFrameSource = source;
        EnsurePreviewSwapChain(w, h);

        if (_previewElement != null)
        {
            _previewElement.Source = null;
            _previewElement.Visibility = Visibility.Collapsed;
        }

        // Handlers are attached only after the swap chain exists, so the first frame has a surface
        // to present on.
        source.FrameCaptured += OnDirectShowPreviewFrame;
        source.CaptureFailed += OnDirectShowCaptureFailed;
        _logger.LogInformation("DirectShow preview source: {W}x{H}", w, h);
    }

    /// <summary>
    /// Runs on the source's frame thread. The timestamp and counter are updated even when the
    /// present fails, so the fault and health checks see that the stream is alive.
    /// </summary>
    private void OnDirectShowPreviewFrame(object? sender, CameraFrameData frame)
    {
        if (sender != _previewFrameSource) return;
        Volatile.Write(ref _lastFrameTicks, Environment.TickCount64);
        Interlocked.Increment(ref _frameCountThisPreview);
        if (PresentBgra8ToSwapChain(frame.SoftwareBitmap))
            RevealPreviewSurfaceOnce();
    }

    /// <summary>
    /// Win2D raises this directly, and the present paths also raise it through RaiseDeviceLost. The
    /// handler only logs and queues the gated work tagged with the current generation.
    /// </summary>
    private void OnCanvasDeviceLost(CanvasDevice sender, object args)
    {
        _logger.LogWarning("Preview: Win2D device lost; tearing down for retry");
        int gen = Volatile.Read(ref _generation);
        _dispatcherQueue.TryEnqueue(() => _ = RunExclusiveAsync("DeviceLost", () => HandleDeviceLostCore(gen)));
    }

    private async Task HandleDeviceLostCore(int gen)
    {
        // Dropped if a stop or start ran since the loss was reported.
        if (gen != Volatile.Read(ref _generation)) return;

        var recorderState = _getRecorderState?.Invoke() ?? "unknown";
        if (recorderState != "Idle" && recorderState != "unknown")
        {
            // The recorder may share the capture: only the swap chain goes now.
            if (_rebuildAtIdle) return;
            // Reported through PreviewNeedsRebuild. StartPreviewCore and StopPreviewCore clear it.
            _rebuildAtIdle = true;
            DisposeSwapChain();
            if (_placeholder is FrameworkElement placeholder)
                placeholder.Visibility = Visibility.Visible;
            _logger.LogWarning("Preview: Win2D device lost while recorder is {State} — swap chain disposed, capture untouched, rebuild deferred to Idle", recorderState);
            return;
        }

        // At idle the preview is torn down fully. The retry panel then starts the timer that
        // rebuilds it, provided the preview is still wanted.
        await StopPreviewCore();
        if (!_previewWanted) return;
        ShowRetryablePanel("Preview.DeviceLost", "Camera preview was interrupted. Reconnecting...");
    }

    /// <summary>
    /// Swap chain on a panel inside the settings window's XAML tree. The viewbox host stays
    /// collapsed until the first frame is presented; it is collapsed again when disposed.
    /// </summary>
    private void EnsurePreviewSwapChain(int w, int h)
    {
        // Everything is rebuilt from scratch: the previous device, swap chain, bitmap and bar
        // surfaces are released first, so a size change yields fresh objects.
        DisposeSwapChain();

        Microsoft.Graphics.Canvas.CanvasSwapChain swapChain;
        lock (_swapLock)
        {
            // DeviceLost is subscribed on each new device; DisposeSwapChain removes it before
            // disposing the device.
            _canvasDevice = new Microsoft.Graphics.Canvas.CanvasDevice();
            _canvasDevice.DeviceLost += OnCanvasDeviceLost;
            // At 96 DPI the swap chain's DIP size equals its pixel size, w × h.
            _swapChain = swapChain = new Microsoft.Graphics.Canvas.CanvasSwapChain(_canvasDevice, w, h, 96f);
            // The bitmap starts zeroed at frame size in B8G8R8A8 and is overwritten in place on
            // every frame.
            _canvasBitmap = Microsoft.Graphics.Canvas.CanvasBitmap.CreateFromBytes(
                _canvasDevice, new byte[w * h * 4], w, h, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized);
            _dshowScratch = new byte[w * h * 4];
            _swapWidth = w;
            _swapHeight = h;
            // Reset so the next presented frame reveals the panel again.
            _dshowRevealed = false;
        }
        // The panel is sized to the frame in pixels, so each frame pixel maps one to one onto it.
        if (_dshowSwapPanel is { } swapPanel)
        {
            swapPanel.Width = w;
            swapPanel.Height = h;
            swapPanel.SwapChain = swapChain;
        }
        // The bar surfaces depend on the device, so they are rebuilt after each new device.
        RebuildBarSwapChain();
    }

    /// <summary>
    /// Present a BGRA8 premultiplied frame. Frames whose size doesn't match the swap chain
    /// are rejected (returns false).
    /// </summary>
    private bool PresentBgra8ToSwapChain(SoftwareBitmap bgra8)
    {
        // Holding the lock keeps DisposeSwapChain and bar rebuilds from disposing objects in the
        // middle of a draw; the locals snapshot the current ones.
        lock (_swapLock)
        {
            var swapChain = _swapChain;
            var bitmap = _canvasBitmap;
            var scratch = _dshowScratch;
            var device = _canvasDevice;
            if (swapChain == null || bitmap == null || scratch == null) return false;
            // A frame of another size is refused without drawing. OnPreviewFrameArrived then logs
            // the mismatch once.
            if (bgra8.PixelWidth != _swapWidth || bgra8.PixelHeight != _swapHeight) return false;

            try
            {
                // The scratch buffer is exactly w × h × 4 bytes, which is why the size check above
                // must pass before this copy.
                bgra8.CopyToBuffer(scratch.AsBuffer());
                bitmap.SetPixelBytes(scratch);
                // The chain is cleared to black and the same-size bitmap is drawn at the origin,
                // filling it.
                using (var ds = swapChain.CreateDrawingSession(Microsoft.UI.Colors.Black))
                {
                    ds.DrawImage(bitmap);
                }
                swapChain.Present();
                // The bar blur is drawn from the same bitmap while the lock is still held, so it
                // shows this frame.
                PresentBarBlurLocked();
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Preview: swap-chain present failed");
                // A device-lost HRESULT is turned into a DeviceLost event, which leads to the
                // queued teardown. Other errors lose only this frame.
                if (device != null && device.IsDeviceLost(ex.HResult))
                    device.RaiseDeviceLost();
                return false;
            }
        }
    }

    /// <summary>
    /// Called from frame threads. The queued work re-checks that the preview is still wanted and
    /// the swap chain still exists, since a stop may land before it runs.
    /// </summary>
    private void RevealPreviewSurfaceOnce()
    {
        if (_dshowRevealed) return;
        _dshowRevealed = true;
        _logger.LogInformation("Preview: first frame presented");
        _dispatcherQueue.TryEnqueue(() =>
        {
            if (!_previewWanted || _swapChain == null) return;
            if (_dshowViewbox != null) _dshowViewbox.Visibility = Visibility.Visible;
            if (_placeholder != null) _placeholder.Visibility = Visibility.Collapsed;
        });
    }

    /// <summary>
    /// DeviceLost is unsubscribed before the device is disposed, and both panels drop their swap
    /// chains before those chains are disposed.
    /// </summary>
    private void DisposeSwapChain()
    {
        lock (_swapLock)
        {
            if (_canvasDevice != null)
                _canvasDevice.DeviceLost -= OnCanvasDeviceLost;
            if (_dshowSwapPanel != null)
                _dshowSwapPanel.SwapChain = null;
            if (_barSwapPanel != null)
                _barSwapPanel.SwapChain = null;
            _swapChain?.Dispose();
            _swapChain = null;
            DisposeBarSwapChainLocked();
            _canvasBitmap?.Dispose();
            _canvasBitmap = null;
            _canvasDevice?.Dispose();
            _canvasDevice = null;
            _dshowScratch = null;
            _swapWidth = 0;
            _swapHeight = 0;
        }
        // Reveal flags and visibility are reset outside the lock, so the next build starts hidden.
        _dshowRevealed = false;
        _barRevealed = false;
        if (_dshowViewbox != null) _dshowViewbox.Visibility = Visibility.Collapsed;
        if (_barSwapPanel != null) _barSwapPanel.Opacity = 0;
    }

    // ──────────────────────────────────────────────────────────────────
    // Blur surface behind the bar
    // ──────────────────────────────────────────────────────────────────

    /// <summary>
    /// Called by the window with the size of the preview area, the bar's size (DIP) and
    /// the current rasterization scale.
    /// </summary>
    public void UpdateBarBlurLayout(double previewAreaWidth, double previewAreaHeight, double barWidth, double barHeight, double rasterScale)
    {
        // Written under the lock because PresentBarBlurLocked reads these values on frame threads.
        lock (_swapLock)
        {
            _previewAreaW = (float)previewAreaWidth;
            _previewAreaH = (float)previewAreaHeight;
            _barWidthDip = (float)barWidth;
            _barHeightDip = (float)barHeight;
            // The scale is clamped to at least 0.1 (9.6 DPI). For example, a scale of 1.5 gives
            // 144 DPI.
            _barDpi = (float)(96d * Math.Max(rasterScale, 0.1));
        }
        // Without a device there is nothing to rebuild now; the next EnsurePreviewSwapChain builds
        // the bar from these values.
        if (_canvasDevice != null)
            RebuildBarSwapChain();
    }

    private void RebuildBarSwapChain()
    {
        // With no bar panel wired, no bar surfaces are ever created, and the bar blur present
        // returns early.
        if (_barSwapPanel == null) return;

        CanvasSwapChain? barSwapChain;
        bool wasRevealed;
        lock (_swapLock)
        {
            // An existing chain is kept when its size and DPI are each within 0.5 of the wanted
            // values, so repeated layout calls with the same sizes do not recreate surfaces.
            if (_barSwapChain != null
                && Math.Abs(_barSwapChain.Size.Width - _barWidthDip) < 0.5
                && Math.Abs(_barSwapChain.Size.Height - _barHeightDip) < 0.5
                && Math.Abs(_barSwapChain.Dpi - _barDpi) < 0.5)
                return;

            // The reveal state is remembered so a replacement chain can be drawn at once rather
            // than staying blank until the next frame.
            wasRevealed = _barRevealed;
            DisposeBarSwapChainLocked();
            barSwapChain = null;
            // Skipped with no device or a bar under 1 DIP; the panel then gets a null chain and
            // opacity 0.
            if (_canvasDevice != null && _barWidthDip >= 1f && _barHeightDip >= 1f)
            {
                // The swap chain and render target share DIP size and DPI, so the blurred target
                // lines up with the bar chain pixel for pixel.
                barSwapChain = _barSwapChain = new CanvasSwapChain(_canvasDevice, _barWidthDip, _barHeightDip, _barDpi);
                _barRenderTarget = new CanvasRenderTarget(_canvasDevice, _barWidthDip, _barHeightDip, _barDpi);
                // Hard border mode keeps the blur from fading to transparent at the strip's edges.
                _barBlur = new GaussianBlurEffect
                {
                    Source = _barRenderTarget,
                    BlurAmount = BarBlurAmount,
                    BorderMode = EffectBorderMode.Hard
                };
                _barRevealed = false;
            }
        }

        _barSwapPanel.SwapChain = barSwapChain;
        if (barSwapChain == null)
        {
            _barSwapPanel.Opacity = 0;
            return;
        }
        if (wasRevealed)
        {
            // The replacement is redrawn under the lock from the current bitmap; this also runs
            // the reveal again, because _barRevealed was reset.
            lock (_swapLock) { PresentBarBlurLocked(); }
        }
    }

    /// <summary>
    /// Both callers hold _swapLock. The effect is disposed before the render target it reads.
    /// </summary>
    private void DisposeBarSwapChainLocked()
    {
        _barBlur?.Dispose();
        _barBlur = null;
        _barSwapChain?.Dispose();
        _barSwapChain = null;
        _barRenderTarget?.Dispose();
        _barRenderTarget = null;
    }

    /// <summary>
    /// The caller holds _swapLock. Without all five objects, or with an empty area or frame,
    /// nothing is drawn.
    /// </summary>
    private void PresentBarBlurLocked()
    {
        var barSwapChain = _barSwapChain;
        var renderTarget = _barRenderTarget;
        var blur = _barBlur;
        var bitmap = _canvasBitmap;
        var device = _canvasDevice;
        if (barSwapChain == null || renderTarget == null || blur == null || bitmap == null || device == null) return;
        if (_previewAreaW < 1f || _previewAreaH < 1f || _swapWidth < 1 || _swapHeight < 1) return;

        float frameW = _swapWidth;
        float frameH = _swapHeight;
        float areaW = _previewAreaW;
        float areaH = _previewAreaH;
        float barH = _barHeightDip;

        // Cover-fit the frame into the preview area, mirror it horizontally and keep the
        // bottom strip that lies behind the bar.
        float scale = Math.Max(areaW / frameW, areaH / frameH);
        // Cover-fit example: a 1280×720 frame in a 400×300 area gives scale max(0.3125, 0.4167) =
        // 0.4167. The frame is drawn at 533.3×300 with offsetX = (400 − 533.3) / 2 = −66.7 and
        // offsetY 0.
        float offsetX = (areaW - frameW * scale) / 2f;
        float offsetY = (areaH - frameH * scale) / 2f;
        // System.Numerics matrices apply left to right: scale, centre, mirror with x' = areaW − x,
        // then shift up by areaH − barH so the bar's strip lands at the target's top. For example,
        // area height 300 and bar height 48 shift by −252.
        var transform = Matrix3x2.CreateScale(scale)
                        * Matrix3x2.CreateTranslation(offsetX, offsetY)
                        * new Matrix3x2(-1f, 0f, 0f, 1f, areaW, 0f)
                        * Matrix3x2.CreateTranslation(0f, -(areaH - barH));

        try
        {
            using (var ds = renderTarget.CreateDrawingSession())
            {
                // Clearing to black keeps parts the frame does not cover from showing a stale
                // strip.
                ds.Clear(Microsoft.UI.Colors.Black);
                ds.Transform = transform;
                ds.DrawImage(bitmap);
            }
            // The bar chain is cleared transparent, the blurred strip is drawn, and then the
            // near-white tint at alpha 191 is laid over it.
            using (var ds = barSwapChain.CreateDrawingSession(Microsoft.UI.Colors.Transparent))
            {
                ds.DrawImage(blur);
                ds.FillRectangle(0f, 0f, _barWidthDip, _barHeightDip,
                    Windows.UI.Color.FromArgb((byte)(BarTintOpacity * 255), 252, 252, 252));
            }
            barSwapChain.Present();
            // The first successful bar present queues the one-time opacity reveal.
            if (!_barRevealed)
            {
                _barRevealed = true;
                RevealBarBlurOnce();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Preview: bar-blur present failed");
            // A device loss in the bar draw takes the same route as one in the main present.
            if (device.IsDeviceLost(ex.HResult))
                device.RaiseDeviceLost();
        }
    }

    /// <summary>
    /// The bar is shown through opacity, and the queued work checks that the preview is still
    /// wanted and the chain still exists.
    /// </summary>
    private void RevealBarBlurOnce()
    {
        _dispatcherQueue.TryEnqueue(() =>
        {
            if (!_previewWanted || _barSwapChain == null) return;
            if (_barSwapPanel != null) _barSwapPanel.Opacity = 1;
        });
    }

    /// <summary>
    /// Capture keeps running. The once-only reveal flags stay set, so later frames alone do not
    /// show the preview surface again.
    /// </summary>
    public void HidePreviewSurfaces()
    {
        if (_dshowViewbox != null) _dshowViewbox.Visibility = Visibility.Collapsed;
        if (_barSwapPanel != null) _barSwapPanel.Opacity = 0;
    }

    // ──────────────────────────────────────────────────────────────────
    // Start / stop
    // ──────────────────────────────────────────────────────────────────
    /// <summary>
    /// Wire the XAML elements for the preview (and the bar's blur surface). Wires handles
    /// only: no capture, swap chain, device or bitmap is created here.
    /// </summary>
    public void SetPreviewElements(
        Image? previewElement,
        UIElement placeholder,
        FrameworkElement dshowContainer, CanvasSwapChainPanel dshowPanel, CanvasSwapChainPanel? barBlurPanel)
    {
        // Only handles are stored. The swap-chain build and the reveals skip elements that are
        // null, so wiring before a start is needed for anything to appear.
        _previewElement = previewElement;
        _placeholder = placeholder;
        _dshowViewbox = dshowContainer;
        _dshowSwapPanel = dshowPanel;
        _barSwapPanel = barBlurPanel;
    }

    /// <summary>
    /// Runs one control operation exclusively under the control gate; exceptions are logged.
    /// </summary>
    private async Task RunExclusiveAsync(string name, Func<Task> op)
    {
        // The gate holds one count, so control operations, including the stop-then-start pairs
        // inside one operation, never overlap. Exceptions are logged rather than rethrown, so
        // callers that discard the task lose nothing, and the gate is released even on failure.
        await _controlGate.WaitAsync();
        try { await op(); }
        catch (Exception ex) { _logger.LogError(ex, "Preview command {Name} threw", name); }
        finally { _controlGate.Release(); }
    }

    /// <summary>
    /// caller defaults to the calling member's name and is used only in log lines.
    /// </summary>
    public Task StartPreviewAsync(
        RKCamera camera,
        [System.Runtime.CompilerServices.CallerMemberName] string caller = "") =>
        RunExclusiveAsync("StartPreview", () => StartPreviewCore(camera, caller));

    private async Task StartPreviewCore(RKCamera? camera, string caller)
    {
        // A missing camera is a no-op: with no camera there is nothing to preview.
        if (camera is null)
        {
            _logger.LogInformation("No camera available for preview (caller={Caller})", caller);
            return;
        }

        // Once disposed, no new preview is started.
        if (_disposed) return;

        // No preview start while the recorder is busy.
        var recorderState = _getRecorderState?.Invoke() ?? "unknown";
        if (recorderState != "Idle" && recorderState != "unknown")
        {
            _logger.LogInformation("Not starting camera preview (caller={Caller}): recorder is {State}", caller, recorderState);
            // With nothing running, the camera is forgotten and any retry loop and its error are
            // retired.
            if (!IsPreviewActive)
            {
                _currentCamera = null;
                RetireRetryAndClearPanel();
            }
            return;
        }
        // One MediaCapture at a time: a preview already running is stopped first.
        if (IsPreviewActive)
        {
            _logger.LogInformation("Starting camera preview (caller={Caller}) while one is active — stopping it first", caller);
            await StopPreviewCore();
        }

        // New capture generation: any callback still in flight from the previous source
        // must not render into the new preview.
        Interlocked.Increment(ref _generation);
        _faultResolveTimer?.Stop();   // belongs to the old capture
        _faultResolveTimer = null;
        _appliedSubtype = null;

        _currentCamera = camera;
        _previewWanted = true;
        _captureFaulted = false;
        _faultCapture = null;
        _faultGraceExtended = false;
        _rebuildAtIdle = false;
        // startTicks marks this attempt: a fault whose timestamp is at or after it belongs to this
        // start.
        long startTicks = Environment.TickCount64;
        // The frame clock starts at now, so a fault's age comparison does not count frames from an
        // earlier preview.
        Volatile.Write(ref _lastFrameTicks, startTicks);
        Interlocked.Exchange(ref _frameCountThisPreview, 0);
        Interlocked.Exchange(ref _loggedFrameSizeMismatch, 0);
        Interlocked.Exchange(ref _loggedFrameWithoutBitmap, 0);
        Interlocked.Exchange(ref _framesWithoutImageThisPreview, 0);

        // Pick up the current quality setting at each preview start.
        var quality = _settings.CameraQualityLevel;
        // Tracked locally so the catch can dispose a capture that failed before being published.
        MediaCapture? capture = null;

        try
        {
            _logger.LogInformation("Starting camera preview (caller={Caller}): {Name} id={Id} targetQuality={Quality}",
                caller,
                camera!.Name, camera.Id, quality);

            // ── DirectShow preview path ──────────────────
            if (camera.Backend == RecordKit.Sources.CameraBackend.DirectShow)
            {
                // The DirectShow path gets no first-frame check and no format judgement; the
                // source's CaptureFailed drives recovery.
                await StartDirectShowPreviewAsync(camera, quality);
                RetireRetryAndClearPanel();
                _logger.LogInformation("DirectShow camera preview started");
                return;
            }

            capture = new MediaCapture();

            // CPU memory preference makes frames arrive as SoftwareBitmaps, which
            // OnPreviewFrameArrived requires.
            var settings = new MediaCaptureInitializationSettings
            {
                VideoDeviceId = camera.Id,
                SharingMode = MediaCaptureSharingMode.ExclusiveControl,
                StreamingCaptureMode = StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu
            };

            _logger.LogDebug("Calling InitializeAsync (ExclusiveControl)...");
            await capture.InitializeAsync(settings);
            _logger.LogDebug("InitializeAsync succeeded");

            // Published right after init so a Failed event raised during the rest of the start
            // passes the current-capture check.
            _previewCapture = capture;

            // The lambda captures this capture so the handler can tell a stale instance from the
            // current one.
            _failedHandler = (_, e) => OnMediaCaptureFailed(capture, e);
            capture.Failed += _failedHandler;

            // Apply the setting after init.
            await ApplyQualityToPreviewAsync(quality, camera);

            // The source is chosen after the format is applied, so its CurrentFormat reflects the
            // applied format.
            var frameSource = FindFrameSource(_previewCapture!);
            if (frameSource == null)
            {
                _logger.LogWarning("No usable video frame source for preview. Sources exposed: {Sources}",
                    ColorFrameSourceSelector.DescribeAll(_previewCapture!));
                throw new Exception("No usable video stream found for camera");
            }

            var currentFormat = frameSource.CurrentFormat;
            // A missing format yields 0 and fails the dimension check below.
            var width = (int?)currentFormat?.VideoFormat?.Width ?? 0;
            var height = (int?)currentFormat?.VideoFormat?.Height ?? 0;
            // The frame rate is integer division with the denominator clamped to at least 1; for
            // example, 30000/1001 logs 29.
            _logger.LogInformation("Preview frame source: {StreamType} {W}x{H} {Subtype} {Fps}fps",
                frameSource.Info.MediaStreamType, width, height,
                currentFormat?.Subtype,
                currentFormat?.FrameRate?.Numerator / Math.Max(currentFormat?.FrameRate?.Denominator ?? 1u, 1u));

            if (width <= 0 || height <= 0)
            {
                throw new Exception($"Preview frame source reported invalid dimensions: {width}x{height}");
            }
            _appliedSubtype = currentFormat?.Subtype;
            // The swap chain is sized to the negotiated format, and frames of any other size are
            // not shown.
            EnsurePreviewSwapChain(width, height);

            _previewReader = await _previewCapture!.CreateFrameReaderAsync(frameSource);
            // Realtime acquisition lets the reader drop older frames, so the preview shows the
            // latest one.
            _previewReader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
            _previewReader.FrameArrived += OnPreviewFrameArrived;

            // Detach WinUI Image first — avoids last-frame flash
            if (_previewElement != null)
            {
                _previewElement.Source = null;
                _previewElement.Visibility = Visibility.Collapsed;
            }

            var startStatus = await _previewReader.StartAsync();
            if (startStatus != MediaFrameReaderStartStatus.Success)
                throw new CameraReaderStartException(startStatus);

            // A MediaCapture.Failed of this capture that fired during the start keeps
            // ownership of the outcome: the fault path decides.
            bool startupFaulted = Volatile.Read(ref _faultTicks) >= startTicks
                                && ReferenceEquals(_faultCapture, capture);
            // Example: a fault at tick 1000 with the reader up at 1200 sets the last frame to 999.
            // The later verdict then finds no frame after the fault, unless a real frame arrives
            // first.
            _previewReaderStartTicks = Environment.TickCount64;
            // Restart the frame clock now that the reader is up; with a startup fault
            // pending, keep it just before the fault so the fault verdict still sees no
            // frame after it.
            Volatile.Write(ref _lastFrameTicks, _previewReaderStartTicks);
            if (startupFaulted)
                Volatile.Write(ref _lastFrameTicks, Volatile.Read(ref _faultTicks) - 1);
            if (startupFaulted)
                _logger.LogWarning("Camera preview started with a startup fault pending — leaving retry/panel to the fault verdict");
            else
                RetireRetryAndClearPanel();
            _logger.LogInformation("Camera preview started");
            // Scheduled with the current generation and not awaited, so the start returns while
            // the check waits.
            _ = CheckFirstFrameAsync(Volatile.Read(ref _generation));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to start camera preview (caller={Caller}) HResult=0x{HResult:X8}",
                caller, ex.HResult);

            // MediaCapture.Failed fired for THIS capture during this start: it is a startup fault.
            long faultTicks = Volatile.Read(ref _faultTicks);
            // The fault counts as part of this start only when it is for the same capture and
            // stamped at or after startTicks.
            if (capture != null && ReferenceEquals(_faultCapture, capture) && faultTicks >= startTicks)
            {
                var failCode = _faultCode;
                var failMessage = _faultMessage;
                _logger.LogWarning("Camera preview start failed after MediaCapture.Failed (0x{Code:X8} '{Message}') during the start — retrying",
                    failCode, failMessage);
                // The format is judged before the retry panel appears, so the next attempt can
                // pick a different format.
                JudgeFormatAfterFailure(failCode, failMessage);
                ShowRetryablePanel($"StartPreview startup fault 0x{failCode:X8}",
                    DescribeRetryableCameraFailure((int)failCode, failMessage)
                        ?? "Camera stopped responding. Reconnecting...");
            }
            else if (ex is CameraReaderStartException readerFailed)
            {
                // CameraReaderStartException's HResult is passed to the blocklist and, for
                // exclusive-control failures, to the retryable wording.
                uint code = (uint)readerFailed.HResult;
                _logger.LogWarning("Camera preview reader did not start: {Status} (0x{Code:X8}, format {Subtype}) — retrying",
                    readerFailed.Status, code, _appliedSubtype);
                // Only start outcomes that blame the format blocklist it.
                if (CameraFailureCodes.ReaderStartFailureBlamesFormat(readerFailed.Status))
                    JudgeCurrentFormat(code, readerFailed.Message);
                ShowRetryablePanel($"StartPreview reader {readerFailed.Status}",
                    (readerFailed.Status == MediaFrameReaderStartStatus.ExclusiveControlNotAvailable
                        ? DescribeRetryableCameraFailure(readerFailed.HResult, readerFailed.Message)
                        : null)
                        ?? "Camera stopped responding. Reconnecting...");
            }
            else
            {
                HandleCameraError(ex);
            }

            // A capture that failed before it was published is not seen by the teardown.
            if (capture != null && !ReferenceEquals(_previewCapture, capture))
            {
                // StopPreviewCore disposes only _previewCapture, so an unpublished capture is
                // disposed here.
                try { capture.Dispose(); } catch { }
            }
            // The rest is torn down here. _previewWanted and _currentCamera stay set, so the retry
            // timer can restart the same camera.
            await StopPreviewCore();
        }
    }

    public Task StopPreviewAsync() => RunExclusiveAsync("StopPreview", StopPreviewRequestedCore);

    private async Task StopPreviewRequestedCore()
    {
        // Cleared first so gated work that runs later sees the camera is no longer wanted and
        // shows no panel.
        _previewWanted = false;
        RetireRetryAndClearPanel();
        await StopPreviewCore();
        // The camera is forgotten only after the teardown, leaving retry and re-apply nothing to
        // restart.
        _currentCamera = null;
    }

    private async Task StopPreviewCore()
    {
        // Bumping the generation makes queued work and timers from this preview drop out.
        Interlocked.Increment(ref _generation);
        _logger.LogInformation("Stopping camera preview");

        // Fields are cleared before any await. Frames arriving during StopAsync then fail the
        // sender check, and fault handlers see no current capture.
        var reader = _previewReader;
        _previewReader = null;
        var capture = _previewCapture;
        _previewCapture = null;
        var failedHandler = _failedHandler;
        _failedHandler = null;
        _captureFaulted = false;
        _faultCapture = null;
        _faultResolveTimer?.Stop();
        _faultResolveTimer = null;
        _faultGraceExtended = false;
        _rebuildAtIdle = false;
        _appliedSubtype = null;
        // Read before the teardown and used only for the final log line.
        long frames = Interlocked.Read(ref _frameCountThisPreview);

        if (reader != null)
        {
            // The handler is removed before StopAsync so no frame is processed during the stop.
            try { reader.FrameArrived -= OnPreviewFrameArrived; } catch { }
            try { await reader.StopAsync(); }
            catch (Exception ex) { _logger.LogWarning(ex, "MediaFrameReader.StopAsync threw"); }
            try { reader.Dispose(); } catch { }
        }

        if (_previewFrameSource != null)
        {
            var source = _previewFrameSource;
            _previewFrameSource = null;
            try { source.FrameCaptured -= OnDirectShowPreviewFrame; } catch { }
            try { source.CaptureFailed -= OnDirectShowCaptureFailed; } catch { }
            try { await source.StopCaptureAsync(); }
            catch (Exception ex) { _logger.LogWarning(ex, "DirectShowFrameSource.StopCaptureAsync threw"); }
        }

        // The swap chain goes after the sources stop, so no present runs into disposed objects.
        DisposeSwapChain();

        if (_previewElement != null)
        {
            _previewElement.Source = null;
            _previewElement.Visibility = Visibility.Collapsed;
        }

        // The capture is disposed last, after its reader, with the Failed handler removed by the
        // stored reference.
        if (capture != null)
        {
            if (failedHandler != null)
            {
                try { capture.Failed -= failedHandler; } catch { }
            }
            try { capture.Dispose(); } catch { }
        }

        if (_placeholder is FrameworkElement placeholder)
        {
            placeholder.Visibility = Visibility.Visible;
            if (placeholder is TextBlock text)
                text.Text = "";
        }

        // The format description is cleared, and FormatChanged is raised through the dispatcher.
        CurrentFormatDescription = null;
        _dispatcherQueue.TryEnqueue(() => FormatChanged?.Invoke(this, EventArgs.Empty));
        _logger.LogInformation("Camera preview stopped (frames={Frames})", frames);
    }

    public Task StartRecorderPreviewAsync(MediaFrameSource cameraFrameSource)
    {
        _logger.LogInformation("StartRecorderPreviewAsync called (fallback path is a no-op; preview stays blank)");
        return Task.CompletedTask;
    }

    public Task StopRecorderPreviewAsync()
    {
        _logger.LogInformation("StopRecorderPreviewAsync called (fallback path no-op)");
        return Task.CompletedTask;
    }

    // ──────────────────────────────────────────────────────────────────
    // MediaCapture.Failed handling
    // ──────────────────────────────────────────────────────────────────

    private void OnMediaCaptureFailed(MediaCapture capture, MediaCaptureFailedEventArgs e)
    {
        // Runs on the capture's thread.
        _logger.LogWarning("MediaCapture.Failed: {Message} (0x{Code:X8})", e.Message, e.Code);
        if (capture != _previewCapture)
        {
            _logger.LogInformation("MediaCapture.Failed came from a stale capture instance — ignored");
            return;
        }

        string message = e.Message;
        uint code = e.Code;
        // Fault details are stored before the flag and the volatile timestamp; the start path, the
        // fault resolution and the handoff read them.
        _faultMessage = message;
        _faultCode = code;
        _faultCapture = capture;
        Volatile.Write(ref _faultTicks, Environment.TickCount64);
        // The flag is set immediately, so PreviewNeedsRebuild and the first-frame check see the
        // fault before the queued handler runs.
        _captureFaulted = true;
        _dispatcherQueue.TryEnqueue(() => _ = RunExclusiveAsync("HandleCaptureFailed", () => HandleCaptureFailedCore(capture, code, message)));
    }

    private Task HandleCaptureFailedCore(MediaCapture faultedCapture, uint code, string message)
    {
        // Re-checked inside the gate, because the capture may have been replaced between the event
        // and the dispatch.
        if (_previewCapture != faultedCapture)
        {
            _logger.LogInformation("MediaCapture.Failed (0x{Code:X8} '{Message}') for a capture that is no longer current — ignored", code, message);
            return Task.CompletedTask;
        }

        var recorderState = _getRecorderState?.Invoke() ?? "unknown";
        if (recorderState != "Idle" && recorderState != "unknown")
        {
            // No grace timer while recording: the flag stays set for PreviewNeedsRebuild and the
            // recording handoff.
            _captureFaulted = true;
            _logger.LogWarning("MediaCapture.Failed during recording (0x{Code:X8} '{Message}') recorderState={State} — recorder owns recovery",
                code, message, recorderState);
            return Task.CompletedTask;
        }

        _captureFaulted = true;
        _logger.LogWarning("MediaCapture.Failed (0x{Code:X8} '{Message}') at Idle — scheduling liveness check", code, message);
        // At idle the verdict waits out the grace period rather than tearing down at once.
        ScheduleFaultResolution();
        return Task.CompletedTask;
    }

    /// <summary>
    /// After a grace period, a fault is spurious if frames arrived after it, fatal otherwise.
    /// </summary>
    private void ScheduleFaultResolution()
    {
        // Only one grace timer exists; a second fault during it only refreshes the stored fault
        // details. With no capture there is nothing to judge, so the flag is cleared.
        if (_faultResolveTimer != null) return;
        if (_previewCapture == null)
        {
            _captureFaulted = false;
            return;
        }

        // The tick runs on the UI thread and acts only if this timer is still the pending one, so
        // a stopped or replaced timer does nothing.
        int gen = Volatile.Read(ref _generation);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(FaultGraceMs) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (_faultResolveTimer != timer) return;
            _ = RunExclusiveAsync("ResolveFault", () => ResolveFaultCore(gen));
        };
        _faultResolveTimer = timer;
        timer.Start();
    }

    private async Task ResolveFaultCore(int gen)
    {
        if (gen != Volatile.Read(ref _generation)) return;
        // Cleared first so ScheduleFaultResolution below can create a new timer.
        _faultResolveTimer = null;
        if (!_captureFaulted || _previewCapture == null) return;

        var recorderState = _getRecorderState?.Invoke() ?? "unknown";
        // While recording, the flag stays set and no verdict is made; the timer is already gone.
        if (recorderState != "Idle" && recorderState != "unknown") return;

        var message = _faultMessage;
        var code = _faultCode;
        long now = Environment.TickCount64;
        // A frame age smaller than the fault age means a frame came after the fault. For example,
        // a fault 2600 ms ago and a last frame 40 ms ago is spurious, while a last frame 3000 ms
        // ago is fatal.
        long frameAge = now - Volatile.Read(ref _lastFrameTicks);
        long faultAge = now - Volatile.Read(ref _faultTicks);

        if (frameAge < faultAge)
        {
            // Frames arrived after the fault.
            if (faultAge < FaultGraceMs && !_faultGraceExtended)
            {
                _faultGraceExtended = true;
                _logger.LogInformation("MediaCapture.Failed (0x{Code:X8}) re-fired {FaultAge}ms ago — extending grace window", code, faultAge);
                ScheduleFaultResolution();
                return;
            }
            _faultGraceExtended = false;
            _captureFaulted = false;
            _logger.LogInformation("MediaCapture.Failed (0x{Code:X8} '{Message}') resolved as spurious — frames still flowing (last {FrameAge}ms ago)",
                code, message, frameAge);
            RetireRetryAndClearPanel();
            return;
        }

        _faultGraceExtended = false;
        _logger.LogWarning("MediaCapture.Failed (0x{Code:X8} '{Message}') confirmed fatal — no frames for {FrameAge}ms; rebuilding preview",
            code, message, frameAge);
        // The format is judged before the stop, because StopPreviewCore clears _faultCapture and
        // _previewCapture, which JudgeFormatAfterFailure compares.
        JudgeFormatAfterFailure(code, message);
        await StopPreviewCore();
        if (!_previewWanted)
        {
            _logger.LogInformation("Fault teardown finished after the camera was disabled — skipping error panel");
            return;
        }
        ShowRetryablePanel($"MediaCapture.Failed 0x{code:X8}",
            DescribeRetryableCameraFailure((int)code, message) ?? "Camera stopped responding. Reconnecting...");
    }

    /// <summary>
    /// The blocklist is touched only when the recorded fault is for the current capture; a stale or
    /// cleared fault judges nothing.
    /// </summary>
    private void JudgeFormatAfterFailure(uint code, string? message)
    {
        var faultCapture = _faultCapture;
        if (faultCapture == null || faultCapture != _previewCapture) return;
        JudgeCurrentFormat(code, message);
    }

    /// <summary>
    /// The count of delivered frames is passed along, so the blocklist can tell a format that never
    /// streamed from one that did.
    /// </summary>
    private void JudgeCurrentFormat(uint code, string? message)
    {
        var camera = _currentCamera;
        if (camera == null) return;
        CameraFormatBlocklist.JudgeAndApply(_logger, camera.Id, camera.Name, _appliedSubtype,
            Interlocked.Read(ref _frameCountThisPreview), code, message, "preview");
    }

    // ──────────────────────────────────────────────────────────────────
    // Error panel / retry
    // ──────────────────────────────────────────────────────────────────

    private void HandleCameraError(Exception ex)
    {
        // Not-streaming and timeout errors get fixed wording, and access-denied and in-use errors
        // get their own. Anything else shows a plain error with no retry timer.
        if (ex is CameraNotStreamingException)
        {
            ShowRetryablePanel("CameraNotStreaming", ex.Message);
            return;
        }
        if (ex is TimeoutException)
        {
            ShowRetryablePanel("CameraOpenTimeout", "Camera is taking long to start. Retrying...");
            return;
        }

        var retryable = DescribeRetryableCameraFailure(ex.HResult, ex.Message);
        if (retryable != null)
        {
            ShowRetryablePanel($"StartPreviewAsync-failed HResult=0x{ex.HResult:X8}", retryable);
            return;
        }

        _logger.LogWarning("UI: showing 'Failed to start camera' panel HResult=0x{HResult:X8} msg={Msg}", ex.HResult, ex.Message);
        _onError("Failed to start camera: " + ex.Message);
    }

    /// <summary>
    /// Returns null when the failure is neither access-denied nor in-use, so callers supply their
    /// own wording.
    /// </summary>
    private static string? DescribeRetryableCameraFailure(int hresult, string? message)
    {
        uint code = (uint)hresult;
        if (CameraFailureCodes.IsAccessDenied(code, message))
            return "Camera access is blocked. Check Windows camera privacy settings; it will reconnect automatically.";
        if (CameraFailureCodes.IsInUse(code, message))
            return "Camera is in use by another application. Will retry when available...";
        return null;
    }

    /// <summary>
    /// Shows the text and starts the retry timer; StartRetryTimer does nothing when the preview is
    /// no longer wanted.
    /// </summary>
    private void ShowRetryablePanel(string from, string text)
    {
        var recorderState = _getRecorderState?.Invoke() ?? "unknown";
        _logger.LogWarning("UI: showing camera error panel (from={From} recorderState={State}): {Text}", from, recorderState, text);
        _onError(text);
        StartRetryTimer();
    }

    /// <summary>
    /// One timer at a time, ticking every 2 s. The generation is read at tick time, because the
    /// restart in each tick bumps it, so the check only filters work superseded between the tick
    /// and gate entry.
    /// </summary>
    private void StartRetryTimer()
    {
        if (!_previewWanted) return;
        if (_cameraRetryTimer != null) return;

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += (_, _) =>
        {
            int gen = Volatile.Read(ref _generation);
            _ = RunExclusiveAsync("RetryTick", () => RetryTickCore(gen));
        };
        _cameraRetryTimer = timer;
        timer.Start();
        _logger.LogInformation("Camera retry timer started");
    }

    private async Task RetryTickCore(int gen)
    {
        if (gen != Volatile.Read(ref _generation)) return;
        // The timer was retired while the tick waited for the gate.
        if (_cameraRetryTimer == null) return;
        if (!_previewWanted)
        {
            StopRetryTimer();
            return;
        }

        var recorderState = _getRecorderState?.Invoke() ?? "unknown";
        if (recorderState != "Idle" && recorderState != "unknown")
        {
            _logger.LogInformation("Camera retry timer: recorder is {State} — skipping this tick", recorderState);
            return;
        }
        // A pending fault verdict decides instead of a restart.
        if (_faultResolveTimer != null)
        {
            _logger.LogInformation("Camera retry timer: fault resolution pending — skipping this tick");
            return;
        }

        _logger.LogInformation("Camera retry timer: attempting to restart preview");
        // A successful start retires the timer through RetireRetryAndClearPanel; a failure leaves
        // it ticking for the next attempt.
        await StopPreviewCore();
        await StartPreviewCore(_currentCamera, "retryTimer");
    }

    private void StopRetryTimer()
    {
        if (_cameraRetryTimer == null) return;
        _cameraRetryTimer.Stop();
        _cameraRetryTimer = null;
        _logger.LogInformation("Camera retry timer stopped");
    }

    private void RetireRetryAndClearPanel()
    {
        bool hadTimer = _cameraRetryTimer != null;
        StopRetryTimer();
        // Only an error raised together with a retry timer is cleared here; the plain "Failed to
        // start camera" error is left alone.
        if (hadTimer)
            _onClearError();
    }

    // ──────────────────────────────────────────────────────────────────
    // Mid-session quality re-apply
    // ──────────────────────────────────────────────────────────────────
    /// <summary>
    /// Restarts the running preview at the current quality setting.
    /// Called when the user changes the Quality dropdown during a session.
    /// </summary>
    public Task ReapplyCurrentQualityAsync() => RunExclusiveAsync("ReapplyQuality", ReapplyCurrentQualityCore);

    private async Task ReapplyCurrentQualityCore()
    {
        var quality = _settings.CameraQualityLevel;

        // Nothing to re-apply without a camera and a running capture or DirectShow source.
        if (_currentCamera == null || (_previewCapture == null && _previewFrameSource == null))
        {
            _logger.LogInformation("ReapplyCurrentQualityAsync skipped: preview not active (target={Quality})", quality);
            return;
        }

        // DirectShow path: there is no format to re-pick.
        if (_previewFrameSource != null)
        {
            _logger.LogInformation("ReapplyCurrentQualityAsync skipped: DirectShow preview has no selectable format (target={Quality})", quality);
            return;
        }

        var recorderState = _getRecorderState?.Invoke() ?? "unknown";
        if (recorderState != "Idle" && recorderState != "unknown")
        {
            _logger.LogInformation("ReapplyCurrentQualityAsync skipped: recorder is {State} (deferred until Idle)", recorderState);
            return;
        }

        _logger.LogInformation("ReapplyCurrentQualityAsync: restarting preview at {Quality}", quality);

        var snapshot = _currentCamera;
        await StopPreviewCore();
        // StartPreviewCore reads CameraQualityLevel again, so the restart uses the new setting.
        await StartPreviewCore(snapshot, "ReapplyCurrentQualityAsync");
    }

    // ──────────────────────────────────────────────────────────────────
    // Recording handoff
    // ──────────────────────────────────────────────────────────────────

    /// <summary>
    /// Before a recording starts: hand a healthy preview capture to the recorder, or tear
    /// an unhealthy one down so the recorder creates its own.
    /// </summary>
    public async Task ReleaseForRecordingAsync()
    {
        // The wait is bounded at 3 s. On timeout the preview is left as it is, and the recording
        // start continues.
        long waitStart = Environment.TickCount64;
        if (!await _controlGate.WaitAsync(ReleaseForRecordingGateTimeout))
        {
            _logger.LogError("ReleaseForRecordingAsync: control gate not acquired within {Timeout}ms — a preview command is wedged; proceeding without the health handoff",
                (int)ReleaseForRecordingGateTimeout.TotalMilliseconds);
            return;
        }

        try
        {
            long waited = Environment.TickCount64 - waitStart;
            // Waits over 250 ms are logged as a warning.
            if (waited > 250)
                _logger.LogWarning("ReleaseForRecordingAsync waited {Waited}ms on the control gate before running", waited);

            // Errors are logged, not thrown, so the recording start is never blocked by the
            // preview.
            try { await ReleaseForRecordingCore(); }
            catch (Exception ex) { _logger.LogError(ex, "ReleaseForRecordingAsync threw"); }
        }
        finally { _controlGate.Release(); }
    }

    private async Task ReleaseForRecordingCore()
    {
        // A handoff is judged only from idle.
        var recorderState = _getRecorderState?.Invoke() ?? "unknown";
        if (recorderState != "Idle" && recorderState != "unknown")
        {
            _logger.LogWarning("ReleaseForRecordingAsync while recorder is {State} — ignored", recorderState);
            return;
        }

        // Without a MediaCapture there is nothing to judge or tear down.
        if (_previewCapture == null)
        {
            _logger.LogInformation(_previewFrameSource != null
                ? "Recording start: DirectShow preview running; the recorder shares its capture graph"
                : "Recording start: no preview MediaCapture to share");
            return;
        }

        long now = Environment.TickCount64;
        long frameAge = now - Volatile.Read(ref _lastFrameTicks);
        long faultAge = now - Volatile.Read(ref _faultTicks);
        long frames = Interlocked.Read(ref _frameCountThisPreview);
        // Faulted with no frame since the fault. For example, a fault 500 ms ago and a last frame
        // 1200 ms ago counts as faulted without frames.
        bool faultedWithoutFrames = _captureFaulted && !(frameAge < faultAge);

        // Either a fault with no later frame or a last frame over 2000 ms old leads to teardown.
        if (faultedWithoutFrames || frameAge > StaleSharedCaptureMs)
        {
            _logger.LogWarning("Recording start: preview MediaCapture unhealthy (faulted={Faulted}, lastFrame={FrameAge}ms ago, frames={Frames}) — tearing it down; recorder will create its own",
                _captureFaulted, frameAge, frames);
            // Only a fault older than the grace period is blamed on the format, so a fresh one is
            // not judged too early.
            if (faultedWithoutFrames && faultAge >= FaultGraceMs)
                JudgeFormatAfterFailure(_faultCode, _faultMessage);
            RetireRetryAndClearPanel();
            await StopPreviewCore();
            // The camera is forgotten, so neither the retry loop nor a quality re-apply restarts
            // the preview during the recording.
            _currentCamera = null;
            return;
        }

        // A fault followed by frames is cleared as spurious here; a grace timer still pending then
        // finds the flag cleared and returns.
        if (_captureFaulted)
        {
            _captureFaulted = false;
            _faultGraceExtended = false;
            RetireRetryAndClearPanel();
            _logger.LogInformation("Recording start: capture fault treated as spurious (frames flowing, last frame {FrameAge}ms ago)", frameAge);
        }

        _logger.LogInformation("Recording start: preview MediaCapture is shared with recorder (lastFrame={FrameAge}ms ago, frames={Frames})",
            frameAge, frames);
    }

    // ──────────────────────────────────────────────────────────────────
    // Format selection / frames
    // ──────────────────────────────────────────────────────────────────

    private async Task ApplyQualityToPreviewAsync(RecordKit.Recorders.QualityLevel quality, RecordKit.Sources.RKCamera camera)
    {
        // Needs the published capture; StartPreviewCore calls this right after publishing it.
        if (_previewCapture == null) return;

        // The quality level maps to the resolution the picker aims for.
        var (reqW, reqH) = quality.GetCameraResolution();

        try
        {
            var controller = _previewCapture.VideoDeviceController;

            // Candidates come from the VideoRecord stream, with anything other than video
            // properties filtered out.
            var allFormats = controller.GetAvailableMediaStreamProperties(MediaStreamType.VideoRecord)
                .OfType<Windows.Media.MediaProperties.VideoEncodingProperties>()
                .ToList();
            var before = controller.GetMediaStreamProperties(MediaStreamType.VideoRecord) as Windows.Media.MediaProperties.VideoEncodingProperties;
            string beforeDesc = before != null ? $"{before.Width}x{before.Height} {before.Subtype} {FpsString(before)}fps" : "<unknown>";

            string? note = null;
            // The picker may return null and may set a note explaining its choice.
            var fmt = VideoFormatPicker.PickBestForCamera(allFormats, reqW, reqH, camera.Id, ref note);
            _logger.LogInformation(
                "Preview format apply: target {Quality} {RW}x{RH}, before={Before}, candidates={Count}: {Summary}",
                quality, reqW, reqH, beforeDesc, allFormats.Count, VideoFormatPicker.Summarize(allFormats));
            if (note != null)
                _logger.LogInformation("Preview format: {Note}", note);
            if (fmt != null)
                {
                // The properties read back after setting describe what the device accepted, and
                // they become CurrentFormatDescription.
                await controller.SetMediaStreamPropertiesAsync(MediaStreamType.VideoRecord, fmt);
                var after = controller.GetMediaStreamProperties(MediaStreamType.VideoRecord) as Windows.Media.MediaProperties.VideoEncodingProperties;
                string afterDesc = after != null ? $"{after.Width}x{after.Height} {after.Subtype} {FpsString(after)}fps" : "<unknown>";
                string why = VideoFormatPicker.ExplainSubtype(fmt, allFormats);
                _logger.LogInformation(
                    "Preview format set to {Quality}: requested {RW}x{RH}, picked {PW}x{PH} {PSubtype} {PFps}fps ({Why}), after={After}",
                    quality, reqW, reqH, fmt.Width, fmt.Height, fmt.Subtype, FpsString(fmt), why, afterDesc);
                CurrentFormatDescription = afterDesc;

                _dispatcherQueue.TryEnqueue(() =>
                {
                    FormatChanged?.Invoke(this, EventArgs.Empty);
                });
            }
            else
                _logger.LogWarning("Preview format: no available stream properties for {Quality} (candidates={Count})",
                    quality, allFormats.Count);
        }
        catch (Exception ex)
        {
            // A failed apply is only logged; the start goes on with the device's current format.
            _logger.LogWarning(ex, "Failed to apply {Quality} ({W}x{H}) to preview HResult=0x{HResult:X8}", quality, reqW, reqH, ex.HResult);
        }
    }

    /// <summary>
    /// Runs on the reader's thread. The sender check drops frames from a reader that is being
    /// stopped.
    /// </summary>
    private void OnPreviewFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        if (sender != _previewReader) return;

        SoftwareBitmap? bgra8 = null;
        try
        {
            // The latest frame is disposed when this block ends; only the converted copy is used
            // after that.
            using var rawFrame = sender.TryAcquireLatestFrame();
            if (rawFrame == null) return;

            var bitmap = rawFrame.VideoMediaFrame?.SoftwareBitmap;
            // Frames without a bitmap are counted, but they update neither the frame clock nor the
            // frame count, so the fault and first-frame logic treat them as no frame.
            if (bitmap == null)
            {
                Interlocked.Increment(ref _framesWithoutImageThisPreview);
                if (Interlocked.Exchange(ref _loggedFrameWithoutBitmap, 1) == 0)
                    _logger.LogWarning("Preview FrameArrived: frame without a SoftwareBitmap — not shown: {Frame}", CameraFrameDiagnostics.DescribeUndisplayable(rawFrame));
                return;
            }
            Volatile.Write(ref _lastFrameTicks, Environment.TickCount64);
            // The first frame of each preview tells the blocklist this camera delivers frames.
            if (Interlocked.Increment(ref _frameCountThisPreview) == 1)
            {
                // First frame of this preview: record that this camera delivers frames.
                CameraFormatBlocklist.RecordFramesDelivered(_currentCamera?.Id);
            }

            // Convert yields a BGRA8 premultiplied copy whose bytes can be copied straight into
            // the scratch buffer.
            bgra8 = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Preview FrameArrived: failed to acquire/convert frame");
            bgra8?.Dispose();
            return;
        }

        try
        {
            // False means no swap chain, a size mismatch or a failed present; the logging helper
            // sorts out the mismatch case.
            if (!PresentBgra8ToSwapChain(bgra8!))
            {
                LogFrameSizeMismatchOnce(bgra8!.PixelWidth, bgra8.PixelHeight);
                return;
            }
            RevealPreviewSurfaceOnce();
        }
        finally { bgra8!.Dispose(); }
    }

    /// <summary>
    /// Logs once per preview when a frame's size doesn't match the swap chain and is
    /// therefore not shown.
    /// </summary>
    private void LogFrameSizeMismatchOnce(int frameW, int frameH)
    {
        // After the cheap flag check, the swap size is re-read under the lock. No chain, or
        // matching sizes (the frame failed for another reason), logs nothing, and Exchange ensures
        // one log line.
        if (Volatile.Read(ref _loggedFrameSizeMismatch) != 0) return;
        int swapW, swapH;
        lock (_swapLock) { swapW = _swapWidth; swapH = _swapHeight; }
        if (swapW == 0 || swapH == 0 || (frameW == swapW && frameH == swapH)) return;
        if (Interlocked.Exchange(ref _loggedFrameSizeMismatch, 1) != 0) return;
        _logger.LogWarning("Preview FrameArrived: frame {FW}x{FH} doesn't match the swap chain {SW}x{SH} — not shown",
            frameW, frameH, swapW, swapH);
    }

    /// <summary>
    /// For example, 30000/1001 gives "29.97" and 30/1 gives "30". A zero denominator is treated as
    /// 1.
    /// </summary>
    private static string FpsString(Windows.Media.MediaProperties.VideoEncodingProperties p)
    {
        var den = Math.Max(p.FrameRate.Denominator, 1u);
        return ((double)p.FrameRate.Numerator / den).ToString("0.##");
    }

    /// <summary>
    /// Source selection for the preview's MediaCapture: the shared ColorFrameSourceSelector
    /// with the preview's weighting.
    /// </summary>
    private static MediaFrameSource? FindFrameSource(MediaCapture capture)
        => ColorFrameSourceSelector.Find(capture, ColorFrameSourceSelector.ForPreview);

    // ──────────────────────────────────────────────────────────────────
    // Dispose
    // ──────────────────────────────────────────────────────────────────
    public void Dispose()
    {
        // Repeated calls return here.
        if (_disposed) return;
        _disposed = true;
        // Late callbacks must not act after disposal.
        Interlocked.Increment(ref _generation);
        StopRetryTimer();
        _faultResolveTimer?.Stop();
        _faultResolveTimer = null;

        // The teardown runs without the control gate, in the same order as StopPreviewCore:
        // reader, source, swap chain, then capture.
        if (_previewReader != null)
        {
            try { _previewReader.FrameArrived -= OnPreviewFrameArrived; } catch { }
            try { _previewReader.Dispose(); } catch { }
            _previewReader = null;
        }

        if (_previewFrameSource != null)
        {
            try { _previewFrameSource.FrameCaptured -= OnDirectShowPreviewFrame; } catch { }
            try { _previewFrameSource.CaptureFailed -= OnDirectShowCaptureFailed; } catch { }
            // Dispose is synchronous, so the source's asynchronous stop is waited on here.
            try { _previewFrameSource.StopCaptureAsync().GetAwaiter().GetResult(); } catch { }
            _previewFrameSource = null;
        }

        try { DisposeSwapChain(); } catch { }

        if (_previewCapture != null)
        {
            if (_failedHandler != null)
            {
                try { _previewCapture.Failed -= _failedHandler; } catch { }
            }
            try { _previewCapture.Dispose(); } catch { }
            _previewCapture = null;
        }

        _failedHandler = null;
    }

    // ── DirectShow mid-stream fault handling ────────────────────────────
    // The frame thread only dispatches; the UI thread checks the generation, tears
    // down and shows the retry panel.

    private void OnDirectShowCaptureFailed(object? sender, Exception ex)
    {
        // Runs on the source's thread, and only logs and queues the gated work tagged with the
        // current generation.
        _logger.LogWarning(ex, "DirectShow preview source failed mid-stream");
        int gen = Volatile.Read(ref _generation);
        _dispatcherQueue.TryEnqueue(() => _ = RunExclusiveAsync("DirectShowFailed", () => HandleDirectShowFailedCore(gen)));
    }

    private async Task HandleDirectShowFailedCore(int gen)
    {
        if (gen != Volatile.Read(ref _generation)) return;   // superseded by a newer start
        // A full teardown runs first; the retry panel then starts the timer that restarts the same
        // camera.
        await StopPreviewCore();
        // The camera was disabled meanwhile: no panel.
        if (!_previewWanted) return;
        ShowRetryablePanel("DirectShow.CaptureFailed", "Camera stopped streaming. Reconnecting...");
    }
}
