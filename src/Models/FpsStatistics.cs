/*
 * Carries a frame count, current, average, minimum and maximum FPS, and rolling-window rates as
 * one immutable value.
 */
namespace PelveNex.Models;

/// <summary>
/// Immutable frames-per-second statistics.
/// </summary>
public sealed record FpsStatistics
{
    public long TotalFrames { get; init; }

    public double CurrentFps { get; init; }

    public double AverageFps { get; init; }

    public double MinimumFps { get; init; }

    public double MaximumFps { get; init; }

    /// <summary>
    /// Zero windows keep Rolling non-null when unset.
    /// </summary>
    public FpsRollingWindows Rolling { get; init; } = new(
        OneSecond: 0,
        FiveSeconds: 0,
        TenSeconds: 0);
}
