/*
 * Draws, hit-tests and selects freehand and text annotations on the main window's measurement
 * overlay, and lets the user select a measurement with a long press. Annotations are stored in
 * image coordinates in _screenAnnotations and converted to display coordinates each time they are
 * drawn or hit-tested, so they follow pan and zoom. A drag of the selected annotation starts in
 * BeginSelectedAnnotationEdit and ends in CancelActiveAnnotationPointer; both work on the shared
 * drag and capture fields. A long press starts in TryBeginMeasurementLongPress, which arms a
 * two-second timer; later pointer move and release events go to UpdateMeasurementLongPress and
 * CompleteMeasurementLongPressAsync. Both selection paths switch the window into edit mode with no
 * active tool.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PelveNex.Models;

namespace PelveNex.Views;

public partial class MainWindow
{
    /// <summary>
    /// Ends any in-progress stroke or annotation drag and resets the shared pointer state. With
    /// commitDraw set, the points gathered so far become a new stroke with width 2.5 before the
    /// working list is dropped.
    /// </summary>
    private void CancelActiveAnnotationPointer(bool commitDraw = false, bool restoreTextOriginal = false)
    {
        // A drag cut short puts the annotation back where it stood before the drag.
        if (restoreTextOriginal && _draggingAnnotation && _annotationBeforeDrag is not null &&
            _selectedAnnotationIndex is int index && index >= 0 && index < _screenAnnotations.Count)
            _screenAnnotations[index] = _annotationBeforeDrag;

        // A null or empty working list commits nothing. A single point is still stored, and
        // DrawAnnotation renders it as a dot.
        if (commitDraw && _activeDrawPoints is { Count: > 0 })
        {
            // ToArray copies the points into the new annotation, which is needed because the
            // working list is discarded just below.
            var drawAnnotation = new DrawScreenAnnotation(_activeDrawPoints.ToArray(), 2.5);
            _screenAnnotations.Add(drawAnnotation);
        }

        _activeDrawPoints = null;
        _draggingAnnotation = false;
        _annotationBeforeDrag = null;

        // The field is cleared before Capture(null) so no stale pointer stays stored once capture
        // is released.
        var ptr = _annotationCapturedPointer;
        _annotationCapturedPointer = null;
        ptr?.Capture(null);
    }

    /// <summary>
    /// Returns false only when no valid annotation is selected. When the press misses the selection
    /// it still returns true, so the caller treats the press as used and does not start a new
    /// selection or tool action.
    /// </summary>
    private bool BeginSelectedAnnotationEdit(PointerPressedEventArgs e)
    {
        if (_selectedAnnotationIndex is not { } index || index < 0 || index >= _screenAnnotations.Count)
            return false;

        var display = e.GetPosition(MeasurementOverlay);
        // The hit radius is 18 display pixels. A press that lands outside the image also counts as
        // a miss, because the drag needs an image-space start point.
        if (!IsAnnotationHit(_screenAnnotations[index], display, 18) ||
            !TryDisplayToImage(display, out var imagePoint))
        {
            UpdateMeasurementStatus("SEL: drag the selected annotation or its gold handle.");
            return true;
        }

        // The undo snapshot is taken before anything moves, so undo restores the position from
        // before the drag. _annotationBeforeDrag keeps the same copy so a cancelled drag can be
        // restored without using the undo stack.
        CaptureMeasurementUndoSnapshot();
        _draggingAnnotation = true;
        // The drag start is kept in image units, so offsets measured from it can be passed
        // straight to TranslateAnnotation.
        _annotationDragStart = imagePoint;
        _annotationBeforeDrag = _screenAnnotations[index];
        _annotationCapturedPointer = e.Pointer;
        e.Pointer.Capture(MeasurementOverlay);
        MeasurementOverlay.Cursor = _imagePanCursor;
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Returns a shifted copy made with a record with-expression and leaves the input unchanged.
    /// For example, a text anchor at (100, 50) with dx 5 and dy -10 becomes (105, 40). Any other
    /// annotation type is returned as it is.
    /// </summary>
    private static ScreenAnnotation TranslateAnnotation(
        ScreenAnnotation annotation,
        double dx,
        double dy)
    {
        return annotation switch
        {
            DrawScreenAnnotation draw => draw with
            {
                Points = draw.Points.Select(point =>
                        new ImageCoordinate(point.X + dx, point.Y + dy))
                    .ToArray()
            },

            TextScreenAnnotation text => text with
            {
                Anchor = new ImageCoordinate(
                    text.Anchor.X + dx,
                    text.Anchor.Y + dy)
            },

            _ => annotation
        };
    }

    /// <summary>
    /// Rebuilds both canvases from scratch on every call. In edit mode the selected annotation and
    /// its handle go on the transient overlay. The in-progress stroke and the text placement
    /// preview also go there.
    /// </summary>
    private void RedrawAnnotations()
    {
        AnnotationOverlay.Children.Clear();
        AnnotationTransientOverlay.Children.Clear();
        for (var index = 0; index < _screenAnnotations.Count; index++)
        {
            var overlay = _measurementEditMode && _selectedAnnotationIndex == index
                ? AnnotationTransientOverlay
                : AnnotationOverlay;
            DrawAnnotation(_screenAnnotations[index], overlay);
            if (_measurementEditMode && _selectedAnnotationIndex == index)
                DrawAnnotationHandle(_screenAnnotations[index], overlay);
        }

        if (_activeDrawPoints is { Count: > 0 })
            DrawAnnotation(new DrawScreenAnnotation(_activeDrawPoints, 2.5), AnnotationTransientOverlay);

        if (_annotationInputMode == AnnotationInputMode.TextPlacement &&
            _pendingAnnotationPreviewAnchor is { } preview &&
            !string.IsNullOrWhiteSpace(_pendingAnnotationText))
        {
            // The preview font size is clamped to 12..96 before zoom, so a pending size of 200
            // previews at 96.
            DrawAnnotation(
                new TextScreenAnnotation(
                    preview,
                    _pendingAnnotationText,
                    Math.Clamp(_pendingAnnotationFontSize, 12, 96)),
                AnnotationTransientOverlay);
        }
    }

    private void DrawAnnotation(ScreenAnnotation annotation, Canvas canvas)
    {
        switch (annotation)
        {
            case DrawScreenAnnotation draw:
                {
                    // Points that cannot be mapped to the display are dropped. The remaining
                    // points are then joined directly, so a segment can bridge across a dropped
                    // point.
                    var points = draw.Points
                        .Select(point =>
                            TryImageToDisplay(point, out var display)
                                ? (Point?)display
                                : null)
                        .Where(point => point != null)
                        .Select(point => point!.Value)
                        .ToArray();

                    // Stroke width scales with digital zoom but never goes below 1 pixel. For
                    // example, width 2.5 at zoom 0.2 gives 0.5, which is raised to 1.
                    var thickness = Math.Max(1.0, draw.StrokeWidth * _digitalZoom);

                    // A one-point stroke has no segments, so it is drawn as a black disc of 1.4
                    // times the thickness with a coloured disc on top. Zero mapped points draw
                    // nothing.
                    if (points.Length == 1)
                    {
                        AddAnnotationEllipse(canvas, points[0], thickness * 1.4, Brushes.Black, 0);
                        AddAnnotationEllipse(canvas, points[0], thickness, Brush.Parse("#FFFF6A3D"), 0);
                    }

                    for (var index = 1; index < points.Length; index++)
                    {
                        AddAnnotationLine(
                            canvas,
                            points[index - 1],
                            points[index],
                            Brushes.Black,
                            thickness + 3);

                        AddAnnotationLine(
                            canvas,
                            points[index - 1],
                            points[index],
                            Brush.Parse("#FFFF6A3D"),
                            thickness);
                    }

                    break;
                }

            case TextScreenAnnotation text:
                {
                    if (!TryImageToDisplay(text.Anchor, out var anchor))
                        break;

                    // The font scales with zoom and is clamped to 6..3072. For example, size 24 at
                    // zoom 0.1 gives 2.4, which is raised to 6.
                    var fontSize = Math.Clamp(text.FontSize * _digitalZoom, 6, 3072);

                    // The shadow copy is offset 2 pixels right and down. Both copies wrap at 75
                    // percent of the overlay width, with at least 160 pixels.
                    var shadow = new TextBlock
                    {
                        Text = text.Text,
                        FontSize = fontSize,
                        Foreground = Brushes.Black,
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = Math.Max(160, MeasurementOverlay.Bounds.Width * 0.75)
                    };

                    var label = new TextBlock
                    {
                        Text = text.Text,
                        FontSize = fontSize,
                        Foreground = Brush.Parse("#FFFFFF66"),
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = Math.Max(160, MeasurementOverlay.Bounds.Width * 0.75)
                    };

                    Canvas.SetLeft(shadow, anchor.X + 2);
                    Canvas.SetTop(shadow, anchor.Y + 2);
                    Canvas.SetLeft(label, anchor.X);
                    Canvas.SetTop(label, anchor.Y);
                    // The shadow is added first so the label renders above it.
                    canvas.Children.Add(shadow);
                    canvas.Children.Add(label);
                    break;
                }

                // default: nothing to draw
        }
    }

    /// <summary>
    /// Places the selection handle on the first point of a stroke or on a text anchor. An empty
    /// stroke, or an anchor that cannot be mapped, gets no handle.
    /// </summary>
    private void DrawAnnotationHandle(ScreenAnnotation annotation, Canvas canvas)
    {
        // Derive the handle anchor point from the annotation shape.
        ImageCoordinate? handleAnchor = annotation switch
        {
            DrawScreenAnnotation draw when draw.Points.Count > 0 => draw.Points[0],
            TextScreenAnnotation text => text.Anchor,
            _ => null
        };

        if (handleAnchor is not { } anchor ||
            !TryImageToDisplay(anchor, out var point))
        {
            return;
        }

        // Two rings share the centre: an outline ring of radius 10 with stroke 6, and a ring of
        // radius 8 with stroke 3 inside it.
        AddAnnotationEllipse(canvas, point, 10, MeasurementOutlineBrush, 6);
        AddAnnotationEllipse(canvas, point, 8, MeasurementDistanceBrush, 3);
    }

    private static void AddAnnotationLine(
        Canvas canvas,
        Point start,
        Point end,
        IBrush brush,
        double thickness)
    {
        canvas.Children.Add(new Avalonia.Controls.Shapes.Line
        {
            StartPoint = start,
            EndPoint = end,
            Stroke = brush,
            StrokeThickness = thickness,
            StrokeLineCap = PenLineCap.Round
        });
    }

    /// <summary>
    /// The radius is a half-width, so the bounding box is 2 × radius and is placed at centre minus
    /// radius. A thickness of zero or less gives a filled disc; a positive thickness gives an
    /// unfilled ring.
    /// </summary>
    private static void AddAnnotationEllipse(
        Canvas canvas,
        Point centre,
        double radius,
        IBrush brush,
        double thickness = 0)
    {
        var shape = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = radius * 2,
            Height = radius * 2,
            Fill = thickness <= 0 ? brush : null,
            Stroke = thickness > 0 ? brush : null,
            StrokeThickness = thickness
        };

        Canvas.SetLeft(shape, centre.X - radius);
        Canvas.SetTop(shape, centre.Y - radius);
        canvas.Children.Add(shape);
    }

    /// <summary>
    /// Tests in display pixels. A stroke is hit within radius of any mapped vertex, or of the
    /// segment between consecutive mapped vertices; unmapped vertices are skipped. Text uses an
    /// estimated box that reaches radius to the left and top of the anchor.
    /// </summary>
    private bool IsAnnotationHit(
        ScreenAnnotation annotation,
        Point pointer,
        double radius)
    {
        switch (annotation)
        {
            case DrawScreenAnnotation draw:
                {
                    Point? previous = null;
                    foreach (var point in draw.Points)
                    {
                        if (!TryImageToDisplay(point, out var current))
                            continue;

                        if (DistanceSquared(pointer, current) <= radius * radius)
                            return true;

                        if (previous is { } p &&
                            DistanceToSegment(pointer, p, current) <= radius)
                            return true;

                        previous = current;
                    }

                    break;
                }

            case TextScreenAnnotation text:
                {
                    if (!TryImageToDisplay(text.Anchor, out var anchor))
                        break;

                    // The box is max(80, length × size × zoom × 0.6) wide and max(30, size × zoom
                    // × 1.5) tall. For example, 10 characters at size 20 and zoom 1 give a box 120
                    // wide and 30 tall.
                    return pointer.X >= anchor.X - radius &&
                        pointer.Y >= anchor.Y - radius &&
                        pointer.X <= anchor.X + Math.Max(
                            80,
                            text.Text.Length * text.FontSize * _digitalZoom * 0.6) &&
                        pointer.Y <= anchor.Y + Math.Max(
                            30,
                            text.FontSize * _digitalZoom * 1.5);
                }

                // default: false
        }

        return false;
    }

    /// <summary>
    /// The overlay takes pointer input when a tool, annotation mode or edit mode is active, or when
    /// any measurement or annotation exists. Otherwise it is not hit-test visible and does not
    /// receive pointer events. The method returns early when MeasurementOverlay is null.
    /// </summary>
    private void UpdateMeasurementOverlayHitTesting()
    {
        if (MeasurementOverlay is null)
            return;

        MeasurementOverlay.IsHitTestVisible =
            _activeMeasurementTool != MeasurementTool.None ||
            _annotationInputMode != AnnotationInputMode.None ||
            _measurementEditMode ||
            _measurements.Count > 0 ||
            _screenAnnotations.Count > 0;
    }

    /// <summary>
    /// An index out of range is ignored. Clearing the measurement selection keeps at most one item
    /// selected across measurements and annotations.
    /// </summary>
    private void SelectAnnotationDirectly(int index, string status)
    {
        if (index < 0 || index >= _screenAnnotations.Count)
            return;

        SetMeasurementTool(MeasurementTool.None);
        _annotationInputMode = AnnotationInputMode.None;
        _measurementEditMode = true;
        _selectedMeasurementIndex = null;
        _selectedAnnotationIndex = index;
        SetToolButtonState(SelectMeasurementButton, true);
        SetToolButtonState(DrawAnnotationButton, false);
        SetToolButtonState(TextAnnotationButton, false);
        UpdateMeasurementOverlayHitTesting();
        RedrawMeasurements(true);
        UpdateMeasurementStatus(status);
    }

    /// <summary>
    /// Starts a long press only when the press lands on a measurement; otherwise it returns false
    /// and changes nothing. Any earlier long press is cancelled first.
    /// </summary>
    private bool TryBeginMeasurementLongPress(
        PointerPressedEventArgs e,
        Point displayPoint,
        ImageCoordinate imagePoint)
    {
        if (!TryHitMeasurement(displayPoint, out var target))
            return false;

        CancelMeasurementLongPress();
        _measurementLongPressCancellation = new CancellationTokenSource();
        _measurementLongPressPointer = e.Pointer;
        _measurementLongPressStart = displayPoint;
        _measurementLongPressTarget = target;
        _measurementLongPressTriggered = false;
        // While a tool is active, the pressed image point is held back instead of used at once. A
        // short press then commits it on release, and a completed long press discards it.
        _deferredMeasurementClickPoint = _activeMeasurementTool == MeasurementTool.None
            ? null
            : imagePoint;
        e.Pointer.Capture(MeasurementOverlay);
        // The timer task is not awaited. Its outcome depends only on the token and on the fields
        // it checks again later.
        _ = CompleteLongPressAfterDelayAsync(target, _measurementLongPressCancellation.Token);
        return true;
    }

    private async Task CompleteLongPressAfterDelayAsync(
        int target,
        CancellationToken cancellationToken)
    {
        try
        {
            // After the delay, the checks run on the UI thread. A cancelled token, a different
            // long-press target, or a target index that is no longer in range means nothing is
            // selected.
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (cancellationToken.IsCancellationRequested ||
                    _measurementLongPressTarget != target ||
                    target < 0 ||
                    target >= _measurements.Count)
                {
                    return;
                }

                _measurementLongPressTriggered = true;
                _deferredMeasurementClickPoint = null;
                SelectMeasurementDirectly(
                    target,
                    $"LONG PUSH SELECT: {GetMeasurementToolName(_measurements[target].Tool)} selected.");
            });
        }
        catch (OperationCanceledException)
        {
            // A pointer move, release, or another interaction cancelled the timer.
        }
    }

    /// <summary>
    /// Reacts only to the pointer that started the long press. Moving more than 12 pixels (144
    /// squared) cancels the timer, but the press is still tracked and the event is still handled. A
    /// release then commits the deferred point.
    /// </summary>
    private bool UpdateMeasurementLongPress(PointerEventArgs e)
    {
        if (_measurementLongPressPointer is null || e.Pointer != _measurementLongPressPointer)
            return false;

        var display = e.GetPosition(MeasurementOverlay);
        if (DistanceSquared(display, _measurementLongPressStart) > 12 * 12)
            _measurementLongPressCancellation?.Cancel();

        e.Handled = true;
        return true;
    }

    /// <summary>
    /// The triggered flag and the deferred point are read before CancelMeasurementLongPress resets
    /// them, which decides whether the release adds a point.
    /// </summary>
    private async Task<bool> CompleteMeasurementLongPressAsync(PointerReleasedEventArgs e)
    {
        if (_measurementLongPressPointer is null || e.Pointer != _measurementLongPressPointer)
            return false;

        var triggered = _measurementLongPressTriggered;
        var deferredPoint = _deferredMeasurementClickPoint;
        CancelMeasurementLongPress();
        if (!triggered && deferredPoint is { } imagePoint)
            await CommitMeasurementPointAsync(imagePoint);

        e.Handled = true;
        return true;
    }

    /// <summary>
    /// The source is cancelled before it is disposed so the pending delay ends with
    /// OperationCanceledException. Capture is released and every long-press field is reset, so
    /// calling this with no long press active does nothing harmful.
    /// </summary>
    private void CancelMeasurementLongPress()
    {
        _measurementLongPressCancellation?.Cancel();
        _measurementLongPressCancellation?.Dispose();
        _measurementLongPressCancellation = null;
        var pointer = _measurementLongPressPointer;
        _measurementLongPressPointer = null;
        pointer?.Capture(null);
        _measurementLongPressTarget = null;
        _deferredMeasurementClickPoint = null;
        _measurementLongPressTriggered = false;
    }

    /// <summary>
    /// Like SelectAnnotationDirectly, but it also ends any control-point drag and releases the edit
    /// pointer capture before redrawing.
    /// </summary>
    private void SelectMeasurementDirectly(int index, string status)
    {
        if (index < 0 || index >= _measurements.Count)
            return;

        SetMeasurementTool(MeasurementTool.None);
        _annotationInputMode = AnnotationInputMode.None;
        _measurementEditMode = true;
        _selectedMeasurementIndex = index;
        _selectedAnnotationIndex = null;
        _draggingMeasurementControlPointIndex = null;
        ReleaseMeasurementEditPointerCapture();
        SetToolButtonState(SelectMeasurementButton, true);
        SetToolButtonState(DrawAnnotationButton, false);
        SetToolButtonState(TextAnnotationButton, false);
        UpdateMeasurementOverlayHitTesting();
        RedrawMeasurements(true);
        UpdateMeasurementStatus(status);
    }

    /// <summary>
    /// Works in two passes over DrawingOrder. First it looks for any vertex within 56 pixels; then,
    /// with a 16-pixel radius, for a measurement body. A vertex hit on any measurement therefore
    /// wins over a body hit. On a miss, selected is -1.
    /// </summary>
    private bool TryHitMeasurement(Point pointer, out int selected)
    {
        selected = -1;
        if (_measurements.Count == 0)
            return false;

        foreach (var index in DrawingOrder())
        {
            foreach (var point in _measurements[index].Points)
            {
                if (TryImageToDisplay(point, out var display) &&
                    DistanceSquared(pointer, display) <= 56 * 56)
                {
                    selected = index;
                    return true;
                }
            }
        }

        foreach (var index in DrawingOrder())
        {
            if (IsMeasurementBodyHit(_measurements[index], pointer, 16))
            {
                selected = index;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Drops points that cannot be mapped to the display, and returns false when none remain. Each
    /// tool is then tested against its own shape.
    /// </summary>
    private bool IsMeasurementBodyHit(MeasurementItem measurement, Point pointer, double radius)
    {
        var points = measurement.Points
            .Select(point => TryImageToDisplay(point, out var display) ? (Point?)display : null)
            .Where(point => point is not null)
            .Select(point => point!.Value)
            .ToArray();

        if (points.Length == 0)
            return false;

        var toDisplay = (ImageCoordinate point) =>
            TryImageToDisplay(point, out var display) ? display : default;

        var twoPointOutline = (Point start, Point end) =>
            DistanceToSegment(pointer, start, end) <= radius;

        var polylineHit = (bool closed) =>
        {
            for (var index = 1; index < points.Length; index++)
                if (twoPointOutline(points[index - 1], points[index]))
                    return true;
            return closed && twoPointOutline(points[^1], points[0]);
        };

        // Builds the axis-aligned rectangle from two opposite corners. For example, (0, 0) and
        // (10, 5) add the corners (10, 0) and (0, 5), and all four edges are tested.
        var rectangleHit = (Point first, Point opposite) =>
        {
            var second = new Point(opposite.X, first.Y);
            var fourth = new Point(first.X, opposite.Y);
            return twoPointOutline(first, second) ||
                   twoPointOutline(second, opposite) ||
                   twoPointOutline(opposite, fourth) ||
                   twoPointOutline(fourth, first);
        };

        // Tests the segments between consecutive samples. With fewer than two samples the range is
        // empty, so the result is false.
        var sampledHit = (Point[] samples) =>
            Enumerable.Range(1, Math.Max(0, samples.Length - 1))
                .Any(index => twoPointOutline(samples[index - 1], samples[index]));

        // For Circle, points[0] is the centre and the distance to points[1] is the radius. The
        // ring or the radius line counts as a hit. For example, centre (0, 0), edge (100, 0) and
        // pointer (0, 110) differ by 10, which is within 16.
        return measurement.Tool switch
        {
            MeasurementTool.Point => DistanceSquared(pointer, points[0]) <= radius * radius,
            MeasurementTool.ManualCalibration or MeasurementTool.Distance =>
                points.Length >= 2 && twoPointOutline(points[0], points[1]),
            MeasurementTool.Angle =>
                points.Length >= 3 &&
                (twoPointOutline(points[0], points[1]) || twoPointOutline(points[1], points[2])),
            MeasurementTool.Square =>
                points.Length >= 2 && rectangleHit(points[0], points[1]),
            MeasurementTool.Circle when points.Length >= 2 =>
                Math.Abs(Math.Sqrt(DistanceSquared(points[0], pointer)) -
                         Math.Sqrt(DistanceSquared(points[0], points[1]))) <= radius ||
                DistanceToSegment(pointer, points[0], points[1]) <= radius,
            MeasurementTool.ThreePointCircle when
                TryCircleThroughThreePoints(
                    measurement.Points[0],
                    measurement.Points[1],
                    measurement.Points[2],
                    out var centre,
                    out var radiusImage) &&
                TryImageToDisplay(centre, out var centreDisplay) =>
                Math.Abs(Math.Sqrt(DistanceSquared(centreDisplay, pointer)) -
                         GetDisplayRadius(centre, radiusImage)) <= radius ||
                points.Any(point => DistanceSquared(pointer, point) <= radius * radius),
            MeasurementTool.Arc when
                TryGetArcGeometry(
                    measurement.Points[0],
                    measurement.Points[1],
                    measurement.Points[2],
                    out var centre,
                    out var radiusImage,
                    out var startAngle,
                    out var sweep) =>
                sampledHit(SampleArc(centre, radiusImage, startAngle, sweep)
                    .Select(toDisplay)
                    .ToArray()),
            MeasurementTool.Polygon => polylineHit(true),
            MeasurementTool.Polyline => polylineHit(false),
            MeasurementTool.Curve =>
                sampledHit(SampleSmoothCurve(measurement.Points)
                    .Select(toDisplay)
                    .ToArray()),
            _ => false
        };
    }

    /// <summary>
    /// Avoids a square root. Callers compare the result with the squared radius instead, such as 12
    /// × 12 or 56 × 56.
    /// </summary>
    private static double DistanceSquared(Point a, Point b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        return dx * dx + dy * dy;
    }
}
