using System;

namespace PelveNex.Services;

/// <summary>
/// Standard scale sidecar stored next to every manually saved BMP capture.
/// This metadata does not modify the BMP itself, so normal readers can still
/// open the image unchanged.
/// </summary>
public sealed record CaptureCalibrationMetadata
{
    /// <summary>Stable machine-readable schema name.</summary>
    public const string SchemaName = "com.solvemex.umviewer.capture-calibration";

    /// <summary>Current version of this sidecar schema.</summary>
    public const int CurrentSchemaVersion = 3;

    /// <summary>
    /// The init defaults stamp new sidecars with the current schema name and version. A
    /// deserialized file keeps its own values, so readers can detect older versions.
    /// </summary>
    public string Schema { get; init; } = SchemaName;
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>"Live" or "File", matching VIX metadata.</summary>
    public string CaptureKind { get; init; } = string.Empty;

    /// <summary>Exact saved BMP width in pixels.</summary>
    public int PixelWidth { get; init; }

    /// <summary>Exact saved BMP height in pixels.</summary>
    public int PixelHeight { get; init; }

    /// <summary>Authoritative original image calibration in mm per pixel.</summary>
    public double MillimetresPerPixel { get; init; }

    /// <summary>ORIGINAL/IMPORTED/AUTO-DETECTED/MANUAL, or empty when unknown.</summary>
    public string CalibrationMarker { get; init; } = string.Empty;

    /// <summary>IMPORTED reference diameter in mm, when such a reference is in force.</summary>
    public double? CalibrationReferenceDiameterMm { get; init; }

    /// <summary>How the marker/calibration was decided.</summary>
    public string CalibrationDecisionSource { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to DateTimeOffset's minimum value when not set. Writers must assign it explicitly.
    /// </summary>
    public DateTimeOffset SavedAt { get; init; }
    /// <summary>
    /// Default software tag written into each sidecar unless the writer overrides it.
    /// </summary>
    public string Software { get; init; } = "V0.65";
}
