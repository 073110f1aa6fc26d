/*
 * An immutable record snapshotting a capture's camera, microscope, image-quality and display
 * settings, read and written with System.Text.Json so that unrecognised keys survive a round trip.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelveNex.Models;

/// <summary>
/// VIX hardware snapshot of a capture.
///
/// Unknown extension keys are retained through ExtensionData.
/// </summary>
public sealed record VixHardwareState
{
    /// <summary>
    /// These initializers supply the schema identity for records built in code; on deserialization
    /// a JSON value replaces them, and a missing key leaves the default.
    /// </summary>
    public string Schema { get; init; } = "com.solvemex.umviewer.capture";
    public int SchemaVersion { get; init; } = 2;
    public string CaptureKind { get; init; } = "VIX";
    public DateTimeOffset CapturedAt { get; init; }
    public string TimeZone { get; init; } = "";
    public string Software { get; init; } = "";

    public string? CameraName { get; init; }
    public string? CameraDeviceId { get; init; }
    public string? CameraMode { get; init; }
    public string? CameraBackend { get; init; }
    public int PixelWidth { get; init; }
    public int PixelHeight { get; init; }

    public string? MicroscopeModel { get; init; }
    public string? MicroscopeSerial { get; init; }
    /// <summary>
    /// Nullable so that an unreported value stays distinct from a reported zero.
    /// </summary>
    public int? FocusPosition { get; init; }
    public int? LedLevel { get; init; }
    public int? LedMaximum { get; init; }
    public string? LedMode { get; init; }

    /// <summary>
    /// Every Iq setting is nullable, so an absent reading is never confused with zero or false.
    /// </summary>
    public double? IqBrightness { get; init; }
    public double? IqContrast { get; init; }
    public double? IqHue { get; init; }
    public double? IqExposure { get; init; }
    public bool? IqAutoExposure { get; init; }
    public double? IqWhiteBalance { get; init; }
    public bool? IqAutoWhiteBalance { get; init; }
    public double? IqBacklightCompensation { get; init; }
    public double? IqSharpness { get; init; }
    public double? IqSaturation { get; init; }
    public double? IqHardwareGamma { get; init; }
    public double? IqGain { get; init; }
    public int? IqPowerLineFrequency { get; init; }

    /// <summary>
    /// A record built without these values gets a zoom and gamma of 1.0 and a threshold of 128.
    /// </summary>
    public double DigitalZoom { get; init; } = 1.0;
    public double? MillimetresPerPixel { get; init; }
    public string ImageMode { get; init; } = "Color";
    public double Gamma { get; init; } = 1.0;
    public int BinaryThreshold { get; init; } = 128;
    public string OverlayMode { get; init; } = "Off";

    public int MeasurementCount { get; init; }

    /// <summary>
    /// On read, JSON properties that match no property above are collected here; on write, they are
    /// emitted again as top-level properties.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}
