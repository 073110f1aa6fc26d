/*
 * Drives the focus motor for full-range autofocus, collects focus scores from live camera frames,
 * and keeps the autofocus UI and help window in step with that work. The two motion routines poll
 * the controller for position and report every reading through ApplyFullRangeAfPosition. The
 * camera path writes the newest focus score into a single shared slot guarded by
 * _fullRangeAfFocusFrameGate. The sample readers take from that slot only frames newer than a
 * given sequence and from the current analysis source generation. The peak and target helpers turn
 * positions and scores into sweep plans and best positions. The rest saves and restores the
 * display state around a run, writes a trace log, and loads localized help chapters.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering;
using Avalonia.Threading;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Moves the focus motor continuously toward a target position and verifies
    /// the progress against the position reported by the controller. Every
    /// target is clamped to 0..FullRangeAfMaximumPosition.
    /// </summary>
    private async Task<int> MoveFastWithVerifiedZAsync(
        int target,
        TimeSpan timeout,
        string progressText,
        CancellationToken cancellationToken,
        bool reportProgress = true)
    {
        // A target outside the travel range is pulled to the nearest end, so the loop below can
        // always finish.
        target = Math.Clamp(target, 0, FullRangeAfMaximumPosition);
        int start = await _serial.ReadFocusPositionAsync(cancellationToken);
        // A target already within tolerance needs no motor start at all; the start reading is
        // published and returned as it is.
        if (Math.Abs(start - target) <= FullRangeAfPositionTolerance)
        {
            ApplyFullRangeAfPosition(start);
            return start;
        }

        // A higher target is reached by holding Z-minus and a lower one by holding Z-plus. The
        // matching active flag is raised here and cleared in the finally block.
        bool increasePosition = target > start;
        if (increasePosition)
        {
            await _serial.StartZMinusAsync(cancellationToken);
            _zMinusActive = true;
        }
        else
        {
            await _serial.StartZPlusAsync(cancellationToken);
            _zPlusActive = true;
        }

        // lastProgressAt feeds the stall check, which is separate from the overall deadline. A
        // motor that never moves fails after FullRangeAfMotorStartTimeout rather than after the
        // full timeout.
        DateTime lastProgressAt = DateTime.UtcNow;
        DateTime deadline = DateTime.UtcNow + timeout;
        int previous = start;
        int current = start;
        bool reached = false;

        try
        {
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                (int status, int motor, current) = await _serial.ReadFocusActivityAsync(cancellationToken);
                ApplyFullRangeAfPosition(current);

                if (reportProgress && !string.IsNullOrWhiteSpace(progressText))
                    StatusMessageText.Text = $"{progressText}: {current} → {target}";

                // Any step in the wanted direction counts as progress. A reading that stays the
                // same or drifts back within tolerance is neither progress nor an error.
                bool progressed = increasePosition
                    ? current > previous
                    : current < previous;
                if (progressed)
                {
                    lastProgressAt = DateTime.UtcNow;
                }
                else if ((increasePosition && current < previous - FullRangeAfPositionTolerance) ||
                         (!increasePosition && current > previous + FullRangeAfPositionTolerance))
                {
                    throw new IOException(
                        $"Focus motor moved in the wrong direction ({previous} → {current}; target {target}).");
                }

                // The target counts as reached within the tolerance band on the near side, or at
                // any point past it.
                reached = increasePosition
                    ? current >= target - FullRangeAfPositionTolerance
                    : current <= target + FullRangeAfPositionTolerance;
                if (reached)
                    break;

                // The stall timer only advances on readings that show progress, so any run of
                // still readings longer than FullRangeAfMotorStartTimeout fails, not just one at
                // the start of the move.
                if (DateTime.UtcNow - lastProgressAt > FullRangeAfMotorStartTimeout)
                    throw new IOException($"Focus motor did not move from {current} toward target {target}.");

                previous = current;
                await Task.Delay(45, cancellationToken);
            }
        }
        finally
        {
            // Release runs on success, timeout, error or cancellation. It uses
            // CancellationToken.None so a cancelled run still sends the release, and a failed
            // release cannot hide the original exception.
            if (increasePosition)
            {
                _zMinusActive = false;
                try { await _serial.ReleaseZMinusAsync(CancellationToken.None); }
                catch { }
            }
            else
            {
                _zPlusActive = false;
                try { await _serial.ReleaseZPlusAsync(CancellationToken.None); }
                catch { }
            }
        }

        // The loop also ends when the deadline passes without a break. In that case the motor has
        // already been released, and the timeout is reported here.
        if (!reached)
            throw new TimeoutException(
                $"motor did not reach focus position {target} within {timeout.TotalSeconds:0} seconds");

        // Give the position counter time to settle before returning so the
        // following slow sweep starts from a stable Z position.
        await Task.Delay(45, cancellationToken);
        current = await _serial.ReadFocusPositionAsync(cancellationToken);
        ApplyFullRangeAfPosition(current);
        return current;
    }

    /// <summary>
    /// Moves toward the target one micro-step at a time and waits for each step to finish before
    /// the next. Direction is chosen again on every pass, so an overshoot is corrected by stepping
    /// back.
    /// </summary>
    private async Task<int> MoveSlowWithVerifiedStepsAsync(
    int target,
    TimeSpan timeout,
    string progressText,
    CancellationToken cancellationToken,
    bool reportProgress = true,
    int stepPauseMilliseconds = 25)
    {
        target = Math.Clamp(target, 0, FullRangeAfMaximumPosition);

        DateTime deadline = DateTime.UtcNow + timeout;

        int position =
            await _serial.ReadFocusPositionAsync(
                cancellationToken);

        int noProgressCount = 0;

        // The loop stops once the position is within tolerance or the deadline passes. A deadline
        // that passes mid-move is turned into a timeout after the loop.
        while (Math.Abs(position - target) > FullRangeAfPositionTolerance &&
               DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            int before = position;

            bool increasePosition = target > position;

            if (increasePosition)
                await _serial.StepZMinusAsync(
                    cancellationToken);
            else
                await _serial.StepZPlusAsync(
                    cancellationToken);


            // Measure the actual completion of this STEP instead of using a
            // fixed delay before the next micro-step.
            DateTime stepStartedAt = DateTime.UtcNow;
            // Each step gets at most 900 ms of polling. Polling ends early once the controller
            // reports the motor idle and either the position has changed or 150 ms have passed.
            // The 150 ms floor stops a step from being judged finished before the controller has
            // started it.
            DateTime stepDeadline = stepStartedAt + TimeSpan.FromMilliseconds(900);
            bool sawStepMotion = false;
            do
            {
                await Task.Delay(
                    45,
                    cancellationToken);

                (int status, int motor, int activityPosition) =
                    await _serial.ReadFocusActivityAsync(
                        cancellationToken);

                position = activityPosition;
                ApplyFullRangeAfPosition(position);
                // The flag stays set once any reading differs from the position before the step,
                // even if a later reading returns to it.
                sawStepMotion |= position != before;
                if (!IsControllerFocusMotorMoving(status, motor) &&
                    (sawStepMotion || DateTime.UtcNow - stepStartedAt >=
                        TimeSpan.FromMilliseconds(150)))
                {
                    break;
                }
            }
            while (DateTime.UtcNow < stepDeadline);

            ApplyFullRangeAfPosition(position);

            if (reportProgress && !string.IsNullOrWhiteSpace(progressText))
                StatusMessageText.Text =
                    $"{progressText}: STEP {position} → {target}";

            bool progressed =
                increasePosition
                    ? position > before
                    : position < before;

            // Only consecutive steps without progress are counted; one good step resets the count.
            // For example, with a limit of 3, the pattern stall, stall, move, stall never throws.
            noProgressCount =
                progressed ? 0 : noProgressCount + 1;

            if (noProgressCount >= FullRangeAfSlowStepNoProgressLimit)
                throw new IOException(
                    $"slow focus step did not move from {position} " +
                    $"toward target {target}");

            // Reaching or passing the target exactly ends the loop, even if the position is still
            // outside tolerance on the far side. The timeout check below then decides whether that
            // result is returned.
            if ((increasePosition && position >= target) ||
                (!increasePosition && position <= target))
            {
                break;
            }

            await Task.Delay(
                Math.Max(0, stepPauseMilliseconds),
                cancellationToken);
        }


        // A timeout is raised only when both the deadline has passed and the final position is
        // outside tolerance. A run that arrives at the deadline is still returned as a success.
        if (Math.Abs(position - target) >
                FullRangeAfPositionTolerance &&
            DateTime.UtcNow >= deadline)
        {
            throw new TimeoutException(
                $"slow focus steps did not reach {target} " +
                $"within {timeout.TotalSeconds:0} seconds");
        }


        return position;
    }

    /// <summary>
    /// Builds a sample from the shared latest frame only if it is newer than afterSequence, comes
    /// from the current analysis source generation, and has a finite score. The caller supplies the
    /// motor position, because the frame itself does not record one.
    /// </summary>
    private bool TryReadFullRangeFocusSample(
        int position,
        long afterSequence,
        out FullRangeFocusSample sample)
    {
        sample = default;

        FullRangeFocusFrame frame;

        lock (_fullRangeAfFocusFrameGate)
        {
            frame = _latestFullRangeAfFocusFrame;

            // The sequence test makes callers wait for a frame taken after their own barrier. The
            // generation test rejects frames captured before the image source changed.
            if (frame.Sequence <= afterSequence ||
                frame.SourceGeneration !=
                    Interlocked.Read(
                        ref _analysisSourceGeneration) ||
                !double.IsFinite(frame.Score))
            {
                return false;
            }

            sample = new FullRangeFocusSample(
                position,
                frame.Score,
                frame.Sequence,
                default,
                frame.Timestamp);

            return true;
        }
    }

    /// <summary>
    /// Computes a focus score for one camera frame and publishes it as the latest AF frame. It does
    /// nothing unless the feed is active, the frame's generation matches, and the image is at least
    /// 3 by 3 pixels.
    /// </summary>
    private void CaptureFullRangeAfFocusFrame(
        byte[] source,
        int width,
        int height,
        long sourceGeneration,
        long inputFrameSequence,
        long inputFrameTimestamp)
    {
        if (Volatile.Read(ref _fullRangeAfFocusFrameActive) == 0 ||
            sourceGeneration != Interlocked.Read(ref _analysisSourceGeneration) ||
            width < 3 || height < 3)
        {
            return;
        }

        try
        {
            ImageProcessingRegion region;
            int columns;
            int rows;
            // The region and field grid are copied under _cameraFrameLock, so the analysis below
            // runs without holding that lock. The method also returns here if focus analysis has
            // been switched off.
            lock (_cameraFrameLock)
            {
                if ((_analysisKind & ViewAnalysisKind.Focus) == 0)
                    return;

                region = GetAnalysisRegion(ViewAnalysisKind.Focus, width, height);
                columns = _fieldColumns;
                rows = _fieldRows;
            }

            var analysis = ViewAnalysisService.Analyze(
                source,
                width,
                height,
                region,
                ViewAnalysisKind.Focus,
                columns,
                rows);

            if (!double.IsFinite(analysis.FocusScore))
                return;

            lock (_fullRangeAfFocusFrameGate)
            {
                // Both checks are repeated under the gate. A feed stopped during the analysis
                // discards the result, and a frame finishing later than a newer one cannot
                // overwrite it.
                if (Volatile.Read(ref _fullRangeAfFocusFrameActive) == 0 ||
                    inputFrameSequence <= _latestFullRangeAfFocusFrame.Sequence)
                {
                    return;
                }

                _latestFullRangeAfFocusFrame = new FullRangeFocusFrame(
                    inputFrameSequence,
                    analysis.FocusScore,
                    sourceGeneration,
                    inputFrameTimestamp);
                Interlocked.Increment(ref _fullRangeAfFocusFramesCaptured);
            }
        }
        catch (Exception ex)
        {
            // The error counter keeps counting, but only the first three errors per feed run are
            // traced, so a persistent fault does not flood the log.
            if (Interlocked.Increment(ref _fullRangeAfFocusFrameErrors) <= 3)
                TraceFullRangeAf("FOCUS FEED ERROR " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// The feed is switched off before the shared frame and counters are reset, so a capture
    /// running at the same time cannot publish into the cleared state. Only after the reset is it
    /// switched back on.
    /// </summary>
    private void StartFullRangeAfFocusFrameFeed()
    {
        Volatile.Write(ref _fullRangeAfFocusFrameActive, 0);
        lock (_fullRangeAfFocusFrameGate)
            _latestFullRangeAfFocusFrame = default;

        Interlocked.Exchange(ref _fullRangeAfFocusFramesCaptured, 0);
        Interlocked.Exchange(ref _fullRangeAfFocusFrameErrors, 0);

        // Focus-capable camera frames produced after this start are eligible.
        Volatile.Write(ref _fullRangeAfFocusFrameActive, 1);
        TraceFullRangeAf(
            "FOCUS FEED START source=camera-callback pre-queue " +
            $"inputBarrier={GetCurrentCameraInputFrameSequence()}");
    }

    private void StopFullRangeAfFocusFrameFeed()
    {
        // Exchange makes a repeated stop a no-op, so the summary line is traced once per started
        // feed.
        if (Interlocked.Exchange(ref _fullRangeAfFocusFrameActive, 0) == 0)
            return;

        TraceFullRangeAf(
            "FOCUS FEED STOP acceptedFrames=" +
            $"{Interlocked.Read(ref _fullRangeAfFocusFramesCaptured)} " +
            $"lastInputSequence={GetLatestFullRangeAfFocusFrameSequence()} " +
            $"errors={Volatile.Read(ref _fullRangeAfFocusFrameErrors)}");
    }

    private long GetLatestFullRangeAfFocusFrameSequence()
    {
        lock (_fullRangeAfFocusFrameGate)
            return _latestFullRangeAfFocusFrame.Sequence;
    }

    private long GetCurrentCameraInputFrameSequence()
    {
        return Interlocked.Read(ref _cameraInputFrameSequence);
    }

    /// <summary>
    /// Polls every 45 ms until a frame newer than afterSequence appears or the timeout passes.
    /// Cancellation surfaces as an exception from the check or from the delay.
    /// </summary>
    private async Task<FullRangeFocusSample> WaitForFreshFocusSampleAsync(
        int position,
        long afterSequence,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + timeout;

        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (TryReadFullRangeFocusSample(
                    position,
                    afterSequence,
                    out FullRangeFocusSample sample))
            {
                return sample;
            }

            await Task.Delay(45, cancellationToken);
        }

        throw new TimeoutException(
            "no fresh live camera frame was available for focus measurement");
    }

    private async Task<FullRangeFocusSample> WaitForPositionFocusSampleAsync(
        int position,
        long afterSequence,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Each wait gets its own full timeout, so the whole call can take up to twice the given
        // timeout.
        long current = afterSequence;
        const int positionTransitionFreshFrames = 1;

        // The first frame after a movement may still show the transition.
        // Discard it and measure the next new frame.
        for (int frame = 0; frame < positionTransitionFreshFrames; frame++)
        {
            FullRangeFocusSample discarded = await WaitForFreshFocusSampleAsync(
                position,
                current,
                timeout,
                cancellationToken);
            // The next wait is measured from the discarded frame's sequence, so the returned
            // sample always comes from a later frame.
            current = discarded.FrameSequence;

            TraceFullRangeAf(
                $"POSITION FRAME FLUSH position={position} " +
                $"frame={discarded.FrameSequence}");
        }

        return await WaitForFreshFocusSampleAsync(
            position,
            current,
            timeout,
            cancellationToken);
    }

    /// <summary>
    /// Returns false when no sample has a finite, non-negative score. Otherwise it reports the
    /// highest sample and how far that sample stands above the typical score.
    /// </summary>
    private static bool TryFindHighestRecordedCoarsePeak(
        IReadOnlyList<FullRangeFocusSample> samples,
        out FullRangeFocusPeak peak)
    {
        peak = default;

        var validSamples = samples
            .Where(sample =>
                double.IsFinite(sample.Score) &&
                sample.Score >= 0)
            .ToArray();

        if (validSamples.Length == 0)
            return false;

        // Take the highest sample (earliest frame on ties) and report its
        // prominence above the median baseline of all samples.
        FullRangeFocusSample best = validSamples
            .OrderByDescending(sample => sample.Score)
            .ThenBy(sample => sample.FrameSequence)
            .First();

        // Prominence is the gap to the median, relative to the peak. For example, scores 10, 20
        // and 50 give a baseline of 20 and a prominence of (50-20)/50 = 0.6. The divisor never
        // drops below 1, so a peak of 0.5 over a baseline of 0.2 gives 0.3.
        double baseline = Median(validSamples.Select(sample => sample.Score));
        double prominence = (best.Score - baseline) / Math.Max(1d, best.Score);
        peak = new FullRangeFocusPeak(
            best.Position,
            best.Score,
            baseline,
            prominence);
        return true;
    }

    /// <summary>
    /// Builds ascending positions from start up to end, spaced by step, and always ends exactly on
    /// end. For example, start 0, end 100 and step 30 give 0, 30, 60, 90, 100. A start above end
    /// yields only end.
    /// </summary>
    private static List<int> BuildPositionTargets(
        int start,
        int end,
        int step)
    {
        var positions = new List<int>();

        for (int offset = start; offset <= end; offset += step)
        {
            positions.Add(offset);

            // The loop stops once the next offset would pass end, so it never adds step beyond
            // end.
            if (offset > end - step)
                break;
        }

        if (positions.Count == 0 || positions[^1] != end)
            positions.Add(end);

        return positions;
    }

    /// <summary>
    /// Builds descending positions from start down to end and always ends exactly on end. For
    /// example, start 100, end 0 and step 30 give 100, 70, 40, 10, 0. A start below end is raised
    /// to end, which yields only end.
    /// </summary>
    private static List<int> BuildDescendingTargets(
        int start,
        int end,
        int step)
    {
        if (step <= 0)
            throw new ArgumentOutOfRangeException(nameof(step));

        start = Math.Max(start, end);
        var positions = new List<int>();

        for (int position = start; position >= end; position -= step)
        {
            positions.Add(position);

            if (position < end + step)
                break;
        }

        if (positions.Count == 0 || positions[^1] != end)
            positions.Add(end);

        return positions;
    }

    /// <summary>
    /// Repeated measurements at the same actual position are merged into their median score. The
    /// highest median wins, and ties go to the lowest position. An empty input throws.
    /// </summary>
    private static FineFocusPeak FindFinePeak(
        IReadOnlyList<FineFocusMeasurement> measurements)
    {
        var ordered = measurements
            .GroupBy(item => item.ActualPosition)
            .Select(group => (
                Position: group.Key,
                Score: Median(group.Select(item => item.Score))))
            .OrderBy(item => item.Position)
            .ToArray();

        if (ordered.Length == 0)
            throw new InvalidOperationException("No fine-focus peak could be calculated.");

        var best = ordered
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.Position)
            .First();

        return new FineFocusPeak(best.Position, best.Score);
    }

    private static double Median(IEnumerable<double> values)
    {
        return Percentile(values, 0.5);
    }

    /// <summary>
    /// Uses linear interpolation between the neighbouring sorted values after dropping non-finite
    /// ones. For example, 1, 2, 3 and 4 at 0.5 give index 1.5, which lies halfway between 2 and 3,
    /// giving 2.5. An input with no finite values returns 0.
    /// </summary>
    private static double Percentile(IEnumerable<double> values, double percentile)
    {
        var ordered = values.Where(double.IsFinite).OrderBy(value => value).ToArray();

        if (ordered.Length == 0)
            return 0;

        double index = Math.Clamp(percentile, 0, 1) * (ordered.Length - 1);
        int lower = (int)Math.Floor(index);
        int upper = (int)Math.Ceiling(index);

        if (lower == upper)
            return ordered[lower];

        double factor = index - lower;
        return (ordered[lower] * (1 - factor)) + (ordered[upper] * factor);
    }

    private static bool IsControllerFocusMotorMoving(int status, int motor)
    {
        // The motor is treated as moving while the focus-motor byte is set
        // or the status flag 0x04 is asserted.
        return motor != 0 || (status & 0x04) != 0;
    }

    /// <summary>
    /// Publishes a reported position to the stage label, the position text, the cached controller
    /// status, the badge and the inspection window. Because it sets control properties, callers
    /// must run on the UI thread.
    /// </summary>
    private void ApplyFullRangeAfPosition(int position)
    {
        _fullRangeAfLastPosition = position;
        UpdateFullRangeAfStageLabel();

        // Apply the reported position directly so AF data is shown against
        // the present position.
        FocusPositionText.Text = position.ToString();

        // The status record is replaced with a copy carrying the new position. When no status has
        // been received yet, it stays null.
        if (_lastControllerStatus is not null)
            _lastControllerStatus = _lastControllerStatus with { FocusPosition = position };

        UpdateControllerBadge();
        SynchronizeInspectionWindow(null);
    }

    /// <summary>
    /// Ends ROI setup and cancels a running autofocus, if one exists and is not already cancelled.
    /// The visual update is skipped once the window lifetime token has been cancelled.
    /// </summary>
    private void CancelFullRangeAutofocus()
    {
        _fullRangeAfRoiSetup = false;
        CancellationTokenSource? cancellation = _fullRangeAfCancellation;
        if (cancellation is not null && !cancellation.IsCancellationRequested)
            cancellation.Cancel();
        if (!_windowLifetimeCancellation.IsCancellationRequested)
            UpdateFullRangeAfButtonVisual();
    }

    private async Task StopFullRangeMotorSafelyAsync()
    {
        // The hold flags are cleared even when the port is disconnected, so the UI never shows a
        // direction as held after cleanup.
        _zPlusActive = false;
        _zMinusActive = false;

        if (!_serial.IsConnected)
            return;

        // Best-effort software stop for timeout/error cleanup.
        try { await _serial.StopAllAsync(CancellationToken.None); }
        catch { }
    }

    /// <summary>
    /// Three visual states are used: idle, ROI setup and running. In setup or running, the main
    /// button is hidden and cancel is shown. Start is shown only during setup when no run is in
    /// progress.
    /// </summary>
    private void UpdateFullRangeAfButtonVisual()
    {
        TopFullRangeAfText.Text = "F-AF";
        PanelFullRangeAfText.Text = "FULL RANGE AF";

        bool roiSetup = _fullRangeAfRoiSetup && !_fullRangeAfInProgress;
        bool setupOrRunning = _fullRangeAfRoiSetup || _fullRangeAfInProgress;

        TopFullRangeAfButton.IsVisible = !setupOrRunning;
        TopFullRangeAfStartButton.IsVisible = roiSetup;
        PanelFullRangeAfStartButton.IsVisible = roiSetup;
        TopFullRangeAfCancelButton.IsVisible = setupOrRunning;
        PanelFullRangeAfCancelButton.IsVisible = setupOrRunning;

        var background = Brush.Parse(
            _fullRangeAfInProgress ? "#FFF0CC" :
            _fullRangeAfRoiSetup ? "#E5F2FF" : "#F8F9F9");
        var border = Brush.Parse(
            _fullRangeAfInProgress ? "#E56642" :
            _fullRangeAfRoiSetup ? "#3978A8" : "#CBD2D7");

        TopFullRangeAfButton.Background = background;
        TopFullRangeAfButton.BorderBrush = border;
        PanelFullRangeAfButton.Background = background;
        PanelFullRangeAfButton.BorderBrush = border;
    }

    private void SetFullRangeAfStage(string text, bool visible = true)
    {
        _fullRangeAfStagePhase = text;
        UpdateFullRangeAfStageLabel();

        TopFullRangeAfStageBorder.IsVisible = visible;
        PanelFullRangeAfStageBorder.IsVisible = visible;
    }

    private void UpdateFullRangeAfStageLabel()
    {
        // The position is shown as "----" until the first position has been applied.
        string position = _fullRangeAfLastPosition?.ToString() ?? "----";
        string text = (_fullRangeAfStagePhase + " · POS " + position);

        TopFullRangeAfStageText.Text = text;
        PanelFullRangeAfStageText.Text = text;
    }

    private void SetFullRangeAfCurveProgress(
        string text,
        double percent,
        bool visible = true)
    {
        FocusAnalysisAfProgressPanel.IsVisible = visible;
        FocusAnalysisAfProgressText.Text = text;
    }

    private void CancelFullRangeAfRoiSetupForReset()
    {
        // This only acts during ROI setup with no run in progress. A running autofocus is left for
        // its own cancellation path.
        if (!_fullRangeAfRoiSetup || _fullRangeAfInProgress)
            return;

        _fullRangeAfRoiSetup = false;
        SetFullRangeAfStage("ROI CANCELLED");
        SetFullRangeAfCurveProgress("ROI SETUP CANCELLED", 0);
        RestoreFullRangeAfDisplayContext();
        UpdateFullRangeAfButtonVisual();
        SetControlButtonsEnabled(_serial.IsConnected);
    }
    private void CaptureFullRangeAfDisplayContext()
    {
        // Only the first capture is kept until a restore, so repeated captures cannot overwrite
        // the state from before autofocus. The focus history is stored as an array copy.
        if (_fullRangeAfDisplayContext.HasValue)
            return;

        _fullRangeAfDisplayContext = new FullRangeAfDisplayContext(
            _analysisKind,
            _focusAnalysisRoi,
            (_initializedAnalysisRois & ViewAnalysisKind.Focus) != 0,
            _focusScoreHistory.ToArray(),
            _focusHistorySourceGeneration);
        TraceFullRangeAf(
            "DISPLAY CAPTURE analysis=" + _analysisKind +
            " focusRoiInitialized=" +
            ((_initializedAnalysisRois & ViewAnalysisKind.Focus) != 0));
    }

    private void RestoreFullRangeAfDisplayContext()
    {
        // With nothing saved there is no display state to roll back, so only the progress panel is
        // hidden.
        if (!_fullRangeAfDisplayContext.HasValue)
        {
            SetFullRangeAfCurveProgress(string.Empty, 0, false);
            return;
        }

        FullRangeAfDisplayContext context = _fullRangeAfDisplayContext.Value;
        string statusMessage = StatusMessageText.Text ?? string.Empty;
        // The saved context is cleared before it is applied, so the next capture takes a fresh
        // snapshot.
        _fullRangeAfDisplayContext = null;

        _focusAnalysisRoi = context.FocusRoi;
        // The Focus bit is set or cleared to match the saved state; other bits in
        // _initializedAnalysisRois are left as they are.
        if (context.FocusRoiInitialized)
            _initializedAnalysisRois |= ViewAnalysisKind.Focus;
        else
            _initializedAnalysisRois &= ~ViewAnalysisKind.Focus;

        _focusScoreHistory.Clear();
        foreach (double value in context.FocusHistory)
            _focusScoreHistory.Enqueue(value);

        _focusHistorySourceGeneration = context.FocusHistorySourceGeneration;

        ApplyAnalysisKinds(context.AnalysisKinds, ViewAnalysisKind.None);

        // Hide the AF curve progress and keep the status message that was
        // shown before the analysis kinds were reapplied.
        SetFullRangeAfCurveProgress(string.Empty, 0, false);
        StatusMessageText.Text = statusMessage;
        TraceFullRangeAf(
            "DISPLAY RESTORED analysis=" + context.AnalysisKinds +
            " focusRoiInitialized=" + context.FocusRoiInitialized);
    }

    private static string GetFullRangeAfTracePath()
    {
        // The trace log lives in a fixed folder under the user's local application data.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Path.Combine("solvemex-usb-microscope", "full-range-af-trace.log"));
    }

    private static void TraceFullRangeAf(string message)
    {
        try
        {
            string path = GetFullRangeAfTracePath();
            // The static lock serialises appends from the camera, serial and UI threads. Each line
            // carries a local timestamp with millisecond precision and the UTC offset.
            lock (FullRangeAfTraceGate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path,
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Tracing must never interfere with the camera, serial or UI path.
        }
    }

    private void InitializeHelp()
    {
        int languageIndex = GetInitialHelpLanguageIndex();
        // The flag blocks the selection handler while the index is set in code. The help is loaded
        // once, explicitly, after _helpInitialized is set.
        _updatingHelpUi = true;
        try
        {
            HelpLanguageSelector.SelectedIndex = languageIndex;
        }
        finally
        {
            _updatingHelpUi = false;
        }

        _helpInitialized = true;
        LoadHelpLanguage(languageIndex, preserveChapter: false);
    }

    private static int GetInitialHelpLanguageIndex()
    {
        // Maps the UI culture prefix to the HelpLocales index: 1 for zh, 2 for ja and 3 for ko.
        // Any other culture falls back to 0.
        string culture = System.Globalization.CultureInfo.CurrentUICulture.Name;

        if (culture.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return 1;

        if (culture.StartsWith("ja", StringComparison.OrdinalIgnoreCase))
            return 2;

        if (culture.StartsWith("ko", StringComparison.OrdinalIgnoreCase))
            return 3;

        return 0;
    }

    private void OnHelpLanguageSelectionChanged(
        object? sender,
        Avalonia.Controls.SelectionChangedEventArgs e)
    {
        // Ignores changes made before initialisation and changes made by code while
        // _updatingHelpUi is set.
        if (!_helpInitialized || _updatingHelpUi)
            return;

        LoadHelpLanguage(HelpLanguageSelector.SelectedIndex, preserveChapter: true);
    }

    private void OnHelpChapterSelectionChanged(
        object? sender,
        Avalonia.Controls.SelectionChangedEventArgs e)
    {
        if (!_helpInitialized || _updatingHelpUi || _helpDocument is null)
            return;

        ShowHelpChapter(HelpChapterList.SelectedIndex, false);
    }

    private void OnHelpPreviousClick(
        object? sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The index may fall outside the chapter range here; handling that is left to
        // ShowHelpChapter.
        ShowHelpChapter(_helpChapterIndex - 1, true);
    }

    private void OnHelpNextClick(
        object? sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        ShowHelpChapter(_helpChapterIndex + 1, true);
    }

    private void LoadHelpLanguage(int languageIndex, bool preserveChapter)
    {
        // An out-of-range index is clamped. The current chapter Id is recorded only if a chapter
        // is validly selected, so the same chapter can be found again in the new language.
        int safeIndex = Math.Clamp(languageIndex, 0, HelpLocales.Length - 1);
        string? previousChapterId = preserveChapter &&
                                    _helpDocument is not null &&
                                    _helpChapterIndex >= 0 &&
                                    _helpChapterIndex < _helpDocument.Chapters.Count
            ? _helpDocument.Chapters[_helpChapterIndex].Id
            : null;

        try
        {
            _helpDocument = ReadHelpDocument(HelpLocales[safeIndex]);
        }
        catch (Exception ex)
        {
            // If reading a locale fails, a fallback document is shown and index 0 is selected, and
            // the error text appears in the status bar.
            _helpDocument = CreateHelpFallback(ex.Message);
            safeIndex = 0;
            StatusMessageText.Text = "HELP resource error: " + ex.Message;
        }

        // The selector and chapter list are updated with the change handlers suppressed, so
        // filling the list does not trigger nested loads.
        _updatingHelpUi = true;
        try
        {
            ApplyHelpFont(safeIndex);
            HelpLanguageSelector.SelectedIndex = safeIndex;
            HelpWindowTitleText.Text = _helpDocument.WindowTitle;
            HelpSubtitleText.Text = _helpDocument.Subtitle;
            HelpLanguageLabelText.Text = _helpDocument.Labels.Language;
            HelpChaptersLabelText.Text = _helpDocument.Labels.Chapters;
            SetActionButtonContent(HelpPreviousButton, _helpDocument.Labels.Previous);
            SetActionButtonContent(HelpNextButton, _helpDocument.Labels.Next);
            SetActionButtonContent(HelpCloseButton, _helpDocument.Labels.Close);
            HelpChapterList.ItemsSource = _helpDocument.Chapters
                .Select(chapter => chapter.Title)
                .ToArray();
        }
        finally
        {
            _updatingHelpUi = false;
        }

        int targetIndex = 0;

        // The earlier chapter is matched by Id with ordinal comparison. Without a match it opens
        // the first chapter.
        if (!string.IsNullOrWhiteSpace(previousChapterId))
        {
            int found = _helpDocument.Chapters.FindIndex(
                chapter => string.Equals(
                    chapter.Id,
                    previousChapterId,
                    StringComparison.Ordinal));

            if (found >= 0)
                targetIndex = found;
        }

        ShowHelpChapter(targetIndex, true);
    }

    private void ApplyHelpFont(int languageIndex)
    {
        // Index 3, the ko locale, gets the dedicated Korean font. Every other language uses the
        // default font.
        FontFamily fontFamily = languageIndex == 3
            ? KoreanHelpFontFamily
            : Avalonia.Media.FontFamily.Default;

        HelpWindowTitleText.FontFamily = fontFamily;
        HelpLanguageLabelText.FontFamily = fontFamily;
        HelpLanguageSelector.FontFamily = fontFamily;
        HelpPreviousButton.FontFamily = fontFamily;
        HelpNextButton.FontFamily = fontFamily;
        HelpCloseButton.FontFamily = fontFamily;
        HelpChaptersLabelText.FontFamily = fontFamily;
        HelpChapterList.FontFamily = fontFamily;
        HelpChapterTitleText.FontFamily = fontFamily;
        HelpSubtitleText.FontFamily = fontFamily;
        HelpBodyText.FontFamily = fontFamily;
    }
}
