/*
 * Runs the live camera preview pipeline and the jog controls behind the main window. A background
 * worker takes the newest captured frame from a single latest-wins slot under _cameraQueueGate and
 * reads the processing settings under _cameraFrameLock. It applies AIP, image processing and
 * compare presentation, submits the result for recording, and posts it to the UI thread. There,
 * generation counters decide whether the frame is still current before it is copied into a
 * WriteableBitmap, and accepted frames then go to live analysis. Reset and failure paths clear the
 * shared slot state and bump generations so in-flight frames are rejected, while Z motor and LED
 * handlers pair press and release flags with serial start and release commands.
 */
using Avalonia.Threading;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.Threading;
using System.Threading.Tasks;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Worker body. Each pass claims one frame and exits through return when the slot is empty,
        /// frozen or has a zero size. The finally block then decides whether a fresh worker must
        /// start for a frame that arrived meanwhile.
        /// </summary>
        private async Task ProcessCameraFramesLoopAsync()
        {
            try
            {
                // Cancelling the window lifetime ends the loop between frames, and the awaits
                // below observe the same token.
                while (!_windowLifetimeCancellation.IsCancellationRequested)
                {
                    // Stopwatch timestamp for the whole pass. It drives the worker_processing and
                    // worker_to_scene durations and the 125 ms throttle at the end of the pass.
                    long iterationStarted =
                        System.Diagnostics.Stopwatch.GetTimestamp();
                    bool processingQueueLockTaken = false;
                    byte[] rawFrame;
                    int width, height;
                    long analysisSourceGeneration;
                    long frameReceivedAt;
                    long frameGeneration;
                    PerformanceFrameToken performanceToken;
                    try
                    {
                        // Monitor.Enter with a ref flag means the finally exits only a lock that
                        // was actually taken, even if Enter throws.
                        Monitor.Enter(_cameraQueueGate, ref processingQueueLockTaken);
                        // Nothing to process. Returning here runs the outer finally, which clears
                        // _cameraProcessingWorkerActive unless a frame is still pending.
                        if (_isFrozen ||
                            !_latestCameraFrameAvailable ||
                            _latestCameraFrame is null ||
                            _latestCameraFrameWidth <= 0 ||
                            _latestCameraFrameHeight <= 0)
                            return;

                        // Size, receive time and generation are copied under the lock, so they
                        // describe exactly the buffer swapped out below.
                        width = _latestCameraFrameWidth;
                        height = _latestCameraFrameHeight;
                        frameReceivedAt = _latestCameraFrameReceivedAt;
                        frameGeneration = _cameraFrameGeneration;
                        // Claim the token under the same queue lock that selects the
                        // frame buffer, then dequeue it so stale frames cannot retain
                        // their timestamps after replacement.
                        performanceToken = _latestPerformanceFrameToken;
                        _latestPerformanceFrameToken = default;
                        // Swap, never copy: _latestCameraFrame becomes the capture
                        // backend's next writable buffer, while _displayCameraFrame
                        // is immutable published state for the UI dispatch, PIP,
                        // overlays, recording, and post-freeze paths.
                        (_latestCameraFrame, _displayCameraFrame) =
                            (_displayCameraFrame, _latestCameraFrame);
                        // After the swap, rawFrame is the buffer that was just filled, and the
                        // previous display buffer goes back into the latest slot.
                        rawFrame = _displayCameraFrame!;
                        _displayCameraFrameWidth = width;
                        _displayCameraFrameHeight = height;
                        // Marks the single slot as consumed. The finally block reads this flag to
                        // detect a frame that arrived during processing.
                        _latestCameraFrameAvailable = false;
                        // The latest-wins queue needs only one pending slot. Any
                        // replaced frame is a measured preview drop even though no
                        // queued item disappears from the queue.
                        // Captured alongside the frame while both are protected by
                        // the camera queue lock. A source change invalidates this
                        // token before the asynchronous analysis result is applied.
                        analysisSourceGeneration = Interlocked.Read(
                            ref _analysisSourceGeneration);
                    }
                    finally
                    {
                        if (processingQueueLockTaken)
                            Monitor.Exit(_cameraQueueGate);
                    }

                    // Depth 0 is reported because the only slot was just emptied, while the worker
                    // itself stays active.
                    _performanceAnalyzer.SetQueueState(0, workerActive: true);
                    // The frame slot and its monotonic timing identity are one state.
                    // Clearing first prevents a newly captured frame from receiving
                    // this processing worker's lifetime marks.
                    performanceToken =
                        _performanceAnalyzer.MarkProcessingStarted(performanceToken);

                    // Resolve the processing state from the same frame generation.
                    // Do not call the synchronized UI property getters here: they
                    // acquire _cameraQueueGate, which this worker just released.
                    bool preProcessingQueueLockTaken = false;
                    // Settings snapshot. All five values are read in one critical section, so a UI
                    // change cannot pair an old mode with a new threshold within one frame.
                    ImageProcessingMode imageProcessingMode;
                    byte binaryThreshold;
                    double gammaPercent;
                    long preProcessingGeneration;
                    ImageProcessingRegion processingRegion;
                    try
                    {
                        Monitor.Enter(_cameraFrameLock, ref preProcessingQueueLockTaken);
                        preProcessingGeneration = _imageProcessingGeneration;
                        imageProcessingMode = _imageProcessingMode;
                        binaryThreshold = _binaryThreshold;
                        gammaPercent = _gammaLevel;
                        // The region is computed from this frame's own width and height, so it
                        // matches the buffer processed in this pass.
                        processingRegion = GetImageProcessingRegion(width, height);
                    }
                    finally
                    {
                        if (preProcessingQueueLockTaken)
                            Monitor.Exit(_cameraFrameLock);
                    }
                    // Starts as the unprocessed frame so that a failure below still leaves
                    // something to show.
                    byte[] displayFrame = rawFrame;
                    try
                    {
                        var aipStarted = PerformanceProfiler.StartTimestamp();
                        // AIP runs first and its output feeds image processing. When no
                        // image-processing effect applies, the AIP output is what gets displayed.
                        byte[] sourceForProcessing = ApplyLiveAipEffects(
                            rawFrame, width, height);
                        PerformanceProfiler.RecordDuration(
                            "camera.aip_ms", aipStarted);
                        displayFrame = sourceForProcessing;
                        // When HasImageProcessingEffect reports none for this mode and gamma, the
                        // processed buffer is neither allocated nor written.
                        if (HasImageProcessingEffect(imageProcessingMode, gammaPercent))
                        {
                            // The processed buffer is reused across frames and reallocated only
                            // when the length changes. For example, at 4 bytes per pixel, going
                            // from 640x480 to 1280x720 grows it from 1,228,800 to 3,686,400 bytes.
                            if (_processedCameraFrame is null ||
                                _processedCameraFrame.Length != rawFrame.Length)
                            {
                                _processedCameraFrame = new byte[rawFrame.Length];
                            }

                            // A local reference keeps this pass working on one array even if a
                            // reset sets _processedCameraFrame to null meanwhile.
                            byte[] processedFrame = _processedCameraFrame;
                            var imageProcessingStarted =
                                PerformanceProfiler.StartTimestamp();
                            _imageProcessing.Process(
                                sourceForProcessing,
                                processedFrame,
                                width,
                                height,
                                imageProcessingMode,
                                binaryThreshold,
                                processingRegion,
                                gammaPercent,
                                ImageProcessingExecution.LivePreview);
                            PerformanceProfiler.RecordDuration(
                                "camera.image_processing_ms",
                                imageProcessingStarted);
                            displayFrame = processedFrame;
                        }
                    }
                    catch (Exception imageProcessingError)
                    {
                        // On failure, both the AIP and processing results are discarded and the
                        // raw frame is shown, which keeps the preview running.
                        displayFrame = rawFrame;
                        ReportImageProcessingError(
                            $"{imageProcessingMode} background processing",
                            imageProcessingError);
                    }

                    var compareStarted = PerformanceProfiler.StartTimestamp();
                    // The compare output is what gets recorded and posted for display.
                    // compareGeneration identifies the compare request that produced it, so the UI
                    // can reject the frame if compare state moved on.
                    byte[] compareBaseFrame = ApplyComparePresentation(
                        displayFrame,
                        width,
                        height,
                        analysisSourceGeneration,
                        out long compareGeneration);
                    PerformanceProfiler.RecordDuration(
                        "camera.compare_ms", compareStarted);

                    var recordSubmitStarted =
                        PerformanceProfiler.StartTimestamp();
                    // The frame goes out with the current overlay snapshot, read through
                    // Volatile.Read. The worker ignores the result and continues either way.
                    _videoRecorder.TrySubmitFrame(
                        compareBaseFrame,
                        width,
                        height,
                        Volatile.Read(ref _recordingOverlaySnapshot));
                    PerformanceProfiler.RecordDuration(
                        "camera.record_submit_ms",
                        recordSubmitStarted);
                    PerformanceProfiler.RecordDuration(
                        "camera.worker_processing_ms", iterationStarted);
                    // The UI dispatch timestamp belongs to the token before it is
                    // cleared, so worker and dispatch durations never overlap.
                    performanceToken =
                        _performanceAnalyzer.MarkProcessingCompleted(performanceToken);

                    // Awaits the UI-thread upload. True means the frame passed every generation
                    // check and reached the bitmap, and ConfigureAwait(false) keeps the rest of
                    // the pass off the UI thread.
                    if (await UploadCameraFrameAsync(
                            compareBaseFrame,
                            displayFrame,
                            width,
                            height,
                            frameGeneration,
                            preProcessingGeneration,
                            compareGeneration,
                            analysisSourceGeneration,
                            frameReceivedAt,
                            iterationStarted,
                            performanceToken,
                            _windowLifetimeCancellation.Token).ConfigureAwait(false))
                    {
                        PerformanceProfiler.Increment(
                            "camera.frames_displayed", 1);
                        // The displayed counter is guarded by _cameraQueueGate, the same lock as
                        // the received and dropped counters that TryBuildCameraStatisticsLocked
                        // reads.
                        bool statisticsLockTaken = false;
                        try
                        {
                            Monitor.Enter(_cameraQueueGate, ref statisticsLockTaken);
                            _cameraFramesDisplayed++;
                        }
                        finally
                        {
                            if (statisticsLockTaken)
                                Monitor.Exit(_cameraQueueGate);
                        }

                        // Submit the original rotated camera frame for analysis.
                        // The analysis worker freezes its ROI, mode, support image,
                        // and correction model under its own lock, so a mode or ROI
                        // change while this prediction runs affects only future
                        // frames. The display/recording stages never wait on this
                        // non-blocking handoff.
                        var analysisSubmitStarted =
                            PerformanceProfiler.StartTimestamp();
                        // Only frames that were actually displayed are submitted. The unprocessed
                        // rawFrame is used, so analysis receives neither AIP, processing nor
                        // compare output.
                        QueueLiveAnalysisFrame(
                            rawFrame,
                            width,
                            height,
                            analysisSourceGeneration);
                        PerformanceProfiler.RecordDuration(
                            "camera.analysis_submit_ms", analysisSubmitStarted);
                    }

                    // Background processing already consumes more CPU than plain
                    // preview. The compatibility/G-ing conversion is intentionally
                    // unthrottled for the best responsiveness, so a display limiter
                    // would only make the whole UI lag. Keep throttling limited to
                    // the actual 3-8 ms per-channel processing and the experimental
                    // AIP/Compare filters.
                    if (IsComputeIntensiveImageMode(imageProcessingMode) ||
                        IsLiveAipProcessingActive ||
                        IsComparePresentationActive)
                    {
                        // Example: a 40 ms pass waits 85 ms, so compute-heavy modes run at most
                        // about 8 passes per second. A pass longer than 125 ms does not wait.
                        TimeSpan elapsedProcessing =
                            System.Diagnostics.Stopwatch.GetElapsedTime(iterationStarted);
                        TimeSpan remainingProcessing =
                            TimeSpan.FromMilliseconds(125) - elapsedProcessing;
                        if (remainingProcessing > TimeSpan.Zero)
                        {
                            // Cancellation during this wait throws OperationCanceledException,
                            // which the filtered catch below swallows.
                            await Task.Delay(
                                    remainingProcessing,
                                    _windowLifetimeCancellation.Token)
                                .ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
                when (_windowLifetimeCancellation.IsCancellationRequested)
            {
            }
            catch (Exception error)
            {
                // Any other failure ends this worker after it is reported. The finally still
                // checks for a pending frame, so the preview restarts while frames keep arriving.
                ReportImageProcessingError(
                    "Camera processing worker", error);
            }
            finally
            {
                bool restartProcessingLockTaken = false;
                bool restartRequested;
                try
                {
                    Monitor.Enter(
                        _cameraQueueGate, ref restartProcessingLockTaken);
                    // The flag is cleared and possibly set again within one lock hold. Code
                    // reading it under this lock therefore never sees the worker role vacant while
                    // a frame is pending.
                    _cameraProcessingWorkerActive = false;
                    // A frame that arrived after the last claim is still unprocessed, so a restart
                    // is needed. Freeze and window shutdown suppress the restart.
                    restartRequested =
                        !_windowLifetimeCancellation.IsCancellationRequested &&
                        !_isFrozen &&
                        _latestCameraFrameAvailable;
                    if (restartRequested)
                        _cameraProcessingWorkerActive = true;
                }
                finally
                {
                    if (restartProcessingLockTaken)
                        Monitor.Exit(_cameraQueueGate);
                }

                if (restartRequested)
                {
                    _performanceAnalyzer.SetQueueState(
                        1, workerActive: true);
                    // A new task takes over the pending frame with a fresh try/finally. Queue
                    // depth 1 reports that pending frame.
                    _ = Task.Run(ProcessCameraFramesLoopAsync);
                }
                else
                {
                    _performanceAnalyzer.SetQueueState(
                        0, workerActive: false);
                }
            }
        }

        /// <summary>
        /// Posts the display work to the UI thread at Render priority and returns a task that is
        /// true only when the frame was written. frameToDisplay goes into the bitmap and
        /// compareBaseFrameToDisplay is stored as the compare live frame. The frame, source,
        /// processing and compare generations captured by the worker must all still match at
        /// dispatch; otherwise the frame is counted as a UI rejection.
        /// </summary>
        private Task<bool> UploadCameraFrameAsync(
            byte[] frameToDisplay,
            byte[] compareBaseFrameToDisplay,
            int width,
            int height,
            long frameGeneration,
            long processingGeneration,
            long compareGeneration,
            long sourceGeneration,
            long frameReceivedAt,
            long workerStartedAt,
            PerformanceFrameToken analyzerToken,
            CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return Task.FromResult(false);

            // RunContinuationsAsynchronously stops the awaiting worker's continuation from running
            // inline on the UI thread when TrySetResult is called inside the post.
            var completion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Completing a source when lifetime cancellation wins the race
            // releases the worker without keeping a disposed cancellation
            // callback alive for the entire Dispatcher queue delay.
            var cancellationRegistration = cancellationToken.Register(
                () => completion.TrySetCanceled(cancellationToken));
            // Start time for measuring how long the post waits in the dispatcher queue.
            long postedAt = PerformanceProfiler.StartTimestamp();
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    PerformanceProfiler.RecordDuration(
                        "camera.ui_queue_ms", postedAt);
                    bool frameIsCurrent;
                    bool displayStateIsCurrent;

                    bool acceptanceLockTaken = false;
                    try
                    {
                        Monitor.Enter(_cameraQueueGate, ref acceptanceLockTaken);
                        // Read under _cameraQueueGate, the lock the worker used to capture these
                        // values. A ResetCameraFramePipeline in between increments
                        // _cameraFrameGeneration and fails this check.
                        frameIsCurrent =
                            frameGeneration == _cameraFrameGeneration &&
                            sourceGeneration == Interlocked.Read(ref _analysisSourceGeneration);
                    }
                    finally
                    {
                        if (acceptanceLockTaken)
                            Monitor.Exit(_cameraQueueGate);
                    }

                    if (frameIsCurrent)
                    {
                        bool stateLockTaken = false;
                        try
                        {
                            Monitor.Enter(_cameraFrameLock, ref stateLockTaken);
                            // Freeze state and processing generation live under _cameraFrameLock.
                            // Freezing after the worker started, or any change of
                            // _imageProcessingGeneration, rejects this frame.
                            displayStateIsCurrent =
                                !_isFrozen &&
                                processingGeneration == _imageProcessingGeneration;
                        }
                        finally
                        {
                            if (stateLockTaken)
                                Monitor.Exit(_cameraFrameLock);
                        }
                        frameIsCurrent = displayStateIsCurrent;
                    }

                    if (frameIsCurrent)
                    {
                        // _compareRenderRequestId must still equal the id that
                        // ApplyComparePresentation returned to the worker.
                        frameIsCurrent = compareGeneration ==
                            Interlocked.Read(
                                ref _compareRenderRequestId);
                    }

                    // Cancellation is checked again because the post can run after shutdown began.
                    // Rejection completes with false, so the worker skips the displayed count and
                    // the analysis handoff.
                    if (!frameIsCurrent || cancellationToken.IsCancellationRequested)
                    {
                        PerformanceProfiler.Increment(
                            "camera.ui_rejected", 1);
                        _performanceAnalyzer.RecordDrop(
                            analyzerToken,
                            FrameDropReason.UiRejected);
                        completion.TrySetResult(false);
                        return;
                    }

                    // Render timing starts only after acceptance, so rejected frames never receive
                    // a render mark.
                    var renderToken =
                        _performanceAnalyzer.MarkRenderStarted(analyzerToken);
                    var bitmapSceneStarted = PerformanceProfiler.StartTimestamp();
                    StoreLatestCompareLiveFrame(
                        compareBaseFrameToDisplay,
                        width,
                        height);
                    WriteCameraBitmapPixels(
                        frameToDisplay,
                        width,
                        height,
                        preserveImageView: false,
                        compareAlreadyApplied: true);
                    // Size of the last rendered frame, which ResetCameraFramePipeline zeroes when
                    // it releases buffers.
                    _lastRenderedFrameWidth = width;
                    _lastRenderedFrameHeight = height;

                    // The bitmap pixels changed in place without a new Source, so the image
                    // control is asked to redraw.
                    CameraPreviewImage.InvalidateVisual();
                    CameraPlaceholderPanel.IsVisible = false;
                    CameraPreviewWatermark.IsVisible = false;
                    PerformanceProfiler.RecordDuration(
                        "camera.bitmap_and_scene_ms", bitmapSceneStarted);
                    PerformanceProfiler.RecordDuration(
                        "camera.capture_to_scene_ms", frameReceivedAt);
                    PerformanceProfiler.RecordDuration(
                        "camera.worker_to_scene_ms", workerStartedAt);

                    // Interlocked.Exchange stores this scene time and returns the previous one,
                    // where 0 means no scene since the last reset. Example: with a 10,000,000 Hz
                    // Stopwatch, a gap of 333,333 ticks records about 33.3 ms.
                    var now = PerformanceProfiler.StartTimestamp();
                    long previous = Interlocked.Exchange(ref _lastCameraSceneAt, now);
                    if (previous > 0 && now > previous)
                    {
                        PerformanceProfiler.RecordMilliseconds(
                            "camera.scene_interval_ms",
                            (now - previous) * 1000d / System.Diagnostics.Stopwatch.Frequency);
                    }

                    _performanceAnalyzer.MarkDisplaySubmitted(renderToken);
                    completion.TrySetResult(true);
                }
                catch (Exception uploadError)
                {
                    // Catching here keeps the dispatcher running and completes the task with
                    // false, so the worker is not left waiting.
                    _performanceAnalyzer.RecordDrop(
                        analyzerToken,
                        FrameDropReason.UiRejected);
                ReportImageProcessingError(
                        "Avalonia bitmap upload", uploadError);
                    completion.TrySetResult(false);
                }
            }, DispatcherPriority.Render);

            // The wrapper disposes the cancellation registration once the post completes or is
            // cancelled.
            return AwaitCameraDispatcherPostAsync(
                completion.Task,
                cancellationRegistration);
        }

        /// <summary>
        /// Awaiting inside the using block keeps the registration alive exactly until the
        /// dispatcher task finishes. A cancelled task rethrows OperationCanceledException to the
        /// worker, whose filtered catch ends the loop.
        /// </summary>
        private static async Task<bool> AwaitCameraDispatcherPostAsync(
            Task<bool> dispatcherTask,
            CancellationTokenRegistration cancellationRegistration)
        {
            using (cancellationRegistration)
                return await dispatcherTask.ConfigureAwait(false);
        }

        /// <summary>
        /// Copies a 4-byte-per-pixel frame into the preview bitmap. When the size changes, it
        /// recreates the bitmap and resets view geometry, then updates the picture-in-picture from
        /// the same frame. Compare presentation is applied here only when the caller has not
        /// already done so.
        /// </summary>
        private void WriteCameraBitmapPixels(
            byte[] frameToDisplay,
            int width,
            int height,
            bool preserveImageView = false,
            bool compareAlreadyApplied = false)
        {
            // Compare is a pure display adapter over already processed frames.
            // It participates in the displayed-frame path without changing
            // capture, snapshot, analysis, focus, OCR/barcode, recording, or
            // calibration inputs.
            if (!compareAlreadyApplied)
                frameToDisplay = ApplyComparePresentation(
                    frameToDisplay,
                    width,
                    height,
                    useUiBuffer: true);

            // A null bitmap counts as a size change, so the first frame after a clear always
            // builds the bitmap.
            bool sourceSizeChanged =
                _cameraBitmap is null ||
                _cameraBitmap.PixelSize.Width != width ||
                _cameraBitmap.PixelSize.Height != height;
            bool preserveView =
                preserveImageView || _preserveImageViewOnNextSourceSizeChange;
            // The one-shot preserve request is consumed on every call, whether or not the size
            // actually changed.
            _preserveImageViewOnNextSourceSizeChange = false;
            bool restoreView = false;
            double savedZoom = 0, savedCenterX = 0, savedCenterY = 0;
            // Zoom and center are captured before the old bitmap is disposed. restoreView stays
            // false if the capture fails, and the view is refit instead.
            if (sourceSizeChanged && preserveView)
                restoreView = TryCaptureImageView(
                    out savedZoom,
                    out savedCenterX,
                    out savedCenterY);

            if (sourceSizeChanged)
            {
                _cameraBitmap?.Dispose();
                // Bgra8888 at 96 DPI maps one source pixel to one device-independent unit, which
                // matches the Width and Height set on the image below.
                _cameraBitmap = new WriteableBitmap(
                    new PixelSize(width, height),
                    new Vector(96, 96),
                    PixelFormat.Bgra8888,
                    AlphaFormat.Unpremul);

                CameraPreviewImage.Source = _cameraBitmap;
                CameraPreviewImage.Width = width;
                CameraPreviewImage.Height = height;
                _imageSourceWidth = width;
                _imageSourceHeight = height;
                // ROIs for each enabled independent analysis kind are initialized against the new
                // size before the view is restored or fit.
                foreach (var kind in IndependentRoiAnalysisKinds)
                {
                    if (HasAnalysisKind(kind))
                        EnsureAnalysisRoiInitialized(kind);
                }
                if (restoreView)
                    RestoreImageView(savedZoom, savedCenterX, savedCenterY);
                else
                    FitImageToViewport();
                SetZoomControlsAvailable(true);
            }

            // Cannot be null after the size check above; the throw guards that invariant.
            var writableBitmap = _cameraBitmap ??
                throw new InvalidOperationException("Camera bitmap was not initialized.");

            var copyStarted = PerformanceProfiler.StartTimestamp();
            using (var framebuffer = writableBitmap.Lock())
            {
                // checked makes an overflowing row size throw OverflowException instead of
                // wrapping to a wrong offset.
                int frameRowBytes = checked(width * 4);

                // Most capture buffers have a stride of exactly width * 4, for
                // which a single pinned-buffer Marshal.Copy avoids dispatching
                // one managed runtime call per 1456-byte row. A wider existing
                // framebuffer row is still supported by retaining the rowwise
                // copy below; no camera, image, safety, or hardware queues are
                // changed by this presentation primitive.
                if (framebuffer.RowBytes == frameRowBytes)
                {
                    System.Runtime.InteropServices.Marshal.Copy(
                        frameToDisplay,
                        0,
                        framebuffer.Address,
                        frameToDisplay.Length);
                }
                else
                {
                    // Example: width 640 gives 2560 frame bytes per row. With a 2816-byte
                    // framebuffer row, each row copies 2560 bytes from offset y*2560 to offset
                    // y*2816, and the padding is left untouched.
                    int bytesPerRow = Math.Min(
                        frameRowBytes,
                        framebuffer.RowBytes);
                    for (int y = 0; y < height; y++)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(
                            frameToDisplay,
                            y * frameRowBytes,
                            IntPtr.Add(
                                framebuffer.Address,
                                y * framebuffer.RowBytes),
                            bytesPerRow);
                    }
                }
            }
            PerformanceProfiler.RecordDuration(
                "camera.bitmap_copy_ms", copyStarted);

            var pipStarted = PerformanceProfiler.StartTimestamp();
            UpdatePipFromFrame(frameToDisplay, width, height);
            PerformanceProfiler.RecordDuration(
                "camera.pip_update_ms", pipStarted);
            // The calibration controls and the inspection window need refreshing only when the
            // geometry changed.
            if (sourceSizeChanged)
            {
                UpdateCalibrationControls();
                SynchronizeInspectionWindow();
                PerformanceProfiler.Increment(
                    "camera.source_size_changes", 1);
            }
        }

        /// <summary>
        /// Counts an error, writes a diagnostic line, and posts a status message unless shutdown
        /// has started. The diagnostic write and the post each swallow their own exceptions, so
        /// reporting cannot break the caller's recovery.
        /// </summary>
        private void ReportImageProcessingError(string stage, Exception error)
        {
            _performanceAnalyzer.RecordError();
            string message = $"Image processing recovered at {stage}: " +
                $"{error.GetType().Name}: {error.Message}";
            try { _camera.RecordDiagnostic(message); }
            catch { }
            if (_windowLifetimeCancellation.IsCancellationRequested) return;

            try
            {
                Dispatcher.UIThread.Post(() =>
                {
                    // Checked again on the UI thread because cancellation may be requested after
                    // the post was queued.
                    if (!_windowLifetimeCancellation.IsCancellationRequested)
                        StatusMessageText.Text = "Image processing error recovered; " +
                            "live color preview remains active. See DIAG.";
                }, DispatcherPriority.Background);
            }
            catch { }
        }

        /// <summary>
        /// Returns null until at least 5 seconds have passed since the last report. Otherwise it
        /// computes rates over that interval and advances the baselines. Example: 5.2 s with 156
        /// received and 150 displayed gives input 30.0 fps and display 28.8 fps.
        /// </summary>
        private string? TryBuildCameraStatisticsLocked()
        {
            TimeSpan now = _cameraStatisticsClock.Elapsed;
            TimeSpan interval = now - _lastCameraStatisticsAt;
            if (interval < TimeSpan.FromSeconds(5)) return null;

            long receivedDelta = _cameraFramesReceived - _lastCameraStatisticsReceived;
            long displayedDelta = _cameraFramesDisplayed - _lastCameraStatisticsDisplayed;
            long droppedDelta = _cameraFramesDropped - _lastCameraStatisticsDropped;
            // Baselines move only when a report is produced, so while the result is null the
            // counts keep accumulating.
            _lastCameraStatisticsAt = now;
            _lastCameraStatisticsReceived = _cameraFramesReceived;
            _lastCameraStatisticsDisplayed = _cameraFramesDisplayed;
            _lastCameraStatisticsDropped = _cameraFramesDropped;

            // The 1 ms floor prevents division by zero.
            double seconds = Math.Max(interval.TotalSeconds, 0.001);
            return $"Low-latency preview: input {receivedDelta / seconds:0.0} fps, " +
                $"display {displayedDelta / seconds:0.0} fps, " +
                $"replaced {droppedDelta} stale frame(s); latest-frame queue depth 1.";
        }

        /// <summary>
        /// Invalidates analysis, AIP and compare history, then clears the frame slot under
        /// _cameraQueueGate. Incrementing _cameraFrameGeneration makes any frame already posted to
        /// the UI fail its generation check. With releaseBuffer, the capture, processed and frozen
        /// buffers are also dropped, so the next frame reallocates them.
        /// </summary>
        private void ResetCameraFramePipeline(bool releaseBuffer = false)
        {
            InvalidateAnalysisSource(releaseBuffer);
            // Start, source change, service close, and live stop all invalidate
            // the temporal AIP stack. Stop restarts its warmup rather than
            // preserving frames from a pipeline generation that has ended.
            ResetAipFrameHistory(releaseBuffer);
            ResetCompareFrameHistory(releaseBuffer);
            lock (_cameraQueueGate)
            {
                _cameraFrameGeneration++;
                _latestCameraFrameWidth = 0;
                _latestCameraFrameHeight = 0;
                _latestCameraFrameReceivedAt = 0;
                _latestPerformanceFrameToken = default;
                // Zeroing the last scene time keeps the first scene after a reset from recording
                // an interval that spans the gap.
                Interlocked.Exchange(ref _lastCameraSceneAt, 0);
                _latestCameraFrameAvailable = false;
                _displayCameraFrame = null;
                _displayCameraFrameWidth = 0;
                _displayCameraFrameHeight = 0;
                if (releaseBuffer)
                {
                    _latestCameraFrame = null;
                    _lastRenderedFrameWidth = 0;
                    _lastRenderedFrameHeight = 0;
                }

                // Baselines are moved to the current counters so the next report covers only
                // frames after this reset.
                _lastCameraStatisticsAt =
                    _cameraStatisticsClock.Elapsed;
                _lastCameraStatisticsReceived = _cameraFramesReceived;
                _lastCameraStatisticsDisplayed = _cameraFramesDisplayed;
                _lastCameraStatisticsDropped = _cameraFramesDropped;
            }
            _performanceAnalyzer.SetQueueState(
                0, workerActive: false);

            if (releaseBuffer)
            {
                // Processed and frozen buffers are guarded by _cameraFrameLock, the lock the
                // upload check also uses for freeze state.
                lock (_cameraFrameLock)
                {
                    _processedCameraFrame = null;
                    _frozenCameraFrame = null;
                    _frozenProcessedCameraFrame = null;
                    _frozenFrameWidth = 0;
                    _frozenFrameHeight = 0;
                }
            }
        }

        /// <summary>
        /// On a capture failure, this stops recording, shows the error, and starts releasing
        /// hardware on the UI thread. Shutdown is checked before posting and again inside the post,
        /// because it may begin in between.
        /// </summary>
        private void OnCameraCaptureFailed(string message)
        {
            if (_safeShutdownStarted) return;
            Dispatcher.UIThread.Post(() =>
            {
                if (_safeShutdownStarted) return;
                StopVideoRecordingAsync("Camera capture failed");
                ShowCameraError(message);
                _ = ReleaseDisconnectedHardwareAsync();
            });
        }

        /// <summary>
        /// Lines are queued only on the UI thread, so _cameraDiagnosticLines is touched from one
        /// thread. The queue keeps at most 500 lines, and the 501st enqueue drops the oldest. The
        /// text box is rebuilt only while the panel is visible, with the caret moved to the end.
        /// </summary>
        private void OnCameraDiagnosticMessage(string line)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (_safeShutdownStarted) return;
                // An explicit clear line from the backend starts a new
                // diagnostic generation; drop the retained lines first.
                if (line.EndsWith("Camera diagnostics cleared.", StringComparison.Ordinal))
                    _cameraDiagnosticLines.Clear();
                _cameraDiagnosticLines.Enqueue(line);
                while (_cameraDiagnosticLines.Count > 500)
                    _cameraDiagnosticLines.Dequeue();
                if (CameraDiagnosticsPanel.IsVisible)
                {
                    CameraDiagnosticsTextBox.Text = string.Join(
                        Environment.NewLine, _cameraDiagnosticLines);
                    CameraDiagnosticsTextBox.CaretIndex =
                        CameraDiagnosticsTextBox.Text?.Length ?? 0;
                }
            });
        }

        /// <summary>
        /// Puts the badge, placeholder and status into the error state, and sets the controls for
        /// neither scanning nor live.
        /// </summary>
        private void ShowCameraError(string message)
        {
            SetCameraState("CAM Error", "#FF8A80");
            SetCameraControls(scanning: false, live: false);
            CameraPlaceholderPanel.IsVisible = true;
            CameraPlaceholderTitle.Text = "Camera preview error";
            CameraPlaceholderDetails.Text = message;
            StatusMessageText.Text = "CAM error: " + message;
            SynchronizeInspectionWindow("ERROR");
        }

        /// <summary>
        /// Tears the preview down. It clears freeze state, resets the pipeline with buffer release,
        /// then detaches and disposes the bitmap and restores identity zoom and pan. Source is set
        /// to null before Dispose so the image stops referencing the bitmap first.
        /// </summary>
        private void ClearCameraPreview()
        {
            ResumeLiveDisplayState();
            ResetCameraFramePipeline(releaseBuffer: true);
            EndImagePan();
            SynchronizeInspectionWindow("STOPPED");

            CameraPreviewImage.Source = null;
            // NaN returns the image control to automatic sizing.
            CameraPreviewImage.Width = double.NaN;
            CameraPreviewImage.Height = double.NaN;
            _cameraBitmap?.Dispose();
            _cameraBitmap = null;
            _imageSourceWidth = 0;
            _imageSourceHeight = 0;
            _digitalZoom = 1.0;
            _imageScale = 1.0;
            _imageOffsetX = 0;
            _imageOffsetY = 0;
            _cameraImageTransform.Matrix = Matrix.Identity;
            ViewRoiFrame.IsVisible = false;

            PipSampleFrame.IsVisible = false;
            SetZoomControlsAvailable(false);
            UpdateCalibrationControls();
            RedrawCalibrationOverlay();
        }
        /// <summary>
        /// Clears freeze state and frozen buffers under _cameraFrameLock, drops any pending
        /// preserve-view request, and resets the freeze button.
        /// </summary>
        private void ResumeLiveDisplayState()
        {
            // A service shutdown and an explicit live-frame replacement have
            // two different continuation rules. ResumeLiveDisplay owns the
            // latter; this helper only clears state belonging to capture stop.
            InvalidateAnalysisSource();
            lock (_cameraFrameLock)
            {
                _isFrozen = false;
                _frozenCameraFrame = null;
                _frozenProcessedCameraFrame = null;
                _frozenFrameWidth = 0;
                _frozenFrameHeight = 0;
                _frozenCaptureStoppedLiveStream = false;
            }
            _preserveImageViewOnNextSourceSizeChange = false;
            SetFreezeButtonState(false, false);
        }

        /// <summary>
        /// Recomputes camera button enablement from the scanning, live, loaded-media and
        /// hardware-busy state. Loaded media keeps Live enabled while it disables Stop, Rescan, IQ
        /// and the selectors. Example: when live with no scan and no busy hardware, Stop is enabled
        /// and Live is not.
        /// </summary>
        private void SetCameraControls(bool scanning, bool live)
        {
            bool file = _loadedMediaActive;
            bool hardwareBusy =
                _fullRangeAfInProgress ||
                _fullRangeAfRoiSetup ||
                _edfAutomaticCancellation is not null ||
                _autoCalibrationBusy ||
                IsEngineeringHardwareOperationInProgress;
            bool cameraAllowed = IsCameraSourceAllowedByPolicy(_selectedCameraSource);
            CameraLiveButton.IsEnabled =
                (!scanning && !hardwareBusy && !live && cameraAllowed) ||
                file;
            CameraStopButton.IsEnabled =
                !scanning && !hardwareBusy && live && !file;
            CameraRescanButton.IsEnabled = !scanning && !hardwareBusy && !file;
            CameraIqButton.IsEnabled =
                !scanning && !hardwareBusy && !file && cameraAllowed;
            CameraSelector.IsEnabled =
                !scanning && !hardwareBusy && !file && _cameraSourceCount > 1;
            CameraResolutionSelector.IsEnabled =
                !scanning && !file && !hardwareBusy && cameraAllowed &&
                IsVerifiedUmMicroscopeConnected && _resolutionOptionCount > 1;
            TopResolutionSelector.IsEnabled =
                !scanning && !file && !hardwareBusy && cameraAllowed &&
                IsVerifiedUmMicroscopeConnected && _resolutionOptionCount > 1;
            // Control buttons follow _serial.IsControlReady independently of the camera flags.
            SetControlButtonsEnabled(_serial.IsControlReady);
        }

        /// <summary>
        /// Brush.Parse turns the hex color string into a brush, and the inspection window is
        /// refreshed so it mirrors the badge.
        /// </summary>
        private void SetCameraState(string text, string color)
        {
            CameraBadgeText.Text = text;
            CameraBadgeText.Foreground = Brush.Parse(color);
            SynchronizeInspectionWindow();
        }

        /// <summary>
        /// Losing focus ends pan and compare-alignment drags. When a Z jog is active, it also stops
        /// all control, since the button release may then never arrive.
        /// </summary>
        private async void OnWindowDeactivated(object? sender, EventArgs e)
        {
            EndImagePan();
            EndCompareAlignmentDrag();

            if (!_zPlusActive && !_zMinusActive)
                return;

            await StopAllControlAsync(
                "Motor stopped because the window lost focus");
        }
        /// <summary>
        /// Ignored during USB reset or shutdown; otherwise toggles the serial connection.
        /// </summary>
        private async void OnConnectClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (_usbResetInProgress || _safeShutdownStarted || _closingAfterSafeShutdown)
                return;

            if (_serial.IsConnected)
                await DisconnectAsync();
            else
                await ConnectAsync();
        }

        /// <summary>
        /// Capturing the pointer lets the release or capture-lost event reach this button even if
        /// the pointer leaves it.
        /// </summary>
        private async void OnZPlusPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            if (!_serial.IsControlReady) return;
            e.Handled = true;
            e.Pointer.Capture(sender as Avalonia.Input.IInputElement);
            await BeginMotorAsync(true);
        }

        private async void OnZMinusPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            if (!_serial.IsControlReady) return;
            e.Handled = true;
            e.Pointer.Capture(sender as Avalonia.Input.IInputElement);
            await BeginMotorAsync(false);
        }

        /// <summary>
        /// The direction flag is set before the serial await, so repeated presses return early.
        /// After the start command, the flag is checked again because a release may have cleared it
        /// during the await. Focus polling starts only while the motor is still held.
        /// </summary>
        private async Task BeginMotorAsync(bool isPlus)
        {
            if (isPlus)
            {
                if (_zPlusActive) return;
                _zPlusActive = true;
            }
            else
            {
                if (_zMinusActive) return;
                _zMinusActive = true;
            }

            // Any focus movement invalidates the calibration before the motor is started.
            InvalidateCalibration(
                isPlus ? "Z+ focus movement" : "Z− focus movement");
            try
            {
                // Cancels any earlier focus poll before a new movement begins.
                _focusPollingCancellation?.Cancel();
                if (isPlus)
                    await _serial.StartZPlusAsync();
                else
                    await _serial.StartZMinusAsync();
                if (isPlus ? !_zPlusActive : !_zMinusActive)
                {
                    // The button was released while the start command was pending,
                    // so the motor is stopped again and no poll is created.
                    if (isPlus)
                        await _serial.ReleaseZPlusAsync();
                    else
                        await _serial.ReleaseZMinusAsync();
                    return;
                }
                StatusMessageText.Text = isPlus
                    ? "Z+ motor running — release to stop"
                    : "Z− motor running — release to stop";

                _focusPollingCancellation = new CancellationTokenSource();
                // Started with the new token and not awaited, so this method returns while polling
                // continues until a release cancels the token.
                PollFocusWhileMovingAsync(
                    _focusPollingCancellation.Token,
                    false);
            }
            catch (Exception error)
            {
                // Clearing the flag on failure lets a later press try again.
                if (isPlus)
                    _zPlusActive = false;
                else
                    _zMinusActive = false;
                ShowControllerError(error);
            }
        }

        /// <summary>
        /// Dropping capture routes the stop through ReleaseMotorAsync. If a capture-lost event also
        /// arrives, the already-cleared flag makes that second call return without another release
        /// command.
        /// </summary>
        private async void OnZPlusReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
        {
            e.Handled = true;
            e.Pointer.Capture(null);
            await ReleaseMotorAsync(true);
        }

        private async void OnZMinusReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
        {
            e.Handled = true;
            e.Pointer.Capture(null);
            await ReleaseMotorAsync(false);
        }

        private async void OnZPlusCaptureLost(object? sender, Avalonia.Input.PointerCaptureLostEventArgs e)
        {
            await ReleaseMotorAsync(true);
        }

        private async void OnZMinusCaptureLost(object? sender, Avalonia.Input.PointerCaptureLostEventArgs e)
        {
            await ReleaseMotorAsync(false);
        }

        /// <summary>
        /// Clears the direction flag, cancels the focus poll, sends the release command, and then
        /// refreshes the focus reading. When control is not ready, it returns without clearing the
        /// flag.
        /// </summary>
        private async Task ReleaseMotorAsync(bool isPlus)
        {
            if (!_serial.IsControlReady) return;

            if (isPlus)
            {
                if (!_zPlusActive) return;
                _zPlusActive = false;
            }
            else
            {
                if (!_zMinusActive) return;
                _zMinusActive = false;
            }

            _focusPollingCancellation?.Cancel();
            try
            {
                if (isPlus)
                    await _serial.ReleaseZPlusAsync();
                else
                    await _serial.ReleaseZMinusAsync();
                await RefreshFocusAsync();
                StatusMessageText.Text = isPlus ? "Z+ stopped" : "Z− stopped";
            }
            catch (Exception error)
            {
                ShowControllerError(error);
            }
        }

        /// <summary>
        /// LED+ is refused while already active, during a USB reset, or during an engineering
        /// hardware operation. LED− is released through ReleaseLedMinusAsync before LED+ starts.
        /// ArmLedSafetyRelease runs only after the start command succeeded, and a failed start
        /// clears the flag so a later press can retry.
        /// </summary>
        private async void OnLedPlusPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            if (!_serial.IsControlReady || _ledPlusActive || _usbResetInProgress ||
                IsEngineeringHardwareOperationInProgress)
                return;
            e.Handled = true;
            e.Pointer.Capture(sender as Avalonia.Input.IInputElement);
            await ReleaseLedMinusAsync();
            _ledPlusActive = true;
            try
            {
                await _serial.StartLedPlusAsync();
                StatusMessageText.Text = "LED brightness increasing...";
                ArmLedSafetyRelease(true);
            }
            catch (Exception error)
            {
                _ledPlusActive = false;
                ShowControllerError(error);
            }
        }
    }
}
