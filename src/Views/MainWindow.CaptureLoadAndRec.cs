/*
 * Switches the main window between live camera and file sources, and starts or stops AVI recording
 * of the live feed. LOAD checks the chosen local file and decodes or probes it while the camera is
 * still running. Only then does it stop any recording, the loaded-media service and every camera
 * backend, and reset measurement and calibration state. A still image is then installed into the
 * shared frozen-frame fields under `_cameraFrameLock`; a video instead starts playback with frame
 * and failure callbacks. The busy flags shared with other capture operations keep these handlers
 * from overlapping, and if LOAD fails after the camera was stopped it restarts the selected
 * camera.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using System.IO.Compression;

using IOPath = System.IO.Path;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The busy flags refuse a LOAD while a capture save, a video stop, another LOAD or a camera
    /// operation is running, and nothing has been changed at that point.
    /// </summary>
    private async void OnCaptureLoadClicked(object? sender, RoutedEventArgs e)
    {
        if (_captureSaveInProgress || _videoStopInProgress ||
            _loadedMediaOperationInProgress || _cameraOperationInProgress)
        {
            SetCaptureStatus("Please wait for the current operation to finish.");
            return;
        }

        // Declared outside the try so the result stays usable after the picker returns; a picker
        // exception is reported and ends the handler.
        IReadOnlyList<IStorageFile> picked;
        try
        {
            // The start folder may come back null, in which case the picker chooses its own start
            // location.
            IStorageFolder? suggestedLocation = await GetDefaultStorageFolderAsync(
                CaptureStorageFolderName);

            picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "LOAD image or video",
                AllowMultiple = false,
                SuggestedStartLocation = suggestedLocation,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Supported images and videos")
                    {
                        // These patterns only narrow what the picker shows; the chosen path is
                        // checked again below with the `LoadedMediaService` type tests.
                        Patterns = new[]
                        {
                            "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.tif", "*.tiff",
                            "*.avi", "*.mp4", "*.m4v", "*.mov", "*.mkv", "*.webm"
                        }
                    },
                    new FilePickerFileType("Images")
                    {
                        Patterns = new[]
                        {
                            "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.tif", "*.tiff"
                        }
                    },
                    new FilePickerFileType("Videos")
                    {
                        Patterns = new[]
                        {
                            "*.avi", "*.mp4", "*.m4v", "*.mov", "*.mkv", "*.webm"
                        }
                    }
                }
            });
        }
        catch (Exception exception)
        {
            SetCaptureStatus($"LOAD file picker failed: {exception.Message}");
            return;
        }

        // With `AllowMultiple` false the list holds at most one file, and it is empty when the
        // user cancels.
        IStorageFile? selectedFile = picked.FirstOrDefault();
        if (selectedFile is null)
        {
            SetCaptureStatus("LOAD cancelled.");
            return;
        }

        // `TryGetLocalPath` gives null for storage items without a file system path, and the
        // decoders below need a real path.
        string? filePath = selectedFile.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(filePath))
        {
            SetCaptureStatus("LOAD requires a local file on this Ubuntu computer.");
            return;
        }

        // The video test runs first; a file matching neither test is rejected before any window
        // state changes.
        bool isVideo = LoadedMediaService.IsSupportedVideo(filePath);
        if (!isVideo && !LoadedMediaService.IsSupportedImage(filePath))
        {
            SetCaptureStatus("The selected file type is not supported by LOAD.");
            return;
        }

        // The busy flag and the disabled button are restored in the finally block on every path.
        // `previousCameraStopped` records whether the live source was torn down, and that decides
        // whether the failure path restarts the camera.
        _loadedMediaOperationInProgress = true;
        CaptureLoadButton.IsEnabled = false;
        string fileName = IOPath.GetFileName(filePath);
        LoadedMediaFrame? firstFrame = null;
        CaptureCalibrationMetadata? loadedCalibration = null;
        bool previousCameraStopped = false;

        try
        {
            SetCaptureStatus($"Checking {fileName}...");

            // A video is only probed and its result discarded, so an unreadable file throws here
            // while the camera is still live and `previousCameraStopped` is still false.
            if (isVideo)
            {
                _ = await LoadedMediaService.ProbeAsync(
                    filePath, _windowLifetimeCancellation.Token);
            }
            else
            {
                firstFrame = await LoadedMediaService.DecodeStillAsync(
                    filePath, _windowLifetimeCancellation.Token);
                // The still is decoded first so its real width and height can be passed to the
                // calibration reader; a null result means no usable calibration came with the
                // file.
                loadedCalibration = CaptureCalibrationMetadataService.TryRead(
                    filePath, firstFrame.Width, firstFrame.Height);
            }

            // Recording is stopped before the source switches so the AVI never receives frames
            // from the loaded file; the AVI is saved as usual.
            if (_videoRecorder.IsRecording)
                await StopVideoRecordingAsync("LOAD requested");

            // Set before the two stop calls, so a failure inside either of them still leads the
            // catch block to restart the camera.
            previousCameraStopped = true;

            await _loadedMediaService.StopAsync();
            await StopAllCameraBackendsAsync(false);

            // Size, rate and time fields are zeroed here and filled in below from the decoded
            // still or from the video info.
            AdvanceLoadedMediaGeneration();
            _loadedMediaActive = true;
            _loadedMediaIsVideo = isVideo;
            _loadedMediaFirstFrameDisplayed = false;
            _loadedMediaPath = filePath;
            _loadedMediaWidth = 0;
            _loadedMediaHeight = 0;
            _loadedMediaPreviewWidth = 0;
            _loadedMediaPreviewHeight = 0;
            _loadedMediaFrameRate = 0.0;
            _loadedMediaDuration = TimeSpan.Zero;
            _loadedMediaPosition = TimeSpan.Zero;
            _loadedMediaLastDisplayedSecond = -1;
            _loadedMediaPlaybackStopped = false;
            _loadedMediaPlaybackPaused = false;
            _loadedMediaFirstVideoFrame = null;
            SetLoadedVideoControls(false);
            ResumeLiveDisplayState();
            SetMeasurementTool(MeasurementTool.None);

            // A loaded source has no physical relationship to the selected
            // ROI or its old calibration. Prefer a valid calibration sidecar
            // when one is present; otherwise clear the calibration so the
            // image cannot inherit stale measurements.
            ResetCalibrationForSourceChange();
            ClearMeasurements();
            ClearMeasurementUndoSnapshot();
            SetImageProcessingMode(ImageProcessingMode.Color);

            if (firstFrame is not null)
            {
                _loadedMediaWidth = firstFrame.Width;
                _loadedMediaHeight = firstFrame.Height;
                _loadedMediaPreviewWidth = firstFrame.Width;
                _loadedMediaPreviewHeight = firstFrame.Height;

                // Pixels, dimensions and the frozen flag are written together under the lock so
                // other readers of the frozen frame never see a mix of old and new values. The
                // processed frame is cleared so nothing derived from the previous source is
                // reused.
                lock (_cameraFrameLock)
                {
                    _frozenCameraFrame = firstFrame.Pixels;
                    _frozenProcessedCameraFrame = null;
                    _frozenFrameWidth = firstFrame.Width;
                    _frozenFrameHeight = firstFrame.Height;
                    _isFrozen = true;
                    _frozenCaptureStoppedLiveStream = false;
                }

                InvalidateAnalysisSource();
                WriteCameraBitmapPixels(firstFrame.Pixels, firstFrame.Width, firstFrame.Height, false, false);
                _lastRenderedFrameWidth = firstFrame.Width;
                _lastRenderedFrameHeight = firstFrame.Height;
                CameraPreviewImage.InvalidateVisual();
                CameraPlaceholderPanel.IsVisible = false;
                CameraPreviewWatermark.IsVisible = false;
                FitImageToViewport();

                // Calibration is restored after the frame is installed and before the forced
                // analysis refresh, so the refresh already uses it.
                if (loadedCalibration is not null)
                    RestoreLoadedCaptureCalibration(loadedCalibration);

                RequestAnalysisRefresh(force: true);
                // The mm/px format shows up to eight decimals and drops trailing zeros. For
                // example, a 1920×1080 image with 0.00525 mm/px gives the detail text "1920×1080 •
                // 0.00525 mm/px • " followed by the capture kind.
                ShowLoadedMediaBanner(
                    loadedCalibration is null ? "LOADED IMAGE • FROZEN" : "LOADED IMAGE • CALIBRATED",
                    fileName,
                    $"{firstFrame.Width}×{firstFrame.Height}" +
                    (loadedCalibration is null
                        ? " • click image or LIVE to return"
                        : $" • {loadedCalibration.MillimetresPerPixel:0.########} mm/px • {loadedCalibration.CaptureKind}"));
                SetCaptureStatus(loadedCalibration is null
                    ? $"LOAD image — {fileName} — {firstFrame.Width}×{firstFrame.Height} — FROZEN"
                    : $"LOAD image — {fileName} — CALIBRATED — {loadedCalibration.MillimetresPerPixel:0.########} mm/px");
                StatusMessageText.Text = loadedCalibration is null
                    ? $"LOADED ORIGINAL • FROZEN — {fileName}"
                    : $"LOADED ORIGINAL • CALIBRATED — {fileName}";
            }
            else
            {
                // The placeholder stays visible until playback delivers frames through
                // `RenderLoadedVideoFrameAsync`.
                CameraPlaceholderPanel.IsVisible = true;
                CameraPlaceholderTitle.Text = "Loading saved video...";
                CameraPlaceholderDetails.Text = fileName;

                // The service calls back once per decoded frame and once if playback fails. Its
                // result gives both source and preview sizes, which are stored separately because
                // they can differ.
                LoadedMediaInfo info = await _loadedMediaService.StartVideoAsync(
                    filePath,
                    RenderLoadedVideoFrameAsync,
                    OnLoadedVideoPlaybackFailedAsync,
                    _windowLifetimeCancellation.Token);

                _loadedMediaWidth = info.SourceWidth;
                _loadedMediaHeight = info.SourceHeight;
                _loadedMediaPreviewWidth = info.PreviewWidth;
                _loadedMediaPreviewHeight = info.PreviewHeight;
                _loadedMediaFrameRate = info.FrameRate;
                _loadedMediaDuration = info.Duration;
                _loadedMediaPosition = TimeSpan.Zero;
                _loadedMediaPlaybackStopped = false;
                _loadedMediaPlaybackPaused = false;
                // A non-positive rate shows "source speed"; 29.97 shows "29.97 fps" and 25.0 shows
                // "25 fps".
                string fpsText = info.FrameRate > 0.0
                    ? $"{info.FrameRate:0.##} fps"
                    : "source speed";

                ShowLoadedMediaBanner("LOADED VIDEO • PLAYING", fileName, $"{info.SourceWidth}×{info.SourceHeight} • {fpsText} • loop • no audio");
                SetLoadedVideoControls(true);
                UpdateLoadedVideoTimeDisplay(TimeSpan.Zero, force: true);
                SetCaptureStatus($"LOAD video — {fileName} — {info.SourceWidth}×{info.SourceHeight} — PLAYING");
                StatusMessageText.Text = $"LOADED VIDEO • PLAYING — {fileName}";
            }

            // These calls are shared by both branches and put the freeze button, the camera state
            // and the camera controls into file mode.
            SetFreezeButtonState(true, false);
            SetCameraState(isVideo ? "FILE Video" : "FILE Image", "#8A63B8");
            SetCameraControls(false, false);
            SynchronizeInspectionWindow(isVideo ? "LOADED VIDEO" : "LOADED IMAGE");
        }
        catch (OperationCanceledException) when (_windowLifetimeCancellation.IsCancellationRequested)
        {
            // Application shutdown cancelled the operation.
        }
        catch (Exception exception)
        {
            // Reached for decode, probe, stop or playback-start failures that are not shutdown
            // cancellations.
            SetCaptureStatus($"LOAD failed: {exception.Message}");
            StatusMessageText.Text = "LOAD failed; the selected file could not be opened.";

            // If the original preview was already stopped when decoding failed,
            // restore the live preview so the microscope remains usable.
            if (previousCameraStopped)
            {
                // Loaded media is stopped and its state cleared before the camera restarts, so the
                // two sources are never active together; nothing is restarted during shutdown.
                await _loadedMediaService.StopAsync();
                ClearLoadedMediaState();

                if (!_windowLifetimeCancellation.IsCancellationRequested)
                    await StartSelectedCameraAsync(userInitiated: false);
            }
        }
        finally
        {
            // The LOAD button comes back only if no capture save started meanwhile.
            _loadedMediaOperationInProgress = false;
            CaptureLoadButton.IsEnabled = !_captureSaveInProgress;
            UpdateLoadedVideoControlState();
        }
    }

    /// <summary>
    /// REC toggles: a running recording is stopped regardless of the busy flags, and this path
    /// never touches the button's enabled state.
    /// </summary>
    private async void OnCaptureRecClicked(object? sender, RoutedEventArgs e)
    {
        if (_videoRecorder.IsRecording)
        {
            await StopVideoRecordingAsync("REC button");
            return;
        }

        if (_captureSaveInProgress || _videoStopInProgress)
        {
            SetCaptureStatus("Please wait for the current CAPTURE operation to finish.");
            return;
        }

        // Recording needs the live stream, so a frozen frame, including a loaded still, is refused
        // here.
        if (_isFrozen)
        {
            SetCaptureStatus("REC requires LIVE. Press LIVE, then start recording.");
            return;
        }

        if (!IsAnyCameraRunning)
        {
            SetCaptureStatus("REC requires a running camera. Press LIVE first.");
            return;
        }

        CaptureRecButton.IsEnabled = false;
        try
        {
            SetCaptureStatus("Preparing video recording...");

            // A single snapshot keeps the pixels, size and processing settings consistent with
            // each other. The AIP frame is used when present, otherwise the raw frame.
            var snapshot = TakePixelSnapshot();
            byte[] recordingSource = snapshot.AipFrame ?? snapshot.RawFrame;
            byte[] recordingFrame = recordingSource;

            // With no processing effect, the snapshot buffer is submitted as is. Otherwise a
            // separate output buffer is filled on the thread pool; the token only prevents the
            // task from starting after shutdown.
            if (HasImageProcessingEffect(snapshot.Mode, snapshot.GammaLevel))
            {
                recordingFrame = new byte[recordingSource.Length];
                ImageProcessingRegion region = GetImageProcessingRegion(
                    snapshot.Width,
                    snapshot.Height);

                await Task.Run(() =>
                    new ImageProcessingService().Process(
                        recordingSource,
                        recordingFrame,
                        snapshot.Width,
                        snapshot.Height,
                        snapshot.Mode,
                        snapshot.BinaryThreshold,
                        region,
                        snapshot.GammaLevel),
                    _windowLifetimeCancellation.Token);
            }

            // The name includes milliseconds, so two recordings started within the same second get
            // different files.
            string destinationDirectory = GetRecordingDirectory();
            string filePath = IOPath.Combine(
                destinationDirectory,
                $"SolveMex_{DateTimeOffset.Now:yyyyMMdd_HHmmss_fff}_REC.avi");

            // The recorder is sized from the snapshot, and the first frame submitted below has the
            // same dimensions.
            _videoRecorder.Start(filePath, snapshot.Width, snapshot.Height);

            // The first video frame uses the same overlay state as the
            // still-image export instead of receiving an empty overlay.
            _videoRecorder.TrySubmitFrame(
                recordingFrame,
                snapshot.Width,
                snapshot.Height,
                Volatile.Read(ref _recordingOverlaySnapshot));

            SetRecordingButtonState(true);
            StartRecordingUiTimer();

            SetCaptureStatus(
                $"REC 00:00:00 — {snapshot.Width}×{snapshot.Height} at 15 fps — " +
                "AVI, no audio");

            StatusMessageText.Text =
                $"REC started — video will be saved in {destinationDirectory}";
        }
        catch (OperationCanceledException) when (_windowLifetimeCancellation.IsCancellationRequested)
        {
            // Application shutdown cancelled the recorder start.
        }
        catch (Exception exception)
        {
            // Cleanup errors are swallowed so the message shown to the user is the original start
            // failure.
            try
            {
                await _videoRecorder.StopAsync();
            }
            catch
            {
                // Cleanup is best-effort because recorder start already failed.
            }

            SetRecordingButtonState(false);
            SetCaptureStatus($"REC could not start: {exception.Message}");
            StatusMessageText.Text = "REC failed to start; LIVE remains available.";
        }
        finally
        {
            // Re-enabled after both success and failure of a start attempt.
            CaptureRecButton.IsEnabled = true;
        }
    }
}
