/*
 * Runs the automatic geometry tools of the main window. RunAutoGeometryDetection sends a clicked
 * image point to the line, circle, rectangle or shape engine and wraps the result in an outcome
 * without changing window state. ApplyAutoGeometryDetection then writes that outcome into the
 * session fields, and it must get the same fixed edge or circle that was passed to the detection.
 * For the two-part features (parallel line, two-edge, two circle), a kept part plus a replacement
 * index decide which slot a new click fills. Those fields drive the overlay, button states, the
 * instruction text and the accept step, which turns a complete result into a MeasurementItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using PelveNex.Models;

namespace PelveNex.Views;
public partial class MainWindow
{
    /// <summary>
    /// Detects one feature at the clicked point using the ROI fraction held for that feature, and
    /// reads no other session fields. Every return path sets Message, so callers can always show
    /// it. fixedEdge or fixedCircle is the part already kept for a two-part feature; when it is
    /// non-null, replacementIndex 0 means the new detection becomes the first part and any other
    /// value makes it the second.
    /// </summary>
    private AutoDetectionOutcome RunAutoGeometryDetection(
        AutoGeometryFeature feature,
        System.Windows.Media.Imaging.BitmapSource source,
        System.Windows.Point point,
        int replacementIndex,
        UMViewer.Windows.Imaging.AutoLineEngine.EdgeCandidate? fixedEdge,
        UMViewer.Windows.Imaging.AutoCircleEngine.CircleCandidate? fixedCircle)
    {
        switch (feature)
        {
            case AutoGeometryFeature.ParallelLine:
            case AutoGeometryFeature.TwoEdge:
                {
                    // 2-EDGE has its own ROI fraction and never passes a tangent. P-LINE passes
                    // the kept edge's Tangent to FindEdge (null before the first edge exists), so
                    // the second search is given the first edge's direction.
                    bool twoEdge = feature == AutoGeometryFeature.TwoEdge;
                    string label = twoEdge ? "2-EDGE" : "AUTO P-LINE";
                    UMViewer.Windows.Imaging.AutoLineEngine.EdgeSearchResult edgeResult =
                        UMViewer.Windows.Imaging.AutoLineEngine.FindEdge(
                            source,
                            point,
                            twoEdge ? _autoTwoEdgeRoiFraction : _autoLineRoiFraction,
                            twoEdge ? null : fixedEdge?.Tangent,
                            label);

                    // A failed search returns only the engine's message; Edge stays null, so
                    // ApplyAutoGeometryDetection leaves the current edges untouched.
                    if (edgeResult.Edge == null)
                    {
                        return new AutoDetectionOutcome
                        {
                            Message = edgeResult.Message
                        };
                    }

                    // Without a kept edge this click supplies just one half. The new edge is
                    // returned with the replacement index so the apply step can put it into the
                    // first or second slot; no pair is built yet.
                    if (fixedEdge == null)
                    {
                        return new AutoDetectionOutcome
                        {
                            Edge = edgeResult.Edge,
                            ReplacementIndex = replacementIndex,
                            Message = twoEdge
                                ? "2-EDGE: first object edge selected; click the second object edge"
                                : "AUTO P-LINE: first edge selected; click the second parallel edge"
                        };
                    }

                    // The slot order is preserved: replacing slot 0 puts the new edge first and
                    // the kept edge second, otherwise the kept edge stays first. The apply step
                    // copies Edge1/Edge2 back from the pair, so this keeps the first edge green
                    // and the second orange in the overlay.
                    UMViewer.Windows.Imaging.AutoLineEngine.EdgeCandidate firstEdge =
                        replacementIndex == 0 ? edgeResult.Edge : fixedEdge;
                    UMViewer.Windows.Imaging.AutoLineEngine.EdgeCandidate secondEdge =
                        replacementIndex == 0 ? fixedEdge : edgeResult.Edge;

                    // The same two edges are combined differently per feature:
                    // BuildTwoEdgeDistance for 2-EDGE, BuildPair for P-LINE. Both give a
                    // PairResult whose Pair may be null, with a Message explaining why.
                    UMViewer.Windows.Imaging.AutoLineEngine.PairResult pairResult =
                        twoEdge
                            ? UMViewer.Windows.Imaging.AutoLineEngine.BuildTwoEdgeDistance(
                                firstEdge,
                                secondEdge)
                            : UMViewer.Windows.Imaging.AutoLineEngine.BuildPair(
                                firstEdge,
                                secondEdge);

                    // If the pair could not be built, LinePair is null and the engine's message is
                    // shown; the apply step stores a pair only when LinePair is non-null, so the
                    // previous edges and pair survive a failed pairing.
                    return new AutoDetectionOutcome
                    {
                        Edge = edgeResult.Edge,
                        LinePair = pairResult.Pair,
                        ReplacementIndex = replacementIndex,
                        Message = pairResult.Pair == null
                            ? pairResult.Message
                            : twoEdge
                                ? "2-EDGE READY · " +
                                  FormatMeasuredLength(pairResult.Pair.WidthPixels)
                                : "AUTO P-LINE READY · " +
                                  FormatMeasuredLength(pairResult.Pair.WidthPixels)
                    };
                }

            case AutoGeometryFeature.Circle:
            case AutoGeometryFeature.TwoCircle:
                {
                    // Single circle and two-circle use separate ROI fractions but the same
                    // detector.
                    UMViewer.Windows.Imaging.AutoCircleEngine.DetectionResult result =
                        UMViewer.Windows.Imaging.AutoCircleEngine.Detect(
                            source,
                            point,
                            feature == AutoGeometryFeature.Circle
                                ? _autoCircleRoiFraction
                                : _autoTwoCircleRoiFraction);

                    if (result.Circle == null)
                    {
                        return new AutoDetectionOutcome
                        {
                            Message = result.Message
                        };
                    }

                    // The second circle is rejected if its centre is too close to the kept one.
                    // The limit is a quarter of the smaller radius, but never below 4 image
                    // pixels. Example: radii 40 and 44 give a limit of 10, so centres 6 apart
                    // count as the same circle; radii 8 and 12 give 2, raised to 4. The rejection
                    // carries no Circle, so nothing is stored.
                    if (feature == AutoGeometryFeature.TwoCircle && fixedCircle != null)
                    {
                        double centreSeparation = Distance(ToImage(fixedCircle.Centre), ToImage(result.Circle.Centre));
                        double duplicateDistanceLimit = Math.Max(4.0,
                            Math.Min(fixedCircle.Radius, result.Circle.Radius) * 0.25);

                        if (centreSeparation <= duplicateDistanceLimit)
                        {
                            return new AutoDetectionOutcome
                            {
                                Message = "AUTO 2 CIRCLE: the second click found the same circle; choose another circle"
                            };
                        }
                    }

                    // The message depends on the case: CIRCLE shows the diameter, the first 2
                    // CIRCLE click asks for the second circle, and a completed pair shows the
                    // centre distance measured in image coordinates.
                    string message = feature == AutoGeometryFeature.Circle
                        ? "AUTO CIRCLE READY · Ø " +
                          FormatMeasuredLength(result.Circle.Diameter)
                        : fixedCircle == null
                            ? "AUTO 2 CIRCLE: first circle selected; click the second circumference"
                            : "AUTO 2 CIRCLE READY · centres " +
                              FormatMeasuredLength(
                                  Distance(ToImage(fixedCircle.Centre), ToImage(result.Circle.Centre)));

                    // The replacement index is passed through for 2 CIRCLE; for a single circle
                    // the apply step ignores it.
                    return new AutoDetectionOutcome
                    {
                        Circle = result.Circle,
                        ReplacementIndex = replacementIndex,
                        Message = message
                    };
                }

            case AutoGeometryFeature.Rectangle:
                {
                    UMViewer.Windows.Imaging.AutoRectangleEngine.DetectionResult result =
                        UMViewer.Windows.Imaging.AutoRectangleEngine.Detect(
                            source,
                            point,
                            _autoRectangleRoiFraction);

                    // A rectangle is a one-click result with no replacement slot; a null Rectangle
                    // returns only the engine's message.
                    return result.Rectangle == null
                        ? new AutoDetectionOutcome { Message = result.Message }
                        : new AutoDetectionOutcome
                        {
                            Rectangle = result.Rectangle,
                            Message = "AUTO RECT READY · " +
                                      FormatMeasuredLength(result.Rectangle.Width) + " × " +
                                      FormatMeasuredLength(result.Rectangle.Height)
                        };
                }

            case AutoGeometryFeature.Shape:
                {
                    UMViewer.Windows.Imaging.AutoShapeEngine.DetectionResult result =
                        UMViewer.Windows.Imaging.AutoShapeEngine.Detect(
                            source,
                            point,
                            _autoShapeRoiFraction);

                    // The shape message combines the engine's label, its area and its perimeter,
                    // each formatted by the window's measurement formatters.
                    return result.Shape == null
                        ? new AutoDetectionOutcome { Message = result.Message }
                        : new AutoDetectionOutcome
                        {
                            Shape = result.Shape,
                            Message = "AUTO SHAPE " + result.Shape.ShapeLabel + " READY · " +
                                      "A " + FormatMeasuredArea(result.Shape.Area) + " · " +
                                      "P " + FormatMeasuredLength(result.Shape.Perimeter)
                        };
                }

            // Any other feature, including None, produces only an explanatory message and no
            // geometry.
            default:
                return new AutoDetectionOutcome
                {
                    Message = "This AUTO function is not available in the CM5 edition."
                };
        }
    }

    /// <summary>
    /// Commits a detection outcome to the session fields. Outcomes without geometry change nothing,
    /// so failed or duplicate detections keep the previous state.
    /// </summary>
    private void ApplyAutoGeometryDetection(
        AutoGeometryFeature feature,
        AutoDetectionOutcome outcome,
        UMViewer.Windows.Imaging.AutoLineEngine.EdgeCandidate? fixedEdge,
        UMViewer.Windows.Imaging.AutoCircleEngine.CircleCandidate? fixedCircle)
    {
        switch (feature)
        {
            case AutoGeometryFeature.ParallelLine:
            case AutoGeometryFeature.TwoEdge:
                if (outcome.Edge != null)
                {
                    // First-part path: filling slot 0 drops any old second edge, and filling slot
                    // 1 keeps the existing first edge. The pair is cleared in both cases, because
                    // one new edge alone never makes a complete measurement.
                    if (fixedEdge == null)
                    {
                        if (outcome.ReplacementIndex == 0)
                        {
                            _autoLineFirstEdge = outcome.Edge;
                            _autoLineSecondEdge = null;
                        }
                        else
                        {
                            _autoLineSecondEdge = outcome.Edge;
                        }

                        _autoLinePair = null;
                    }
                    else if (outcome.LinePair is UMViewer.Windows.Imaging.AutoLineEngine.LinePair pair)
                    {
                        // With a kept edge, only a successfully built pair is stored, and the
                        // slots are refilled from the pair's Edge1/Edge2 in the order set during
                        // detection.
                        _autoLineFirstEdge = pair.Edge1;
                        _autoLineSecondEdge = pair.Edge2;
                        _autoLinePair = pair;
                    }
                }

                break;

            // A new circle replaces any earlier one.
            case AutoGeometryFeature.Circle:
                if (outcome.Circle != null)
                {
                    _autoCircleResult = outcome.Circle;
                }

                break;

            case AutoGeometryFeature.TwoCircle:
                if (outcome.Circle != null)
                {
                    // Mirrors the edge case: without a kept circle, slot 0 resets the second
                    // circle and slot 1 fills only the second.
                    if (fixedCircle == null)
                    {
                        if (outcome.ReplacementIndex == 0)
                        {
                            _autoTwoCircleFirst = outcome.Circle;
                            _autoTwoCircleSecond = null;
                        }
                        else
                        {
                            _autoTwoCircleSecond = outcome.Circle;
                        }
                    }
                    else if (outcome.ReplacementIndex == 0)
                    {
                        // With a kept circle, the new one takes the slot named by the replacement
                        // index and the kept circle is written back into the other slot, so both
                        // are always set afterwards.
                        _autoTwoCircleFirst = outcome.Circle;
                        _autoTwoCircleSecond = fixedCircle;
                    }
                    else
                    {
                        _autoTwoCircleFirst = fixedCircle;
                        _autoTwoCircleSecond = outcome.Circle;
                    }
                }

                break;

            // Rectangle and shape results simply overwrite the previous result when present.
            case AutoGeometryFeature.Rectangle:
                if (outcome.Rectangle != null)
                {
                    _autoRectangleResult = outcome.Rectangle;
                }

                break;

            case AutoGeometryFeature.Shape:
                if (outcome.Shape != null)
                {
                    _autoShapeResult = outcome.Shape;
                }

                break;
        }
    }

    /// <summary>
    /// Accepts the current AUTO result into the measurement list. The item is built before the
    /// session is cleared because building reads the session fields. The undo snapshot is taken
    /// before Add, so undo returns the list to its state without the item. The UI then switches to
    /// the measurement panel and the tool that matches the new item.
    /// </summary>
    private void OnAutoAcceptClick(object? sender, RoutedEventArgs e)
    {
        // A null item means no complete, convertible result; the session is left intact and only a
        // prompt is shown.
        MeasurementItem? item = BuildAcceptedAutoMeasurement(out MeasurementTool measurementTool);

        if (item == null)
        {
            AutoFeatureStatusText.Text = "AUTO ACCEPT: complete a valid detection first.";
            return;
        }

        CaptureMeasurementUndoSnapshot();
        _measurements.Add(item);
        ClearAutoGeometrySession(true);
        CloseAllWorkspacePanels();
        MeasurementToolsPanel.IsVisible = true;
        SetMainPanelButtonState(MeasureMainButton, true);
        SetMeasurementTool(measurementTool);
        UpdateMeasurementStatus(item.ResultText);
        RedrawMeasurements(true);
        StatusMessageText.Text = item.ResultText + " · AUTO result accepted into MEAS";
    }

    /// <summary>
    /// Converts the stored result for the current feature into a MeasurementItem and reports the
    /// matching measurement tool. It returns null with the tool None when that feature's result is
    /// missing.
    /// </summary>
    private MeasurementItem? BuildAcceptedAutoMeasurement(out MeasurementTool measurementTool)
    {
        measurementTool = MeasurementTool.None;

        switch (_autoGeometryFeature)
        {
            // Both line features become a two-point Distance measurement from MeasureStart to
            // MeasureEnd of the pair, with the pair's WidthPixels as the shown length.
            case AutoGeometryFeature.ParallelLine:
                if (_autoLinePair is UMViewer.Windows.Imaging.AutoLineEngine.LinePair pLine)
                {
                    measurementTool = MeasurementTool.Distance;
                    ImageCoordinate[] points =
                    [
                        ToImage(pLine.MeasureStart),
                        ToImage(pLine.MeasureEnd)
                    ];

                    return new MeasurementItem(
                        measurementTool,
                        points,
                        "P-LINE: " + FormatMeasuredLength(pLine.WidthPixels));
                }

                break;

            case AutoGeometryFeature.TwoEdge:
                if (_autoLinePair is UMViewer.Windows.Imaging.AutoLineEngine.LinePair twoEdge)
                {
                    measurementTool = MeasurementTool.Distance;
                    ImageCoordinate[] points =
                    [
                        ToImage(twoEdge.MeasureStart),
                        ToImage(twoEdge.MeasureEnd)
                    ];

                    return new MeasurementItem(
                        measurementTool,
                        points,
                        "2-EDGE: " + FormatMeasuredLength(twoEdge.WidthPixels));
                }

                break;

            case AutoGeometryFeature.Circle:
                if (_autoCircleResult is UMViewer.Windows.Imaging.AutoCircleEngine.CircleCandidate circle)
                {
                    // A circle is stored as a centre plus one point on the circumference, placed
                    // horizontally to the right of the centre. Example: centre (100, 50) with
                    // radius 20 gives (120, 50).
                    measurementTool = MeasurementTool.Circle;
                    ImageCoordinate centre = ToImage(circle.Centre);
                    ImageCoordinate radiusPoint = new(
                        circle.Centre.X + circle.Radius,
                        circle.Centre.Y);

                    return new MeasurementItem(
                        measurementTool,
                        new[] { centre, radiusPoint },
                        FormatCircleResult("AUTO CIRC", circle.Radius));
                }

                break;

            case AutoGeometryFeature.TwoCircle:
                if (_autoTwoCircleFirst != null && _autoTwoCircleSecond != null)
                {
                    // Two circles are accepted as a plain distance between their centres; the
                    // radii are not kept in the item.
                    measurementTool = MeasurementTool.Distance;
                    ImageCoordinate first = ToImage(_autoTwoCircleFirst.Centre);
                    ImageCoordinate second = ToImage(_autoTwoCircleSecond.Centre);

                    return new MeasurementItem(
                        measurementTool,
                        new[] { first, second },
                        "2 CIRCLE CENTRES: " + FormatMeasuredLength(Distance(first, second)));
                }

                break;

            case AutoGeometryFeature.Rectangle:
                if (_autoRectangleResult is UMViewer.Windows.Imaging.AutoRectangleEngine.RectangleCandidate rectangle)
                {
                    // A rectangle is stored with the Square tool from its TopLeft and BottomRight
                    // corners. Its text comes from FormatSquareResult, with every "SQUARE"
                    // replaced by "AUTO RECT".
                    measurementTool = MeasurementTool.Square;
                    ImageCoordinate first = ToImage(rectangle.TopLeft);
                    ImageCoordinate second = ToImage(rectangle.BottomRight);

                    return new MeasurementItem(
                        measurementTool,
                        new[] { first, second },
                        FormatSquareResult(first, second).Replace("SQUARE", "AUTO RECT"));
                }

                break;

            case AutoGeometryFeature.Shape:
                // A polygon needs at least three contour points. A shape with fewer returns null
                // here even though HasCompleteAutoGeometryResult is true, and the accept handler
                // then shows its prompt.
                if (_autoShapeResult is UMViewer.Windows.Imaging.AutoShapeEngine.ShapeCandidate shape &&
                    shape.ContourPoints.Count >= 3)
                {
                    measurementTool = MeasurementTool.Polygon;
                    ImageCoordinate[] points = shape.ContourPoints.Select(ToImage).ToArray();

                    return new MeasurementItem(
                        measurementTool,
                        points,
                        "AUTO SHAPE " + shape.ShapeLabel + ": " +
                        "A " + FormatMeasuredArea(shape.Area) + " · " +
                        "P " + FormatMeasuredLength(shape.Perimeter));
                }

                break;
        }

        return null;
    }

    /// <summary>
    /// Defines when each feature's result is complete: a built pair for the line features, both
    /// circles for 2 CIRCLE, otherwise the single stored result. It gates the Accept button and
    /// hides the search ring in the overlay.
    /// </summary>
    private bool HasCompleteAutoGeometryResult => _autoGeometryFeature switch
    {
        AutoGeometryFeature.ParallelLine => _autoLinePair != null,
        AutoGeometryFeature.TwoEdge => _autoLinePair != null,
        AutoGeometryFeature.Circle => _autoCircleResult != null,
        AutoGeometryFeature.TwoCircle => _autoTwoCircleFirst != null && _autoTwoCircleSecond != null,
        AutoGeometryFeature.Rectangle => _autoRectangleResult != null,
        AutoGeometryFeature.Shape => _autoShapeResult != null,
        _ => false
    };

    /// <summary>
    /// Refreshes button availability from the session state. Buttons that start or change a
    /// detection are disabled while a detection is busy. Cancel and Clear stay usable during that
    /// time as long as a session exists, and Exit is always enabled.
    /// </summary>
    private void UpdateAutoGeometryControls()
    {
        bool hasSession = _autoGeometrySource != null &&
                          _autoGeometryFeature != AutoGeometryFeature.None;

        AutoRoiSmallerButton.IsEnabled = hasSession && !_autoGeometryBusy;
        AutoRoiLargerButton.IsEnabled = hasSession && !_autoGeometryBusy;
        AutoNewButton.IsEnabled = hasSession && !_autoGeometryBusy;
        AutoAcceptButton.IsEnabled = hasSession && !_autoGeometryBusy && HasCompleteAutoGeometryResult;
        AutoCancelButton.IsEnabled = hasSession;
        AutoClearButton.IsEnabled = hasSession;
        AutoExitButton.IsEnabled = true;

        // LOCK 1/2 only apply to the two-part features, so the buttons are hidden for the others.
        bool lockAvailable = _autoGeometryFeature is AutoGeometryFeature.ParallelLine
            or AutoGeometryFeature.TwoEdge
            or AutoGeometryFeature.TwoCircle;

        AutoLock1Button.IsVisible = lockAvailable;
        AutoLock2Button.IsVisible = lockAvailable;
        AutoLock1Button.IsEnabled = hasSession && !_autoGeometryBusy && CanLockAutoGeometryPair;
        AutoLock2Button.IsEnabled = hasSession && !_autoGeometryBusy && CanLockAutoGeometryPair;

        // The toggled look of LOCK 1 or LOCK 2 marks which slot (0 or 1) is locked for
        // replacement, and Accept is highlighted once the result is complete.
        SetToolButtonState(AutoLock1Button, _autoLockedSelectionIndex == 0);
        SetToolButtonState(AutoLock2Button, _autoLockedSelectionIndex == 1);
        SetToolButtonState(AutoAcceptButton, HasCompleteAutoGeometryResult);
    }

    /// <summary>
    /// Builds the prompt for the next user action from the same fields the detection fills. A ready
    /// state takes priority over the click prompts, and the click prompts include the current ROI
    /// label.
    /// </summary>
    private string GetAutoGeometryInstruction()
    {
        switch (_autoGeometryFeature)
        {
            case AutoGeometryFeature.ParallelLine:
                if (_autoLinePair != null)
                {
                    return "P-LINE ready · click a centre handle or use LOCK 1/2 to replace one edge";
                }

                return _autoLineFirstEdge == null
                    ? GetAutoGeometryRoiLabel() + " · click near the first line edge"
                    : GetAutoGeometryRoiLabel() + " · click near the second parallel edge";

            case AutoGeometryFeature.TwoEdge:
                if (_autoLinePair != null)
                {
                    return "2-EDGE ready · click a centre handle or use LOCK 1/2 to replace one edge";
                }

                return _autoLineFirstEdge == null
                    ? GetAutoGeometryRoiLabel() + " · click the first object's edge"
                    : GetAutoGeometryRoiLabel() + " · click the second object's edge";

            case AutoGeometryFeature.Circle:
                return _autoCircleResult != null
                    ? "CIRCLE ready · press ACCEPT, or click again to replace it"
                    : GetAutoGeometryRoiLabel() + " · click near one circle circumference";

            case AutoGeometryFeature.TwoCircle:
                // 2 CIRCLE counts as ready as soon as the second slot is filled, because the apply
                // step fills both slots whenever a kept circle exists.
                if (_autoTwoCircleSecond != null)
                {
                    return "2 CIRCLE ready · click a centre handle or use LOCK 1/2 to replace one circle";
                }

                return _autoTwoCircleFirst == null
                    ? GetAutoGeometryRoiLabel() + " · click the first circle circumference"
                    : GetAutoGeometryRoiLabel() + " · click the second circle circumference";

            case AutoGeometryFeature.Rectangle:
                return _autoRectangleResult != null
                    ? "RECT ready · press ACCEPT, or click again to replace it"
                    : GetAutoGeometryRoiLabel() + " · place the ROI ring on the intended rectangle edge and click";

            case AutoGeometryFeature.Shape:
                return _autoShapeResult != null
                    ? "SHAPE ready · press ACCEPT, or click again to replace it"
                    : GetAutoGeometryRoiLabel() + " · place the ring on the intended closed-object edge and click";

            default:
                return "Select an AUTO function.";
        }
    }

    /// <summary>
    /// Short display names for features; any other value falls back to the upper-cased enum name,
    /// for example None gives "NONE".
    /// </summary>
    private static string GetAutoGeometryFeatureLabel(AutoGeometryFeature feature) => feature switch
    {
        AutoGeometryFeature.ParallelLine => "P-LINE",
        AutoGeometryFeature.TwoEdge => "2-EDGE",
        AutoGeometryFeature.Circle => "CIRCLE",
        AutoGeometryFeature.TwoCircle => "2 CIRCLE",
        AutoGeometryFeature.Rectangle => "RECT",
        AutoGeometryFeature.Shape => "SHAPE",
        _ => feature.ToString().ToUpperInvariant()
    };

    /// <summary>
    /// Rebuilds the whole overlay from the session fields; the children are cleared first so
    /// repeated calls never pile up shapes. The drawing order sets the stacking: the guide ring
    /// goes first, so detected geometry, handles and labels are drawn over it.
    /// </summary>
    private void RedrawAutoGeometryOverlay()
    {
        AutoGeometryOverlay.Children.Clear();

        if (!_autoGeometryPresentationVisible ||
            _autoGeometrySource == null ||
            _autoGeometryFeature == AutoGeometryFeature.None)
        {
            return;
        }

        // The search ring is hidden once a result is complete, unless one part
        // of it is locked for replacement.
        bool showGuide = !_autoGeometryPointerPaused &&
                         (!HasCompleteAutoGeometryResult || _autoLockedSelectionIndex.HasValue);

        // The ring is centred on the last guide point, with the search radius in image pixels
        // converted to a display radius at that point. It is skipped when the point cannot be
        // mapped to the display.
        if (showGuide &&
            _autoGeometryGuidePoint is ImageCoordinate guidePoint &&
            TryImageToDisplay(guidePoint, out Point guideDisplayPoint))
        {
            double searchRadius = GetAutoGeometrySearchRadiusPixels();
            double displayRadius = GetAutoDisplayRadius(guidePoint, searchRadius);
            DrawAutoCircle(guideDisplayPoint, displayRadius, "#FF00E5FF", true);
        }

        // Slot colours stay fixed: the first part is green and the second orange, and each centre
        // handle shows a lock marker when its slot is the locked one.
        if (_autoLineFirstEdge != null)
        {
            DrawAutoEdge(_autoLineFirstEdge, "#FF54E879");
            DrawAutoControlHandle(ToImage(_autoLineFirstEdge.Centre), _autoLockedSelectionIndex == 0);
        }

        if (_autoLineSecondEdge != null)
        {
            DrawAutoEdge(_autoLineSecondEdge, "#FFFFA340");
            DrawAutoControlHandle(ToImage(_autoLineSecondEdge.Centre), _autoLockedSelectionIndex == 1);
        }

        // A completed line pair adds the measuring segment, and its width label is placed at the
        // segment's end.
        if (_autoLinePair is UMViewer.Windows.Imaging.AutoLineEngine.LinePair pair)
        {
            DrawAutoImageSegment(ToImage(pair.MeasureStart), ToImage(pair.MeasureEnd), "#FFFFE45C");
            DrawAutoLabel(
                ToImage(pair.MeasureEnd),
                _autoGeometryFeature == AutoGeometryFeature.TwoEdge
                    ? "2-EDGE " + FormatMeasuredLength(pair.WidthPixels)
                    : "P-LINE " + FormatMeasuredLength(pair.WidthPixels));
        }

        if (_autoCircleResult != null)
        {
            DrawAutoDetectedCircle(_autoCircleResult, "#FF54E879", "CIRCLE");
        }

        if (_autoTwoCircleFirst != null)
        {
            DrawAutoDetectedCircle(_autoTwoCircleFirst, "#FF54E879", "A");
            DrawAutoControlHandle(ToImage(_autoTwoCircleFirst.Centre), _autoLockedSelectionIndex == 0);
        }

        if (_autoTwoCircleSecond != null)
        {
            DrawAutoDetectedCircle(_autoTwoCircleSecond, "#FFFFA340", "B");
            DrawAutoControlHandle(ToImage(_autoTwoCircleSecond.Centre), _autoLockedSelectionIndex == 1);

            // The centre-to-centre line and its distance label appear only when both circles
            // exist.
            if (_autoTwoCircleFirst != null)
            {
                ImageCoordinate firstCentre = ToImage(_autoTwoCircleFirst.Centre);
                ImageCoordinate secondCentre = ToImage(_autoTwoCircleSecond.Centre);
                DrawAutoImageSegment(firstCentre, secondCentre, "#FFFFE45C");
                DrawAutoLabel(secondCentre, "CENTRES " + FormatMeasuredLength(Distance(firstCentre, secondCentre)));
            }
        }

        if (_autoRectangleResult != null)
        {
            DrawAutoRectangle(_autoRectangleResult, "#FF54E879");
        }

        if (_autoShapeResult != null)
        {
            // The shape's contour is drawn closed, and the label is anchored at the shape's
            // EdgePoint.
            DrawAutoPolyline(_autoShapeResult.ContourPoints.Select(ToImage).ToArray(), "#FF54E879", true);
            DrawAutoLabel(
                ToImage(_autoShapeResult.EdgePoint),
                _autoShapeResult.ShapeLabel + " · A " + FormatMeasuredArea(_autoShapeResult.Area));
        }
    }

    /// <summary>
    /// Draws the edge as a segment centred on Centre, reaching HalfLength along Tangent in each
    /// direction. Example: centre (50, 50), tangent (1, 0) and half length 20 give a segment from
    /// (30, 50) to (70, 50).
    /// </summary>
    private void DrawAutoEdge(UMViewer.Windows.Imaging.AutoLineEngine.EdgeCandidate edge, string color)
    {
        System.Windows.Point start = edge.Centre - edge.Tangent * edge.HalfLength;
        System.Windows.Point end = edge.Centre + edge.Tangent * edge.HalfLength;
        DrawAutoImageSegment(ToImage(start), ToImage(end), color);
    }

    /// <summary>
    /// Handle sizes are fixed in display pixels, so they do not scale with zoom. A handle that
    /// cannot be mapped to the display is not drawn at all.
    /// </summary>
    private void DrawAutoControlHandle(ImageCoordinate imagePoint, bool locked)
    {
        if (!TryImageToDisplay(imagePoint, out Point displayPoint))
        {
            return;
        }

        DrawAutoCircle(displayPoint, 13.0, "#FFFFFFFF", false);

        if (locked)
        {
            // The 14-pixel lock dot is shifted by half its size (7) so it sits centred on the
            // handle. Hit testing is off so clicks reach the canvas underneath.
            Ellipse lockMarker = new()
            {
                Width = 14.0,
                Height = 14.0,
                Fill = Brush.Parse("#FFFF3B30"),
                Stroke = Brushes.Black,
                StrokeThickness = 2.0,
                IsHitTestVisible = false
            };

            Canvas.SetLeft(lockMarker, displayPoint.X - 7.0);
            Canvas.SetTop(lockMarker, displayPoint.Y - 7.0);
            AutoGeometryOverlay.Children.Add(lockMarker);
        }
    }

    /// <summary>
    /// Draws a detected circle with its radius converted to display size at the centre, adds a
    /// crosshair, and places the diameter label at the rightmost image point of the circle.
    /// </summary>
    private void DrawAutoDetectedCircle(
        UMViewer.Windows.Imaging.AutoCircleEngine.CircleCandidate circle,
        string color,
        string name)
    {
        ImageCoordinate centre = ToImage(circle.Centre);
        if (!TryImageToDisplay(centre, out Point displayCentre))
        {
            return;
        }

        DrawAutoCircle(displayCentre, GetAutoDisplayRadius(centre, circle.Radius), color, false);
        DrawAutoCrosshair(displayCentre, color, 10.0);
        DrawAutoLabel(
            new ImageCoordinate(circle.Centre.X + circle.Radius, circle.Centre.Y),
            name + " Ø " + FormatMeasuredLength(circle.Diameter));
    }

    private void DrawAutoRectangle(
        UMViewer.Windows.Imaging.AutoRectangleEngine.RectangleCandidate rectangle,
        string color)
    {
        // The corners run top-left, top-right, bottom-right, bottom-left, so the closed polyline
        // traces the outline without crossing itself.
        ImageCoordinate[] corners =
        [
            new ImageCoordinate(rectangle.Left, rectangle.Top),
            new ImageCoordinate(rectangle.Right, rectangle.Top),
            new ImageCoordinate(rectangle.Right, rectangle.Bottom),
            new ImageCoordinate(rectangle.Left, rectangle.Bottom)
        ];

        DrawAutoPolyline(corners, color, true);
        DrawAutoLabel(
            new ImageCoordinate(rectangle.Right, rectangle.Bottom),
            "RECT " + FormatMeasuredLength(rectangle.Width) + " × " + FormatMeasuredLength(rectangle.Height));
    }

    /// <summary>
    /// The segment is drawn only when both ends map to display coordinates; otherwise it is skipped
    /// entirely.
    /// </summary>
    private void DrawAutoImageSegment(ImageCoordinate start, ImageCoordinate end, string color)
    {
        if (TryImageToDisplay(start, out Point displayStart) &&
            TryImageToDisplay(end, out Point displayEnd))
        {
            DrawAutoSegment(displayStart, displayEnd, color);
        }
    }

    /// <summary>
    /// Points that cannot be mapped are dropped, so the neighbours of a dropped point are joined
    /// directly. The closing segment is added only when more than two points remain, which prevents
    /// a two-point line from being drawn twice.
    /// </summary>
    private void DrawAutoPolyline(IReadOnlyList<ImageCoordinate> points, string color, bool closed)
    {
        List<Point> displayPoints = new(points.Count);
        foreach (ImageCoordinate point in points)
        {
            if (TryImageToDisplay(point, out Point displayPoint))
            {
                displayPoints.Add(displayPoint);
            }
        }

        for (int i = 1; i < displayPoints.Count; i++)
        {
            DrawAutoSegment(displayPoints[i - 1], displayPoints[i], color);
        }

        if (closed && displayPoints.Count > 2)
        {
            DrawAutoSegment(displayPoints[displayPoints.Count - 1], displayPoints[0], color);
        }
    }
}
