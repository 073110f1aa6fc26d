// Kept out of the build (src/PelveNex.csproj removes Views/Legacy/**). These are the REC, LOAD and
// PLAY handlers of MainWindow.MediaAndRecording.cs as they stood in the first commit, moved here unchanged. They call
// an older generation of the recording and loaded-media services (VideoRecordingService.StartAsync/
// Width/Height/CancelAsync, VideoRecordingResult.Success/Message, a media materializer,
// ImageProcessingService.ToDisplayFrameAsync, LoadedMediaService.StartPlaybackAsync/PreviewMode) and
// members that exist nowhere in this code. The buttons use OnCaptureRecClicked and
// OnCaptureLoadClicked (MainWindow.CaptureLoadAndRec.cs) and TogglePlayLoadedVideo (MainWindow.LoadedMedia.cs).
// StopVideoRecordingAsync is here as it stood too; MainWindow.MediaAndRecording.cs holds it mended to the current
// recorder, without the observation hand-over of that older generation. ReturnToLiveFromLoadedMediaAsync
// called StartLiveAsync of that generation; its callers now use CloseLoadedMediaAsync (MainWindow.Cameras.cs).
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting.Unicode;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PelveNex.Services;
using PelveNex.ViewModels;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Formats.Tar;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.IO.Compression;
using ZXing;
using ZXing.QrCode.Internal;
using ZXing.Common;

namespace PelveNex.Views;

public partial class MainWindow : Window
{
    private async void OnCaptureRecClick(object sender, RoutedEventArgs e)
    {
        // Ignored while a capture save runs, so the recorder and capture writes never overlap.
        if (_captureSaveInProgress)
        {
            return;
        }

        // The same button acts as STOP while a recording runs.
        if (_videoRecorder.IsRecording)
        {
            await StopVideoRecordingAsync("STOP button");
            return;
        }

        var defaultFileName = BuildRecordingFileName(DateTimeOffset.Now);
        var file = await SelectRecordingFileAsync(
            "REC — choose a filename for the AVI inspection video",
            defaultFileName);

        if (file is null)
        {
            SetCaptureStatus("REC cancelled.");
            return;
        }

        using (file)
        {
            try
            {
                var path = file.TryGetLocalPath();
                if (string.IsNullOrWhiteSpace(path))
                {
                    SetCaptureStatus("REC requires a local filesystem folder on this Ubuntu computer.");
                    return;
                }

                SetCaptureStatus("REC starting — preparing the current display and measurement geometry...");
                SetRecordingButtonState(true);

                // The mark geometry is prepared before the recorder starts, so a recording with no
                // marks is never created.
                var layout = await PrepareCurrentMeasurementMarkLayoutAsync();
                if (!layout.HasDrawableMarks)
                {
                    SetRecordingButtonState(false);
                    SetCaptureStatus("REC cancelled — no current ROI, tool, manual feature or polyline is available.");
                    StatusMessageText.Text = "No recordable measurement mark is currently visible; REC was not started.";
                    return;
                }

                await _videoRecorder.StartAsync(path);
                _recordingWidth = _videoRecorder.Width;
                _recordingHeight = _videoRecorder.Height;
                // -1 matches no analysis generation, so the first recorded frame is always treated
                // as a new source and the render caches are rebuilt.
                _lastRecordedSourceGeneration = -1;
                _lastRendered = null;
                _staticFusion.Clear();
                StartRecordingUiTimer();
                SetCaptureStatus(
                    "REC " + file.Name + " — 00:00:00 — recorded image: current LIVE rotate/crop/mirror/gamma/process + measurement marks, no audio");
                StatusMessageText.Text =
                    $"REC started for {_videoRecorder.Width}×{_videoRecorder.Height} AVI inspection video.";
            }
            catch (Exception ex)
            {
                // Any failure resets the source markers and cancels the recorder before the UI
                // returns to idle, so no half-open recording stays active.
                _recordingSourceGeneration = -1;
                _recordingDirectDisplayGate = null;
                await _videoRecorder.CancelAsync();
                StopRecordingUiTimer();
                SetRecordingButtonState(false);
                SetCaptureStatus("REC failed: " + ex.Message);
                StatusMessageText.Text = "REC failed; LIVE continues.";
            }
        }
    }

