/*
 * Handles loaded-video playback, recording stop and elapsed-time display, and saving RAW, PHOTO
 * and SCREEN captures for the main window. Each decoded loaded-video frame goes to
 * RenderLoadedVideoFrameAsync. It copies the frame into the shared display buffer, may process it,
 * and posts it to the UI thread. Once the frame is shown, it queues the unprocessed frame for live
 * analysis. Pause, stop and failure handlers change the loaded-media flags and bump
 * _loadedMediaGeneration, so frames posted before the change are dropped. For captures,
 * TakePixelSnapshot copies pixels and settings under the same locks the render path uses,
 * CreateFrameCaptureAsync turns that copy into a bitmap, and the save handlers write the bitmaps
 * to files the user picks.
 */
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
    /// <summary>
    /// Removes the file if it exists. Null, empty or whitespace paths are ignored, and any
    /// exception from the check or delete is swallowed, so callers never see a failure.
    /// </summary>
    private static void TryDeleteCalibrationPatternFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Cleanup is best-effort.
        }
    }

    /// <summary>
    /// The LIVE button leaves loaded media and passes its own label as the reason for closing.
    /// </summary>
    private async void OnLoadedMediaLiveClick(object sender, RoutedEventArgs e)
    {
        await CloseLoadedMediaAsync("LIVE button");
    }

    private void OnLoadedMediaPlayClick(object sender, RoutedEventArgs e) => TogglePlayLoadedVideo();

    /// <summary>
    /// A pause is only accepted while a video is active, no loaded-media operation is running, and
    /// playback is neither stopped nor already paused; any other click does nothing.
    /// </summary>
    private void OnLoadedMediaPauseClick(object sender, RoutedEventArgs e)
    {
        if (!_loadedMediaActive ||
            !_loadedMediaIsVideo ||
            _loadedMediaOperationInProgress ||
            _loadedMediaPlaybackStopped ||
            _loadedMediaPlaybackPaused)
        {
            return;
        }

        // When the service refuses to pause, no flag or text changes, so the UI keeps showing
        // playback.
        if (!_loadedMediaService.Pause())
        {
            return;
        }

        // The generation is bumped before the paused flag is set. Frames already posted to the UI
        // thread carry the old generation and fail the dispatcher check in
        // RenderLoadedVideoFrameAsync, so they cannot overwrite the retained frame.
        AdvanceLoadedMediaGeneration();
        _loadedMediaPlaybackPaused = true;
        var fileName = Path.GetFileName(_loadedMediaPath ?? string.Empty);
        LoadedMediaTitleText.Text = "LOADED VIDEO • PAUSED";
        LoadedMediaDetailText.Text = "Current frame retained • PLAY continues • STOP returns to the beginning";
        // Forced so the text switches to PAUSE even when the whole second has not changed.
        UpdateLoadedVideoTimeDisplay(_loadedMediaPosition, true);
        UpdateLoadedVideoControlState();
        SetCaptureStatus("LOAD video — " + fileName + " — PAUSED at " + FormatMediaDuration(_loadedMediaPosition));
        StatusMessageText.Text = "Loaded-video playback paused; press PLAY to continue.";
        SynchronizeInspectionWindow("LOADED VIDEO PAUSED");
    }

    private void OnLoadedMediaStopClick(object sender, RoutedEventArgs e) => StopLoadedVideo();

    /// <summary>
    /// Takes one BGRA frame of width×height×4 bytes. The returned task finishes after the frame is
    /// shown and queued for analysis, or at once when playback is not in a showable state.
    /// </summary>
    private Task RenderLoadedVideoFrameAsync(
        byte[] frame,
        int width,
        int height,
        TimeSpan position)
    {
        if (!_loadedMediaActive ||
            !_loadedMediaIsVideo ||
            _loadedMediaPlaybackPaused ||
            _loadedMediaPlaybackStopped ||
            _windowLifetimeCancellation.IsCancellationRequested)
        {
            return Task.CompletedTask;
        }

        // The first frame of this playback is kept as a clone, so later changes to the caller's
        // buffer do not alter it; ClearLoadedMediaState resets it.
        if (_loadedMediaFirstVideoFrame == null)
        {
            _loadedMediaFirstVideoFrame = (byte[])frame.Clone();
        }

        // Both generations are read here, before any posting. The UI callback can then tell
        // whether a pause or stop happened in between, and the analysis submission uses the source
        // generation that was current when the frame arrived.
        var playbackGeneration = _loadedMediaGeneration;
        var analysisSourceGeneration = Interlocked.Read(ref _analysisSourceGeneration);

        ImageProcessingMode processingMode;
        byte threshold;
        double gammaLevel;
        // Copies the unprocessed frame into the shared display buffer under _cameraQueueGate, the
        // lock TakePixelSnapshot also holds when it reads that buffer, so a capture never sees a
        // half-written frame. The buffer is only reallocated when the size changes; for example,
        // 1920×1080 needs 8,294,400 bytes. The checked multiply throws instead of wrapping on huge
        // sizes.
        lock (_cameraQueueGate)
        {
            var byteCount = checked(width * height * 4);
            if (_displayCameraFrame == null || _displayCameraFrame.Length != byteCount)
            {
                _displayCameraFrame = new byte[byteCount];
            }

            Buffer.BlockCopy(frame, 0, _displayCameraFrame, 0, byteCount);
            _displayCameraFrameWidth = width;
            _displayCameraFrameHeight = height;
            _lastRenderedFrameWidth = width;
            _lastRenderedFrameHeight = height;
        }

        // Mode, threshold and gamma are read together under _cameraFrameLock, so one frame is
        // never processed with a mix of old and new settings.
        lock (_cameraFrameLock)
        {
            processingMode = _imageProcessingMode;
            threshold = _binaryThreshold;
            gammaLevel = _gammaLevel;
        }

        var frameToDisplay = frame;
        var region = GetImageProcessingRegion(width, height);
        // With an active effect, the frame shown is the processed copy in the reused
        // _loadedMediaProcessedFrame buffer; the analysis path still receives the original frame.
        if (HasImageProcessingEffect(processingMode, gammaLevel))
        {
            if (_loadedMediaProcessedFrame == null || _loadedMediaProcessedFrame.Length != frame.Length)
            {
                _loadedMediaProcessedFrame = new byte[frame.Length];
            }

            var output = _loadedMediaProcessedFrame;
            _loadedMediaImageProcessing.Process(
                frame,
                output,
                width,
                height,
                processingMode,
                threshold,
                region,
                gammaLevel,
                ImageProcessingExecution.LivePreview);
            frameToDisplay = output;
        }

        // RunContinuationsAsynchronously stops TrySetResult on the UI thread from running the
        // analysis submission inline there.
        var present = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                // State is checked again on the UI thread. A generation mismatch means a pause or
                // stop came after this frame was read, and a false result also skips analysis for
                // it.
                if (!_loadedMediaActive ||
                    !_loadedMediaIsVideo ||
                    _loadedMediaPlaybackPaused ||
                    _loadedMediaPlaybackStopped ||
                    playbackGeneration != _loadedMediaGeneration ||
                    _windowLifetimeCancellation.IsCancellationRequested)
                {
                    present.TrySetResult(false);
                    return;
                }

                WriteCameraBitmapPixels(frameToDisplay, width, height, false, false);
                CameraPreviewImage.InvalidateVisual();
                CameraPlaceholderPanel.IsVisible = false;
                CameraPreviewWatermark.IsVisible = false;
                _loadedMediaPosition = position;
                UpdateLoadedVideoTimeDisplay(position);
                // Fitting the image to the viewport happens once per loaded media, on its first
                // shown frame, until ClearLoadedMediaState clears the flag.
                if (!_loadedMediaFirstFrameDisplayed)
                {
                    _loadedMediaFirstFrameDisplayed = true;
                    FitImageToViewport();
                }

                present.TrySetResult(true);
            }
            catch (Exception ex)
            {
                // A UI-side exception is passed on through the task that
                // CompleteLoadedVideoFrameAsync awaits, and so reaches the caller of
                // RenderLoadedVideoFrameAsync.
                present.TrySetException(ex);
            }
        }, DispatcherPriority.Render);

        return CompleteLoadedVideoFrameAsync(
            present.Task,
            frame,
            width,
            height,
            analysisSourceGeneration);
    }

    /// <summary>
    /// Waits for presentation with ConfigureAwait(false), so submission runs off the UI thread.
    /// Only frames that were actually shown, before window shutdown, are queued for analysis, with
    /// the generation taken before posting, and the submit time is profiled.
    /// </summary>
    private async Task CompleteLoadedVideoFrameAsync(
        Task<bool> dispatcherTask,
        byte[] originalFrame,
        int width,
        int height,
        long analysisSourceGeneration)
    {
        var presented = await dispatcherTask.ConfigureAwait(false);
        if (!presented || _windowLifetimeCancellation.IsCancellationRequested)
        {
            return;
        }

        var submitStarted = PerformanceProfiler.StartTimestamp();
        QueueLiveAnalysisFrame(
            originalFrame,
            width,
            height,
            analysisSourceGeneration);
        PerformanceProfiler.RecordDuration("loaded_video.analysis_submit_ms", submitStarted);
    }

    /// <summary>
    /// On a playback failure the UI is switched to stopped at Background priority, with paused
    /// cleared so the time display reads STOP. The returned task finishes after that UI step,
    /// whether or not a video was active.
    /// </summary>
    private Task OnLoadedVideoPlaybackFailedAsync(string message)
    {
        var completion = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(() =>
        {
            if (_loadedMediaActive && _loadedMediaIsVideo)
            {
                _loadedMediaPlaybackPaused = false;
                _loadedMediaPlaybackStopped = true;
                LoadedMediaTitleText.Text = "LOADED VIDEO • STOPPED";
                LoadedMediaDetailText.Text = "Playback stopped • press LIVE to return to the camera";
                UpdateLoadedVideoTimeDisplay(_loadedMediaPosition, true);
                UpdateLoadedVideoControlState();
                SetCaptureStatus("LOAD video stopped: " + message);
                StatusMessageText.Text = "Loaded video stopped; the last frame remains visible.";
                SynchronizeInspectionWindow("LOADED VIDEO STOPPED");
            }

            completion.TrySetResult(true);
        }, DispatcherPriority.Background);
        return completion.Task;
    }

    /// <summary>
    /// The atomic increment invalidates every frame already posted with the old value; the analysis
    /// source is invalidated with it.
    /// </summary>
    private void AdvanceLoadedMediaGeneration()
    {
        Interlocked.Increment(ref _loadedMediaGeneration);
        InvalidateAnalysisSource(false);
    }

    private void ShowLoadedMediaBanner(string title, string fileName, string detail)
    {
        LoadedMediaTitleText.Text = title;
        // For example, "clip.avi" is shown as "clip.avi  •  AVI", while a name with no extension
        // is shown alone.
        var extension = Path.GetExtension(fileName).TrimStart('.').ToUpperInvariant();
        LoadedMediaFileText.Text = string.IsNullOrWhiteSpace(extension)
            ? fileName
            : fileName + "  •  " + extension;
        LoadedMediaDetailText.Text = detail;
        LoadedMediaBanner.IsVisible = true;
    }

    /// <summary>
    /// Hiding the controls also empties the time text and resets the timeline to 0 of 1, so a later
    /// video starts from a blank display.
    /// </summary>
    private void SetLoadedVideoControls(bool visible)
    {
        LoadedMediaControlsBar.IsVisible = visible;
        LoadedMediaTimePanel.IsVisible = visible;
        if (!visible)
        {
            LoadedMediaTimeText.Text = string.Empty;
            LoadedMediaTimelineBar.Maximum = 1;
            LoadedMediaTimelineBar.Value = 0;
        }

        UpdateLoadedVideoControlState();
    }

    /// <summary>
    /// Play is enabled whenever no operation runs and playback is not live, which covers paused and
    /// stopped states. Pause is enabled only while playing, and Stop until playback is stopped.
    /// Playing also needs the service's IsPlaying, so the local flags and the service must agree.
    /// </summary>
    private void UpdateLoadedVideoControlState()
    {
        var visible = LoadedMediaControlsBar.IsVisible && _loadedMediaActive && _loadedMediaIsVideo;
        var playing = visible && !_loadedMediaOperationInProgress &&
                      !_loadedMediaPlaybackPaused && !_loadedMediaPlaybackStopped &&
                      _loadedMediaService.IsPlaying;
        LoadedMediaPlayButton.IsEnabled = visible && !_loadedMediaOperationInProgress && !playing;
        LoadedMediaPauseButton.IsEnabled = playing;
        LoadedMediaStopButton.IsEnabled = visible && !_loadedMediaOperationInProgress && !_loadedMediaPlaybackStopped;
    }

    /// <summary>
    /// Redraws at most once per whole second unless forced. For example, 12.3 s and 12.9 s both map
    /// to 12, so the second call returns early. Negative positions count as 0.
    /// </summary>
    private void UpdateLoadedVideoTimeDisplay(TimeSpan position, bool force = false)
    {
        var seconds = Math.Max(0, (int)position.TotalSeconds);
        if (!force && seconds == _loadedMediaLastDisplayedSecond)
        {
            return;
        }

        _loadedMediaLastDisplayedSecond = seconds;
        var state = _loadedMediaPlaybackStopped
            ? "STOP"
            : _loadedMediaPlaybackPaused ? "PAUSE" : "PLAY";
        var duration = _loadedMediaDuration > TimeSpan.Zero
            ? FormatMediaDuration(_loadedMediaDuration)
            : "--:--:--";
        LoadedMediaTimeText.Text = $"{state} {FormatMediaDuration(position)} / {duration}";
        // The timeline counts in seconds. An unknown duration or one under a second still gets a
        // maximum of 1, and the value is clamped into 0..maximum.
        var maximum = _loadedMediaDuration > TimeSpan.Zero
            ? Math.Max(1, _loadedMediaDuration.TotalSeconds)
            : 1;
        LoadedMediaTimelineBar.Maximum = maximum;
        LoadedMediaTimelineBar.Value = Math.Clamp(position.TotalSeconds, 0, maximum);
    }

    /// <summary>
    /// Setting the last displayed second to -1 makes the next time update always redraw. After the
    /// fields are reset, the controls and banner are hidden and the display goes back to live,
    /// unfrozen.
    /// </summary>
    private void ClearLoadedMediaState()
    {
        _loadedMediaActive = false;
        _loadedMediaIsVideo = false;
        _loadedMediaFirstFrameDisplayed = false;
        _loadedMediaPath = null;
        _loadedMediaWidth = 0;
        _loadedMediaHeight = 0;
        _loadedMediaPreviewWidth = 0;
        _loadedMediaPreviewHeight = 0;
        _loadedMediaFrameRate = 0;
        _loadedMediaDuration = TimeSpan.Zero;
        _loadedMediaPosition = TimeSpan.Zero;
        _loadedMediaLastDisplayedSecond = -1;
        _loadedMediaPlaybackStopped = false;
        _loadedMediaPlaybackPaused = false;
        _loadedMediaFirstVideoFrame = null;
        _loadedMediaProcessedFrame = null;
        SetLoadedVideoControls(false);
        LoadedMediaBanner.IsVisible = false;
        ResumeLiveDisplayState();
        SetFreezeButtonState(false, false);
    }

    /// <summary>
    /// The timer is stopped and the button reset before finalizing, so the UI shows stopped even
    /// when finalizing fails. _videoStopInProgress covers only the await. The result is null both
    /// on failure and when nothing was recording.
    /// </summary>
    private async Task<VideoRecordingResult?> StopVideoRecordingAsync(string reason, bool updateMainStatus = true)
    {
        StopRecordingUiTimer();
        SetRecordingButtonState(false);

        VideoRecordingResult? result;
        _videoStopInProgress = true;
        try
        {
            result = await _videoRecorder.StopAsync();
        }
        catch (Exception ex)
        {
            // The service throws when FFmpeg cannot finish the AVI file.
            SetCaptureStatus("REC finalization returned: " + ex.Message);
            if (updateMainStatus)
            {
                StatusMessageText.Text = "REC stopped; verify the AVI result.";
            }

            Trace.TraceError("Video recording did not finish cleanly: " + ex.Message);
            return null;
        }
        finally
        {
            _videoStopInProgress = false;
        }

        // Null means no recording was running.
        if (result is null)
        {
            return null;
        }

        SetCaptureStatus(
            "REC " + Path.GetFileName(result.FilePath) + " saved — " + FormatRecordingDuration(result.Duration) + " — " +
            result.Width + "×" + result.Height + " AVI");
        if (updateMainStatus)
        {
            StatusMessageText.Text = "REC stopped; AVI inspection video saved with current measurement marks.";
        }

        return result;
    }

    /// <summary>
    /// Any existing timer is stopped first, so only one ever ticks; at 250 ms the elapsed text
    /// updates four times a second.
    /// </summary>
    private void StartRecordingUiTimer()
    {
        StopRecordingUiTimer();
        _recordingUiTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _recordingUiTimer.Tick += OnRecordingUiTimerTick;
        _recordingUiTimer.Start();
    }

    /// <summary>
    /// The Tick handler is removed before the reference is dropped, so a stopped timer keeps no
    /// link to the window.
    /// </summary>
    private void StopRecordingUiTimer()
    {
        if (_recordingUiTimer == null)
        {
            return;
        }

        _recordingUiTimer.Stop();
        _recordingUiTimer.Tick -= OnRecordingUiTimerTick;
        _recordingUiTimer = null;
    }

    /// <summary>
    /// When the recorder has stopped without StopVideoRecordingAsync, the next tick removes the
    /// timer and resets the button.
    /// </summary>
    private void OnRecordingUiTimerTick(object? sender, EventArgs e)
    {
        if (!_videoRecorder.IsRecording)
        {
            StopRecordingUiTimer();
            SetRecordingButtonState(false);
            return;
        }

        CaptureStatusText.Text =
            "REC " + FormatRecordingDuration(_videoRecorder.Elapsed) +
            " — processed LIVE image + measurement marks — AVI, no audio";
        RecordingElapsedText.Text = "REC " + FormatRecordingDuration(_videoRecorder.Elapsed);
    }

    private void SetRecordingButtonState(bool recording)
    {
        CaptureRecLabel.Text = recording ? "STOP" : "REC";
        CaptureRecButton.Background = Brush.Parse(recording ? "#C62828" : "#F8F9F9");
        CaptureRecButton.BorderBrush = Brush.Parse(recording ? "#8E0000" : "#CBD2D7");
        CaptureRecButton.Foreground = Brush.Parse(recording ? "#FFFFFF" : "#1E2B36");
        RecordingStatusBadge.IsVisible = recording;
        if (recording)
        {
            RecordingElapsedText.Text = "REC 00:00:00";
        }
    }

    /// <summary>
    /// Falls back to a Videos folder under the user profile when the platform gives no MyVideos
    /// path. CreateDirectory does nothing when the folder already exists.
    /// </summary>
    private static string GetRecordingDirectory()
    {
        var videosFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        if (string.IsNullOrWhiteSpace(videosFolder))
        {
            videosFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Videos");
        }

        var directory = Path.Combine(videosFolder, "UM Viewer");
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Hours come from TotalHours, so long recordings do not wrap at a day: 25 h 3 min 7 s gives
    /// "25:03:07".
    /// </summary>
    private static string FormatRecordingDuration(TimeSpan elapsed)
    {
        return $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
    }

    /// <summary>
    /// Like FormatRecordingDuration, but negative parts are clamped to zero: -5 s gives "00:00:00"
    /// rather than a minus sign.
    /// </summary>
    private static string FormatMediaDuration(TimeSpan elapsed)
    {
        return $"{(int)Math.Max(0, elapsed.TotalHours):00}:{Math.Max(0, elapsed.Minutes):00}:{Math.Max(0, elapsed.Seconds):00}";
    }

    /// <summary>
    /// A second click while a save runs is ignored. The user picks only the RAW file; the PHOTO and
    /// SCREEN names are derived from it and written to the same folder, so a local file-system path
    /// is required.
    /// </summary>
    private async void OnCaptureSaveAllClick(object sender, RoutedEventArgs e)
    {
        if (_captureSaveInProgress)
        {
            return;
        }

        var defaultRawFileName = BuildCaptureFileName(DateTimeOffset.Now, CaptureImageKind.Raw);
        var selectedRawFile = await SelectCaptureFileAsync(
            "SAVE ALL — choose the RAW filename; PHOTO and SCREEN use the same name",
            defaultRawFileName);
        if (selectedRawFile == null)
        {
            SetCaptureStatus("SAVE ALL cancelled.");
            return;
        }

        using (selectedRawFile)
        {
            var selectedRawPath = selectedRawFile.TryGetLocalPath();
            var directory = string.IsNullOrWhiteSpace(selectedRawPath)
                ? null
                : Path.GetDirectoryName(selectedRawPath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                SetCaptureStatus("SAVE ALL requires a local folder on this Ubuntu computer.");
                return;
            }

            // The folder handle is disposed in the outer finally, whichever way the save ends.
            var folder = await StorageProvider.TryGetFolderFromPathAsync(directory);
            try
            {
                if (folder == null)
                {
                    SetCaptureStatus("SAVE ALL could not open the selected destination folder.");
                    return;
                }

                var rawFileName = Path.GetFileName(selectedRawPath);
                var photoFileName = BuildCompanionCaptureFileName(rawFileName, CaptureImageKind.Photo);
                var screenFileName = BuildCompanionCaptureFileName(rawFileName, CaptureImageKind.Screen);
                var captures = new List<CaptureFrame>();

                try
                {
                    // The screen capture is taken before the saving state and the "Preparing"
                    // status are applied.
                    var screenCapture = CreateScreenCapture();
                    captures.Add(screenCapture);

                    SetCaptureSavingState(true);
                    SetCaptureStatus("Preparing RAW, PHOTO and SCREEN...");

                    // One snapshot feeds both RAW and PHOTO, so both come from the same frame. The
                    // inserts give the order RAW, PHOTO, SCREEN for saving and for the summary.
                    var pixels = TakePixelSnapshot();
                    captures.Insert(0, await CreateFrameCaptureAsync(CaptureImageKind.Raw, pixels));
                    captures.Insert(1, await CreateFrameCaptureAsync(CaptureImageKind.Photo, pixels));

                    foreach (var capture in captures)
                    {
                        var saveFileName = capture.Kind switch
                        {
                            CaptureImageKind.Raw => rawFileName,
                            CaptureImageKind.Photo => photoFileName,
                            CaptureImageKind.Screen => screenFileName,
                            _ => throw new InvalidOperationException("Unknown capture image kind.")
                        };

                        // RAW goes through the picked file handle; the other kinds are created by
                        // name in the folder.
                        if (capture.Kind == CaptureImageKind.Raw)
                        {
                            await SaveCaptureBitmapAsync(selectedRawFile, capture.Bitmap, capture.Calibration);
                        }
                        else
                        {
                            await SaveCaptureBitmapToFolderAsync(folder, saveFileName, capture.Bitmap, capture.Calibration);
                        }
                    }

                    var saved = string.Join(" · ", captures.Select(capture =>
                        CaptureKindLabel(capture.Kind) + " " + capture.Width + "×" + capture.Height));
                    SetCaptureStatus("SAVE ALL complete — " + saved + " — " + directory);
                    StatusMessageText.Text = $"CAPTURE SAVE ALL: {rawFileName}, {photoFileName} and {screenFileName} saved.";
                }
                catch (Exception ex)
                {
                    SetCaptureStatus("SAVE ALL failed: " + ex.Message);
                    StatusMessageText.Text = "CAPTURE SAVE ALL failed; CAPTURE remains open.";
                }
                finally
                {
                    // Every capture added so far is disposed, even when a later step threw, and
                    // the saving state is always cleared.
                    foreach (var capture in captures)
                    {
                        capture.Dispose();
                    }

                    SetCaptureSavingState(false);
                }
            }
            finally
            {
                folder?.Dispose();
            }
        }
    }

    /// <summary>
    /// Ignored while a save runs. For SCREEN, the screen is captured before the saving state is
    /// set; other kinds take a new pixel snapshot.
    /// </summary>
    private async Task SaveSingleCaptureAsync(CaptureImageKind kind)
    {
        if (_captureSaveInProgress)
        {
            return;
        }

        var label = CaptureKindLabel(kind);
        var defaultFileName = BuildCaptureFileName(DateTimeOffset.Now, kind);
        var selectedFile = await SelectCaptureFileAsync("Save " + label, defaultFileName);
        if (selectedFile == null)
        {
            SetCaptureStatus(label + " save cancelled.");
            return;
        }

        using (selectedFile)
        {
            CaptureFrame? preparedScreen = null;

            try
            {
                preparedScreen = kind == CaptureImageKind.Screen ? CreateScreenCapture() : null;
                SetCaptureSavingState(true);
                SetCaptureStatus("Preparing " + label + "...");

                var capture = preparedScreen ?? await CreateFrameCaptureAsync(kind);
                using (capture)
                {
                    // Ownership passes to the using block here, so the finally does not dispose
                    // the screen capture a second time.
                    preparedScreen = null;
                    await SaveCaptureBitmapAsync(selectedFile, capture.Bitmap, capture.Calibration);
                    var displayName = selectedFile.Name;
                    var displayPath = selectedFile.TryGetLocalPath() ?? displayName;
                    SetCaptureStatus(label + " saved — " + capture.Width + "×" + capture.Height + " — " + displayPath);
                    StatusMessageText.Text = $"CAPTURE {label}: {capture.Width}×{capture.Height} PNG saved.";
                }
            }
            catch (Exception ex)
            {
                SetCaptureStatus(label + " failed: " + ex.Message);
                StatusMessageText.Text = "CAPTURE " + label + " failed; CAPTURE remains open.";
            }
            finally
            {
                // This only disposes a screen capture that was created but never reached the using
                // block, for example when setting the saving state threw.
                preparedScreen?.Dispose();
                SetCaptureSavingState(false);
            }
        }
    }

    /// <summary>
    /// The pixel source is picked in this order: the static fusion original, then a valid frozen
    /// frame, then the live display buffer. Each is copied into a new array of exactly
    /// width×height×4 bytes, under the lock that guards it for the frozen and display buffers.
    /// Too-short or missing data throws InvalidOperationException.
    /// </summary>
    private CapturePixelSnapshot TakePixelSnapshot()
    {
        byte[]? rawFrameSource;
        int width;
        int height;

        if (TryGetStaticFusionOriginal(out var staticOriginal, out var targetWidth, out var targetHeight))
        {
            rawFrameSource = staticOriginal;
            width = targetWidth;
            height = targetHeight;
        }
        else
        {
            lock (_cameraFrameLock)
            {
                if (_isFrozen && _frozenCameraFrame != null && _frozenFrameWidth > 0 && _frozenFrameHeight > 0)
                {
                    rawFrameSource = _frozenCameraFrame;
                    width = _frozenFrameWidth;
                    height = _frozenFrameHeight;
                }
                else
                {
                    rawFrameSource = null;
                    width = 0;
                    height = 0;
                }
            }
        }

        byte[] rawFrame;
        if (rawFrameSource != null)
        {
            var rawByteCount = width > 0 && height > 0 ? checked(width * height * 4) : 0;
            if (rawByteCount <= 0 || rawFrameSource.Length < rawByteCount)
            {
                throw new InvalidOperationException("No camera image is available. Start LIVE and wait for the first frame.");
            }

            rawFrame = new byte[rawByteCount];
            Buffer.BlockCopy(rawFrameSource, 0, rawFrame, 0, rawByteCount);
        }
        else
        {
            lock (_cameraQueueGate)
            {
                rawFrameSource = _displayCameraFrame;
                width = _displayCameraFrameWidth;
                height = _displayCameraFrameHeight;

                var rawByteCount = width > 0 && height > 0 ? checked(width * height * 4) : 0;
                if (rawFrameSource == null || rawByteCount <= 0 || rawFrameSource.Length < rawByteCount)
                {
                    throw new InvalidOperationException("No camera image is available. Start LIVE and wait for the first frame.");
                }

                rawFrame = new byte[rawByteCount];
                Buffer.BlockCopy(rawFrameSource, 0, rawFrame, 0, rawByteCount);
            }
        }

        ImageProcessingMode mode;
        byte threshold;
        double gamma;

        // Settings are read under _cameraFrameLock, the lock the render path uses, so the snapshot
        // keeps one consistent setting set.
        lock (_cameraFrameLock)
        {
            mode = _imageProcessingMode;
            threshold = _binaryThreshold;
            gamma = _gammaLevel;
        }

        var aipFrame = TakeAipCaptureFrame(width, height);

        return new CapturePixelSnapshot(
            rawFrame,
            aipFrame,
            width,
            height,
            mode,
            threshold,
            gamma);
    }

    private Task<CaptureFrame> CreateFrameCaptureAsync(CaptureImageKind kind)
    {
        return CreateFrameCaptureAsync(kind, TakePixelSnapshot());
    }

    /// <summary>
    /// RAW uses the raw copy. Other kinds use the AIP frame when present, else the raw copy. PHOTO
    /// with an active effect is processed on the thread pool by a new ImageProcessingService, not
    /// the loaded-video one. Task.Run gets the window-lifetime token, so a cancelled window can
    /// stop the work from starting. Calibration data is built with a scale of 1.0.
    /// </summary>
    private async Task<CaptureFrame> CreateFrameCaptureAsync(CaptureImageKind kind, CapturePixelSnapshot snapshot)
    {
        var rawFrame = snapshot.RawFrame;
        var width = snapshot.Width;
        var height = snapshot.Height;
        var mode = snapshot.Mode;
        var threshold = snapshot.BinaryThreshold;
        var gamma = snapshot.GammaLevel;

        var imageSource = kind == CaptureImageKind.Raw
            ? rawFrame
            : snapshot.AipFrame ?? rawFrame;
        var bytes = imageSource;
        if (kind == CaptureImageKind.Photo && HasImageProcessingEffect(mode, gamma))
        {
            var processed = new byte[bytes.Length];
            var sourceForWorker = bytes;
            var regionForWorker = GetImageProcessingRegion(width, height);
            await Task.Run(() =>
            {
                var worker = new ImageProcessingService();
                worker.Process(sourceForWorker, processed, width, height, mode, threshold, regionForWorker, gamma, ImageProcessingExecution.LivePreview);
            }, _windowLifetimeCancellation.Token);
            bytes = processed;
        }

        var bitmap = CreateBitmapFromBgra(bytes, width, height);
        var calibration = CreateCaptureCalibrationMetadata(kind, width, height, 1.0);

        return new CaptureFrame(
            kind,
            bitmap,
            width,
            height,
            calibration);
    }
}
