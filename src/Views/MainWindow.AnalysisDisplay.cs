/*
 * Computes and displays the image-analysis overlays (histogram, focus, colour and field) and
 * handles the pointer work that moves their panels and ROIs. Two background loops feed
 * TryAnalyzeOriginalFrame: one drains a double-buffered live-frame slot, and the other serves
 * coalesced refresh requests with per-kind throttling. Rendering is posted to the UI thread, which
 * reads _latestAnalysisPublication and draws each snapshot into a 280 × 72 chart. Shared counters
 * (source generation, refresh generation, request ids, state generation) are bumped by
 * invalidation and requests, so stale work and publications can be recognised and skipped. ROI
 * drags update the normalized ROI directly, and a 20 ms timer rate-limits the analysis refreshes
 * they trigger.
 */
namespace PelveNex.Views;

using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using PelveNex.Services;

public partial class MainWindow
{
    /// <summary>
    /// Worker loop for live frames. It takes the pending frame under _liveAnalysisFrameGate and
    /// analyses it outside the lock, retrying every 8 ms until analysis succeeds, the window
    /// closes, or a newer frame supersedes it. It returns as soon as nothing is pending, and the
    /// finally block decides whether to start a new worker.
    /// </summary>
    private async Task ProcessLiveAnalysisLoopAsync()
    {
        try
        {
            while (!_windowLifetimeCancellation.IsCancellationRequested)
            {
                byte[] source;
                int width, height;
                long sourceGeneration, requestId;
                lock (_liveAnalysisFrameGate)
                {
                    if (!_liveAnalysisFramePending || _pendingLiveAnalysisFrame is null)
                    {
                        return;
                    }
                    (_workingLiveAnalysisFrame, _pendingLiveAnalysisFrame) = (_pendingLiveAnalysisFrame, _workingLiveAnalysisFrame);
                    source = _workingLiveAnalysisFrame!;
                    width = _pendingLiveAnalysisWidth;
                    height = _pendingLiveAnalysisHeight;
                    sourceGeneration = _pendingLiveAnalysisSourceGeneration;
                    requestId = _pendingLiveAnalysisRequestId;
                    // Clears the flag before analysis, so the later hasNewerFrame check is true
                    // only for a frame that arrived after this one was taken.
                    _liveAnalysisFramePending = false;
                }

                while (!_windowLifetimeCancellation.IsCancellationRequested)
                {
                    // When this returns false, the same frame is tried again after a short wait,
                    // unless a newer frame is already pending.
                    if (TryAnalyzeOriginalFrame(source, width, height, 0, false, true, sourceGeneration, requestId))
                    {
                        break;
                    }

                    bool hasNewerFrame;
                    lock (_liveAnalysisFrameGate)
                    {
                        hasNewerFrame = _liveAnalysisFramePending;
                    }

                    if (hasNewerFrame)
                    {
                        PerformanceProfiler.Increment("analysis.working_frames_superseded");
                        break;
                    }

                    // The window-lifetime token makes this delay throw OperationCanceledException
                    // on shutdown. The first catch absorbs that exception.
                    await Task.Delay(TimeSpan.FromMilliseconds(8), _windowLifetimeCancellation.Token).ConfigureAwait(false);
                }

                // Yield after working on each frame so pointer input and window dragging never wait
                // for analysis.  If the producer has supplied another frame, continue immediately.
                await Task.Yield();
            }
        }
        catch (OperationCanceledException) when (_windowLifetimeCancellation.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            ReportImageProcessingError("Live analysis", ex);
        }
        finally
        {
            // Clearing the active flag and re-checking the pending flag happen in one lock
            // section. A frame still pending when the loop ended, for example after an error,
            // therefore gets a fresh worker.
            lock (_liveAnalysisFrameGate)
            {
                _liveAnalysisWorkerActive = false;
                if (!_windowLifetimeCancellation.IsCancellationRequested && _liveAnalysisFramePending)
                {
                    _liveAnalysisWorkerActive = true;
                    _ = Task.Run(ProcessLiveAnalysisLoopAsync);
                }
            }
        }
    }

