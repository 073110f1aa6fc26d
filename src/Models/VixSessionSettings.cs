/*
 * Serializable snapshots of image view settings and measurement state, built as immutable records
 * whose property initializers give the defaults used when a JSON field is missing. Enum choices
 * are stored as their member-name text. Each record has a JsonExtensionData dictionary, so unknown
 * JSON properties are kept on read and written back on save.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelveNex.Models;

public sealed record VixImageState
{
    public int SchemaVersion { get; init; } = 4;

    /// <summary>
    /// Holds the enum member's name as text, such as Color, rather than the enum value itself.
    /// </summary>
    public string Mode { get; init; } = nameof(VixImageMode.Color);

    public int BinaryThreshold { get; init; } = 128;

    public double Gamma { get; init; } = 1.0;

    public double DigitalZoom { get; init; } = 1.0;

    public double NormalizedCenterX { get; init; } = 0.5;

    public double NormalizedCenterY { get; init; } = 0.5;

    public string ActiveCategory { get; init; } = nameof(VixAnalysisCategory.Color);

    public int RoiSize { get; init; } = 420;

    public double RoiCenterX { get; init; } = 0.5;

    public double RoiCenterY { get; init; } = 0.5;

    public bool PipVisible { get; init; }

    public bool PipLocked { get; init; }

    public string PipMode { get; init; } = nameof(VixPictureInPictureMode.SmallToLarge);

    public int PipMagnificationIndex { get; init; } = 1;

    public double PipSourceX { get; init; } = 0.5;

    public double PipSourceY { get; init; } = 0.5;

    public string AnalysisKind { get; init; } = nameof(VixAnalysisKind.None);

    /// <summary>
    /// Each region defaults to Left 0.25 and Width 0.5, so it spans 0.25 to 0.75 across and the
    /// same down. Each of the three regions gets its own instance.
    /// </summary>
    public VixAnalysisRoiState HistogramRoi { get; init; } = new();

    public VixAnalysisRoiState FocusRoi { get; init; } = new();

    public VixAnalysisRoiState ColorRoi { get; init; } = new();

    public int FieldColumns { get; init; } = 7;

    public int FieldRows { get; init; } = 5;

    public string? LastQrText { get; init; }

    public string? LastOcrText { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}

public sealed record VixAnalysisRoiState
{
    public double Left { get; init; } = 0.25;

    public double Top { get; init; } = 0.25;

    public double Width { get; init; } = 0.5;

    public double Height { get; init; } = 0.5;

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}

public sealed record VixMeasurementState
{
    public int SchemaVersion { get; init; } = 1;

    public string ActiveTool { get; init; } = VixMeasurementTool.None.ToString();

    public bool EditMode { get; init; }

    /// <summary>
    /// Nullable and null by default, so a new state has no selected index.
    /// </summary>
    public int? SelectedIndex { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null, so a new state starts with no measurements.
    /// </summary>
    public IReadOnlyList<VixMeasurement> Items { get; init; } = [];

    public VixMeasurementDraft Draft { get; init; } = new();

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}
