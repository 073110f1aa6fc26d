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

/// <summary>
/// Builds the result of a benchmark case whose resolution switch completed: the case passes unless
/// an LED phase ran without a valid sample. The actual-capture text is kept as the result's note
/// only when the case failed, since the result has no other text field.
/// </summary>
public static class ResolutionBenchmarkCaseOutcome
{
    public static ResolutionBenchmarkResult Completed(string actual, LedLagTestResult? ledResult)
    {
        var succeeded = ledResult is null || ledResult.Statistics.ValidSamples > 0;
        return new ResolutionBenchmarkResult
        {
            Succeeded = succeeded,
            Camera = ledResult?.Camera ?? new CameraPipelineDescriptor(),
            EndToEndLedLag = ledResult?.Statistics ?? new LedLagStatistics(),
            Error = succeeded ? null : actual + (ledResult?.Error is { } error ? "; " + error : string.Empty)
        };
    }
}