    /// <summary>
    /// Coalesces render requests into one UI-thread post. The first caller flips the flag from 0 to
    /// 1, and later callers return until the posted callback runs.
    /// </summary>
    private void ScheduleAnalysisRender()
    {
        if (Interlocked.CompareExchange(ref _analysisRenderScheduled, 1, 0) != 0)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            // The flag resets before rendering rather than after it. A publication that arrives
            // while this render runs can then schedule another pass instead of being missed.
            Interlocked.Exchange(ref _analysisRenderScheduled, 0);
            if (!_windowLifetimeCancellation.IsCancellationRequested)
            {
                RenderLatestAnalysisSnapshot();
            }
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// Records a refresh request. Bumping the request id and the refresh generation lets in-flight
    /// work detect that it is outdated. The force flag stays set until a worker consumes it. A
    /// worker starts only if the compare-exchange claims the inactive slot.
    /// </summary>
    private void RequestAnalysisRefresh(bool force = true)
    {
        if (_analysisKind == ViewAnalysisKind.None)
        {
            return;
        }

        Interlocked.Increment(ref _liveAnalysisRequestId);
        Interlocked.Increment(ref _analysisRefreshGeneration);
        Interlocked.Exchange(ref _analysisRefreshPending, 1);
        if (force)
        {
            Interlocked.Exchange(ref _analysisRefreshForcePending, 1);
        }

        if (Interlocked.CompareExchange(ref _analysisRefreshWorkerActive, 1, 0) == 0)
        {
            _ = Task.Run(ProcessAnalysisRefreshLoopAsync);
        }
    }

    /// <summary>
    /// Refresh worker. Each pass consumes the pending flag, snapshots the generations, and analyses
    /// a copied frame. A throttled, non-forced pass is not re-queued: the loop goes on only if
    /// another request set the pending flag in the meantime.
    /// </summary>
    private async Task ProcessAnalysisRefreshLoopAsync()
    {
        try
        {
            while (!_windowLifetimeCancellation.IsCancellationRequested &&
                   Interlocked.Exchange(ref _analysisRefreshPending, 0) != 0)
            {
                // This generation is compared after analysis, to tell whether a newer request
                // arrived while the work ran.
                long generation = Interlocked.Read(ref _analysisRefreshGeneration);
                long sourceGeneration = Interlocked.Read(ref _analysisSourceGeneration);
                bool force = Interlocked.Exchange(ref _analysisRefreshForcePending, 0) != 0;
                if (!force && IsAnalysisRefreshThrottled())
                {
                    await Task.Yield();
                    continue;
                }

                // If no frame can be copied, nothing is re-queued, and the loop ends unless
                // another request is pending.
                if (TryCopyOriginalImageFrame(out byte[] source, out int width, out int height))
                {
                    // Retries only when the failed attempt still belongs to the newest request. If
                    // a newer request arrived, that request's own pending flag drives the next
                    // pass.
                    if (!TryAnalyzeOriginalFrame(source, width, height, generation, force, false, sourceGeneration) &&
                        generation == Interlocked.Read(ref _analysisRefreshGeneration))
                    {
                        // A coalesced pointer/static refresh must not be abandoned while its ROI is still
                        // visible.  Frame analysis is rate-limited, unlike live frame analysis; wait briefly and
                        // try again until the displayed snapshot belongs to the latest ROI/freeze state.
                        Interlocked.Exchange(ref _analysisRefreshPending, 1);
                        // Re-arms force so the retry skips the throttle, just as the original
                        // attempt did.
                        if (force)
                        {
                            Interlocked.Exchange(ref _analysisRefreshForcePending, 1);
                        }

                        await Task.Delay(TimeSpan.FromMilliseconds(8), _windowLifetimeCancellation.Token)
                                  .ConfigureAwait(false);
                        continue;
                    }

                    // A newer inspection request should be started promptly, but decoding and analysis
                    // themselves still run here on the background worker rather than on the Avalonia
                    // input/rendering thread.
                    await Task.Yield();
                }
            }
        }
        catch (OperationCanceledException) when (_windowLifetimeCancellation.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            ReportImageProcessingError("Analysis refresh", ex);
        }
        finally
        {
            // Releases the worker slot, then re-checks the pending flag. The compare-exchange
            // ensures that this restart and a concurrent RequestAnalysisRefresh cannot both start
            // a worker.
            Interlocked.Exchange(ref _analysisRefreshWorkerActive, 0);
            if (!_windowLifetimeCancellation.IsCancellationRequested &&
                Volatile.Read(ref _analysisRefreshPending) != 0 &&
                Interlocked.CompareExchange(ref _analysisRefreshWorkerActive, 1, 0) == 0)
            {
                _ = Task.Run(ProcessAnalysisRefreshLoopAsync);
            }
        }
    }

    /// <summary>
    /// Returns true while no analysis is enabled, and false if nothing has been computed since the
    /// last reset (timestamp 0). Otherwise it enforces a minimum interval since the last result.
    /// For example, with Focus enabled and the last result 150 ms ago, 150 &lt; 220, so the refresh
    /// is throttled; at 300 ms it is not.
    /// </summary>
    private bool IsAnalysisRefreshThrottled()
    {
        ViewAnalysisKind kind;
        lock (_cameraFrameLock)
        {
            kind = _analysisKind;
        }

        if (kind == ViewAnalysisKind.None)
        {
            return true;
        }

        long last = Interlocked.Read(ref _analysisLastComputedTimestamp);
        if (last == 0)
        {
            return false;
        }

        // The equality test matches Field only when Field is the sole kind. When Field is combined
        // with another kind, the combined value differs and the 220 ms interval applies.
        TimeSpan minimumInterval = kind == ViewAnalysisKind.Field
            ? TimeSpan.FromMilliseconds(500)
            : TimeSpan.FromMilliseconds(220);
        // Stopwatch.GetElapsedTime measures from a Stopwatch.GetTimestamp value, so the stored
        // timestamp must come from that clock.
        return System.Diagnostics.Stopwatch.GetElapsedTime(last) < minimumInterval;
    }

    /// <summary>
    /// Called when the image source changes. The new source generation marks all outstanding
    /// publications and in-flight results as stale. It also zeroes the compute timestamp so the
    /// next refresh is not throttled, drops the current publication, cancels pending static renders
    /// and any queued live frame, and posts a visual clear. With releaseBuffers, both frame arrays
    /// are dropped so they can be collected.
    /// </summary>
    private void InvalidateAnalysisSource(bool releaseBuffers = false)
    {
        long sourceGeneration = Interlocked.Increment(ref _analysisSourceGeneration);
        Interlocked.Increment(ref _liveAnalysisRequestId);
        Interlocked.Exchange(ref _analysisLastComputedTimestamp, 0);
        Volatile.Write(ref _latestAnalysisPublication, null);
        Interlocked.Increment(ref _staticRenderRequestId);
        Interlocked.Exchange(ref _staticRenderPending, 0);

        lock (_liveAnalysisFrameGate)
        {
            _liveAnalysisFramePending = false;
            // Zeroes the generation and request id on the emptied slot, so no leftover values stay
            // attached to it.
            _pendingLiveAnalysisSourceGeneration = 0;
            _pendingLiveAnalysisRequestId = 0;
            if (releaseBuffers)
            {
                _pendingLiveAnalysisFrame = null;
                _workingLiveAnalysisFrame = null;
            }
        }

        PerformanceProfiler.Increment("analysis.source_invalidated");
        ScheduleAnalysisVisualClear(sourceGeneration);
    }

    /// <summary>
    /// The posted clear is skipped if another invalidation has happened since, because that one
    /// posts its own clear. It is also skipped if a publication for this generation has already
    /// been installed.
    /// </summary>
    private void ScheduleAnalysisVisualClear(long sourceGeneration)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_windowLifetimeCancellation.IsCancellationRequested ||
                sourceGeneration != Interlocked.Read(ref _analysisSourceGeneration))
            {
                return;
            }

