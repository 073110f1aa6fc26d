/*
 * Maps a strength level to a motion-guard threshold and temporal-strength preset, falling back to
 * Standard for any other value.
 */
namespace PelveNex.Services;

public sealed record DenoiseSettings(
    DenoiseStrength Strength,
    int HistoryFrames,
    bool MotionGuardEnabled,
    int MotionThreshold,
    double TemporalStrength)
{
    /// <summary>
    /// Light blends the least and treats smaller luma changes as motion; Strong blends at full
    /// temporal strength with the widest threshold.
    /// </summary>
    public static DenoiseSettings For(DenoiseStrength strength, int historyFrames = 4) => strength switch
    {
        DenoiseStrength.Light => new(strength, historyFrames, true, 18, 0.55),
        DenoiseStrength.Strong => new(strength, historyFrames, true, 30, 1.0),
        _ => new(DenoiseStrength.Standard, historyFrames, true, 24, 0.78)
    };
}
