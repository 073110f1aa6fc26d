/*
 * Handles the image view mode and the measurement tools of the main window. A click is mapped to
 * an image-pixel point and added to the active tool's pending list, and a measurement item with
 * result text is built once enough points exist. Pointer moves are not drawn straight away: the
 * move handler stores only the latest point and kind, and a timer applies it. Press, release, tool
 * change and resize each first flush or discard that queued update, so stale moves never land on
 * new state. Shared state is _activeMeasurementTool, the per-tool _pendingMeasurementPoints lists,
 * _measurements, the preview point and the edit-mode selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class MainWindow
{
    /// <summary>
    /// Switches the displayed processing mode, highlights the matching button, writes the status
    /// text and re-renders content that is not live, such as a frozen frame or static fusion. The
    /// generation counter is incremented on every call, even when the same mode is chosen again.
    /// </summary>
    private void SetImageProcessingMode(ImageProcessingMode mode)
    {
        // Mode and generation are written together under _cameraFrameLock, so code that reads both
        // under the same lock always sees a matching pair.
        lock (_cameraFrameLock)
        {
            _imageProcessingMode = mode;
            _imageProcessingGeneration++;
        }

        SetToolButtonState(ColorModeButton, mode == ImageProcessingMode.Color);
        SetToolButtonState(RedModeButton, mode == ImageProcessingMode.Red);
        SetToolButtonState(GreenModeButton, mode == ImageProcessingMode.Green);
        SetToolButtonState(BlueModeButton, mode == ImageProcessingMode.Blue);
        SetToolButtonState(HsvModeButton, mode == ImageProcessingMode.Hsv);
        SetToolButtonState(LabModeButton, mode == ImageProcessingMode.Lab);
        SetToolButtonState(GrayModeButton, mode == ImageProcessingMode.Gray);
        SetToolButtonState(BinaryModeButton, mode == ImageProcessingMode.Binary);
        SetToolButtonState(AdaptiveBinaryModeButton, mode == ImageProcessingMode.AdaptiveBinary);
        SetToolButtonState(ClaheModeButton, mode == ImageProcessingMode.Clahe);
        SetToolButtonState(EdgeModeButton, mode == ImageProcessingMode.Edge);
        SetToolButtonState(SobelXModeButton, mode == ImageProcessingMode.SobelX);
        SetToolButtonState(SobelYModeButton, mode == ImageProcessingMode.SobelY);
        SetToolButtonState(CannyModeButton, mode == ImageProcessingMode.Canny);
        SetToolButtonState(SharpModeButton, mode == ImageProcessingMode.Sharp);
        SetToolButtonState(EmbossModeButton, mode == ImageProcessingMode.Emboss);
        SetToolButtonState(InvertModeButton, mode == ImageProcessingMode.Invert);
        // The gamma button does not follow the mode: it is lit while the gamma panel is open or
        // whenever gamma differs from 1.0 by at least 0.001.
        SetToolButtonState(
            GammaButton,
            GammaControlsPanel.IsVisible || Math.Abs(_gammaLevel - 1.0) >= 0.001);
        SetToolButtonState(JetModeButton, mode == ImageProcessingMode.Jet);
        SetToolButtonState(HotModeButton, mode == ImageProcessingMode.Hot);
        SetToolButtonState(TurboModeButton, mode == ImageProcessingMode.Turbo);
        ShowImageCategoryForMode(mode);

        // Binary mode shows its threshold, so a threshold of 128 gives "VIEW: BINARY · TH 128".
        // Other modes use the upper-cased enum name, so Clahe gives "VIEW: CLAHE". The ROI suffix
        // is appended in both cases.
        var modeText = mode == ImageProcessingMode.Binary
            ? $"VIEW: BINARY · TH {_binaryThreshold}"
            : "VIEW: " + mode.ToString().ToUpperInvariant();
        modeText += GetImageRoiStatusSuffix();

        ImageModeStatusText.Text = modeText;
        StatusMessageText.Text = modeText;
        // These calls run after the status update so a frozen still image and a static fusion view
        // pick up the new mode, not only live frames.
        RenderFrozenImageIfAvailable();
        RenderStaticFusionIfActive();
        SynchronizeInspectionWindow();
    }

    /// <summary>
    /// True when output would differ from plain color: any mode other than Color, or a gamma at
    /// least 0.001 from 1.0. A gamma of 1.0005 counts as no effect; 1.002 counts as an effect.
    /// </summary>
    private static bool HasImageProcessingEffect(ImageProcessingMode mode, double gammaLevel) =>
        mode != ImageProcessingMode.Color || Math.Abs(gammaLevel - 1.0) >= 0.001;

    /// <summary>
    /// Color, Red, Green, Blue, Gray, Binary and Invert are not in this set; every other mode
    /// listed here is classed as compute intensive.
    /// </summary>
    private static bool IsComputeIntensiveImageMode(ImageProcessingMode mode) =>
        mode is ImageProcessingMode.Hsv or ImageProcessingMode.Lab or
            ImageProcessingMode.AdaptiveBinary or ImageProcessingMode.Clahe or
            ImageProcessingMode.Edge or ImageProcessingMode.SobelX or
            ImageProcessingMode.SobelY or ImageProcessingMode.Canny or
            ImageProcessingMode.Sharp or ImageProcessingMode.Emboss or
            ImageProcessingMode.Jet or ImageProcessingMode.Hot or
            ImageProcessingMode.Turbo;

    /// <summary>
    /// Does nothing unless freeze is on and a frozen frame with positive width and height is
    /// stored.
    /// </summary>
    private void RenderFrozenImageIfAvailable()
    {
        if (!_isFrozen ||
            _frozenCameraFrame is null ||
            _frozenFrameWidth <= 0 ||
            _frozenFrameHeight <= 0)
        {
            return;
        }

        RequestStaticImageRender();
    }

    private void OnManualCalibrationClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        ToggleMeasurementTool(MeasurementTool.ManualCalibration);

    private void OnPointMeasureClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        ToggleMeasurementTool(MeasurementTool.Point);

    private void OnDistanceMeasureClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        ToggleMeasurementTool(MeasurementTool.Distance);

    private void OnAngleMeasureClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        ToggleMeasurementTool(MeasurementTool.Angle);

    /// <summary>
    /// Clicking the active tool's button again turns measuring off (None); clicking another tool's
    /// button switches to that tool.
    /// </summary>
    private void ToggleMeasurementTool(MeasurementTool tool)
    {
        SetMeasurementTool(_activeMeasurementTool == tool
            ? MeasurementTool.None
            : tool);
    }

    /// <summary>
    /// Tool changes go through here. A queued pointer update is discarded, not applied, because it
    /// belongs to the previous tool. Pending points are never cleared here, so leaving a tool and
    /// returning to it resumes its unfinished shape.
    /// </summary>
    private void SetMeasurementTool(MeasurementTool tool)
    {
        StopMeasurementPointerUpdates(applyPending: false);
        if (tool != MeasurementTool.None && _annotationInputMode != AnnotationInputMode.None)
        {
            SetAnnotationInputMode(AnnotationInputMode.None);
        }

        // Choosing None stays allowed while a loaded video plays, so tools can always be switched
        // off. The early return leaves the previous tool and its button states unchanged.
        if (_loadedMediaActive &&
            _loadedMediaIsVideo &&
            tool != MeasurementTool.None)
        {
            MeasurementStatusText.Text =
                "Video LOAD is for playback. Return to LIVE or load a still image before measuring.";
            StatusMessageText.Text = "Measurement is disabled while a loaded video is playing.";
            return;
        }

        // Leave edit mode before changing the active creation tool.
        ExitMeasurementEditMode(false);

        // The preview point and the finish-undo candidate belong to the previous tool, so they are
        // kept only when the same tool is selected again.
        if (_activeMeasurementTool != tool)
        {
            _measurementPreviewPoint = null;
            _lastFinishUndoCandidate = null;
        }

        _activeMeasurementTool = tool;
        UpdateMeasurementOverlayHitTesting();
        // Cursor precedence: the pan cursor while panning, no cursor when no tool is active, and
        // the measurement cursor otherwise.
        MeasurementOverlay.Cursor =
            _isImagePanning
                ? _imagePanCursor
                : tool == MeasurementTool.None ? null : _measurementCursor;
        SetToolButtonState(ManualCalibrationButton, tool == MeasurementTool.ManualCalibration);
        SetToolButtonState(PointMeasureButton, tool == MeasurementTool.Point);
        SetToolButtonState(DistanceMeasureButton, tool == MeasurementTool.Distance);
        SetToolButtonState(AngleMeasureButton, tool == MeasurementTool.Angle);
        SetToolButtonState(CircleMeasureButton, tool == MeasurementTool.Circle);
        SetToolButtonState(SquareMeasureButton, tool == MeasurementTool.Square);
        SetToolButtonState(ThreePointCircleMeasureButton, tool == MeasurementTool.ThreePointCircle);
        SetToolButtonState(ArcMeasureButton, tool == MeasurementTool.Arc);
        SetToolButtonState(PolygonMeasureButton, tool == MeasurementTool.Polygon);
        SetToolButtonState(PolylineMeasureButton, tool == MeasurementTool.Polyline);
        SetToolButtonState(CurveMeasureButton, tool == MeasurementTool.Curve);
        // SEL is shown inactive because edit mode was left above.
        SetToolButtonState(SelectMeasurementButton, false);
        UpdateFinishMeasurementButton();
        UpdateMeasurementActionButtons();
        UpdateMeasurementStatus();
        RedrawMeasurements();
    }

    /// <summary>
    /// Active buttons get the amber fill and border, inactive ones the neutral pair; the text
    /// colour is the same in both states.
    /// </summary>
    private static void SetToolButtonState(Button button, bool active)
    {
        button.Background = Brush.Parse(active ? "#E7A84B" : "#F8F9F9");
        button.BorderBrush = Brush.Parse(active ? "#C47C24" : "#CBD2D7");
        button.Foreground = Brush.Parse("#1E2B36");
    }

    /// <summary>
    /// The snapshot is taken before clearing so "clear all" can be undone. preserveUndo: true stops
    /// ClearMeasurements from discarding that snapshot.
    /// </summary>
    private void OnClearMeasurementsClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        CaptureMeasurementUndoSnapshot();
        ClearMeasurements(preserveUndo: true);
        UpdateMeasurementStatus("All measurements cleared.");
    }

    /// <summary>
    /// Clears completed measurements, screen annotations and every tool's pending points. The
    /// active tool and calibration are left unchanged. The undo snapshot is dropped unless
    /// preserveUndo is true.
    /// </summary>
    private void ClearMeasurements(bool preserveUndo = false)
    {
        StopMeasurementPointerUpdates(applyPending: false);

        if (!preserveUndo)
        {
            ClearMeasurementUndoSnapshot();
        }

        _measurements.Clear();
        _screenAnnotations.Clear();
        _selectedAnnotationIndex = null;
        SetAnnotationInputMode(AnnotationInputMode.None);
        ExitMeasurementEditMode(false);
        _measurementPreviewPoint = null;
        _lastFinishUndoCandidate = null;

        // The lists are emptied in place rather than removed, because CommitMeasurementPointAsync
        // indexes the dictionary directly by the active tool.
        foreach (var pending in _pendingMeasurementPoints.Values)
        {
            pending.Clear();
        }

        UpdateFinishMeasurementButton();
        UpdateMeasurementActionButtons();
        RedrawMeasurements();
    }

    /// <summary>
    /// Used when the camera source or resolution changes, since stored pixel geometry refers to the
    /// old frame. It always drops the undo snapshot and the auto-geometry session. It resets
    /// calibration unless preserveCalibration is set; in that case only a pending auto-calibration
    /// review is cancelled. RedrawMeasurements also refreshes the action buttons.
    /// </summary>
    private void ResetMeasurementsForSourceChange(bool preserveCalibration = false)
    {
        StopMeasurementPointerUpdates(applyPending: false);
        ClearAutoGeometrySession(false);

        if (!preserveCalibration)
        {
            ResetCalibrationForSourceChange();
        }
        else
        {
            CancelAutoCalibrationReview();
        }

        _measurements.Clear();
        _screenAnnotations.Clear();
        _selectedAnnotationIndex = null;
        SetAnnotationInputMode(AnnotationInputMode.None);
        ExitMeasurementEditMode(false);
        ClearMeasurementUndoSnapshot();
        _measurementPreviewPoint = null;
        _lastFinishUndoCandidate = null;

        foreach (var pending in _pendingMeasurementPoints.Values)
        {
            pending.Clear();
        }

        UpdateFinishMeasurementButton();
        RedrawMeasurements();
        UpdateMeasurementStatus(
            "Measurements cleared because the camera source or resolution changed.");
    }

    /// <summary>
    /// Checks run in priority order: edit-mode drag, right-click finish for open shapes,
    /// left-button filtering, image mapping, text/DRAW annotations, long press, and finally adding
    /// a point for the active tool.
    /// </summary>
    private async void OnMeasurementPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Flushing here makes a queued preview or edit drag land before the press is handled, so
        // the press sees current state.
        StopMeasurementPointerUpdates(applyPending: true);
        var point = e.GetCurrentPoint(MeasurementOverlay).Properties;
        if (_measurementEditMode)
        {
            if (point.IsLeftButtonPressed)
            {
                // The SELECTED control point is the only active annotation/measurement.
                // Drag it even if its labels or a parallel item overlap below.
                if (_selectedAnnotationIndex is not null)
                {
                    BeginSelectedAnnotationEdit(e);
                }
                else
                {
                    BeginMeasurementEdit(e);
                }
            }
            return;
        }

        // Only Polygon, Polyline and Curve react to the right button; for other tools the right
        // button falls through to the left-button check and is ignored.
        if (point.IsRightButtonPressed &&
            (_activeMeasurementTool is MeasurementTool.Polygon or
                MeasurementTool.Polyline or MeasurementTool.Curve))
        {
            FinishOrUndoCurrentOpenMeasurement();
            e.Handled = true;
            return;
        }

        if (!point.IsLeftButtonPressed)
        {
            return;
        }

        var displayPoint = e.GetPosition(MeasurementOverlay);
        // A press outside the visible image maps to no image point, so nothing is added.
        if (!TryDisplayToImage(displayPoint, out var imagePoint))
        {
            UpdateMeasurementStatus("Move the pointer inside the visible image.");
            return;
        }

        // Text has priority because its selectable background would otherwise make
        // movement/edit handles difficult to reach on an overlapping DRAW graphic.
        if (BeginAnnotationPointer(e, displayPoint, imagePoint))
        {
            e.Handled = true;
            return;
        }

        if (TryBeginMeasurementLongPress(e, displayPoint, imagePoint))
        {
            e.Handled = true;
            return;
        }

        if (_activeMeasurementTool == MeasurementTool.None)
        {
            return;
        }

        await CommitMeasurementPointAsync(imagePoint);
        e.Handled = true;
    }

    /// <summary>
    /// Adds a point to the active tool's pending list and then either completes manual calibration,
    /// completes a fixed-count shape, or waits for more points. Polygon, Polyline and Curve map to
    /// int.MaxValue, so they never complete here; they finish via FINISH or a right click.
    /// </summary>
    private async System.Threading.Tasks.Task CommitMeasurementPointAsync(ImageCoordinate imagePoint)
    {
        // The dictionary indexer throws if the active tool has no entry, so an entry must exist
        // for every tool that can reach this method.
        var pendingPoints = _pendingMeasurementPoints[_activeMeasurementTool];
        _lastFinishUndoCandidate = null;
        pendingPoints.Add(imagePoint);
        _measurementPreviewPoint = null;

        if (_activeMeasurementTool == MeasurementTool.ManualCalibration)
        {
            // After the first click the count is 1, so the method shows a prompt and waits for the
            // second endpoint.
            if (pendingPoints.Count < 2)
            {
                UpdateMeasurementStatus(
                    "MAN CAL: first endpoint saved; click the second endpoint.");
                RedrawMeasurements();
                return;
            }

            var pixelLength = Distance(pendingPoints[0], pendingPoints[1]);
            // A second endpoint closer than 1 px, or a non-finite length, is removed. The first
            // endpoint is kept, so only the second has to be picked again.
            if (!double.IsFinite(pixelLength) || pixelLength < 1.0)
            {
                pendingPoints.RemoveAt(pendingPoints.Count - 1);
                _measurementPreviewPoint = null;
                UpdateMeasurementStatus(
                    "MAN CAL: choose a second endpoint farther from the first.");
                RedrawMeasurements();
                return;
            }

            // A visible marker pair makes the reference length unambiguous before data entry.
            RedrawMeasurements();
            // The dialog is awaited, and the pending points are cleared whatever it returns. A
            // cancelled calibration therefore restarts from the first endpoint.
            var millimetres = await AskForManualCalibrationMillimetresAsync(pixelLength);
            pendingPoints.Clear();
            _measurementPreviewPoint = null;
            if (millimetres is null)
            {
                UpdateMeasurementStatus(
                    "MAN CAL cancelled; the previous calibration was not changed.");
                RedrawMeasurements();
                return;
            }

            // On success the tool is switched off, so each manual calibration takes exactly one
            // pair of clicks.
            ApplyManualCalibration(pixelLength, millimetres.Value);
            SetMeasurementTool(MeasurementTool.None);
            RedrawMeasurements();
            return;
        }

        // For example, Angle needs 3 points: after the third click the count is 3 ≥ 3 and the
        // measurement is created.
        var requiredPoints = _activeMeasurementTool switch
        {
            MeasurementTool.Point => 1,
            MeasurementTool.Distance => 2,
            MeasurementTool.Angle => 3,
            MeasurementTool.Circle => 2,
            MeasurementTool.Square => 2,
            MeasurementTool.ThreePointCircle => 3,
            MeasurementTool.Arc => 3,
            _ => int.MaxValue
        };

        if (pendingPoints.Count >= requiredPoints)
        {
            // Three points on one line define no circle, so only the third point is removed and
            // the first two are kept.
            if (_activeMeasurementTool is MeasurementTool.ThreePointCircle or MeasurementTool.Arc &&
                !TryCircleThroughThreePoints(pendingPoints[0], pendingPoints[1], pendingPoints[2], out _, out _))
            {
                pendingPoints.RemoveAt(pendingPoints.Count - 1);
                _measurementPreviewPoint = null;
                UpdateMeasurementStatus(
                    GetMeasurementToolName(_activeMeasurementTool) +
                    ": points must not be on one straight line; choose the third point again.");
                RedrawMeasurements();
                return;
            }

            // The snapshot is taken before the item is added, so undo returns to the list without
            // it.
            CaptureMeasurementUndoSnapshot();
            // CreateMeasurementItem copies the points with ToArray, so clearing pendingPoints next
            // does not alter the stored measurement.
            var measurement = CreateMeasurementItem(_activeMeasurementTool, pendingPoints);
            _measurements.Add(measurement);
            pendingPoints.Clear();
            _measurementPreviewPoint = null;

            UpdateMeasurementStatus(measurement.ResultText);
        }
        else
        {
            UpdateMeasurementStatus();
        }

        UpdateFinishMeasurementButton();
        RedrawMeasurements();
    }

    /// <summary>
    /// Ends a DRAW stroke, an annotation drag or a pending long press on release. A queued
    /// control-point move is applied first; the capture loss that follows the release ends the drag.
    /// </summary>
    private async void OnMeasurementPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        StopMeasurementPointerUpdates(applyPending: true);
        if (!CompleteAnnotationPointer(e))
            await CompleteMeasurementLongPressAsync(e);
    }

    /// <summary>
    /// Annotation drags and long presses consume moves first, then edit-mode control-point drags.
    /// Preview updates are queued only while a tool is active. profileStarted marks the event time
    /// for the pointer-to-scene latency metric.
    /// </summary>
    private void OnMeasurementPointerMoved(object? sender, PointerEventArgs e)
    {
        var profileStarted = PerformanceProfiler.StartTimestamp();
        PerformanceProfiler.Increment("measurement.pointer_move_events");
        if (UpdateAnnotationPointer(e) || UpdateMeasurementLongPress(e))
        {
            return;
        }

        if (_measurementEditMode && _draggingMeasurementControlPointIndex is not null)
        {
            UpdateMeasurementEditDrag(e, profileStarted);
            return;
        }

        if (_activeMeasurementTool == MeasurementTool.None)
        {
            return;
        }

        var displayPoint = e.GetPosition(MeasurementOverlay);
        if (TryDisplayToImage(displayPoint, out var imagePoint))
        {
            QueueMeasurementPointerUpdate(MeasurementPointerUpdateKind.Preview, imagePoint, profileStarted);
        }
    }

    /// <summary>
    /// Runs from the update queue, not directly from the move event. Distance with one pending
    /// point at (12.34, 56.78) shows "… · next point 2 · X 12.3, Y 56.8 px". A preview point is
    /// drawn only after the first point exists, and never for Point, which completes on one click.
    /// </summary>
    private void ApplyMeasurementPreviewPoint(ImageCoordinate imagePoint)
    {
        if (_measurementEditMode || _activeMeasurementTool == MeasurementTool.None)
        {
            return;
        }

        var pendingPoints = _pendingMeasurementPoints[_activeMeasurementTool].Count;
        var toolName = GetMeasurementToolName(_activeMeasurementTool);
        MeasurementStatusText.Text =
            $"{toolName} · next point {pendingPoints + 1} · " +
            $"X {imagePoint.X:0.0}, Y {imagePoint.Y:0.0} px";

        if (pendingPoints > 0 && _activeMeasurementTool != MeasurementTool.Point)
        {
            _measurementPreviewPoint = imagePoint;
            RedrawMeasurementTransient();
        }
    }

    /// <summary>
    /// Only the latest point, timestamp and kind are kept; an unapplied earlier update is
    /// overwritten and counted as coalesced. A zero timestamp is replaced by the current time. The
    /// timer starts only if it is not already running.
    /// </summary>
    private void QueueMeasurementPointerUpdate(
        MeasurementPointerUpdateKind kind,
        ImageCoordinate imagePoint,
        long pointerEventAt = 0L)
    {
        PerformanceProfiler.Increment("measurement.pointer_updates_queued");
        if (_pendingMeasurementPointerUpdate != MeasurementPointerUpdateKind.None)
        {
            PerformanceProfiler.Increment("measurement.pointer_coalesced");
        }

        _latestMeasurementPointerPoint = imagePoint;
        _latestMeasurementPointerAt = pointerEventAt > 0L
            ? pointerEventAt
            : PerformanceProfiler.StartTimestamp();
        _pendingMeasurementPointerUpdate = kind;
        if (!_measurementPointerTimer.IsEnabled)
        {
            _measurementPointerTimer.Start();
        }
    }

    /// <summary>
    /// The timer stops itself on the first tick with nothing pending, so it idles once the pointer
    /// stops moving.
    /// </summary>
    private void OnMeasurementPointerTimerTick(object? sender, EventArgs e)
    {
        if (_pendingMeasurementPointerUpdate == MeasurementPointerUpdateKind.None)
        {
            _measurementPointerTimer.Stop();
            return;
        }

        ApplyPendingMeasurementPointerUpdate();
    }

    /// <summary>
    /// applyPending true applies the latest queued update at once; false discards it. In both cases
    /// the timer stops until the next queue call restarts it.
    /// </summary>
    private void StopMeasurementPointerUpdates(bool applyPending)
    {
        _measurementPointerTimer.Stop();
        if (applyPending)
        {
            ApplyPendingMeasurementPointerUpdate();
            return;
        }

        _pendingMeasurementPointerUpdate = MeasurementPointerUpdateKind.None;
        _latestMeasurementPointerAt = 0L;
    }

    /// <summary>
    /// The queued state is cleared before applying, so an update queued while applying is not wiped
    /// afterwards. The finally block records the metrics even if applying throws.
    /// </summary>
    private void ApplyPendingMeasurementPointerUpdate()
    {
        var kind = _pendingMeasurementPointerUpdate;
        if (kind == MeasurementPointerUpdateKind.None)
        {
            return;
        }

        var imagePoint = _latestMeasurementPointerPoint;
        var pointerEventAt = _latestMeasurementPointerAt;
        var profileStarted = PerformanceProfiler.StartTimestamp();
        _pendingMeasurementPointerUpdate = MeasurementPointerUpdateKind.None;
        _latestMeasurementPointerAt = 0L;
        try
        {
            if (kind == MeasurementPointerUpdateKind.Edit)
            {
                ApplyMeasurementEditDrag(imagePoint);
            }
            else
            {
                ApplyMeasurementPreviewPoint(imagePoint);
            }
        }
        finally
        {
            PerformanceProfiler.RecordDuration("measurement.update_ms", profileStarted);
            // Measured from the original pointer event, so this includes time spent waiting in the
            // queue as well as the apply itself.
            PerformanceProfiler.RecordDuration(
                "measurement.pointer_to_scene_ms",
                pointerEventAt);
            PerformanceProfiler.Increment("measurement.updates_applied");
        }
    }

    /// <summary>
    /// A queued update is discarded rather than applied, then the measurements and calibration
    /// overlay are redrawn for the new overlay size.
    /// </summary>
    private void OnMeasurementOverlaySizeChanged(object? sender, SizeChangedEventArgs e)
    {
        StopMeasurementPointerUpdates(applyPending: false);
        RedrawMeasurements();
        RedrawCalibrationOverlay();
    }

    /// <summary>
    /// Builds the result text from the points and stores the tool, a point copy and the text.
    /// Callers must pass at least the tool's point count, because the points are indexed directly.
    /// If the three-point circle or arc geometry fails, the guard falls through and the text is
    /// empty. Arc length is the radius times the absolute sweep.
    /// </summary>
    private MeasurementItem CreateMeasurementItem(MeasurementTool tool, IReadOnlyList<ImageCoordinate> sourcePoints)
    {
        // Every measurement is stored in image pixels.  Applying the current calibration
        // at drawing/export time keeps the raw geometry correct if calibration changes.
        var points = sourcePoints.ToArray();

        var text = tool switch
        {
            MeasurementTool.Point => "POINT: " + FormatMeasuredPoint(points[0].X, points[0].Y),
            MeasurementTool.Distance => "DISTANCE: " + FormatMeasuredLength(Distance(points[0], points[1])),
            MeasurementTool.Angle => $"ANGLE: {AngleDegrees(points[0], points[1], points[2]):0.00}°",
            MeasurementTool.Circle => FormatCircleResult("CIRC", Distance(points[0], points[1])),
            MeasurementTool.Square => FormatSquareResult(points[0], points[1]),
            MeasurementTool.ThreePointCircle when TryCircleThroughThreePoints(points[0], points[1], points[2], out _, out var circleRadius) =>
                FormatCircleResult("3P CIRC", circleRadius),
            MeasurementTool.Arc when TryGetArcGeometry(points[0], points[1], points[2], out _, out var arcRadius, out _, out var arcSweep) =>
                "ARC: L " + FormatMeasuredLength(arcRadius * Math.Abs(arcSweep)),
            MeasurementTool.Polygon =>
                $"POLY: A {FormatMeasuredArea(PolygonArea(points))} · " +
                $"P {FormatMeasuredLength(PathLength(points, true))}",
            MeasurementTool.Polyline =>
                "POLYLINE: L " + FormatMeasuredLength(PathLength(points, false)),
            MeasurementTool.Curve =>
                "CURVE: L " + FormatMeasuredLength(SmoothCurveLength(points)),
            _ => string.Empty
        };

        return new MeasurementItem(tool, points, text);
    }

    /// <summary>
    /// Euclidean distance in image pixels; for example (0,0) to (3,4) gives 5.
    /// </summary>
    private static double Distance(ImageCoordinate a, ImageCoordinate b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>
    /// Angle at vertex between the rays to a and c, from 0 to 180 degrees. For a=(1,0),
    /// vertex=(0,0) and c=(0,1), the cosine is 0 and the result is 90°. A zero-length arm returns
    /// 0.
    /// </summary>
    private static double AngleDegrees(
        ImageCoordinate a,
        ImageCoordinate vertex,
        ImageCoordinate c)
    {
        var v1x = a.X - vertex.X;
        var v1y = a.Y - vertex.Y;
        var v2x = c.X - vertex.X;
        var v2y = c.Y - vertex.Y;
        var denominator = Math.Sqrt((v1x * v1x) + (v1y * v1y)) *
                          Math.Sqrt((v2x * v2x) + (v2y * v2y));

        if (denominator <= double.Epsilon)
        {
            return 0;
        }

        // Clamping keeps rounding error from pushing the cosine just past ±1, which would make
        // Acos return NaN.
        var cosine = Math.Clamp(((v1x * v2x) + (v1y * v2y)) / denominator, -1.0, 1.0);
        return Math.Acos(cosine) * 180.0 / Math.PI;
    }

    /// <summary>
    /// Handles three cases: a completed result with the unit summary, no active tool (edit-mode
    /// selection text or an idle prompt), and the active tool's progress.
    /// </summary>
    private void UpdateMeasurementStatus(string? completedResult = null)
    {
        if (!string.IsNullOrWhiteSpace(completedResult))
        {
            MeasurementStatusText.Text = completedResult + " · Units: " + GetMeasurementUnitSummary();
            StatusMessageText.Text = completedResult;
            SynchronizeInspectionWindow();
            return;
        }

        if (_activeMeasurementTool == MeasurementTool.None)
        {
            if (_measurementEditMode)
            {
                MeasurementStatusText.Text = _selectedMeasurementIndex is int measurementIndex
                    ? "SEL: " + GetMeasurementToolName(_measurements[measurementIndex].Tool) +
                      " selected · drag a gold control point"
                    : _selectedAnnotationIndex is int annotationIndex
                        ? "SEL: " +
                          (_screenAnnotations[annotationIndex] is TextScreenAnnotation ? "TEXT" : "DRAW") +
                          " selected · drag to move"
                        : "SEL: no object selected · press SEL to start again";
                SynchronizeInspectionWindow();
                return;
            }

            MeasurementStatusText.Text =
                "Select DRAW, TEXT, SEL or a measurement tool · Units: " +
                GetMeasurementUnitSummary();
            SynchronizeInspectionWindow();
            return;
        }

        var pendingPoints = _pendingMeasurementPoints[_activeMeasurementTool].Count;
        var toolName = GetMeasurementToolName(_activeMeasurementTool);

        if (_activeMeasurementTool is MeasurementTool.Polygon or MeasurementTool.Polyline or MeasurementTool.Curve)
        {
            // Polygon and Curve need at least 3 points, Polyline 2. A Polyline with 1 point shows
            // "point 2 · minimum 2"; with 2 points it shows "2 points · FINISH or right-click".
            var minimum = _activeMeasurementTool is MeasurementTool.Polygon or MeasurementTool.Curve ? 3 : 2;
            MeasurementStatusText.Text = pendingPoints < minimum
                ? $"{toolName} · point {pendingPoints + 1} · minimum {minimum}; LEAVE preserves unfinished points"
                : $"{toolName} · {pendingPoints} points · FINISH or right-click to complete";
        }
        else
        {
            var required = GetRequiredMeasurementPointCount(_activeMeasurementTool);
            MeasurementStatusText.Text =
                $"{toolName} · point {pendingPoints + 1}/{required} · " +
                "LEAVE preserves unfinished points";
        }

        SynchronizeInspectionWindow();
    }

    /// <summary>
    /// The recording overlay snapshot is refreshed first unless the caller opts out. Completed
    /// items, the preview, annotations, action buttons and the auto-geometry overlay are then
    /// redrawn in that order.
    /// </summary>
    private void RedrawMeasurements(bool updateRecordingSnapshot = true)
    {
        if (updateRecordingSnapshot)
        {
            UpdateRecordingOverlaySnapshot();
        }

        RedrawCompletedMeasurements();
        RedrawMeasurementTransient();
        RedrawAnnotations();
        UpdateMeasurementActionButtons();
        RedrawAutoGeometryOverlay();
    }

    /// <summary>
    /// Falls back to MeasurementOverlay when no temporary target is set;
    /// RedrawCompletedMeasurements redirects it for each item.
    /// </summary>
    private Canvas MeasurementDrawingCanvas => _measurementDrawingCanvas ?? MeasurementOverlay;

    /// <summary>
    /// Clears both overlays and redraws every completed measurement, skipping the selected one in
    /// edit mode. With 5 items and index 2 selected, items 0 and 1 go to MeasurementOverlay and
    /// items 3 and 4 go to the foreground overlay. The finally block restores the previous target
    /// even if drawing throws.
    /// </summary>
    private void RedrawCompletedMeasurements()
    {
        MeasurementOverlay.Children.Clear();
        MeasurementForegroundOverlay.Children.Clear();
        var selectedMeasurementIndex = _measurementEditMode ? _selectedMeasurementIndex : null;
        var previousDrawingCanvas = _measurementDrawingCanvas;
        try
        {
            for (var index = 0; index < _measurements.Count; index++)
            {
                if (selectedMeasurementIndex == index)
                {
                    continue;
                }

                // Stable index order preserves the existing round-robin overlap rule. The selected
                // item is skipped here; items after it go to the foreground overlay.
                _measurementDrawingCanvas =
                    selectedMeasurementIndex.HasValue && index > selectedMeasurementIndex.Value
                        ? MeasurementForegroundOverlay
                        : MeasurementOverlay;
                var measurement = _measurements[index];
                DrawMeasurement(
                    measurement.Tool,
                    measurement.Points,
                    measurement.ResultText,
                    true);
            }
        }
        finally
        {
            _measurementDrawingCanvas = previousDrawingCanvas;
        }
    }

}