    private async void OnCaptureLoadClick(object sender, RoutedEventArgs e)
    {
        if (_captureSaveInProgress)
        {
            return;
        }

        // A running recording is finalised first, because loading media replaces the live source
        // it records.
        if (_videoRecorder.IsRecording)
        {
            var recordingResult = await StopVideoRecordingAsync("LOAD IMAGE confirmation");
            if (recordingResult.Success)
            {
                SetCaptureStatus("REC " + Path.GetFileName(recordingResult.FilePath) + " — saved before returning to LIVE.");
            }
            else
            {
                SetCaptureStatus("REC " + Path.GetFileName(recordingResult.FilePath) + " — finalization returned: " + recordingResult.Message);
            }
        }

        var file = await SelectCaptureLoadFileAsync();
        if (file == null)
        {
            SetCaptureStatus("LOAD image cancelled.");
            return;
        }

        using (file)
        {
            try
            {
                SetLoadedMediaOperationState(true);
                // A null name is treated as empty, so no video type is detected.
                var fileName = file.Name ?? string.Empty;
                var isVideo = _mediaMaterializer.IsSupportedVideo(fileName);
                if (isVideo)
                {
                    SetCaptureStatus("LOAD video — preparing the first frame...");
                    StatusMessageText.Text = "Opening loaded video...";
                }
                else
                {
                    SetCaptureStatus("LOAD image — decoding and saving into the normal captured-image workspace...");
                    StatusMessageText.Text = "Loading image into the captured-image workspace...";
                }

                var loaded = await _mediaMaterializer.MaterializeAsync(file, _windowLifetimeCancellation.Token);
                // Trimmed after decoding, because materializing a large file can leave a large
                // transient heap.
                await TrimWorkingSetAsync();

                var image = loaded.Image;
                var frame = await _loadedMediaImageProcessing.ToDisplayFrameAsync(image).ConfigureAwait(true);
                _loadedMediaActive = true;
                _loadedMediaIsVideo = isVideo;
                _loadedMediaFirstVideoFrame = null;
                _loadedMediaProcessedFrame = null;
                _loadedMediaFirstFrameDisplayed = false;
                _loadedMediaPath = loaded.WorkingFilePath;
                _loadedMediaWidth = image.Width;
                _loadedMediaHeight = image.Height;
                _loadedMediaPreviewWidth = 0;
                _loadedMediaPreviewHeight = 0;
                _loadedMediaFrameRate = image.FrameRate;
                _loadedMediaDuration = image.Duration;
                _loadedMediaPosition = TimeSpan.Zero;
                _loadedMediaLastDisplayedSecond = -1;
                _loadedMediaPlaybackStopped = false;
                _loadedMediaPlaybackPaused = false;
                SetFreezeButtonState(false, false);

                // The window may have closed during the awaited decode; throwing here sends the
                // failure to the catch block's restore path instead of touching detached controls.
                if (!_uiAttached)
                {
                    throw new ObjectDisposedException(nameof(MainWindow), "The main window closed while the loaded image was opening.");
                }

                PresentLoadedImageFrame(frame.Data, frame.Width, frame.Height);
                _loadedMediaFirstFrameDisplayed = true;
                FitImageToViewport();

                // A recording that is still active cannot use loaded media as its source, so it is
                // blocked until LIVE.
                if (_isRecording)
                {
                    BlockVideoRecording("LOAD media is active. Press LIVE before recording.");
                }

                if (isVideo)
                {
                    var metadata = loaded.MetadataAvailable ? string.Empty : " • metadata unavailable";
                    var banner = file.Name + "  •  " + VideoPreviewText(image.VideoPreviewKind) + metadata;
                    ShowLoadedMediaBanner("LOADED VIDEO • PLAY", file.Name ?? "video", banner);
                    SetLoadedVideoControls(true);
                    UpdateLoadedVideoTimeDisplay(TimeSpan.Zero, true);
                    SetCaptureStatus("LOAD video — " + VisualEvidencePackagePreview.DisplayNameFromPath(_loadedMediaPath) + " — prepared | " + VideoPreviewText(image.VideoPreviewKind) + metadata + " | press PLAY");
                    StatusMessageText.Text = $"Video ready: {image.Width}×{image.Height}, {VideoPreviewText(image.VideoPreviewKind)}; frame {frame.Width}×{frame.Height}; press PLAY.";
                    SynchronizeInspectionWindow("LOADED VIDEO READY");
                    // The first video frame is set only by the playback callback, so this render
                    // happens only if a frame arrived while the load was still being awaited.
                    if (_loadedMediaActive &&
                        _loadedMediaIsVideo &&
                        _loadedMediaFirstVideoFrame != null &&
                        !_loadedMediaPlaybackStopped)
                    {
                        await RenderLoadedVideoFrameAsync(
                            _loadedMediaFirstVideoFrame,
                            image.Width,
                            image.Height,
                            TimeSpan.Zero);
                    }
                }
                else
                {
                    HideLoadedMediaControls();
                    _loadedMediaPreviewWidth = loaded.PreviewWidth;
                    _loadedMediaPreviewHeight = loaded.PreviewHeight;
                    ShowLoadedMediaBanner(
                        "LOADED IMAGE",
                        file.Name ?? "image",
                        loaded.PreviewWidth < image.Width || loaded.PreviewHeight < image.Height
                            ? $"Safe preview: {loaded.PreviewWidth}×{loaded.PreviewHeight} • source: {image.Width}×{image.Height} • press LIVE to return"
                            : $"Original image: {image.Width}×{image.Height} • press LIVE to return");
                    SetCaptureStatus("LOAD image — " + VisualEvidencePackagePreview.DisplayNameFromPath(_loadedMediaPath) + " — " + image.Width + "×" + image.Height + " — PNG working copy saved in the normal captures folder");
                    StatusMessageText.Text = "Image is a normal captured image; live input remains suspended and can be returned by LIVE.";
                    SynchronizeInspectionWindow("LOADED IMAGE CAPTURED", TakeAnalysisFrameCopy());
                    await TrimWorkingSetAsync();
                }
            }
            catch (MediaLoadCancelledException)
            {
                RestoreUnloadedMediaSelectionAfterFailure();
                return;
            }
            catch (Exception ex)
            {
                RestoreUnloadedMediaSelectionAfterFailure();
                SetCaptureStatus("LOAD image failed: " + ex.Message);
                StatusMessageText.Text = "LOAD image failed; current display remains available.";
            }
        }

        // Reached after success, failure and cancel alike, so the busy state is always cleared;
        // the early return on an empty selection happens before it was set.
        SetLoadedMediaOperationState(false);
    }

