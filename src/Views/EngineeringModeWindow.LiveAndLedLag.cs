/*
 * Turns analyzer and system-metric snapshots into the Engineering Mode window's live labels, and
 * keeps the resolution selectors and start buttons in step with the host's camera state. It also
 * starts the LED lag test and the resolution benchmark. Each start handler claims the operation
 * through TryBeginOperation and stores its task in _activeOperationTask. FinishOperation runs when
 * that task ends. Closing is deferred while an operation is active: CloseAfterOperationsAsync
 * stops the work, sets _allowClose and closes again. FinalizeWindowResources then tears everything
 * down exactly once. Progress that arrives from the analyzer or from benchmark code is marshalled
 * onto the UI thread before any control is touched.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class EngineeringModeWindow : Window
{
    /// <summary>
    /// Writes every live label from a single snapshot. Only the "current" FPS values use the
    /// rolling window picked in the selector, through SelectRollingFps. Average, minimum and
    /// maximum come straight from the snapshot. Display FPS packs average/min/max into one label,
    /// while input shows average on its own and min/max together.
    /// </summary>
    private void UpdateLiveUi(PerformanceAnalyzerSnapshot snapshot)
    {
        AnalyzerStateText.Text = snapshot.Active
            ? "ANALYZER ACTIVE"
            : "ANALYZER PAUSED";

        var input = snapshot.InputFps;
        var display = snapshot.DisplayFps;
        InputCurrentFpsText.Text = FormatFps(SelectRollingFps(input, _selectedRollingWindowSeconds));
        InputAverageFpsText.Text = FormatFps(input.AverageFps);
        InputRangeFpsText.Text =
            FormatFps(input.MinimumFps) + " / " + FormatFps(input.MaximumFps);

        DisplayCurrentFpsText.Text = FormatFps(SelectRollingFps(display, _selectedRollingWindowSeconds));
        DisplayRangeFpsText.Text =
            FormatFps(display.AverageFps) + " / " +
            FormatFps(display.MinimumFps) + " / " +
            FormatFps(display.MaximumFps);

        TotalInputFramesText.Text = input.TotalFrames.ToString("N0");
        TotalDisplayedFramesText.Text = display.TotalFrames.ToString("N0");
        DroppedFramesText.Text = snapshot.Drops.ApplicationTotal.ToString("N0");
        DropBreakdownText.Text =
            snapshot.Drops.PendingReplaced.ToString("N0") + " / " +
            snapshot.Drops.FrozenSkipped.ToString("N0") + " / " +
            snapshot.Drops.UiRejected.ToString("N0");

        FrameQueueText.Text =
            snapshot.Queue.PendingDepth + " / " + snapshot.Queue.Capacity + " · " +
            (snapshot.Queue.WorkerActive ? "worker active" : "worker idle");

        // Capture and decode times are always shown as "N/A". Only processing, render and internal
        // total come from the snapshot's timing.
        CaptureTimeText.Text = "N/A";
        DecodeTimeText.Text = "N/A";
        ProcessingTimeText.Text = FormatDuration(snapshot.Timing.Processing);
        RenderTimeText.Text = FormatDuration(snapshot.Timing.Render);
        InternalTotalTimeText.Text = FormatDuration(snapshot.Timing.InternalTotal);

        // The pattern matches only when a luma value is present, so null shows "N/A". For example,
        // 123.46 becomes "123.5 Y".
        LiveBrightnessText.Text = snapshot.LatestBrightnessLuma is double luma
            ? luma.ToString("0.0") + " Y"
            : "N/A";

        // Without a host, the snapshot's metadata camera is used, which is null when Metadata is
        // null. With a host, only a running engineering camera yields a descriptor. A stopped
        // camera therefore reads "Not connected" even if the snapshot still carries camera
        // metadata.
        var descriptor = _host == null
            ? snapshot.Metadata?.Camera
            : _host.EngineeringCameraRunning
                ? _host.GetEngineeringCameraDescriptor()
                : null;
        CameraSourceText.Text = descriptor == null
            ? "Not connected"
            : descriptor.DeviceName;
        CameraInterfaceText.Text = descriptor == null
            ? "Interface: N/A"
            : "Interface: " + descriptor.Interface;
        // The "0.###" format trims trailing zeros, so 30.0 prints as "30" and 29.97 stays "29.97".
        // The text reads capture resolution and rate, then preview resolution and pipeline rate,
        // then pixel format.
        ResolutionSummaryText.Text = descriptor == null
            ? "N/A"
            : "Capture " + descriptor.CaptureResolution +
              " @ " + descriptor.RequestedFps.ToString("0.###") + " fps" +
              " → preview " + descriptor.PreviewResolution +
              " @ up to " + descriptor.PipelineRequestedFps.ToString("0.###") + " fps · " +
              descriptor.PixelFormat;
    }

    /// <summary>
    /// Each value passes through its own formatting helper, which decides the text for missing
    /// readings. Throttling shows its value only when the status is available and the value is
    /// non-null; otherwise it shows "N/A".
    /// </summary>
    private void UpdateSystemUi(SystemMetricsSnapshot metrics)
    {
        CpuUsageText.Text =
            FormatPercent(metrics.SystemCpuPercent) + " system / " +
            FormatPercent(metrics.ProcessCpuPercent) + " app";
        RamUsageText.Text =
            FormatBytes(metrics.RamUsedBytes) + " / " +
            FormatBytes(metrics.RamTotalBytes);
        ProcessMemoryText.Text =
            FormatBytes(metrics.ProcessWorkingSetBytes) + " WS / " +
            FormatBytes(metrics.ProcessPrivateBytes) + " private";
        CpuTemperatureText.Text =
            FormatMetric(metrics.CpuTemperatureCelsius, "0.0", " °C");
        CpuFrequencyText.Text =
            FormatMetric(metrics.CpuFrequencyMegahertz, "0", " MHz");
        GpuUsageText.Text = FormatPercent(metrics.GpuUsagePercent);
        GpuTemperatureText.Text =
            FormatMetric(metrics.GpuTemperatureCelsius, "0.0", " °C");
        ThrottlingText.Text = metrics.ThrottlingStatus.IsAvailable
            ? metrics.ThrottlingStatus.Value ?? "N/A"
            : "N/A";
    }

    /// <summary>
    /// Rebuilds both resolution lists only when the host's options or its current resolution
    /// changed, or when force is true. An unchanged signature just refreshes the summary, so the
    /// lists and the user's current picks are not reset on every call. The method does nothing
    /// without a host or while an operation runs, so the lists stay fixed during a test.
    /// </summary>
    private void RefreshResolutionChoices(bool force = false)
    {
        if (_host == null || IsOperationActive)
        {
            return;
        }

        var options = _host.GetEngineeringResolutionOptions();
        // With options A and B and B current, the signature is "keyA|keyB#selected=keyB".
        // Switching only the current resolution therefore also triggers a rebuild.
        var signature = string.Join("|", options.Select(GetResolutionKey)) +
                        "#selected=" + GetOptionalResolutionKey(_host.EngineeringCurrentResolution);
        if (!force && string.Equals(signature, _resolutionSignature, StringComparison.Ordinal))
        {
            RefreshHardwareSummary();
            return;
        }

        _resolutionSignature = signature;
        var current = _host.EngineeringCurrentResolution;
        var choices = options.Select(option =>
        {
            return new ResolutionChoice(option.DisplayName, option, All: false);
        }).ToArray();

        LagResolutionSelector.ItemsSource = choices;
        // Preselects the choice whose option equals the host's current resolution, using
        // object.Equals. If none matches, the first choice is used, and an empty list gives null.
        LagResolutionSelector.SelectedItem =
            choices.FirstOrDefault(choice => object.Equals(choice.Option, current)) ??
            choices.FirstOrDefault();

        // The benchmark list puts an "All" entry with a null Option first. SelectedIndex is reset
        // to 0, so every rebuild reselects "All supported resolutions".
        var benchmarkChoices = new List<ResolutionChoice>
        {
            new ResolutionChoice("All supported resolutions", Option: null, All: true)
        };
        benchmarkChoices.AddRange(choices);
        BenchmarkResolutionSelector.ItemsSource = benchmarkChoices;
        BenchmarkResolutionSelector.SelectedIndex = 0;

        RefreshHardwareSummary();
    }

    /// <summary>
    /// Shows the controller summary plus capture → preview resolution, or "N/A" when the camera is
    /// not running. Button enablement changes only when no operation is active, so buttons disabled
    /// for a running test stay disabled.
    /// </summary>
    private void RefreshHardwareSummary()
    {
        if (_host == null)
        {
            return;
        }

        var controllerSummary = _host.GetEngineeringControllerSummary();
        var descriptor = _host.EngineeringCameraRunning
            ? _host.GetEngineeringCameraDescriptor()
            : null;
        LagHardwareSummaryText.Text =
            controllerSummary +
            " · Resolution: " + (descriptor == null
                ? "N/A"
                : descriptor.CaptureResolution + " → " + descriptor.PreviewResolution);

        if (!IsOperationActive)
        {
            // The lag test needs a running camera, ready LED control and a selected resolution.
            // The benchmark needs the camera and any choice, and the "All" entry counts. Burn-in
            // needs only the running camera.
            StartLagTestButton.IsEnabled = _host.EngineeringCameraRunning &&
                                          _host.EngineeringLedControlReady &&
                                          LagResolutionSelector.SelectedItem is ResolutionChoice;
            StartBenchmarkButton.IsEnabled = _host.EngineeringCameraRunning &&
                                             BenchmarkResolutionSelector.SelectedItem is ResolutionChoice;
            StartBurnInButton.IsEnabled = _host.EngineeringCameraRunning;
        }
    }

    /// <summary>
    /// Updates only the panel whose name matches _activeOperationName exactly (ordinal). These
    /// strings must equal the names passed to TryBeginOperation, such as "Resolution benchmark" in
    /// OnStartBenchmarkClick.
    /// </summary>
    private void UpdateOperationProgress(PerformanceAnalyzerSnapshot snapshot)
    {
        if (string.Equals(_activeOperationName, "Burn-in", StringComparison.Ordinal))
        {
            // Elapsed and remaining time are both clamped at zero. A zero or negative duration
            // gives 0% rather than dividing by zero. For example, 2.5 minutes into a 10-minute run
            // gives 25%, with 7.5 minutes remaining.
            var elapsed = DateTimeOffset.UtcNow - _burnInStartedAt;
            if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
            var remaining = _burnInDuration - elapsed;
            if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
            BurnInProgressBar.Value = _burnInDuration <= TimeSpan.Zero
                ? 0
                : Math.Clamp(elapsed.TotalMilliseconds /
                             _burnInDuration.TotalMilliseconds * 100.0, 0, 100);
            BurnInTimeText.Text = FormatClock(elapsed) + " / " + FormatClock(remaining);
            // The sample count is whole elapsed seconds, so 90.7 s shows 90.
            BurnInSamplesText.Text = Math.Max(0, (int)Math.Floor(elapsed.TotalSeconds)).ToString("N0");
            BurnInErrorsText.Text = snapshot.ErrorCount.ToString("N0");
        }

        if (string.Equals(_activeOperationName, "Resolution benchmark", StringComparison.Ordinal))
        {
            // The counters are read with Volatile.Read because they are shared fields. The total
            // is at least 1 to avoid dividing by zero, and completed is clamped into 0..total. For
            // example, 3 of 8 cases gives 37.5%, and a total of 0 shows 0%.
            var total = Math.Max(1, Volatile.Read(ref _benchmarkTotalCases));
            var completed = Math.Clamp(Volatile.Read(ref _benchmarkCompletedCases), 0, total);
            BenchmarkProgressBar.Value = completed * 100.0 / total;
        }
    }

    /// <summary>
    /// Escape goes through Close, so it follows the same deferred-close path as the Close button.
    /// </summary>
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        Close();
        e.Handled = true;
    }

    /// <summary>
    /// A close can end in one of three ways. If _allowClose is set, cleanup runs and the close
    /// proceeds. If an operation is active, the close is cancelled and a single stop-then-close
    /// task starts; _closeRequestInProgress stops repeated close attempts from starting more.
    /// Otherwise cleanup runs immediately.
    /// </summary>
    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_allowClose)
        {
            FinalizeWindowResources();
            return;
        }

        if (IsOperationActive)
        {
            e.Cancel = true;
            if (!_closeRequestInProgress)
            {
                _closeRequestInProgress = true;
                TrySetEngineeringStatus(
                    "Stopping the active test and restoring hardware before closing...",
                    "EngineeringModeWindow.CloseRequestStatus");
                _ = CloseAfterOperationsAsync();
            }
            return;
        }

        FinalizeWindowResources();
    }

    /// <summary>
    /// _allowClose is set before Close is invoked, so the re-entered OnWindowClosing takes its
    /// first branch instead of deferring again. On failure the flag is cleared and the window stays
    /// open, so a later Close can retry.
    /// </summary>
    private async Task CloseAfterOperationsAsync()
    {
        try
        {
            await StopOperationsAsync();
            _allowClose = true;
            await Dispatcher.UIThread.InvokeAsync(Close);
        }
        catch (Exception exception)
        {
            CrashDiagnostics.Record("EngineeringModeWindow.CloseAfterOperations", exception);
            _closeRequestInProgress = false;
            TrySetEngineeringStatus(
                "Engineering Mode could not finish closing after its active test. UM Viewer will continue running; try Close again.",
                "EngineeringModeWindow.CloseAfterOperationsStatus");
        }
    }

    /// <summary>
    /// Guarded by _cleanupStarted, so only the first call does anything. _viewReady is cleared
    /// first so the selection handlers ignore events raised during teardown. Each step has its own
    /// try/catch that records to CrashDiagnostics, so one failing step does not skip the later
    /// ones.
    /// </summary>
    private void FinalizeWindowResources()
    {
        if (_cleanupStarted)
        {
            return;
        }

        _cleanupStarted = true;
        _viewReady = false;

        try
        {
            _uiTimer.Stop();
        }
        catch (Exception exception)
        {
            CrashDiagnostics.Record("EngineeringModeWindow.Cleanup.StopTimer", exception);
        }

        try
        {
            _uiTimer.Tick -= OnUiTimerTick;
        }
        catch (Exception exception)
        {
            CrashDiagnostics.Record("EngineeringModeWindow.Cleanup.UnsubscribeTimer", exception);
        }

        try
        {
            // Cancellation happens before the Dispose further down, because calling Cancel on a
            // disposed CancellationTokenSource throws ObjectDisposedException.
            if (!_windowCancellation.IsCancellationRequested)
            {
                _windowCancellation.Cancel();
            }
        }
        catch (Exception exception)
        {
            CrashDiagnostics.Record("EngineeringModeWindow.Cleanup.CancelWindow", exception);
        }

        // Each flag is cleared before its unsubscribe or deactivate call. A repeated path
        // therefore never detaches or deactivates twice, even if the call throws.
        if (_analyzer != null && _analyzerEventsSubscribed)
        {
            _analyzerEventsSubscribed = false;
            try
            {
                _analyzer.LedProgressChanged -= OnLedProgressChanged;
            }
            catch (Exception exception)
            {
                CrashDiagnostics.Record("EngineeringModeWindow.Cleanup.UnsubscribeAnalyzer", exception);
            }
        }

        if (_analyzer != null && _analyzerActivated)
        {
            _analyzerActivated = false;
            try
            {
                _analyzer.Deactivate();
            }
            catch (Exception exception)
            {
                CrashDiagnostics.Record("EngineeringModeWindow.Cleanup.DeactivateAnalyzer", exception);
            }
        }

        // The field is cleared before disposal, so it never points to a disposed source.
        var activeCancellation = _activeOperationCancellation;
        _activeOperationCancellation = null;
        try
        {
            activeCancellation?.Dispose();
        }
        catch (Exception exception)
        {
            CrashDiagnostics.Record("EngineeringModeWindow.Cleanup.DisposeActiveCancellation", exception);
        }

        try
        {
            _windowCancellation.Dispose();
        }
        catch (Exception exception)
        {
            CrashDiagnostics.Record("EngineeringModeWindow.Cleanup.DisposeWindowCancellation", exception);
        }

        // The task is discarded, but the helper catches and records its own exceptions, so none go
        // unobserved.
        _ = DisposeSystemMetricsCollectorSafelyAsync();
    }

    private async Task DisposeSystemMetricsCollectorSafelyAsync()
    {
        try
        {
            await _systemMetricsCollector.DisposeAsync();
        }
        catch (Exception exception)
        {
            CrashDiagnostics.Record("EngineeringModeWindow.Cleanup.DisposeSystemMetricsCollector", exception);
        }
    }

    /// <summary>
    /// Setting _allowClose first means any later Close skips the deferral branch and goes straight
    /// to the already-run, idempotent cleanup.
    /// </summary>
    internal void CleanupAfterOpenFailure()
    {
        _allowClose = true;
        FinalizeWindowResources();
    }

    /// <summary>
    /// The null check and try/catch let status updates during closing or failure handling never
    /// throw. Any error is recorded under the caller's context label.
    /// </summary>
    private void TrySetEngineeringStatus(string message, string context)
    {
        try
        {
            if (EngineeringStatusText != null)
            {
                EngineeringStatusText.Text = message;
            }
        }
        catch (Exception exception)
        {
            CrashDiagnostics.Record(context, exception);
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// The handler is ignored until the view is ready. The window falls back to 5 seconds via
    /// GetSelectedInt. Labels redraw at once from a fresh snapshot instead of waiting for the next
    /// periodic update.
    /// </summary>
    private void OnRollingWindowChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_viewReady || sender is not ComboBox selector)
        {
            return;
        }

        _selectedRollingWindowSeconds = GetSelectedInt(selector, 5);
        if (_analyzer != null)
        {
            UpdateLiveUi(_analyzer.GetSnapshot());
        }
    }

    private void OnLagRoiSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_viewReady || sender is not ComboBox selector || CustomLagRoiPanel == null)
        {
            return;
        }

        // Index 3 is the custom entry, matching the fallback arm in BuildBrightnessRoi.
        CustomLagRoiPanel.IsVisible = selector.SelectedIndex == 3;
    }

    private void OnLagThresholdModeSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_viewReady || sender is not ComboBox selector || LagThresholdValueLabel == null)
        {
            return;
        }

        // The index mapping matches BuildLedLagOptions: 0 is fixed delta, 1 is percentage, and
        // anything else is the automatic mode's minimum delta.
        LagThresholdValueLabel.Text = selector.SelectedIndex switch
        {
            0 => "Threshold delta (Y)",
            1 => "Threshold change (%)",
            _ => "Minimum delta (Y)"
        };
    }

    /// <summary>
    /// This is an async void handler, so all work sits inside the try and no exception reaches the
    /// dispatcher. A false TryBeginOperation simply returns. FinishOperation runs in the finally
    /// whether the test completes, throws or is cancelled.
    /// </summary>
    private async void OnStartLagTestClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (_host == null || _analyzer == null || !TryBeginOperation("LED lag", out var cancellation))
            {
                return;
            }

            var operation = RunLedLagTestAsync(cancellation.Token);
            _activeOperationTask = operation;
            try
            {
                await operation;
            }
            finally
            {
                FinishOperation(operation);
            }
        }
        catch (Exception exception)
        {
            HandleUiHandlerFailure(
                "EngineeringModeWindow.StartLedLag",
                "LED lag test stopped after an unexpected error",
                exception);
        }
    }

    /// <summary>
    /// Parsing can throw for invalid text. The valid range depends on mode: 0.0001–100 for
    /// percentage, 0.0001–255 otherwise. The one parsed value feeds several fields. FixedDeltaLuma
    /// always receives it. BaselinePercentage gets value/100 only in percentage mode (15 → 0.15),
    /// otherwise 0.1. AutomaticMinimumDelta gets it only in automatic mode, otherwise 4.0.
    /// </summary>
    private LedLagTestOptions BuildLedLagOptions(UmLedState originalLed)
    {
        var roi = BuildBrightnessRoi();
        var mode = LagThresholdModeSelector.SelectedIndex switch
        {
            0 => LedLagThresholdMode.Fixed,
            1 => LedLagThresholdMode.PercentageFromBaseline,
            _ => LedLagThresholdMode.AutomaticNoiseBased
        };
        var value = ParseRequiredDouble(
            LagThresholdValueTextBox.Text,
            mode == LedLagThresholdMode.PercentageFromBaseline ? "threshold percentage" : "threshold luma delta",
            minimum: 0.0001,
            maximum: mode == LedLagThresholdMode.PercentageFromBaseline ? 100.0 : 255.0);
        // The on-level prefers the LED's Maximum, clamped to 1–255. When Maximum is 0 or negative,
        // the current Level is used but raised to at least 128. For example, Maximum 300 gives
        // 255, and Maximum 0 with Level 40 gives 128.
        var onLevel = originalLed.Maximum > 0
            ? Math.Clamp(originalLed.Maximum, 1, 255)
            : Math.Clamp(Math.Max(originalLed.Level, 128), 1, 255);

        return new LedLagTestOptions
        {
            CycleCount = GetSelectedInt(LagCycleCountSelector, 20),
            DirectionMode = LedLagDirectionMode.BothDirections,
            ThresholdMode = mode,
            FixedDeltaLuma = value,
            BaselinePercentage = mode == LedLagThresholdMode.PercentageFromBaseline
                ? value / 100.0
                : 0.1,
            AutomaticNoiseMultiplier = 3.0,
            AutomaticMinimumDelta = mode == LedLagThresholdMode.AutomaticNoiseBased ? value : 4.0,
            BaselineFrameCount = 5,
            BaselineSettleFrameCount = 3,
            ConsecutiveDetectionFrames = GetSelectedInt(LagConsecutiveFrameSelector, 2),
            TransitionTimeout = TimeSpan.FromSeconds(2),
            OffLevel = 0,
            OnLevel = onLevel,
            RestoreLevel = originalLed.Level,
            RestoreState = originalLed,
            Roi = roi
        };
    }

    /// <summary>
    /// Indices 0–2 are fixed presets. Any other index, including 3, builds the custom ROI, which
    /// may throw on invalid text.
    /// </summary>
    private BrightnessRoiDefinition BuildBrightnessRoi()
    {
        return LagRoiSelector.SelectedIndex switch
        {
            0 => BrightnessRoiDefinition.CenterFivePercent,
            1 => BrightnessRoiDefinition.CenterTenPercent,
            2 => BrightnessRoiDefinition.Center64Pixels,
            _ => BuildCustomBrightnessRoi()
        };
    }

    /// <summary>
    /// The text boxes take percentages from 0 to 100, which are stored as 0–1 fractions. Width and
    /// height must be at least 0.01%. The region must fit the frame: left 80 with width 30 gives
    /// 110 and throws. Left 25 with width 50 gives Left 0.25 and Width 0.5.
    /// </summary>
    private BrightnessRoiDefinition BuildCustomBrightnessRoi()
    {
        var left = ParseRequiredDouble(CustomRoiLeftTextBox.Text, "custom ROI left", minimum: 0, maximum: 100);
        var top = ParseRequiredDouble(CustomRoiTopTextBox.Text, "custom ROI top", minimum: 0, maximum: 100);
        var width = ParseRequiredDouble(CustomRoiWidthTextBox.Text, "custom ROI width", minimum: 0.01, maximum: 100);
        var height = ParseRequiredDouble(CustomRoiHeightTextBox.Text, "custom ROI height", minimum: 0.01, maximum: 100);

        if (left + width > 100.0 || top + height > 100.0)
        {
            throw new InvalidOperationException("The custom ROI must remain inside the 0-100% source frame.");
        }

        return new BrightnessRoiDefinition
        {
            Preset = BrightnessRoiPreset.CustomNormalized,
            Left = left / 100.0,
            Top = top / 100.0,
            Width = width / 100.0,
            Height = height / 100.0,
            MaximumSamples = 4096
        };
    }

    /// <summary>
    /// The analyzer event may fire on any thread. On the UI thread the update runs at once;
    /// otherwise it is posted to the UI thread.
    /// </summary>
    private void OnLedProgressChanged(LedLagProgress progress)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            ApplyLedProgress(progress);
        }
        else
        {
            Dispatcher.UIThread.Post(() => ApplyLedProgress(progress));
        }
    }

    private void ApplyLedProgress(LedLagProgress progress)
    {
        // A requested count of zero or less shows 0% instead of dividing. For example, 7 of 40
        // samples gives 17.5%, clamped to 0–100.
        LagTestProgressBar.Value = progress.RequestedSamples <= 0
            ? 0
            : Math.Clamp(progress.CompletedSamples * 100.0 / progress.RequestedSamples, 0, 100);
        LagTestStatusText.Text = progress.Message;
        if (progress.CurrentBrightness is double brightness)
        {
            LiveBrightnessText.Text = brightness.ToString("0.0") + " Y";
        }
    }

    /// <summary>
    /// The bar jumps to 100 only for a completed test. A cancelled or failed test keeps its last
    /// value, so the bar shows how far the run got. A failure without an error text reads "unknown
    /// error".
    /// </summary>
    private void UpdateLedResultUi(LedLagTestResult result)
    {
        var statistics = result.Statistics;
        LagSamplesText.Text = statistics.ValidSamples + "/" + statistics.RequestedSamples;
        LagAverageText.Text = FormatMilliseconds(statistics.AverageMilliseconds);
        LagMinimumText.Text = FormatMilliseconds(statistics.MinimumMilliseconds);
        LagMaximumText.Text = FormatMilliseconds(statistics.MaximumMilliseconds);
        LagMedianText.Text = FormatMilliseconds(statistics.MedianMilliseconds);
        LagStdDevText.Text = FormatMilliseconds(statistics.StandardDeviationMilliseconds);
        LagDirectionAverageText.Text =
            FormatMilliseconds(statistics.OffToOnAverageMilliseconds) + " / " +
            FormatMilliseconds(statistics.OnToOffAverageMilliseconds);
        LagP95Text.Text = FormatMilliseconds(statistics.P95Milliseconds);
        LagP99Text.Text = FormatMilliseconds(statistics.P99Milliseconds);
        LagSampleLogTextBox.Text = BuildLedSampleLog(result);
        LagTestProgressBar.Value = result.State == LedLagTestState.Completed
            ? 100
            : LagTestProgressBar.Value;
        LagTestStatusText.Text = result.State switch
        {
            LedLagTestState.Completed => "Completed: " + statistics.ValidSamples +
                                         " valid, " + statistics.InvalidSamples + " invalid sample(s).",
            LedLagTestState.Cancelled => "LED lag test cancelled.",
            _ => "LED lag test failed: " + (result.Error ?? "unknown error")
        };
    }

    /// <summary>
    /// Builds a fixed-width text table with one row per sample, using invariant-culture numbers.
    /// Missing detection values print as "N/A". Invalid samples with a non-blank reason get an
    /// extra indented "reason:" line.
    /// </summary>
    private static string BuildLedSampleLog(LedLagTestResult result)
    {
        var builder = new StringBuilder();
        builder.AppendLine("SEQ  CYCLE  DIRECTION  RESOLUTION  T0  T1  LAG_MS  BASE  DETECT  THRESHOLD  VALID");
        foreach (var sample in result.Samples)
        {
            builder.Append(sample.Sequence.ToString(CultureInfo.InvariantCulture).PadLeft(3)).Append("  ");
            builder.Append(sample.Cycle.ToString(CultureInfo.InvariantCulture).PadLeft(5)).Append("  ");
            builder.Append(sample.Direction.ToString().PadRight(10)).Append("  ");
            builder.Append(sample.Resolution.PadRight(10)).Append("  ");
            builder.Append(sample.CommandTimestamp).Append("  ");
            builder.Append((sample.BrightnessDetectedTimestamp?.ToString(CultureInfo.InvariantCulture) ?? "N/A")).Append("  ");
            builder.Append((sample.LagMilliseconds?.ToString("0.000", CultureInfo.InvariantCulture) ?? "N/A")).Append("  ");
            builder.Append(sample.BaselineBrightness.ToString("0.0", CultureInfo.InvariantCulture)).Append("  ");
            builder.Append((sample.DetectedBrightness?.ToString("0.0", CultureInfo.InvariantCulture) ?? "N/A")).Append("  ");
            builder.Append(sample.Threshold.ToString("0.0", CultureInfo.InvariantCulture)).Append("  ");
            builder.Append(sample.Valid ? "YES" : "NO").AppendLine();
            if (!sample.Valid && !string.IsNullOrWhiteSpace(sample.InvalidReason))
            {
                builder.Append("     reason: ").AppendLine(sample.InvalidReason);
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Cancellation and the status message are handled by CancelActiveOperation, which applies to
    /// whichever operation is active.
    /// </summary>
    private void OnStopLagTestClick(object? sender, RoutedEventArgs e)
    {
        CancelActiveOperation("Stopping LED lag test...");
    }

    /// <summary>
    /// Follows the same claim, store, await and finish pattern as the LED lag handler, with its own
    /// diagnostics context and message.
    /// </summary>
    private async void OnStartBenchmarkClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (_host == null || _analyzer == null || !TryBeginOperation("Resolution benchmark", out var cancellation))
            {
                return;
            }

            var operation = RunResolutionBenchmarkAsync(cancellation.Token);
            _activeOperationTask = operation;
            try
            {
                await operation;
            }
            finally
            {
                FinishOperation(operation);
            }
        }
        catch (Exception exception)
        {
            HandleUiHandlerFailure(
                "EngineeringModeWindow.StartResolutionBenchmark",
                "Resolution benchmark stopped after an unexpected error",
                exception);
        }
    }

    /// <summary>
    /// Always posts, even when called from the UI thread, so benchmark code on any thread can
    /// report status. The label changes on a later dispatcher pass.
    /// </summary>
    private void PostBenchmarkStatus(string message)
    {
        Dispatcher.UIThread.Post(() => BenchmarkStatusText.Text = message);
    }

    /// <summary>
    /// A total of zero or less shows 0% instead of dividing. For example, 3 of 8 gives 37.5%.
    /// </summary>
    private void PostBenchmarkProgress(int completed, int total)
    {
        Dispatcher.UIThread.Post(() =>
        {
            BenchmarkProgressBar.Value = total <= 0 ? 0 : completed * 100.0 / total;
        });
    }
}
