/*
 * Settings records for System.Text.Json covering multi-image compare, automatic measurement and
 * not-yet-built features. Each record carries a schema version and keeps unknown JSON properties,
 * so fields from other schema versions survive a read-and-write cycle.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelveNex.Models;

public sealed record VixMultiState
{
    public int SchemaVersion { get; init; } = 2;
    public bool EdfAutomaticMode { get; init; }
    public int? EdfPositionA { get; init; }
    public int? EdfPositionB { get; init; }
    public int EdfFrameCount { get; init; } = 5;
    public bool CompareReferencePresent { get; init; }
    /// <summary>
    /// Free text, so any string is accepted on read; "Live" applies only when the property is
    /// absent.
    /// </summary>
    public string CompareViewMode { get; init; } = "Live";
    public double CompareReferenceOpacity { get; init; } = 0.5;
    public double CompareReferenceOffsetX { get; init; }
    public double CompareReferenceOffsetY { get; init; }
    public bool CompareLiveOnLeft { get; init; } = true;

    /// <summary>
    /// Collects JSON properties with no matching member on read and writes them back on
    /// serialization.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}

public sealed record VixAutoMeasurementState
{
    public int SchemaVersion { get; init; } = 2;
    public bool Implemented { get; init; } = true;
    public double ParallelLineRoiFraction { get; init; } = 0.012;
    public double TwoEdgeRoiFraction { get; init; } = 0.012;
    public double CircleRoiFraction { get; init; } = 0.024;
    public double TwoCircleRoiFraction { get; init; } = 0.024;
    public double RectangleRoiFraction { get; init; } = 0.024;
    public double ShapeRoiFraction { get; init; } = 0.024;

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}

public sealed record VixFutureFeatureState
{
    public int SchemaVersion { get; init; } = 1;
    public bool Implemented { get; init; }
    /// <summary>
    /// The dictionary this initializer creates matches keys ignoring case, so "Size" and "size"
    /// reach one entry.
    /// </summary>
    public Dictionary<string, JsonElement> Parameters { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}
