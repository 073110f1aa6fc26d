namespace PelveNex.Models;

public enum BrightnessRoiPreset
{
    CenterFivePercent,
    CenterTenPercent,
    Center64Pixels,
    CustomNormalized,
}

/// <summary>
/// Runs one benchmark case and returns its result, honoring cancellation.
/// </summary>
public delegate Task<ResolutionBenchmarkResult> ResolutionBenchmarkCaseDelegate(
    ResolutionBenchmarkCase benchmarkCase,
    CancellationToken cancellationToken);
