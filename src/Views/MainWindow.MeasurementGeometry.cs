/*
 * Restores the image tools from a saved case, releases the image-tool timers and buffers, and
 * implements finishing and geometry for the measurement tools. RestoreImageFeatureState first
 * clears recognition and analysis state. It then reads the case and image schema versions to
 * choose between normalized source-relative values and legacy pixel values, and validates or
 * clamps each value before passing it to the UI setters. Points for an open measurement build up
 * per tool in _pendingMeasurementPoints. Finishing turns them into an item in _measurements, takes
 * an undo snapshot and remembers the item for a right-click undo. Static helpers compute areas,
 * path lengths, Catmull-Rom samples, circumcircles and arc sweeps, and the drawing helpers add
 * shapes to MeasurementDrawingCanvas.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using PelveNex.Models;
using PelveNex.Services;
using ZXing;
using ZXing.Common;

namespace PelveNex.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// savedWidth and savedHeight are the saved frame size, used only to turn legacy pixel
    /// positions into 0..1 fractions. Every recognition and analysis field is cleared before
    /// anything is restored, so nothing from the previous case survives.
    /// </summary>
    private void RestoreImageFeatureState(VixCaseState state, int savedWidth, int savedHeight)
    {
        // Image sub-schema fields are honoured only when the case itself is schema 2 or newer.
        // Example: case v2 with image v3 gives sourceGeometry and pipModeFromImage true and
        // extendedImage false; case v1 makes all three false whatever the image version.
        var strict = state.SchemaVersion >= 2;
        _analysisKind = ViewAnalysisKind.None;
        // Written with Volatile.Write so that other threads reading the field with volatile reads
        // see the cleared value.
        Volatile.Write(ref _latestAnalysisPublication, null);
        _renderedAnalysisPublication = null;
        _barcodeResult = null;
        _recognizedText = null;
        _recognitionResultIsBarcode = false;
        SetRecognitionUrl(null);
        RecognitionOverlay.Children.Clear();
        RecognitionResultPanel.IsVisible = false;
        RecognitionSaveButton.IsEnabled = false;

        // A missing image section is replaced by a default object, so the member reads below need
        // no null checks.
        var image = state.ImageProcessing ?? new VixImageState();
        var sourceGeometry = strict && image.SchemaVersion >= 2;
        var pipModeFromImage = strict && image.SchemaVersion >= 3;
        var extendedImage = strict && image.SchemaVersion >= 4;
        var roi = sourceGeometry ? image.RoiSize : state.ViewRoiSize;
        // Only these ROI sizes are accepted; any other saved value becomes 0.
        if (roi is not (ViewRoiFull or 0 or 200 or 400 or 800))
        {
            roi = 0;
        }

        // Legacy cases store the ROI centre in pixels, so it is divided by the saved width; for
        // example X 960 in a 1920-wide frame gives 0.5. A missing centre or a zero width gives
        // 0.5. Newer cases store the fraction directly, and ClampFinite replaces NaN or infinity
        // with 0.5.
        _viewRoiCenterX = !sourceGeometry
            ? state.ViewRoiCenter is { } legacyCentre && savedWidth > 0
                ? Math.Clamp(legacyCentre.X / savedWidth, 0, 1)
                : 0.5
            : ClampFinite(image.RoiCenterX, 0.5);
        _viewRoiCenterY = !sourceGeometry
            ? state.ViewRoiCenter is { } legacyCentreY && savedHeight > 0
                ? Math.Clamp(legacyCentreY.Y / savedHeight, 0, 1)
                : 0.5
            : ClampFinite(image.RoiCenterY, 0.5);
        SetViewRoi(roi);

        // Same normalization for the PiP source point, but the legacy point is not nullable, so
        // only the saved size decides between scaling and the 0.5 fallback.
        _pipSourceX = sourceGeometry
            ? ClampFinite(image.PipSourceX, 0.5)
            : savedWidth > 0
                ? Math.Clamp(state.PipSourcePoint.X / savedWidth, 0, 1)
                : 0.5;
        _pipSourceY = sourceGeometry
            ? ClampFinite(image.PipSourceY, 0.5)
            : savedHeight > 0
                ? Math.Clamp(state.PipSourcePoint.Y / savedHeight, 0, 1)
                : 0.5;
        // Clamped into the valid index range of PipMagnifications; for example, a saved 9 with
        // five entries becomes 4.
        _pipMagnificationIndex = Math.Clamp(sourceGeometry
            ? image.PipMagnificationIndex
            : state.PipMagnificationIndex,
            0,
            PipMagnifications.Length - 1);
        var pipMode = pipModeFromImage ? image.PipMode : state.PipMode;
        // A null or unrecognised mode string, matched case-insensitively, falls back to Fixed.
        _pipMode = Enum.TryParse(pipMode, ignoreCase: true,
            out PipDisplayMode restoredPipMode)
            ? restoredPipMode
            : PipDisplayMode.Fixed;
        var pipVisible = sourceGeometry
            ? image.PipVisible
            : state.PipVisible;
        // The saved lock is kept only in Fixed mode; in any other mode _pipLocked is false.
        _pipLocked = _pipMode == PipDisplayMode.Fixed && (sourceGeometry
            ? image.PipLocked
            : state.PipLocked);

        if (pipVisible)
        {
            SetPipMagnification(CurrentPipMagnification);
            SetToolButtonState(PipLockButton, _pipLocked);
            UpdatePipStatus();
        }
        else
        {
            DisablePip();
        }

        // Grid sizes from newer cases are clamped to 3..55 columns and 3..39 rows; legacy cases
        // always get a 7 x 5 grid.
        _fieldColumns = sourceGeometry
            ? Math.Clamp(image.FieldColumns, 3, 55)
            : 7;
        _fieldRows = sourceGeometry
            ? Math.Clamp(image.FieldRows, 3, 39)
            : 5;
        // Reset before the per-kind ROIs are restored; for images older than schema 4, no restore
        // call follows.
        _initializedAnalysisRois = ViewAnalysisKind.None;
        if (extendedImage)
        {
            RestoreAnalysisRoiState(ViewAnalysisKind.Histogram,
                image.HistogramRoi);
            RestoreAnalysisRoiState(ViewAnalysisKind.Focus, image.FocusRoi);
            RestoreAnalysisRoiState(ViewAnalysisKind.Color, image.ColorRoi);
        }
        // ViewAnalysisKind values are combined with bitwise OR. A newer case whose string fails to
        // parse falls back to the legacy booleans, as legacy cases do. Example: legacy histogram
        // and colour flags give Histogram | Color.
        var restoredAnalysis = sourceGeometry &&
                               Enum.TryParse(image.AnalysisKind, ignoreCase: true,
                                   out ViewAnalysisKind parsedAnalysis)
            ? parsedAnalysis
            : (state.HistogramVisible ? ViewAnalysisKind.Histogram : ViewAnalysisKind.None) |
              (state.FocusCurveVisible ? ViewAnalysisKind.Focus : ViewAnalysisKind.None) |
              (state.ColorAnalysisVisible ? ViewAnalysisKind.Color : ViewAnalysisKind.None);
        SetAnalysisKinds(restoredAnalysis);

        // OCR text wins over QR text when both are saved, and only one result is shown. Legacy
        // cases restore neither.
        _recognizedText = sourceGeometry ? image.LastOcrText : null;
        if (!string.IsNullOrWhiteSpace(_recognizedText))
        {
            _recognitionResultIsBarcode = false;
            RecognitionResultPanel.IsVisible = true;
            RecognitionResultTitle.Text = "TEXT OCR · VIX";
            RecognitionResultText.Text = _recognizedText;
            ResetRecognitionTextSelection();
            RecognitionSaveButton.IsEnabled = true;
            // The first http URL found in the text becomes the result's link, or none if there is
            // no URL.
            SetRecognitionUrl(ViewRecognitionService.ExtractFirstHttpUrl(_recognizedText));
        }
        else if (sourceGeometry && !string.IsNullOrWhiteSpace(image.LastQrText))
        {
            _recognitionResultIsBarcode = true;
            RecognitionResultPanel.IsVisible = true;
            RecognitionResultTitle.Text = "QR / BARCODE · VIX";
            RecognitionResultText.Text = image.LastQrText;
            ResetRecognitionTextSelection();
            RecognitionSaveButton.IsEnabled = true;
            SetRecognitionUrl(ViewRecognitionService.ExtractFirstHttpUrl(image.LastQrText));
        }
        // InferImageMenuCategory reads _analysisKind and the PiP state, so this fallback must run
        // after SetAnalysisKinds and the PiP branch above.
        var category = sourceGeometry &&
                       Enum.TryParse(image.ActiveCategory, ignoreCase: true,
                           out ImageMenuCategory parsedCategory)
            ? parsedCategory
            : InferImageMenuCategory();
        ShowRestoredImageCategory(category);
        // Overlays and any frozen or fusion image are redrawn last, once all restored fields are
        // in place.
        UpdateImageFeatureOverlays(false);
        RenderFrozenImageIfAvailable();
        RenderStaticFusionIfActive();
    }

    /// <summary>
    /// Chooses a submenu from the live state in priority order: any active analysis, then a visible
    /// PiP, then the processing mode group. Modes not listed, and no mode, map to Color.
    /// </summary>
    private ImageMenuCategory InferImageMenuCategory()
    {
        if (_analysisKind != ViewAnalysisKind.None)
        {
            return ImageMenuCategory.Analyze;
        }

        if (_pipVisible)
        {
            return ImageMenuCategory.Pip;
        }

        return _imageProcessingMode switch
        {
            ImageProcessingMode.Gray or ImageProcessingMode.Binary or
                ImageProcessingMode.AdaptiveBinary or ImageProcessingMode.Clahe =>
                ImageMenuCategory.Gray,
            ImageProcessingMode.Edge or ImageProcessingMode.SobelX or
                ImageProcessingMode.SobelY or ImageProcessingMode.Canny =>
                ImageMenuCategory.Edge,
            ImageProcessingMode.Jet or ImageProcessingMode.Hot or
                ImageProcessingMode.Turbo => ImageMenuCategory.Map,
            ImageProcessingMode.Sharp or ImageProcessingMode.Emboss or
                ImageProcessingMode.Invert => ImageMenuCategory.Fx,
            _ => ImageMenuCategory.Color
        };
    }

    /// <summary>
    /// Color and any unlisted category share the default branch.
    /// </summary>
    private void ShowRestoredImageCategory(ImageMenuCategory category)
    {
        switch (category)
        {
            case ImageMenuCategory.Roi:
                ShowImageCategory(ImageRoiSubmenuPanel, RoiCategoryButton);
                break;
            case ImageMenuCategory.Overlay:
                ShowImageCategory(ImageOverlaySubmenuPanel, OverlayCategoryButton);
                break;
            case ImageMenuCategory.Pip:
                ShowImageCategory(ImagePipSubmenuPanel, PipCategoryButton);
                break;
            case ImageMenuCategory.Qr:
                ShowImageCategory(ImageQrSubmenuPanel, QrCategoryButton);
                break;
            case ImageMenuCategory.Text:
                ShowImageCategory(ImageTextSubmenuPanel, TextCategoryButton);
                break;
            case ImageMenuCategory.Gray:
                ShowImageCategory(ImageGraySubmenuPanel, GrayCategoryButton);
                break;
            case ImageMenuCategory.Edge:
                ShowImageCategory(ImageEdgeSubmenuPanel, EdgeCategoryButton);
                break;
            case ImageMenuCategory.Map:
                ShowImageCategory(ImageMapSubmenuPanel, MapCategoryButton);
                break;
            case ImageMenuCategory.Fx:
                ShowImageCategory(ImageFxSubmenuPanel, FxCategoryButton);
                break;
            case ImageMenuCategory.Analyze:
                ShowImageCategory(ImageAnalyzeSubmenuPanel, AnalyzeCategoryButton);
                break;
            default:
                ShowImageCategory(ImageColorSubmenuPanel, ColorCategoryButton);
                break;
        }
    }

    /// <summary>
    /// NaN or infinity yields the fallback; finite values are clamped to [0, 1]. Example: 1.3 gives
    /// 1, -0.2 gives 0, NaN with fallback 0.5 gives 0.5.
    /// </summary>
    private static double ClampFinite(double value, double fallback)
    {
        return double.IsFinite(value) ? Math.Clamp(value, 0, 1) : fallback;
    }

    /// <summary>
    /// Each timer is stopped and its Tick handler detached before the reference is dropped, so no
    /// tick runs after disposal. The live-frame fields are cleared under _liveAnalysisFrameGate,
    /// the same lock that guards them elsewhere, so the pending flag and both frame references
    /// change together.
    /// </summary>
    private void DisposeImageTools()
    {
        if (_analysisRoiUpdateTimer is not null)
        {
            _analysisRoiUpdateTimer.Stop();
            _analysisRoiUpdateTimer.Tick -= OnAnalysisRoiUpdateTimerTick;
            _analysisRoiUpdateTimer = null;
        }

        if (_viewRoiUpdateTimer is not null)
        {
            _viewRoiUpdateTimer.Stop();
            _viewRoiUpdateTimer.Tick -= OnViewRoiUpdateTimerTick;
            _viewRoiUpdateTimer = null;
        }

        _pipBitmap?.Dispose();
        _pipBitmap = null;
        _pipPixels = null;
        lock (_liveAnalysisFrameGate)
        {
            _liveAnalysisFramePending = false;
            _pendingLiveAnalysisFrame = null;
            _workingLiveAnalysisFrame = null;
        }
    }

    private void OnCircleMeasureClick(object? sender, RoutedEventArgs e)
        => ToggleMeasurementTool(MeasurementTool.Circle);

    private void OnSquareMeasureClick(object? sender, RoutedEventArgs e)
        => ToggleMeasurementTool(MeasurementTool.Square);

    private void OnThreePointCircleMeasureClick(object? sender, RoutedEventArgs e)
        => ToggleMeasurementTool(MeasurementTool.ThreePointCircle);

    private void OnArcMeasureClick(object? sender, RoutedEventArgs e)
        => ToggleMeasurementTool(MeasurementTool.Arc);

    private void OnPolygonMeasureClick(object? sender, RoutedEventArgs e)
        => ToggleMeasurementTool(MeasurementTool.Polygon);

    private void OnPolylineMeasureClick(object? sender, RoutedEventArgs e)
        => ToggleMeasurementTool(MeasurementTool.Polyline);

    private void OnCurveMeasureClick(object? sender, RoutedEventArgs e)
        => ToggleMeasurementTool(MeasurementTool.Curve);

    private void OnFinishMeasurementClick(object? sender, RoutedEventArgs e)
        => FinishCurrentOpenMeasurement();

    /// <summary>
    /// The thresholds match the minimums in FinishCurrentOpenMeasurement: 3 points for Polygon and
    /// Curve, 2 for Polyline. Every other tool leaves the button disabled.
    /// </summary>
    private void UpdateFinishMeasurementButton()
    {
        FinishMeasureButton.IsEnabled =
            (_activeMeasurementTool == MeasurementTool.Polygon &&
             _pendingMeasurementPoints[MeasurementTool.Polygon].Count >= 3) ||
            (_activeMeasurementTool == MeasurementTool.Polyline &&
             _pendingMeasurementPoints[MeasurementTool.Polyline].Count >= 2) ||
            (_activeMeasurementTool == MeasurementTool.Curve &&
             _pendingMeasurementPoints[MeasurementTool.Curve].Count >= 3);
    }

    /// <summary>
    /// Right-click has three outcomes. Pending points finish the shape. With no pending points, the
    /// last finished item is undone, but only if it belongs to the active tool and is still in
    /// _measurements, which guards against an item already removed another way. Otherwise the user
    /// is told to add points.
    /// </summary>
    private void FinishOrUndoCurrentOpenMeasurement()
    {
        if (_pendingMeasurementPoints[_activeMeasurementTool].Count > 0)
        {
            FinishCurrentOpenMeasurement();
            return;
        }

        if (_lastFinishUndoCandidate is { } candidate &&
            candidate.Tool == _activeMeasurementTool &&
            _measurements.Contains(candidate))
        {
            UndoMeasurementCore();
            _lastFinishUndoCandidate = null;
            UpdateMeasurementStatus(
                $"{GetMeasurementToolName(_activeMeasurementTool)}: last completed object removed by UNDO.");
            UpdateFinishMeasurementButton();
            RedrawMeasurements(true);
            return;
        }

        UpdateMeasurementStatus(
            $"{GetMeasurementToolName(_activeMeasurementTool)}: add points before FINISH.");
    }

    /// <summary>
    /// Only the open-ended tools (polygon, polyline, curve) can be finished here. Too few points
    /// leave the pending list intact, so the user can keep adding points.
    /// </summary>
    private void FinishCurrentOpenMeasurement()
    {
        StopMeasurementPointerUpdates(applyPending: true);
        if (_activeMeasurementTool != MeasurementTool.Polygon &&
            _activeMeasurementTool != MeasurementTool.Polyline &&
            _activeMeasurementTool != MeasurementTool.Curve)
        {
            UpdateMeasurementStatus("FINISH is used for POLY, POLYLINE or CURVE.");
            return;
        }

        var pending = _pendingMeasurementPoints[_activeMeasurementTool];
        var minimum = _activeMeasurementTool is MeasurementTool.Polygon or MeasurementTool.Curve ? 3 : 2;
        if (pending.Count < minimum)
        {
            UpdateMeasurementStatus(
                $"{GetMeasurementToolName(_activeMeasurementTool)} needs at least {minimum} points.");
            UpdateFinishMeasurementButton();
            return;
        }

        // The snapshot is taken before the item is added, so undo returns the list to its state
        // without the item.
        CaptureMeasurementUndoSnapshot();

        var item = CreateMeasurementItem(_activeMeasurementTool, pending);
        _measurements.Add(item);
        // The pending list is cleared only after the item has been built from it, and the preview
        // point is dropped so no rubber-band segment remains.
        pending.Clear();
        _measurementPreviewPoint = null;
        // Remembered so that the next right-click with no pending points can undo this item.
        _lastFinishUndoCandidate = item;
        UpdateFinishMeasurementButton();
        UpdateMeasurementStatus(item.ResultText + " · right-click again for UNDO");
        RedrawMeasurements(true);
    }

    private static string GetMeasurementToolName(MeasurementTool tool)
    {
        return tool switch
        {
            MeasurementTool.ManualCalibration => "MAN CAL",
            MeasurementTool.Point => "POINT",
            MeasurementTool.Distance => "DIST",
            MeasurementTool.Angle => "ANGLE",
            MeasurementTool.Circle => "CIRC",
            MeasurementTool.Square => "SQUARE",
            MeasurementTool.ThreePointCircle => "3P CIRC",
            MeasurementTool.Arc => "ARC",
            MeasurementTool.Polygon => "POLY",
            MeasurementTool.Polyline => "POLYLINE",
            MeasurementTool.Curve => "CURVE",
            _ => "MEAS"
        };
    }

    /// <summary>
    /// Polygon, Polyline, Curve and unknown tools fall to the default of 1; the first three end
    /// through FINISH instead of a fixed count.
    /// </summary>
    private static int GetRequiredMeasurementPointCount(MeasurementTool tool)
    {
        return tool switch
        {
            MeasurementTool.Point => 1,
            MeasurementTool.ManualCalibration or MeasurementTool.Distance or
                MeasurementTool.Circle or MeasurementTool.Square => 2,
            MeasurementTool.Angle or MeasurementTool.ThreePointCircle or MeasurementTool.Arc => 3,
            _ => 1
        };
    }

    /// <summary>
    /// The live label uses the saved points plus the hover preview, if there is one, so circle,
    /// square and arc values follow the pointer. The polygon, polyline and curve labels count only
    /// saved points. Tools without enough points, or with degenerate geometry, get an empty string.
    /// </summary>
    private string GetPendingMeasurementLabel(
        MeasurementTool tool,
        IReadOnlyList<ImageCoordinate> savedPoints)
    {
        var candidatePoints = savedPoints.ToList();
        if (_measurementPreviewPoint is { } preview)
        {
            candidatePoints.Add(preview);
        }

        // For Circle the first point is the centre and the second lies on the rim, so their
        // distance is the radius. Arc length is radius times absolute sweep; for example, radius
        // 10 with sweep π/2 gives about 15.71.
        return tool switch
        {
            MeasurementTool.Circle when candidatePoints.Count >= 2 =>
                FormatCircleResult("CIRC", Distance(candidatePoints[0], candidatePoints[1])),
            MeasurementTool.Square when candidatePoints.Count >= 2 =>
                FormatSquareResult(candidatePoints[0], candidatePoints[1]),
            MeasurementTool.ThreePointCircle when candidatePoints.Count >= 3 &&
                                                   TryCircleThroughThreePoints(
                                                       candidatePoints[0],
                                                       candidatePoints[1],
                                                       candidatePoints[2],
                                                       out _,
                                                       out var radius) =>
                FormatCircleResult("3P CIRC", radius),
            MeasurementTool.Arc when candidatePoints.Count >= 3 &&
                                     TryGetArcGeometry(
                                         candidatePoints[0],
                                         candidatePoints[1],
                                         candidatePoints[2],
                                         out _, out var radius, out _, out var sweep) =>
                $"ARC: L {FormatMeasuredLength(radius * Math.Abs(sweep))}",
            MeasurementTool.Polygon =>
                $"POLY: {savedPoints.Count} vertices · FINISH",
            MeasurementTool.Polyline =>
                $"POLYLINE: {savedPoints.Count} points · FINISH",
            MeasurementTool.Curve =>
                $"CURVE: {savedPoints.Count} points · FINISH",
            _ => string.Empty
        };
    }

    private string FormatCircleResult(string name, double radius)
    {
        return $"{name}: R {FormatMeasuredLength(radius)} · " +
               $"Ø {FormatMeasuredLength(radius * 2d)}";
    }

    /// <summary>
    /// The two points are opposite corners of an axis-aligned rectangle, so the order does not
    /// matter. Example: (0,0) and (3,4) give W 3, H 4, A 12, D 5.
    /// </summary>
    private string FormatSquareResult(ImageCoordinate first, ImageCoordinate second)
    {
        var width = Math.Abs(second.X - first.X);
        var height = Math.Abs(second.Y - first.Y);
        var diagonal = Distance(first, second);
        return $"SQUARE: W {FormatMeasuredLength(width)} · " +
               $"H {FormatMeasuredLength(height)} · " +
               $"A {FormatMeasuredArea(width * height)} · " +
               $"D {FormatMeasuredLength(diagonal)}";
    }

    /// <summary>
    /// Without a positive, finite calibration the result stays in square pixels. With one, pixels²
    /// are scaled by the square of mm per pixel; for example, 100 px² at 0.1 mm/px gives 1 mm².
    /// </summary>
    private string FormatMeasuredArea(double squarePixels)
    {
        if (_millimetresPerPixel is not { } mmPerPixel ||
            !double.IsFinite(mmPerPixel) ||
            mmPerPixel <= 0)
        {
            return $"{squarePixels:0.00} px²";
        }

        var square = squarePixels * mmPerPixel * mmPerPixel;
        return $"{square:0.######} mm²";
    }

    /// <summary>
    /// Shoelace formula over the closed ring; the modulo index pairs the last vertex with the
    /// first. Example: the unit square (0,0),(1,0),(1,1),(0,1) gives a sum of 2 and an area of 1.
    /// The absolute value makes the winding order irrelevant.
    /// </summary>
    private static double PolygonArea(IReadOnlyList<ImageCoordinate> points)
    {
        if (points.Count < 3)
        {
            return 0;
        }

        var sum = 0d;
        for (var index = 0; index < points.Count; index++)
        {
            var current = points[index];
            var next = points[(index + 1) % points.Count];
            sum += current.X * next.Y - next.X * current.Y;
        }

        return Math.Abs(sum) * 0.5d;
    }

    /// <summary>
    /// Sums consecutive segment lengths; when closed, the closing edge is added only for more than
    /// two points, so a two-point path is not counted twice.
    /// </summary>
    private static double PathLength(IReadOnlyList<ImageCoordinate> points, bool closed)
    {
        var length = 0d;
        for (var index = 1; index < points.Count; index++)
        {
            length += Distance(points[index - 1], points[index]);
        }

        if (closed && points.Count > 2)
        {
            length += Distance(points[^1], points[0]);
        }

        return length;
    }

    /// <summary>
    /// The curve length is approximated by the straight-line length through the dense samples, so
    /// it is slightly below the true curve length.
    /// </summary>
    private static double SmoothCurveLength(IReadOnlyList<ImageCoordinate> controlPoints)
    {
        return PathLength(SampleSmoothCurve(controlPoints), closed: false);
    }

    /// <summary>
    /// Uniform Catmull-Rom spline through the control points, with 18 samples per segment. The
    /// first and last points are repeated as the missing outer neighbours. At t = 1 each segment
    /// lands exactly on p2, so the curve passes through every control point. Four control points
    /// give 3 x 18 + 1 = 55 samples; two or fewer are returned as a copy.
    /// </summary>
    private static IReadOnlyList<ImageCoordinate> SampleSmoothCurve(
        IReadOnlyList<ImageCoordinate> controlPoints)
    {
        if (controlPoints.Count <= 2)
        {
            return controlPoints.ToArray();
        }

        const int segmentSamples = 18;
        var samples = new List<ImageCoordinate>((controlPoints.Count - 1) * segmentSamples + 1)
        {
            controlPoints[0]
        };

        for (var segment = 0; segment < controlPoints.Count - 1; segment++)
        {
            var p0 = segment == 0 ? controlPoints[segment] : controlPoints[segment - 1];
            var p1 = controlPoints[segment];
            var p2 = controlPoints[segment + 1];
            var p3 = segment + 2 < controlPoints.Count ? controlPoints[segment + 2] : p2;

            for (var step = 1; step <= segmentSamples; step++)
            {
                var t = step / (double)segmentSamples;
                var t2 = t * t;
                var t3 = t2 * t;
                var x = 0.5d * (
                    2d * p1.X + (-p0.X + p2.X) * t +
                    (2d * p0.X - 5d * p1.X + 4d * p2.X - p3.X) * t2 +
                    (-p0.X + 3d * p1.X - 3d * p2.X + p3.X) * t3);
                var y = 0.5d * (
                    2d * p1.Y + (-p0.Y + p2.Y) * t +
                    (2d * p0.Y - 5d * p1.Y + 4d * p2.Y - p3.Y) * t2 +
                    (-p0.Y + 3d * p1.Y - 3d * p2.Y + p3.Y) * t3);
                samples.Add(new ImageCoordinate(x, y));
            }
        }

        return samples;
    }

    /// <summary>
    /// Circumcentre by the closed-form formula; the denominator is four times the signed triangle
    /// area, so collinear or coincident points fall below 1e-6 and are rejected. Example: (0,0),
    /// (2,0), (0,2) give a denominator of 8, a centre of (1,1) and a radius of √2.
    /// </summary>
    private static bool TryCircleThroughThreePoints(
        ImageCoordinate first,
        ImageCoordinate second,
        ImageCoordinate third,
        out ImageCoordinate centre,
        out double radius)
    {
        var denominator = 2d * (
            first.X * (second.Y - third.Y) +
            second.X * (third.Y - first.Y) +
            third.X * (first.Y - second.Y));

        if (!double.IsFinite(denominator) || Math.Abs(denominator) < 1e-6)
        {
            centre = default;
            radius = 0;
            return false;
        }

        var firstMagnitude = first.X * first.X + first.Y * first.Y;
        var secondMagnitude = second.X * second.X + second.Y * second.Y;
        var thirdMagnitude = third.X * third.X + third.Y * third.Y;
        centre = new ImageCoordinate(
            (firstMagnitude * (second.Y - third.Y) +
             secondMagnitude * (third.Y - first.Y) +
             thirdMagnitude * (first.Y - second.Y)) / denominator,
            (firstMagnitude * (third.X - second.X) +
             secondMagnitude * (first.X - third.X) +
             thirdMagnitude * (second.X - first.X)) / denominator);
        radius = Distance(centre, first);
        return double.IsFinite(centre.X) && double.IsFinite(centre.Y) &&
               double.IsFinite(radius) && radius > 1e-6;
    }

    /// <summary>
    /// Finds the direction from start to end that passes the middle point. The positive-angle sweep
    /// from start to end is kept if the middle lies within it; otherwise the arc goes the other
    /// way, with a negative sweep. Example: start at 0 and end at π/2 give +π/2 with the middle at
    /// π/4, but -3π/2 with the middle at π.
    /// </summary>
    private static bool TryGetArcGeometry(
        ImageCoordinate start,
        ImageCoordinate middle,
        ImageCoordinate end,
        out ImageCoordinate centre,
        out double radius,
        out double startAngle,
        out double sweepRadians)
    {
        if (!TryCircleThroughThreePoints(start, middle, end, out centre, out radius))
        {
            startAngle = 0;
            sweepRadians = 0;
            return false;
        }

        startAngle = Math.Atan2(start.Y - centre.Y, start.X - centre.X);
        var middleAngle = Math.Atan2(middle.Y - centre.Y, middle.X - centre.X);
        var positiveSweep = NormalizePositiveRadians(
            Math.Atan2(end.Y - centre.Y, end.X - centre.X) - startAngle);
        var middlePositive = NormalizePositiveRadians(middleAngle - startAngle);
        sweepRadians = middlePositive <= positiveSweep + 1e-6d
            ? positiveSweep
            : positiveSweep - Math.Tau;
        return Math.Abs(sweepRadians) > 1e-6;
    }

    /// <summary>
    /// The % operator keeps the sign of the dividend, so negative remainders are shifted up by τ;
    /// for example, -π/2 becomes 3π/2.
    /// </summary>
    private static double NormalizePositiveRadians(double radians)
    {
        const double tau = Math.Tau;
        var value = radians % tau;
        return value < 0 ? value + tau : value;
    }

    /// <summary>
    /// About 18 segments per radian of sweep, clamped to 1..120, plus one so both ends are
    /// included. Example: a sweep of π gives ceil(56.55) = 57 segments and 58 points.
    /// </summary>
    private static IReadOnlyList<ImageCoordinate> SampleArc(
        ImageCoordinate centre,
        double radius,
        double startAngle,
        double sweepRadians)
    {
        var count = Math.Clamp((int)Math.Ceiling(Math.Abs(sweepRadians) * 18d),
            1,
            120);
        var samples = new ImageCoordinate[count + 1];
        for (var index = 0; index <= count; index++)
        {
            var angle = startAngle + sweepRadians * index / count;
            samples[index] = new ImageCoordinate(
                centre.X + radius * Math.Cos(angle),
                centre.Y + radius * Math.Sin(angle));
        }

        return samples;
    }

    /// <summary>
    /// Converts an image-space radius to display units by mapping the centre and a point offset
    /// along X only. It returns 0 when either mapping fails, which DrawMeasurementCircle then
    /// skips.
    /// </summary>
    private double GetDisplayRadius(ImageCoordinate centre, double imageRadius)
    {
        if (!TryImageToDisplay(centre, out var displayCentre) ||
            !TryImageToDisplay(new ImageCoordinate(centre.X + imageRadius, centre.Y),
                out var edge))
        {
            return 0;
        }

        return DisplayDistance(displayCentre, edge);
    }

    private static double DisplayDistance(Point first, Point second)
    {
        var dx = second.X - first.X;
        var dy = second.Y - first.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// The wide outline ellipse is added before the thinner coloured one, so the colour sits on top
    /// with a contrasting border. Non-finite or non-positive radii draw nothing.
    /// </summary>
    private void DrawMeasurementCircle(Point centre, double radius, IBrush brush)
    {
        if (!double.IsFinite(radius) || radius <= 0)
        {
            return;
        }

        AddMeasurementEllipse(centre, radius, MeasurementOutlineBrush, 5d);
        AddMeasurementEllipse(centre, radius, brush, 2.5d);
    }

    private void AddMeasurementEllipse(Point centre, double radius, IBrush brush, double thickness)
    {
        var ellipse = new Ellipse
        {
            Width = radius * 2d,
            Height = radius * 2d,
            Stroke = brush,
            StrokeThickness = thickness
        };
        Canvas.SetLeft(ellipse, centre.X - radius);
        Canvas.SetTop(ellipse, centre.Y - radius);
        MeasurementDrawingCanvas.Children.Add(ellipse);
    }

    /// <summary>
    /// The corners are rebuilt from the minimum and maximum of both axes, so dragging in any
    /// diagonal direction gives the same rectangle.
    /// </summary>
    private void DrawMeasurementRectangle(Point first, Point second, IBrush brush)
    {
        var topLeft = new Point(Math.Min(first.X, second.X), Math.Min(first.Y, second.Y));
        var topRight = new Point(Math.Max(first.X, second.X), Math.Min(first.Y, second.Y));
        var bottomRight = new Point(Math.Max(first.X, second.X), Math.Max(first.Y, second.Y));
        var bottomLeft = new Point(Math.Min(first.X, second.X), Math.Max(first.Y, second.Y));

        DrawContrastedSegment(topLeft, topRight, brush, 2.5d);
        DrawContrastedSegment(topRight, bottomRight, brush, 2.5d);
        DrawContrastedSegment(bottomRight, bottomLeft, brush, 2.5d);
        DrawContrastedSegment(bottomLeft, topLeft, brush, 2.5d);
    }
}
