/*
 * Draws automatic-measurement geometry onto the AutoGeometryOverlay canvas and restores the saved
 * ROI sizes for automatic measurement. Each segment, circle and crosshair is drawn twice at the
 * same place: first as a thick black stroke, then as a thinner coloured stroke on top, so it stays
 * visible on both light and dark image areas. Labels and radii start as image coordinates and are
 * turned into display coordinates through TryImageToDisplay. RestoreVixAutoGeometryState clamps
 * each stored ROI fraction into a fixed range before it replaces the current value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PelveNex.Models;

namespace PelveNex.Views;

public partial class MainWindow
{
    /// <summary>
    /// Adds a 5 px black line and then a 2 px coloured line over it. Later children of the canvas
    /// render on top, so this order gives a dark outline around the colour. Both lines ignore hit
    /// testing, so pointer input still reaches the image below.
    /// </summary>
    private void DrawAutoSegment(Point start, Point end, string color)
    {
        AutoGeometryOverlay.Children.Add(new Line
        {
            StartPoint = start,
            EndPoint = end,
            Stroke = Brushes.Black,
            StrokeThickness = 5,
            IsHitTestVisible = false
        });
        AutoGeometryOverlay.Children.Add(new Line
        {
            StartPoint = start,
            EndPoint = end,
            Stroke = Brush.Parse(color),
            StrokeThickness = 2,
            IsHitTestVisible = false
        });
    }

    private void DrawAutoCircle(Point centre, double radius, string color, bool dashed)
    {
        // Skips NaN, infinite and sub-pixel radii. A radius of 0, which GetAutoDisplayRadius
        // returns when a point cannot be mapped, draws nothing.
        if (!double.IsFinite(radius) || radius < 1)
        {
            return;
        }
        // The local function reuses centre, radius and dashed, so the halo ring and the colour
        // ring always have the same geometry.
        void DrawCircle(IBrush stroke, double thickness)
        {
            var ellipse = new Ellipse
            {
                Width = radius * 2,
                Height = radius * 2,
                Stroke = stroke,
                StrokeThickness = thickness,
                IsHitTestVisible = false
            };
            if (dashed)
            {
                ellipse.StrokeDashArray = [5, 3];
            }
            // Canvas places an ellipse by its top-left corner, so the centre is shifted by the
            // radius. For example, centre (100, 50) with radius 10 gives left 90 and top 40.
            Canvas.SetLeft(ellipse, centre.X - radius);
            Canvas.SetTop(ellipse, centre.Y - radius);
            AutoGeometryOverlay.Children.Add(ellipse);
        }
        DrawCircle(Brushes.Black, 5);
        DrawCircle(Brush.Parse(color), 2);
    }

    /// <summary>
    /// Each arm runs from centre minus radius to centre plus radius, so both arms are 2 × radius
    /// long.
    /// </summary>
    private void DrawAutoCrosshair(Point centre, string color, double radius)
    {
        DrawAutoSegment(new Point(centre.X - radius, centre.Y), new Point(centre.X + radius, centre.Y), color);
        DrawAutoSegment(new Point(centre.X, centre.Y - radius), new Point(centre.X, centre.Y + radius), color);
    }

    private void DrawAutoLabel(ImageCoordinate anchor, string text)
    {
        // An anchor that cannot be mapped to the display gets no label.
        if (!TryImageToDisplay(anchor, out var display))
        {
            return;
        }
        var label = new TextBlock
        {
            Text = text,
            Foreground = Brushes.White,
            Background = Brush.Parse("#D0000000"),
            Padding = new Thickness(5, 3),
            FontSize = 12,
            IsHitTestVisible = false
        };
        // The 8 px offset down and to the right keeps the label from covering the anchor point.
        Canvas.SetLeft(label, display.X + 8);
        Canvas.SetTop(label, display.Y + 8);
        AutoGeometryOverlay.Children.Add(label);
    }

    private double GetAutoDisplayRadius(ImageCoordinate centre, double imageRadius)
    {
        // Maps the centre and a point imageRadius to its right, then uses the horizontal distance
        // between them as the display radius. For example, display X values of 200 and 260 give
        // 60. If either mapping fails the result is 0, and DrawAutoCircle then draws nothing.
        return TryImageToDisplay(centre, out var start)
            && TryImageToDisplay(new ImageCoordinate(centre.X + imageRadius, centre.Y), out var end)
                ? Math.Abs(end.X - start.X)
                : 0;
    }

    private void RestoreVixAutoGeometryState(VixAutoMeasurementState? state)
    {
        if (state is null)
        {
            return;
        }
        // Values outside the range are clamped to it. A stored 0.2 becomes 0.08, and a stored 0
        // becomes 0.001.
        _autoLineRoiFraction = Math.Clamp(state.ParallelLineRoiFraction, 0.001, 0.08);
        // State with a schema version below 2 has no separate two-edge value, so the parallel-line
        // fraction is used in its place.
        _autoTwoEdgeRoiFraction = Math.Clamp(state.SchemaVersion >= 2 ? state.TwoEdgeRoiFraction : state.ParallelLineRoiFraction, 0.001, 0.08);
        _autoCircleRoiFraction = Math.Clamp(state.CircleRoiFraction, 0.004, 0.03);
        _autoTwoCircleRoiFraction = Math.Clamp(state.TwoCircleRoiFraction, 0.004, 0.03);
        _autoRectangleRoiFraction = Math.Clamp(state.RectangleRoiFraction, 0.004, 0.03);
        _autoShapeRoiFraction = Math.Clamp(state.ShapeRoiFraction, 0.004, 0.03);
    }

    /// <summary>
    /// Copies X and Y into an ImageCoordinate unchanged.
    /// </summary>
    private static ImageCoordinate ToImage(System.Windows.Point point) => new(point.X, point.Y);
}
