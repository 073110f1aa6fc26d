/*
 * Applies a camera access policy in the main window and carries out camera source switches,
 * resolution switches, recovery after the controller reconnects, and retries at startup. The
 * policy depends on whether a verified UM microscope controller is connected. A timer tick watches
 * for a change in that state. When verification is lost, the tick snapshots the live camera and
 * closes the serial link, then reapplies the policy, which keeps the selection, locks to the
 * lowest allowed resolution, or stops every backend and shows a blocked state. The selection
 * handlers stop all backends before starting the new choice and fall back to the previous one if
 * the start fails. Flags such as _cameraOperationInProgress and _cameraPolicyUpdateInProgress are
 * checked so these async paths return early instead of running at the same time.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class MainWindow
{
    /// <summary>
    /// Returns one selectable choice per resolution for a camera source. Within each
    /// resolution the currently active mode is preferred, then MJPG/JPEG formats,
    /// then the highest frame rate.
    /// </summary>
    private IReadOnlyList<CameraResolutionOption> GetResolutionSelectorOptions(
        CameraSourceOption source,
        CameraResolutionOption? current)
    {
        // Starts from the options the policy currently allows for this source; the query below
        // only reduces that list to one entry per width and height.
        var allowed = GetPolicyResolutionOptions(source);
        // UVC modes are compared with their pixel format; Raspberry Pi modes have no format to
        // compare.
        if (source.Backend == CameraBackend.UsbUvc)
        {
            // The first sort key is 0 only for the option matching the active mode in width,
            // height, pixel format (case ignored) and frame rate within 0.01. With no active mode
            // every option ties. Example: active 1280x720 YUY2 at 30 and a group holding MJPG 60
            // and YUY2 30 keeps YUY2 30, although MJPG 60 would win the later keys.
            var active = current?.UvcMode;
            // Options without a UVC mode are dropped. GroupBy keeps groups in order of first
            // appearance, so the result follows the order of the allowed list.
            return allowed
                .Where(option => option.UvcMode != null)
                .GroupBy(option => (option.UvcMode!.Width, option.UvcMode.Height))
                .Select(group => group
                    .OrderBy(option => active is null
                        || option.UvcMode is not { } mode
                        || mode.Width != active.Width
                        || mode.Height != active.Height
                        || !string.Equals(mode.PixelFormat,
                            active.PixelFormat,
                            StringComparison.OrdinalIgnoreCase)
                        || Math.Abs(mode.FrameRate - active.FrameRate) >= 0.01 ? 1 : 0)
                    .ThenBy(option => option.UvcMode?.PixelFormat is string format
                        && (format.Equals("MJPG", StringComparison.OrdinalIgnoreCase)
                            || format.Equals("JPEG", StringComparison.OrdinalIgnoreCase)) ? 0 : 1)
                    .ThenByDescending(option => option.UvcMode!.FrameRate)
                    .First())
                .ToArray();
        }

        // Raspberry Pi options use the same rule without a format key: the active mode is kept
        // when present, otherwise the highest frame rate wins.
        var activeRpi = current?.RpiMode;
        return allowed
            .Where(option => option.RpiMode != null)
            .GroupBy(option => (option.RpiMode!.Width, option.RpiMode.Height))
            .Select(group => group
                .OrderBy(option => activeRpi is null
                    || option.RpiMode is not { } mode
                    || mode.Width != activeRpi.Width
                    || mode.Height != activeRpi.Height
                    || Math.Abs(mode.FrameRate - activeRpi.FrameRate) >= 0.01 ? 1 : 0)
                .ThenByDescending(option => option.RpiMode!.FrameRate)
                .First())
            .ToArray();
    }

    /// <summary>
    /// Looks in a freshly scanned list for the entry that is the same physical camera as preferred.
    /// UVC entries match on equal device path (ordinal) or equal display name (case ignored).
    /// Raspberry Pi entries match on equal index and equal model. Any other backend, or a missing
    /// device object on either side, never matches. The first match wins, so of two cameras sharing
    /// a display name the earlier one is returned.
    /// </summary>
    private static CameraSourceOption? FindEquivalentCameraSource(
        IReadOnlyList<CameraSourceOption> sources,
        CameraSourceOption? preferred)
    {
        // With nothing to match against, there is no equivalent.
        if (preferred is null)
        {
            return null;
        }

        return sources.FirstOrDefault(source =>
        {
            var sameBackend = source.Backend == preferred.Backend;
            if (sameBackend)
            {
                sameBackend = source.Backend switch
                {
                    CameraBackend.UsbUvc when source.UvcDevice != null && preferred.UvcDevice != null =>
                        string.Equals(source.UvcDevice.DevicePath, preferred.UvcDevice.DevicePath, StringComparison.Ordinal) ||
                        string.Equals(source.UvcDevice.DisplayName, preferred.UvcDevice.DisplayName, StringComparison.OrdinalIgnoreCase),
                    CameraBackend.RaspberryPi when source.RpiDevice != null && preferred.RpiDevice != null =>
                        source.RpiDevice.Index == preferred.RpiDevice.Index &&
                        string.Equals(source.RpiDevice.Model, preferred.RpiDevice.Model, StringComparison.OrdinalIgnoreCase),
                    _ => false
                };
            }

            return sameBackend;
        });
    }

    private CameraResolutionOption? FindEquivalentCameraResolution(
        CameraSourceOption source,
        CameraResolutionOption? preferred)
    {
        // A mode from a different backend has no counterpart here.
        if (preferred is null || source.Backend != preferred.Backend)
        {
            return null;
        }

        // Only options the policy currently allows are candidates, so a preferred resolution the
        // policy now hides is never returned.
        var allowed = GetPolicyResolutionOptions(source);
        // An Equals match, under whatever equality CameraResolutionOption defines, is tried first.
        var exact = allowed.FirstOrDefault(option => Equals(option, preferred));
        if (exact != null)
        {
            return exact;
        }

        // Falls back first to the same size, pixel format and frame rate within 0.01, then to any
        // option of the same size, in list order. Example: preferred 1920x1080 MJPG 30 with only
        // 1920x1080 YUY2 5 allowed returns the YUY2 option by the second test; with no 1920x1080
        // at all it returns null.
        var preferredUvc = preferred.UvcMode;
        if (preferredUvc != null)
        {
            return allowed.FirstOrDefault(option =>
                       option.UvcMode is { } mode &&
                       mode.Width == preferredUvc.Width &&
                       mode.Height == preferredUvc.Height &&
                       string.Equals(mode.PixelFormat, preferredUvc.PixelFormat, StringComparison.OrdinalIgnoreCase) &&
                       Math.Abs(mode.FrameRate - preferredUvc.FrameRate) < 0.01)
                   ?? allowed.FirstOrDefault(option =>
                       option.UvcMode is { } mode &&
                       mode.Width == preferredUvc.Width &&
                       mode.Height == preferredUvc.Height);
        }

        // Reached only when preferred has no UVC mode; same two steps without the format test.
        var preferredRpi = preferred.RpiMode;
        if (preferredRpi != null)
        {
            return allowed.FirstOrDefault(option =>
                       option.RpiMode is { } mode &&
                       mode.Width == preferredRpi.Width &&
                       mode.Height == preferredRpi.Height &&
                       Math.Abs(mode.FrameRate - preferredRpi.FrameRate) < 0.01)
                   ?? allowed.FirstOrDefault(option =>
                       option.RpiMode is { } mode &&
                       mode.Width == preferredRpi.Width &&
                       mode.Height == preferredRpi.Height);
        }

        // An option with neither mode cannot be matched.
        return null;
    }

    /// <summary>
    /// A camera source is allowed when a verified UM microscope is connected, or when
    /// it offers a resolution that may be used without one.
    /// </summary>
    private bool IsCameraSourceAllowedByPolicy(CameraSourceOption? source)
    {
        // With a verified controller any non-null source passes; without one the source needs an
        // allowed lowest resolution.
        return source != null &&
               (IsVerifiedUmMicroscopeConnected || GetLowestUnverifiedResolution(source) != null);
    }

    /// <summary>
    /// Shows the blocked state while keeping the source selected in the selector. The selected
    /// camera and mode are cleared and the controls are disabled. It does not stop backends itself;
    /// ApplyCameraPolicyAfterControllerChangeAsync stops them before calling it.
    /// </summary>
    private void ShowUnverifiedCameraBlocked(CameraSourceOption source)
    {
        _selectedCamera = null;
        _selectedCameraMode = null;
        _selectedCameraSource = source;
        ClearResolutionSelector();
        SelectCameraSourceInUi(source);

        CameraDeviceText.Text = source.DisplayName;
        CameraModeText.Text = "Disabled";
        CameraPlaceholderPanel.IsVisible = true;
        CameraPreviewWatermark.IsVisible = true;
        CameraPlaceholderTitle.Text = "SolveMex UM microscope not detected";
        CameraPlaceholderDetails.Text =
            "This camera has no mode at or below 640x480 and has been disabled.";
        SetCameraState("CAM Disabled", "#FF6666");
        StatusMessageText.Text =
            "No verified CP2102/UM controller was detected. Connect a SolveMex UM microscope to use this camera.";
        _camera.RecordDiagnostic(
            $"Unverified-camera policy blocked {source.DisplayName}: its lowest available resolution exceeds 640x480.");
        SetCameraControls(false, false);
    }

    /// <summary>
    /// Reapplies the policy to the selected source after verification changes. Verified: the
    /// selector is rebuilt around the current resolution. Unverified with an allowed lowest
    /// resolution: the camera is locked to it. Unverified without one: everything is stopped and
    /// the blocked state is shown.
    /// </summary>
    private async Task ApplyCameraPolicyAfterControllerChangeAsync()
    {
        // No policy work is done once shutdown has started.
        if (_safeShutdownStarted)
        {
            return;
        }

        var source = _selectedCameraSource;
        if (source == null)
        {
            return;
        }

        if (IsVerifiedUmMicroscopeConnected)
        {
            UpdateResolutionSelector(source, _selectedResolutionOption);
            SetCameraControls(false, IsAnyCameraRunning);
            return;
        }

        // A null result means this source has no mode it may use without verification.
        var lowest = GetLowestUnverifiedResolution(source);
        if (lowest is null)
        {
            // Backends are stopped before the blocked UI appears, so no stream keeps running
            // behind it.
            await StopAllCameraBackendsAsync();
            ShowUnverifiedCameraBlocked(source);
            return;
        }

        // Kept before the selector is rebuilt, so the comparison below uses the resolution in
        // effect beforehand.
        var previous = _selectedResolutionOption;
        UpdateResolutionSelector(source, lowest);
        // Restarts only if a stream is running at a different resolution; measurements are reset
        // but calibration is kept. If the start fails, the method returns without showing the
        // locked message.
        if (IsAnyCameraRunning && !Equals(previous, lowest))
        {
            ResetMeasurementsForSourceChange(preserveCalibration: true);
            if (!await StartCameraSourceAsync(source, lowest))
            {
                return;
            }
        }

        SetCameraControls(false, IsAnyCameraRunning);
        StatusMessageText.Text =
            $"SolveMex UM microscope not detected — camera locked to {lowest.DisplayName}.";
    }

    /// <summary>
    /// Records the camera source and resolution that were actively streaming before the
    /// controller connection is released, so they can be restored after it reconnects.
    /// </summary>
    private void RememberCameraForControllerReconnect()
    {
        // Takes a snapshot only of a live camera, not of loaded media; otherwise the pending flag
        // and snapshot fields are left unchanged.
        if (!IsAnyCameraRunning || _loadedMediaActive)
        {
            return;
        }

        // RecoverCameraAfterControllerReconnectAsync reads this flag and the two fields below.
        _cameraRecoveryPendingAfterControllerReconnect = true;
        _cameraSourceBeforeControllerDisconnect = _selectedCameraSource;
        _cameraResolutionBeforeControllerDisconnect = _selectedResolutionOption;
        _camera.RecordDiagnostic(
            "CAMERA RECONNECT SNAPSHOT: live camera source and resolution were retained before CP2102 release.");
    }

    /// <summary>
    /// Clears all three together so a later reconnect cannot restore an outdated choice.
    /// </summary>
    private void ClearControllerReconnectCameraRecovery()
    {
        _cameraRecoveryPendingAfterControllerReconnect = false;
        _cameraSourceBeforeControllerDisconnect = null;
        _cameraResolutionBeforeControllerDisconnect = null;
    }

    /// <summary>
    /// Returns true when there is nothing more to do for now: no recovery pending, recovery
    /// deferred for loaded media, or the old stream still healthy. Returns false on shutdown or a
    /// failed restart. Unless forceFullRefresh is set, it first checks whether the existing stream
    /// still delivers frames; otherwise it runs a full scan that prefers the remembered source and
    /// resolution.
    /// </summary>
    private async Task<bool> RecoverCameraAfterControllerReconnectAsync(
        string reason,
        CancellationToken cancellationToken,
        bool forceFullRefresh = false)
    {
        if (!_cameraRecoveryPendingAfterControllerReconnect)
        {
            return true;
        }

        if (_safeShutdownStarted || _windowLifetimeCancellation.IsCancellationRequested)
        {
            return false;
        }

        if (_loadedMediaActive)
        {
            _camera.RecordDiagnostic(
                $"CAMERA AUTO RECOVERY DEFERRED ({reason}): loaded media is active.");
            // Deferring leaves the pending flag set, so a later call can still recover.
            return true;
        }

        // A stream that kept running through the reconnect needs no restart, and the snapshot is
        // dropped.
        if (!forceFullRefresh && await IsCameraStreamHealthyAsync(cancellationToken))
        {
            _camera.RecordDiagnostic(
                $"CAMERA AUTO RECOVERY NOT NEEDED ({reason}): the existing backend is still delivering frames.");
            ClearControllerReconnectCameraRecovery();
            SetCameraControls(false, true);
            return true;
        }

        var previousSource = _cameraSourceBeforeControllerDisconnect;
        var previousResolution = _cameraResolutionBeforeControllerDisconnect;
        SetCameraControls(true, false);
        SetCameraState("CAM Refreshing", "#FFCC66");
        CameraPlaceholderPanel.IsVisible = true;
        CameraPlaceholderTitle.Text = "Restoring camera after controller reconnect...";
        CameraPlaceholderDetails.Text =
            "Stopping stale capture, rescanning UVC and waiting for the first frame";
        StatusMessageText.Text = $"{reason} — CP2102 is ready; automatically refreshing the camera...";
        _camera.RecordDiagnostic(
            $"CAMERA AUTO RECOVERY START ({reason}): running the complete Camera Refresh path after CP2102 reconnect.");

        // The snapshot is only a preference; ScanAndStartCameraAsync works from a fresh scan.
        var success = await ScanAndStartCameraAsync(
            cancellationToken,
            resetDiagnostics: false,
            diagnosticContext: $"Automatic Camera Refresh after {reason}; CP2102 reconnect completed.",
            preferredSource: previousSource,
            preferredResolution: previousResolution);

        if (success)
        {
            _camera.RecordDiagnostic(
                $"CAMERA AUTO RECOVERY COMPLETE ({reason}): a fresh camera stream delivered its first frame.");
            // The snapshot is cleared only when the controller is verified; otherwise it stays for
            // a later recovery.
            if (IsVerifiedUmMicroscopeConnected)
            {
                ClearControllerReconnectCameraRecovery();
            }
        }
        else
        {
            // On failure the snapshot and pending flag remain, so a later call can try again.
            _camera.RecordDiagnostic(
                $"CAMERA AUTO RECOVERY INCOMPLETE ({reason}): manual Camera Refresh remains available.");
        }

        return success;
    }

    /// <summary>
    /// The stream counts as healthy if _cameraFramesReceived rises above its starting value within
    /// CameraReconnectHealthProbeTimeout, checked every CameraReconnectHealthProbeInterval. Each
    /// read takes _cameraQueueGate. The probe returns false early once no camera is running.
    /// </summary>
    private async Task<bool> IsCameraStreamHealthyAsync(CancellationToken cancellationToken)
    {
        if (!IsAnyCameraRunning)
        {
            return false;
        }

        long startingFrameCount;
        lock (_cameraQueueGate)
        {
            startingFrameCount = _cameraFramesReceived;
        }

        var probe = System.Diagnostics.Stopwatch.StartNew();
        while (probe.Elapsed < CameraReconnectHealthProbeTimeout)
        {
            // The delay comes before the first check, so even a healthy stream costs one interval.
            // Cancellation throws out of the probe.
            await Task.Delay(CameraReconnectHealthProbeInterval, cancellationToken);
            if (!IsAnyCameraRunning)
            {
                return false;
            }

            lock (_cameraQueueGate)
            {
                if (_cameraFramesReceived > startingFrameCount)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Acts only when verification differs from the last stored value. A tick skipped because
    /// another operation is busy leaves that value unchanged, so the same change is handled on a
    /// later tick.
    /// </summary>
    private async void OnMicroscopeAccessPolicyTimerTick(object? sender, EventArgs e)
    {
        if (_safeShutdownStarted || _windowLifetimeCancellation.IsCancellationRequested)
        {
            return;
        }

        var verified = IsVerifiedUmMicroscopeConnected;
        if (verified == _lastVerifiedUmMicroscopeConnected ||
            _cameraPolicyUpdateInProgress ||
            _cameraOperationInProgress ||
            _usbResetInProgress ||
            _connectInProgress)
        {
            return;
        }

        // Set before the first await, so ticks arriving during the update return early.
        _cameraPolicyUpdateInProgress = true;
        try
        {
            _lastVerifiedUmMicroscopeConnected = verified;
            // Only a loss while the serial service still holds a verified identity snapshots the
            // camera and drops the connection.
            if (!verified && _serial.VerifiedIdentity != null)
            {
                RememberCameraForControllerReconnect();

                // Release only the host-side serial handle so the normal reconnect
                // path can open it again.
                SetDisconnectedUi("SolveMex UM controller connection was lost.");
                // Close errors are ignored so the policy below is still applied.
                try
                {
                    await _serial.CloseAsync();
                }
                catch
                {
                }
            }

            // Runs for both gaining and losing verification.
            await ApplyCameraPolicyAfterControllerChangeAsync();
        }
        finally
        {
            _cameraPolicyUpdateInProgress = false;
        }
    }

    private void OnCameraDiagnosticsClick(object sender, RoutedEventArgs e)
    {
        // Toggles the panel. The text is built only when the panel opens, so it shows the lines
        // present at that moment and does not update afterwards.
        CameraDiagnosticsPanel.IsVisible = !CameraDiagnosticsPanel.IsVisible;
        if (CameraDiagnosticsPanel.IsVisible)
        {
            CameraDiagnosticsTextBox.Text = string.Join(Environment.NewLine, _cameraDiagnosticLines);
            // Moves the caret to the end of the text, where the newest lines are.
            CameraDiagnosticsTextBox.CaretIndex = CameraDiagnosticsTextBox.Text?.Length ?? 0;
        }
    }

    private async void OnCameraSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made by code (_updatingCameraSelector) and those arriving
        // during another camera operation.
        if (_updatingCameraSelector || _cameraOperationInProgress)
        {
            return;
        }

        if (IsEngineeringHardwareOperationInProgress)
        {
            // During an engineering test the selector is put back on the current source instead of
            // switching.
            if (_selectedCameraSource != null)
            {
                SelectCameraSourceInUi(_selectedCameraSource);
            }

            StatusMessageText.Text = "Camera selection is locked by the active Engineering Mode test.";
            return;
        }

        if (CameraSelector.SelectedItem is not CameraSourceOption requested)
        {
            return;
        }

        // Reselecting the current source does nothing.
        if (Equals(requested, _selectedCameraSource))
        {
            return;
        }

        // Switching sources describes a new capture environment. Any previous
        // measurement belonged to the old source and cannot be carried forward.
        ResumeLiveDisplayState();
        // Measurements are cleared, but calibration is kept across the source switch.
        ResetMeasurementsForSourceChange(preserveCalibration: true);

        // The previous source and resolution are kept for rollback.
        var previous = _selectedCameraSource;
        var previousResolution = _selectedResolutionOption;
        _cameraOperationInProgress = true;
        SetCameraControls(true, false);
        SetCameraState("CAM Switching", "#FFCC66");
        CameraPlaceholderPanel.IsVisible = true;
        CameraPlaceholderTitle.Text = "Switching camera...";
        CameraPlaceholderDetails.Text = requested.DisplayName;
        StatusMessageText.Text = $"Switching to {requested.DisplayName}...";

        try
        {
            // All backends are stopped before the new one starts, so only one capture owner exists
            // at a time.
            await StopAllCameraBackendsAsync();
            var resolution = UpdateResolutionSelector(requested);
            var success = await StartCameraSourceAsync(requested, resolution);
            // On failure, the previous source is retried at its previous resolution; with no
            // previous source, only an error is shown.
            if (!success && previous != null)
            {
                StatusMessageText.Text = "Camera switch failed; restoring the previous camera...";
                SelectCameraSourceInUi(previous);
                UpdateResolutionSelector(previous, previousResolution);
                if (await StartCameraSourceAsync(previous, previousResolution))
                {
                    StatusMessageText.Text = $"Camera switch failed; restored {previous.DisplayName}.";
                }
                else
                {
                    ShowCameraError("The selected camera could not be opened and no previous camera was restored.");
                }
            }
            else if (!success)
            {
                ShowCameraError("The selected camera could not be opened and no previous camera was restored.");
            }
        }
        finally
        {
            // Always clears the busy flag and re-enables the controls according to whether any
            // camera is running.
            _cameraOperationInProgress = false;
            SetCameraControls(false, IsAnyCameraRunning);
        }
    }

    private async void OnCameraResolutionSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Code-driven changes and busy periods are ignored. Loaded media, an engineering test, or
        // autofocus, EDOF or auto-calibration put the selectors back on the current resolution
        // instead.
        if (_updatingResolutionSelector || _cameraOperationInProgress)
        {
            return;
        }
        if (_loadedMediaActive)
        {
            SynchronizeResolutionSelectors(_selectedResolutionOption);
            return;
        }

        if (IsEngineeringHardwareOperationInProgress)
        {
            SynchronizeResolutionSelectors(_selectedResolutionOption);
            StatusMessageText.Text = "Resolution is locked by the active Engineering Mode test.";
            return;
        }

        if (_fullRangeAfInProgress || _fullRangeAfRoiSetup || _edfAutomaticCancellation != null || _autoCalibrationBusy)
        {
            SynchronizeResolutionSelectors(_selectedResolutionOption);
            StatusMessageText.Text = "Resolution is locked while F-AF, AUTO EDOF or AUTO CAL is active.";
            return;
        }

        if (sender is not ComboBox combo || combo.SelectedItem is not CameraResolutionOption requested)
        {
            return;
        }

        if (_selectedCameraSource == null)
        {
            return;
        }

        // Without verification the user cannot choose. The selector is rebuilt and the status
        // shows the locked resolution, or says the camera is disabled when there is none.
        if (!IsVerifiedUmMicroscopeConnected)
        {
            var lowest = UpdateResolutionSelector(_selectedCameraSource);
            StatusMessageText.Text = lowest == null
                ? "SolveMex UM microscope not detected; this camera has been disabled because its minimum resolution exceeds 640x480."
                : $"SolveMex UM microscope not detected — resolution is locked to {lowest.DisplayName}.";
            return;
        }

        // Choosing the current resolution only resynchronises the selectors.
        if (Equals(requested, _selectedResolutionOption))
        {
            SynchronizeResolutionSelectors(requested);
            return;
        }

        // The old scale, coordinate width and calibration revision are captured before calibration
        // is cleared. They are passed on once a start succeeds at either resolution.
        var previousCalibrationScale = _millimetresPerPixel;
        var previousCalibrationWidth = GetMeasurementCoordinateSize().Width;
        var calibrationRevision = _calibrationChangeRevisionV065;
        var calibrationSwitchSucceeded = false;

        // A resolution switch recreates the calibration coordinate space. Any
        // measurement belonged to the previous resolution and cannot be used
        // after it changes.
        ResumeLiveDisplayState();
        // Unlike a source switch, calibration is dropped here, since the pixel scale changes with
        // resolution.
        ResetMeasurementsForSourceChange(preserveCalibration: false);
        _millimetresPerPixel = null;
        UpdateCalibrationControls();

        var previous = _selectedResolutionOption;
        var source = _selectedCameraSource;
        // The selectors show the requested resolution before the backends stop.
        SynchronizeResolutionSelectors(requested);
        _cameraOperationInProgress = true;
        SetCameraControls(true, false);
        SetCameraState("CAM Switching", "#FFCC66");
        CameraPlaceholderPanel.IsVisible = true;
        CameraPlaceholderTitle.Text = "Switching resolution...";
        CameraPlaceholderDetails.Text = requested.DisplayName;
        StatusMessageText.Text = $"Switching resolution to {requested.DisplayName}...";
        _camera.RecordDiagnostic($"Resolution switch requested: {source.DisplayName} -> {requested.DisplayName}.");

        try
        {
            // Stops everything, then restarts the same source at the requested resolution.
            await StopAllCameraBackendsAsync();
            var success = await StartCameraSourceAsync(source, requested);
            if (success)
            {
                calibrationSwitchSucceeded = true;
                CompleteCalibrationResolutionSwitchV065(
                    previousCalibrationScale,
                    previousCalibrationWidth,
                    calibrationRevision);
            }
            else if (previous != null)
            {
                // If the previous resolution restarts, the calibration carry-over still runs,
                // because the switch outcome is recorded as successful.
                StatusMessageText.Text = "Resolution switch failed; restoring the previous resolution...";
                SelectResolutionInUi(previous);
                if (await StartCameraSourceAsync(source, previous))
                {
                    calibrationSwitchSucceeded = true;
                    CompleteCalibrationResolutionSwitchV065(
                        previousCalibrationScale,
                        previousCalibrationWidth,
                        calibrationRevision);
                    StatusMessageText.Text = $"Resolution switch failed; restored {previous.DisplayName}.";
                }
                else
                {
                    ShowCameraError("The selected resolution could not be opened and the previous resolution was not restored.");
                }
            }
            else
            {
                ShowCameraError("The selected resolution could not be opened and the previous resolution was not restored.");
            }
        }
        finally
        {
            // If neither start succeeded, calibration is reset rather than left half-switched.
            if (!calibrationSwitchSucceeded)
            {
                ResetCalibrationForSourceChange();
            }

            _cameraOperationInProgress = false;
            SetCameraControls(false, IsAnyCameraRunning);
        }
    }

    private async Task StartCameraAtStartupAsync(CancellationToken cancellationToken)
    {
        // The camera is only opened after the initial CP2102 identity scan has completed.
        if (!_startupCp2102ScanCompleted)
        {
            _camera.RecordDiagnostic(
                "STARTUP ORDER BLOCKED: UVC startup was requested before the CP2102 scan completed.");
            SetStartupInitializationStage(
                "Waiting for CP2102 scan",
                "The camera remains closed until controller identity scanning finishes.");
            return;
        }

        // Up to four full scans are run with waits of 1, 2 and 4 seconds between them. Example:
        // attempts 1, 2 and 3 fail, wait 1, 2 and 4 seconds, then attempt 4 fails and only a
        // diagnostic is recorded, after 7 seconds of waiting in total.
        const int maximumStartupAttempts = 4;
        for (var attempt = 1; attempt <= maximumStartupAttempts; attempt++)
        {
            // Cancellation throws here or from the delay below, ending the retries.
            cancellationToken.ThrowIfCancellationRequested();
            // If a camera is already running from elsewhere, no further attempts are made.
            if (IsAnyCameraRunning)
            {
                return;
            }

            // Diagnostics are reset only on the first attempt, so the log keeps the history of
            // every retry.
            var startedOnThisAttempt = await ScanAndStartCameraAsync(
                cancellationToken,
                resetDiagnostics: attempt == 1,
                diagnosticContext:
                    $"Automatic startup/Refresh recovery attempt {attempt}/{maximumStartupAttempts}; " +
                    "the CP2102 initialization step is complete.");
            if (startedOnThisAttempt)
            {
                return;
            }

            if (attempt == maximumStartupAttempts)
            {
                _camera.RecordDiagnostic(
                    $"Automatic startup stopped after {maximumStartupAttempts} unsuccessful attempts; " +
                    "manual RESCAN remains available.");
                return;
            }

            // Detach the previous backend before scheduling the next complete rescan.
            await StopAllCameraBackendsAsync();

            // The default arm covers attempt 3; attempt 4 has already returned above.
            var retryDelay = attempt switch
            {
                1 => TimeSpan.FromSeconds(1),
                2 => TimeSpan.FromSeconds(2),
                _ => TimeSpan.FromSeconds(4)
            };

            _camera.RecordDiagnostic(
                $"AUTOMATIC REFRESH RECOVERY: camera was not ready on startup attempt {attempt}; " +
                $"the previous capture owner was stopped cleanly. " +
                $"A full rescan will run in {retryDelay.TotalSeconds:0} second(s).");

            SetStartupInitializationStage(
                $"Camera not ready — retry {attempt + 1}/{maximumStartupAttempts}",
                $"Waiting {retryDelay.TotalSeconds:0} second(s) before trying the USB camera again.");
            SetCameraControls(true, false);
            SetCameraState("CAM Waiting", "#FFCC66");
            CameraPlaceholderTitle.Text = "Waiting for USB UVC camera...";
            CameraPlaceholderDetails.Text =
                $"Automatic retry {attempt + 1}/{maximumStartupAttempts} in {retryDelay.TotalSeconds:0} second(s)";
            StatusMessageText.Text = CameraPlaceholderDetails.Text;
            await Task.Delay(retryDelay, cancellationToken);
        }
    }
}
