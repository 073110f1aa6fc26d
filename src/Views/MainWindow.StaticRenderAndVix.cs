/*
 * Part of the main window that checks measurement geometry, samples UI-thread and GC performance,
 * renders still images off the UI thread, and saves or loads VIX workspace packages. Still-image
 * renders go through one background worker. Callers bump a request id and set a pending flag, and
 * the worker snapshots the frozen camera frame or the fusion image, processes and composites it,
 * and drops any result that went stale. Surviving frames are handed to the UI thread for upload.
 * VIX save and load run file pickers, do the archive work on pool threads, and report progress and
 * failures in two status texts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PelveNex.Models;
using PelveNex.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelveNex.Views;

public partial class MainWindow
{
    /// <summary>
    /// Any non-finite coordinate fails at once, then each tool needs its exact point count and
    /// non-degenerate spacing. Example: a Distance from (10,10) to (10,10) has length 0, which is
    /// not above 1e-6, so it is rejected. Polygon, polyline and curve only check the count, and
    /// tools not listed return false.
    /// </summary>
    private static bool IsEditableGeometryValid(
        MeasurementTool tool,
        IReadOnlyList<ImageCoordinate> points)
    {
        if (!points.All(point => double.IsFinite(point.X) && double.IsFinite(point.Y)))
            return false;

        return tool switch
        {
            MeasurementTool.Point => points.Count == 1,
            MeasurementTool.Distance or MeasurementTool.Circle or MeasurementTool.Square =>
                points.Count == 2 && Distance(points[0], points[1]) > 1e-6,
            MeasurementTool.Angle =>
                points.Count == 3 &&
                Distance(points[0], points[1]) > 1e-6 &&
                Distance(points[1], points[2]) > 1e-6,
            MeasurementTool.ThreePointCircle =>
                points.Count == 3 &&
                TryCircleThroughThreePoints(points[0], points[1], points[2], out _, out _),
            MeasurementTool.Arc =>
                points.Count == 3 &&
                TryGetArcGeometry(points[0], points[1], points[2], out _, out _, out _, out _),
            MeasurementTool.Polygon => points.Count >= 3,
            MeasurementTool.Polyline => points.Count >= 2,
            MeasurementTool.Curve => points.Count >= 3,
            _ => false
        };
    }

    /// <summary>
    /// Does nothing unless profiling is enabled. It seeds every baseline so the first heartbeat and
    /// the first GC sample report deltas rather than totals since process start. The 50 ms timer
    /// runs on the UI dispatcher, so late ticks show how long the UI thread was blocked.
    /// </summary>
    private void InitializePerformanceProfiling()
    {
        if (!PerformanceProfiler.Enabled)
            return;

        _performanceLastHeartbeatAt = PerformanceProfiler.StartTimestamp();
        // The GC sample clock starts with the heartbeat clock, so the first runtime sample arrives
        // about five seconds after start.
        _performanceLastRuntimeSampleAt = _performanceLastHeartbeatAt;
        _performanceLastAllocatedBytes = GC.GetTotalAllocatedBytes(false);
        _performanceLastGen0Collections = GC.CollectionCount(0);
        _performanceLastGen1Collections = GC.CollectionCount(1);
        _performanceLastGen2Collections = GC.CollectionCount(2);
        _performanceHeartbeatTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        _performanceHeartbeatTimer.Tick += OnPerformanceHeartbeat;
        _performanceHeartbeatTimer.Start();
        PerformanceProfiler.Increment("session.started", 1);
    }

    /// <summary>
    /// Each tick measures the gap since the previous tick and records anything beyond the 50 ms
    /// period as a stall. Generation counts and allocation deltas are sampled at most once every
    /// five seconds.
    /// </summary>
    private void OnPerformanceHeartbeat(object? sender, EventArgs e)
    {
        long now = PerformanceProfiler.StartTimestamp();
        // A timestamp of zero or below is skipped and leaves the previous baseline untouched.
        if (now <= 0)
            return;

        if (_performanceLastHeartbeatAt > 0)
        {
            double intervalMs =
                (now - _performanceLastHeartbeatAt) * 1000d / Stopwatch.Frequency;
            PerformanceProfiler.RecordMilliseconds("ui.heartbeat_interval_ms", intervalMs);

            // Example: a 120 ms gap records a 70 ms stall and bumps only the over-100 counter. A
            // 90 ms gap records 40 ms and bumps the over-33 counter, because 83 is the 50 ms
            // period plus 33. The two counters exclude each other.
            double stallMs = intervalMs - 50d;
            if (stallMs > 0)
                PerformanceProfiler.RecordMilliseconds("ui.stall_ms", stallMs);

            if (intervalMs >= 100d)
                PerformanceProfiler.Increment("ui.stall_over_100ms", 1);
            else if (intervalMs >= 83d)
                PerformanceProfiler.Increment("ui.stall_over_33ms", 1);
        }

        _performanceLastHeartbeatAt = now;
        // The heartbeat baseline is updated before this early return, so stall timing continues on
        // every tick while GC sampling waits for five elapsed seconds.
        if ((double)(now - _performanceLastRuntimeSampleAt) / Stopwatch.Frequency < 5d)
            return;

        long allocated = GC.GetTotalAllocatedBytes(false);
        PerformanceProfiler.Increment(
            "gc.allocated_bytes",
            Math.Max(0L, allocated - _performanceLastAllocatedBytes));
        _performanceLastAllocatedBytes = allocated;
        SampleCollectionCount(0, ref _performanceLastGen0Collections);
        SampleCollectionCount(1, ref _performanceLastGen1Collections);
        SampleCollectionCount(2, ref _performanceLastGen2Collections);
        _performanceLastRuntimeSampleAt = now;
    }

    /// <summary>
    /// Adds the number of collections of this generation since the last sample, then advances the
    /// caller's baseline through the ref parameter.
    /// </summary>
    private static void SampleCollectionCount(int generation, ref int previous)
    {
        int current = GC.CollectionCount(generation);
        PerformanceProfiler.Increment(
            $"gc.gen{generation}_collections",
            Math.Max(0, current - previous));
        previous = current;
    }

    /// <summary>
    /// Stops the timer and detaches the handler before the profiler shuts down, so no heartbeat
    /// records during the flush. ConfigureAwait(true) resumes on the calling context.
    /// </summary>
    private async Task ShutdownPerformanceProfilingAsync()
    {
        if (_performanceHeartbeatTimer is not null)
        {
            _performanceHeartbeatTimer.Stop();
            _performanceHeartbeatTimer.Tick -= OnPerformanceHeartbeat;
            _performanceHeartbeatTimer = null;
        }

        await PerformanceProfiler.ShutdownAsync(default).ConfigureAwait(true);
    }

    /// <summary>
    /// Coalesces renders. Each call bumps the id and sets the pending flag, but a worker starts
    /// only when the active flag goes from 0 to 1, so at most one loop runs. A burst of calls ends
    /// in a render of the latest state. The pending flag is set before the active check so a
    /// running worker will see it.
    /// </summary>
    private void RequestStaticImageRender()
    {
        Interlocked.Increment(ref _staticRenderRequestId);
        Interlocked.Exchange(ref _staticRenderPending, 1);
        if (Interlocked.CompareExchange(ref _staticRenderWorkerActive, 1, 0) == 0)
            _ = Task.Run(ProcessStaticImageRenderLoopAsync);
    }

    /// <summary>
    /// Each pass atomically clears the pending flag, so a request that arrives mid-pass causes
    /// another pass. A pass snapshots the inputs, processes them, checks staleness twice, then
    /// waits for the UI upload.
    /// </summary>
    private async Task ProcessStaticImageRenderLoopAsync()
    {
        try
        {
            while (!_windowLifetimeCancellation.IsCancellationRequested &&
                   Interlocked.Exchange(ref _staticRenderPending, 0) != 0)
            {
                // Read after clearing the pending flag. Any later request raises the id, which
                // makes this pass's result stale and schedules a further pass.
                long requestId = Interlocked.Read(ref _staticRenderRequestId);
                if (!TryCreateStaticImageRenderRequest(requestId, out StaticImageRenderRequest request))
                    continue;

                long processingStartedAt = PerformanceProfiler.StartTimestamp();
                byte[] display = request.Source;
                // With no processing effect the source array is shown directly, without a copy.
                if (HasImageProcessingEffect(request.Mode, request.Gamma))
                {
                    // Four bytes per pixel, so 1920×1080 needs 8,294,400 bytes. checked makes an
                    // overflow throw, and the catch below reports it.
                    int length = checked(request.Width * request.Height * 4);
                    // The buffer is reused across passes and reallocated only when the size
                    // changes.
                    if (_staticRenderProcessedBuffer is null ||
                        _staticRenderProcessedBuffer.Length != length)
                    {
                        _staticRenderProcessedBuffer = new byte[length];
                    }

                    _staticRenderImageProcessing.Process(
                        request.Source,
                        _staticRenderProcessedBuffer,
                        request.Width,
                        request.Height,
                        request.Mode,
                        request.Threshold,
                        request.Region,
                        request.Gamma,
                        ImageProcessingExecution.StaticImage);
                    display = _staticRenderProcessedBuffer;
                }
                PerformanceProfiler.RecordDuration("static_image.processing_ms", processingStartedAt);

                // A newer request id, or a changed source array, size or processing generation,
                // means this result is discarded before compositing.
                if (request.RequestId != Interlocked.Read(ref _staticRenderRequestId) ||
                    !IsStaticImageRenderRequestCurrent(request))
                {
                    PerformanceProfiler.Increment("static_image.stale_results", 1);
                    continue;
                }

                long compareStartedAt = PerformanceProfiler.StartTimestamp();
                // Keeps the uncomposited image, which the UI stores as the latest compare frame,
                // while display may become the composited version.
                byte[] compareBase = display;
                display = ApplyStaticComparePresentation(
                    display,
                    request.Width,
                    request.Height,
                    out long compareGeneration,
                    out long compareLiveGeneration);
                PerformanceProfiler.RecordDuration("static_image.compare_ms", compareStartedAt);

                // Checked again after compositing, now also against the compare generations that
                // the compositing step reported.
                if (request.RequestId != Interlocked.Read(ref _staticRenderRequestId) ||
                    !IsStaticImageRenderRequestCurrent(request) ||
                    !IsComparePresentationCurrent(compareGeneration, compareLiveGeneration))
                {
                    PerformanceProfiler.Increment("static_image.stale_results", 1);
                    continue;
                }

                // Awaiting the upload keeps the reused processed buffer from being overwritten
                // while the UI thread is still copying it.
                await UploadStaticImageFrameAsync(
                    request,
                    compareBase,
                    display,
                    compareGeneration,
                    compareLiveGeneration).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
            when (_windowLifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any other failure ends this worker run. The finally block can still start a new
            // worker if a request is pending.
            ReportImageProcessingError("Static image processing worker", ex);
        }
        finally
        {
            // The active flag is cleared and pending checked again. Without this, a request that
            // set pending after the last loop check, while the worker still looked active, would
            // never be rendered. CompareExchange lets only one of this code and a concurrent
            // request start the replacement.
            Interlocked.Exchange(ref _staticRenderWorkerActive, 0);
            if (!_windowLifetimeCancellation.IsCancellationRequested &&
                Volatile.Read(ref _staticRenderPending) != 0 &&
                Interlocked.CompareExchange(ref _staticRenderWorkerActive, 1, 0) == 0)
            {
                _ = Task.Run(ProcessStaticImageRenderLoopAsync);
            }
        }
    }

    /// <summary>
    /// A frozen camera frame with positive size takes priority. Otherwise the fusion original or
    /// result is used, depending on the toggle. Processing settings are copied under the camera
    /// frame lock so the request carries one consistent set.
    /// </summary>
    private bool TryCreateStaticImageRenderRequest(
        long requestId,
        out StaticImageRenderRequest request)
    {
        lock (_cameraFrameLock)
        {
            if (_isFrozen &&
                _frozenCameraFrame is not null &&
                _frozenFrameWidth > 0 &&
                _frozenFrameHeight > 0)
            {
                request = new StaticImageRenderRequest(
                    StaticImageRenderSource.Frozen,
                    _frozenCameraFrame,
                    _frozenFrameWidth,
                    _frozenFrameHeight,
                    _imageProcessingMode,
                    _binaryThreshold,
                    _gammaLevel,
                    GetImageProcessingRegion(_frozenFrameWidth, _frozenFrameHeight),
                    _imageProcessingGeneration,
                    requestId);
                return true;
            }
        }

        byte[]? source;
        int width;
        int height;
        // Fusion fields are read under their own gate, which is released before the camera lock is
        // taken, so this method never holds both locks at once.
        lock (_aipStateGate)
        {
            source = _showStaticFusionOriginal ? _staticFusionOriginal : _staticFusionResult;
            width = _staticFusionWidth;
            height = _staticFusionHeight;
        }

        // No fusion image, or a non-positive size, means there is nothing to render.
        if (source is null || width <= 0 || height <= 0)
        {
            request = default;
            return false;
        }

        lock (_cameraFrameLock)
        {
            request = new StaticImageRenderRequest(
                StaticImageRenderSource.Fusion,
                source,
                width,
                height,
                _imageProcessingMode,
                _binaryThreshold,
                _gammaLevel,
                GetImageProcessingRegion(width, height),
                _imageProcessingGeneration,
                requestId);
        }
        return true;
    }

    /// <summary>
    /// Staleness compares array references, not contents, so a new array with identical pixels
    /// still counts as changed. The processing generation must match in both branches.
    /// </summary>
    private bool IsStaticImageRenderRequestCurrent(StaticImageRenderRequest request)
    {
        if (request.Kind == StaticImageRenderSource.Frozen)
        {
            lock (_cameraFrameLock)
            {
                return _isFrozen &&
                       _frozenCameraFrame == request.Source &&
                       _frozenFrameWidth == request.Width &&
                       _frozenFrameHeight == request.Height &&
                       _imageProcessingGeneration == request.ProcessingGeneration;
            }
        }

        lock (_aipStateGate)
        {
            byte[]? current = _showStaticFusionOriginal ? _staticFusionOriginal : _staticFusionResult;
            // A fusion request also goes stale when the fusion kind has been reset to None.
            return _staticFusionKind != StaticFusionKind.None &&
                   current == request.Source &&
                   _staticFusionWidth == request.Width &&
                   _staticFusionHeight == request.Height &&
                   Interlocked.Read(ref _imageProcessingGeneration) == request.ProcessingGeneration;
        }
    }

    /// <summary>
    /// Posts the upload at Render priority and returns a task that finishes once the UI callback
    /// has run. The task is cancelled if the window lifetime ends first. Staleness is checked again
    /// on the UI thread because state can change while the post is queued.
    /// </summary>
    private Task UploadStaticImageFrameAsync(
        StaticImageRenderRequest request,
        byte[] compareBase,
        byte[] display,
        long compareGeneration,
        long compareLiveGeneration)
    {
        CancellationToken cancellationToken = _windowLifetimeCancellation.Token;
        if (cancellationToken.IsCancellationRequested)
            return Task.CompletedTask;

        // RunContinuationsAsynchronously keeps the worker's continuation from running inline on
        // the UI thread when the callback sets the result.
        var completion = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // If shutdown happens before the post runs, this registration cancels the task so the
        // worker does not wait forever.
        CancellationTokenRegistration registration = cancellationToken.Register(
            () => completion.TrySetCanceled(cancellationToken));
        long postedAt = PerformanceProfiler.StartTimestamp();

        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                PerformanceProfiler.RecordDuration("static_image.ui_queue_ms", postedAt);
                if (request.RequestId == Interlocked.Read(ref _staticRenderRequestId) &&
                    IsStaticImageRenderRequestCurrent(request) &&
                    IsComparePresentationCurrent(compareGeneration, compareLiveGeneration) &&
                    !_windowLifetimeCancellation.IsCancellationRequested)
                {
                    // The compare base is stored with the same size as the frame written next, so
                    // both refer to the same image.
                    StoreLatestCompareLiveFrame(compareBase, request.Width, request.Height);
                    WriteCameraBitmapPixels(display, request.Width, request.Height, true, true);
                    _lastRenderedFrameWidth = request.Width;
                    _lastRenderedFrameHeight = request.Height;
                    CameraPreviewImage.InvalidateVisual();
                    CameraPlaceholderPanel.IsVisible = false;
                    CameraPreviewWatermark.IsVisible = false;
                    PerformanceProfiler.Increment("static_image.uploaded", 1);
                }
                else
                {
                    PerformanceProfiler.Increment("static_image.ui_rejected", 1);
                }

                // The result is set on both the accepted and the rejected path, so the worker
                // always moves on.
                completion.TrySetResult(true);
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        }, DispatcherPriority.Render);

        return AwaitDispatcherPostAsync(completion.Task, registration);
    }

    /// <summary>
    /// Disposes the cancellation registration once the post has completed, faulted or been
    /// cancelled.
    /// </summary>
    private static async Task AwaitDispatcherPostAsync(
        Task dispatcherTask,
        CancellationTokenRegistration cancellationRegistration)
    {
        using (cancellationRegistration)
        {
            await dispatcherTask.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns Pictures/UM Viewer/&lt;child&gt; under the user profile and creates it if needed. An
    /// empty profile path or any exception yields null, and the picker then opens with no suggested
    /// location.
    /// </summary>
    private async Task<IStorageFolder?> GetDefaultStorageFolderAsync(string childFolderName)
    {
        try
        {
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrWhiteSpace(userProfile))
                return null;

            string folder = Path.Combine(userProfile, "Pictures", "UM Viewer", childFolderName);
            Directory.CreateDirectory(folder);
            return await StorageProvider.TryGetFolderFromPathAsync(folder);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// This handler is async void, so every failure is caught here and shown in the status texts.
    /// The image snapshot is taken first, then a local target path is chosen, then the PNGs and
    /// state are built on the UI thread. Only the archive write runs on a pool thread.
    /// </summary>
    private async void OnVixSaveClick(object? sender, RoutedEventArgs e)
    {
        if (_vixOperationInProgress)
            return;

        CapturePixelSnapshot original;
        try
        {
            // Snapshotting before the picker opens means the saved original is the image shown at
            // the moment of the click.
            original = TakePixelSnapshot();
        }
        catch (Exception ex)
        {
            VixStatusText.Text = $"VIX SAVE requires LIVE, FRZ or a loaded image: {ex.Message}";
            StatusMessageText.Text = "VIX SAVE: no original image is available.";
            return;
        }

        // One timestamp feeds both the suggested file name and the saved state.
        DateTimeOffset timestamp = DateTimeOffset.Now;
        IStorageFile? target;
        try
        {
            IStorageFolder? vixFolder =
                await GetDefaultStorageFolderAsync(VixStorageFolderName);

            target = await StorageProvider.SaveFilePickerAsync(
                new FilePickerSaveOptions
                {
                    Title = "SAVE VIX workspace",
                    SuggestedStartLocation = vixFolder,
                    SuggestedFileName = $"UMV_{timestamp:yyyyMMdd_HHmmss_fff}_VIX.vix",
                    DefaultExtension = "vix",
                    FileTypeChoices = new[]
                    {
                        new FilePickerFileType("SolveMex VIX workspace")
                        { Patterns = new[] { "*.vix" } },
                        new FilePickerFileType("Legacy VIX ZIP workspace")
                        { Patterns = new[] { "*.zip" } }
                    }
                });
        }
        catch (Exception ex)
        {
            VixStatusText.Text = $"VIX SAVE file picker failed: {ex.Message}";
            return;
        }

        // A null target means the picker was cancelled. A picked item with no local path is
        // rejected separately.
        string? filePath = target?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(filePath))
        {
            VixStatusText.Text = target is null
                ? "VIX SAVE cancelled"
                : "VIX SAVE requires a local file on this Ubuntu computer.";
            return;
        }

        SetVixBusy(true);
        VixStatusText.Text = $"Saving {Path.GetFileName(filePath)}...";
        StatusMessageText.Text =
            "VIX SAVE: collecting original image, screen and versioned workspace state...";

        try
        {
            byte[] originalPng;
            byte[] previewPng;
            // Both the original PNG and the preview come from the same bitmap before it is
            // disposed.
            using (Bitmap imageFromDevice =
                CreateBitmapFromBgra(
                    original.RawFrame,
                    original.Width,
                    original.Height))
            {
                originalPng = EncodePng(imageFromDevice);
                previewPng = CreateVixPreviewPng(imageFromDevice);
            }

            byte[] screenPng;
            using (CaptureFrame screenCapture = CreateScreenCapture())
            {
                screenPng = EncodePng(screenCapture.Bitmap);
            }

            VixCaseState state = BuildLinuxVixState(timestamp, original);
            VixSystemInfo system = BuildLinuxVixSystemInfo();

            // The window token only stops the task from starting after shutdown; cancellation
            // inside Save is not driven by it.
            await Task.Run(
                () => VixArchiveService.Save(
                    filePath, originalPng, screenPng, state, system, previewPng),
                _windowLifetimeCancellation.Token);

            VixStatusText.Text =
                $"Saved {Path.GetFileName(filePath)}  •  Original + Screen + JSON";
            StatusMessageText.Text =
                $"VIX SAVE complete — {Path.GetFileName(filePath)}";
        }
        catch (OperationCanceledException)
            when (_windowLifetimeCancellation.IsCancellationRequested)
        {
            // Window disposal wins; no error is presented after shutdown.
        }
        catch (Exception ex)
        {
            VixStatusText.Text = $"VIX SAVE failed: {ex.Message}";
            StatusMessageText.Text = "VIX SAVE could not finish.";
        }
        finally
        {
            // The busy state is cleared on success, failure and shutdown alike.
            SetVixBusy(false);
        }
    }

    /// <summary>
    /// Scales down so the longer side is at most 1024 and never scales up. Example: 4000×3000 gives
    /// scale 0.256 and a 1024×768 preview. 500×200 gives min(1, 2.048) = 1 and keeps its size.
    /// Math.Max(1, …) stops a very thin image from getting a zero dimension.
    /// </summary>
    private static byte[] CreateVixPreviewPng(Bitmap original)
    {
        int width = original.PixelSize.Width;
        int height = original.PixelSize.Height;
        double scale = Math.Min(1d, 1024d / Math.Max(width, height));
        int previewWidth = Math.Max(1, (int)Math.Round(width * scale));
        int previewHeight = Math.Max(1, (int)Math.Round(height * scale));

        using var preview = new RenderTargetBitmap(
            new PixelSize(previewWidth, previewHeight),
            new Vector(96d, 96d));
        using (DrawingContext context = preview.CreateDrawingContext())
        {
            context.DrawImage(
                original,
                new Rect(0d, 0d, original.Size.Width, original.Size.Height),
                new Rect(0d, 0d, previewWidth, previewHeight));
        }

        return EncodePng(preview);
    }

    /// <summary>
    /// The archive is loaded off the UI thread. An options dialog then compares the saved and
    /// current microscope. After that, either the saved image is decoded and locked, or a current
    /// image is required. The workspace, measurements and an optional hardware profile are then
    /// restored, with a summary built for the status texts.
    /// </summary>
    private async void OnVixLoadClick(object? sender, RoutedEventArgs e)
    {
        if (_vixOperationInProgress)
            return;

        IReadOnlyList<IStorageFile> files;
        try
        {
            IStorageFolder? vixFolder =
                await GetDefaultStorageFolderAsync(VixStorageFolderName);

            files = await StorageProvider.OpenFilePickerAsync(
                new FilePickerOpenOptions
                {
                    Title = "LOAD VIX workspace",
                    AllowMultiple = false,
                    SuggestedStartLocation = vixFolder,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("SolveMex VIX workspace")
                        {
                            // .zip is still accepted so existing practice/demo
                            // packages can be tested without renaming them.
                            Patterns = new[] { "*.zip", "*.vix" }
                        }
                    }
                });
        }
        catch (Exception ex)
        {
            VixStatusText.Text = $"VIX LOAD file picker failed: {ex.Message}";
            return;
        }

        // An empty selection means cancel. A file without a local path is rejected with its own
        // message.
        IStorageFile? file = files.FirstOrDefault();
        string? filePath = file?.TryGetLocalPath();
        if (file is null)
        {
            VixStatusText.Text = "VIX LOAD cancelled";
            return;
        }

        if (string.IsNullOrWhiteSpace(filePath))
        {
            VixStatusText.Text =
                "VIX LOAD requires a local file on this Ubuntu computer.";
            return;
        }

        SetVixBusy(true);
        string fileName = Path.GetFileName(filePath);
        VixStatusText.Text = $"Loading {fileName}...";
        StatusMessageText.Text = "VIX LOAD: validating workspace package...";

        try
        {
            VixArchiveService.LoadedVix loaded =
                await Task.Run(() => VixArchiveService.Load(filePath),
                               _windowLifetimeCancellation.Token);
            // A package without a hardware section falls back to a default state, so compatibility
            // checks and formatting get a non-null value.
            VixHardwareState savedHardware =
                loaded.State.HardwareAndCapture ?? new VixHardwareState();
            bool sameMicroscopeAndMode =
                IsVixMicroscopeAndModeCompatible(savedHardware);
            var options = new VixLoadOptionsDialog(
                fileName,
                FormatSavedVixMicroscope(savedHardware),
                FormatCurrentVixMicroscope(),
                sameMicroscopeAndMode,
                HasZoomableImage);
            bool optionsConfirmed = await options.ShowDialog<bool>(this);

            if (!optionsConfirmed)
            {
                VixStatusText.Text = "VIX LOAD cancelled";
                StatusMessageText.Text = "VIX LOAD cancelled.";
                return;
            }

            LoadedMediaFrame? loadedFrozenImage = null;
            // With no saved image to load, a state-only restore needs an image already showing.
            // Otherwise the throw lands in the failure catch.
            if (options.LoadSavedImageAndLock)
            {
                loadedFrozenImage =
                    await DecodeVixOriginalAsync(loaded.OriginalPng);
            }
            else if (!HasZoomableImage)
            {
                throw new InvalidOperationException(
                    "State-only restore requires a current Live or opened image.");
            }

            // The saved workspace is recorded before the frozen image is activated and the
            // workspace opened. The image comes first so that coordinates are restored against the
            // loaded image's size.
            string restoredWorkspace = GetSavedVixWorkspace(loaded.State);
            _vixReturnWorkspace = restoredWorkspace;

            if (loadedFrozenImage is not null)
                await ActivateVixFrozenImageAsync(loadedFrozenImage, filePath);

            OpenVixRestoredWorkspace(restoredWorkspace);
            // A false result means measurements and calibration were skipped because the image
            // size differs, as the summary below reports.
            bool coordinatesRestored = RestoreLinuxVixState(
                loaded.State,
                loaded.OriginalWidth,
                loaded.OriginalHeight);

            // The hardware profile is restored only when chosen, and an empty summary is left out
            // of the status text.
            string hardwareSummary = options.RestoreMicroscopeSettings
                ? await RestoreVixHardwareProfileAsync(
                    savedHardware,
                    sameMicroscopeAndMode)
                : string.Empty;
            string imageSummary = options.LoadSavedImageAndLock
                ? "saved image LOCKED"
                : "state only; current image preserved";
            string coordinatesSummary = coordinatesRestored
                ? string.Empty
                : " • measurements/calibration skipped because image size differs";
            string profileSummary = string.IsNullOrWhiteSpace(hardwareSummary)
                ? string.Empty
                : $" • {hardwareSummary}";
            VixStatusText.Text =
                $"Loaded {fileName}  •  {imageSummary}{coordinatesSummary}{profileSummary}";
            StatusMessageText.Text =
                $"VIX LOAD complete — {fileName} — {imageSummary}{coordinatesSummary}{profileSummary}";
        }
        catch (OperationCanceledException)
            when (_windowLifetimeCancellation.IsCancellationRequested)
        {
            // Window disposal wins; no error is presented after shutdown.
        }
        catch (Exception ex)
        {
            VixStatusText.Text = $"VIX LOAD failed: {ex.Message}";
            StatusMessageText.Text =
                "VIX LOAD could not finish; the selected package was not applied.";
        }
        finally
        {
            SetVixBusy(false);
        }
    }
}