            // A synchronously rendered static image may already have installed an overlay for the
            // current generation before this queued clear executes.
            AnalysisPublication? current = Volatile.Read(ref _latestAnalysisPublication);
            if (current is not null && current.SourceGeneration == sourceGeneration)
            {
                return;
            }

            _renderedAnalysisPublication = null;
            // Empties every individual kind's chart and text. The focus history is reset and
            // tagged with this generation, so the next Focus render does not clear it again.
            foreach (ViewAnalysisKind kind in IndividualAnalysisKinds)
            {
                this.GetAnalysisCanvas(kind).Children.Clear();
                this.GetAnalysisResultText(kind).Text = string.Empty;
            }
            _focusScoreHistory.Clear();
            _focusHistorySourceGeneration = sourceGeneration;
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// Draws the newest publication only if it is new (reference inequality with the last rendered
    /// one) and matches the current source generation. Under the frame lock it also checks that the
    /// state generation is unchanged and that every snapshot's kind is still enabled. The
    /// publication is marked rendered before drawing.
    /// </summary>
    private void RenderLatestAnalysisSnapshot()
    {
        AnalysisPublication? publication = Volatile.Read(ref _latestAnalysisPublication);
        if (publication is null || ReferenceEquals(publication, _renderedAnalysisPublication) ||
            publication.SourceGeneration != Interlocked.Read(ref _analysisSourceGeneration))
        {
            return;
        }

        bool canRender;
        lock (_cameraFrameLock)
        {
            canRender = publication.StateGeneration == _analysisStateGeneration &&
                        publication.Snapshots.All(snapshot => (_analysisKind & snapshot.Kind) == snapshot.Kind);
        }
        if (!canRender)
        {
            return;
        }

        _renderedAnalysisPublication = publication;
        foreach (ViewAnalysisSnapshot snapshot in publication.Snapshots)
        {
            RenderAnalysisSnapshot(snapshot, publication.SourceGeneration);
        }
    }

