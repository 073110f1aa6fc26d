/*
 * Runs one resolution benchmark case: it switches the camera resolution, waits out the warmup,
 * starts an analyzer session, samples system metrics about once per second until the measurement
 * time ends, and then optionally runs an LED lag test. It returns a ResolutionBenchmarkResult. The
 * completed-case counter is shared: it is read volatilely for status text and incremented
 * atomically only at the end of a case. The snapshot and LED result lists are guarded by
 * _resultsGate.
 */
using System.IO.Compression;
using System.Threading.Channels;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Utilities;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class EngineeringModeWindow : Window
{
    /// <summary>
    /// Pairs a display name with a resolution option and an All flag; ToString returns only
    /// DisplayName.
    /// </summary>
    private sealed record ResolutionChoice(
        string DisplayName,
        CameraResolutionOption Option,
        bool All)
    {
        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// Modified and RestoreSucceeded are int fields rather than properties, so they can be passed
    /// by ref to Interlocked as 0/1 flags.
    /// </summary>
    private sealed class BenchmarkLedContext
    {
        public UmLedState? OriginalState { get; set; }
        public LedLagTestOptions? Options { get; set; }
        public int Modified;
        public int RestoreSucceeded;
        public string? AvailabilityDetail { get; set; }
    }

    private async Task<ResolutionBenchmarkResult?> RunResolutionBenchmarkCaseAsync(
        ResolutionBenchmarkCase benchmarkCase,
        Dictionary<string, CameraResolutionOption> targetsByCase,
        List<ResolutionBenchmarkCase> cases,
        BenchmarkLedContext ledContext,
        CancellationToken token)
    {
        var target = targetsByCase[benchmarkCase.CaseId];
        // The counter is incremented only after a case finishes, so adding 1 gives a 1-based
        // label: with 2 cases done out of 5, the status reads "Case 3/5".
        var caseNumber = Volatile.Read(ref _benchmarkCompletedCases) + 1;
        PostBenchmarkStatus(
            $"Case {caseNumber}/{cases.Count}: switching to {target.DisplayName}");

        await _host.SwitchEngineeringResolutionAsync(target, token);

        PostBenchmarkStatus(
            $"Case {caseNumber}/{cases.Count}: " +
            $"warming up {benchmarkCase.WarmupDuration.TotalSeconds:0}s...");
        // ConfigureAwait(false) lets the rest of the method run off the UI thread, so UI changes
        // below go through Post calls.
        await Task.Delay(benchmarkCase.WarmupDuration, token).ConfigureAwait(false);
        StoreDetailedSnapshot();

        var descriptor = await _host.GetEngineeringCameraDescriptorAsync(token)
            .ConfigureAwait(false);
        // The session is activated only after the warmup delay, so the analyzer's snapshot covers
        // the measurement interval rather than the warmup.
        _analyzer.Activate(CreateSessionMetadata(
            $"Resolution Benchmark · {target.DisplayName}",
            descriptor));

        var start = DateTimeOffset.UtcNow;
        var systemSamples = new List<SystemMetricsSnapshot>();
        await using ISystemMetricsCollector? collector =
            SystemMetricsCollector.CreateDefault();

        var measurement = Stopwatch.StartNew();
        while (measurement.Elapsed < benchmarkCase.MeasurementDuration)
        {
            token.ThrowIfCancellationRequested();
            PostBenchmarkStatus(
                $"Case {caseNumber}/{cases.Count}: measuring " +
                $"{measurement.Elapsed.TotalSeconds:0.0}/" +
                $"{benchmarkCase.MeasurementDuration.TotalSeconds:0}s");

            var remaining = benchmarkCase.MeasurementDuration - measurement.Elapsed;
            // The wait is capped at whatever time remains. For a 10s measurement with 9.4s
            // elapsed, it waits 0.6s, so the loop stops close to the target and adds one sample
            // per pass.
            await Task.Delay(
                remaining < TimeSpan.FromSeconds(1)
                    ? remaining
                    : TimeSpan.FromSeconds(1),
                token).ConfigureAwait(false);
            systemSamples.Add(
                await collector!.CollectAsync(token).ConfigureAwait(false));
        }

        var snapshot = _analyzer.GetSnapshot(includeRecentFrames: true);
        lock (_resultsGate)
            _liveSnapshots.Add(snapshot);

        LedLagTestResult? ledResult = null;
        // The LED phase runs only when both the original LED state and the test options are
        // present.
        if (ledContext.OriginalState is { } originalLed &&
            ledContext.Options is { } ledOptions)
        {
            PostBenchmarkStatus(
                $"Case {caseNumber}/{cases.Count}: measuring " +
                "bidirectional end-to-end LED lag...");
            // Modified is set and RestoreSucceeded cleared before the LED is touched. If
            // preparation or the test throws, the context still shows a change with no confirmed
            // restore. RestoreSucceeded becomes 1 only after the restore callback completes.
            Interlocked.Exchange(ref ledContext.Modified, 1);
            Interlocked.Exchange(ref ledContext.RestoreSucceeded, 0);

            await _host.PrepareEngineeringLedModeAsync(originalLed, token)
                .ConfigureAwait(false);
            ledResult = await _analyzer.RunLedLagTestAsync(
                ledOptions,
                _host.SetEngineeringLedLevelTimedAsync,
                async restoreToken =>
                {
                    await _host.RestoreEngineeringLedStateAsync(
                        originalLed,
                        restoreToken);
                    Interlocked.Exchange(
                        ref ledContext.RestoreSucceeded,
                        1);
                },
                token).ConfigureAwait(false);

            lock (_resultsGate)
                _ledResults.Add(ledResult);
            // The result is added under the lock, and the UI update is posted to the dispatcher
            // because this code is off the UI thread.
            Dispatcher.UIThread.Post(() => UpdateLedResultUi(ledResult));
        }

        // A case that throws never reaches this point, so it is not counted as completed.
        var completed = Interlocked.Increment(ref _benchmarkCompletedCases);
        PostBenchmarkProgress(completed, cases.Count);

        var completeFrames = snapshot.InputFps.TotalFrames > 0 &&
                             snapshot.DisplayFps.TotalFrames > 0;
        var hasLedSample = ledResult == null ||
                           ledResult.Statistics.ValidSamples > 0;
        // Errors are chosen in priority order: missing input or display frames first, then an LED
        // phase with no valid sample, otherwise the availability detail, which may be null.
        var error = !completeFrames
            ? "No complete input/display frame pair was observed during the measurement interval."
            : ledResult != null && !hasLedSample
                ? "The LED lag phase produced no valid sample: " +
                  (ledResult.Error ?? "brightness transition was not detected")
                : ledContext.AvailabilityDetail;

        // Supported is always true here. Average and peak metrics are both computed from the same
        // per-second samples.
        var result = new ResolutionBenchmarkResult
        {
            StartedAtUtc = start,
            CompletedAtUtc = DateTimeOffset.UtcNow,
            Supported = true,
            Succeeded = completeFrames && hasLedSample,
            Camera = descriptor,
            InputFps = snapshot.InputFps,
            DisplayFps = snapshot.DisplayFps,
            Drops = snapshot.Drops,
            Timing = snapshot.Timing,
            EndToEndLedLag = ledResult?.Statistics,
            AverageSystem = AggregateSystemMetrics(
                systemSamples,
                peak: false),
            PeakSystem = AggregateSystemMetrics(
                systemSamples,
                peak: true)
            ,
            Error = error
        };

        return result;
    }
}
