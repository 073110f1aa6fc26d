/*
 * Runs three engineering test sequences from this window: a burn-in, an LED lag test and a
 * resolution benchmark. Each one claims the host's engineering hardware operation and gives up
 * with an error message if the claim fails. It then activates the analyzer with session metadata,
 * awaits the analyzer's run and appends the result to a list under _resultsGate before updating
 * the UI. Cancellation and failures are caught and shown as status text rather than rethrown. A
 * finally block undoes LED and resolution changes, releases the hardware operation and restarts
 * the live analyzer, with each step guarded separately.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using PelveNex.Models;

namespace PelveNex.Views
{
    public partial class EngineeringModeWindow : Window
    {
        /// <summary>
        /// Runs one burn-in session and shows its samples, error count, warnings and outcome. The
        /// hardware operation and the live analyzer are restored whether the run completes, is
        /// cancelled or throws.
        /// </summary>
        private async Task RunBurnInAsync(CancellationToken cancellationToken)
        {
            // Returns with no message when the host or analyzer is missing; no hardware claim has
            // been made, so no cleanup is needed.
            if (_host == null || _analyzer == null)
                return;

            string? resourceError;
            // The claim is made before the try block, so the finally below only releases an
            // operation this call actually began.
            if (!_host.TryBeginEngineeringHardwareOperation(
                EngineeringHardwareOperation.BurnIn,
                out resourceError))
            {
                SetEngineeringError(resourceError);
                return;
            }

            try
            {
                // Options are built inside the try, so an error while building them is reported
                // below and the claim is still released.
                BurnInOptions options = BuildBurnInOptions();
                // A snapshot is stored before the analyzer switches sessions and again at the end,
                // after the result has been shown.
                StoreDetailedSnapshot();
                _analyzer.Activate(
                    _host.CreateEngineeringSessionMetadata("Burn-in"));
                // The camera key is recomputed from the current descriptor at the start of the
                // session.
                _liveCameraSignature = GetCameraDescriptorKey(
                    _host.GetEngineeringCameraDescriptor());
                _burnInStartedAt = DateTimeOffset.UtcNow;
                // Duration comes from the options, and the counters and progress are reset to zero
                // before the run starts.
                _burnInDuration = options.ResolveDuration();
                BurnInProgressBar.Value = 0;
                BurnInSamplesText.Text = "0";
                BurnInErrorsText.Text = "0";
                BurnInAlertsText.Text = "None";
                BurnInStatusText.Text =
                    "Burn-in active: collecting a performance and system " +
                    "sample once per second.";
                EngineeringStatusText.Text =
                    "Burn-in flags thermal, FPS, latency, memory, drop and " +
                    "error degradation.";
                // Cancellation can come back either as a result with Cancelled set or as an
                // OperationCanceledException; both paths are handled.
                BurnInSessionResult result =
                    await _analyzer.RunBurnInAsync(
                        options,
                        _systemMetricsCollector,
                        cancellationToken);
                // Result lists are appended under _resultsGate because they are shared state of
                // the window.
                lock (_resultsGate)
                {
                    _burnInResults.Add(result);
                }
                // Only a completed run sets the bar to 100; a cancelled or failed run keeps the
                // value it had already reached.
                BurnInProgressBar.Value = result.Completed
                    ? 100
                    : BurnInProgressBar.Value;
                BurnInSamplesText.Text = result.Samples.Count
                    .ToString("N0");
                // Errors shown are the last sample's ErrorCount, or "0" when there are no samples.
                BurnInErrorsText.Text = result.Samples.LastOrDefault()
                    ?.ErrorCount.ToString("N0") ?? "0";
                // Warnings are joined with "; ", so two warnings display as "Kind: message; Kind:
                // message".
                BurnInAlertsText.Text = result.Warnings.Count == 0
                    ? "None"
                    : string.Join(
                        "; ",
                        result.Warnings.Select(
                            warning =>
                                $"{warning.Kind}: {warning.Message}"));
                // Completed is checked first, then Cancelled; any other result is shown as failed,
                // with "unknown error" when Error is null.
                BurnInStatusText.Text = result.Completed
                    ? $"Completed {FormatClock(result.CompletedAtUtc - result.StartedAtUtc)} burn-in."
                    : result.Cancelled
                        ? "Burn-in cancelled; partial samples are available for export."
                        : $"Burn-in failed: {result.Error ?? "unknown error"}";
                StoreDetailedSnapshot();
            }
            catch (OperationCanceledException)
            {
                // On this path no result is added to _burnInResults.
                BurnInStatusText.Text =
                    "Burn-in cancelled; partial results will be retained " +
                    "when available.";
            }
            catch (Exception exception)
            {
                SetEngineeringError($"Burn-in failed: {exception.Message}");
                BurnInStatusText.Text = $"Failed: {exception.Message}";
            }
            finally
            {
                // Each cleanup step has its own try, so a failure while releasing the operation
                // still lets the live analyzer restart.
                try
                {
                    _host.EndEngineeringHardwareOperation();
                }
                catch (Exception fatal)
                {
                    HandleUiHandlerFailure(
                        "EngineeringModeWindow.BurnIn.EndHardwareOperation",
                        "Burn-in hardware-operation cleanup failed",
                        fatal);
                }
                try
                {
                    // Returns the analyzer to live analysis under a fixed session name.
                    ReactivateLiveAnalyzer("Engineering Mode Live");
                }
                catch (Exception restoreException)
                {
                    HandleUiHandlerFailure(
                        "EngineeringModeWindow.BurnIn.ReactivateAnalyzer",
                        "The live analyzer could not be restarted after burn-in",
                        restoreException);
                }
            }
        }

        /// <summary>
        /// Runs an LED lag test at the chosen resolution. It switches resolution if needed, reads
        /// and prepares the LED, runs the analyzer's test, then puts the LED state and the
        /// resolution back.
        /// </summary>
        private async Task RunLedLagTestAsync(CancellationToken cancellationToken)
        {
            if (_host == null || _analyzer == null)
                return;

            string? resourceError;
            if (!_host.TryBeginEngineeringHardwareOperation(
                EngineeringHardwareOperation.LedLag,
                out resourceError))
            {
                SetEngineeringError(resourceError);
                return;
            }

            // The original resolution is captured before any switching so it can be restored
            // later; if it is null, no switch back is attempted.
            CameraResolutionOption? originalResolution =
                _host.EngineeringCurrentResolution;
            // Stays null until the LED state has been read, so an earlier failure skips the LED
            // restore in finally.
            UmLedState? originalLed = null;
            // An int rather than a bool, so the flag set inside the analyzer's restore callback
            // can be read and written through Volatile.
            int analyzerRestoreSucceeded = 0;

            try
            {
                // The inner try shows the error or cancellation text first; the outer finally then
                // restores the hardware.
                try
                {
                    ResolutionChoice? selectedResolution =
                        LagResolutionSelector.SelectedItem as ResolutionChoice;
                    // With no selection this throws, and the message appears through the generic
                    // catch below.
                    CameraResolutionOption selectedOption =
                        selectedResolution?.Option
                        ?? throw new InvalidOperationException(
                            "Select a supported LED test resolution.");

                    // object.Equals tolerates a null original resolution; a switch happens only
                    // when the selection differs.
                    if (!object.Equals(
                        selectedOption,
                        originalResolution))
                    {
                        LagTestStatusText.Text =
                            $"Switching to {selectedOption.DisplayName}...";
                        // A false return means the camera rejected the option, which is turned
                        // into a failure.
                        if (!await _host.SwitchEngineeringResolutionAsync(
                            selectedOption,
                            cancellationToken))
                        {
                            throw new InvalidOperationException(
                                $"{selectedOption.DisplayName} is not supported by the camera.");
                        }
                    }

                    originalLed = await _host.ReadEngineeringLedStateAsync(
                        cancellationToken);
                    // The LED is prepared for the test from the state that was just read.
                    await _host.PrepareEngineeringLedModeAsync(
                        originalLed,
                        cancellationToken);

                    // Options are derived from the original LED state.
                    LedLagTestOptions options = BuildLedLagOptions(originalLed);
                    StoreDetailedSnapshot();
                    _analyzer.Activate(
                        _host.CreateEngineeringSessionMetadata(
                            $"LED Lag · {selectedOption.DisplayName}"));
                    LagTestStatusText.Text =
                        "Collecting baseline frames and measuring OFF ↔ ON transitions...";
                    EngineeringStatusText.Text =
                        "LED T0 is captured beside the CP2102 serial write; T1 " +
                        "is the first ROI crossing frame.";

                    // The analyzer gets the timed LED level setter and a restore callback, which
                    // restores the original LED state and then raises the flag.
                    LedLagTestResult result =
                        await _analyzer.RunLedLagTestAsync(
                            options,
                            _host.SetEngineeringLedLevelTimedAsync,
                            async _ =>
                            {
                                // The flag is written only after the restore has finished without
                                // throwing; if the restore throws, the flag stays 0 and finally
                                // tries again.
                                if (originalLed != null)
                                    await _host.RestoreEngineeringLedStateAsync(
                                        originalLed);
                                Volatile.Write(
                                    ref analyzerRestoreSucceeded,
                                    1);
                            },
                            cancellationToken);
                    // The result is appended under the shared lock, then shown and snapshotted.
                    lock (_resultsGate)
                    {
                        _ledResults.Add(result);
                    }

                    UpdateLedResultUi(result);
                    StoreDetailedSnapshot();
                }
                catch (OperationCanceledException)
                {
                    LagTestStatusText.Text =
                        "LED lag test cancelled; restoring hardware.";
                }
                catch (Exception exception)
                {
                    SetEngineeringError($"LED lag test failed: {exception.Message}");
                    LagTestStatusText.Text = $"Failed: {exception.Message}";
                }
            }
            finally
            {
                // The LED is restored here only when the state was read and the analyzer's
                // callback did not finish a restore, for example when the test threw before
                // calling it.
                if (originalLed != null &&
                    Volatile.Read(ref analyzerRestoreSucceeded) == 0)
                {
                    try
                    {
                        await _host.RestoreEngineeringLedStateAsync(
                            originalLed);
                    }
                    catch (Exception exception)
                    {
                        SetEngineeringError(
                            $"LED restore warning: {exception.Message}");
                    }
                }

                // The resolution is restored unless host shutdown has started, the original is
                // unknown, or it is already current.
                if (!_host.EngineeringShutdownStarted &&
                    originalResolution != null &&
                    !originalResolution.Equals(
                        _host.EngineeringCurrentResolution))
                {
                    try
                    {
                        // No cancellation token is passed here, since the run's token may already
                        // be cancelled.
                        await _host.SwitchEngineeringResolutionAsync(
                            originalResolution);
                    }
                    catch (Exception exception)
                    {
                        SetEngineeringError(
                            $"Resolution restore warning: {exception.Message}");
                    }
                }

                // Release and analyzer restart follow the same guarded pattern as the burn-in.
                try
                {
                    _host.EndEngineeringHardwareOperation();
                }
                catch (Exception fatal)
                {
                    HandleUiHandlerFailure(
                        "EngineeringModeWindow.LedLag.EndHardwareOperation",
                        "LED lag hardware-operation cleanup failed",
                        fatal);
                }
                try
                {
                    ReactivateLiveAnalyzer("Engineering Mode Live");
                }
                catch (Exception restoreException)
                {
                    HandleUiHandlerFailure(
                        "EngineeringModeWindow.LedLag.ReactivateAnalyzer",
                        "The live analyzer could not be restarted after " +
                        "the LED lag test",
                        restoreException);
                }
            }
        }

        /// <summary>
        /// Benchmarks each selected resolution several times. Each case switches resolution,
        /// measures performance and, when LED control is ready, runs an LED lag test, then records
        /// a text summary with the results.
        /// </summary>
        private async Task RunResolutionBenchmarkAsync(
            CancellationToken cancellationToken)
        {
            if (_host == null || _analyzer == null)
                return;
            string? resourceError;
            if (!_host.TryBeginEngineeringHardwareOperation(
                EngineeringHardwareOperation.ResolutionBenchmark,
                out resourceError))
            {
                SetEngineeringError(resourceError);
                return;
            }

            // The starting resolution, restored in finally if any case changed it.
            var original = _host.EngineeringCurrentResolution;
            UmLedState? originalLed = null;
            LedLagTestOptions? benchmarkLedOptions = null;
            string? ledAvailabilityDetail = null;
            // Set to 1 once any case starts an LED test, so finally restores the LED only if the
            // benchmark touched it.
            int benchmarkLedModified = 0;
            int benchmarkLedRestoreSucceeded = 0;
            try
            {
                try
                {
                    // With no LED control, every case still runs and its summary carries the N/A
                    // explanation instead of a lag value.
                    if (_host.EngineeringLedControlReady)
                    {
                        originalLed = await _host.ReadEngineeringLedStateAsync(
                            cancellationToken);
                        benchmarkLedOptions = BuildLedLagOptions(originalLed);
                    }
                    else
                    {
                        ledAvailabilityDetail =
                            "End-to-end LED lag is N/A because the CP2102 " +
                            "controller is not ready.";
                    }

                    var supported = _host.GetEngineeringResolutionOptions();
                    var choice = BenchmarkResolutionSelector.SelectedItem
                        as ResolutionChoice;
                    if (choice == null)
                        throw new InvalidOperationException(
                            "Select a benchmark resolution set.");
                    // "All" takes every supported option; otherwise the single chosen option, or
                    // none when it has no option, which is rejected just below.
                    CameraResolutionOption[] targets = choice.All
                        ? supported.ToArray()
                        : choice.Option == null
                            ? Array.Empty<CameraResolutionOption>()
                            : new[] { choice.Option };
                    if (targets.Length == 0)
                        throw new InvalidOperationException(
                            "The selected camera exposes no supported benchmark " +
                            "resolution.");
                    // Repeat count and measured seconds come from the selectors, with 1 and 10
                    // passed as the second argument.
                    int repeats = GetSelectedInt(BenchmarkRepeatSelector, 1);
                    int durationSeconds = GetSelectedInt(
                        BenchmarkDurationSelector,
                        10);
                    var cases = new List<ResolutionBenchmarkCase>();
                    var targetsByCase = new Dictionary<
                        string,
                        CameraResolutionOption>(StringComparer.Ordinal);
                    // One case is built per target per repeat, so 3 resolutions with 2 repeats
                    // give 6 cases, each with 3 s warm-up and durationSeconds of measurement.
                    foreach (CameraResolutionOption target in targets)
                    {
                        for (int repeat = 1; repeat <= repeats; repeat++)
                        {
                            var fields = GetResolutionFields(target);
                            var c = new ResolutionBenchmarkCase
                            {
                                Backend = target.Backend,
                                Width = fields.Width,
                                Height = fields.Height,
                                RequestedFps = fields.Fps,
                                PixelFormat = fields.Format,
                                WarmupDuration = TimeSpan.FromSeconds(3),
                                MeasurementDuration = TimeSpan.FromSeconds(
                                    durationSeconds),
                                Tags = new Dictionary<string, string>(
                                    StringComparer.Ordinal)
                                {
                                    ["repeat"] = repeat.ToString(
                                        CultureInfo.InvariantCulture),
                                    ["display_name"] = target.DisplayName
                                }
                            };
                            cases.Add(c);
                            // The map links each case back to its camera option. Dictionary.Add
                            // throws on a repeated CaseId, which would be reported as a failure.
                            targetsByCase.Add(c.CaseId, target);
                        }
                    }

                    // Progress counters are reset through Volatile before the analyzer begins
                    // counting cases.
                    Volatile.Write(ref _benchmarkCompletedCases, 0);
                    Volatile.Write(ref _benchmarkTotalCases, cases.Count);
                    BenchmarkProgressBar.Value = 0;
                    BenchmarkResultsTextBox.Text = string.Empty;
                    EngineeringStatusText.Text =
                        "Benchmark records selected capture resolution " +
                        "separately from the actual preview surface.";
                    // The analyzer drives the cases, calling this delegate once per case with its
                    // own stopping token.
                    var result = await _analyzer.RunResolutionBenchmarkAsync(
                        cases,
                        async (benchmarkCase, stoppingToken) =>
                        {
                            // The case is mapped back to its camera option through CaseId.
                            var target =
                                targetsByCase[benchmarkCase.CaseId];
                            if (!await _host.SwitchEngineeringResolutionAsync(
                                target,
                                stoppingToken))
                            {
                                throw new InvalidOperationException(
                                    $"{target.DisplayName} is no longer supported.");
                            }
                            // The camera key is refreshed after every switch, because the
                            // descriptor can change with resolution.
                            _liveCameraSignature = GetCameraDescriptorKey(
                                _host.GetEngineeringCameraDescriptor());
                            // Warm-up, then the measured interval of this case: frame rates, drops,
                            // stage times and system load (its LED phase is the one below).
                            var measured = await RunResolutionBenchmarkCaseAsync(
                                benchmarkCase, targetsByCase, cases, new BenchmarkLedContext(), stoppingToken);
                            // The detail starts as the N/A explanation, or null when LED control
                            // is ready.
                            LedLagTestResult? ledResult = null;
                            string? ledDetail = ledAvailabilityDetail;
                            if (benchmarkLedOptions != null)
                            {
                                LedLagTestOptions readyLedOptions =
                                    benchmarkLedOptions;
                                // The flag is raised before the LED test, so finally still
                                // restores the LED if the test throws partway.
                                Interlocked.Exchange(
                                    ref benchmarkLedModified,
                                    1);
                                // Each case's restore callback puts back the options' RestoreState
                                // after that case's LED test.
                                var led = await _analyzer.RunLedLagTestAsync(
                                    readyLedOptions,
                                    _host.SetEngineeringLedLevelTimedAsync,
                                    async _ => await _host.RestoreEngineeringLedStateAsync(
                                        readyLedOptions.RestoreState),
                                    stoppingToken);
                                ledResult = led;
                                // Lag is reported only when the LED test produced a valid sample.
                                ledDetail = led.Statistics.ValidSamples > 0
                                    ? $"LED: {FormatMilliseconds(led.Statistics.MedianMilliseconds)} " +
                                        "end-to-end lag."
                                    : "Benchmark performance was invalid beside " +
                                        "LED readiness; lag is N/A.";
                            }
                            // The summary uses the target's nominal values, such as "Captured
                            // 1920x1080 @ 29.97 fps", with the LED detail appended after "; " when
                            // there is one.
                            string actual =
                                $"Captured {target.Width}x" +
                                $"{target.Height} @ " +
                                $"{target.DisplayFps:0.###} fps";
                            actual = ledDetail == null
                                ? actual
                                : $"{actual}; {ledDetail}";
                            // Each case reports a completed outcome combining the summary, the
                            // optional LED result and the measured performance.
                            return ResolutionBenchmarkCaseOutcome.Completed(
                                actual,
                                ledResult,
                                measured);
                        },
                        cancellationToken);
                    // The whole benchmark result is appended under the shared lock and then shown.
                    lock (_resultsGate)
                    {
                        _benchmarkResults.Add(result);
                    }
                    UpdateBenchmarkResultUi(result);
                }
                catch (OperationCanceledException)
                {
                    BenchmarkStatusText.Text =
                        "Resolution benchmark cancelled; restoring the original " +
                        "resolution.";
                }
                catch (Exception exception)
                {
                    SetEngineeringError(
                        $"Resolution benchmark failed: {exception.Message}");
                    BenchmarkStatusText.Text = $"Failed: {exception.Message}";
                }
            }
            finally
            {
                // The LED is restored only when its original state was read, some case ran an LED
                // test, and the restore flag is still 0.
                if (originalLed != null &&
                    Volatile.Read(ref benchmarkLedModified) != 0 &&
                    Volatile.Read(ref benchmarkLedRestoreSucceeded) == 0)
                {
                    try
                    {
                        await _host.RestoreEngineeringLedStateAsync(originalLed);
                    }
                    catch (Exception exception)
                    {
                        SetEngineeringError(
                            $"LED restore warning: {exception.Message}");
                    }
                }

                // Same resolution restore as the LED test, again without the cancellation token.
                if (!_host.EngineeringShutdownStarted &&
                    original != null &&
                    !original.Equals(_host.EngineeringCurrentResolution))
                {
                    try
                    {
                        await _host.SwitchEngineeringResolutionAsync(original);
                    }
                    catch (Exception exception)
                    {
                        SetEngineeringError(
                            $"Resolution restore warning: {exception.Message}");
                    }
                }
                // Releases the hardware claim and restarts the live analyzer, each step guarded
                // separately.
                try
                {
                    _host.EndEngineeringHardwareOperation();
                }
                catch (Exception fatal)
                {
                    HandleUiHandlerFailure(
                        "EngineeringModeWindow.Benchmark.EndHardwareOperation",
                        "Resolution benchmark hardware-operation cleanup failed",
                        fatal);
                }
                try
                {
                    ReactivateLiveAnalyzer("Engineering Mode Live");
                }
                catch (Exception restoreException)
                {
                    HandleUiHandlerFailure(
                        "EngineeringModeWindow.Benchmark.ReactivateAnalyzer",
                        "The live analyzer could not be restarted after the " +
                        "resolution benchmark",
                        restoreException);
                }
            }
        }
    }
}