    /// <summary>
    /// Shows the kind's panel, clears its chart, and draws that kind's result into a 280 by 72 area
    /// whose y axis points down. Values are therefore drawn from the bottom edge at y 72.
    /// </summary>
    private void RenderAnalysisSnapshot(ViewAnalysisSnapshot snapshot, long sourceGeneration)
    {
        Border panel = this.GetAnalysisPanel(snapshot.Kind);
        Canvas chart = this.GetAnalysisCanvas(snapshot.Kind);
        TextBlock label = this.GetAnalysisResultText(snapshot.Kind);
        panel.IsVisible = true;
        chart.Children.Clear();

        switch (snapshot.Kind)
        {
            case ViewAnalysisKind.Histogram:
                {
                    // A minimum of 1 avoids division by zero, and DefaultIfEmpty covers an empty
                    // histogram. For example, 256 bins give an x step of about 1.09 and a stroke
                    // of max(2, 0.09) = 2. A bin of 50 with a maximum of 200 draws from y 72 up to
                    // y 54.
                    int maximum = Math.Max(1, snapshot.Histogram.DefaultIfEmpty(0).Max());
                    for (int i = 0; i < snapshot.Histogram.Length; i++)
                    {
                        double x = i * 280.0 / snapshot.Histogram.Length;
                        double height = snapshot.Histogram[i] * 72.0 / maximum;
                        chart.Children.Add(new Line
                        {
                            StartPoint = new Point(x, 72),
                            EndPoint = new Point(x, 72 - height),
                            Stroke = Brush.Parse("#FF77D6FF"),
                            StrokeThickness = Math.Max(2, 280.0 / snapshot.Histogram.Length - 1)
                        });
                    }
                    label.Text = $"MEAN {snapshot.MeanLuminance}   PEAK {snapshot.PeakLuminance}";
                    break;
                }
            case ViewAnalysisKind.Focus:
                {
                    // Focus history belongs to one source generation. Starting a new generation
                    // discards the old scores before the new one is added.
                    if (_focusHistorySourceGeneration != sourceGeneration)
                    {
                        _focusScoreHistory.Clear();
                        _focusHistorySourceGeneration = sourceGeneration;
                    }
                    _focusScoreHistory.Enqueue(snapshot.FocusScore);
                    // Keeps the newest 90 scores. The oldest scores drop off the left edge of the
                    // trend line.
                    while (_focusScoreHistory.Count > 90)
                    {
                        _focusScoreHistory.Dequeue();
                    }
                    double[] scores = _focusScoreHistory.ToArray();
                    // Scales to the largest retained score, with a floor of 1. Three scores map to
                    // x 0, 140 and 280. A single score draws no line, because the loop starts at
                    // index 1.
                    double score = Math.Max(1, scores.DefaultIfEmpty(0).Max());
                    for (int i = 1; i < scores.Length; i++)
                    {
                        chart.Children.Add(new Line
                        {
                            StartPoint = new Point((i - 1) * 280.0 / Math.Max(1, scores.Length - 1), 72 - scores[i - 1] * 72.0 / score),
                            EndPoint = new Point(i * 280.0 / Math.Max(1, scores.Length - 1), 72 - scores[i] * 72.0 / score),
                            Stroke = Brush.Parse("#FFFFB84A"),
                            StrokeThickness = 2
                        });
                    }
                    label.Text = $"FOCUS {snapshot.FocusScore:0.0}   MAX {score:0.0}";
                    break;
                }
            case ViewAnalysisKind.Color:
                {
                    // The channel values are cast to byte for the brush. The hex text formats the
                    // same numbers as two-digit uppercase hex.
                    Rectangle swatch = new()
                    {
                        Width = 280,
                        Height = 72,
                        Fill = new SolidColorBrush(Color.FromRgb((byte)snapshot.Red, (byte)snapshot.Green, (byte)snapshot.Blue))
                    };
                    chart.Children.Add(swatch);
                    label.Text = $"RGB {snapshot.Red},{snapshot.Green},{snapshot.Blue}   " +
                                 $"#{snapshot.Red:X2}{snapshot.Green:X2}{snapshot.Blue:X2}\n" +
                                 $"H {snapshot.Hue}°  S {snapshot.Saturation}%  V {snapshot.Value}%  L {snapshot.MeanLuminance}";
                    break;
                }
            case ViewAnalysisKind.Field:
                {
                    FieldAnalysisTitleText.Text = $"FIELD LIVE · {snapshot.FieldColumns}×{snapshot.FieldRows}";
                    this.DrawFieldMap(snapshot, chart, 280, 72);
                    double min = snapshot.FieldValues.DefaultIfEmpty(0).Min();
                    double max = snapshot.FieldValues.DefaultIfEmpty(0).Max();
                    // The centre cell is found by row-major indexing. For example, with 9 columns
                    // and 5 rows it is (5/2)*9 + 9/2 = 2*9 + 4 = index 22.
                    double center = snapshot.FieldValues.Length == 0 ? 0 : snapshot.FieldValues[(snapshot.FieldRows / 2) * snapshot.FieldColumns + (snapshot.FieldColumns / 2)];
                    label.Text = $"CENTER {center:0.0}   MIN {min:0.0}   MAX {max:0.0}";
                    break;
                }
        }
    }

