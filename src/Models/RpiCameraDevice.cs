/*
 * Models one Raspberry Pi libcamera device and its capture modes, and builds the display text for
 * each.
 */
using System;
using System.Collections.Generic;

namespace PelveNex.Models;

// Describes one Raspberry Pi/libcamera device.
public sealed record RpiCameraDevice(
    int Index,
    string Model,
    string Details,
    IReadOnlyList<RpiCameraMode> Modes)
{
    /// <summary>
    /// Checks both Model and Details case-insensitively, so the sensor is recognised when either
    /// one names it.
    /// </summary>
    public bool IsImx415 =>
        Model.Contains("imx415", StringComparison.OrdinalIgnoreCase) ||
        Details.Contains("imx415", StringComparison.OrdinalIgnoreCase);

    public string SensorDisplayName =>
        IsImx415 ? "Sony IMX415" : Model;

    public override string ToString() =>
        string.IsNullOrWhiteSpace(Details)
            ? $"Raspberry Pi Camera {Index}: {SensorDisplayName}"
            : $"Raspberry Pi Camera {Index}: {SensorDisplayName} ({Details})";
}

// A selectable rpicam mode.
public sealed record RpiCameraMode(
    int Width,
    int Height,
    double FrameRate)
{
    /// <summary>
    /// The frame rate prints with up to three decimals, so 30 shows as 30 and 59.9401 as 59.94.
    /// </summary>
    public string DisplayName => $"{Width}x{Height}  {FrameRate:0.###} fps  rpicam/libcamera";
    public override string ToString() => DisplayName;
}