    private async void OnLoadedMediaPlayClick(object sender, RoutedEventArgs e)
    {
        if (!_loadedMediaActive || !_loadedMediaIsVideo || _loadedMediaPath == null || _loadedMediaOperationInProgress)
        {
            return;
        }

        SetLoadedMediaOperationState(true);
        // Resume applies only to a paused video that was not stopped; after STOP, playback
        // restarts from zero.
        var resumeOnly = _loadedMediaPlaybackPaused && !_loadedMediaPlaybackStopped;
        var seekPosition = _loadedMediaPlaybackStopped
            ? TimeSpan.Zero
            : _loadedMediaPosition;
        // Advancing the generation before starting makes any frame still in flight from the
        // previous playback fail the generation check and be discarded.
        AdvanceLoadedMediaGeneration();
        var generation = _loadedMediaGeneration;

        try
        {
            SetCaptureStatus(resumeOnly
                ? "LOAD video — resuming..."
                : "LOAD video — starting playback...");

            // Started on the thread pool so opening the video does not block the UI thread.
            var started = await Task.Run(() => _loadedMediaService.StartPlaybackAsync(
                _loadedMediaPath,
                seekPosition,
                resumeOnly,
                RenderLoadedVideoFrameAsync,
                OnLoadedVideoPlaybackFailedAsync));

            if (!started.success)
            {
                SetCaptureStatus("LOAD video playback failed: " + started.message);
                StatusMessageText.Text = "Loaded-video playback failed; press LIVE to return.";
                return;
            }

            _loadedMediaPlaybackPaused = false;
            _loadedMediaPlaybackStopped = false;
            _loadedMediaPosition = seekPosition;
            // Redraws the retained first frame at the seek position so the display is refreshed as
            // soon as playback is accepted.
            if (_loadedMediaFirstVideoFrame != null)
            {
                await RenderLoadedVideoFrameAsync(
                    _loadedMediaFirstVideoFrame,
                    _loadedMediaWidth,
                    _loadedMediaHeight,
                    seekPosition);
            }
            LoadedMediaTitleText.Text = "LOADED VIDEO • PLAY";
            LoadedMediaDetailText.Text = "Looping • PAUSE freezes • STOP returns to the beginning";
            UpdateLoadedVideoTimeDisplay(seekPosition, true);
            UpdateLoadedVideoControlState();
            var fileName = VisualEvidencePackagePreview.DisplayNameFromPath(_loadedMediaPath);
            SetCaptureStatus("LOAD video — " + fileName + " — PLAY | " + VideoPreviewText(_loadedMediaService.PreviewMode));
            StatusMessageText.Text = resumeOnly
                ? $"Loaded video resumed at {FormatMediaDuration(seekPosition)}."
                : "Loaded video playback started.";
            SynchronizeInspectionWindow("LOADED VIDEO PLAY");
        }
        finally
        {
            // The busy state is cleared only if no newer operation has advanced the generation
            // meanwhile; otherwise that operation owns the flag.
            if (_loadedMediaGeneration == generation)
            {
                SetLoadedMediaOperationState(false);
            }
        }
    }

