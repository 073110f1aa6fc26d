/*
 * Captures window images into bitmaps, saves them as PNG files and keeps the reference state for
 * comparing a stored frame against the live image. A screen capture renders the main window, and
 * the inspection window when it is shown, into separate bitmaps. It then draws them onto one white
 * canvas sized to the union of their screen rectangles. Saving encodes to PNG in memory, may embed
 * calibration metadata and only then writes the file. The compare commands change the reference
 * frame, offsets, opacity and view mode under `_compareStateGate`, then stop or start the blink
 * timer, re-render and refresh the controls in that order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PelveNex.Services;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace PelveNex.Views;

public partial class MainWindow
{
    /// <summary>
    /// Builds the composite from the windows' screen positions. Example: main at (100,50) with
    /// 800×600 px and inspection at (950,50) with 400×300 px give bounds from (100,50) to
    /// (1350,650), so the canvas is 1250×600 with main drawn at (0,0) and inspection at (850,0).
    /// </summary>
    private CaptureFrame CreateScreenCapture()
    {
        var windows = new List<RenderedApplicationWindow>();

        // The finally block disposes every per-window bitmap, even when composition succeeds,
        // because their pixels have already been copied into `target` by then.
        try
        {
            windows.Add(RenderApplicationWindow(this));
            // Reads the field once so the visibility checks and the render all use the same window
            // instance.
            var inspectionWindow = _inspectionWindow;
            if (inspectionWindow is not null && inspectionWindow.IsVisible && inspectionWindow.IsLoaded)
            {
                windows.Add(RenderApplicationWindow(inspectionWindow));
            }

            // `windows` always holds at least the main window at this point, so `Min` and `Max`
            // never see an empty sequence.
            var minX = windows.Min(window => window.ScreenX);
            var minY = windows.Min(window => window.ScreenY);
            // Checked arithmetic makes an overflowing edge throw instead of wrapping into a
            // negative width or height.
            var maxX = windows.Max(window => checked(window.ScreenX + window.Bitmap.PixelSize.Width));
            var maxY = windows.Max(window => checked(window.ScreenY + window.Bitmap.PixelSize.Height));
            // `Math.Max(1, …)` keeps the canvas at least one pixel in each direction.
            var bounds = new PixelRect(minX, minY, Math.Max(1, checked(maxX - minX)), Math.Max(1, checked(maxY - minY)));
            // At 96 DPI one drawing unit is one pixel, so the destination rectangles below can use
            // pixel sizes and offsets directly.
            var target = new RenderTargetBitmap(new PixelSize(bounds.Width, bounds.Height), new Vector(96.0, 96.0));
            try
            {
                using (var context = target.CreateDrawingContext())
                {
                    // The white fill covers any gap between windows that no bitmap covers.
                    context.DrawRectangle(Brushes.White, null, new Rect(0, 0, bounds.Width, bounds.Height));
                    foreach (var window in windows)
                    {
                        // The source uses `Size`, which is in units of the bitmap's own DPI, while
                        // the destination uses `PixelSize`. Example: at scale 1.5 a 600 px bitmap
                        // has Size 400, and drawing it into a 600-unit destination copies it one
                        // pixel to one pixel.
                        var source = new Rect(0, 0, window.Bitmap.Size.Width, window.Bitmap.Size.Height);
                        var destination = new Rect(
                            window.ScreenX - bounds.X,
                            window.ScreenY - bounds.Y,
                            window.Bitmap.PixelSize.Width,
                            window.Bitmap.PixelSize.Height);
                        // Windows are drawn in list order, so the inspection window covers the
                        // main window wherever they overlap.
                        context.DrawImage(window.Bitmap, source, destination);
                    }
                }

                // The calibration factor is the image scale times the window's render scaling,
                // which is floored at 0.01. The metadata may be null, and the frame is still
                // returned in that case.
                return new CaptureFrame(
                    CaptureImageKind.Screen,
                    target,
                    bounds.Width,
                    bounds.Height,
                    CreateCaptureCalibrationMetadata(
                        CaptureImageKind.Screen,
                        bounds.Width,
                        bounds.Height,
                        _imageScale * Math.Max(0.01, RenderScaling)));
            }
            catch
            {
                // `target` is disposed only on failure. On success, ownership passes to the
                // returned `CaptureFrame`.
                target.Dispose();
                throw;
            }
        }
        finally
        {
            foreach (var window in windows)
            {
                window.Dispose();
            }
        }
    }

    /// <summary>
    /// Renders a window's client area at native pixel density. The pixel size is the client size
    /// times the render scale, rounded up. Example: 800.5 × 1.25 = 1000.625, which gives 1001 px.
    /// The bitmap DPI is 96 × scale so that layout still runs in device-independent units.
    /// </summary>
    private static RenderedApplicationWindow RenderApplicationWindow(Window window)
    {
        var renderScale = Math.Max(0.01, window.RenderScaling);
        var pixelWidth = Math.Max(1, (int)Math.Ceiling(window.ClientSize.Width * renderScale));
        var pixelHeight = Math.Max(1, (int)Math.Ceiling(window.ClientSize.Height * renderScale));
        var target = new RenderTargetBitmap(
            new PixelSize(pixelWidth, pixelHeight),
            new Vector(96.0 * renderScale, 96.0 * renderScale));

        try
        {
            target.Render(window);
            // `Position` is the window origin in screen pixels. The decoration margin is in
            // device-independent units, so it is multiplied by desktop scaling to find the client
            // origin. Example: a top margin of 30 at scale 1.5 adds 45 px.
            var desktopScale = Math.Max(0.01, window.DesktopScaling);
            var decorationMargin = window.WindowDecorationMargin;
            var screenX = checked(window.Position.X +
                (int)Math.Round(decorationMargin.Left * desktopScale));
            var screenY = checked(window.Position.Y +
                (int)Math.Round(decorationMargin.Top * desktopScale));
            // The returned object takes ownership of `target`. The catch below disposes it only if
            // rendering or positioning throws.
            return new RenderedApplicationWindow(target, screenX, screenY);
        }
        catch
        {
            target.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Expects `pixels` to be tightly packed BGRA rows of `width * 4` bytes, with at least `height`
    /// rows, in unpremultiplied alpha.
    /// </summary>
    private static WriteableBitmap CreateBitmapFromBgra(byte[] pixels, int width, int height)
    {
        var bitmap = new WriteableBitmap(
            new PixelSize(width, height),
            new Vector(96, 96),
            PixelFormat.Bgra8888,
            AlphaFormat.Unpremul);

        // The framebuffer lock is released when the method scope ends, before the caller receives
        // the bitmap.
        using var framebuffer = bitmap.Lock();
        var destinationRowBytes = checked(width * 4);

        // When the framebuffer stride equals the packed row size, the whole image is copied in a
        // single call.
        if (framebuffer.RowBytes == destinationRowBytes)
        {
            Marshal.Copy(pixels, 0, framebuffer.Address, checked(destinationRowBytes * height));
        }
        else
        {
            // Otherwise each row is copied separately. The source advances by the packed row size
            // and the destination by its stride. Example: width 3 gives 12-byte rows, so with
            // stride 16 the rows land at offsets 0, 16 and 32.
            var rowBytes = Math.Min(
                destinationRowBytes,
                framebuffer.RowBytes);

            for (var row = 0; row < height; row++)
            {
                Marshal.Copy(
                    pixels,
                    row * destinationRowBytes,
                    IntPtr.Add(
                        framebuffer.Address,
                        row * framebuffer.RowBytes),
                    rowBytes);
            }
        }

        return bitmap;
    }

    /// <summary>
    /// Returns the file the user picks, or null when no file is chosen. The dialog is limited to
    /// PNG output.
    /// </summary>
    private async Task<IStorageFile?> SelectCaptureFileAsync(
        string title,
        string suggestedFileName)
    {
        // The dialog starts in the default folder for captures when one is available.
        var suggestedStart = await GetDefaultStorageFolderAsync(
            CaptureStorageFolderName);

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedStartLocation = suggestedStart,
            SuggestedFileName = suggestedFileName,
            DefaultExtension = "png",
            FileTypeChoices =
            [
                new FilePickerFileType("PNG image")
                {
                    Patterns = ["*.png"]
                }
            ]
        });

        return file;
    }

    /// <summary>
    /// Encodes to memory first so that the calibration can be embedded into the finished PNG bytes
    /// before anything is written to the file.
    /// </summary>
    private static async Task SaveCaptureBitmapAsync(
        IStorageFile file,
        Bitmap bitmap,
        CaptureCalibrationMetadata? calibration)
    {
        using var encoded = new MemoryStream();
        bitmap.Save(encoded, PngBitmapEncoderOptions.Default);
        var bytes = encoded.ToArray();
        if (calibration is not null)
        {
            bytes = CaptureCalibrationMetadataService.Embed(
                bytes,
                calibration);
        }

        await using var stream = await file.OpenWriteAsync();
        // Truncating first means that overwriting a longer existing file leaves no old bytes after
        // the new PNG data.
        stream.SetLength(0);
        await stream.WriteAsync(bytes);
        await stream.FlushAsync();
    }

    private static async Task SaveCaptureBitmapToFolderAsync(
        IStorageFolder folder,
        string fileName,
        Bitmap bitmap,
        CaptureCalibrationMetadata? calibration)
    {
        // A null result from `CreateFileAsync` becomes an IOException that names the file. `using`
        // releases the created file when the save finishes.
        var created = await folder.CreateFileAsync(fileName);
        using var file = created ??
                        throw new IOException("Could not create " + fileName + ".");
        await SaveCaptureBitmapAsync(file, bitmap, calibration);
    }

    /// <summary>
    /// Returns null when the calibration would not apply to the saved pixels. Raw and photo
    /// captures must keep the source image's exact dimensions, while screen captures skip that
    /// check and pass their scale through `pixelsPerSourcePixel`.
    /// </summary>
    private CaptureCalibrationMetadata? CreateCaptureCalibrationMetadata(
        CaptureImageKind kind,
        int width,
        int height,
        double pixelsPerSourcePixel = 1.0)
    {
        if (kind is CaptureImageKind.Raw or CaptureImageKind.Photo &&
            (width != _imageSourceWidth || height != _imageSourceHeight))
        {
            return null;
        }

        // A missing value, for example when no calibration exists, means there is nothing to save,
        // so the method returns null.
        var millimetresPerPixel = CaptureCalibrationMetadataService.CalculateSavedMillimetresPerPixel(
            _millimetresPerPixel,
            pixelsPerSourcePixel);
        if (!millimetresPerPixel.HasValue)
        {
            return null;
        }

        // "FILE" and "CAPTURE" are the fallbacks used when no marker or decision source is set.
        return new CaptureCalibrationMetadata
        {
            CaptureKind = CaptureKindLabel(kind),
            PixelWidth = width,
            PixelHeight = height,
            MillimetresPerPixel = millimetresPerPixel.Value,
            CalibrationMarker = _calibrationMarker ?? "FILE",
            CalibrationReferenceDiameterMm = _calibrationReferenceDiameterMm,
            CalibrationDecisionSource = _calibrationDecisionSource ?? "CAPTURE",
            SavedAt = DateTimeOffset.Now
        };
    }

    /// <summary>
    /// Applies calibration read from a loaded image. Measurements are recalculated with the new
    /// mm/px before the controls, the overlay and the status text are refreshed.
    /// </summary>
    private void RestoreLoadedCaptureCalibration(CaptureCalibrationMetadata metadata)
    {
        _millimetresPerPixel = metadata.MillimetresPerPixel;
        _calibrationMarker = string.IsNullOrWhiteSpace(metadata.CalibrationMarker)
            ? "FILE"
            : metadata.CalibrationMarker;
        _calibrationReferenceDiameterMm = metadata.CalibrationReferenceDiameterMm;
        _calibrationDecisionSource =
            "CAPTURE " + metadata.CaptureKind;
        // The calibration overlay is switched off whenever calibration comes from a file.
        _calibrationOverlayMode = CalibrationOverlayMode.Off;
        RecalculateMeasurementResults();
        UpdateCalibrationControls();
        RedrawCalibrationOverlay();
        UpdateMeasurementStatus(
            "Loaded calibrated " + metadata.CaptureKind + " image • " + metadata.MillimetresPerPixel.ToString(
                "0.########", CultureInfo.CurrentCulture) + " mm/px.");
        SynchronizeInspectionWindow("LOADED IMAGE • CALIBRATED");
    }

    /// <summary>
    /// Builds the name from a fixed prefix, a timestamp down to milliseconds in yyyyMMdd_HHmmss_fff
    /// form, and the kind label, so captures taken in the same second get different names.
    /// </summary>
    private static string BuildCaptureFileName(
        DateTimeOffset timestamp,
        CaptureImageKind kind)
    {
        var kindLabel = CaptureKindLabel(kind);

        return $"SolveMex_{timestamp:yyyyMMdd_HHmmss_fff}_{kindLabel}.png";
    }

    /// <summary>
    /// Derives a sibling name from a chosen raw file name. Example: "scan_raw.png" with Photo gives
    /// "scan_PHOTO.png", because a trailing "_RAW" is matched without regard to case and its four
    /// characters are removed.
    /// </summary>
    private static string BuildCompanionCaptureFileName(
        string selectedRawFileName,
        CaptureImageKind kind)
    {
        var stem = Path.GetFileNameWithoutExtension(selectedRawFileName);
        if (stem.EndsWith("_RAW", StringComparison.OrdinalIgnoreCase))
        {
            stem = stem[..^4];
        }

        return stem + "_" + CaptureKindLabel(kind) + ".png";
    }

    /// <summary>
    /// Kinds without an explicit label fall back to their enum name in upper case.
    /// </summary>
    private static string CaptureKindLabel(CaptureImageKind kind) =>
        kind switch
        {
            CaptureImageKind.Raw => "RAW",
            CaptureImageKind.Photo => "PHOTO",
            CaptureImageKind.Screen => "SCREEN",
            _ => kind.ToString().ToUpperInvariant()
        };

    /// <summary>
    /// Shows the local path when the folder has one, and otherwise only the folder's name.
    /// </summary>
    private static string CaptureFolderLabel(IStorageFolder folder) =>
        folder.TryGetLocalPath() ?? folder.Name;

    /// <summary>
    /// Disables the capture buttons while a save runs. REC stays enabled during a save if the
    /// recorder is recording. LOAD also stays disabled while a loaded-media operation is running.
    /// </summary>
    private void SetCaptureSavingState(bool saving)
    {
        _captureSaveInProgress = saving;
        CaptureRawButton.IsEnabled = !saving;
        CapturePhotoButton.IsEnabled = !saving;
        CaptureScreenButton.IsEnabled = !saving;
        CaptureSaveAllButton.IsEnabled = !saving;
        CalibrationPatternButton.IsEnabled = !saving;
        CaptureRecButton.IsEnabled = !saving || _videoRecorder.IsRecording;
        CaptureLoadButton.IsEnabled = !saving && !_loadedMediaOperationInProgress;
    }

    private void SetCaptureStatus(string message)
    {
        CaptureStatusText.Text = message;
    }

    /// <summary>
    /// The reference exists only when a frame and positive dimensions are all set. All three are
    /// read under the same lock as the writers, so the check sees them as one state.
    /// </summary>
    private bool HasCompareReference
    {
        get
        {
            lock (_compareStateGate)
            {
                return _compareReferenceFrame is not null &&
                       _compareWidth > 0 &&
                       _compareHeight > 0;
            }
        }
    }

    /// <summary>
    /// True when a reference exists and any mode other than Live is selected.
    /// </summary>
    private bool IsComparePresentationActive
    {
        get
        {
            lock (_compareStateGate)
            {
                return _compareReferenceFrame is not null &&
                       _compareViewMode != ComparePresentationMode.Live;
            }
        }
    }

    /// <summary>
    /// Sets up two timers. Blink ticks every 500 ms, which matches the "every 0.5 second" status
    /// text, and alignment updates tick every 8 ms. Neither timer is started here.
    /// </summary>
    private void InitializeCompareTimer()
    {
        _compareBlinkTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _compareBlinkTimer.Tick += OnCompareBlinkTimerTick;
        _compareAlignmentUpdateTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(8)
        };
        _compareAlignmentUpdateTimer.Tick += OnCompareAlignmentUpdateTimerTick;
    }

    /// <summary>
    /// Cancels any pending alignment before disposing its token source. It also unhooks both timer
    /// handlers and nulls the fields, so a second call does nothing.
    /// </summary>
    private void DisposeCompare()
    {
        _compareAlignmentCancellation?.Cancel();
        _compareAlignmentCancellation?.Dispose();
        _compareAlignmentCancellation = null;

        if (_compareBlinkTimer is not null)
        {
            _compareBlinkTimer.Stop();
            _compareBlinkTimer.Tick -= OnCompareBlinkTimerTick;
            _compareBlinkTimer = null;
        }

        if (_compareAlignmentUpdateTimer is not null)
        {
            _compareAlignmentUpdateTimer.Stop();
            _compareAlignmentUpdateTimer.Tick -= OnCompareAlignmentUpdateTimerTick;
            _compareAlignmentUpdateTimer = null;
        }
    }

    /// <summary>
    /// Records the tracking request under the state gate. The cached live frame is cleared only
    /// when tracking is turned off and no reference exists.
    /// </summary>
    private void SetCompareLiveTracking(bool enabled)
    {
        bool releaseLiveFrame;
        lock (_compareStateGate)
        {
            _compareLiveTrackingRequested = enabled;
            releaseLiveFrame = !enabled && _compareReferenceFrame is null;
        }

        if (releaseLiveFrame)
        {
            lock (_compareLiveFrameGate)
            {
                _latestCompareLiveFrame = null;
                _latestCompareLiveWidth = 0;
                _latestCompareLiveHeight = 0;
                // Bumping the generation lets code that compares generations notice that the
                // cached frame has changed.
                Interlocked.Increment(ref _compareLiveFrameGeneration);
            }
        }

        // When tracking is enabled, the cache is filled right away from the displayed image, if a
        // copy succeeds. The two gates are taken one after the other and never nested here.
        if (enabled &&
            TryCopyDisplayedImageFrame(
                out var frame,
                out var width,
                out var height))
        {
            lock (_compareLiveFrameGate)
            {
                _latestCompareLiveFrame = frame;
                _latestCompareLiveWidth = width;
                _latestCompareLiveHeight = height;
                Interlocked.Increment(ref _compareLiveFrameGeneration);
            }
        }
    }

    /// <summary>
    /// Maps the numbered compare commands, 1 to 17, to actions. Any other number does nothing. The
    /// nudge options move the reference by one unit per call.
    /// </summary>
    private async Task HandleCompareOptionAsync(int option)
    {
        switch (option)
        {
            case 1:
                CaptureCompareReference();
                break;
            case 2:
                await LoadCompareReferenceAsync();
                break;
            case 3:
                SetCompareViewMode(ComparePresentationMode.Reference);
                break;
            case 4:
                SetCompareViewMode(ComparePresentationMode.Live);
                break;
            case 5:
                SetCompareViewMode(ComparePresentationMode.Split);
                break;
            case 6:
                SwapCompareSplitSides();
                break;
            case 7:
                SetCompareViewMode(ComparePresentationMode.Mix);
                break;
            case 8:
                SetCompareViewMode(ComparePresentationMode.Blink);
                break;
            case 9:
                await AutoAlignCompareAsync();
                break;
            case 10:
                ChangeCompareOpacity(-0.10);
                break;
            case 11:
                ChangeCompareOpacity(+0.10);
                break;
            case 12:
                NudgeCompareReference(-1, 0);
                break;
            case 13:
                NudgeCompareReference(+1, 0);
                break;
            case 14:
                NudgeCompareReference(0, -1);
                break;
            case 15:
                NudgeCompareReference(0, +1);
                break;
            case 16:
                ResetCompareAlignment();
                break;
            case 17:
                ClearCompareState(render: true);
                StatusMessageText.Text = "MULTI COMPARE: Reference and alignment cleared.";
                break;
        }
    }

    /// <summary>
    /// Needs a live or opened frame. The new reference always starts centred, at 50% opacity, in
    /// Split mode with Live on the left.
    /// </summary>
    private void CaptureCompareReference()
    {
        if (!TryCopyCompareLiveFrame(
                out var frame,
                out var width,
                out var height))
        {
            MultiFeatureStatusText.Text =
                "Start LIVE or open an image before CAPTURE REF.";
            return;
        }

        // The whole reset happens under one lock, so renders never see the new frame with stale
        // offsets or an old mode.
        lock (_compareStateGate)
        {
            _compareReferenceFrame = frame;
            _compareWidth = width;
            _compareHeight = height;
            _compareReferenceOffsetX = 0;
            _compareReferenceOffsetY = 0;
            _compareReferenceOpacity = 0.5;
            _compareLiveOnLeft = true;
            _compareViewMode = ComparePresentationMode.Split;
        }

        // Blink is stopped because the mode is now Split.
        StopCompareBlinkTimer();
        RenderCurrentCompareFrame();
        UpdateCompareControls();
        StatusMessageText.Text =
            "MULTI COMPARE: Reference captured · SPLIT Live left / Reference right.";
    }

    /// <summary>
    /// Reads the current frame first, since its dimensions are the ones a loaded reference must
    /// match.
    /// </summary>
    private async Task LoadCompareReferenceAsync()
    {
        if (!TryCopyCompareLiveFrame(
                out var currentFrame,
                out var currentWidth,
                out var currentHeight))
        {
            MultiFeatureStatusText.Text =
                "Start LIVE or open an image before LOAD REF.";
            return;
        }

        IReadOnlyList<IStorageFile> files;
        try
        {
            files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Load COMPARE Reference",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("Supported images")
                    {
                        Patterns =
                        [
                            "*.jpg",
                            "*.jpeg",
                            "*.png",
                            "*.bmp",
                            "*.tif",
                            "*.tiff"
                        ]
                    }
                ]
            });
        }
        catch (OperationCanceledException) when (_windowLifetimeCancellation.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            MultiFeatureStatusText.Text = "LOAD REF picker failed: " + exception.Message;
            return;
        }

        var file = files.FirstOrDefault();
        // The path is taken with `?.` before the null check, so an empty selection, which counts
        // as a cancel, never throws here.
        var filePath = file?.TryGetLocalPath();
        if (file is null)
        {
            MultiFeatureStatusText.Text = "LOAD REF cancelled.";
            return;
        }

        // Decoding needs a file system path, so storage items without a local path are rejected.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            MultiFeatureStatusText.Text = "LOAD REF requires a local image file.";
            return;
        }

        // After this point, the finally block refreshes the controls on every exit path, including
        // rejection and failure.
        SetCompareButtonsEnabled(false);
        MultiFeatureStatusText.Text = "Loading " + Path.GetFileName(filePath) + "...";

        try
        {
            var decoded = await LoadedMediaService.DecodeStillAsync(
                filePath,
                _windowLifetimeCancellation.Token);

            // Dimensions must match exactly. Example: a 1920×1080 reference against a 1280×720
            // live frame is rejected.
            if (decoded.Width != currentWidth ||
                decoded.Height != currentHeight)
            {
                MultiFeatureStatusText.Text =
                    "REF " + decoded.Width + "×" + decoded.Height +
                    " does not match LIVE " + currentWidth + "×" + currentHeight + ".";
                StatusMessageText.Text =
                    "MULTI COMPARE: Reference rejected because pixel dimensions differ.";
                return;
            }

            var reference = decoded.Pixels;
            ImageProcessingMode mode;
            byte threshold;
            double gamma;
            // Takes the processing settings as one snapshot under the camera lock, so the whole
            // reference is processed with one consistent set of values.
            lock (_cameraFrameLock)
            {
                mode = _imageProcessingMode;
                threshold = _binaryThreshold;
                gamma = _gammaLevel;
            }

            // Processing runs on the thread pool into a separate buffer. The reference is replaced
            // only after that processing completes without an exception.
            if (HasImageProcessingEffect(mode, gamma))
            {
                var processed = new byte[reference.Length];
                await Task.Run(() =>
                {
                    var processor = new ImageProcessingService();
                    processor.Process(
                        reference,
                        processed,
                        decoded.Width,
                        decoded.Height,
                        mode,
                        threshold,
                        GetImageProcessingRegion(decoded.Width, decoded.Height),
                        gamma,
                        ImageProcessingExecution.LivePreview);
                }, _windowLifetimeCancellation.Token);
                reference = processed;
            }

            // Applies the same reset as a captured reference: centred, 50% opacity, Split mode
            // with Live on the left.
            lock (_compareStateGate)
            {
                _compareReferenceFrame = reference;
                _compareWidth = decoded.Width;
                _compareHeight = decoded.Height;
                _compareReferenceOffsetX = 0;
                _compareReferenceOffsetY = 0;
                _compareReferenceOpacity = 0.5;
                _compareLiveOnLeft = true;
                _compareViewMode = ComparePresentationMode.Split;
            }

            StopCompareBlinkTimer();
            RenderCurrentCompareFrame();
            StatusMessageText.Text =
                "MULTI COMPARE: " + Path.GetFileName(filePath) + " loaded as Reference.";
        }
        catch (OperationCanceledException) when (_windowLifetimeCancellation.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            MultiFeatureStatusText.Text = "LOAD REF failed: " + exception.Message;
            StatusMessageText.Text = "MULTI COMPARE: Reference load failed.";
        }
        finally
        {
            UpdateCompareControls();
        }
    }

    /// <summary>
    /// Refuses to change the mode without a reference. Every change resets the blink phase so that
    /// blinking begins on the non-reference side.
    /// </summary>
    private void SetCompareViewMode(ComparePresentationMode mode)
    {
        if (!HasCompareReference)
        {
            MultiFeatureStatusText.Text = "CAPTURE REF or LOAD REF first.";
            return;
        }

        lock (_compareStateGate)
        {
            _compareViewMode = mode;
            _compareBlinkShowsReference = false;
        }

        // The blink timer runs only in Blink mode and is stopped for every other mode.
        if (mode == ComparePresentationMode.Blink)
        {
            StartCompareBlinkTimer();
        }
        else
        {
            StopCompareBlinkTimer();
        }

        // Any alignment drag in progress ends before the new mode is rendered.
        EndCompareAlignmentDrag();
        RenderCurrentCompareFrame();
        UpdateCompareControls();
        StatusMessageText.Text = mode switch
        {
            ComparePresentationMode.Reference => "MULTI COMPARE A: Reference",
            ComparePresentationMode.Live =>
                "MULTI COMPARE B: current AIP + IMAGE Live",
            ComparePresentationMode.Split =>
                _compareLiveOnLeft
                    ? "MULTI COMPARE SPLIT: Live left · Reference right"
                    : "MULTI COMPARE SPLIT: Reference left · Live right",
            ComparePresentationMode.Mix =>
                "MULTI COMPARE MIX: Reference opacity " +
                _compareReferenceOpacity.ToString("P0",
                    CultureInfo.CurrentCulture) +
                " · drag to align",
            _ => "MULTI COMPARE BLINK: alternating Reference and Live every 0.5 second"
        };
    }

    /// <summary>
    /// Toggles which side Live is on and always forces Split mode.
    /// </summary>
    private void SwapCompareSplitSides()
    {
        if (!HasCompareReference)
        {
            return;
        }

        lock (_compareStateGate)
        {
            _compareLiveOnLeft = !_compareLiveOnLeft;
            _compareViewMode = ComparePresentationMode.Split;
        }

        StopCompareBlinkTimer();
        RenderCurrentCompareFrame();
        UpdateCompareControls();
        StatusMessageText.Text = _compareLiveOnLeft
            ? "MULTI COMPARE SPLIT: Live left · Reference right"
            : "MULTI COMPARE SPLIT: Reference left · Live right";
    }

    /// <summary>
    /// Rounds to one decimal so that repeated steps do not drift. Example: 0.5 + 0.1 =
    /// 0.6000000000000001, which rounds to 0.6. The clamp keeps opacity between 0.1 and 0.9, so 0.9
    /// + 0.1 stays 0.9, and any change switches the view to Mix.
    /// </summary>
    private void ChangeCompareOpacity(double change)
    {
        if (!HasCompareReference)
        {
            return;
        }

        lock (_compareStateGate)
        {
            _compareReferenceOpacity = Math.Clamp(
                Math.Round((_compareReferenceOpacity + change) * 10.0) / 10.0,
                0.10,
                0.90);
            _compareViewMode = ComparePresentationMode.Mix;
        }

        StopCompareBlinkTimer();
        RenderCurrentCompareFrame();
        UpdateCompareControls();
    }

    /// <summary>
    /// Offsets add up without any bound, and nudging always switches the view to Mix.
    /// </summary>
    private void NudgeCompareReference(double x, double y)
    {
        if (!HasCompareReference)
        {
            return;
        }

        lock (_compareStateGate)
        {
            _compareReferenceOffsetX += x;
            _compareReferenceOffsetY += y;
            _compareViewMode = ComparePresentationMode.Mix;
        }

        StopCompareBlinkTimer();
        RenderCurrentCompareFrame();
        UpdateCompareControls();
    }

    /// <summary>
    /// Zeroes only the offsets and leaves the opacity as it is, then switches the view to Mix.
    /// </summary>
    private void ResetCompareAlignment()
    {
        if (!HasCompareReference)
        {
            return;
        }

        lock (_compareStateGate)
        {
            _compareReferenceOffsetX = 0;
            _compareReferenceOffsetY = 0;
            _compareViewMode = ComparePresentationMode.Mix;
        }

        StopCompareBlinkTimer();
        RenderCurrentCompareFrame();
        UpdateCompareControls();
        StatusMessageText.Text = "MULTI COMPARE: alignment reset to ΔX 0, ΔY 0.";
    }
}
