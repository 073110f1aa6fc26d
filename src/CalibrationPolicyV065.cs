/*
 * Holds the calibration arithmetic with no UI dependency: it converts a scale between image
 * widths, checks whether a scan's selected circle can be used, and derives a scale from the known
 * diameter of a chosen marker letter. Each method returns null or false instead of throwing when
 * an input is non-finite, non-positive or unusable.
 */
using PelveNex.Imaging;

namespace PelveNex;

/// <summary>
/// Pure, UI-independent calibration arithmetic.
/// </summary>
public static class CalibrationPolicyV065
{
    public static double? ConvertResolution(double? scale, double oldWidth, double newWidth)
    {
        if (!scale.HasValue || !double.IsFinite(scale.Value) || scale.Value <= 0
            || !double.IsFinite(oldWidth) || oldWidth <= 0
            || !double.IsFinite(newWidth) || newWidth <= 0)
            return null;
        // Example: scale 0.2 measured at width 1000 and moved to width 500 gives 0.2 × (1000 /
        // 500) = 0.4.
        double converted = scale.Value * (oldWidth / newWidth);
        return double.IsFinite(converted) && converted > 0 ? converted : null;
    }

    public static bool CanSelectLetter(AutoCalibrationEngine.ScanResult? scan)
    {
        var circle = scan?.SelectedCircle;
        // The circle must have a radius above half a unit and lie wholly inside the image bounds.
        if (circle is null || scan!.ImageWidth <= 0 || scan.ImageHeight <= 0) return false;
        return double.IsFinite(circle.CenterX)
            && double.IsFinite(circle.CenterY)
            && double.IsFinite(circle.Radius)
            && circle.Radius > 0.5
            && circle.CenterX - circle.Radius >= 0
            && circle.CenterY - circle.Radius >= 0
            && circle.CenterX + circle.Radius <= scan.ImageWidth
            && circle.CenterY + circle.Radius <= scan.ImageHeight;
    }

    public static double? ManualScale(AutoCalibrationEngine.ScanResult scan,
        string letter, double coordinateWidth, double coordinateHeight)
    {
        // The letter must be one character and a key in the marker diameter table.
        if (!CanSelectLetter(scan) || letter.Length != 1 || !AutoCalibrationEngine.MarkerDiametersMm.TryGetValue(letter, out double diameterMm)
            || !double.IsFinite(coordinateWidth)
            || coordinateWidth <= 0
            || !double.IsFinite(coordinateHeight)
            || coordinateHeight <= 0) return null;
        // The pixel diameter is mapped into coordinate space using the mean of the x and y ratios.
        // Example: radius 10 with image 1000×800 and coordinates 500×400 gives 20 × 0.5 = 10, so a
        // 25 mm marker yields 2.5.
        double selectedDiameter = scan.SelectedCircle!.Radius * 2.0
            * ((coordinateWidth / scan.ImageWidth + coordinateHeight / scan.ImageHeight) * 0.5);
        double scale = diameterMm / selectedDiameter;
        // A mapped diameter of one unit or less is rejected even when the ratio is finite.
        return double.IsFinite(scale) && scale > 0 && selectedDiameter > 1.0 ? scale : null;
    }
}
