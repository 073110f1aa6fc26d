namespace PelveNex.Models;

/// <summary>
/// Immutable performance measurement identity that crosses bounded queues without
/// retaining PreviewFrame or RawFrameBytes references.
/// </summary>
/// <param name="SessionGeneration">Logical session that produced this frame.</param>
/// <param name="FrameId">Per-session frame sequence number.</param>
/// <param name="InputTimestamp">Performance-clock timestamp when input ownership entered the app.</param>
/// <param name="Width">Committed frame width.</param>
/// <param name="Height">Committed frame height.</param>
/// <param name="BrightnessLuma">Optional brightness statistic from the ingress pass.</param>
/// <param name="ProcessingStartedTimestamp">Performance-clock timestamp when latest completed processing publication began.</param>
/// <param name="ProcessingCompletedTimestamp">Performance-clock timestamp when processing publication completed.</param>
/// <param name="RenderStartedTimestamp">Performance-clock timestamp when the render worker accepted the token.</param>
public readonly record struct PerformanceFrameToken(
    long SessionGeneration,
    long FrameId,
    long InputTimestamp,
    int Width,
    int Height,
    double? BrightnessLuma,
    long ProcessingStartedTimestamp = 0,
    long ProcessingCompletedTimestamp = 0,
    long RenderStartedTimestamp = 0)
{
    /// <summary>
    /// Gets whether both identity components identify a real event.
    /// </summary>
    public bool IsValid => SessionGeneration > 0 && FrameId > 0;
}
