/*
 * Provides the main window's measurement editing: drawing outlined polylines, cycling a selection
 * over completed measurements and screen annotations, dragging control points, deleting, a
 * single-level undo, and saving or loading everything as CSV and DXF. The shared state is the
 * `_measurements` and `_screenAnnotations` lists, two selection indices that the selection code
 * keeps mutually exclusive, the dragged control-point index, the captured pointer and one undo
 * snapshot. Each change made here (delete, start of a drag, load) first calls
 * `CaptureMeasurementUndoSnapshot`, which overwrites any earlier snapshot. A drag runs in order:
 * `BeginMeasurementEdit` hit-tests a handle and captures the pointer, `UpdateMeasurementEditDrag`
 * queues image coordinates, `ApplyMeasurementEditDrag` rebuilds the item, and losing capture ends
 * the drag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using Path = System.IO.Path;
using System.Linq;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Converts each image coordinate to display space and silently drops points that fail to
        /// convert, so the neighbours of a dropped point are joined directly: for A, B, C with B
        /// unconvertible, one segment A–C is drawn.
        /// </summary>
        private void DrawImagePolyline(IReadOnlyList<ImageCoordinate> imagePoints, IBrush brush, bool closed)
        {
            List<Point> displayPoints = new List<Point>(imagePoints.Count);

            foreach (ImageCoordinate imagePoint in imagePoints)
            {
                if (TryImageToDisplay(imagePoint, out Point displayPoint))
                {
                    displayPoints.Add(displayPoint);
                }
            }
            DrawDisplayPolyline(displayPoints, brush, closed);
        }
        /// <summary>
        /// Draws one segment per consecutive pair of points. The closing segment is added only for
        /// more than two points, so a closed two-point list draws a single line rather than the
        /// same line twice. Empty or one-point lists draw nothing.
        /// </summary>
        private void DrawDisplayPolyline(
            IReadOnlyList<Point> points,
            IBrush brush,
            bool closed)
        {
            for (int index = 1; index < points.Count; index++)
            {
                DrawContrastedSegment(
                    points[index - 1],
                    points[index],
                    brush);
            }
            if (closed && points.Count > 2)
            {
                DrawContrastedSegment(
                    points[points.Count - 1],
                    points[0],
                    brush);
            }
        }
        /// <summary>
        /// Draws a wider outline first and the coloured line over it; reversing the order would
        /// hide the colour. With the default 2.5 the outline is 5.5 thick, leaving a 1.5-unit
        /// border on each side of the coloured stroke.
        /// </summary>
        private void DrawContrastedSegment(
            Point start,
            Point end,
            IBrush brush,
            double thickness = 2.5)
        {
            DrawLine(
                start,
                end,
                MeasurementOutlineBrush,
                thickness + 3.0);
            DrawLine(
                start,
                end,
                brush,
                thickness);
        }
        /// <summary>
        /// Treats measurements and annotations as one index space: measurements take 0..M-1 and
        /// annotations take M..M+A-1. Example with M=2 and A=1: selected annotation 0 maps to 2,
        /// (2+1)%3 gives 0, so the selection wraps to measurement 0.
        /// </summary>
        private void OnSelectMeasurementClick(
            object? sender,
            RoutedEventArgs e)
        {
            int objectCount = _measurements.Count + _screenAnnotations.Count;
            // With nothing to select, edit mode is not entered at all, so the tool and annotation
            // modes stay as they were.
            if (objectCount == 0)
            {
                UpdateMeasurementStatus(
                    "SEL: no completed measurement or annotation is available.");
                return;
            }

            // The first press leaves any drawing tool and annotation input, then starts at the
            // first measurement, or at the first annotation when there are no measurements.
            if (!_measurementEditMode)
            {
                SetMeasurementTool(MeasurementTool.None);
                SetAnnotationInputMode(AnnotationInputMode.None);
                _measurementEditMode = true;
                if (_measurements.Count > 0)
                {
                    _selectedMeasurementIndex = 0;
                    _selectedAnnotationIndex = null;
                }
                else
                {
                    _selectedMeasurementIndex = null;
                    _selectedAnnotationIndex = 0;
                }
            }
            else
            {
                int currentObject;
                if (_selectedMeasurementIndex is int selectedMeasurement)
                {
                    currentObject = selectedMeasurement;
                }
                else if (_selectedAnnotationIndex is int selectedAnnotation)
                {
                    currentObject = _measurements.Count + selectedAnnotation;
                }
                else
                {
                    // With no current selection, -1 makes the next index 0.
                    currentObject = -1;
                }

                int nextObject = (currentObject + 1) % objectCount;
                if (nextObject < _measurements.Count)
                {
                    _selectedMeasurementIndex = nextObject;
                    _selectedAnnotationIndex = null;
                }
                else
                {
                    _selectedMeasurementIndex = null;
                    _selectedAnnotationIndex =
                        nextObject - _measurements.Count;
                }
            }

            // Clears drag state and releases capture so that a half-finished drag does not carry
            // over to the newly selected object.
            _draggingMeasurementControlPointIndex = null;
            _measurementEditReceivedMove = false;
            ReleaseMeasurementEditPointerCapture();
            UpdateMeasurementOverlayHitTesting();
            MeasurementOverlay.Cursor = null;
            SetToolButtonState(SelectMeasurementButton, true);
            UpdateMeasurementActionButtons();
            RedrawMeasurements(true);

            // The annotation label comes from the runtime type name with "ScreenAnnotation"
            // removed and upper-cased, so a TextScreenAnnotation is shown as "TEXT".
            UpdateMeasurementStatus(
                _selectedMeasurementIndex is int measurementIndex
                    ? "SEL: " +
                      GetMeasurementToolName(_measurements[measurementIndex].Tool) +
                      " selected · drag a gold control point; press SEL for next."
                    : _selectedAnnotationIndex is int annotationIndex
                        ? "SEL: " +
                          _screenAnnotations[annotationIndex].GetType().Name
                              .Replace("ScreenAnnotation", string.Empty)
                              .ToUpperInvariant() +
                          " selected · drag it; press SEL for next."
                        : "SEL: no object selected.");
        }
        /// <summary>
        /// Returns early when nothing is active, so repeated calls neither rewrite the status nor
        /// touch the buttons. The null checks on the overlay and the button let this run even when
        /// those controls are absent.
        /// </summary>
        private void ExitMeasurementEditMode(bool updateStatus)
        {
            if (!_measurementEditMode &&
                _selectedMeasurementIndex == null &&
                _draggingMeasurementControlPointIndex == null &&
                _measurementEditCapturedPointer == null &&
                _selectedAnnotationIndex == null &&
                !_draggingAnnotation)
            {
                return;
            }

            _measurementEditMode = false;
            _selectedMeasurementIndex = null;
            _selectedAnnotationIndex = null;
            _draggingMeasurementControlPointIndex = null;
            // Ends any annotation pointer gesture without restoring the text original. Capture
            // loss, by contrast, passes true.
            CancelActiveAnnotationPointer(restoreTextOriginal: false);
            _measurementEditReceivedMove = false;
            ReleaseMeasurementEditPointerCapture();
            if (MeasurementOverlay != null)
            {
                MeasurementOverlay.Cursor = null;
                UpdateMeasurementOverlayHitTesting();
            }
            if (SelectMeasurementButton != null)
            {
                SetToolButtonState(SelectMeasurementButton, false);
            }
            if (updateStatus)
            {
                UpdateMeasurementStatus(
                    "SELECT mode exited.");
            }
            UpdateMeasurementActionButtons();
        }
        /// <summary>
        /// Annotation deletion is checked first. The bounds checks reject a stale index after the
        /// lists have changed. A TextScreenAnnotation is reported as TEXT and any other annotation
        /// type as DRAW.
        /// </summary>
        private void OnDeleteSelectedMeasurementClick(
            object? sender,
            RoutedEventArgs e)
        {
            if (_measurementEditMode &&
                _selectedAnnotationIndex is int selectedAnnotation &&
                selectedAnnotation >= 0 &&
                selectedAnnotation < _screenAnnotations.Count)
            {
                // The snapshot is taken before the removal so that UNDO brings the annotation
                // back.
                CaptureMeasurementUndoSnapshot();
                string annotationType =
                    _screenAnnotations[selectedAnnotation] is TextScreenAnnotation
                        ? "TEXT"
                        : "DRAW";
                _screenAnnotations.RemoveAt(selectedAnnotation);
                _selectedAnnotationIndex = null;
                UpdateMeasurementActionButtons();
                RedrawMeasurements(true);
                UpdateMeasurementStatus(
                    "DEL: selected " + annotationType +
                    " removed · UNDO restores it.");
                return;
            }

            // This branch is reached when no valid annotation is selected. It needs edit mode and
            // an in-range measurement index, or it only reports a hint.
            if (!_measurementEditMode ||
                _selectedMeasurementIndex is not int selectedMeasurementIndex ||
                selectedMeasurementIndex < 0 ||
                selectedMeasurementIndex >= _measurements.Count)
            {
                UpdateMeasurementStatus(
                    "DEL: select a measurement or annotation first.");
                return;
            }

            CaptureMeasurementUndoSnapshot();
            // The item is held so that its tool name can still be reported after it has been
            // removed from the list.
            MeasurementItem removed =
                _measurements[selectedMeasurementIndex];
            _measurements.RemoveAt(selectedMeasurementIndex);
            _selectedMeasurementIndex = null;
            _draggingMeasurementControlPointIndex = null;
            _measurementEditReceivedMove = false;
            ReleaseMeasurementEditPointerCapture();

            UpdateMeasurementActionButtons();
            RedrawMeasurements(true);
            UpdateMeasurementStatus(
                "DELETE: selected " +
                GetMeasurementToolName(removed.Tool) +
                " removed · UNDO restores it.");
        }
        /// <summary>
        /// Starts a control-point drag only when the press falls within 56 display units of a
        /// handle of the selected measurement. Points that cannot be mapped to display space are
        /// skipped.
        /// </summary>
        private void BeginMeasurementEdit(
            PointerPressedEventArgs e)
        {
            if (_selectedMeasurementIndex is not int measurementIndex ||
                measurementIndex < 0 ||
                measurementIndex >= _measurements.Count)
            {
                UpdateMeasurementStatus(
                    "SELECT: press SELECT to choose an object first.");
                return;
            }

            Point position = e.GetPosition(
                MeasurementOverlay);
            IReadOnlyList<ImageCoordinate> points =
                _measurements[measurementIndex].Points;
            // Shrinking the radius to each accepted distance makes the loop keep the nearest
            // handle. Example: distances 40 then 20 give 1600 < 3136, so the first point is
            // accepted and the radius becomes 1600; then 400 ≤ 1600, so index 1 wins. On a tie the
            // later point wins, because only a larger distance is rejected.
            double hitRadiusSquared = 56.0 * 56.0;
            int hitIndex = -1;

            for (int index = 0; index < points.Count; index++)
            {
                if (!TryImageToDisplay(
                    points[index],
                    out Point displayPoint))
                {
                    continue;
                }

                double dx = position.X - displayPoint.X;
                double dy = position.Y - displayPoint.Y;
                double distanceSquared = dx * dx + dy * dy;
                if (distanceSquared > hitRadiusSquared)
                {
                    continue;
                }

                hitRadiusSquared = distanceSquared;
                hitIndex = index;
            }

            if (hitIndex < 0)
            {
                UpdateMeasurementStatus(
                    "SELECT: drag one of the gold control points.");
                return;
            }

            // The snapshot is taken only once a handle is hit, so UNDO reverts the whole drag in
            // one step and a missed press leaves the previous snapshot intact.
            CaptureMeasurementUndoSnapshot();
            _draggingMeasurementControlPointIndex = hitIndex;
            _measurementEditReceivedMove = false;
            RedrawCompletedMeasurements();
            RedrawMeasurementTransient();
            // The pointer is stored so that `ReleaseMeasurementEditPointerCapture` can release it
            // later. Capturing keeps move events on the overlay even when the pointer leaves it.
            _measurementEditCapturedPointer = e.Pointer;
            e.Pointer.Capture(MeasurementOverlay);
            MeasurementOverlay.Cursor = _imagePanCursor;
            UpdateMeasurementStatus(
                "SELECT: moving control point · release to accept.");
            e.Handled = true;
        }
        /// <summary>
        /// Handles a pointer move during a control-point drag. Moves without the left button held,
        /// or outside the image, are ignored. Valid positions are queued as Edit updates with their
        /// timestamp rather than applied here; `ApplyMeasurementEditDrag` does the actual change.
        /// </summary>
        private void UpdateMeasurementEditDrag(
            PointerEventArgs e,
            long pointerEventAt)
        {
            if (_selectedMeasurementIndex is not int measurementIndex ||
                _draggingMeasurementControlPointIndex is not int
                controlPointIndex ||
                measurementIndex < 0 ||
                measurementIndex >= _measurements.Count)
            {
                return;
            }

            PointerPointProperties currentProperties =
                e.GetCurrentPoint(MeasurementOverlay)
                    .Properties;
            if (!currentProperties.IsLeftButtonPressed ||
                !TryDisplayToImage(
                    e.GetPosition(MeasurementOverlay),
                    out ImageCoordinate imagePoint))
            {
                return;
            }

            QueueMeasurementPointerUpdate(
                MeasurementPointerUpdateKind.Edit,
                imagePoint,
                pointerEventAt);
            // Records that the drag really moved, as distinct from a press and release in place.
            _measurementEditReceivedMove = true;
            e.Handled = true;
        }
        /// <summary>
        /// Applies a queued drag position. It copies the point list, replaces the dragged point and
        /// rebuilds the item through `CreateMeasurementItem`, so the result text is recomputed. If
        /// the new geometry fails `IsEditableGeometryValid`, the update is dropped and the item
        /// keeps its last valid shape.
        /// </summary>
        private void ApplyMeasurementEditDrag(
            ImageCoordinate imagePoint)
        {
            if (_selectedMeasurementIndex is not int measurementIndex ||
                _draggingMeasurementControlPointIndex is not int
                controlPointIndex ||
                measurementIndex < 0 ||
                measurementIndex >= _measurements.Count)
            {
                return;
            }
            MeasurementItem current =
                _measurements[measurementIndex];
            ImageCoordinate[] points =
                current.Points.ToArray();
            // Guards against an index that no longer fits the item's point count.
            if (controlPointIndex < 0 ||
                controlPointIndex >= points.Length)
            {
                return;
            }
            points[controlPointIndex] = imagePoint;
            if (!IsEditableGeometryValid(
                current.Tool,
                points))
            {
                return;
            }

            _measurements[measurementIndex] =
                CreateMeasurementItem(
                    current.Tool,
                    points);
            RedrawMeasurementTransient();
            // Only the status text is written here, showing the live result on every move.
            MeasurementStatusText.Text =
                "SELECT: " +
                _measurements[measurementIndex].ResultText +
                " · moving control point";
        }
        /// <summary>
        /// Runs when the overlay loses pointer capture. It cancels any long press and annotation
        /// gesture, restoring the text original, and drops queued pointer updates without applying
        /// them. After that, an unfinished control-point drag is ended.
        /// </summary>
        private void OnMeasurementPointerCaptureLost(
            object? sender,
            PointerCaptureLostEventArgs e)
        {
            // Read before the cancel call, so that the redraw decision reflects the state at the
            // moment capture was lost.
            bool annotationPointerWasActive =
                _activeDrawPoints != null ||
                _draggingAnnotation;
            CancelMeasurementLongPress();
            CancelActiveAnnotationPointer(restoreTextOriginal: true);
            if (annotationPointerWasActive)
            {
                RedrawMeasurements(true);
            }
            _measurementEditCapturedPointer = null;
            StopMeasurementPointerUpdates(applyPending: false);
            // No control-point drag was in progress, so only the move flag needs to be reset.
            if (_draggingMeasurementControlPointIndex == null)
            {
                _measurementEditReceivedMove = false;
                return;
            }

            _draggingMeasurementControlPointIndex = null;
            _measurementEditReceivedMove = false;
            MeasurementOverlay.Cursor = null;
            RedrawMeasurements(true);
            UpdateMeasurementStatus("SELECT: control-point move ended.");
        }
        /// <summary>
        /// The field is cleared before capture is released, so any handler that runs during the
        /// release already sees no captured pointer. When nothing is captured, nothing is released.
        /// </summary>
        private void ReleaseMeasurementEditPointerCapture()
        {
            IPointer? pointer =
                _measurementEditCapturedPointer;
            _measurementEditCapturedPointer = null;
            if (pointer == null)
            {
                return;
            }
            pointer.Capture(null);
        }
        /// <summary>
        /// Draws each control point as two concentric rings: a darker outline of radius 9.5 and
        /// thickness 6 under a coloured ring of radius 8 and thickness 3. Points that cannot be
        /// mapped to display space get no handle.
        /// </summary>
        private void DrawMeasurementEditHandles(
            MeasurementItem measurement)
        {
            foreach (ImageCoordinate imagePoint in
                measurement.Points)
            {
                if (!TryImageToDisplay(
                    imagePoint,
                    out Point displayPoint))
                {
                    continue;
                }

                AddMeasurementEllipse(
                    displayPoint,
                    9.5,
                    MeasurementOutlineBrush,
                    thickness: 6.0);
                AddMeasurementEllipse(
                    displayPoint,
                    8.0,
                    MeasurementDistanceBrush,
                    thickness: 3.0);
            }
        }
        private void OnUndoMeasurementClick(
            object? sender,
            RoutedEventArgs e)
        {
            UndoMeasurementCore();
        }
        /// <summary>
        /// Undo works in a fixed order of priority: last pending point of the active tool, then the
        /// saved snapshot, then the last annotation, then the last measurement. Queued pointer
        /// updates are discarded first, so a pending edit cannot reapply itself after the undo.
        /// </summary>
        private void UndoMeasurementCore()
        {
            StopMeasurementPointerUpdates(applyPending: false);

            // Read before the reset so that the cursor is cleared only when a drag or capture was
            // actually active.
            bool hadEditDrag =
                _draggingMeasurementControlPointIndex != null ||
                _measurementEditCapturedPointer != null;
            _draggingMeasurementControlPointIndex = null;
            _measurementEditReceivedMove = false;
            ReleaseMeasurementEditPointerCapture();
            if (hadEditDrag)
            {
                MeasurementOverlay.Cursor = null;
            }

            // A point being placed is removed before anything else. The preview point and
            // `_lastFinishUndoCandidate` are cleared with it, so that no stale preview or finish
            // state points at the removed point.
            if (_activeMeasurementTool != MeasurementTool.None &&
                _pendingMeasurementPoints[_activeMeasurementTool]
                    .Count > 0)
            {
                List<ImageCoordinate> activePoints =
                    _pendingMeasurementPoints[_activeMeasurementTool];
                activePoints.RemoveAt(activePoints.Count - 1);
                _measurementPreviewPoint = null;
                _lastFinishUndoCandidate = null;
                UpdateFinishMeasurementButton();
                UpdateMeasurementActionButtons();
                RedrawMeasurements(true);
                UpdateMeasurementStatus(
                    "UNDO: last " +
                    GetMeasurementToolName(_activeMeasurementTool) +
                    " point removed.");
                return;
            }

            // Restores every captured field at once, then discards the snapshot, so undo is
            // single-level and a second UNDO falls through to the pop branches below.
            if (_measurementUndoSnapshot is MeasurementUndoSnapshot snapshot)
            {
                _measurements.Clear();
                _measurements.AddRange(snapshot.Measurements);
                _screenAnnotations.Clear();
                _screenAnnotations.AddRange(
                    snapshot.ScreenAnnotations);
                _millimetresPerPixel = snapshot.MillimetresPerPixel;
                _calibrationMarker = snapshot.CalibrationMarker;
                _calibrationReferenceDiameterMm =
                    snapshot.CalibrationReferenceDiameterMm;
                _calibrationDecisionSource =
                    snapshot.CalibrationDecisionSource;
                _calibrationOverlayMode =
                    snapshot.CalibrationOverlayMode;
                _measurementEditMode =
                    snapshot.MeasurementEditMode;
                _selectedMeasurementIndex =
                    snapshot.SelectedMeasurementIndex;
                _selectedAnnotationIndex =
                    snapshot.SelectedAnnotationIndex;
                UpdateMeasurementOverlayHitTesting();
                SetToolButtonState(
                    SelectMeasurementButton,
                    _measurementEditMode);
                _measurementUndoSnapshot = null;
                // A restored selection index beyond the list end is cleared.
                if (_selectedMeasurementIndex is int restoredIndex &&
                    restoredIndex >= _measurements.Count)
                {
                    _selectedMeasurementIndex = null;
                }
                if (_selectedAnnotationIndex is int restoredAnnotation &&
                    restoredAnnotation >= _screenAnnotations.Count)
                {
                    _selectedAnnotationIndex = null;
                }

                UpdateCalibrationControls();
                RedrawCalibrationOverlay();
                UpdateFinishMeasurementButton();
                UpdateMeasurementActionButtons();
                RedrawMeasurements(true);
                UpdateMeasurementStatus(
                    "UNDO: the previous measurement state was restored.");
                return;
            }

            // Without a snapshot, the last annotation is removed before any measurement,
            // regardless of which one was created later.
            if (_screenAnnotations.Count > 0)
            {
                ScreenAnnotation removed =
                    _screenAnnotations[
                        _screenAnnotations.Count - 1];
                _screenAnnotations.RemoveAt(
                    _screenAnnotations.Count - 1);
                _selectedAnnotationIndex = null;
                UpdateMeasurementActionButtons();
                RedrawMeasurements(true);
                UpdateMeasurementStatus(
                    "UNDO: last " +
                    (removed is TextScreenAnnotation
                        ? "TEXT"
                        : "DRAW") +
                    " removed.");
                return;
            }

            if (_measurements.Count > 0)
            {
                MeasurementItem removed =
                    _measurements[_measurements.Count - 1];
                _measurements.RemoveAt(
                    _measurements.Count - 1);
                // Drops the selection when it pointed at the removed last item.
                if (_selectedMeasurementIndex is int restoredIndex &&
                    restoredIndex >= _measurements.Count)
                {
                    _selectedMeasurementIndex = null;
                }
                UpdateMeasurementActionButtons();
                RedrawMeasurements(true);
                UpdateMeasurementStatus(
                    "UNDO: last " +
                    GetMeasurementToolName(removed.Tool) +
                    " removed.");
                return;
            }

            UpdateMeasurementStatus(
                "UNDO: nothing to undo.");
        }
        /// <summary>
        /// Copies both lists with `ToArray`, so later Add, Remove or Clear calls on the lists do
        /// not change the snapshot. The items themselves are shared, and the drag code replaces
        /// items rather than changing them in place. Each call overwrites the previous snapshot.
        /// </summary>
        private void CaptureMeasurementUndoSnapshot()
        {
            _measurementUndoSnapshot =
                new MeasurementUndoSnapshot(
                    _measurements.ToArray(),
                    _screenAnnotations.ToArray(),
                    _millimetresPerPixel,
                    _calibrationMarker,
                    _calibrationReferenceDiameterMm,
                    _calibrationDecisionSource,
                    _calibrationOverlayMode,
                    _measurementEditMode,
                    _selectedMeasurementIndex,
                    _selectedAnnotationIndex);
            UpdateMeasurementActionButtons();
        }
        private void ClearMeasurementUndoSnapshot()
        {
            _measurementUndoSnapshot = null;
            UpdateMeasurementActionButtons();
        }
        /// <summary>
        /// Recomputes which measurement buttons are enabled. The early return covers the case where
        /// the buttons are absent. UNDO is enabled under exactly the four conditions that
        /// `UndoMeasurementCore` can act on. DELETE needs edit mode and an in-range selection.
        /// </summary>
        private void UpdateMeasurementActionButtons()
        {
            if (SelectMeasurementButton == null)
            {
                return;
            }

            SelectMeasurementButton.IsEnabled =
                _measurements.Count > 0 ||
                _screenAnnotations.Count > 0;
            DeleteMeasurementButton.IsEnabled =
                _measurementEditMode &&
                ((_selectedMeasurementIndex is int measurementIndex &&
                  measurementIndex >= 0 &&
                  measurementIndex < _measurements.Count) ||
                 (_selectedAnnotationIndex is int annotationIndex &&
                  annotationIndex >= 0 &&
                  annotationIndex < _screenAnnotations.Count));
            SaveMeasurementButton.IsEnabled =
                _measurements.Count > 0 ||
                _screenAnnotations.Count > 0;
            // LOAD needs a zoomable image, because imported coordinates are sized against it.
            LoadMeasurementButton.IsEnabled =
                HasZoomableImage;
            bool undoPendingPoint =
                _activeMeasurementTool != MeasurementTool.None &&
                _pendingMeasurementPoints[_activeMeasurementTool]
                    .Count > 0;
            UndoMeasurementButton.IsEnabled =
                undoPendingPoint ||
                _measurementUndoSnapshot != null ||
                _measurements.Count > 0 ||
                _screenAnnotations.Count > 0;
            UpdateMeasurementOverlayHitTesting();
        }
        /// <summary>
        /// Writes one CSV and one DXF file from a single picker result. Both files get the chosen
        /// path with its extension replaced: a choice of "scan.txt" yields "scan.csv" and
        /// "scan.dxf".
        /// </summary>
        private async void OnSaveMeasurementsClick(
            object? sender,
            RoutedEventArgs e)
        {
            if (_measurements.Count == 0 &&
                _screenAnnotations.Count == 0)
            {
                UpdateMeasurementStatus(
                    "SAVE: there are no completed measurements, DRAW strokes or TEXT annotations.");
                return;
            }

            IStorageFile? file;
            try
            {
                file = await StorageProvider.SaveFilePickerAsync(
                    new FilePickerSaveOptions
                    {
                        Title = "SAVE measurements, DRAW and TEXT as CSV and DXF",
                        SuggestedFileName =
                            $"SolveMex_Measurements_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                        DefaultExtension = "csv",
                        FileTypeChoices = new[]
                        {
                            new FilePickerFileType(
                                "UM Viewer measurement CSV")
                            {
                                Patterns = new[] { "*.csv" }
                            }
                        }
                    });
            }
            catch (Exception exception)
            {
                UpdateMeasurementStatus(
                    "SAVE: file picker failed · " +
                    exception.Message);
                return;
            }

            // A null file means the picker was cancelled, which returns silently. A file with no
            // local path gets a message instead.
            string? csvPath = file?.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(csvPath))
            {
                if (file != null)
                {
                    UpdateMeasurementStatus(
                        "SAVE: select a local folder on this Ubuntu computer.");
                }
                return;
            }

            string safeCsvPath =
                Path.ChangeExtension(csvPath, ".csv");
            string dxfPath =
                Path.ChangeExtension(csvPath, ".dxf");

            // The same coordinate size goes to both writers. The CSV is written first, so if the
            // DXF write throws, the CSV file stays on disk and the status reports the failure.
            try
            {
                (double width, double height) =
                    GetMeasurementCoordinateSize();

                MeasurementPersistenceService.WriteCsv(
                    safeCsvPath,
                    _measurements,
                    _screenAnnotations,
                    _millimetresPerPixel,
                    width,
                    height);
                MeasurementPersistenceService.WriteDxf(
                    dxfPath,
                    _measurements,
                    _screenAnnotations,
                    _millimetresPerPixel,
                    width,
                    height);

                int objectCount =
                    _measurements.Count +
                    _screenAnnotations.Count;
                UpdateMeasurementStatus(
                    $"SAVE: {objectCount} objects ({_measurements.Count} measurements + " +
                    $"{_screenAnnotations.Count} DRAW/TEXT) · {Path.GetFileName(safeCsvPath)} + {Path.GetFileName(dxfPath)}");
            }
            catch (Exception exception)
            {
                UpdateMeasurementStatus(
                    "SAVE failed: " +
                    exception.Message);
            }
        }
        /// <summary>
        /// Loads measurements and annotations, replacing the current ones. An extension of ".dxf",
        /// in any letter case, selects the DXF reader; any other extension is read as CSV.
        /// </summary>
        private async void OnLoadMeasurementsClick(
            object? sender,
            RoutedEventArgs e)
        {
            if (!HasZoomableImage)
            {
                UpdateMeasurementStatus(
                    "LOAD: open Live or a still image first.");
                return;
            }

            IReadOnlyList<IStorageFile> files;
            try
            {
                files = await StorageProvider.OpenFilePickerAsync(
                    new FilePickerOpenOptions
                    {
                        Title =
                            "LOAD editable measurements, DRAW and TEXT from CSV or DXF",
                        AllowMultiple = false,
                        FileTypeFilter = new[]
                        {
                            new FilePickerFileType(
                                "UM Viewer measurements")
                            {
                                Patterns = new[]
                                {
                                    "*.csv",
                                    "*.dxf"
                                }
                            },
                            new FilePickerFileType("CSV")
                            {
                                Patterns = new[] { "*.csv" }
                            },
                            new FilePickerFileType("DXF")
                            {
                                Patterns = new[] { "*.dxf" }
                            }
                        }
                    });
            }
            catch (Exception exception)
            {
                UpdateMeasurementStatus(
                    "LOAD: file picker failed · " +
                    exception.Message);
                return;
            }

            IStorageFile? file = files.FirstOrDefault();
            string? path = file?.TryGetLocalPath();
            if (file == null)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(path))
            {
                UpdateMeasurementStatus(
                    "LOAD: select a local CSV or DXF file.");
                return;
            }

            // The file is read and validated before any state is touched, so a read that throws
            // leaves the current measurements unchanged.
            try
            {
                (double width, double height) =
                    GetMeasurementCoordinateSize();

                MeasurementFileData data =
                    string.Equals(
                        Path.GetExtension(path),
                        ".dxf",
                        StringComparison.OrdinalIgnoreCase)
                        ? MeasurementPersistenceService.ReadDxf(
                            path,
                            width,
                            height)
                        : MeasurementPersistenceService.ReadCsv(
                            path,
                            width,
                            height);

                // Items whose geometry fails `IsEditableGeometryValid` are left out here and
                // counted as skipped below.
                List<MeasurementItem> validMeasurements =
                    new List<MeasurementItem>();
                foreach (MeasurementItem item in data.Measurements)
                {
                    if (IsEditableGeometryValid(
                        item.Tool,
                        item.Points))
                    {
                        validMeasurements.Add(item);
                    }
                }

                // The snapshot is taken before the replacement, so UNDO restores the state from
                // before the load.
                CaptureMeasurementUndoSnapshot();
                SetMeasurementTool(MeasurementTool.None);
                SetAnnotationInputMode(AnnotationInputMode.None);
                _measurements.Clear();
                _screenAnnotations.Clear();
                _selectedAnnotationIndex = null;
                _millimetresPerPixel = data.MillimetresPerPixel;
                // A scale read from the file marks the calibration as coming from the file and
                // turns the overlay to All; without one, the calibration fields are cleared and
                // the overlay is off. The reference diameter is always cleared.
                _calibrationMarker = data.MillimetresPerPixel.HasValue
                    ? "FILE"
                    : null;
                _calibrationReferenceDiameterMm = null;
                _calibrationDecisionSource =
                    data.MillimetresPerPixel.HasValue
                        ? "IMPORTED FILE"
                        : null;
                _calibrationOverlayMode =
                    data.MillimetresPerPixel.HasValue
                        ? CalibrationOverlayMode.All
                        : CalibrationOverlayMode.Off;
                // Items are rebuilt after `_millimetresPerPixel` has been set, so the rebuild runs
                // with the loaded calibration in place.
                _measurements.AddRange(
                    validMeasurements.Select(item =>
                        CreateMeasurementItem(
                            item.Tool,
                            item.Points)));
                _screenAnnotations.AddRange(data.Annotations);
                // Clears the pending points of every tool, so that no half-placed measurement
                // mixes with the loaded ones.
                foreach (List<ImageCoordinate> pending in
                    _pendingMeasurementPoints.Values)
                {
                    pending.Clear();
                }
                _measurementPreviewPoint = null;
                _lastFinishUndoCandidate = null;

                UpdateCalibrationControls();
                RedrawCalibrationOverlay();
                UpdateFinishMeasurementButton();
                UpdateMeasurementActionButtons();
                RedrawMeasurements(true);

                // Adds the objects the reader skipped to those rejected for geometry. Example: 2
                // skipped by the reader, 10 read and 8 valid gives 2 + (10 − 8) = 4.
                int skipped =
                    data.SkippedObjects +
                    (data.Measurements.Count -
                     validMeasurements.Count);
                string skippedText =
                    skipped > 0
                        ? $" · {skipped} invalid object(s) skipped"
                        : string.Empty;
                string calibrationText =
                    data.MillimetresPerPixel.HasValue
                        ? " · calibration restored"
                        : " · px / NEED CALIBRATION";
                int loadedObjects =
                    validMeasurements.Count +
                    data.Annotations.Count;
                UpdateMeasurementStatus(
                    $"LOAD: {loadedObjects} editable objects " +
                    $"({validMeasurements.Count} measurements + {data.Annotations.Count} DRAW/TEXT) from " +
                    $"{Path.GetFileName(path)}{calibrationText}{skippedText}");
            }
            catch (Exception exception)
            {
                UpdateMeasurementStatus(
                    "LOAD failed: " +
                    exception.Message);
            }
        }
    }
}
