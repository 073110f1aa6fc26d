/*
 * Sealed records hold persisted calibration, overlay, workspace and processing-filter state as
 * System.Text.Json documents. Each record's SchemaVersion starts at 1, and each property
 * initializer stays in place when its key is absent from the JSON being read.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelveNex.Models;

public sealed record VixCalibrationState
{
    public int SchemaVersion { get; init; } = 1;
    public double? MillimetresPerPixel { get; init; }
    public string? Marker { get; init; }
    public double? ReferenceDiameterMillimetres { get; init; }
    public string? DecisionSource { get; init; }

    /// <summary>
    /// Keys with no matching property are gathered here on read and written back on write, so
    /// unmodelled fields survive a load-save round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}

public sealed record VixOverlayState
{
    public int SchemaVersion { get; init; } = 1;
    /// <summary>
    /// Mode is a free string, so the serializer accepts any text here, not only "Off".
    /// </summary>
    public string Mode { get; init; } = "Off";

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}

public sealed record VixWorkspaceState
{
    public int SchemaVersion { get; init; } = 1;
    public string ActiveWorkspace { get; init; } = "HOME";

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}

public sealed record VixAipState
{
    public int SchemaVersion { get; init; } = 1;

    public bool StabilizeActive { get; init; }
    /// <summary>
    /// A document that omits this key keeps 1.25.
    /// </summary>
    public double StabilizeGain { get; init; } = 1.25;
    public int StabilizeRange { get; init; } = 5;
    public double StabilizeLimitFraction { get; init; } = 0.045;
    public double StabilizeResponse { get; init; } = 0.44;

    public bool DenoiseActive { get; init; }
    public bool ShowDenoiseOriginal { get; init; }
    public string DenoiseStrength { get; init; } = "Standard";
    public int DenoiseHistoryFrames { get; init; } = 4;
    public bool DenoiseMotionGuard { get; init; } = true;

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}
