using System;
using System.Collections.Generic;

namespace PelveNex.Models;

/// <summary>
/// Resolution benchmark case identity.
/// </summary>
public sealed record ResolutionBenchmarkCase
{
    /// <summary>
    /// Stable benchmark-case ID.
    /// </summary>
    public string CaseId { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Camera backend being measured.
    /// </summary>
    public CameraBackend Backend { get; init; }

    /// <summary>
    /// Requested capture width.
    /// </summary>
    public int Width { get; init; }

    /// <summary>
    /// Requested capture height.
    /// </summary>
    public int Height { get; init; }

    /// <summary>
    /// Requested FPS.
    /// </summary>
    public double RequestedFps { get; init; }

    /// <summary>
    /// Requested pixel format, or empty for backend default.
    /// </summary>
    public string PixelFormat { get; init; } = string.Empty;

    /// <summary>
    /// Warmup before measurement starts.
    /// </summary>
    public TimeSpan WarmupDuration { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Measurement interval per benchmark case.
    /// </summary>
    public TimeSpan MeasurementDuration { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Optional metadata for filters and result grouping.
    /// </summary>
    public IReadOnlyDictionary<string, string> Tags { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Human-readable resolution.
    /// </summary>
    public string Resolution => $"{Width}x{Height}";
}
