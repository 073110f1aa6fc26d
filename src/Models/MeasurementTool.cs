/*
 * Enumerates measurement tools; None is first, so it is the default zero value.
 */
namespace PelveNex.Models;

public enum MeasurementTool
{
    None,
    ManualCalibration,
    Point,
    Distance,
    Angle,
    Circle,
    Square,
    ThreePointCircle,
    Arc,
    Polygon,
    Polyline,
    Curve,
}
