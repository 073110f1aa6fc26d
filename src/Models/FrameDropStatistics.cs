namespace PelveNex.Models;

/// <summary>
/// Application and optional external frame-drop accounting using one frame domain.
/// </summary>
public sealed record FrameDropStatistics
{
    public long PendingReplaced { get; init; }

    public long FrozenSkipped { get; init; }

    public long UiRejected { get; init; }

    /// <summary>
    /// Defaults to not supported so callers must check availability instead of reading zero as no
    /// drops.
    /// </summary>
    public MetricValue<long> External { get; init; } =
        MetricValue<long>.NotSupported(
            "The current FFmpeg/rpicam raw-video boundary does not expose driver " +
            "frame sequence numbers.");

    /// <summary>
    /// Sums only application-side drops; External stays separate because it may be unsupported, so
    /// this total never includes driver losses.
    /// </summary>
    public long ApplicationTotal =>
        PendingReplaced + FrozenSkipped + UiRejected;
}
