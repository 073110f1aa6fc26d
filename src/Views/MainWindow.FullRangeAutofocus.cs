/*
 * Runs a full-range autofocus sweep that moves a focus motor through a serial controller while the
 * camera stream supplies focus scores, and manages the camera resolution used during that sweep.
 * ExecuteFullRangeAutofocusAsync checks the controller's route, moves to 0 for a baseline, scans
 * coarse targets up to the route maximum, picks the highest coarse peak, runs one fine pass around
 * it, then parks on the fine peak and confirms it with a fresh frame. Every move goes through
 * MoveToAssignedPositionAsync, which only returns after two stable position reads. Every score
 * comes from a frame whose sequence is past a barrier taken after arrival, so frames from earlier
 * positions are never counted. The resolution helpers pick a low mode, switch to it until a new
 * frame arrives, and later restore the original mode, setting _fullRangeAfResolutionRestoreFailed
 * when that cannot be done.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using SkiaSharp;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Options whose size resolves to 0×0 are dropped. An option exactly
    /// UnverifiedCameraMaximumWidth wide and 360 high sorts first. After that the smallest pixel
    /// area wins, and for equal areas an MJPG or JPEG UVC mode comes before other formats. For
    /// example, 1280×720 YUYV and 1280×720 MJPG with no preferred match give the MJPG option. With
    /// no usable option the result is the default value.
    /// </summary>
    private CameraResolutionOption FindFullRangeAfLowResolution(
        CameraSourceOption source)
    {
        return GetPolicyResolutionOptions(source)
            .Select(option => new
            {
                Option = option,
                Size = GetFullRangeAfResolutionSize(option)
            })
            .Where(item => item.Size.Width > 0 && item.Size.Height > 0)
            .OrderBy(item =>
                item.Size.Width == UnverifiedCameraMaximumWidth &&
                item.Size.Height == 360
                    ? 0
                    : 1)
            .ThenBy(item => item.Size.Width * item.Size.Height)
            .ThenBy(item =>
                item.Option.UvcMode is { } mode &&
                (mode.PixelFormat.Equals(
                     "MJPG", StringComparison.OrdinalIgnoreCase) ||
                 mode.PixelFormat.Equals(
                     "JPEG", StringComparison.OrdinalIgnoreCase))
                    ? 0
                    : 1)
            .ThenByDescending(item => item.Size.Width * (double)item.Size.Height)
            .Select(item => item.Option)
            .FirstOrDefault();
    }

    /// <summary>
    /// Reads the size from the backend-specific mode. A UVC or Raspberry Pi option without its mode
    /// object, or any other backend, yields (0, 0), which the low-resolution search filters out.
    /// </summary>
    private static (int Width, int Height) GetFullRangeAfResolutionSize(
        CameraResolutionOption resolution)
    {
        return resolution.Backend switch
        {
            CameraBackend.UsbUvc when resolution.UvcMode is { } mode =>
                (mode.Width, mode.Height),
            CameraBackend.RaspberryPi when resolution.RpiMode is { } mode =>
                (mode.Width, mode.Height),
            _ => (0, 0)
        };
    }

    /// <summary>
    /// Restarts the source at the requested resolution and returns only after a frame newer than
    /// the switch has been received. The previous _cameraOperationInProgress value is put back in
    /// finally rather than cleared, so an outer operation that already set it keeps it. Controls
    /// are refreshed from IsAnyCameraRunning even on failure or cancellation.
    /// </summary>
    private async Task SwitchFullRangeAfResolutionAsync(
        CameraSourceOption source,
        CameraResolutionOption resolution,
        CancellationToken cancellationToken)
    {
        var previousOperationState = _cameraOperationInProgress;
        _cameraOperationInProgress = true;
        SetCameraControls(true, false);
        try
        {
            // The count is captured before the restart so a frame still arriving from the old mode
            // cannot satisfy the wait below.
            var previousFrameCount = GetReceivedCameraFrameCount();
            SelectResolutionInUi(resolution);
            if (!await StartCameraSourceAsync(
                    source, resolution, cancellationToken))
            {
                // A false start result becomes an exception, so callers handle a refused mode the
                // same way as a timeout.
                throw new IOException(
                    "camera could not start at " + resolution.DisplayName);
            }

            await WaitForCameraFrameAfterAsync(
                previousFrameCount,
                FullRangeAfFirstFrameTimeout,
                cancellationToken);
        }
        finally
        {
            _cameraOperationInProgress = previousOperationState;
            SetCameraControls(false, IsAnyCameraRunning);
        }
    }

    /// <summary>
    /// Does nothing unless the sweep changed the resolution and the window is not closing. Failures
    /// are not rethrown. They set _fullRangeAfResolutionRestoreFailed and ask the user to pick the
    /// resolution, leaving the focus position as it is.
    /// </summary>
    private async Task RestoreFullRangeAfResolutionAsync(
        FullRangeAfResolutionContext context)
    {
        if (!context.Changed || _windowLifetimeCancellation.IsCancellationRequested)
            return;

        // A UVC device whose device path no longer exists is not reopened; the run is marked as
        // needing a manual restore instead.
        if (context.Source.Backend == CameraBackend.UsbUvc &&
            context.Source.UvcDevice is { } saved &&
            !File.Exists(saved.DevicePath))
        {
            _fullRangeAfResolutionRestoreFailed = true;
            TraceFullRangeAf("RESOLUTION RESTORE SKIPPED: UVC device was removed");
            SetFullRangeAfStage("RESTORE MANUALLY");
            StatusMessageText.Text =
                "FULL RANGE AF stopped safely; the camera was removed, " +
                "so the previous resolution was not reopened.";
            return;
        }

        SetFullRangeAfStage("RESTORE");
        SetFullRangeAfCurveProgress(
            "RESTORING " + context.OriginalResolution.DisplayName, 100);
        StatusMessageText.Text =
            "FULL RANGE AF finished — restoring " +
            context.OriginalResolution.DisplayName + "...";
        TraceFullRangeAf(
            "RESOLUTION RESTORE start=" +
            context.OriginalResolution.DisplayName);
        try
        {
            // CancellationToken.None lets the restore run even when the sweep itself ended by
            // cancellation.
            await SwitchFullRangeAfResolutionAsync(
                context.Source,
                context.OriginalResolution,
                CancellationToken.None);
            TraceFullRangeAf(
                "RESOLUTION RESTORED=" +
                context.OriginalResolution.DisplayName);
        }
        catch (Exception ex)
        {
            // Any exception from the switch, including the new-frame timeout, ends up here.
            _fullRangeAfResolutionRestoreFailed = true;
            TraceFullRangeAf(
                "RESOLUTION RESTORE ERROR " +
                ex.GetType().Name + ": " + ex.Message);
            SetFullRangeAfStage(
                "RESTORE MANUALLY");
            StatusMessageText.Text =
                "Focus position was preserved, but " +
                context.OriginalResolution.DisplayName +
                " could not be restored. Select the resolution manually.";
        }
    }

    private long GetReceivedCameraFrameCount()
    {
        // The counter is shared with the frame-receiving path, so it is read under the same lock
        // that guards _cameraQueueGate.
        lock (_cameraQueueGate)
            return _cameraFramesReceived;
    }

    /// <summary>
    /// Polls every 15 ms until the received-frame counter exceeds previousFrameCount; for example,
    /// a snapshot of 120 returns once the count reaches 121. It throws IOException when no camera
    /// is running any more, TimeoutException after timeout, and OperationCanceledException on
    /// cancellation.
    /// </summary>
    private async Task WaitForCameraFrameAfterAsync(
        long previousFrameCount,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var wait = Stopwatch.StartNew();
        while (wait.Elapsed < timeout)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsAnyCameraRunning)
                throw new IOException("camera stream stopped before a new live frame arrived");
            if (GetReceivedCameraFrameCount() > previousFrameCount)
                return;
            await Task.Delay(15, cancellationToken);
        }
        throw new TimeoutException(
            "camera mode opened, but no new live frame arrived");
    }

    /// <summary>
    /// Uses the motor's current position as the position barrier and the current input frame
    /// sequence as the frame barrier, then waits for one fresh scored sample. This shows the focus
    /// scoring feed produces data before a sweep relies on it.
    /// </summary>
    private async Task WaitForFullRangeAfFocusFeedReadyAsync(
        CancellationToken cancellationToken)
    {
        var barrierPosition = await _serial.ReadFocusPositionAsync(cancellationToken);
        var previousFrame = GetCurrentCameraInputFrameSequence();
        var firstFrame = await WaitForFreshFocusSampleAsync(
            barrierPosition,
            previousFrame,
            FullRangeAfFirstFrameTimeout,
            cancellationToken);
        TraceFullRangeAf(
            $"FOCUS FEED READY frame={firstFrame.FrameSequence} " +
            $"position={barrierPosition} score={firstFrame.Score:0.###}");
    }


    /// <summary>
    /// Runs the five stages in order. Each stage depends on the motor position left by the previous
    /// one, and any exception ends the sweep wherever the motor happens to be.
    /// </summary>
    private async Task ExecuteFullRangeAutofocusAsync(CancellationToken cancellationToken)
    {
        var originalPosition = await _serial.ReadFocusPositionAsync(cancellationToken);
        var travelMaximum = await _serial.ReadFocusTravelMaximumAsync(cancellationToken);
        // The route must be positive and no larger than FullRangeAfMaximumPosition. The starting
        // position may exceed it only by FullRangeAfPositionTolerance.
        if (travelMaximum <= 0 || travelMaximum > FullRangeAfMaximumPosition)
        {
            throw new IOException(
                $"controller reported an invalid total motor route: {travelMaximum}");
        }

        if (originalPosition > travelMaximum + FullRangeAfPositionTolerance)
        {
            throw new IOException(
                $"Focus Position {originalPosition} is outside the controller route 0–{travelMaximum}");
        }

        ApplyFullRangeAfPosition(originalPosition);
        TraceFullRangeAf(
            $"START original={originalPosition} travelMaximum={travelMaximum} " +
            $"coarseSpacing={FullRangeAfCoarseSampleSpacing} " +
            $"fineHalfRange={FullRangeAfSecondPassHalfRange} " +
            $"fineStep={FullRangeAfSecondPassSampleSpacing}");

        SetFullRangeAfStage("1/5 TO 0");
        SetFullRangeAfCurveProgress(
            "1/5 · POSITION 0",
            0);
        StatusMessageText.Text =
            $"FULL RANGE AF 1/5 — returning from {originalPosition} to Position 0.";
        // The returned position is the confirmed actual one, which may differ from 0 by up to the
        // assigned-position tolerance, and the baseline is keyed to it.
        var zeroPosition = await MoveToAssignedPositionAsync(
            0,
            FullRangeAfMoveTimeout,
            cancellationToken);
        // Motion is stopped before the frame barrier is taken, so the baseline frame is one
        // submitted after the stop.
        await _serial.StopAllAsync(cancellationToken);
        var zeroStartFrame = GetCurrentCameraInputFrameSequence();
        var zeroBaseline = await WaitForPositionFocusSampleAsync(
            zeroPosition,
            zeroStartFrame,
            FullRangeAfFrameTimeout,
            cancellationToken);
        TraceFullRangeAf(
            $"1/5 BASELINE actual={zeroPosition} score={zeroBaseline.Score:0.###} " +
            $"frame={zeroBaseline.FrameSequence} frameTimestamp={zeroBaseline.FrameTimestamp}");

        SetFullRangeAfStage("2/5 COARSE");
        SetFullRangeAfCurveProgress("2/5 · 0%", 0);
        StatusMessageText.Text =
            $"FULL RANGE AF 2/5 — position-synchronised coarse scan 0 → {travelMaximum}.";
        // The baseline becomes the first coarse sample, so the scan itself starts from the next
        // target.
        var (coarseSamples, reachedMaximum) = await ScanZeroToMaximumByPositionAsync(
            travelMaximum,
            zeroBaseline,
            cancellationToken);
        var coarseFinalPosition = await _serial.ReadFocusPositionAsync(cancellationToken);
        TraceFullRangeAf(
            $"COARSE END actual={coarseFinalPosition} reachedMaximum={reachedMaximum} " +
            $"samples={coarseSamples.Count} " +
            $"focusFeedFrames={GetLatestFullRangeAfFocusFrameSequence()}");
        // Only a scan that ends within 2 steps of the route maximum counts as complete.
        if (!reachedMaximum)
        {
            throw new IOException(
                $"continuous coarse scan stopped at {coarseFinalPosition}, before maximum {travelMaximum}");
        }

        // Take(2) stops once two distinct positions are seen. A scan where every sample reports
        // the same position, for example a motor stuck at 0, fails here.
        if (coarseSamples
            .Select(sample => sample.Position)
            .Distinct()
            .Take(2)
            .Count() < 2)
        {
            throw new InvalidOperationException(
                "FULL RANGE AF requires at least two different coarse-scan positions.");
        }

        // When no usable coarse peak is found, the motor is stopped, the stage and status show the
        // failure, and the run ends with an exception.
        if (!TryFindHighestRecordedCoarsePeak(
                coarseSamples,
                out var coarsePeak))
        {
            SetFullRangeAfStage("NO FOCUS DATA");
            SetFullRangeAfCurveProgress("2/5 · FAILED", 0);
            await _serial.StopAllAsync(cancellationToken);
            StatusMessageText.Text =
                "FULL RANGE AF stopped safely because no finite coarse " +
                "Focus sample was recorded.";
            TraceFullRangeAf(
                $"STOP no finite coarse Focus sample " +
                $"focusFeedFrames={GetLatestFullRangeAfFocusFrameSequence()} " +
                $"feedErrors={Volatile.Read(ref _fullRangeAfFocusFrameErrors)}");
            throw new InvalidOperationException(
                "position-synchronised coarse scan recorded no finite Focus data");
        }

        TraceFullRangeAf(
            $"COARSE PEAK position={coarsePeak.Position} " +
            $"score={coarsePeak.Score:0.###}");

        // First fine scan: exactly the peak position ±100, sampled every 10
        // steps.
        var fineStart = Math.Max(0, coarsePeak.Position - FullRangeAfSecondPassHalfRange);
        // Both ends are clamped to the route. With a half range of 100, a peak at 40 on a
        // 5000-step route gives 0–140. The fine pass recomputes the same window from the peak.
        var fineEnd = Math.Min(travelMaximum, coarsePeak.Position + FullRangeAfSecondPassHalfRange);
        SetFullRangeAfStage("3/5 FINE START");
        SetFullRangeAfCurveProgress(
            "3/5 · RETURN TO FINE START",
            40);
        StatusMessageText.Text =
            $"FULL RANGE AF 3/5 — coarse peak {coarsePeak.Position}; moving to fine start {fineStart}.";
        // Moving to the fine start here means the fine pass finds the motor already within
        // tolerance of its first target, so it does not assign that target again.
        await _serial.StopAllAsync(cancellationToken);
        var fineStartActual = await MoveToAssignedPositionAsync(
            fineStart,
            FullRangeAfFineStepTimeout,
            cancellationToken);
        TraceFullRangeAf(
            $"3/5 FINE START target={fineStart} actual={fineStartActual} " +
            $"range={fineStart}-{fineEnd}");

        // The pass is labelled 4 of 5 and scores one frame per target.
        var finePeak = await RunFineFocusPassAsync(
            4,
            coarsePeak.Position,
            travelMaximum,
            FullRangeAfSecondPassHalfRange,
            FullRangeAfSecondPassSampleSpacing,
            1,
            cancellationToken);
        TraceFullRangeAf(
            $"AUTHORITATIVE FINE PEAK target={finePeak.Position} " +
            $"score={finePeak.Score:0.###}");

        SetFullRangeAfStage("5/5 FINAL");
        SetFullRangeAfCurveProgress(
            "5/5 · FINAL POSITION",
            90);
        // Drives to the fine peak's position, stops, and waits for a new frame at the confirmed
        // position. The verified score shown next to the recorded peak score comes from a live
        // frame taken there.
        var finalPosition = await MoveToAssignedPositionAsync(
            finePeak.Position,
            FullRangeAfFineStepTimeout,
            cancellationToken);
        await _serial.StopAllAsync(cancellationToken);
        ApplyFullRangeAfPosition(finalPosition);
        var finalStartFrame = GetCurrentCameraInputFrameSequence();
        var finalSample = await WaitForPositionFocusSampleAsync(
            finalPosition,
            finalStartFrame,
            FullRangeAfFrameTimeout,
            cancellationToken);

        // The curve progress shows the recorded peak score, while the status line also reports the
        // verified score.
        SetFullRangeAfStage("COMPLETE");
        SetFullRangeAfCurveProgress(
            $"5/5 · 100% · POS {finalPosition} · PEAK {finePeak.Score:0.0}",
            100);
        StatusMessageText.Text =
            $"FULL RANGE AF complete — stopped at confirmed position {finalPosition}; PEAK {finePeak.Score:0.0}; VERIFIED FOCUS {finalSample.Score:0.0}.";
        TraceFullRangeAf(
            $"COMPLETE peakTarget={finePeak.Position} actual={finalPosition} " +
            $"recordedScore={finePeak.Score:0.###} verifiedScore={finalSample.Score:0.###}");
    }

    /// <summary>
    /// Visits the position targets from BuildPositionTargets, skipping index 0, which the zero
    /// baseline covers. Each target is reached with a confirmed move and scored from frames after
    /// arrival. The whole loop shares one FullRangeAfCoarseTimeout deadline.
    /// </summary>
    private async Task<(List<FullRangeFocusSample> Samples, bool ReachedMaximum)>
        ScanZeroToMaximumByPositionAsync(
            int maximumPosition,
            FullRangeFocusSample zeroBaseline,
            CancellationToken cancellationToken)
    {
        var samples = new List<FullRangeFocusSample> { zeroBaseline };
        // The previous sample's frame sequence is carried forward, so no frame can be scored for
        // two positions.
        long lastFrameSequence = zeroBaseline.FrameSequence;
        var deadline = DateTime.UtcNow + FullRangeAfCoarseTimeout;
        var scanClock = Stopwatch.StartNew();
        var targets = BuildPositionTargets(
            0,
            maximumPosition,
            FullRangeAfCoarseSampleSpacing);

        TraceFullRangeAf(
            $"2/5 POSITION SCAN targets={targets.Count} " +
            $"spacing={FullRangeAfCoarseSampleSpacing} " +
            $"framesPerPoint={FullRangeAfCoarseFramesPerPoint} discardAfterArrival={FullRangeAfPostArrivalDiscardFrames}");

        for (var targetIndex = 1; targetIndex < targets.Count; targetIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
                throw new TimeoutException("position-synchronised coarse scan exceeded its safety timeout");

            var target = targets[targetIndex];
            // Each move gets the smaller of the remaining overall budget and
            // FullRangeAfMoveTimeout; for example, 3 s left against a 10 s move timeout allows 3
            // s.
            var timeout = remaining < FullRangeAfMoveTimeout
                ? remaining
                : FullRangeAfMoveTimeout;
            var actualPosition = await MoveToAssignedPositionAsync(
                target,
                timeout,
                cancellationToken);

            // A frame is accepted only when it was submitted after the stable
            // arrival at the target was observed and after the previous sample.
            var arrivalFrameBarrier = Math.Max(
                lastFrameSequence,
                GetCurrentCameraInputFrameSequence());
            // The returned sequence is the last frame used in the average and becomes the barrier
            // for the next target.
            var (score, frameSequence) = await MeasureAverageFocusAsync(
                actualPosition,
                FullRangeAfCoarseFramesPerPoint,
                arrivalFrameBarrier,
                cancellationToken);
            lastFrameSequence = frameSequence;
            var sample = new FullRangeFocusSample(
                actualPosition,
                score,
                frameSequence,
                scanClock.Elapsed,
                0);
            samples.Add(sample);

            // The percentage follows the confirmed position: 2500 of 5000 shows 50%. Math.Clamp
            // keeps a small overshoot from exceeding 100.
            var progress = maximumPosition <= 0
                ? 100
                : Math.Clamp(actualPosition * 100.0 / maximumPosition, 0, 100);
            SetFullRangeAfStage($"2/5 {progress:0}%");
            SetFullRangeAfCurveProgress(
                $"2/5 · {progress:0}%",
                progress);
            // Math.Max keeps the counter's denominator at least 1 when only one target exists.
            StatusMessageText.Text =
                $"FULL RANGE AF 2/5 POSITION SYNC — TARGET {target} · " +
                $"POS {actualPosition} · FOCUS {score:0.0} · " +
                $"{targetIndex}/{Math.Max(1, targets.Count - 1)}";
            TraceFullRangeAf(
                $"2/5 SAMPLE target={target} actual={actualPosition} " +
                $"barrierFrame={arrivalFrameBarrier} " +
                $"acceptedFrame={frameSequence} score={score:0.###}");
        }

        // The final reported position decides success. With a maximum of 5000, 4998 counts as
        // reached and 4997 does not.
        await _serial.StopAllAsync(cancellationToken);
        var reportedPosition = await _serial.ReadFocusPositionAsync(cancellationToken);
        ApplyFullRangeAfPosition(reportedPosition);
        var nearMaximum = Math.Abs(reportedPosition - maximumPosition)
            <= 2;
        return (samples, nearMaximum);
    }

    /// <summary>
    /// Scans a window of ±halfRange around the clamped centre at sampleSpacing steps. A frame
    /// timeout at one target is logged and skipped, while any other exception ends the pass. The
    /// peak comes from FindFinePeak over the recorded measurements.
    /// </summary>
    private async Task<FineFocusPeak> RunFineFocusPassAsync(
        int passNumber,
        int initialCenter,
        int maximumPosition,
        int halfRange,
        int sampleSpacing,
        int framesPerPoint,
        CancellationToken cancellationToken)
    {
        var center = Math.Clamp(initialCenter, 0, maximumPosition);
        // The frame barrier starts at the current sequence, so frames from before the pass are
        // ignored.
        var lastFrameSequence = GetCurrentCameraInputFrameSequence();
        var start = Math.Max(0, center - halfRange);
        var end = Math.Min(maximumPosition, center + halfRange);

        var forwardTargets = BuildPositionTargets(
            start,
            end,
            sampleSpacing);
        // A window with fewer than three targets fails before any motion.
        if (forwardTargets.Count < 3)
            throw new InvalidOperationException($"The ±{halfRange} focus window is too small.");

        SetFullRangeAfStage($"{passNumber}/5 FINE");
        SetFullRangeAfCurveProgress(
            $"{passNumber}/5 · 0%",
            0);
        TraceFullRangeAf(
            $"ENTER PASS {passNumber}/5 halfRange={halfRange} center={center} " +
            $"range={start}-{end} spacing={sampleSpacing} frames={framesPerPoint}");
        StatusMessageText.Text =
            $"FULL RANGE AF {passNumber}/5 — fine ±{halfRange} scan " +
            $"around {center}; range {start}–{end}.";
        // The motor is brought to the first target before the loop, so the loop's first move is
        // normally already within tolerance and is not reassigned.
        await MoveToAssignedPositionAsync(
            forwardTargets[0],
            FullRangeAfFineStepTimeout,
            cancellationToken);
        var measurements = new List<FineFocusMeasurement>();
        var totalTargets = forwardTargets.Count;
        var completedTargets = 0;

        foreach (var target in forwardTargets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var actual = await MoveToAssignedPositionAsync(
                target,
                FullRangeAfFineStepTimeout,
                cancellationToken);
            // The larger of the last used frame and the current input sequence is the barrier, so
            // a frame already scored at the previous target is never reused here.
            var barrierFrame = Math.Max(
                lastFrameSequence,
                GetCurrentCameraInputFrameSequence());
            try
            {
                var (score, frameSequence) = await MeasureAverageFocusAsync(
                    actual,
                    framesPerPoint,
                    barrierFrame,
                    cancellationToken);
                lastFrameSequence = frameSequence;
                // Both the requested target and the confirmed actual position are kept for the
                // peak search.
                measurements.Add(new FineFocusMeasurement(target, actual, score));
                TraceFullRangeAf(
                    $"PASS {passNumber}/5 SAMPLE target={target} actual={actual} " +
                    $"score={score:0.###} frame={frameSequence}");
                StatusMessageText.Text =
                    $"FULL RANGE AF {passNumber}/5 · ±{halfRange} FINE SCAN · " +
                    $"RANGE {start}–{end} — POS {actual} · FOCUS {score:0.0}";
            }
            catch (TimeoutException ex)
            {
                // A short frame stall must not abort the whole sweep.  The
                // current position has already been confirmed by the firmware,
                // and the next fresh frame is still gated by lastFrameSequence.
                TraceFullRangeAf(
                    $"PASS {passNumber}/5 ±{halfRange} target={target} actual={actual} no frame: {ex.Message}");
                StatusMessageText.Text =
                    $"FULL RANGE AF {passNumber}/5 · ±{halfRange} FINE SCAN · " +
                    $"POS {actual} · frame skipped; scan continues.";
            }

            // Skipped targets also count, so progress still reaches 100% when some frames time
            // out.
            completedTargets++;
            var passProgress = totalTargets <= 0
                ? 0
                : completedTargets * 100.0 / totalTargets;
            SetFullRangeAfStage(
                $"{passNumber}/5 {passProgress:0}%");
            SetFullRangeAfCurveProgress(
                $"{passNumber}/5 · {passProgress:0}%",
                passProgress);
        }


        // Reached only when every target in the window timed out.
        if (measurements.Count == 0)
        {
            throw new InvalidOperationException(
                $"FULL RANGE AF pass {passNumber}/5 ±{halfRange} recorded no Focus data.");
        }

        var peak = FindFinePeak(measurements);
        TraceFullRangeAf(
            $"PASS {passNumber}/5 COMPLETE halfRange={halfRange} " +
            $"measurements={measurements.Count} peak={peak.Position} " +
            $"score={peak.Score:0.###}");
        SetFullRangeAfCurveProgress(
            $"{passNumber}/5 · 100%",
            100);
        StatusMessageText.Text =
            $"FULL RANGE AF {passNumber}/5 complete — ±{halfRange} peak {peak.Position} · FOCUS {peak.Score:0.0}.";
        return peak;
    }


    /// <summary>
    /// Waits for a first sample at the position after afterSequence, then for frameCount−1 more,
    /// each newer than the last. It returns the mean score and the final frame sequence; for
    /// example, 3 frames scoring 10, 12 and 14 give 12. A frameCount of zero or less throws.
    /// </summary>
    private async Task<(double Score, long FrameSequence)> MeasureAverageFocusAsync(
        int position,
        int frameCount,
        long afterSequence,
        CancellationToken cancellationToken)
    {
        if (frameCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(frameCount));

        var first = await WaitForPositionFocusSampleAsync(
            position,
            afterSequence,
            FullRangeAfFrameTimeout,
            cancellationToken);
        double total = first.Score;
        long previous = first.FrameSequence;
        for (var frame = 1; frame < frameCount; frame++)
        {
            var next = await WaitForFreshFocusSampleAsync(
                position,
                previous,
                FullRangeAfFrameTimeout,
                cancellationToken);
            previous = next.FrameSequence;
            total += next.Score;
        }

        return (total / frameCount, previous);
    }

    /// <summary>
    /// Holds a continuous Z− command and polls the controller every 45 ms, expecting the position
    /// to rise toward expectedMaximum. A drop of more than the tolerance, or no rise within
    /// FullRangeAfMotorStartTimeout of the call, throws. The loop ends when the position is within
    /// tolerance of the maximum, or when progress stops for over 350 ms while the firmware reports
    /// no motion.
    /// </summary>
    private async Task<int> MoveToMaximumEndpointWithZMinusAsync(
        int startPosition,
        int expectedMaximum,
        CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + FullRangeAfMoveTimeout;
        var lastProgressAt = DateTime.UtcNow;
        var previous = startPosition;
        var current = startPosition;
        var sawProgress = false;
        await _serial.StartZMinusAsync(cancellationToken);
        // The flag is cleared in finally, so it is true only while the Z− command is held.
        _zMinusActive = true;
        try
        {
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var activity = await _serial.ReadFocusActivityAsync(cancellationToken);
                current = activity.FocusPosition;
                ApplyFullRangeAfPosition(current);
                StatusMessageText.Text =
                    $"FULL RANGE AF 1/2 — Z− POS {current} → MAX {expectedMaximum}";

                if (current > previous)
                {
                    sawProgress = true;
                    lastProgressAt = DateTime.UtcNow;
                }
                else if (current < previous - FullRangeAfPositionTolerance)
                {
                    throw new IOException(
                        $"Z− moved Focus Position in the wrong direction ({previous} → {current}).");
                }

                // Reaching the maximum within tolerance ends polling at once, even if the motor
                // still reports motion.
                if (current >= expectedMaximum - FullRangeAfPositionTolerance)
                    break;

                var firmwareReportsMoving = IsControllerFocusMotorMoving(activity.Status, activity.MainStatus);

                if (!sawProgress &&
                    DateTime.UtcNow - lastProgressAt > FullRangeAfMotorStartTimeout)
                {
                    throw new IOException(
                        $"Z− command was sent, but Focus Position stayed at {current}; " +
                        $"the motor did not move toward controller maximum {expectedMaximum}.");
                }

                // Stop only after motion was observed and then remains static
                // long enough for the firmware’s final Position to arrive.
                if (sawProgress &&
                    !firmwareReportsMoving &&
                    DateTime.UtcNow - lastProgressAt >
                        TimeSpan.FromMilliseconds(350))
                    break;

                previous = current;
                await Task.Delay(45, cancellationToken);
            }
        }
        finally
        {
            _zMinusActive = false;
            try
            {
                // Release errors are swallowed so the exception that ended the loop, if any, is
                // the one that propagates.
                await _serial.ReleaseZMinusAsync(CancellationToken.None);
            }
            catch
            {
            }
        }

        // After release, a short pause comes before the final position read. A position still more
        // than the tolerance short of the maximum is treated as failure.
        await Task.Delay(60, cancellationToken);
        current = await _serial.ReadFocusPositionAsync(cancellationToken);
        ApplyFullRangeAfPosition(current);
        if (current < expectedMaximum - FullRangeAfPositionTolerance)
        {
            throw new IOException(
                $"Z− stopped at {current}, not at the controller maximum {expectedMaximum}.");
        }

        return current;
    }

    /// <summary>
    /// Clamps the peak to FullRangeAfMaximumPosition, not to the controller's route. It stops,
    /// moves, stops again, and then rejects a final read more than 2 steps from the peak.
    /// </summary>
    private async Task<int> ReturnToRecordedCoarsePeakAsync(
        int peakPosition,
        CancellationToken cancellationToken)
    {
        peakPosition = Math.Clamp(
            peakPosition,
            0,
            FullRangeAfMaximumPosition);

        await _serial.StopAllAsync(cancellationToken);
        var reachedPeak = await MoveToAssignedPositionAsync(
            peakPosition,
            FullRangeAfMoveTimeout,
            cancellationToken);

        await _serial.StopAllAsync(cancellationToken);
        // Verify the stable target once more after the explicit stop sequence.
        var stablePeak = await _serial.ReadFocusPositionAsync(cancellationToken);
        ApplyFullRangeAfPosition(stablePeak);
        var peakOffset = Math.Abs(stablePeak - peakPosition);
        TraceFullRangeAf(
            $"PEAK RETURN VERIFIED target={peakPosition} actual={stablePeak} difference={peakOffset}");
        if (peakOffset > 2)
        {
            throw new IOException(
                $"recorded Focus peak {peakPosition} was not reached; " +
                $"motor stopped at {stablePeak}");
        }

        return stablePeak;
    }

    /// <summary>
    /// Approaches the peak only from lower positions by first moving to target −
    /// FullRangeAfPeakApproachPreload, clamped at 0. With a preload distance of 50 and a target of
    /// 30, the motor goes to 0 and then to 30. A target of 0 gives a preload of 0, which skips the
    /// preload move.
    /// </summary>
    private async Task<int> ReturnToMeasuredPeakFromScanDirectionAsync(
        int peakPosition,
        int maximumPosition,
        CancellationToken cancellationToken)
    {
        var target = Math.Clamp(peakPosition, 0, maximumPosition);
        var preload = Math.Max(
            0,
            target - FullRangeAfPeakApproachPreload);
        TraceFullRangeAf(
            $"FINAL RETURN BEGIN peak={target} preload={preload} " +
            "approachDirection=increasing-position");

        // Apply backlash compensation from below. If the peak is too close to
        // the beginning of the route, preload is clamped at zero and
        // this still approaches the final position from the increasing Focus
        // Position side.
        if (preload < target)
        {
            await MoveToAssignedPositionAsync(
                preload,
                FullRangeAfFineStepTimeout,
                cancellationToken);
            // The settle delay after the preload move comes before the final approach starts.
            await Task.Delay(
                FullRangeAfSecondPassSettleMilliseconds,
                cancellationToken);
        }

        var reached = await MoveToAssignedPositionAsync(
            target,
            FullRangeAfFineStepTimeout,
            cancellationToken);
        await _serial.StopAllAsync(cancellationToken);

        var stablePeak = await _serial.ReadFocusPositionAsync(cancellationToken);
        ApplyFullRangeAfPosition(stablePeak);
        var peakOffset = Math.Abs(stablePeak - target);
        TraceFullRangeAf(
            $"FINAL RETURN VERIFIED target={target} actual={stablePeak} difference={peakOffset}");
        // As with the coarse-peak return, more than 2 steps from the target after the stop is a
        // failure.
        if (peakOffset > 2)
        {
            throw new IOException(
                $"final Focus peak {target} was not reached; " +
                $"motor stopped at {stablePeak}");
        }

        return stablePeak;
    }

    /// <summary>
    /// Clamps the target to the global maximum and assigns it only when the first read is outside
    /// FullRangeAfAssignedPositionTolerance. It then polls every 35 ms and needs two consecutive
    /// in-tolerance reads no more than 2 steps apart, returning the last read rather than the
    /// target. A read outside tolerance resets the count. When the motor starts at the target, that
    /// first read counts, so one matching poll is enough.
    /// </summary>
    private async Task<int> MoveToAssignedPositionAsync(
        int target,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        target = Math.Clamp(target, 0, FullRangeAfMaximumPosition);
        var position = await _serial.ReadFocusPositionAsync(cancellationToken);
        var initiallyAtTarget =
            Math.Abs(position - target) <= FullRangeAfAssignedPositionTolerance;
        ApplyFullRangeAfPosition(position);

        // Do not rewrite an already-correct assigned value. Doing so can leave
        // the firmware in a transient moving/non-moving state without producing
        // the requested position movement.
        if (!initiallyAtTarget)
            await _serial.AssignFocusPositionAsync(target, cancellationToken);

        var stableReadCount = initiallyAtTarget ? 1 : 0;
        int? previousStablePosition = initiallyAtTarget ? position : null;
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            position = await _serial.ReadFocusPositionAsync(cancellationToken);
            ApplyFullRangeAfPosition(position);

            if (Math.Abs(position - target) <=
                FullRangeAfAssignedPositionTolerance)
            {
                // Reads 501 then 503 are 2 apart, so the count rises to 2 and 503 is returned.
                // Reads 501 then 504 are 3 apart, so the count restarts at 1.
                var consecutiveStableRead =
                    previousStablePosition is { } previous &&
                    Math.Abs(position - previous) <=
                        2 ? 1 : 0;
                stableReadCount = consecutiveStableRead == 1
                    ? stableReadCount + 1
                    : 1;
                previousStablePosition = position;
                if (stableReadCount >= 2)
                    return position;
            }
            else
            {
                stableReadCount = 0;
                previousStablePosition = null;
            }

            await Task.Delay(
                35,
                cancellationToken);
        }

        // The message reports the last position read before the deadline.
        throw new TimeoutException(
            $"Focus Position {position} did not provide two stable reads at assigned target {target}.");
    }
}
