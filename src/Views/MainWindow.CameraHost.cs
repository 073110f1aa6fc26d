/*
 * Runs the camera side of the main window: it finds USB UVC or MIPI CSI sources, picks a
 * resolution the access policy allows, starts and stops the two capture services, and feeds frames
 * to a processing worker. A scan goes through FindCameraSourcesAsync and then
 * StartCameraSourceAsync, which records the chosen source and mode for later LIVE presses. Scan,
 * start and stop share the _cameraOperationInProgress flag, and each ends by recomputing the
 * controls from whether a service is really running. Frames come in on the capture reader thread
 * and pass to a worker task through one lock-guarded latest-frame slot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class MainWindow
{
    /// <summary>
    /// True while either capture service reports running; each operation ends by passing this to
    /// SetCameraControls, so controls follow the real state even after a failure.
    /// </summary>
    private bool IsAnyCameraRunning => _camera.IsRunning || _rpiCamera.IsRunning;

    /// <summary>
    /// Lists the cameras, UVC first; the Raspberry Pi camera is looked for only when no UVC camera
    /// answers within the discovery attempts, then starts the preferred or first source.
    /// </summary>
    private async Task<bool> ScanAndStartCameraAsync(
        CancellationToken cancellationToken,
        bool resetDiagnostics,
        string diagnosticContext,
        CameraSourceOption? preferredSource = null,
        CameraResolutionOption? preferredResolution = null)
    {
        // The current camera and mode are preferred, so a rescan reopens them when still present.
        preferredSource ??= _selectedCameraSource;
        preferredResolution ??= _selectedResolutionOption;
        // The earlier value is restored in finally rather than cleared, so a caller that had
        // already set the flag keeps it set.
        var previousOperationState = _cameraOperationInProgress;
        _cameraOperationInProgress = true;
        if (resetDiagnostics)
            _camera.ClearDiagnostics();
        _camera.RecordDiagnostic("CAMERA SCAN: " + diagnosticContext);
        // The first argument marks an operation in progress and the second whether a camera runs,
        // as UpdateCameraControls shows; here that is busy and not running.
        SetCameraControls(true, false);
        SetCameraState("CAM Scanning", "#FFCC66");
        CameraPlaceholderPanel.IsVisible = true;
        CameraPlaceholderTitle.Text = "Scanning for cameras...";
        CameraPlaceholderDetails.Text = "USB UVC first, then MIPI CSI";
        try
        {
            await StopAllCameraBackendsAsync();
            var sources = await FindCameraSourcesAsync(cancellationToken);
            // The flag is raised while the item list is replaced, because a new ItemsSource can
            // change the selection.
            _updatingCameraSelector = true;
            try
            {
                CameraSelector.ItemsSource = sources;
            }
            finally
            {
                _updatingCameraSelector = false;
            }
            _cameraSourceCount = sources.Count;

            // Clearing the remembered source and mode means a later LIVE press with nothing
            // selected falls back to a fresh scan.
            if (sources.Count == 0)
            {
                _selectedCameraSource = null;
                _selectedResolutionOption = null;
                ClearResolutionSelector();
                CameraDeviceText.Text = "No camera";
                CameraModeText.Text = "--";
                SetCameraState("CAM Not found", "#FF8A80");
                CameraPlaceholderTitle.Text = "No camera found";
                CameraPlaceholderDetails.Text = "Connect a USB UVC or MIPI CSI camera, then press RESCAN.";
                StatusMessageText.Text = "No USB UVC or MIPI CSI camera was found.";
                _camera.RecordDiagnostic("CAMERA SCAN: no USB UVC or MIPI CSI camera was found.");
                return false;
            }

            // The list holds either only UVC or only MIPI CSI sources, so a remembered UVC camera
            // that was unplugged falls back to the first listed source.
            var source = FindEquivalentCameraSource(sources, preferredSource) ?? sources[0];
            return await StartCameraSourceAsync(source, preferredResolution, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            _camera.RecordDiagnostic("CAMERA SCAN failed: " + ex.Message);
            ShowCameraError(ex.Message);
            return false;
        }
        finally
        {
            // Runs on every path, including the early return for no camera and after a failed
            // start.
            _cameraOperationInProgress = previousOperationState;
            SetCameraControls(false, IsAnyCameraRunning);
        }
    }

    private async Task<IReadOnlyList<CameraSourceOption>> FindCameraSourcesAsync(
        CancellationToken cancellationToken)
    {
        // A verified microscope's own UVC camera may enumerate late, so it is waited for longer
        // before MIPI CSI is considered.
        var attempts = IsVerifiedUmMicroscopeConnected
            ? VerifiedUmUvcDiscoveryAttempts
            : GeneralUvcDiscoveryAttempts;
        // With N attempts the loop waits between attempts, N−1 times, and never after the last
        // one.
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            IReadOnlyList<UvcCameraDevice> devices;
            try
            {
                // A cancellation is rethrown, because the filter below lets it pass, so it ends
                // the scan instead of moving on to MIPI CSI.
                devices = await _camera.ListDevicesAsync(cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed UVC listing counts as no UVC camera, so MIPI CSI is still tried.
                _camera.RecordDiagnostic("UVC discovery failed: " + ex.Message);
                // Breaking skips the remaining attempts and goes straight to the MIPI CSI listing.
                break;
            }

            // The first non-empty UVC listing ends discovery, so MIPI CSI cameras are never listed
            // while any UVC camera answers.
            if (devices.Count > 0)
                return devices.Select(CameraSourceOption.FromUvc).ToArray();
            _camera.RecordDiagnostic($"UVC discovery {attempt}/{attempts}: no USB UVC camera.");
            SetStartupInitializationStage(
                "UVC start — step 2/2",
                $"No USB UVC camera yet (attempt {attempt}/{attempts}).");
            if (attempt < attempts)
                await Task.Delay(UvcDiscoveryRetryDelay, cancellationToken);
        }

        // Failures here are not caught in this method; they reach the handler in
        // ScanAndStartCameraAsync, which records them and shows the error.
        var cameras = await _rpiCamera.ListDevicesAsync(cancellationToken);
        _camera.RecordDiagnostic($"MIPI CSI discovery: {cameras.Count} camera(s).");
        return cameras.Select(CameraSourceOption.FromRpi).ToArray();
    }

    /// <summary>
    /// Starts one source at the resolution the access policy allows, after stopping every capture
    /// session. Returns once the first frame has arrived, or false with the error shown.
    /// </summary>
    private async Task<bool> StartCameraSourceAsync(
        CameraSourceOption? source,
        CameraResolutionOption? resolution,
        CancellationToken cancellationToken = default)
    {
        // A default token can never be cancelled, so the window lifetime token is used instead and
        // closing the window aborts the start.
        if (!cancellationToken.CanBeCanceled)
            cancellationToken = _windowLifetimeCancellation.Token;
        if (source is null)
        {
            ShowCameraError("No camera is selected; use CAM RESCAN.");
            return false;
        }

        // Only one capture session may own a device node.
        await StopAllCameraBackendsAsync(clearImage: false);
        // The check comes after the stop, so a blocked source leaves no camera running.
        if (!IsCameraSourceAllowedByPolicy(source))
        {
            ShowUnverifiedCameraBlocked(source);
            return false;
        }

        // The selector offers only what the policy allows, so its choice is the mode that starts.
        SelectCameraSourceInUi(source);
        // Null here means the policy leaves this source no mode at all.
        var allowed = UpdateResolutionSelector(source, resolution);
        if (allowed is null)
        {
            ShowCameraError(source.DisplayName + " offers no usable mode.");
            return false;
        }

        // The source and mode are remembered before the start is tried, so after a failure LIVE
        // retries the same pair through StartSelectedCameraAsync.
        _selectedCameraSource = source;
        _selectedResolutionOption = allowed;
        _selectedCamera = source.UvcDevice;
        _selectedCameraMode = allowed.UvcMode;
        CameraDeviceText.Text = source.DisplayName;
        CameraModeText.Text = allowed.DisplayName;
        SetCameraState("CAM Starting", "#FFCC66");
        CameraPlaceholderPanel.IsVisible = true;
        CameraPlaceholderTitle.Text = "Starting camera...";
        CameraPlaceholderDetails.Text = source.DisplayName + " · " + allowed.DisplayName;
        _camera.RecordDiagnostic($"CAMERA START: {source.DisplayName} at {allowed.DisplayName}.");
        try
        {
            // The backend is chosen by which device and mode pair are both set; a UVC device
            // paired with an Rpi mode reaches the throw.
            if (source.UvcDevice is { } device && allowed.UvcMode is { } mode)
                await _camera.StartAsync(device, mode, OnCameraFrame, cancellationToken);
            else if (source.RpiDevice is { } camera && allowed.RpiMode is { } rpiMode)
                await _rpiCamera.StartAsync(camera, rpiMode, OnCameraFrame, cancellationToken);
            else
                throw new InvalidOperationException("The selected mode does not belong to the selected camera.");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            _camera.RecordDiagnostic("CAMERA START failed: " + ex.Message);
            ShowCameraError(ex.Message);
            return false;
        }

        SetCameraState("CAM Live", "#8FE388");
        StatusMessageText.Text = $"Live camera: {source.DisplayName} · {allowed.DisplayName}";
        // Callers that hold the operation flag call SetCameraControls again in their finally,
        // which replaces this state.
        SetCameraControls(false, true);
        return true;
    }

    /// <summary>
    /// Ignored while another camera operation runs, so a second LIVE press during a start or scan
    /// does nothing.
    /// </summary>
    private async Task StartSelectedCameraAsync(bool userInitiated)
    {
        if (_cameraOperationInProgress)
            return;

        // The remembered source wins over the selector, which matters after a failed start where
        // the selector may show something else.
        var source = _selectedCameraSource ?? CameraSelector.SelectedItem as CameraSourceOption;
        if (source is null)
        {
            // The scan sets and restores the operation flag itself, so it is not set here first.
            await ScanAndStartCameraAsync(
                _windowLifetimeCancellation.Token,
                resetDiagnostics: false,
                diagnosticContext: "LIVE requested before any camera was found.");
            return;
        }

        _camera.RecordDiagnostic(userInitiated
            ? "LIVE requested by the operator."
            : "Returning to the live camera.");
        _cameraOperationInProgress = true;
        SetCameraControls(true, false);
        try
        {
            await StartCameraSourceAsync(source, _selectedResolutionOption, _windowLifetimeCancellation.Token);
        }
        finally
        {
            _cameraOperationInProgress = false;
            SetCameraControls(false, IsAnyCameraRunning);
        }
    }

    /// <summary>
    /// Ignored while another operation runs; an active recording is stopped with the same reason
    /// before the capture services stop.
    /// </summary>
    private async Task StopCameraAsync(string reason)
    {
        if (_cameraOperationInProgress)
            return;

        _cameraOperationInProgress = true;
        SetCameraControls(true, false);
        try
        {
            if (_videoRecorder.IsRecording)
                await StopVideoRecordingAsync(reason);
            await StopAllCameraBackendsAsync();
            SetCameraState("CAM Stopped", "#CBD2D7");
            CameraPlaceholderPanel.IsVisible = true;
            CameraPlaceholderTitle.Text = reason;
            CameraPlaceholderDetails.Text = "Press LIVE to start the camera again.";
            StatusMessageText.Text = reason + ".";
            _camera.RecordDiagnostic("CAMERA STOP: " + reason + ".");
        }
        finally
        {
            _cameraOperationInProgress = false;
            SetCameraControls(false, IsAnyCameraRunning);
        }
    }

    /// <summary>
    /// Stops both capture services. clearImage false keeps the picture on screen (freeze, LOAD,
    /// VIX, USB reset); only stale frames still in the pipeline are dropped.
    /// </summary>
    private async Task StopAllCameraBackendsAsync(bool clearImage = true)
    {
        // Both services stop at once; if either throws, the exception surfaces only after both
        // tasks have finished.
        await Task.WhenAll(_camera.StopAsync(), _rpiCamera.StopAsync());
        if (clearImage)
            ClearCameraPreview();
        else
            ResetCameraFramePipeline();
    }

    private Task ResumeLiveAfterFreezeAsync() => FreezeOrResumeAsync();

    private Task ReleaseDisconnectedHardwareAsync() => DisconnectUvcCleanupAsync();

    /// <summary>
    /// Recomputes the controls from the shared flag and the running state without changing either.
    /// </summary>
    private void UpdateCameraControls() => SetCameraControls(_cameraOperationInProgress, IsAnyCameraRunning);

    /// <summary>
    /// Runs on the capture service's reader thread. The service reuses its buffer, so the frame is
    /// copied into the latest-frame slot (depth 1, the newest frame wins) for the processing worker.
    /// </summary>
    private void OnCameraFrame(byte[] bgra, int width, int height)
    {
        // The arrival time is taken first, before the analyzer and autofocus capture spend time on
        // the frame.
        var receivedAt = Stopwatch.GetTimestamp();
        // Interlocked because this runs on the reader thread while other threads read the
        // counters.
        var sequence = Interlocked.Increment(ref _cameraInputFrameSequence);
        var token = _performanceAnalyzer.OnInputFrame(bgra, width, height);
        // This receives the service's own buffer before the copy below, together with the analysis
        // generation read atomically.
        CaptureFullRangeAfFocusFrame(
            bgra,
            width,
            height,
            Interlocked.Read(ref _analysisSourceGeneration),
            sequence,
            receivedAt);

        string? statistics;
        var startWorker = false;
        lock (_cameraQueueGate)
        {
            // checked makes an overflowing size throw instead of wrapping; 1920x1080 gives
            // 8,294,400 bytes, and the slot is reallocated only when that length changes.
            var length = checked(width * height * 4);
            if (_latestCameraFrame is null || _latestCameraFrame.Length != length)
                _latestCameraFrame = new byte[length];
            Buffer.BlockCopy(bgra, 0, _latestCameraFrame, 0, length);
            // A frame still waiting in the slot is overwritten and counted as dropped, as
            // FrozenSkipped while frozen and PendingReplaced otherwise.
            if (_latestCameraFrameAvailable)
            {
                _cameraFramesDropped++;
                _performanceAnalyzer.RecordDrop(
                    _latestPerformanceFrameToken,
                    _isFrozen ? FrameDropReason.FrozenSkipped : FrameDropReason.PendingReplaced);
            }

            _latestCameraFrameWidth = width;
            _latestCameraFrameHeight = height;
            _latestCameraFrameReceivedAt = receivedAt;
            _latestPerformanceFrameToken = token;
            _latestCameraFrameAvailable = true;
            _cameraFramesReceived++;
            // The statistics text is built under the lock but recorded only after the lock is
            // released.
            statistics = TryBuildCameraStatisticsLocked();
            // At most one worker runs; while frozen none is started, so frames keep replacing the
            // slot and each replacement counts as a frozen drop.
            if (!_cameraProcessingWorkerActive && !_isFrozen)
            {
                _cameraProcessingWorkerActive = true;
                startWorker = true;
            }
        }

        if (statistics is not null)
            _camera.RecordDiagnostic(statistics);
        if (startWorker)
        {
            // Reports a queue depth of one, the size of the slot, before the worker starts.
            _performanceAnalyzer.SetQueueState(1, true);
            _ = Task.Run(ProcessCameraFramesLoopAsync);
        }
    }

    /// <summary>
    /// Empties both selectors and resets the option count while selector events are flagged as
    /// programmatic.
    /// </summary>
    private void ClearResolutionSelector()
    {
        _updatingResolutionSelector = true;
        try
        {
            CameraResolutionSelector.ItemsSource = null;
            TopResolutionSelector.ItemsSource = null;
        }
        finally
        {
            _updatingResolutionSelector = false;
        }
        _resolutionOptionCount = 0;
    }

    /// <summary>
    /// Selects the listed option equivalent to the source, so the selector shows the item from its
    /// current list.
    /// </summary>
    private void SelectCameraSourceInUi(CameraSourceOption? source)
    {
        _updatingCameraSelector = true;
        try
        {
            CameraSelector.SelectedItem = FindEquivalentCameraSource(
                CameraSelector.Items.OfType<CameraSourceOption>().ToArray(),
                source);
        }
        finally
        {
            _updatingCameraSelector = false;
        }
    }

    private void SelectResolutionInUi(CameraResolutionOption resolution) =>
        SynchronizeResolutionSelectors(resolution);

    /// <summary>
    /// Shows the resolution in both selectors: the same option, else the listed one of the same
    /// size. Selection events are suppressed.
    /// </summary>
    private void SynchronizeResolutionSelectors(CameraResolutionOption? resolution)
    {
        _updatingResolutionSelector = true;
        try
        {
            // Both selectors get the same choice; for example, a 1280x720 UVC option that is not
            // itself listed selects the listed UVC option of size 1280x720.
            foreach (var selector in new[] { CameraResolutionSelector, TopResolutionSelector })
            {
                var options = selector.Items.OfType<CameraResolutionOption>().ToArray();
                selector.SelectedItem = resolution is null
                    ? null
                    : options.FirstOrDefault(option => Equals(option, resolution))
                      ?? options.FirstOrDefault(option =>
                          option.Backend == resolution.Backend &&
                          GetFullRangeAfResolutionSize(option) == GetFullRangeAfResolutionSize(resolution));
            }
        }
        finally
        {
            _updatingResolutionSelector = false;
        }
    }

    /// <summary>
    /// Fills both selectors with the resolutions the access policy allows for the source and
    /// returns the one to use: the preferred one when allowed, else the largest 1080p-or-smaller
    /// one (without a verified microscope the list holds only the lowest mode within 640x480).
    /// Null when none.
    /// </summary>
    private CameraResolutionOption? UpdateResolutionSelector(
        CameraSourceOption source,
        CameraResolutionOption? preferred = null)
    {
        // Both selectors share one list instance, so they always offer the same options.
        var options = GetResolutionSelectorOptions(source, preferred);
        _updatingResolutionSelector = true;
        try
        {
            CameraResolutionSelector.ItemsSource = options;
            TopResolutionSelector.ItemsSource = options;
        }
        finally
        {
            _updatingResolutionSelector = false;
        }
        _resolutionOptionCount = options.Count;

        var match = FindEquivalentCameraResolution(source, preferred);
        // Example without a match: options 640x480, 1920x1080 and 3840x2160 sort as 0, 0 and 1 and
        // then by falling area, so 1920x1080 is chosen; if every option exceeds 1080p the largest
        // is chosen, and an empty list gives null.
        var selected = (match is null
                           ? null
                           : options.FirstOrDefault(option => Equals(option, match))
                             ?? options.FirstOrDefault(option =>
                                 GetFullRangeAfResolutionSize(option) == GetFullRangeAfResolutionSize(match)))
                       ?? options
                           .Select(option => (Option: option, Size: GetFullRangeAfResolutionSize(option)))
                           .OrderBy(item => item.Size.Width <= 1920 && item.Size.Height <= 1080 ? 0 : 1)
                           .ThenByDescending(item => (long)item.Size.Width * item.Size.Height)
                           .Select(item => item.Option)
                           .FirstOrDefault();
        // Selecting after filling keeps both selectors on the returned option, or on nothing when
        // it is null.
        SynchronizeResolutionSelectors(selected);
        return selected;
    }

    private IEnumerable<int> DrawingOrder() => BuildMeasurementSelectionOrder();

    private void OnTextReadClick(object? sender, RoutedEventArgs e) => ReadTextFromImage();

    /// <summary>
    /// Asks for the real length of the two-point reference. Null when cancelled; an empty, zero or
    /// negative entry is refused in the dialog.
    /// </summary>
    private async Task<double?> AskForManualCalibrationMillimetresAsync(double pixelLength)
    {
        var lengthBox = new TextBox { Width = 160 };
        var validation = new TextBlock { Foreground = Brush.Parse("#B5412E"), TextWrapping = TextWrapping.Wrap };
        var cancel = new Button { Content = "CANCEL", MinWidth = 88 };
        var ok = new Button { Content = "OK", MinWidth = 88 };
        var content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 9,
            Children =
            {
                new TextBlock { Text = $"Reference: {pixelLength:0.###} px", FontWeight = FontWeight.Bold },
                new TextBlock { Text = "Actual length (mm)" },
                lengthBox,
                validation,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancel, ok }
                }
            }
        };
        var dialog = new Window
        {
            Title = "MAN CAL",
            Width = 360,
            Height = 230,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = content
        };
        // Closing with null makes ShowDialog return null, the same result as closing the window
        // from its title bar.
        cancel.Click += (_, _) => dialog.Close(null);
        ok.Click += (_, _) =>
        {
            // Parsing uses the current culture; "NaN" and "Infinity" parse but fail IsFinite, and
            // "0" or "-2" fail the positive check, so the dialog stays open with the message.
            if (!double.TryParse(lengthBox.Text, out var millimetres) ||
                !double.IsFinite(millimetres) ||
                millimetres <= 0)
            {
                validation.Text = "Enter a length greater than 0 mm.";
                return;
            }
            // The boxed double comes back from ShowDialog as the double? result.
            dialog.Close(millimetres);
        };
        return await dialog.ShowDialog<double?>(this);
    }
}
