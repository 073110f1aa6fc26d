/*
 * Defines immutable records for measurement points, completed measurements and drafts of
 * measurements still being drawn, serialized with System.Text.Json. A completed measurement always
 * has a start point, optional second and third points, and a point list. Properties that match no
 * member are kept in `ExtensionData`, so they are written back out on serialization.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelveNex.Models;

public sealed record VixPoint
{
    public double X { get; init; }
    public double Y { get; init; }
}

public sealed record VixMeasurement
{
    public string Kind { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to a new point, so `Start` is non-null even when the JSON omits it; `End` and
    /// `Third` stay null instead.
    /// </summary>
    public VixPoint Start { get; init; } = new();
    public VixPoint? End { get; init; }
    public VixPoint? Third { get; init; }
    public IReadOnlyList<VixPoint> Points { get; init; } = [];
    public string? ResultText { get; init; }
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}

/// <summary>
/// Points of measurements still being drawn: typed slots for the built-in tools,
/// point lists for polygons, polylines and curves, and the `ToolPoints` map for
/// further tools by name.
/// `ExtensionData` retains every other property.
/// </summary>
public sealed record VixMeasurementDraft
{
    public VixPoint? DistanceStart { get; init; }

    public VixPoint? AngleFirst { get; init; }

    public VixPoint? AngleVertex { get; init; }

    public VixPoint? CircleCentre { get; init; }

    public VixPoint? SquareCorner { get; init; }

    public VixPoint? ThreePointCircleFirst { get; init; }

    public VixPoint? ThreePointCircleSecond { get; init; }

    public VixPoint? ArcStart { get; init; }

    public VixPoint? ArcMid { get; init; }

    public VixPoint? ManualCalibrationStart { get; init; }

    public IReadOnlyList<VixPoint> PolygonPoints { get; init; } = [];

    public IReadOnlyList<VixPoint> PolylinePoints { get; init; } = [];

    public IReadOnlyList<VixPoint> CurvePoints { get; init; } = [];

    /// <summary>
    /// The dictionary created here looks up tool names ignoring case, so "Ruler" and "ruler" reach
    /// the same entry.
    /// </summary>
    public Dictionary<string, IReadOnlyList<VixPoint>> ToolPoints { get; init; }
        = new(StringComparer.OrdinalIgnoreCase);

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}
