/*
 * Holds the viewer's saved settings as init-only properties of a sealed record, so each state is
 * built with object initializers and changed only by with-expressions that copy it. Flat root
 * values sit beside nested sub-state objects, and every string, list and sub-state member starts
 * from a default value. A serializer can therefore read a partial document and still get usable
 * members.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelveNex.Models;

/// <summary>
/// Interchange container for the complete UMVIEWER state.
/// V2 keeps all V1 root properties while adding nested sub-states.
/// </summary>
public sealed record VixCaseState
{
    /// <summary>
    /// Default value of Schema below, so a state created without an explicit Schema still carries
    /// this identifier.
    /// </summary>
    public const string SchemaName = "com.solvemex.umviewer.vix";

    // --- Schema Root ---
    public int SchemaVersion { get; init; } = 2;
    public string Schema { get; init; } = SchemaName;
    /// <summary>
    /// Has no initializer, so unless it is set it stays default(DateTimeOffset), the minimum date
    /// with a zero offset.
    /// </summary>
    public DateTimeOffset SavedAt { get; init; }
    public string Software { get; init; } = string.Empty;
    public string Workspace { get; init; } = "HOME";

    // --- Native Image and View ---
    public int OriginalPixelWidth { get; init; }
    public int OriginalPixelHeight { get; init; }
    public string ViewMode { get; init; } = "Color";
    public double Gamma { get; init; } = 1.0;
    public int BinaryThreshold { get; init; } = 128;
    public int ViewRoiSize { get; init; }
    public VixPoint ViewRoiCenter { get; init; } = new();
    public string OverlayMode { get; init; } = "Off";
    public double TransformScale { get; init; } = 1.0;
    public double TransformOffsetX { get; init; }
    public double TransformOffsetY { get; init; }

    // --- Calibration ---
    public double? MillimetresPerPixel { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, while the scale just above stays null until a
    /// calibration value is set.
    /// </summary>
    public string CalibrationSourceKey { get; init; } = string.Empty;

    // --- Measurement ---
    public string MeasurementMode { get; init; } = "None";
    public bool MeasurementEditMode { get; init; }

    // --- Visual Widgets Visibility ---
    public bool HistogramVisible { get; init; }
    public bool ColorAnalysisVisible { get; init; }
    public bool FocusCurveVisible { get; init; }
    public bool PipVisible { get; init; }
    public bool PipLocked { get; init; }
    public string PipMode { get; init; } = "SmallToLarge";
    public int PipMagnificationIndex { get; init; } = 1;
    public VixPoint PipSourcePoint { get; init; } = new();

    // --- Measurement Annotations ---
    public IReadOnlyList<VixMeasurement> Measurements { get; init; } = System.Array.Empty<VixMeasurement>();
    public VixMeasurementDraft MeasurementDraft { get; init; } = new();

    // --- Future Auto & AIP Features ---
    public VixFutureFeatureState Aip { get; init; } = new();
    public VixFutureFeatureState Auto { get; init; } = new();

    // --- Schema V2 Structured Nested Sub-States ---
    public VixHardwareState HardwareAndCapture { get; init; } = new();
    public VixImageState ImageProcessing { get; init; } = new();
    public VixMeasurementState Measurement { get; init; } = new();
    public VixCalibrationState Calibration { get; init; } = new();
    public VixOverlayState Overlay { get; init; } = new();
    public VixWorkspaceState WorkspaceState { get; init; } = new();
    public VixAipState AipProcessing { get; init; } = new();
    public VixMultiState MultiProcessing { get; init; } = new();
    public VixAutoMeasurementState AutoMeasurement { get; init; } = new();

    /// <summary>
    /// System.Text.Json stores JSON properties with no matching member here when reading and writes
    /// them back when saving, so unknown fields survive a load-save round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}
