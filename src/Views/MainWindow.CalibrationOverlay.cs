/*
 * Draws calibration aids onto the CalibrationOverlay canvas. There is a transient auto-calibration
 * guide box with the selected circle, and a permanent overlay whose centre ruler, grid and scale
 * card are chosen by _calibrationOverlayMode. Image or measurement positions become viewport
 * points through TryGetImageDisplayTransform. The screen size of one coordinate pixel comes from
 * mapping unit steps away from the origin. Every drawing method only appends children and none
 * clears the canvas, so calling one twice stacks a second copy of its shapes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelveNex.Imaging;

namespace PelveNex.Views;

public partial class MainWindow : Window
{
    private void DrawAutoCalibrationTransientOverlay()
    {
        // The size falls back from the scan result to the source frame and then to the source
        // image size, so the guide can be placed even when no scan exists.
        int imageWidth = _autoCalibrationScan?.ImageWidth ?? _autoCalibrationSourceFrame?.Width ?? _imageSourceWidth;
        int imageHeight = _autoCalibrationScan?.ImageHeight ?? _autoCalibrationSourceFrame?.Height ?? _imageSourceHeight;
        // Nothing is drawn if the size is unknown. Nothing is drawn either if the guide is hidden
        // and no circle is selected; either one alone is enough to keep the overlay.
        if (imageWidth <= 0 || imageHeight <= 0 || (!_autoCalibrationGuideVisible && _autoCalibrationScan?.SelectedCircle is null))
            return;

        // The box is inset by 10% of the shorter side on every edge. For example, 1920x1080 gives
        // a margin of 108, so the box spans image (108,108) to (1812,972).
        double margin = Math.Min(imageWidth, imageHeight) * 0.10;
        // Both corners are mapped separately so the box follows the current display scale and
        // offsets; if no display transform is available, nothing is drawn.
        if (!TryCalibrationImageToDisplay(margin, margin, imageWidth, imageHeight, out Point boxStart)
            || !TryCalibrationImageToDisplay(imageWidth - margin, imageHeight - margin, imageWidth, imageHeight, out Point boxEnd))
            return;

        // Width and height are clamped at zero in case the mapped end lies before the start.
        Rectangle guide = new()
        {
            Width = Math.Max(0, boxEnd.X - boxStart.X),
            Height = Math.Max(0, boxEnd.Y - boxStart.Y),
            Stroke = Brush.Parse("#43D454"),
            StrokeThickness = 2.5,
            Fill = Brush.Parse("#1250D250")
        };
        Canvas.SetLeft(guide, boxStart.X);
        Canvas.SetTop(guide, boxStart.Y);
        CalibrationOverlay.Children.Add(guide);

        // The label prompts for placement while the guide is visible, and asks for accept or
        // cancel once only the selected circle is shown.
        TextBlock label = new()
        {
            Text = _autoCalibrationGuideVisible
                ? "AUTO CAL — place one complete marker inside green box"
                : "AUTO CAL — check orange circle, then ACCEPT or CANCEL",
            Foreground = Brush.Parse("#65F070"),
            Background = Brush.Parse("#C0000000"),
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Padding = new Thickness(5, 2)
        };
        Canvas.SetLeft(label, boxStart.X + 4);
        Canvas.SetTop(label, boxStart.Y + 4);
        CalibrationOverlay.Children.Add(label);

        // The circle is drawn only when the scan selected one and both its centre and a point one
        // radius to the right map to the display.
        AutoCalibrationEngine.CircleCandidate? circle = _autoCalibrationScan?.SelectedCircle;
        if (circle is null
            || !TryCalibrationImageToDisplay(circle.CenterX, circle.CenterY, imageWidth, imageHeight, out Point center)
            || !TryCalibrationImageToDisplay(circle.CenterX + circle.Radius, circle.CenterY, imageWidth, imageHeight, out Point edge))
            return;

        // The on-screen radius is the distance between the mapped centre and the mapped right
        // edge, so it carries the display scale. For example, a 40 px image radius at a factor of
        // 0.5 becomes 20 screen px.
        double dx = edge.X - center.X;
        double dy = edge.Y - center.Y;
        double radius = Math.Sqrt(dx * dx + dy * dy);
        // Orange means IsAutoCalibrationCircleInsideSafeBox accepted the circle, red-orange means
        // it did not; the same colour is reused for the label.
        string circleColor = IsAutoCalibrationCircleInsideSafeBox(circle, _autoCalibrationScan) ? "#FFA52C" : "#FF5A36";
        AddOutlinedEllipse(center, radius, circleColor);

        // Shows the diameter in image pixels (a radius of 40 gives "Ø 80.0 px") and the marker,
        // falling back from proposed to detected to UNKNOWN. The scan can be dereferenced because
        // circle came from it.
        TextBlock type = new()
        {
            Text = $"Ø {circle.Radius * 2:0.0} px · {_autoCalibrationProposedMarker ?? _autoCalibrationScan!.DetectedMarker ?? "UNKNOWN"}",
            Foreground = Brush.Parse(circleColor),
            Background = Brush.Parse("#D0000000"),
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Padding = new Thickness(5, 2)
        };
        // Places the label just right of the circle, roughly level with its centre.
        Canvas.SetLeft(type, center.X + radius + 6);
        Canvas.SetTop(type, center.Y - 12);
        CalibrationOverlay.Children.Add(type);
    }

    private void DrawPermanentCalibrationOverlay()
    {
        // The permanent overlay needs a camera frame; Off draws nothing.
        if (_calibrationOverlayMode == CalibrationOverlayMode.Off || _cameraBitmap is null)
            return;

        // All enables the centre ruler, scale card and grid together; each other mode enables only
        // its own part.
        bool drawCenter = _calibrationOverlayMode is CalibrationOverlayMode.Center or CalibrationOverlayMode.All;
        bool drawRuler = _calibrationOverlayMode is CalibrationOverlayMode.Scale or CalibrationOverlayMode.All;
        bool drawGrid = _calibrationOverlayMode is CalibrationOverlayMode.Grid or CalibrationOverlayMode.All;
        double boundsWidth = ImageViewport.Bounds.Width;
        double boundsHeight = ImageViewport.Bounds.Height;
        if (boundsWidth <= 0 || boundsHeight <= 0)
            return;

        (double coordinateWidth, double coordinateHeight) = GetMeasurementCoordinateSize();
        // Mapping (0,0), (1,0) and (0,1) shows how many screen pixels one measurement-coordinate
        // pixel spans on each axis.
        if (coordinateWidth <= 0 || coordinateHeight <= 0
            || !TryMeasurementCoordinateToDisplay(0, 0, coordinateWidth, coordinateHeight, out Point coordinateOrigin)
            || !TryMeasurementCoordinateToDisplay(1, 0, coordinateWidth, coordinateHeight, out Point xUnit)
            || !TryMeasurementCoordinateToDisplay(0, 1, coordinateWidth, coordinateHeight, out Point yUnit))
            return;

        // Abs covers a mirrored axis, and the 0.000001 floor keeps later divisions by these
        // factors finite.
        double xScreenPixelsPerCoordinatePixel = Math.Max(0.000001, Math.Abs(xUnit.X - coordinateOrigin.X));
        double yScreenPixelsPerCoordinatePixel = Math.Max(0.000001, Math.Abs(yUnit.Y - coordinateOrigin.Y));
        // A null, NaN, infinite or non-positive _millimetresPerPixel counts as uncalibrated;
        // values are then shown in coordinate pixels with a factor of 1.
        double calibratedMillimetresPerCoordinatePixel = _millimetresPerPixel ?? 0.0;
        bool hasScale = double.IsFinite(calibratedMillimetresPerCoordinatePixel) && calibratedMillimetresPerCoordinatePixel > 0;
        double unitsPerCoordinatePixel = hasScale ? calibratedMillimetresPerCoordinatePixel : 1.0;
        // Divides by the average of the two axis factors. For example, 0.05 mm/px at 2 screen px
        // per coordinate pixel on both axes gives 0.025 mm per screen pixel.
        double millimetresPerScreenPixel = unitsPerCoordinatePixel / ((xScreenPixelsPerCoordinatePixel + yScreenPixelsPerCoordinatePixel) * 0.5);

        // The grid needs a real scale, because its caption is in millimetres.
        if (drawGrid && hasScale)
            DrawWindowsGridOverlay(boundsWidth, boundsHeight, millimetresPerScreenPixel);
        if (drawCenter)
            DrawWindowsCenterRuler(boundsWidth, boundsHeight, coordinateWidth, coordinateHeight, unitsPerCoordinatePixel, xScreenPixelsPerCoordinatePixel, yScreenPixelsPerCoordinatePixel, hasScale ? "mm" : "px");
        // The scale card itself says NO CALIBRATION, so the separate warning caption appears only
        // when the grid was wanted without a scale and no card is drawn.
        if (drawRuler)
            DrawWindowsScaleOverlay(hasScale ? _millimetresPerPixel : null, xScreenPixelsPerCoordinatePixel);
        else if (drawGrid && !hasScale)
            AddOverlayCaption("OVERLAY · NEED CALIBRATION", 12, 12, "#FFF2D0", alignRight: true);
    }

    private void DrawWindowsGridOverlay(double width, double height, double unitsPerScreenPixel)
    {
        // Aims for about 110 screen pixels, rounded up to a 1-2-5 step. For example, 0.025 mm/px
        // gives a raw value of 2.75, a step of 5 mm and 200 px, clamped to 180 px, and the caption
        // reads 4.5 mm.
        double minorStep = GetNiceReticleStep(unitsPerScreenPixel * 110.0);
        // Keeps the minor spacing between 32 and 180 screen pixels; the caption reports the
        // spacing actually drawn when the clamp applies.
        double minorStepScreen = Math.Clamp(minorStep / unitsPerScreenPixel, 32.0, 180.0);
        // Lines are drawn every fifth of that spacing, at least 8 px apart. DrawGridAxis
        // emphasises every fifth line, so unless the 8 px floor applies, the emphasised lines
        // repeat at the captioned spacing.
        double majorStep = Math.Max(8.0, minorStepScreen / 5.0);
        double centreX = width / 2.0;
        double centreY = height / 2.0;
        DrawGridAxis(centreX, width, height, majorStep, vertical: true);
        DrawGridAxis(centreY, width, height, majorStep, vertical: false);
        // The caption sits near the bottom-left, kept at least 10 px from the top on short
        // viewports.
        AddOverlayCaption($"Grid {FormatOverlayValue(minorStepScreen * unitsPerScreenPixel)} mm", 18, Math.Max(10, height - 112), "#D9B35A");
    }

    private void DrawGridAxis(double centre, double width, double height, double step, bool vertical)
    {
        // Index 0 is the yellow centre axis, and every fifth index is brighter and thicker.
        void DrawAt(double position, int index)
        {
            bool axis = index == 0;
            bool major = index % 5 == 0;
            string colour = axis ? "#88FFF176" : major ? "#66FFFFFF" : "#33FFFFFF";
            double thickness = axis || major ? 1.4 : 0.8;
            AddOverlayLine(
                vertical ? new Point(position, 0) : new Point(0, position),
                vertical ? new Point(position, height) : new Point(width, position),
                colour,
                thickness);
        }

        // The centre line is drawn once, then the loops walk outward; index restarts at 1 on each
        // side so the emphasis is symmetric about the centre.
        DrawAt(centre, 0);
        int index = 1;
        // The bounds are inclusive here and in the second loop, so a line landing exactly on a
        // viewport edge is still drawn.
        for (double position = centre + step; position <= (vertical ? width : height); position += step, index++)
            DrawAt(position, index);
        index = 1;
        for (double position = centre - step; position >= 0; position -= step, index++)
            DrawAt(position, index);
    }

    private void DrawWindowsCenterRuler(double width, double height, double coordinateWidth, double coordinateHeight, double unitsPerCoordinatePixel, double screenPixelsPerCoordinatePixelX, double screenPixelsPerCoordinatePixelY, string unit)
    {
        double geometricScreenPixelsPerCoordinatePixel = (screenPixelsPerCoordinatePixelX + screenPixelsPerCoordinatePixelY) * 0.5;
        // Sets the physical length that spans about 92 screen pixels in the current unit (mm or
        // coordinate px).
        double targetPhysicalLength = unitsPerCoordinatePixel / geometricScreenPixelsPerCoordinatePixel * 92.0;
        double reticleUnitStep = GetNiceReticleStep(targetPhysicalLength);
        // Converts the nice step back into screen pixels per axis, with a floor of 24. For
        // example, a 0.05 unit factor and a factor of 2 give 2.3, then a 5 mm step, then 200 px.
        double minorStepX = Math.Max(24.0, reticleUnitStep / unitsPerCoordinatePixel * screenPixelsPerCoordinatePixelX);
        double minorStepY = Math.Max(24.0, reticleUnitStep / unitsPerCoordinatePixel * screenPixelsPerCoordinatePixelY);
        // Small unlabelled ticks are drawn every fifth of the labelled step, at least 8 px apart.
        double majorStepX = Math.Max(8.0, minorStepX / 5.0);
        double majorStepY = Math.Max(8.0, minorStepY / 5.0);
        double centreX = width / 2.0;
        double centreY = height / 2.0;

        AddOverlayLine(new Point(centreX, 0), new Point(centreX, height), "#936516", 2.0);
        AddOverlayLine(new Point(0, centreY), new Point(width, centreY), "#936516", 2.0);

        // Small ticks extend 7 px either side of the axis; strict bounds skip the centre and the
        // viewport edges.
        for (double x = centreX + majorStepX; x < width; x += majorStepX)
            AddOverlayLine(new Point(x, centreY - 7), new Point(x, centreY + 7), "#94936516", 1.2);
        for (double x = centreX - majorStepX; x > 0; x -= majorStepX)
            AddOverlayLine(new Point(x, centreY - 7), new Point(x, centreY + 7), "#94936516", 1.2);
        for (double y = centreY + majorStepY; y < height; y += majorStepY)
            AddOverlayLine(new Point(centreX - 7, y), new Point(centreX + 7, y), "#94936516", 1.2);
        for (double y = centreY - majorStepY; y > 0; y -= majorStepY)
            AddOverlayLine(new Point(centreX - 7, y), new Point(centreX + 7, y), "#94936516", 1.2);

        // The labelled long ticks fall on the full step, so they coincide with every fifth small
        // tick unless a floor applies.
        AddRulerMajorTicks(centreX, centreY, width, height, minorStepX, false, coordinateWidth, coordinateHeight,
            unitsPerCoordinatePixel, "#936516");
        AddRulerMajorTicks(centreX, centreY, width, height, minorStepY, true, coordinateWidth, coordinateHeight,
            unitsPerCoordinatePixel, "#936516");

        AddOverlayText("X-", 18, centreY - 29, "#00E5FF", 12);
        AddOverlayText("X+", Math.Max(18, width - 38), centreY - 29, "#00E5FF", 12);
        AddOverlayText("Y+", centreX + 32, 10, "#00E5FF", 12);
        AddOverlayText("Y-", centreX + 32, Math.Max(0, height - 28), "#00E5FF", 12);
        // The readout is relative to the image centre with Y up, so it shows zero only when the
        // image is centred in the viewport.
        if (TryGetOverlayCoordinate(centreX, centreY, coordinateWidth, coordinateHeight, unitsPerCoordinatePixel, out Point centreCoordinate))
            AddOverlayText($"X {FormatOverlayValue(centreCoordinate.X)}  " +
                           $"Y {FormatOverlayValue(centreCoordinate.Y)} {unit}", centreX + 38, Math.Max(0, centreY - 30), "#00E5FF", 12);

        // A fixed 154x104 screen-pixel frame is centred on the crosshair and does not change with
        // zoom.
        Rectangle viewfinder = new()
        {
            Width = 154,
            Height = 104,
            Stroke = Brush.Parse("#5F9FD3"),
            StrokeThickness = 1.25,
            Opacity = 0.78
        };
        Canvas.SetLeft(viewfinder, centreX - viewfinder.Width / 2);
        Canvas.SetTop(viewfinder, centreY - viewfinder.Height / 2);
        CalibrationOverlay.Children.Add(viewfinder);

        // A 5 px dot, offset by half its size so that it is centred on the crosshair.
        Ellipse centre = new() { Width = 5, Height = 5, Fill = Brush.Parse("#FF3030") };
        Canvas.SetLeft(centre, centreX - 2.5);
        Canvas.SetTop(centre, centreY - 2.5);
        CalibrationOverlay.Children.Add(centre);
    }

    /// <summary>
    /// Ticks start one step from the centre, so the centre itself gets no value label.
    /// </summary>
    private void AddRulerMajorTicks(double centreX, double centreY, double width, double height, double step,
        bool verticalAxis, double coordinateWidth, double coordinateHeight,
        double unitsPerCoordinatePixel, string color)
    {
        if (!verticalAxis)
        {
            for (double x = centreX + step; x < width; x += step)
                AddRulerMajorTickLabel(x, centreY, false, coordinateWidth, coordinateHeight, unitsPerCoordinatePixel, color);
            for (double x = centreX - step; x > 0; x -= step)
                AddRulerMajorTickLabel(x, centreY, false, coordinateWidth, coordinateHeight, unitsPerCoordinatePixel, color);
            return;
        }

        for (double y = centreY - step; y > 0; y -= step)
            AddRulerMajorTickLabel(centreX, y, true, coordinateWidth, coordinateHeight, unitsPerCoordinatePixel, color);
        for (double y = centreY + step; y < height; y += step)
            AddRulerMajorTickLabel(centreX, y, true, coordinateWidth, coordinateHeight, unitsPerCoordinatePixel, color);
    }

    private void AddRulerMajorTickLabel(double x, double y, bool verticalAxis, double coordinateWidth,
        double coordinateHeight, double unitsPerCoordinatePixel, string color)
    {
        // The tick runs perpendicular to its axis and is 28 px long.
        if (verticalAxis)
            AddOverlayLine(new Point(x - 14, y), new Point(x + 14, y), color, 2.0);
        else
            AddOverlayLine(new Point(x, y - 14), new Point(x, y + 14), color, 2.0);

        if (!TryGetOverlayCoordinate(x, y, coordinateWidth, coordinateHeight,
            unitsPerCoordinatePixel, out Point coordinate))
            return;

        // Ticks on the vertical axis report Y and horizontal ones report X; the label sits right
        // of or below the tick.
        double value = verticalAxis ? coordinate.Y : coordinate.X;
        AddOverlayText(FormatOverlayValue(value), verticalAxis ? x + 18 : x - 14,
            verticalAxis ? y - 16 : y + 17, color, 12);
    }

    /// <summary>
    /// Inverts TryMeasurementCoordinateToDisplay, then moves the origin to the image centre with Y
    /// pointing up and scales to units.
    /// </summary>
    private bool TryGetOverlayCoordinate(double viewportX, double viewportY, double coordinateWidth,
        double coordinateHeight, double unitsPerCoordinatePixel, out Point coordinate)
    {
        coordinate = default;
        if (!TryGetImageDisplayTransform(out double displayScale, out double offsetX, out double offsetY,
            out double displayedImageWidth, out double displayedImageHeight) || coordinateWidth <= 0 || coordinateHeight <= 0)
            return false;

        // Example: coordinate width 1000, displayed width 1000, scale 0.5 and offset 100; viewport
        // x 400 gives 600. Centring gives 100 px, which is 5 mm at 0.05.
        double coordinateX = (viewportX - offsetX) / displayScale * coordinateWidth / displayedImageWidth;
        double coordinateYFromTop = (viewportY - offsetY) / displayScale * coordinateHeight / displayedImageHeight;
        // Y is flipped, so the top edge of the image reads +height/2 and the bottom edge reads
        // -height/2 units.
        coordinate = new Point((coordinateX - coordinateWidth / 2.0) * unitsPerCoordinatePixel,
            (coordinateHeight / 2.0 - coordinateYFromTop) * unitsPerCoordinatePixel);
        return true;
    }

    private void DrawWindowsScaleOverlay(double? millimetresPerPixel, double screenPixelsPerCoordinatePixel)
    {
        double millimetresPerCoordinatePixel = millimetresPerPixel ?? 0.0;
        bool hasScale = double.IsFinite(millimetresPerCoordinatePixel) && millimetresPerCoordinatePixel > 0;
        // Sets the physical length that would fill about 120 screen pixels.
        double targetMillimetres = hasScale
            ? 120.0 * millimetresPerCoordinatePixel / screenPixelsPerCoordinatePixel
            : 0.0;
        // For example, 0.05 mm/px at 2 screen px gives a 3 mm target. Among 0.5, 1, 2, 5, 10 and
        // 20, 2 mm is nearest in ratio, which gives an 80 px bar.
        double scaleMillimetres = hasScale ? GetNiceScaleLength(targetMillimetres) : 0.0;
        // The bar width is clamped to 48–190 screen pixels.
        double width = hasScale
            ? Math.Clamp(scaleMillimetres / millimetresPerCoordinatePixel * screenPixelsPerCoordinatePixel, 48.0, 190.0)
            : 0.0;

        StackPanel panel = new() { Spacing = 2 };
        panel.Children.Add(new TextBlock
        {
            Text = hasScale ? $"{scaleMillimetres:0.###} mm" : "NO CALIBRATION",
            Foreground = Brush.Parse("#FFF2D0"),
            FontSize = 12,
            FontWeight = Avalonia.Media.FontWeight.Bold
        });
        if (hasScale)
        {
            // The canvas is 4 px wider than the bar so the 2 px-inset end caps, 8 px tall, are not
            // clipped.
            Canvas bar = new() { Width = width + 4, Height = 15, Margin = new Thickness(0, 4, 0, 1) };
            bar.Children.Add(new Line { StartPoint = new Point(2, 5), EndPoint = new Point(width + 2, 5), Stroke = Brush.Parse("#FFF2D0"), StrokeThickness = 2.0 });
            bar.Children.Add(new Line { StartPoint = new Point(2, 2), EndPoint = new Point(2, 10), Stroke = Brush.Parse("#FFF2D0"), StrokeThickness = 2.0 });
            bar.Children.Add(new Line { StartPoint = new Point(width + 2, 2), EndPoint = new Point(width + 2, 10), Stroke = Brush.Parse("#FFF2D0"), StrokeThickness = 2.0 });
            panel.Children.Add(bar);
        }
        // Shows up to eight decimals of mm per pixel, since calibrated factors are often small
        // fractions.
        panel.Children.Add(new TextBlock
        {
            Text = hasScale
                ? $"{millimetresPerCoordinatePixel:0.########} mm/px"
                : "MAN CAL required",
            Foreground = Brush.Parse("#F8E8C2"),
            FontSize = 11
        });

        Border card = new()
        {
            Background = Brush.Parse("#B3202020"),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(9, 7),
            Child = panel
        };
        // The card is anchored 12 px from the top-right corner of the canvas.
        Canvas.SetRight(card, 12);
        Canvas.SetTop(card, 12);
        CalibrationOverlay.Children.Add(card);
    }

    private static double GetNiceReticleStep(double rawStep)
    {
        // Returns 1 for invalid or non-positive input. Otherwise it returns the smallest candidate
        // at or above rawStep, capping at 1,000,000.
        if (!double.IsFinite(rawStep) || rawStep <= 0)
            return 1.0;

        // A 1-2-5 sequence of reticle steps.
        double[] candidates =
        [
            0.01, 0.02, 0.05, 0.1, 0.2, 0.5,
            1, 2, 5, 10, 20, 50, 100, 200, 500, 1000, 2000, 5000, 10000,
            20000, 50000, 100000, 200000, 500000, 1000000
        ];
        return candidates.FirstOrDefault(candidate => candidate >= rawStep, candidates[^1]);
    }

    private static double GetNiceScaleLength(double targetMillimetres)
    {
        if (!double.IsFinite(targetMillimetres) || targetMillimetres <= 0)
            return 1.0;

        // The power of ten at or below the target. The mantissas cover half of it up to twenty
        // times it, so the nearest 1-2-5 value is always among them.
        double exponent = Math.Pow(10, Math.Floor(Math.Log10(targetMillimetres)));
        double[] mantissas = [0.5, 1, 2, 5, 10, 20];
        // Picks the candidate nearest in ratio rather than in difference; on a tie, OrderBy keeps
        // the earlier, smaller candidate.
        return mantissas
            .Select(value => value * exponent)
            .OrderBy(candidate => Math.Abs(Math.Log(candidate / targetMillimetres)))
            .First();
    }

    private static string FormatOverlayValue(double value)
    {
        // Values of 1000 or more in magnitude are rounded to whole numbers, and others keep up to
        // three decimals. Invariant culture keeps the decimal point as '.'.
        return Math.Abs(value) >= 1000d ? value.ToString("0", CultureInfo.InvariantCulture) :
            value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private void AddOverlayLine(Point start, Point end, string color, double thickness)
    {
        // Line points are absolute canvas coordinates, so no Canvas.SetLeft or SetTop is needed.
        Line line = new()
        {
            StartPoint = start,
            EndPoint = end,
            Stroke = Brush.Parse(color),
            StrokeThickness = thickness
        };
        CalibrationOverlay.Children.Add(line);
    }

    private void AddOverlayText(string text, double left, double top, string color, double fontSize)
    {
        TextBlock caption = new()
        {
            Text = text,
            Foreground = Brush.Parse(color),
            FontSize = fontSize,
            FontWeight = Avalonia.Media.FontWeight.SemiBold
        };
        Canvas.SetLeft(caption, left);
        Canvas.SetTop(caption, top);
        CalibrationOverlay.Children.Add(caption);
    }

    private void AddOverlayCaption(string text, double left, double top, string color, bool alignRight = false)
    {
        Border border = new()
        {
            Background = Brush.Parse("#6E000000"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 4),
            Child = new TextBlock
            {
                Text = text,
                Foreground = Brush.Parse(color),
                FontSize = 12,
                FontWeight = Avalonia.Media.FontWeight.SemiBold
            }
        };
        // With alignRight, the left argument is used as the distance from the canvas's right edge.
        if (alignRight)
            Canvas.SetRight(border, left);
        else
            Canvas.SetLeft(border, left);
        Canvas.SetTop(border, top);
        CalibrationOverlay.Children.Add(border);
    }

    private bool TryCalibrationImageToDisplay(double imageX, double imageY, double calibrationWidth, double calibrationHeight, out Point displayPoint)
    {
        displayPoint = default;
        if (!TryGetImageDisplayTransform(out double displayScale, out double offsetX, out double offsetY, out double calibrationImageWidth, out double calibrationImageHeight)
            || calibrationWidth <= 0 || calibrationHeight <= 0)
            return false;

        // Scales image coordinates by the displayed-to-calibration width ratio, then by the
        // display scale, then adds the offset. For example, x 500 at 1000/1000, a scale of 0.5 and
        // an offset of 100 gives 350.
        double displayX = offsetX + imageX * calibrationImageWidth / calibrationWidth * displayScale;
        double displayY = offsetY + imageY * calibrationImageHeight / calibrationHeight * displayScale;
        displayPoint = new Point(displayX, displayY);
        return true;
    }

    private bool TryMeasurementCoordinateToDisplay(double coordinateX, double coordinateY, double coordinateWidth, double coordinateHeight, out Point displayPoint)
    {
        displayPoint = default;
        if (!TryGetImageDisplayTransform(out double displayScale, out double offsetX, out double offsetY, out double displayedImageWidth, out double displayedImageHeight)
            || coordinateWidth <= 0 || coordinateHeight <= 0)
            return false;

        // Uses the same formula as the calibration mapping but takes the measurement coordinate
        // size, so (1,0) and (0,1) probes give per-axis factors.
        double displayX = offsetX + coordinateX * displayedImageWidth / coordinateWidth * displayScale;
        double displayY = offsetY + coordinateY * displayedImageHeight / coordinateHeight * displayScale;
        displayPoint = new Point(displayX, displayY);
        return true;
    }

    private void AddOutlinedLine(Point start, Point end, string color, double thickness)
    {
        // The black shadow is added first and drawn 2 px wider, so it shows as an outline behind
        // the coloured line.
        Line shadow = new()
        {
            StartPoint = start,
            EndPoint = end,
            Stroke = Brush.Parse("#B0000000"),
            StrokeThickness = thickness + 2
        };
        CalibrationOverlay.Children.Add(shadow);

        Line line = new()
        {
            StartPoint = start,
            EndPoint = end,
            Stroke = Brush.Parse(color),
            StrokeThickness = thickness
        };
        CalibrationOverlay.Children.Add(line);
    }

    private void AddOutlinedEllipse(Point centre, double radius, string color)
    {
        // Invalid or non-positive radii are skipped, because they would give a meaningless size.
        if (!double.IsFinite(radius) || radius <= 0)
            return;
        // The 5 px dark stroke sits under the 2.5 px coloured stroke; both are positioned by their
        // bounding-box top-left corner.
        Ellipse shadow = new() { Width = radius * 2, Height = radius * 2, Stroke = Brush.Parse("#B0000000"), StrokeThickness = 5 };
        Canvas.SetLeft(shadow, centre.X - radius);
        Canvas.SetTop(shadow, centre.Y - radius);
        CalibrationOverlay.Children.Add(shadow);

        Ellipse ellipse = new() { Width = radius * 2, Height = radius * 2, Stroke = Brush.Parse(color), StrokeThickness = 2.5 };
        Canvas.SetLeft(ellipse, centre.X - radius);
        Canvas.SetTop(ellipse, centre.Y - radius);
        CalibrationOverlay.Children.Add(ellipse);
    }
}
