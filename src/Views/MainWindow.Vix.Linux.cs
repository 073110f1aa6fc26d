/*
 * Saves and restores the main window's Linux case state. BuildLinuxVixState gathers view,
 * processing, measurement, calibration, stabilisation, comparison and hardware values into one
 * VixCaseState, writing many of them both as flat top-level properties and inside grouped
 * sub-objects. RestoreLinuxVixState reads the grouped values when SchemaVersion is 2 or more and
 * the flat ones otherwise, clamping or validating each value before applying it. It restores
 * calibration and measurements only when the current image size matches the saved one.
 * DecodeVixOriginalAsync and ActivateVixFrozenImageAsync turn saved PNG bytes into a frozen still.
 * In-progress measurement points move through _pendingMeasurementPoints, one list per tool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class MainWindow
{
    /// <summary>
    /// Builds the whole case snapshot. The ROI centre and PiP source are stored here as pixel
    /// coordinates by multiplying the window's fractions by the original size: a _viewRoiCenterX of
    /// 0.25 on a 1920-wide image gives X = 480. ImageProcessing keeps the same values as raw
    /// fractions.
    /// </summary>
    private VixCaseState BuildLinuxVixState(DateTimeOffset timestamp, CapturePixelSnapshot original)
    {
        // If the current view can't be read, the snapshot records an unzoomed view centred at
        // (0.5, 0.5).
        if (!TryCaptureImageView(out var digitalZoom, out var normalizedCenterX, out var normalizedCenterY))
        {
            digitalZoom = 1.0;
            normalizedCenterX = 0.5;
            normalizedCenterY = 0.5;
        }
        // The measurements and the draft are built once, so the flat and grouped properties refer
        // to the same arrays.
        var measurements = _measurements.Select(ToVixMeasurement).ToArray();
        var draft = BuildVixMeasurementDraft();
        var hardware = BuildLinuxVixHardwareState(timestamp, original, digitalZoom);
        // A blank return workspace is saved as "HOME", and the same value fills both Workspace and
        // WorkspaceState.ActiveWorkspace.
        var workspace = string.IsNullOrWhiteSpace(_vixReturnWorkspace) ? "HOME" : _vixReturnWorkspace;

        // Many values appear twice, flat and grouped, because RestoreLinuxVixState falls back to
        // the flat properties when the schema version is below 2.
        return new VixCaseState
        {
            SavedAt = timestamp,
            Software = LinuxVixSoftwareName,
            Workspace = workspace,
            OriginalPixelWidth = original.Width,
            OriginalPixelHeight = original.Height,
            ViewMode = _imageProcessingMode.ToString(),
            Gamma = _gammaLevel,
            BinaryThreshold = _binaryThreshold,
            ViewRoiSize = _viewRoiSize,
            ViewRoiCenter = new VixPoint
            {
                X = _viewRoiCenterX * original.Width,
                Y = _viewRoiCenterY * original.Height
            },
            OverlayMode = _calibrationOverlayMode.ToString(),
            TransformScale = _imageScale,
            TransformOffsetX = _imageOffsetX,
            TransformOffsetY = _imageOffsetY,
            MillimetresPerPixel = _millimetresPerPixel,
            CalibrationSourceKey = _calibrationMarker ?? string.Empty,
            MeasurementMode = _activeMeasurementTool.ToString(),
            MeasurementEditMode = _measurementEditMode,
            HistogramVisible = HasAnalysisKind(ViewAnalysisKind.Histogram),
            ColorAnalysisVisible = HasAnalysisKind(ViewAnalysisKind.Color),
            FocusCurveVisible = HasAnalysisKind(ViewAnalysisKind.Focus),
            PipVisible = _pipVisible,
            PipLocked = _pipLocked,
            PipMode = _pipMode.ToString(),
            PipMagnificationIndex = _pipMagnificationIndex,
            PipSourcePoint = new VixPoint
            {
                X = _pipSourceX * original.Width,
                Y = _pipSourceY * original.Height
            },
            Measurements = measurements,
            MeasurementDraft = draft,
            HardwareAndCapture = hardware,
            ImageProcessing = new VixImageState
            {
                Mode = _imageProcessingMode.ToString(),
                BinaryThreshold = _binaryThreshold,
                Gamma = _gammaLevel,
                DigitalZoom = digitalZoom,
                NormalizedCenterX = normalizedCenterX,
                NormalizedCenterY = normalizedCenterY,
                ActiveCategory = _imageMenuCategory.ToString(),
                RoiSize = _viewRoiSize,
                RoiCenterX = _viewRoiCenterX,
                RoiCenterY = _viewRoiCenterY,
                PipVisible = _pipVisible,
                PipLocked = _pipLocked,
                PipMode = _pipMode.ToString(),
                PipMagnificationIndex = _pipMagnificationIndex,
                PipSourceX = _pipSourceX,
                PipSourceY = _pipSourceY,
                AnalysisKind = _analysisKind.ToString(),
                HistogramRoi = BuildVixAnalysisRoiState(ViewAnalysisKind.Histogram),
                FocusRoi = BuildVixAnalysisRoiState(ViewAnalysisKind.Focus),
                ColorRoi = BuildVixAnalysisRoiState(ViewAnalysisKind.Color),
                FieldColumns = _fieldColumns,
                FieldRows = _fieldRows,
                LastQrText = _barcodeResult?.DisplayText,
                LastOcrText = _recognizedText
            },
            Measurement = new VixMeasurementState
            {
                ActiveTool = _activeMeasurementTool.ToString(),
                EditMode = _measurementEditMode,
                SelectedIndex = _selectedMeasurementIndex,
                Items = measurements,
                Draft = draft
            },
            Calibration = new VixCalibrationState
            {
                MillimetresPerPixel = _millimetresPerPixel,
                Marker = _calibrationMarker,
                ReferenceDiameterMillimetres = _calibrationReferenceDiameterMm,
                DecisionSource = _calibrationDecisionSource
            },
            Overlay = new VixOverlayState
            {
                Mode = _calibrationOverlayMode.ToString()
            },
            WorkspaceState = new VixWorkspaceState
            {
                ActiveWorkspace = workspace
            },
            AipProcessing = new VixAipState
            {
                StabilizeActive = _stabilizationActive,
                StabilizeGain = _stabilizationSettings.CorrectionGain,
                StabilizeRange = _stabilizationSettings.SearchRange,
                StabilizeLimitFraction = _stabilizationSettings.CorrectionLimitFraction,
                StabilizeResponse = _stabilizationSettings.Response,
                DenoiseActive = _denoiseActive,
                ShowDenoiseOriginal = _showDenoiseOriginal,
                DenoiseStrength = _denoiseSettings.Strength.ToString(),
                DenoiseHistoryFrames = _denoiseSettings.HistoryFrames,
                DenoiseMotionGuard = _denoiseSettings.MotionGuardEnabled
            },
            MultiProcessing = new VixMultiState
            {
                EdfAutomaticMode = _edfAutomaticMode,
                EdfPositionA = _edfPositionA,
                EdfPositionB = _edfPositionB,
                EdfFrameCount = _edfAutomaticFrameCount,
                CompareReferencePresent = HasCompareReference,
                CompareViewMode = _compareViewMode.ToString(),
                CompareReferenceOpacity = _compareReferenceOpacity,
                CompareReferenceOffsetX = _compareReferenceOffsetX,
                CompareReferenceOffsetY = _compareReferenceOffsetY,
                CompareLiveOnLeft = _compareLiveOnLeft
            },
            Aip = new VixFutureFeatureState { Implemented = true },
            Auto = new VixFutureFeatureState { Implemented = true },
            AutoMeasurement = new VixAutoMeasurementState
            {
                ParallelLineRoiFraction = _autoLineRoiFraction,
                TwoEdgeRoiFraction = _autoTwoEdgeRoiFraction,
                CircleRoiFraction = _autoCircleRoiFraction,
                TwoCircleRoiFraction = _autoTwoCircleRoiFraction,
                RectangleRoiFraction = _autoRectangleRoiFraction,
                ShapeRoiFraction = _autoShapeRoiFraction
            }
        };
    }

    /// <summary>
    /// Describes the capture source for the snapshot. Controller status wins over camera-derived
    /// values: the model comes from _lastControllerStatus and falls back to the camera's model, and
    /// the serial falls back to _serial.ControllerSerialNumber.
    /// </summary>
    private VixHardwareState BuildLinuxVixHardwareState(
        DateTimeOffset timestamp,
        CapturePixelSnapshot original,
        double digitalZoom)
    {
        var cameraSource = _selectedCameraSource;
        // The device id depends on the backend. USB UVC uses the device path. A Raspberry Pi
        // camera becomes "rpicam:" plus its index, so index 0 gives "rpicam:0". A missing source
        // or any other backend gives null.
        var cameraDeviceId = cameraSource?.Backend switch
        {
            CameraBackend.UsbUvc => cameraSource.UvcDevice?.DevicePath,
            CameraBackend.RaspberryPi => cameraSource.RpiDevice is { } rpiDevice
                ? $"rpicam:{rpiDevice.Index}"
                : null,
            _ => null
        };
        var microscopeModel = cameraSource?.Backend switch
        {
            CameraBackend.UsbUvc => cameraSource.UvcDevice?.DisplayName,
            CameraBackend.RaspberryPi => cameraSource.RpiDevice?.Model,
            _ => null
        };
        // CameraMode falls back to the text shown in CameraModeText when no resolution option is
        // selected. Focus and LED fields are null when there is no controller status.
        return new VixHardwareState
        {
            CapturedAt = timestamp,
            TimeZone = TimeZoneInfo.Local.Id,
            Software = LinuxVixSoftwareName,
            CameraName = cameraSource?.DisplayName,
            CameraDeviceId = cameraDeviceId,
            CameraMode = _selectedResolutionOption?.DisplayName ?? CameraModeText.Text,
            CameraBackend = cameraSource?.Backend.ToString(),
            PixelWidth = original.Width,
            PixelHeight = original.Height,
            MicroscopeModel = _lastControllerStatus?.Model ?? microscopeModel,
            MicroscopeSerial = _lastControllerStatus?.SerialNumber ?? _serial.ControllerSerialNumber,
            FocusPosition = _lastControllerStatus?.FocusPosition,
            LedLevel = _lastControllerStatus?.LedLevel,
            LedMaximum = _lastControllerStatus?.LedMaximum,
            LedMode = _lastControllerStatus?.LedMode?.ToString(),
            DigitalZoom = digitalZoom,
            MillimetresPerPixel = _millimetresPerPixel,
            ImageMode = _imageProcessingMode.ToString(),
            Gamma = _gammaLevel,
            BinaryThreshold = _binaryThreshold,
            OverlayMode = _calibrationOverlayMode.ToString(),
            MeasurementCount = _measurements.Count
        };
    }

    /// <summary>
    /// Records the in-progress points of every tool in two forms. ToolPoints holds every tool that
    /// has at least one point, keyed by its enum name. The named fields keep only the points each
    /// tool's field needs. RestoreVixMeasurementDraft reads both forms.
    /// </summary>
    private VixMeasurementDraft BuildVixMeasurementDraft()
    {
        // Keys are compared case-insensitively, so restored tool names still match if their casing
        // differs.
        var toolPoints = new Dictionary<string, IReadOnlyList<VixPoint>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (tool, points) in _pendingMeasurementPoints)
            if (points.Count > 0)
                toolPoints[tool.ToString()] = points.Select(ToVixPoint).ToArray();

        // The named fields take only leading points. An Angle with two points fills AngleFirst and
        // AngleVertex. With one point, AngleVertex is null.
        return new VixMeasurementDraft
        {
            ManualCalibrationStart = FirstDraftPoint(MeasurementTool.ManualCalibration),
            DistanceStart = FirstDraftPoint(MeasurementTool.Distance),
            AngleFirst = DraftPoint(MeasurementTool.Angle, 0),
            AngleVertex = DraftPoint(MeasurementTool.Angle, 1),
            CircleCentre = FirstDraftPoint(MeasurementTool.Circle),
            SquareCorner = FirstDraftPoint(MeasurementTool.Square),
            ThreePointCircleFirst = DraftPoint(MeasurementTool.ThreePointCircle, 0),
            ThreePointCircleSecond = DraftPoint(MeasurementTool.ThreePointCircle, 1),
            ArcStart = DraftPoint(MeasurementTool.Arc, 0),
            ArcMid = DraftPoint(MeasurementTool.Arc, 1),
            PolygonPoints = DraftPoints(MeasurementTool.Polygon),
            PolylinePoints = DraftPoints(MeasurementTool.Polyline),
            CurvePoints = DraftPoints(MeasurementTool.Curve),
            ToolPoints = toolPoints
        };
    }

    private VixPoint? FirstDraftPoint(MeasurementTool tool) => DraftPoint(tool, 0);

    /// <summary>
    /// Returns null when the index is outside the tool's list, so a stage not yet clicked is saved
    /// as null.
    /// </summary>
    private VixPoint? DraftPoint(MeasurementTool tool, int index)
    {
        var points = _pendingMeasurementPoints[tool];
        return index < 0 || index >= points.Count ? null : ToVixPoint(points[index]);
    }

    /// <summary>
    /// Copies every pending point of the tool; a tool with no points gives an empty array.
    /// </summary>
    private IReadOnlyList<VixPoint> DraftPoints(MeasurementTool tool) =>
        _pendingMeasurementPoints[tool].Select(ToVixPoint).ToArray();

    /// <summary>
    /// Decodes saved PNG bytes by writing them to a temporary file, because DecodeStillAsync takes
    /// a path. The GUID in "N" form gives each call its own file name. Both the write and the
    /// decode are cancelled through the window-lifetime token.
    /// </summary>
    private async Task<LoadedMediaFrame> DecodeVixOriginalAsync(byte[] png)
    {
        var temporaryFile = Path.Combine(Path.GetTempPath(), $"solvemex-vix-{Guid.NewGuid():N}.png");
        try
        {
            await File.WriteAllBytesAsync(temporaryFile, png, _windowLifetimeCancellation.Token);
            return await LoadedMediaService.DecodeStillAsync(
                temporaryFile,
                _windowLifetimeCancellation.Token);
        }
        finally
        {
            // Deletion errors are swallowed, so a failed cleanup neither hides the decoded frame
            // nor replaces an exception thrown by the decode.
            try
            {
                if (File.Exists(temporaryFile))
                    File.Delete(temporaryFile);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Shows a decoded original as a frozen still. An active recording is stopped first, then
    /// loaded-media playback, then every camera backend. AdvanceLoadedMediaGeneration runs only
    /// after all sources have stopped and before the loaded-media fields are rewritten.
    /// </summary>
    private async Task ActivateVixFrozenImageAsync(LoadedMediaFrame frame, string vixPath)
    {
        if (_videoRecorder.IsRecording)
            await StopVideoRecordingAsync("VIX LOAD requested", true);

        await _loadedMediaService.StopAsync();
        await StopAllCameraBackendsAsync(false);
        AdvanceLoadedMediaGeneration();

        // Marks the loaded media as a still image: not video, first frame already shown, zero
        // frame rate, duration and position, playback neither stopped nor paused.
        _loadedMediaActive = true;
        _loadedMediaIsVideo = false;
        _loadedMediaFirstFrameDisplayed = true;
        _loadedMediaPath = vixPath;
        _loadedMediaWidth = frame.Width;
        _loadedMediaHeight = frame.Height;
        _loadedMediaFrameRate = 0;
        _loadedMediaDuration = TimeSpan.Zero;
        _loadedMediaPosition = TimeSpan.Zero;
        _loadedMediaPlaybackStopped = false;
        _loadedMediaPlaybackPaused = false;
        _loadedMediaFirstVideoFrame = null;
        SetLoadedVideoControls(false);
        ResumeLiveDisplayState();

        // Clears the previous source's tool, calibration, measurements and undo snapshot, and
        // switches to Color mode before the new pixels are shown.
        SetMeasurementTool(MeasurementTool.None);
        ResetCalibrationForSourceChange(false);
        ClearMeasurements(false);
        ClearMeasurementUndoSnapshot();
        SetImageProcessingMode(ImageProcessingMode.Color);

        // The frame fields change together under _cameraFrameLock. The pixels are cloned so the
        // frozen buffer doesn't share its array with the decoded frame. The processed frame is
        // cleared, so nothing processed for the earlier source is kept.
        lock (_cameraFrameLock)
        {
            _frozenCameraFrame = (byte[])frame.Pixels.Clone();
            _frozenProcessedCameraFrame = null;
            _frozenFrameWidth = frame.Width;
            _frozenFrameHeight = frame.Height;
            _isFrozen = true;
            _frozenCaptureStoppedLiveStream = false;
        }

        InvalidateAnalysisSource(false);
        // After the pixels are written, the rendered size is recorded, the preview is redrawn, the
        // placeholder and watermark are hidden, the image is fitted to the viewport, and an
        // analysis refresh is requested.
        WriteCameraBitmapPixels(frame.Pixels, frame.Width, frame.Height, false, false);
        _lastRenderedFrameWidth = frame.Width;
        _lastRenderedFrameHeight = frame.Height;
        CameraPreviewImage.InvalidateVisual();
        CameraPlaceholderPanel.IsVisible = false;
        CameraPreviewWatermark.IsVisible = false;
        FitImageToViewport();
        RequestAnalysisRefresh(true);

        var fileName = Path.GetFileName(vixPath);
        // The banner tells the user that clicking the image or LIVE returns to the live view.
        ShowLoadedMediaBanner(
            "LOADED VIX ORIGINAL • FROZEN",
            fileName,
            $"{frame.Width}×{frame.Height} • click image or LIVE to return");
        SetFreezeButtonState(true, false);
        SetCameraState("FILE VIX", "#8A63B8");
        SetCameraControls(false, false);
        SetCaptureStatus($"VIX LOAD — {fileName} — {frame.Width}×{frame.Height} — FROZEN");
        SynchronizeInspectionWindow("LOADED VIX");
    }

    /// <summary>
    /// Applies a saved case to the window and returns whether the current image size matches the
    /// saved size. Calibration and measurements are applied only when the sizes match. View,
    /// processing, stabilisation, comparison and auto-geometry settings are applied in every case.
    /// Controls and overlays are refreshed at the end.
    /// </summary>
    private bool RestoreLinuxVixState(VixCaseState state, int savedWidth, int savedHeight)
    {
        var grouped = state.SchemaVersion >= 2;
        var sameImageSize = _imageSourceWidth == savedWidth && _imageSourceHeight == savedHeight;
        var imageState = state.ImageProcessing;
        var modeText = grouped && !string.IsNullOrWhiteSpace(imageState?.Mode)
            ? imageState.Mode
            : state.ViewMode;
        // If parsing fails, mode keeps the enum's default value, so an unknown or empty text still
        // selects a mode.
        Enum.TryParse<ImageProcessingMode>(modeText, true, out var mode);
        // The threshold is clamped to 0–255 before the byte cast, so a saved 300 becomes 255
        // rather than wrapping.
        var threshold = Math.Clamp(grouped ? imageState?.BinaryThreshold ?? state.BinaryThreshold : state.BinaryThreshold, (int)byte.MinValue, (int)byte.MaxValue);
        _binaryThreshold = (byte)threshold;
        BinaryThresholdSlider.Value = threshold;
        // Gamma is clamped to 0.35–3.0, so a saved 5 becomes 3.0. It is shown with two decimals,
        // such as "3.00".
        var gamma = Math.Clamp(grouped ? imageState?.Gamma ?? state.Gamma : state.Gamma, 0.35, 3.0);
        _gammaLevel = gamma;
        GammaSlider.Value = gamma;
        GammaValueText.Text = gamma.ToString("0.00");
        SetImageProcessingMode(mode);
        RestoreVixAipMultiState(state);
        RestoreVixAutoGeometryState(state.AutoMeasurement);

        var overlayText = grouped && !string.IsNullOrWhiteSpace(state.Overlay?.Mode)
            ? state.Overlay.Mode
            : state.OverlayMode;
        // An unparsable overlay text leaves the enum's default value.
        Enum.TryParse<CalibrationOverlayMode>(overlayText, true, out var overlayMode);
        _calibrationOverlayMode = overlayMode;
        if (sameImageSize)
        {
            var millimetresPerPixel = state.Calibration?.MillimetresPerPixel ?? state.MillimetresPerPixel;
            // Only a finite, positive scale is kept. Zero, negative, NaN or infinite values leave
            // the image uncalibrated (null).
            _millimetresPerPixel = millimetresPerPixel is { } mm && double.IsFinite(mm) && mm > 0
                ? mm
                : null;
            _calibrationMarker = state.Calibration?.Marker ?? NullIfWhiteSpace(state.CalibrationSourceKey);
            _calibrationReferenceDiameterMm = state.Calibration?.ReferenceDiameterMillimetres;
            // Without a saved decision source, a restored scale is labelled "RESTORED". No scale
            // leaves the source null.
            _calibrationDecisionSource = state.Calibration?.DecisionSource ??
                (_millimetresPerPixel is null ? null : "RESTORED");

            // Grouped items are used only when there is at least one. Otherwise the flat list is
            // used, or an empty one. Items that TryFromVixMeasurement rejects are dropped.
            var measurements = grouped && state.Measurement?.Items?.Count > 0
                ? state.Measurement.Items
                : state.Measurements ?? Array.Empty<VixMeasurement>();
            _measurements.Clear();
            foreach (var item in measurements)
                if (TryFromVixMeasurement(item, out var restored) && restored is not null)
                    _measurements.Add(restored);

            var draft = grouped
                ? state.Measurement?.Draft ?? state.MeasurementDraft ?? new VixMeasurementDraft()
                : state.MeasurementDraft ?? new VixMeasurementDraft();
            RestoreVixMeasurementDraft(draft);

            var toolText = grouped && !string.IsNullOrWhiteSpace(state.Measurement?.ActiveTool)
                ? state.Measurement.ActiveTool
                : state.MeasurementMode;
            var tool = ParseVixMeasurementTool(toolText);
            SetMeasurementTool(tool);
            var editMode = grouped ? state.Measurement?.EditMode == true : state.MeasurementEditMode;
            var selectedIndex = grouped ? state.Measurement?.SelectedIndex : null;
            // Edit mode is restored only when no tool is active and at least one measurement was
            // rebuilt. The saved selection is kept if it is in range; otherwise the first
            // measurement is chosen. A saved index of 5 with three measurements selects 0.
            // Flat-schema files never restore a selection.
            _measurementEditMode = editMode && tool == MeasurementTool.None && _measurements.Count > 0;
            _selectedMeasurementIndex = _measurementEditMode && selectedIndex is { } index &&
                                        index >= 0 && index < _measurements.Count
                ? index
                : _measurementEditMode
                    ? 0
                    : null;
            _selectedAnnotationIndex = null;
            _draggingMeasurementControlPointIndex = null;
            UpdateMeasurementOverlayHitTesting();
            SetToolButtonState(SelectMeasurementButton, _measurementEditMode);
            ClearMeasurementUndoSnapshot();
        }

        // Older files keep zoom in HardwareAndCapture and have no saved centre, so they restore
        // centred at 0.5. Non-finite values fall back to 1.0 and 0.5, and centres are clamped to
        // 0–1.
        var savedZoom = grouped
            ? state.ImageProcessing?.DigitalZoom ?? 1
            : state.HardwareAndCapture?.DigitalZoom ?? 1;
        var savedCenterX = grouped ? state.ImageProcessing?.NormalizedCenterX ?? 0.5 : 0.5;
        var savedCenterY = grouped ? state.ImageProcessing?.NormalizedCenterY ?? 0.5 : 0.5;
        RestoreImageView(
            double.IsFinite(savedZoom) ? savedZoom : 1.0,
            double.IsFinite(savedCenterX) ? Math.Clamp(savedCenterX, 0.0, 1.0) : 0.5,
            double.IsFinite(savedCenterY) ? Math.Clamp(savedCenterY, 0.0, 1.0) : 0.5);
        // RestoreImageFeatureState receives the saved dimensions whether or not they match the
        // current image.
        RestoreImageFeatureState(state, savedWidth, savedHeight);

        // Results are recalculated before the calibration overlay and measurements are redrawn, so
        // the redraw uses the restored scale.
        RecalculateMeasurementResults();
        UpdateCalibrationControls();
        RedrawCalibrationOverlay();
        UpdateFinishMeasurementButton();
        UpdateMeasurementActionButtons();
        RedrawMeasurements(true);
        UpdateMeasurementStatus(null);
        SynchronizeInspectionWindow("VIX RESTORED");
        return sameImageSize;
    }

    /// <summary>
    /// Rebuilds the pending point lists from a saved draft. Every list is cleared first, then
    /// ToolPoints entries are added, then the named fields are added through AddLegacyDraftPoints.
    /// </summary>
    private void RestoreVixMeasurementDraft(VixMeasurementDraft draft)
    {
        foreach (var points in _pendingMeasurementPoints.Values)
            points.Clear();

        if (draft.ToolPoints is not null)
        {
            foreach (var (toolText, points) in draft.ToolPoints)
            {
                // Entries that parse to None, or to a tool with no pending list, are skipped.
                // Points with non-finite coordinates are dropped.
                var tool = ParseVixMeasurementTool(toolText);
                if (tool != MeasurementTool.None &&
                    _pendingMeasurementPoints.TryGetValue(tool, out var target))
                {
                    target.AddRange(points.Where(IsFiniteVixPoint).Select(FromVixPoint));
                }
            }
        }

        AddLegacyDraftPoints(MeasurementTool.ManualCalibration, CompactVixPoints(draft.ManualCalibrationStart));
        AddLegacyDraftPoints(MeasurementTool.Distance, CompactVixPoints(draft.DistanceStart));
        AddLegacyDraftPoints(MeasurementTool.Angle, CompactVixPoints(draft.AngleFirst, draft.AngleVertex));
        AddLegacyDraftPoints(MeasurementTool.Circle, CompactVixPoints(draft.CircleCentre));
        AddLegacyDraftPoints(MeasurementTool.Square, CompactVixPoints(draft.SquareCorner));
        AddLegacyDraftPoints(MeasurementTool.ThreePointCircle, CompactVixPoints(draft.ThreePointCircleFirst, draft.ThreePointCircleSecond));
        AddLegacyDraftPoints(MeasurementTool.Arc, CompactVixPoints(draft.ArcStart, draft.ArcMid));
        AddLegacyDraftPoints(MeasurementTool.Polygon, draft.PolygonPoints);
        AddLegacyDraftPoints(MeasurementTool.Polyline, draft.PolylinePoints);
        AddLegacyDraftPoints(MeasurementTool.Curve, draft.CurvePoints);
    }
}
