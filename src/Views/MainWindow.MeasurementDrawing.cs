/*
 * Draws measurements onto Avalonia canvases, handles the camera buttons and decides which camera
 * resolutions are offered. Measurement points are stored in a measurement coordinate space chosen
 * by GetMeasurementCoordinateSize. They are mapped to and from screen positions through the shared
 * image scale and offset fields read by TryGetImageDisplayTransform. RedrawMeasurementTransient
 * sets _measurementDrawingCanvas to the overlay being drawn for the duration of a draw, and the
 * shape helpers add their elements to MeasurementDrawingCanvas. The resolution policy depends on
 * whether the serial controller reports an identity whose serial number starts with "UM". Without
 * that identity, only the single smallest mode within the unverified size limit is offered.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Text.Json;
using PelveNex.Models;
using PelveNex.Services;
namespace PelveNex.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the transient drawing: either the selected measurement with its edit handles, or
    /// the in-progress draft of the active tool with a rubber-band preview point.
    /// </summary>
    private void RedrawMeasurementTransient()
    {
        // The transient overlay is emptied on every call, so a stale draft or handle set never
        // survives a redraw.
        MeasurementTransientOverlay.Children.Clear();

        // Saves the current drawing target so the finally block can put it back even if a draw
        // throws.
        Canvas? previousOverlay = _measurementDrawingCanvas;
        try
        {
            // Edit mode only takes effect with an in-range selected index; otherwise the draft
            // path below runs instead.
            if (_measurementEditMode
                && _selectedMeasurementIndex is int selectedIndex
                && selectedIndex >= 0
                && selectedIndex < _measurements.Count)
            {
                _measurementDrawingCanvas = MeasurementTransientOverlay;
                MeasurementItem selectedMeasurement = _measurements[selectedIndex];
                // The selected measurement is drawn as completed, for example with its polygon
                // closed and its completed brush.
                DrawMeasurement(
                    selectedMeasurement.Tool,
                    selectedMeasurement.Points,
                    selectedMeasurement.ResultText,
                    true);
                DrawMeasurementEditHandles(selectedMeasurement);
                // Returns before the foreground overlay is cleared, so foreground content is left
                // untouched while editing.
                return;
            }

            MeasurementForegroundOverlay.Children.Clear();
            _measurementDrawingCanvas = MeasurementForegroundOverlay;
            if (_activeMeasurementTool != MeasurementTool.None)
            {
                // Only the active tool's own pending points are previewed; drafts held for other
                // tools are not drawn here.
                IReadOnlyList<ImageCoordinate> draftPoints =
                    _pendingMeasurementPoints[_activeMeasurementTool];
                if (draftPoints.Count > 0)
                {
                    IReadOnlyList<ImageCoordinate> previewPoints = draftPoints;
                    // The hover position is appended as a provisional next vertex, except for the
                    // Point tool. ToArray makes a new list, so the stored draft is not changed.
                    if (_measurementPreviewPoint is ImageCoordinate previewPoint
                        && _activeMeasurementTool != MeasurementTool.Point)
                    {
                        previewPoints = draftPoints.Append(previewPoint).ToArray();
                    }

                    // The label is computed from the committed draft points only, so the hover
                    // position never changes the displayed value.
                    DrawMeasurement(
                        _activeMeasurementTool,
                        previewPoints,
                        GetPendingMeasurementLabel(
                            _activeMeasurementTool,
                            draftPoints),
                        false);
                }
            }
        }
        finally
        {
            // Restores the previous target so later drawing calls go where they did before this
            // redraw.
            _measurementDrawingCanvas = previousOverlay;
        }
    }

    /// <summary>
    /// Builds a plain copy of every measurement's tool and points, together with the current
    /// coordinate size, for the recording overlay.
    /// </summary>
    private void UpdateRecordingOverlaySnapshot()
    {
        (double width, double height) = GetMeasurementCoordinateSize();
        RecordingMeasurement[] measurements = _measurements
            .Select(item => new RecordingMeasurement(
                item.Tool,
                item.Points
                    .Select(point => new RecordingPoint(point.X, point.Y))
                    .ToArray()))
            .ToArray();
        // Volatile.Write publishes the new snapshot reference, so a reader using a volatile read
        // sees a fully built object rather than a partly built one.
        Volatile.Write(
            ref _recordingOverlaySnapshot,
            new RecordingOverlaySnapshot(measurements, width, height));
    }

    /// <summary>
    /// Points that cannot be mapped to the screen are skipped. The index-based shapes below
    /// therefore work on the surviving points, while ThreePointCircle, Arc and Curve work on the
    /// original image points.
    /// </summary>
    private void DrawMeasurement(
        MeasurementTool tool,
        IReadOnlyList<ImageCoordinate> points,
        string? label,
        bool completed)
    {
        List<Point> displayPoints = new(points.Count);
        IBrush markerBrush = GetMeasurementBrush(tool, completed);
        foreach (ImageCoordinate imagePoint in points)
        {
            if (!TryImageToDisplay(imagePoint, out Point displayPoint))
            {
                continue;
            }

            displayPoints.Add(displayPoint);
            DrawCross(displayPoint, markerBrush);
        }

        // If no point could be mapped, nothing else is drawn, and that includes the label.
        if (displayPoints.Count == 0)
        {
            return;
        }

        // Distance and manual calibration share a look: the segment plus a perpendicular tick at
        // each end.
        if ((tool == MeasurementTool.Distance
                || tool == MeasurementTool.ManualCalibration)
            && displayPoints.Count >= 2)
        {
            DrawDistanceEndpointPerpendiculars(
                displayPoints[0],
                displayPoints[1],
                markerBrush);
            DrawContrastedSegment(
                displayPoints[0], displayPoints[1], markerBrush);
        }
        else if (tool == MeasurementTool.Angle && displayPoints.Count >= 2)
        {
            DrawContrastedSegment(displayPoints[0], displayPoints[1], markerBrush);
            // An angle with only two points so far shows just its first arm.
            if (displayPoints.Count >= 3)
            {
                DrawContrastedSegment(
                    displayPoints[1], displayPoints[2], markerBrush);
            }
        }
        else if (tool == MeasurementTool.Circle && displayPoints.Count >= 2)
        {
            // The first point is the centre, and the on-screen distance to the second point is the
            // radius, so the circle is sized in display space.
            DrawMeasurementCircle(
                displayPoints[0],
                DisplayDistance(displayPoints[0], displayPoints[1]),
                markerBrush);
            DrawContrastedSegment(displayPoints[0], displayPoints[1], markerBrush);
        }
        else if (tool == MeasurementTool.Square && displayPoints.Count >= 2)
        {
            DrawMeasurementRectangle(displayPoints[0], displayPoints[1], markerBrush);
        }
        else if (tool == MeasurementTool.ThreePointCircle
            && points.Count >= 3
            && TryCircleThroughThreePoints(
                points[0], points[1], points[2], out ImageCoordinate center, out double radius)
            && TryImageToDisplay(center, out Point displayCenter))
        {
            // The image-space radius is converted separately because the centre mapping alone does
            // not give a display length.
            double displayRadius = GetDisplayRadius(center, radius);
            DrawMeasurementCircle(displayCenter, displayRadius, markerBrush);
        }
        else if (tool == MeasurementTool.Arc
            && points.Count >= 3
            && TryGetArcGeometry(
                points[0],
                points[1],
                points[2],
                out ImageCoordinate arcCenter,
                out double arcRadius,
                out double startAngle,
                out double sweep))
        {
            // The arc is sampled into image points, and those go through the image-to-display path
            // of DrawImagePolyline.
            IReadOnlyList<ImageCoordinate> arcPoints =
                SampleArc(arcCenter, arcRadius, startAngle, sweep);
            DrawImagePolyline(arcPoints, markerBrush, false);
        }
        else if (tool == MeasurementTool.Polygon)
        {
            // A polygon is closed only once completed; a draft stays an open chain.
            DrawDisplayPolyline(displayPoints, markerBrush, completed);
        }
        else if (tool == MeasurementTool.Polyline)
        {
            DrawDisplayPolyline(displayPoints, markerBrush, false);
        }
        else if (tool == MeasurementTool.Curve)
        {
            IReadOnlyList<ImageCoordinate> curvePoints = SampleSmoothCurve(points);
            DrawImagePolyline(curvePoints, markerBrush, false);
        }

        if (string.IsNullOrWhiteSpace(label))
        {
            return;
        }

        TextBlock text = new()
        {
            Text = label,
            Foreground = Brushes.White,
            Background = MeasurementLabelBackgroundBrush,
            Padding = new Thickness(4, 2),
            FontSize = 12
        };
        // The label sits 8 px right of and 8 px below the last mapped point, which for a draft is
        // the hover position when one was appended.
        Point labelPoint = displayPoints[^1];
        Canvas.SetLeft(text, labelPoint.X + 8);
        Canvas.SetTop(text, labelPoint.Y + 8);
        MeasurementDrawingCanvas.Children.Add(text);
    }

    private static IBrush GetMeasurementBrush(MeasurementTool tool, bool completed)
    {
        // Tools without a specific brush fall back to a default that differs between completed and
        // pending drawings.
        return tool switch
        {
            MeasurementTool.ManualCalibration => MeasurementManualCalibrationBrush,
            MeasurementTool.Point => MeasurementPointBrush,
            MeasurementTool.Distance => MeasurementDistanceBrush,
            MeasurementTool.Angle => MeasurementAngleBrush,
            MeasurementTool.Circle => MeasurementCircleBrush,
            MeasurementTool.Square => MeasurementSquareBrush,
            MeasurementTool.ThreePointCircle => MeasurementThreePointCircleBrush,
            MeasurementTool.Arc => MeasurementArcBrush,
            MeasurementTool.Polygon => MeasurementPolygonBrush,
            MeasurementTool.Polyline => MeasurementPolylineBrush,
            MeasurementTool.Curve => MeasurementCurveBrush,
            _ => completed ? MeasurementCompletedDefaultBrush : MeasurementPendingDefaultBrush
        };
    }

    /// <summary>
    /// Draws a tick through each endpoint of a distance, at right angles to the segment.
    /// </summary>
    private void DrawDistanceEndpointPerpendiculars(
        Point start,
        Point end,
        IBrush brush)
    {
        double axisX = end.X - start.X;
        double axisY = end.Y - start.Y;
        double axisLength = Math.Sqrt(axisX * axisX + axisY * axisY);
        double overlayWidth = MeasurementOverlay.Bounds.Width;
        double overlayHeight = MeasurementOverlay.Bounds.Height;
        // Skips the ticks when the endpoints are within 0.5 px, where the direction is unreliable,
        // or when the overlay has no laid-out size yet.
        if (axisLength <= 0.5 || overlayWidth <= 0 || overlayHeight <= 0)
        {
            return;
        }

        // Each tick extends one eighth of the smaller overlay side on each side of the endpoint.
        // An 800x600 overlay gives a half length of 75 and a 150 px tick.
        double halfLength = Math.Min(overlayWidth, overlayHeight) * 0.125;
        // Rotating the axis by 90 degrees gives the unit normal. For an axis of (3,4) with length
        // 5, the normal is (-0.8,0.6).
        double unitX = -axisY / axisLength;
        double unitY = axisX / axisLength;
        double offsetX = unitX * halfLength;
        double offsetY = unitY * halfLength;

        foreach (Point endpoint in new[] { start, end })
        {
            DrawContrastedSegment(
                new Point(endpoint.X - offsetX, endpoint.Y - offsetY),
                new Point(endpoint.X + offsetX, endpoint.Y + offsetY),
                brush,
                2.25);
        }
    }

    /// <summary>
    /// Draws a 20 px cross with a 10 px ring at the point.
    /// </summary>
    private void DrawCross(Point point, IBrush brush)
    {
        // The wide outline strokes go down first so the thinner coloured strokes drawn after them
        // sit on top, edged by the outline colour.
        DrawLine(
            new Point(point.X - 10, point.Y),
            new Point(point.X + 10, point.Y),
            MeasurementOutlineBrush,
            5);
        DrawLine(
            new Point(point.X, point.Y - 10),
            new Point(point.X, point.Y + 10),
            MeasurementOutlineBrush,
            5);
        DrawLine(new Point(point.X - 10, point.Y), new Point(point.X + 10, point.Y), brush, 2.5);
        DrawLine(new Point(point.X, point.Y - 10), new Point(point.X, point.Y + 10), brush, 2.5);

        Ellipse dot = new()
        {
            Width = 10,
            Height = 10,
            Stroke = brush,
            StrokeThickness = 2.5
        };
        // Offsetting by half the 10 px size centres the ring on the point.
        Canvas.SetLeft(dot, point.X - 5);
        Canvas.SetTop(dot, point.Y - 5);
        MeasurementDrawingCanvas.Children.Add(dot);
    }

    private void DrawLine(Point start, Point end, IBrush brush, double thickness = 2)
    {
        IList children = MeasurementDrawingCanvas.Children;
        Line line = new()
        {
            StartPoint = start,
            EndPoint = end,
            Stroke = brush,
            StrokeThickness = thickness
        };
        children.Add(line);
    }

    /// <summary>
    /// Inverts the display transform, rejects points outside the source image, then rescales into
    /// measurement coordinates.
    /// </summary>
    private bool TryDisplayToImage(Point displayPoint, out ImageCoordinate imagePoint)
    {
        imagePoint = default;
        if (!TryGetImageDisplayTransform(out double scale, out double offsetX, out double offsetY,
                out double sourceWidth, out double sourceHeight))
        {
            return false;
        }

        // Example: with scale 2 and offset 100, a display X of 300 gives a scene X of 100. With a
        // source width of 640 and a coordinate width of 1280, that becomes an image X of 200.
        double sceneX = (displayPoint.X - offsetX) / scale;
        double sceneY = (displayPoint.Y - offsetY) / scale;
        // Clicks in the letterbox area around the image fail here instead of being clamped onto
        // the image edge.
        if (sceneX < 0 || sceneY < 0 || sceneX > sourceWidth || sceneY > sourceHeight)
        {
            return false;
        }

        (double coordinateWidth, double coordinateHeight) = GetMeasurementCoordinateSize();
        if (coordinateWidth <= 0 || coordinateHeight <= 0)
        {
            return false;
        }

        // Clamping to size minus one keeps a click exactly on the right or bottom edge inside the
        // last pixel.
        imagePoint = new ImageCoordinate(
            Math.Clamp(sceneX * coordinateWidth / sourceWidth, 0, coordinateWidth - 1),
            Math.Clamp(sceneY * coordinateHeight / sourceHeight, 0, coordinateHeight - 1));
        return true;
    }

    /// <summary>
    /// Forward mapping from measurement coordinates to the screen. Unlike the inverse, it does no
    /// bounds check, so points outside the image still map.
    /// </summary>
    private bool TryImageToDisplay(ImageCoordinate imagePoint, out Point displayPoint)
    {
        displayPoint = default;
        if (!TryGetImageDisplayTransform(out double scale, out double offsetX, out double offsetY,
                out double sourceWidth, out double sourceHeight))
        {
            return false;
        }

        (double coordinateWidth, double coordinateHeight) = GetMeasurementCoordinateSize();
        if (coordinateWidth <= 0 || coordinateHeight <= 0)
        {
            return false;
        }
        double sceneX = imagePoint.X * sourceWidth / coordinateWidth;
        double sceneY = imagePoint.Y * sourceHeight / coordinateHeight;
        displayPoint = new Point(
            offsetX + sceneX * scale,
            offsetY + sceneY * scale);
        return true;
    }

    /// <summary>
    /// Copies the current scale, offsets and source size. It fails when the source size is not
    /// positive or the scale is zero, negative, NaN or infinite; the offsets are passed through
    /// unchecked.
    /// </summary>
    private bool TryGetImageDisplayTransform(
        out double scale,
        out double offsetX,
        out double offsetY,
        out double sourceWidth,
        out double sourceHeight)
    {
        sourceWidth = _imageSourceWidth;
        sourceHeight = _imageSourceHeight;

        if (sourceWidth <= 0
            || sourceHeight <= 0
            || _imageScale <= 0
            || !double.IsFinite(_imageScale))
        {
            scale = offsetX = offsetY = 0;
            return false;
        }

        scale = _imageScale;
        offsetX = _imageOffsetX;
        offsetY = _imageOffsetY;
        return scale > 0;
    }

    /// <summary>
    /// Chooses the measurement coordinate size in priority order: loaded media, the selected UVC
    /// mode, the selected Raspberry Pi mode, the displayed image source and finally the last
    /// rendered frame.
    /// </summary>
    private (double Width, double Height) GetMeasurementCoordinateSize()
    {
        if (_loadedMediaActive && _loadedMediaWidth > 0 && _loadedMediaHeight > 0)
        {
            return (_loadedMediaWidth, _loadedMediaHeight);
        }

        if (_selectedResolutionOption?.UvcMode is { } uvcMode)
        {
            return (uvcMode.Width, uvcMode.Height);
        }

        if (_selectedResolutionOption?.RpiMode is { } rpiMode)
        {
            return (rpiMode.Width, rpiMode.Height);
        }

        if (_imageSourceWidth > 0 && _imageSourceHeight > 0)
        {
            return (_imageSourceWidth, _imageSourceHeight);
        }

        // This last fallback may be zero, which the coordinate mappings treat as failure.
        return (_lastRenderedFrameWidth, _lastRenderedFrameHeight);
    }

    /// <summary>
    /// The live button means different things by state: it closes loaded media if any, otherwise
    /// resumes after a freeze, otherwise starts the selected camera.
    /// </summary>
    private async void OnCameraLiveClick(
        object? sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        // All three camera buttons refuse to act while an engineering hardware operation is
        // running and report why in the status text.
        if (IsEngineeringHardwareOperationInProgress)
        {
            StatusMessageText.Text = "Camera controls are locked by the active Engineering Mode test.";
            return;
        }
        if (_loadedMediaActive)
        {
            await CloseLoadedMediaAsync("CAMERA LIVE button");
        }
        else if (_isFrozen)
        {
            await ResumeLiveAfterFreezeAsync();
        }
        else
        {
            await StartSelectedCameraAsync(false);
        }
    }

    private async void OnCameraStopClick(
        object? sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (IsEngineeringHardwareOperationInProgress)
        {
            StatusMessageText.Text = "Camera controls are locked by the active Engineering Mode test.";
            return;
        }
        // Pending reconnect recovery is cleared before the stop, so it is not left pending after
        // an explicit stop.
        ClearControllerReconnectCameraRecovery();
        await StopCameraAsync("Camera stopped");
    }

    private async void OnCameraRescanClick(
        object? sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (IsEngineeringHardwareOperationInProgress)
        {
            StatusMessageText.Text = "Camera controls are locked by the active Engineering Mode test.";
            return;
        }
        // Rescans with the window's lifetime token, so closing the window cancels the scan, and
        // resets diagnostics for the new attempt.
        await ScanAndStartCameraAsync(
            _windowLifetimeCancellation.Token, resetDiagnostics: true,
            diagnosticContext: "Manual RESCAN requested.");
    }

    /// <summary>
    /// True only while the serial link is connected and the live controller serial number starts
    /// with "UM", ignoring case.
    /// </summary>
    private bool IsVerifiedUmMicroscopeConnected
    {
        get
        {
            return _serial.IsConnected
                && !string.IsNullOrWhiteSpace(_serial.ControllerSerialNumber)
                && _serial.ControllerSerialNumber.StartsWith(
                    "UM",
                    StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Checks the retained verified identity instead of the live connection, so it can stay true
    /// when the serial link is not connected.
    /// </summary>
    private bool HasRetainedVerifiedUmIdentity
    {
        get
        {
            string? serialNumber = _serial.VerifiedIdentity?.SerialNumber;
            return serialNumber is not null
                && serialNumber.StartsWith(
                    "UM",
                    StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Zero or negative sizes are outside the limit, as are sizes larger than either maximum.
    /// </summary>
    private static bool IsWithinUnverifiedCameraLimit(int width, int height)
    {
        return width > 0
               && height > 0
               && width <= UnverifiedCameraMaximumWidth
               && height <= UnverifiedCameraMaximumHeight;
    }

    /// <summary>
    /// Picks the single smallest-area mode within the unverified limit, with width and then height
    /// breaking area ties. For example, 320x240 (76,800 pixels) wins over 640x480 (307,200 pixels).
    /// </summary>
    private CameraResolutionOption? GetLowestUnverifiedResolution(
        CameraSourceOption source)
    {
        if (source.Backend == CameraBackend.UsbUvc
            && source.UvcDevice is not null)
        {
            // Modes with a non-positive frame rate are dropped. The area is computed as long so
            // the multiplication cannot overflow int.
            UvcCameraMode? mode = source.UvcDevice.Modes
                .Where(candidate =>
                    IsWithinUnverifiedCameraLimit(
                        candidate.Width,
                        candidate.Height)
                    && candidate.FrameRate > 0)
                .GroupBy(candidate => (candidate.Width, candidate.Height))
                .OrderBy(group => (long)group.Key.Width * group.Key.Height)
                .ThenBy(group => group.Key.Width)
                .ThenBy(group => group.Key.Height)
                .Select(group =>
                    group
                        .OrderBy(candidate =>
                            candidate.PixelFormat.Equals(
                                "MJPG",
                                StringComparison.OrdinalIgnoreCase)
                                || candidate.PixelFormat.Equals(
                                    "JPEG",
                                    StringComparison.OrdinalIgnoreCase)
                                    ? 0
                                    : 1)
                        .ThenByDescending(
                            candidate => candidate.FrameRate)
                        .First())
                .FirstOrDefault();

            return mode is null
                ? null
                : CameraResolutionOption.FromUvc(mode);
        }

        if (source.Backend == CameraBackend.RaspberryPi
            && source.RpiDevice is not null)
        {
            // Raspberry Pi modes have no pixel format preference; after size, the highest frame
            // rate decides.
            RpiCameraMode? mode = source.RpiDevice.Modes
                .Where(candidate =>
                    IsWithinUnverifiedCameraLimit(
                        candidate.Width,
                        candidate.Height)
                    && candidate.FrameRate > 0)
                .OrderBy(candidate =>
                    (long)candidate.Width * candidate.Height)
                .ThenBy(candidate => candidate.Width)
                .ThenBy(candidate => candidate.Height)
                .ThenByDescending(candidate => candidate.FrameRate)
                .FirstOrDefault();

            return mode is null
                ? null
                : CameraResolutionOption.FromRpi(mode);
        }

        return null;
    }

    /// <summary>
    /// Without a verified controller, at most one option is offered: the lowest unverified mode, or
    /// none. With one, UVC sources get the service's safe preview modes and Raspberry Pi sources
    /// get every mode. Other backends, or a missing device, get an empty list.
    /// </summary>
    private IReadOnlyList<CameraResolutionOption>
        GetPolicyResolutionOptions(CameraSourceOption source)
    {
        if (!IsVerifiedUmMicroscopeConnected)
        {
            CameraResolutionOption? lowest =
                GetLowestUnverifiedResolution(source);
            return lowest is null
                ? Array.Empty<CameraResolutionOption>()
                : new[] { lowest };
        }

        return source.Backend switch
        {
            CameraBackend.UsbUvc when source.UvcDevice is not null
                => UvcCameraService.GetSafePreviewModes(source.UvcDevice)
                    .Select(CameraResolutionOption.FromUvc)
                    .ToArray(),
            CameraBackend.RaspberryPi when source.RpiDevice is not null
                => source.RpiDevice.Modes
                    .Select(CameraResolutionOption.FromRpi)
                    .ToArray(),
            _ => Array.Empty<CameraResolutionOption>()
        };
    }
}