    /// <summary>
    /// Draws the field grid as coloured rectangles. An empty field draws nothing.
    /// </summary>
    private void DrawFieldMap(ViewAnalysisSnapshot snapshot, Canvas canvas, double width, double height)
    {
        if (snapshot.FieldValues.Length == 0)
        {
            return;
        }

        // The steps subsample large grids, so at most 27 columns and 19 rows are drawn. For
        // example, 60 columns give step 3 and 20 drawn columns, each 280/20 = 14 wide. Grids
        // already within the limits use step 1.
        int stepX = Math.Max(1, (int)Math.Ceiling(snapshot.FieldColumns / 27.0));
        int stepY = Math.Max(1, (int)Math.Ceiling(snapshot.FieldRows / 19.0));
        int drawnColumns = (int)Math.Ceiling(snapshot.FieldColumns / (double)stepX);
        int drawnRows = (int)Math.Ceiling(snapshot.FieldRows / (double)stepY);
        for (int r = 0; r < drawnRows; r++)
        {
            for (int c = 0; c < drawnColumns; c++)
            {
                // Math.Min keeps the sampled index inside the grid. Each value is rounded and
                // clamped to 0–255 before the colour lookup.
                int column = Math.Min(snapshot.FieldColumns - 1, c * stepX), row = Math.Min(snapshot.FieldRows - 1, r * stepY);
                var (red, green, blue) = FieldColour((byte)Math.Clamp((int)Math.Round(snapshot.FieldValues[row * snapshot.FieldColumns + column]), 0, 255));
                // The extra 0.5 makes neighbouring cells overlap slightly, which hides seams
                // between fractional-width rectangles.
                Rectangle cell = new()
                {
                    Width = width / drawnColumns + 0.5,
                    Height = height / drawnRows + 0.5,
                    Fill = new SolidColorBrush(Color.FromRgb(red, green, blue))
                };
                canvas.Children.Add(cell);
                Canvas.SetLeft(cell, c * width / drawnColumns);
                Canvas.SetTop(cell, r * height / drawnRows);
            }
        }
    }

    /// <summary>
    /// Builds each channel from a triangular ramp over x = value/255, with the ramps offset by a
    /// quarter of the range. For example, 0 gives (0, 0, 128) and 255 gives (128, 0, 0), because
    /// 127.5 rounds to 128. Middle values peak in green.
    /// </summary>
    private static (byte Red, byte Green, byte Blue) FieldColour(byte value)
    {
        double x = value / 255.0;
        byte red = (byte)Math.Clamp((int)Math.Round((1.5 - Math.Abs(4 * x - 3)) * 255), 0, 255);
        byte green = (byte)Math.Clamp((int)Math.Round((1.5 - Math.Abs(4 * x - 2)) * 255), 0, 255);
        byte blue = (byte)Math.Clamp((int)Math.Round((1.5 - Math.Abs(4 * x - 1)) * 255), 0, 255);
        return (red, green, blue);
    }

