/*
 * Immutable records for frame-timing diagnostics: per-stage duration statistics grouped into a
 * pipeline snapshot, plus a per-frame telemetry sample with its own stage timings and an outcome.
 */
namespace PelveNex.Models;

/// <summary>
/// Every timing figure is a nullable double in milliseconds, so it can be left unset while
/// SampleCount, a long defaulting to zero, is still reported.
/// </summary>
public sealed record DurationStatistics
{
    public long SampleCount { get; init; }

    public double? LatestMilliseconds { get; init; }

    public double? AverageMilliseconds { get; init; }

    public double? MinimumMilliseconds { get; init; }

    public double? MaximumMilliseconds { get; init; }

    public double? P50Milliseconds { get; init; }

    public double? P95Milliseconds { get; init; }

    public double? P99Milliseconds { get; init; }
}

public sealed record PipelineTimingSnapshot
{
    /// <summary>
    /// Each stage property defaults to a new empty DurationStatistics, so a snapshot built without
    /// initializers has no null stage entries.
    /// </summary>
    public DurationStatistics Capture { get; init; } = new();

    public DurationStatistics Decode { get; init; } = new();

    public DurationStatistics QueueWait { get; init; } = new();

    public DurationStatistics Processing { get; init; } = new();

    public DurationStatistics Render { get; init; } = new();

    public DurationStatistics InternalTotal { get; init; } = new();

    /// <summary>
    /// The three detail strings carry default explanatory text about stage availability and total
    /// scope, and callers can replace them through init.
    /// </summary>
    public string CaptureAvailabilityDetail { get; init; } =
        "N/A: capture occurs inside the external camera process.";

    public string DecodeAvailabilityDetail { get; init; } =
        "N/A: decode/colour conversion occurs inside FFmpeg before BGRA reaches the application.";

    public string InternalTotalScope { get; init; } =
        "Completed BGRA decoder output to Avalonia scene submission; compositor present, scan-out and monitor response are excluded.";
}

public sealed record FrameTelemetrySample
{
    public long FrameId { get; init; }

    public long InputTimestamp { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    public double? BrightnessLuma { get; init; }

    public double? CaptureMilliseconds { get; init; }

    public double? DecodeMilliseconds { get; init; }

    public double? QueueWaitMilliseconds { get; init; }

    public double? ProcessingMilliseconds { get; init; }

    public double? RenderMilliseconds { get; init; }

    public double? InternalTotalMilliseconds { get; init; }

    /// <summary>
    /// Outcome is non-nullable and always has a value, while the nullable DropReason below may stay
    /// unset independently of it.
    /// </summary>
    public FrameOutcome Outcome { get; init; }

    public FrameDropReason? DropReason { get; init; }
}