    private async Task<VideoRecordingResult> StopVideoRecordingAsync(string reason, bool updateMainStatus = true)
    {
        // The UI timer and button are reset before the await so the tick handler cannot show the
        // recording as running during finalisation.
        StopRecordingUiTimer();
        SetRecordingButtonState(false);

        var result = await _videoRecorder.StopAsync();
        var fileName = Path.GetFileName(result.FilePath);
        var elapsed = _videoRecorder.Elapsed;
        var measurementOverlay = _measurement.OverlayPresenter.CreateState();
        // Detections are kept only if the analysis source is still the one that was last recorded;
        // otherwise the overlay belongs to a different image.
        var observingRecordedTarget =
            _lastRecordedSourceGeneration == Interlocked.Read(ref _analysisSourceGeneration);

        if (result.Success)
        {
            if (observingRecordedTarget && measurementOverlay.Features.Count > 0)
            {
                // Falls back to the last rendered size when no frame was recorded.
                var observationWidth = _lastRecordedWidth > 0 ? _lastRecordedWidth : _lastRenderedFrameWidth;
                var observationHeight = _lastRecordedHeight > 0 ? _lastRecordedHeight : _lastRenderedFrameHeight;
                _observations.ResetForNewCapture(observationWidth, observationHeight);
                AddObservationDetections(measurementOverlay, observationWidth, observationHeight, CoordinateSource.RecentVideo);
            }

            SetCaptureStatus(
                "REC " + fileName + " saved — " + FormatRecordingDuration(elapsed) + " — " +
                result.Width + "×" + result.Height + " AVI");
            if (updateMainStatus)
            {
                StatusMessageText.Text = "REC stopped; AVI inspection video saved with current measurement marks.";
            }
        }
        else
        {
            SetCaptureStatus("REC " + fileName + " finalization returned: " + result.Message);
            if (updateMainStatus)
            {
                StatusMessageText.Text = "REC stopped; verify the AVI result.";
            }

            Trace.TraceError("Video recording did not finish cleanly: " + result.Message);
        }

        ReleaseRecordingSourceMarker();
        _lastRendered = null;
        _staticFusion.Clear();
        return result;
    }

    private async Task ReturnToLiveFromLoadedMediaAsync(string reason)
    {
        if (!_loadedMediaActive || _loadedMediaOperationInProgress)
        {
            return;
        }

        // The busy flag and the generation are set before the awaited stop, so clicks and frames
        // arriving during the stop are ignored.
        SetLoadedMediaOperationState(true);
        AdvanceLoadedMediaGeneration();

        try
        {
            // A failure to stop is only traced; the window still clears loaded media and returns
            // to LIVE, so the user is never stuck in loaded mode.
            await _loadedMediaService.StopAsync();
        }
        catch (Exception ex)
        {
            Trace.TraceError("Could not stop loaded-media playback cleanly: " + ex.Message);
        }

        ClearLoadedMediaState();
        await ClearAnalysisDisplayIfSuspendedAsync();
        SetCaptureStatus("LOAD cleared by " + reason + " — resuming LIVE...");
        StatusMessageText.Text = "Requesting live Basler acquisition...";
        await StartLiveAsync();
    }
}
