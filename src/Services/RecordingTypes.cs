/*
 * Immutable records carrying measurement overlay points with their coordinate space, and the file,
 * duration, size and frame rate of a finished video recording.
 */
using System;
using PelveNex.Models;

namespace PelveNex.Services;

public readonly record struct RecordingPoint(double X, double Y);

public sealed record RecordingMeasurement(MeasurementTool Tool, RecordingPoint[] Points);

public sealed record RecordingOverlaySnapshot(
    RecordingMeasurement[] Measurements,
    double CoordinateWidth,
    double CoordinateHeight)
{
    /// <summary>
    /// One shared instance with no measurements and a zero-by-zero coordinate space.
    /// </summary>
    public static RecordingOverlaySnapshot Empty { get; } = new(Array.Empty<RecordingMeasurement>(), 0, 0);
}

public sealed record VideoRecordingResult(
    string FilePath,
    TimeSpan Duration,
    int Width,
    int Height,
    int FrameRate);
