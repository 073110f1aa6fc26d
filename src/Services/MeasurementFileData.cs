using PelveNex.Models;

namespace PelveNex.Services;

/// <summary>
/// What a measurement CSV or DXF file held: the measurements and annotations read, the scale it
/// was saved with (null for a pixel file), and how many objects could not be read.
/// </summary>
public sealed record MeasurementFileData(
    IReadOnlyList<MeasurementItem> Measurements,
    IReadOnlyList<ScreenAnnotation> Annotations,
    double? MillimetresPerPixel,
    int SkippedObjects);
