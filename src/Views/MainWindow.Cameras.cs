/*
 * Closes the window through a time-bounded hardware shutdown, and also handles camera disconnect
 * cleanup, freeze and resume of the live preview, and returning from loaded media to the live
 * camera. OnClosing cancels the first close request, stops UI timers and engineering work, runs
 * the backend stop steps in parallel under per-step timeouts and an overall deadline, releases UI
 * resources, then calls Close again. The flags _safeShutdownStarted, _closingAfterSafeShutdown and
 * _cameraOperationInProgress are shared across these methods. They stop a second shutdown, a
 * cleanup or a restart from overlapping the one already running.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class MainWindow
{
    /// <summary>
    /// Runs as async void, so e.Cancel is set before the first await, while the framework still
    /// reads it. The first close request is cancelled and starts shutdown. The Close call in the
    /// finally block re-enters here with _closingAfterSafeShutdown already true and returns at
    /// once, so the window really closes.
    /// </summary>
    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        if (_closingAfterSafeShutdown)
            return;
        if (_safeShutdownStarted)
        {
            // Further close requests during shutdown are cancelled and ignored, so the sequence
            // runs only once.
            e.Cancel = true;
            return;
        }

        e.Cancel = true;
        _safeShutdownStarted = true;
        // Holding the camera-operation flag stops DisconnectUvcCleanupAsync from taking ownership
        // and later re-enabling camera controls.
        _cameraOperationInProgress = true;
        _startupInitializationActive = false;
        // Cancels the token that FreezeOrResumeAsync passes to StartCameraSourceAsync, so a
        // restart in progress unwinds instead of bringing the stream back.
        _windowLifetimeCancellation.Cancel();
        CancelSolveMexWebsiteHold();
        _focusPollingCancellation?.Cancel();
        _ledPlusSafetyCancellation?.Cancel();
        _ledMinusSafetyCancellation?.Cancel();
        CancelFullRangeAutofocus();
        _measurementPointerTimer.Stop();
        _microscopeAccessPolicyTimer.Stop();
        StatusMessageText.Text = "Stopping camera and motor safely...";
        SetControlButtonsEnabled(false);
        ConnectButton.IsEnabled = false;
        CameraLiveButton.IsEnabled = false;
        CameraStopButton.IsEnabled = false;
        CameraRescanButton.IsEnabled = false;
        CameraResolutionSelector.IsEnabled = false;

        var shutdownWarnings = new List<string>();
        // Turns a timeout or failure of one step into a warning entry and a diagnostic instead of
        // an exception. WaitAsync only stops waiting, so a step that timed out may still be
        // running afterwards.
        async Task ObserveAsync(string stepName, Func<Task> operation, TimeSpan timeout)
        {
            try
            {
                await operation().WaitAsync(timeout).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                shutdownWarnings.Add($"{stepName}: timeout");
                _camera.RecordDiagnostic($"SAFE EXIT TIMEOUT: {stepName} did not finish within {timeout.TotalSeconds:0} seconds; continuing so the application can close without hanging.");
            }
            catch (Exception ex)
            {
                shutdownWarnings.Add($"{stepName}: {ex.GetType().Name}");
                _camera.RecordDiagnostic($"Safe exit warning during {stepName}: {ex.Message}");
            }
        }

        try
        {
            // An exception from the compare teardown is swallowed so that it cannot skip the
            // hardware release below.
            try { DisposeCompare(); } catch { }

            // Stop engineering operations before the camera and motor transports
            // shut down.
            if (_engineeringModeWindow != null)
            {
                // Awaited alone and before the backend stops, so engineering operations finish or
                // time out while the camera and motor transports are still open.
                await ObserveAsync(
                    "engineering operation and hardware restore",
                    _engineeringModeWindow.StopOperationsAsync,
                    CameraShutdownStepTimeout);
            }

            // Every shutdown step of every backend now overlaps under its own
            // independent timeout. One unusually slow cleanup cannot delay or
            // hide cleanup results from the remaining hardware/resource owners.
            var shutdownTasks = new[]
            {
                ObserveAsync("loaded media", () => _loadedMediaService.StopAsync(), AuxiliaryShutdownStepTimeout),
                ObserveAsync("video recording", () => _videoRecorder.StopAsync(), CameraShutdownStepTimeout),
                ObserveAsync("USB UVC", () => _camera.StopAsync(), CameraShutdownStepTimeout),
                ObserveAsync("MIPI CSI", () => _rpiCamera.StopAsync(), CameraShutdownStepTimeout),
                ObserveAsync("CP2102 controller", () => _serial.CloseAsync(), ControllerShutdownStepTimeout),
                ObserveAsync("performance profiler", ShutdownPerformanceProfilingAsync, AuxiliaryShutdownStepTimeout)
            };
            // Every ObserveAsync call catches its own errors, so this aggregate task only finishes
            // late and does not fault.
            var allShutdownSteps = Task.WhenAll(shutdownTasks);
            try
            {
                // A second, overall limit on top of the per-step timeouts, because the step
                // timeouts overlap rather than add up.
                await allShutdownSteps.WaitAsync(ApplicationShutdownDeadline);
            }
            catch (TimeoutException)
            {
                // The shared close path below releases the UI/resources and closes
                // the window. A hung operating-system capture call may finish later
                // on a detached worker; it never blocks the operator from quitting.
                shutdownWarnings.Add("overall shutdown: five-second deadline reached");
                _camera.RecordDiagnostic("SAFE EXIT DEADLINE: closing the window after five seconds even though one or more hardware cleanup tasks are still returning.");
                // The unfinished aggregate is handed to ObserveDetachedTask instead of being
                // awaited, and shutdown continues.
                ObserveDetachedTask(allShutdownSteps);
            }

            // If a close already went through while the steps were awaited, the release below and
            // the Close in finally are both skipped.
            if (_closingAfterSafeShutdown)
                return;

            // Unsubscribes before the UI resources are disposed, so camera events raised late by
            // detached cleanup do not reach this window.
            _camera.CaptureFailed -= OnCameraCaptureFailed;
            _camera.DiagnosticMessage -= OnCameraDiagnosticMessage;
            _rpiCamera.CaptureFailed -= OnCameraCaptureFailed;
            _rpiCamera.DiagnosticMessage -= OnCameraDiagnosticMessage;
            try { _inspectionWindow?.Close(); } catch { }
            _inspectionWindow = null;
            try { _engineeringModeWindow?.Close(); } catch { }
            _engineeringModeWindow = null;
            try { _performanceAnalyzer.Dispose(); } catch { }

            // Each disposal is wrapped on its own, so one failure does not leave the later
            // resources unreleased.
            try { _cameraBitmap?.Dispose(); } catch { }
            _cameraBitmap = null;
            StopMeasurementPointerUpdates(false);
            _measurementPointerTimer.Tick -= OnMeasurementPointerTimerTick;
            _microscopeAccessPolicyTimer.Tick -= OnMicroscopeAccessPolicyTimerTick;
            try { _measurementCursor.Dispose(); } catch { }
            try { _measurementCursorBitmap.Dispose(); } catch { }
            try { DisposeImageTools(); } catch { }
            ResetCameraFramePipeline(releaseBuffer: true);
            // The message depends only on whether any step recorded a warning. Steps that fail are
            // still attempted, so the wording stays accurate either way.
            StatusMessageText.Text = shutdownWarnings.Count == 0
                ? "Camera and controller released safely."
                : "Shutdown completed with non-fatal warnings; all release steps were attempted.";
        }
        finally
        {
            // In finally, so the window closes even if a release step above throws. The flag is
            // set before Close so that the re-entered OnClosing returns at its first check.
            if (!_closingAfterSafeShutdown)
            {
                // Shutdown timeouts above are deliberately non-blocking.
                // The close decision remains authoritative and intentionally
                // skips this method's other post-await cleanup paths.
                _closingAfterSafeShutdown = true;
                Close();
            }
        }
    }

    /// <summary>
    /// The Interlocked exchange lets only one cleanup run at a time: a second caller sees 1 and
    /// returns without waiting.
    /// </summary>
    private async Task DisconnectUvcCleanupAsync()
    {
        if (Interlocked.Exchange(ref _disconnectCleanupStarted, 1) != 0)
            return;

        // Takes the camera-operation lock only if no one holds it. During OnClosing the flag is
        // already true, so this cleanup neither takes it nor releases it.
        var lockedByRestart = !_cameraOperationInProgress;
        if (lockedByRestart)
        {
            _cameraOperationInProgress = true;
            CameraRescanButton.IsEnabled = false;
        }

        try
        {
            var cleanups = new List<Task> { _camera.StopAsync(), _rpiCamera.StopAsync() };
            // The serial controller is closed only when its transport has gone. A controller that
            // is still present stays open.
            if (!_serial.IsTransportPresent)
                cleanups.Add(_serial.CloseAsync());
            var cleanup = Task.WhenAll(cleanups);
            try
            {
                await cleanup.WaitAsync(DisconnectCleanupTimeout);
                _camera.RecordDiagnostic("DISCONNECT CLEANUP COMPLETE: failed camera transports were released without waiting for application shutdown.");
            }
            catch (TimeoutException)
            {
                _camera.RecordDiagnostic("DISCONNECT CLEANUP TIMEOUT: background cleanup was detached; the window close deadline remains authoritative.");
                ObserveDetachedTask(cleanup);
            }
            catch (Exception ex)
            {
                _camera.RecordDiagnostic($"Disconnect cleanup warning: {ex.Message}");
            }
        }
        finally
        {
            if (lockedByRestart)
            {
                _cameraOperationInProgress = false;
                // Camera controls are not re-enabled once safe shutdown has begun, even if this
                // cleanup owned the lock.
                if (!_safeShutdownStarted)
                    SetCameraControls(false, false);
            }
            // Resetting the guard lets a later disconnect run its cleanup again.
            Volatile.Write(ref _disconnectCleanupStarted, 0);
        }
    }
    /// <summary>
    /// Takes one of two paths. If the freeze stopped the live stream, it restarts the selected
    /// source. Otherwise it only drops the frozen overlay.
    /// </summary>
    private async Task FreezeOrResumeAsync()
    {
        if (_frozenCaptureStoppedLiveStream)
        {
            // A frozen capture stopped the live stream. Pressing FREEZE then
            // restarts that same live source rather than merely removing the
            // still-frame overlay.
            var source = _selectedCameraSource;
            var resolution = _selectedResolutionOption;
            // Without both a source and a resolution a restart cannot be attempted, so the frozen
            // image stays in place.
            if (source is null || resolution is null)
            {
                StatusMessageText.Text = "The selected camera is unavailable; use CAM RESCAN.";
                return;
            }

            _freezeCaptureInProgress = true;
            _cameraOperationInProgress = true;
            SetFreezeButtonState(true, true);
            StatusMessageText.Text = "Restarting the 1080p Live preview...";

            try
            {
                // Cleared before the restart so arriving frames are shown. The preserve flag keeps
                // the zoom view center through the size change the restart causes.
                _isFrozen = false;
                _preserveImageViewOnNextSourceSizeChange = true;
                if (await StartCameraSourceAsync(source, resolution, _windowLifetimeCancellation.Token))
                {
                    // Frozen frame data is cleared only after a successful restart, under the
                    // frame lock, so a failed restart leaves the frozen image intact.
                    lock (_cameraFrameLock)
                    {
                        _frozenCameraFrame = null;
                        _frozenProcessedCameraFrame = null;
                        _frozenFrameWidth = 0;
                        _frozenFrameHeight = 0;
                        _frozenCaptureStoppedLiveStream = false;
                    }
                    SetFreezeButtonState(false, false);
                    StatusMessageText.Text = "1080p Live preview resumed; Digital Zoom view center was preserved.";
                }
                else
                {
                    // On failure the frozen state is restored and the placeholder and watermark
                    // are hidden, so the still image stays visible.
                    _isFrozen = true;
                    _preserveImageViewOnNextSourceSizeChange = false;
                    CameraPlaceholderPanel.IsVisible = false;
                    CameraPreviewWatermark.IsVisible = false;
                    SetFreezeButtonState(true, false);
                    SynchronizeInspectionWindow(null);
                    StatusMessageText.Text = "Live preview could not restart. The frozen image remains available; use CAM RESCAN.";
                }
            }
            catch (OperationCanceledException) when (_windowLifetimeCancellation.IsCancellationRequested)
            {
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so the busy flags never stay
                // set and FREEZE stays clickable.
                _freezeCaptureInProgress = false;
                _cameraOperationInProgress = false;
                FreezeButton.IsEnabled = true;
            }
            return;
        }

        // The frozen capture did not stop the stream, so live display just resumes without
        // restarting the camera.
        ResumeLiveDisplayState();
        SynchronizeInspectionWindow(null);
        StatusMessageText.Text = "Live preview resumed.";
    }

    private async Task CloseLoadedMediaAsync(string reason)
    {
        // Returns if no media is loaded or if another loaded-media operation is already running.
        if (!_loadedMediaActive || _loadedMediaOperationInProgress)
            return;

        _loadedMediaOperationInProgress = true;
        CaptureLoadButton.IsEnabled = false;
        // A null path becomes an empty string, so the name in the messages is then empty instead
        // of throwing.
        var loadedName = System.IO.Path.GetFileName(_loadedMediaPath ?? string.Empty);
        try
        {
            // The generation is advanced and the active flag cleared before the service is
            // stopped, so work tied to the earlier generation can tell it is stale.
            AdvanceLoadedMediaGeneration();
            _loadedMediaActive = false;
            await _loadedMediaService.StopAsync();
            ClearLoadedMediaState();
            SetMeasurementTool(MeasurementTool.None);
            ResetCalibrationForSourceChange(false);
            ClearMeasurements();
            ClearMeasurementUndoSnapshot();

            CameraPlaceholderPanel.IsVisible = true;
            CameraPlaceholderTitle.Text = "Returning to Live camera...";
            CameraPlaceholderDetails.Text = _selectedCameraSource?.DisplayName ?? "Scanning for a camera";
            StatusMessageText.Text = $"Closing {loadedName}; restarting the selected camera...";
            await StartSelectedCameraAsync(false);
            // Reports a return to LIVE only when a camera actually started. Otherwise the status
            // set by StartSelectedCameraAsync stays.
            if (IsAnyCameraRunning)
                SetCaptureStatus($"{reason}: {loadedName} closed — returned to LIVE camera.");
        }
        finally
        {
            _loadedMediaOperationInProgress = false;
            // The load button stays disabled while a capture save is still in progress.
            CaptureLoadButton.IsEnabled = !_captureSaveInProgress;
        }
    }
}