    /// <summary>
    /// Starts a panel drag on a left-button press. It records the pointer position relative to
    /// ImageFeatureOverlay and the panel's current Canvas position, falling back to 12 where that
    /// position is not finite. Capturing the pointer keeps move events arriving outside the panel.
    /// </summary>
    private void OnAnalysisPanelPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border panel ||
            !e.GetCurrentPoint(panel).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _draggedAnalysisPanel = panel;
        _analysisDragStart = e.GetPosition(ImageFeatureOverlay);
        double left = Canvas.GetLeft(panel);
        double top = Canvas.GetTop(panel);
        _analysisPanelStart = new Point(double.IsFinite(left) ? left : 12, double.IsFinite(top) ? top : 12);
        e.Pointer.Capture(panel);
        e.Handled = true;
    }

    private void OnAnalysisPanelPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_draggedAnalysisPanel is null || sender != _draggedAnalysisPanel)
        {
            return;
        }

        // Adds the movement since the press to the stored start position. Because the offset is
        // measured from fixed start values, it does not drift across many move events.
        Vector delta = e.GetPosition(ImageFeatureOverlay) - _analysisDragStart;
        // Clamps the panel inside ImageViewport. Math.Max(0, …) pins the panel to 0 when it is
        // larger than the viewport, which would otherwise invert the clamp range.
        Canvas.SetLeft(_draggedAnalysisPanel, Math.Clamp(_analysisPanelStart.X + delta.X, 0, Math.Max(0, ImageViewport.Bounds.Width - _draggedAnalysisPanel.Bounds.Width)));
        Canvas.SetTop(_draggedAnalysisPanel, Math.Clamp(_analysisPanelStart.Y + delta.Y, 0, Math.Max(0, ImageViewport.Bounds.Height - _draggedAnalysisPanel.Bounds.Height)));
        e.Handled = true;
    }

    private void OnAnalysisPanelPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_draggedAnalysisPanel is null || sender != _draggedAnalysisPanel)
        {
            return;
        }

        _draggedAnalysisPanel = null;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    /// <summary>
    /// Losing capture ends the drag even without a release event, so later moves are not applied to
    /// a stale panel.
    /// </summary>
    private void OnAnalysisPanelPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (sender == _draggedAnalysisPanel)
        {
            _draggedAnalysisPanel = null;
        }
    }

    /// <summary>
    /// Starts an ROI move or resize at a display point. It is refused during a full-range AF scan
    /// and when no scaled image is known. The first hit among enabled kinds wins. It saves the
    /// starting ROI and the normalized pointer position, which UpdateAnalysisRoiInteraction later
    /// measures against.
    /// </summary>
    private bool TryBeginAnalysisRoiInteraction(Point displayPoint, IPointer pointer)
    {
        if (_fullRangeAfInProgress)
        {
            StatusMessageText.Text = "FULL RANGE AF: analysis ROIs are locked during the scan.";
            return false;
        }
        if (_imageSourceWidth <= 0 || _imageSourceHeight <= 0 || _imageScale <= 0)
        {
            return false;
        }

        // The overlapping ROIs share one coordinate layer.  Test the newest overlays first, so
        // when panels are dragged apart their controls still appear above older analysis ROIs.
        for (int index = IndependentRoiAnalysisKinds.Length - 1; index >= 0; index--)
        {
            ViewAnalysisKind kind = IndependentRoiAnalysisKinds[index];
            if (!HasAnalysisKind(kind) || !TryGetDisplayedAnalysisRoiRect(kind, out Rect displayedRect))
            {
                continue;
            }

            AnalysisRoiInteraction interaction = HitTestAnalysisRoi(displayedRect, displayPoint);
            if (interaction == AnalysisRoiInteraction.None)
            {
                continue;
            }

            if (!TryDisplayToSourceNormalizedClamped(displayPoint, out Point normalized))
            {
                return false;
            }

            lock (_cameraFrameLock)
            {
                _analysisRoiStart = GetAnalysisRoi(kind);
            }

            _draggedAnalysisRoiKind = kind;
            _analysisRoiInteraction = interaction;
            _analysisRoiPointerStart = normalized;
            pointer.Capture(ImageViewport);
            StatusMessageText.Text = interaction == AnalysisRoiInteraction.Move
                ? $"IMAGE ANALYZE: moving {kind.ToString().ToUpperInvariant()} ROI."
                : $"IMAGE ANALYZE: resizing {kind.ToString().ToUpperInvariant()} ROI (minimum 64 × 64 pixels).";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Corner zones take precedence over Move and extend up to the hit radius outside the
    /// rectangle. In a rectangle smaller than twice the radius, several corners can match, and the
    /// order TL, TR, BL, BR decides which one wins.
    /// </summary>
    private static AnalysisRoiInteraction HitTestAnalysisRoi(Rect rect, Point point)
    {
        bool nearLeft = Math.Abs(point.X - rect.Left) <= AnalysisRoiCornerHitRadius;
        bool nearRight = Math.Abs(point.X - rect.Right) <= AnalysisRoiCornerHitRadius;
        bool nearTop = Math.Abs(point.Y - rect.Top) <= AnalysisRoiCornerHitRadius;
        bool nearBottom = Math.Abs(point.Y - rect.Bottom) <= AnalysisRoiCornerHitRadius;
        if (nearLeft && nearTop)
        {
            return AnalysisRoiInteraction.ResizeTopLeft;
        }
        if (nearRight && nearTop)
        {
            return AnalysisRoiInteraction.ResizeTopRight;
        }
        if (nearLeft && nearBottom)
        {
            return AnalysisRoiInteraction.ResizeBottomLeft;
        }
        if (nearRight && nearBottom)
        {
            return AnalysisRoiInteraction.ResizeBottomRight;
        }
        return point.X >= rect.Left && point.X <= rect.Right && point.Y >= rect.Top && point.Y <= rect.Bottom
            ? AnalysisRoiInteraction.Move
            : AnalysisRoiInteraction.None;
    }

    /// <summary>
    /// Maps the source-pixel region into display coordinates with offset + coordinate × scale. For
    /// example, X 100 at scale 0.5 with offset 20 gives a left edge of 70. It returns false for an
    /// empty rectangle.
    /// </summary>
    private bool TryGetDisplayedAnalysisRoiRect(ViewAnalysisKind kind, out Rect rect)
    {
        rect = default;
        if (_imageSourceWidth <= 0 || _imageSourceHeight <= 0 || _imageScale <= 0)
        {
            return false;
        }

        ImageProcessingRegion region;
        lock (_cameraFrameLock)
        {
            region = GetAnalysisRegion(kind, _imageSourceWidth, _imageSourceHeight);
        }
        rect = new Rect(
            _imageOffsetX + region.X * _imageScale,
            _imageOffsetY + region.Y * _imageScale,
            region.Width * _imageScale,
            region.Height * _imageScale);
        return rect.Width > 0 && rect.Height > 0;
    }

    /// <summary>
    /// For example, with offset 20, scale 0.5 and a source width of 1000, display X 270 becomes
    /// source 500, which normalizes to 0.5. Points outside the image clamp to 0 or 1.
    /// </summary>
    private bool TryDisplayToSourceNormalizedClamped(Point display, out Point normalized)
    {
        normalized = default;
        if (_imageSourceWidth <= 0 || _imageSourceHeight <= 0 || _imageScale <= 0)
        {
            return false;
        }

        double sourceX = Math.Clamp((display.X - _imageOffsetX) / _imageScale, 0, _imageSourceWidth);
        double sourceY = Math.Clamp((display.Y - _imageOffsetY) / _imageScale, 0, _imageSourceHeight);
        normalized = new Point(sourceX / _imageSourceWidth, sourceY / _imageSourceHeight);
        return true;
    }

    /// <summary>
    /// Applies the pointer position to the ROI captured at the start of the interaction. The
    /// minimum size is 64 source pixels in normalized units; for example, 64/1280 = 0.05 for a
    /// 1280-pixel width, capped at 1 for smaller images.
    /// </summary>
    private bool UpdateAnalysisRoiInteraction(Point displayPoint)
    {
        if (_analysisRoiInteraction == AnalysisRoiInteraction.None ||
            !IsIndependentRoiAnalysisKind(_draggedAnalysisRoiKind) ||
            !TryDisplayToSourceNormalizedClamped(displayPoint, out Point normalized))
        {
            return false;
        }

        double minimumWidth = Math.Min(1, 64.0 / Math.Max(1, _imageSourceWidth));
        double minimumHeight = Math.Min(1, 64.0 / Math.Max(1, _imageSourceHeight));
        NormalizedAnalysisRoi roi = _analysisRoiStart;
        double left = roi.Left, top = roi.Top, right = roi.Right, bottom = roi.Bottom;
        switch (_analysisRoiInteraction)
        {
            case AnalysisRoiInteraction.Move:
                // Move shifts the ROI by the pointer's change since the press and keeps its size.
                // The clamp keeps the whole ROI inside 0–1.
                left = Math.Clamp(roi.Left + normalized.X - _analysisRoiPointerStart.X, 0, 1 - roi.Width);
                top = Math.Clamp(roi.Top + normalized.Y - _analysisRoiPointerStart.Y, 0, 1 - roi.Height);
                right = left + roi.Width;
                bottom = top + roi.Height;
                break;
            case AnalysisRoiInteraction.ResizeTopLeft:
                // Each resize case moves only the dragged corner, clamped so that it stays at
                // least the minimum size away from the opposite edges.
                left = Math.Clamp(normalized.X, 0, right - minimumWidth);
                top = Math.Clamp(normalized.Y, 0, bottom - minimumHeight);
                break;
            case AnalysisRoiInteraction.ResizeTopRight:
                right = Math.Clamp(normalized.X, left + minimumWidth, 1);
                top = Math.Clamp(normalized.Y, 0, bottom - minimumHeight);
                break;
            case AnalysisRoiInteraction.ResizeBottomLeft:
                left = Math.Clamp(normalized.X, 0, right - minimumWidth);
                bottom = Math.Clamp(normalized.Y, top + minimumHeight, 1);
                break;
            case AnalysisRoiInteraction.ResizeBottomRight:
                right = Math.Clamp(normalized.X, left + minimumWidth, 1);
                bottom = Math.Clamp(normalized.Y, top + minimumHeight, 1);
                break;
        }

        // Stores the new ROI, redraws the overlay at once, and defers the analysis refresh to the
        // timer.
        SetAnalysisRoiValue(_draggedAnalysisRoiKind, new NormalizedAnalysisRoi(left, top, right - left, bottom - top));
        UpdateImageFeatureOverlays(false);
        ScheduleAnalysisRoiRefresh();
        return true;
    }

    /// <summary>
    /// Rate-limits analysis during drags. Each move sets the pending flag, and a lazily created 20
    /// ms timer is started only if it is not already running, so continuous dragging yields roughly
    /// one refresh per interval.
    /// </summary>
    private void ScheduleAnalysisRoiRefresh()
    {
        _analysisRoiRefreshPending = true;
        if (_analysisRoiUpdateTimer is null)
        {
            _analysisRoiUpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
            _analysisRoiUpdateTimer.Tick += OnAnalysisRoiUpdateTimerTick;
        }
        if (!_analysisRoiUpdateTimer.IsEnabled)
        {
            _analysisRoiUpdateTimer.Start();
        }
    }

    private void OnAnalysisRoiUpdateTimerTick(object? sender, EventArgs e)
    {
        // Stopping on each tick makes the timer one-shot. The non-forced refresh is still subject
        // to IsAnalysisRefreshThrottled.
        _analysisRoiUpdateTimer?.Stop();
        if (!_analysisRoiRefreshPending)
        {
            return;
        }

        _analysisRoiRefreshPending = false;
        RequestAnalysisRefresh(force: false);
    }

    /// <summary>
    /// Ends an ROI drag. It drops any pending timed refresh and resets the interaction state, then
    /// issues a forced refresh so the final ROI is analysed regardless of the throttle.
    /// </summary>
    private void CompleteAnalysisRoiInteraction()
    {
        if (_analysisRoiInteraction == AnalysisRoiInteraction.None)
        {
            return;
        }

        ViewAnalysisKind completedKind = _draggedAnalysisRoiKind;
        _analysisRoiUpdateTimer?.Stop();
        _analysisRoiRefreshPending = false;
        _analysisRoiInteraction = AnalysisRoiInteraction.None;
        _draggedAnalysisRoiKind = ViewAnalysisKind.None;
        RequestAnalysisRefresh(force: true);
        StatusMessageText.Text = $"IMAGE ANALYZE: {completedKind.ToString().ToUpperInvariant()} ROI updated; drag inside to move or a corner to resize.";
    }
}
