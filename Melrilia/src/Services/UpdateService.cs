/*
 * Checks a per-architecture update feed on a timer, downloads any newer release, and keeps it as
 * the pending update until the app applies it. The timer fires 30 seconds after construction and
 * then every 4 hours. A check returns early when no installed UpdateManager exists or when a
 * download is running or an update is already pending. After a download completes, it stores the
 * update and raises UpdateReady with the version and release notes. Applying with a restart is
 * refused unless the recorder is idle, while ApplyUpdateOnExit applies without that check.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Melrilia.Core.Models;
using Melrilia.Core.Recording;
using Velopack;

namespace Melrilia.Services;

public record UpdateReadyInfo(string Version, string NotesHtml);

public sealed class UpdateService : IDisposable
{
    // Base URL of the update feed; the per-architecture feed lives below it.
    public const string UpdateBaseUrl = "https://windows.updates.example";

    private readonly ILogger<UpdateService> _logger;
    private readonly IRecorder _recorder;
    private readonly UpdateManager? _updateManager;
    private readonly Timer _checkTimer;

    private UpdateInfo? _pendingUpdate;
    private bool _isDownloading;

    public event Action<UpdateReadyInfo>? UpdateReady;

    public bool HasPendingUpdate => _pendingUpdate != null;

    public string? PendingVersion => _pendingUpdate?.TargetFullRelease?.Version?.ToString();

    public UpdateService(ILogger<UpdateService> logger, IRecorder recorder)
    {
        _logger = logger;
        _recorder = recorder;

        // Arm64 processes use the arm64 feed; every other architecture, x86 included, uses the x64
        // feed.
        var rid = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64";
        var feedUrl = $"{UpdateBaseUrl}/{rid}/";

        try
        {
            _updateManager = new UpdateManager(feedUrl);
        }
        catch (Exception ex)
        {
            // A null manager makes every public method below return early.
            _logger.LogWarning(ex, "Failed to initialize UpdateManager (likely running in dev mode)");
            _updateManager = null;
        }

        // The returned task is discarded, so failures inside the check are seen only through its
        // own catch and logging.
        _checkTimer = new Timer(state => _ = CheckForUpdatesAsync(),
            null, TimeSpan.FromSeconds(30), TimeSpan.FromHours(4));
    }

    public async Task CheckForUpdatesAsync()
    {
        if (_updateManager is not { IsInstalled: true }) return;
        // Once an update is pending, later ticks stop checking, so a newer release is not fetched
        // until the process restarts.
        if (_isDownloading || _pendingUpdate != null) return;

        try
        {
            _logger.LogInformation("Checking for updates...");
            var updateInfo = await _updateManager.CheckForUpdatesAsync();

            if (updateInfo == null)
            {
                _logger.LogInformation("No updates available");
                return;
            }

            _logger.LogInformation("Update available: {Version}", updateInfo.TargetFullRelease.Version);

            _isDownloading = true;
            await _updateManager.DownloadUpdatesAsync(updateInfo);
            _isDownloading = false;

            _pendingUpdate = updateInfo;
            UpdateReady?.Invoke(new UpdateReadyInfo(
                updateInfo.TargetFullRelease.Version.ToString(),
                updateInfo.TargetFullRelease.NotesHTML));
        }
        catch (Exception ex)
        {
            // Clearing the flag here lets a later timer tick retry after a failed download.
            _isDownloading = false;
            _logger.LogError(ex, "Update check failed");
        }
    }

    public UpdateApplyResult ApplyUpdateAndRestart()
    {
        if (_pendingUpdate == null || _updateManager == null)
            return UpdateApplyResult.NoUpdate;

        // Any state other than Idle blocks the restart, so an active recording is never cut off by
        // the update.
        if (_recorder.State != RecordingState.Idle)
        {
            _logger.LogInformation("Update restart blocked: recorder is {State}", _recorder.State);
            return UpdateApplyResult.Blocked;
        }

        _logger.LogInformation("Applying update and restarting...");
        try
        {
            // ApplyUpdatesAndRestart normally terminates the process and
            // never returns. If it does return, the apply did not happen —
            // do NOT claim success.
            _updateManager.ApplyUpdatesAndRestart(_pendingUpdate);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply update {Version} and restart", PendingVersion);
            return UpdateApplyResult.Failed;
        }

        return UpdateApplyResult.Failed;
    }

    public void ApplyUpdateOnExit()
    {
        if (_pendingUpdate == null || _updateManager == null) return;

        _logger.LogInformation("Applying update on exit...");
        try
        {
            // A failure is only logged, so the caller's exit goes ahead without the update.
            _updateManager.ApplyUpdatesAndExit(_pendingUpdate);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply update {Version} on exit", PendingVersion);
        }
    }

    public void Dispose()
    {
        // Stops future ticks; a check already in progress is not cancelled.
        _checkTimer.Dispose();
    }
}
