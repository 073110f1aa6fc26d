/*
 * Runs the window's engineering tests and reporting: it starts burn-in runs, shows benchmark
 * results as a text table, exports a report to CSV or JSON, and starts a new live analyzer session
 * when the camera restarts or changes. Only one test runs at a time. TryBeginOperation creates a
 * cancellation source linked to the window, the caller stores the running task in
 * _activeOperationTask, and FinishOperation clears both once the task ends. Stop buttons only
 * cancel that shared source. BuildReport copies the stored result lists under _resultsGate. The
 * static helpers merge a series of system-metric samples into one snapshot, using either the mean
 * or the peak.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class EngineeringModeWindow : Window
{
    /// <summary>
    /// Builds a fixed-width text table with one line per benchmark case, padding each cell to the
    /// width of its header column so the columns line up. A missing camera or LED lag shows "N/A".
    /// InvariantCulture keeps '.' as the decimal mark, so an average of 29.97 FPS is written as
    /// "30.0" and padded left to 9 characters.
    /// </summary>
    private void UpdateBenchmarkResultUi(ResolutionBenchmarkSessionResult session)
    {
        var result = new System.Text.StringBuilder();
        result.AppendLine("CAPTURE       PREVIEW       INPUT_FPS  DISPLAY_FPS  LAG_AVG   DROPS  PROC_MS  RENDER_MS  TOTAL_MS  RESULT");
        foreach (var row in session.Results)
        {
            result.Append((row.Camera?.CaptureResolution ?? "N/A").PadRight(13)).Append(' ')
                .Append((row.Camera?.PreviewResolution ?? "N/A").PadRight(13)).Append(' ')
                .Append(row.InputFps.AverageFps.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture).PadLeft(9)).Append("  ")
                .Append(row.DisplayFps.AverageFps.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture).PadLeft(11)).Append("  ")
                .Append((row.EndToEndLedLag?.AverageMilliseconds?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "N/A").PadLeft(7)).Append("  ")
                .Append(row.Drops.ApplicationTotal.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(5)).Append("  ")
                .Append(FormatDurationValue(row.Timing.Processing).PadLeft(7)).Append("  ")
                .Append(FormatDurationValue(row.Timing.Render).PadLeft(9)).Append("  ")
                .Append(FormatDurationValue(row.Timing.InternalTotal).PadLeft(8)).Append("  ")
                .AppendLine(row.Succeeded ? "PASS" : "FAIL");
            // A case's error message goes on its own line, indented two spaces beneath that case's
            // row.
            if (!string.IsNullOrWhiteSpace(row.Error)) result.Append("  ").AppendLine(row.Error);
        }
        BenchmarkResultsTextBox.Text = result.ToString();
        // A cancelled session keeps the bar at its last value rather than jumping to 100.
        BenchmarkProgressBar.Value = session.Cancelled ? BenchmarkProgressBar.Value : 100;
        BenchmarkStatusText.Text = session.Cancelled
            ? $"Cancelled after {session.Results.Count} case(s)."
            : $"Completed {session.Results.Count} benchmark case(s).";
    }

    private void OnStopBenchmarkClick(object? sender, RoutedEventArgs e)
    {
        CancelActiveOperation("Stopping resolution benchmark...");
    }

    private void OnBurnInDurationChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The handler can fire while the window is still being built, before _viewReady is set or
        // the text box exists, so those calls are ignored.
        if (!_viewReady ||
            sender is not ComboBox selector ||
            BurnInCustomMinutesTextBox is null) return;
        // Index 4 is the Custom entry, which matches the switch in BuildBurnInOptions.
        BurnInCustomMinutesTextBox.IsEnabled = selector.SelectedIndex == 4;
    }

    /// <summary>
    /// This is an async void handler, so the outer catch is the last place an exception can be
    /// handled before it reaches the UI loop.
    /// </summary>
    private async void OnStartBurnInClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Burn-in needs a running live camera and an analyzer, and refuses to start without
            // them.
            if (_host is null || _analyzer is null || !_host.EngineeringCameraRunning)
            {
                SetEngineeringError("Start a live camera before running burn-in.");
                return;
            }
            // TryBeginOperation reports its own error when another test is active, so a false
            // result just returns.
            if (!TryBeginOperation("Burn-in", out var cancellation)) return;
            // The task is stored before it is awaited, so IsOperationActive sees it and
            // FinishOperation's reference check matches this run.
            var operation = RunBurnInAsync(cancellation.Token);
            _activeOperationTask = operation;
            // The finally block runs on success, cancellation and failure alike, so the
            // cancellation source is always released and the controls are restored.
            try { await operation; }
            finally { FinishOperation(operation); }
        }
        catch (Exception ex)
        {
            HandleUiHandlerFailure("EngineeringModeWindow.StartBurnIn", "Burn-in stopped after an unexpected error", ex);
        }
    }

    private BurnInOptions BuildBurnInOptions()
    {
        var preset = BurnInDurationSelector.SelectedIndex switch
        {
            0 => BurnInDurationPreset.TenMinutes,
            1 => BurnInDurationPreset.ThirtyMinutes,
            2 => BurnInDurationPreset.OneHour,
            3 => BurnInDurationPreset.FourHours,
            _ => BurnInDurationPreset.Custom
        };
        // Presets ignore this value. It only matters when Custom is chosen.
        var custom = TimeSpan.FromMinutes(10);
        if (preset == BurnInDurationPreset.Custom)
            custom = TimeSpan.FromMinutes(ParseRequiredDouble(BurnInCustomMinutesTextBox.Text, "custom burn-in minutes", 0.1, 1440));
        return new BurnInOptions
        {
            DurationPreset = preset,
            CustomDuration = custom,
            SampleInterval = TimeSpan.FromSeconds(1)
        };
    }

    private void OnStopBurnInClick(object? sender, RoutedEventArgs e)
    {
        CancelActiveOperation("Stopping burn-in...");
    }

    private async void OnExportCsvClick(object? sender, RoutedEventArgs e)
    {
        try { await ExportReportAsync(false); }
        catch (Exception ex) { HandleUiHandlerFailure("EngineeringModeWindow.ExportCsv", "CSV export failed", ex); }
    }
    private async void OnExportJsonClick(object? sender, RoutedEventArgs e)
    {
        try { await ExportReportAsync(true); }
        catch (Exception ex) { HandleUiHandlerFailure("EngineeringModeWindow.ExportJson", "JSON export failed", ex); }
    }

    /// <summary>
    /// Asks for a destination file, builds the full report and writes it through _reportExporter in
    /// the chosen format. The outcome goes to both the window status and the host status.
    /// </summary>
    private async Task ExportReportAsync(bool json)
    {
        // With no host or analyzer attached, the export returns without a message.
        if (_host is null || _analyzer is null) return;
        var extension = json ? "json" : "csv";
        IStorageFile? file;
        try
        {
            file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = json ? "Export Performance Analyzer JSON" : "Export Performance Analyzer CSV",
                SuggestedFileName = $"SolveMex_Performance_{DateTime.Now:yyyyMMdd_HHmmss}.{extension}",
                DefaultExtension = extension,
                FileTypeChoices = [new FilePickerFileType(json ? "Performance Analyzer JSON" : "Performance Analyzer CSV")
                {
                    Patterns = [$"*.{extension}"]
                }]
            });
        }
        catch (Exception ex)
        {
            SetEngineeringError($"Export file picker failed: {ex.Message}");
            return;
        }
        var path = file?.TryGetLocalPath();
        // A null file means the picker was dismissed, so no error is shown. A chosen file that has
        // no local path is reported as an error instead.
        if (string.IsNullOrWhiteSpace(path))
        {
            if (file is not null) SetEngineeringError("Select a local Linux file path for performance export.");
            return;
        }
        EngineeringStatusText.Text = $"Exporting complete Performance Analyzer {extension.ToUpperInvariant()} report...";
        // The report is built after the picker closes, so it includes a snapshot taken at that
        // moment.
        var report = BuildReport();
        // The window-wide token is used, so the test stop buttons do not cancel an export, but
        // closing the window does.
        var result = json
            ? await _reportExporter.ExportJsonAsync(report, path, _windowCancellation.Token)
            : await _reportExporter.ExportCsvAsync(report, path, _windowCancellation.Token);
        EngineeringStatusText.Text = result.Succeeded ? $"Export complete: {result.Path}" : $"Export failed: {result.Error}";
        _host.SetEngineeringHostStatus(EngineeringStatusText.Text ?? string.Empty);
    }

    /// <summary>
    /// Returns an empty report when the window is detached. Otherwise it combines host metadata
    /// with copies of every stored result list.
    /// </summary>
    private PerformanceAnalyzerReport BuildReport()
    {
        if (_host is null || _analyzer is null) return new PerformanceAnalyzerReport();
        var current = _analyzer.GetSnapshot(true);
        PerformanceAnalyzerSnapshot[] liveSnapshots;
        SystemMetricsSnapshot[] systemSnapshots;
        LedLagTestResult[] ledResults;
        ResolutionBenchmarkSessionResult[] benchmarks;
        BurnInSessionResult[] burnIns;
        // Each list is copied to an array inside the lock, so the report holds a fixed copy even
        // if other code adds results afterwards.
        lock (_resultsGate)
        {
            // The current snapshot is appended after the stored live snapshots, so it comes last.
            liveSnapshots = _liveSnapshots.Concat([current]).ToArray();
            systemSnapshots = _systemSnapshots.ToArray();
            ledResults = _ledResults.ToArray();
            benchmarks = _benchmarkResults.ToArray();
            burnIns = _burnInResults.ToArray();
        }
        // Installed RAM is left null when the latest system sample has no RAM total.
        var ram = _latestSystemMetrics.RamTotalBytes.IsAvailable ? (long?)_latestSystemMetrics.RamTotalBytes.Value : null;
        var session = _host.CreateEngineeringSessionMetadata("Performance Report");
        return new PerformanceAnalyzerReport
        {
            Metadata = new PerformanceReportMetadata
            {
                ApplicationVersion = _host.EngineeringApplicationVersion,
                OperatingSystem = session.OperatingSystem,
                Platform = session.Platform,
                Processor = session.Processor,
                InstalledRamBytes = ram,
                Camera = _host.GetEngineeringCameraDescriptor(),
                Notes = "Capture/decode are N/A because FFmpeg/rpicam own those external stages. Display FPS ends at Avalonia scene submission; compositor present, scan-out and monitor response are excluded."
            },
            LiveSnapshots = liveSnapshots,
            SystemMetrics = systemSnapshots,
            LedLagTests = ledResults,
            Benchmarks = benchmarks,
            BurnInSessions = burnIns
        };
    }

    private bool TryBeginOperation(string name, out CancellationTokenSource cancellation)
    {
        // On a false return the out value is null and must not be used.
        cancellation = null!;
        if (IsOperationActive)
        {
            SetEngineeringError($"Finish or stop {_activeOperationName ?? "the current test"} first.");
            return false;
        }
        // Once the window is shutting down, new operations are refused without a message.
        if (_windowCancellation.IsCancellationRequested) return false;
        // The linked source is cancelled by either a Stop button or window cancellation.
        cancellation = CancellationTokenSource.CreateLinkedTokenSource(_windowCancellation.Token);
        _activeOperationCancellation = cancellation;
        _activeOperationName = name;
        // The name must exactly match one of the literals in SetOperationControls, or no Stop
        // button is enabled.
        SetOperationControls(name);
        return true;
    }

    private void FinishOperation(Task operation)
    {
        // A finish from an older run is ignored, so it cannot clear the state of a newer
        // operation.
        if (!ReferenceEquals(_activeOperationTask, operation)) return;
        _activeOperationTask = null;
        _activeOperationName = null;
        var cancellation = _activeOperationCancellation;
        _activeOperationCancellation = null;
        // A failure while disposing the source is only recorded, so the rest of the cleanup still
        // runs.
        try { cancellation?.Dispose(); }
        catch (Exception error)
        {
            CrashDiagnostics.Record("EngineeringModeWindow.FinishOperation.DisposeCancellation", error);
        }
        // Once window cleanup has begun, the controls are no longer touched.
        if (_cleanupStarted) return;
        // Each restore step has its own try block, so if the controls fail to restore, the
        // resolution refresh still runs.
        try { SetOperationControls(null); }
        catch (Exception error)
        {
            HandleUiHandlerFailure("EngineeringModeWindow.FinishOperation.Controls", "Engineering test controls could not be restored", error);
        }
        try { RefreshResolutionChoices(true); }
        catch (Exception error)
        {
            HandleUiHandlerFailure("EngineeringModeWindow.FinishOperation.Resolutions", "Engineering resolution choices could not be refreshed", error);
        }
    }

    /// <summary>
    /// Records the exception and shows the message together with the exception text as the status.
    /// The context plus ".Status" is passed to TrySetEngineeringStatus.
    /// </summary>
    private void HandleUiHandlerFailure(string context, string message, Exception error)
    {
        CrashDiagnostics.Record(context, error);
        TrySetEngineeringStatus($"{message}: {error.Message}. UM Viewer will continue running.", $"{context}.Status");
    }

    /// <summary>
    /// An operation counts as active while its task is unfinished or its cancellation source has
    /// not been cleared. This covers the gap before the task is stored and the gap after it
    /// completes but before FinishOperation runs.
    /// </summary>
    private bool IsOperationActive => _activeOperationTask is { IsCompleted: false } ||
        _activeOperationCancellation is not null;

    private void CancelActiveOperation(string status)
    {
        EngineeringStatusText.Text = status;
        // The source may already have been disposed by FinishOperation, so a disposed-object error
        // is ignored.
        try { _activeOperationCancellation?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// A null operation means idle. Each Stop button is enabled only while the operation with its
    /// exact name is running.
    /// </summary>
    private void SetOperationControls(string? operation)
    {
        var active = operation is not null;
        StartLagTestButton.IsEnabled = !active;
        StartBenchmarkButton.IsEnabled = !active;
        StartBurnInButton.IsEnabled = !active;
        StopLagTestButton.IsEnabled = string.Equals(operation, "LED lag", StringComparison.Ordinal);
        StopBenchmarkButton.IsEnabled = string.Equals(operation, "Resolution benchmark", StringComparison.Ordinal);
        StopBurnInButton.IsEnabled = string.Equals(operation, "Burn-in", StringComparison.Ordinal);
        LagResolutionSelector.IsEnabled = !active;
        BenchmarkResolutionSelector.IsEnabled = !active;
        BenchmarkRepeatSelector.IsEnabled = !active;
        BenchmarkDurationSelector.IsEnabled = !active;
        BurnInDurationSelector.IsEnabled = !active;
        // The custom-minutes box is usable only when idle and with the Custom entry (index 4)
        // selected.
        BurnInCustomMinutesTextBox.IsEnabled = !active && BurnInDurationSelector.SelectedIndex == 4;
        if (!active) RefreshHardwareSummary();
    }

    /// <summary>
    /// Only the start and stop buttons are disabled. The selectors keep their current state.
    /// </summary>
    private void DisableAllTestControls()
    {
        StartLagTestButton.IsEnabled = false;
        StopLagTestButton.IsEnabled = false;
        StartBenchmarkButton.IsEnabled = false;
        StopBenchmarkButton.IsEnabled = false;
        StartBurnInButton.IsEnabled = false;
        StopBurnInButton.IsEnabled = false;
    }

    /// <summary>
    /// Storing the camera signature and running state here keeps SynchronizeLiveCameraSession from
    /// starting yet another session on its next call.
    /// </summary>
    private void ReactivateLiveAnalyzer(string sessionName)
    {
        if (_host is null || _analyzer is null || _windowCancellation.IsCancellationRequested) return;
        _analyzer.Activate(_host.CreateEngineeringSessionMetadata(sessionName));
        _liveCameraSignature = GetCameraDescriptorKey(_host.GetEngineeringCameraDescriptor());
        _lastCameraRunning = _host.EngineeringCameraRunning;
    }

    /// <summary>
    /// Starts a new live analyzer session when the camera starts running again or its descriptor
    /// key changes, and returns a snapshot from that new session. Otherwise it returns the given
    /// snapshot unchanged, which always happens during an active operation.
    /// </summary>
    private PerformanceAnalyzerSnapshot SynchronizeLiveCameraSession(PerformanceAnalyzerSnapshot snapshot)
    {
        if (_host is null || _analyzer is null || IsOperationActive) return snapshot;
        if (!_host.EngineeringCameraRunning)
        {
            // Recording the stopped state lets the next running check detect a restart.
            _lastCameraRunning = false;
            return snapshot;
        }
        // For example, if the camera was stopped on the previous call and is running now,
        // restarted is true and a new session starts even if the descriptor key is unchanged.
        var restarted = !_lastCameraRunning;
        _lastCameraRunning = true;
        var signature = GetCameraDescriptorKey(_host.GetEngineeringCameraDescriptor());
        if (!restarted && string.Equals(signature, _liveCameraSignature, StringComparison.Ordinal)) return snapshot;
        // The outgoing session's detail is stored before Activate replaces it.
        StoreDetailedSnapshot();
        _analyzer.Activate(_host.CreateEngineeringSessionMetadata("Engineering Mode Live"));
        _liveCameraSignature = signature;
        EngineeringStatusText.Text = restarted
            ? "Camera restarted; a new live analyzer session was started."
            : "Camera or resolution changed; a new live analyzer session was started.";
        // A fresh snapshot is returned, because the snapshot passed in belongs to the previous
        // session.
        return _analyzer.GetSnapshot(false);
    }

    private void SetEngineeringError(string message)
    {
        // Calls made off the UI thread are posted back to it. The posted call then passes this
        // check and sets the text.
        if (Dispatcher.UIThread.CheckAccess())
        {
            EngineeringStatusText.Text = message;
            _host?.SetEngineeringHostStatus(message);
            return;
        }
        Dispatcher.UIThread.Post(() => SetEngineeringError(message));
    }

    /// <summary>
    /// Uses the host's metadata, with the session name and camera replaced through a
    /// with-expression. Without a host, it creates metadata holding only those two fields.
    /// </summary>
    private PerformanceSessionMetadata CreateSessionMetadata(string sessionName,
        CameraPipelineDescriptor camera)
    {
        var host = _host?.CreateEngineeringSessionMetadata(sessionName);
        return host is null
            ? new PerformanceSessionMetadata { SessionName = sessionName, Camera = camera }
            : host with { SessionName = sessionName, Camera = camera };
    }

    /// <summary>
    /// Returns null for no samples. Otherwise each metric is merged on its own, and the timestamp
    /// comes from the last sample. Peak takes the maximum and non-peak takes the mean, except that
    /// RAM total is always averaged and throttling status is the last non-blank value.
    /// </summary>
    private static SystemMetricsSnapshot? AggregateSystemMetrics(
        IReadOnlyList<SystemMetricsSnapshot> samples, bool peak)
    {
        if (samples.Count == 0) return null;
        return new SystemMetricsSnapshot
        {
            SampledAtUtc = samples[^1].SampledAtUtc,
            SystemCpuPercent = AggregateDouble(samples.Select(sample => sample.SystemCpuPercent), peak),
            ProcessCpuPercent = AggregateDouble(samples.Select(sample => sample.ProcessCpuPercent), peak),
            RamUsedBytes = AggregateLong(samples.Select(sample => sample.RamUsedBytes), peak),
            RamTotalBytes = AggregateLong(samples.Select(sample => sample.RamTotalBytes), false),
            ProcessWorkingSetBytes = AggregateLong(samples.Select(sample => sample.ProcessWorkingSetBytes), peak),
            ProcessPrivateBytes = AggregateLong(samples.Select(sample => sample.ProcessPrivateBytes), peak),
            CpuTemperatureCelsius = AggregateDouble(samples.Select(sample => sample.CpuTemperatureCelsius), peak),
            CpuFrequencyMegahertz = AggregateDouble(samples.Select(sample => sample.CpuFrequencyMegahertz), peak),
            GpuUsagePercent = AggregateDouble(samples.Select(sample => sample.GpuUsagePercent), peak),
            GpuTemperatureCelsius = AggregateDouble(samples.Select(sample => sample.GpuTemperatureCelsius), peak),
            ThrottlingStatus = AggregateString(samples.Select(sample => sample.ThrottlingStatus))
        };
    }

    private static MetricValue<double> AggregateDouble(IEnumerable<MetricValue<double>> metrics,
        bool peak)
    {
        // Samples that are unavailable are skipped. For example, 40, unavailable and 60 give a
        // mean of 50 and a peak of 60.
        var values = metrics.ToArray();
        var available = values.Where(metric => metric.IsAvailable).Select(metric => metric.Value).ToArray();
        return available.Length == 0
            ? MetricValue<double>.Unavailable(values.FirstOrDefault()?.Detail ?? "No available samples.")
            : MetricValue<double>.Available(peak ? available.Max() : available.Average());
    }

    private static MetricValue<long> AggregateLong(IEnumerable<MetricValue<long>> metrics,
        bool peak)
    {
        var values = metrics.ToArray();
        var available = values.Where(metric => metric.IsAvailable).Select(metric => metric.Value).ToArray();
        return available.Length == 0
            ? MetricValue<long>.Unavailable(values.FirstOrDefault()?.Detail ?? "No available samples.")
            : MetricValue<long>.Available(peak
                ? available.Max()
                : (long)Math.Round(available.Average()));
    }

    private static MetricValue<string> AggregateString(IEnumerable<MetricValue<string>> metrics)
    {
        var values = metrics.ToArray();
        // Takes the most recent available value that is not blank. Blank strings count as missing.
        var value = values.LastOrDefault(metric => metric.IsAvailable && !string.IsNullOrWhiteSpace(metric.Value))?.Value;
        return value is null
            ? MetricValue<string>.Unavailable(values.FirstOrDefault()?.Detail ?? "No available samples.")
            : MetricValue<string>.Available(value);
    }

    private static (int Width, int Height, double Fps, string Format) GetResolutionFields(
        CameraResolutionOption resolution)
    {
        // A UVC mode is checked before a Raspberry Pi mode. The Pi branch always reports the pixel
        // format YUV420, and a resolution with neither mode throws.
        if (resolution.UvcMode is UvcCameraMode uvc) return (uvc.Width, uvc.Height, uvc.FrameRate, uvc.PixelFormat);
        if (resolution.RpiMode is RpiCameraMode rpi) return (rpi.Width, rpi.Height, rpi.FrameRate, "YUV420");
        throw new InvalidOperationException("The selected resolution is incomplete.");
    }
}
