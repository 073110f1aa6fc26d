/*
 * Drives the engineering window for live performance monitoring of a camera host, using an
 * analyzer service and a system-metrics collector. The constructor subscribes to the analyzer,
 * activates a session and starts a background-priority dispatcher timer; without a host or
 * analyzer it shows an unavailable state and disables the test controls. Each tick reads an
 * analyzer snapshot, refreshes the display, keeps at most one snapshot per second, and starts at
 * most one system-metrics sample at a time on the thread pool, whose result is applied back on the
 * UI thread. The snapshot lists are shared under one lock and trimmed to a fixed cap.
 * StopOperationsAsync cancels any active operation and waits for it to finish.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class EngineeringModeWindow : Window
{
    /// <summary>
    /// Cap for each stored list; trimming drops the oldest entries. The one-per-second periodic
    /// path alone fills it in about 5 hours 33 minutes.
    /// </summary>
    private const int MaximumStoredLiveSnapshots = 20_000;

    private readonly MainWindow? _host;
    private readonly PerformanceAnalyzerService? _analyzer;
    private readonly PerformanceReportExporter _reportExporter = new();
    private readonly ISystemMetricsCollector _systemMetricsCollector;
    private readonly DispatcherTimer _uiTimer;
    private readonly CancellationTokenSource _windowCancellation;
    /// <summary>
    /// Lock guarding the stored-result lists, which are read and written under it.
    /// </summary>
    private readonly object _resultsGate = new();
    private readonly List<PerformanceAnalyzerSnapshot> _liveSnapshots = new();
    private readonly List<SystemMetricsSnapshot> _systemSnapshots = new();
    private readonly List<LedLagTestResult> _ledResults = new();
    private readonly List<ResolutionBenchmarkSessionResult> _benchmarkResults = new();
    private readonly List<BurnInSessionResult> _burnInResults = new();

    /// <summary>
    /// A 0/1 flag: the tick sets it with CompareExchange and SampleSystemMetricsAsync clears it in
    /// its finally block, so samples never overlap.
    /// </summary>
    private int _systemSampleInProgress;
    private SystemMetricsSnapshot _latestSystemMetrics = new();
    private DateTimeOffset _lastSystemSampleAt = DateTimeOffset.MinValue;
    private bool _lastCameraRunning;
    private DateTimeOffset _lastLiveSnapshotAt = DateTimeOffset.MinValue;
    private int _selectedRollingWindowSeconds = 5;
    private string _resolutionSignature = string.Empty;
    private string _liveCameraSignature = string.Empty;

    /// <summary>
    /// State of the currently running operation, which StopOperationsAsync cancels and then awaits.
    /// </summary>
    private CancellationTokenSource? _activeOperationCancellation;
    private Task? _activeOperationTask;
    private string? _activeOperationName;

    private DateTimeOffset _burnInStartedAt;
    private TimeSpan _burnInDuration;
    private int _benchmarkCompletedCases;
    private int _benchmarkTotalCases;
    private bool _allowClose;
    private bool _closeRequestInProgress;
    private bool _cleanupStarted;
    private bool _viewReady;
    private bool _analyzerEventsSubscribed;
    private bool _analyzerActivated;

    /// <summary>
    /// Passing nulls sends the constructor down the unavailable branch, with test controls disabled
    /// and no timer started.
    /// </summary>
    public EngineeringModeWindow() : this(null, null) { }

internal EngineeringModeWindow(MainWindow? host, PerformanceAnalyzerService? analyzer)
    {
        _host = host;
        _analyzer = analyzer;
        _systemMetricsCollector = SystemMetricsCollector.CreateDefault();
        // With a host, the token is linked to the host's engineering lifetime, so cancelling the
        // host also cancels every window-scoped wait and sample.
        _windowCancellation = host == null
            ? new CancellationTokenSource()
            : CancellationTokenSource.CreateLinkedTokenSource(host.EngineeringLifetimeToken);

        // Background priority lets the refresh work yield to higher-priority dispatcher work.
        _uiTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = UiRefreshInterval,
        };
        _uiTimer.Tick += OnUiTimerTick;

        try
        {
            InitializeComponent();
            // Set only once InitializeComponent has succeeded, so it shows whether the named
            // controls exist.
            _viewReady = true;

            if (_host == null || _analyzer == null)
            {
                AnalyzerStateText.Text = "ANALYZER UNAVAILABLE";
                EngineeringStatusText.Text = "Engineering Mode requires a running UM Viewer host.";
                DisableAllTestControls();
                return;
            }

            _analyzer.LedProgressChanged += OnLedProgressChanged;
            // Each flag is set right after its step succeeds, so a failure partway through leaves
            // a record of which steps actually ran.
            _analyzerEventsSubscribed = true;
            _analyzer.Activate(_host.CreateEngineeringSessionMetadata("Engineering Mode Live"));
            _analyzerActivated = true;
            // Records the camera descriptor key and running state at open, giving later ticks a
            // baseline to compare against.
            _liveCameraSignature = GetCameraDescriptorKey(_host.GetEngineeringCameraDescriptor());
            _lastCameraRunning = _host.EngineeringCameraRunning;

            EngineeringVersionText.Text = _host.EngineeringApplicationVersion + " · Performance Analyzer V1.1";
            PlatformText.Text = $"{RuntimeInformation.OSDescription} · {RuntimeInformation.OSArchitecture}";
            CpuModelText.Text = _host.CreateEngineeringSessionMetadata().Processor;

            RefreshResolutionChoices(force: true);
            UpdateLiveUi(_analyzer.GetSnapshot(includeRecentFrames: false));
            UpdateSystemUi(_latestSystemMetrics);

            _uiTimer.Start();
        }
        catch (Exception ex)
        {
            // The failure is recorded and cleanup is attempted. A cleanup failure is recorded
            // together with the original error, and the original is then rethrown so the caller
            // sees the constructor fail.
            CrashDiagnostics.Record(nameof(EngineeringModeWindow) + ".Constructor", ex);
            try
            {
                CleanupAfterOpenFailure();
            }
            catch (Exception cleanupException)
            {
                CrashDiagnostics.Record(
                    nameof(EngineeringModeWindow) + ".ConstructorCleanup",
                    new AggregateException(ex, cleanupException));
            }

            throw;
        }
    }

    /// <summary>
    /// Cancellation is requested only if not already requested, so repeated calls do no harm. Any
    /// exception from the awaited task, including cancellation, is swallowed because the caller
    /// only needs the operation to have ended.
    /// </summary>
    internal async Task StopOperationsAsync()
    {
        if (_activeOperationCancellation != null
            && !_activeOperationCancellation.IsCancellationRequested)
        {
            _activeOperationCancellation.Cancel();
        }

        // Copied to a local so that a change to the field during the await does not affect which
        // task is awaited.
        var activeTask = _activeOperationTask;
        if (activeTask != null && activeTask.IsCompleted == false)
        {
            try
            {
                await activeTask;
            }
            catch
            {
            }
        }
    }

    private void OnUiTimerTick(object? sender, EventArgs e)
    {
        if (_analyzer == null || _windowCancellation.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // Periodic snapshots omit recent frames; only StoreDetailedSnapshot requests them.
            var live = SynchronizeLiveCameraSession(_analyzer.GetSnapshot(includeRecentFrames: false));
            UpdateLiveUi(live);
            StorePeriodicSnapshot(live);
            RefreshResolutionChoices(force: false);
            UpdateOperationProgress(live);

            var now = DateTimeOffset.UtcNow;
            // The timestamp is advanced only when the flag actually flips from 0 to 1. If a sample
            // is still running, the next tick retries. The task is not awaited and handles its own
            // errors.
            if (now - _lastSystemSampleAt >= SystemRefreshInterval
                && Interlocked.CompareExchange(ref _systemSampleInProgress, 1, 0) == 0)
            {
                _lastSystemSampleAt = now;
                _ = SampleSystemMetricsAsync();
            }
        }
        catch (Exception ex)
        {
            // The timer is stopped so one failing tick does not repeat every interval. Only the
            // display freezes; the host is not touched.
            CrashDiagnostics.Record(nameof(EngineeringModeWindow) + ".UiTimerTick", ex);

            try
            {
                _uiTimer.Stop();
            }
            catch (Exception timerException)
            {
                CrashDiagnostics.Record(
                    nameof(EngineeringModeWindow) + ".UiTimerStop",
                    new AggregateException(ex, timerException));
            }

            TrySetEngineeringStatus(
                "Engineering display refresh stopped after an unexpected error. UM Viewer and the camera will continue running.",
                nameof(EngineeringModeWindow) + ".UiTimerTickStatus");
        }
    }

    private async Task SampleSystemMetricsAsync()
    {
        try
        {
            CameraPipelineDescriptor? camera = null;
            try
            {
                // The descriptor is read on the calling thread before the collection moves to the
                // thread pool.
                camera = _host?.EngineeringCameraRunning == true
                    ? _host.GetEngineeringCameraDescriptor()
                    : null;

                // ConfigureAwait(false) means the rest may run off the UI thread, which is why the
                // result is applied through the dispatcher.
                var metrics = await Task.Run(
                    async () => await _systemMetricsCollector.CollectAsync(_windowCancellation.Token),
                    _windowCancellation.Token).ConfigureAwait(false);

                // The record 'with' expression yields a copy carrying the camera; the collected
                // value itself is not changed.
                metrics = metrics with { Camera = camera };

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The window may have started closing while collection ran, so late results
                    // are dropped.
                    if (_windowCancellation.IsCancellationRequested)
                    {
                        return;
                    }

                    _latestSystemMetrics = metrics;
                    lock (_resultsGate)
                    {
                        _systemSnapshots.Add(metrics);
                        // For example, at 20,001 entries RemoveRange drops the single oldest
                        // entry.
                        if (_systemSnapshots.Count > MaximumStoredLiveSnapshots)
                        {
                            _systemSnapshots.RemoveRange(0, _systemSnapshots.Count - MaximumStoredLiveSnapshots);
                        }
                    }
                    UpdateSystemUi(metrics);
                });
            }
            catch (OperationCanceledException) when (_windowCancellation.IsCancellationRequested)
            {
                // The Engineering window is closing.
            }
            catch (Exception ex)
            {
                // Failures other than close-time cancellation are recorded, and a status message
                // is shown only while the window is still open.
                CrashDiagnostics.Record(nameof(EngineeringModeWindow) + ".SampleSystemMetrics", ex);
                if (!_windowCancellation.IsCancellationRequested)
                {
                    try
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                            TrySetEngineeringStatus(
                                "The latest system-metrics sample failed. Live camera operation is unaffected.",
                                nameof(EngineeringModeWindow) + ".SystemMetricsStatus"));
                    }
                    catch (Exception statusException)
                    {
                        CrashDiagnostics.Record(
                            nameof(EngineeringModeWindow) + ".SystemMetricsStatusDispatch",
                            statusException);
                    }
                }
            }
        }
        finally
        {
            // Cleared in finally so a failed or cancelled sample does not block every later one.
            Interlocked.Exchange(ref _systemSampleInProgress, 0);
        }
    }

    private void StorePeriodicSnapshot(PerformanceAnalyzerSnapshot snapshot)
    {
        // For example, with the last stored snapshot at 12.4 s, a snapshot at 13.2 s is skipped
        // and one at 13.4 s is stored. Starting from MinValue makes the first snapshot always
        // pass.
        if (snapshot.SampledAtUtc - _lastLiveSnapshotAt < TimeSpan.FromSeconds(1))
        {
            return;
        }

        // Only this path moves the timestamp, so detailed snapshots do not delay the next periodic
        // one.
        _lastLiveSnapshotAt = snapshot.SampledAtUtc;
        lock (_resultsGate)
        {
            _liveSnapshots.Add(snapshot);
            if (_liveSnapshots.Count > MaximumStoredLiveSnapshots)
            {
                _liveSnapshots.RemoveRange(0, _liveSnapshots.Count - MaximumStoredLiveSnapshots);
            }
        }
    }

    /// <summary>
    /// Unlike the periodic path, this takes a snapshot with the recent frame telemetry and is not
    /// rate-limited, so each call adds an entry; it still respects the storage cap.
    /// </summary>
    private void StoreDetailedSnapshot()
    {
        if (_analyzer == null)
        {
            return;
        }
        lock (_resultsGate)
        {
            // The snapshot is taken while holding the lock, so it is appended and trimmed in one
            // step relative to other users of the lock.
            _liveSnapshots.Add(_analyzer.GetSnapshot(includeRecentFrames: true));
            if (_liveSnapshots.Count > MaximumStoredLiveSnapshots)
            {
                _liveSnapshots.RemoveRange(0, _liveSnapshots.Count - MaximumStoredLiveSnapshots);
            }
        }
    }
}
