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
/// Builds the result of a benchmark case whose resolution switch completed from its measured
/// interval and its LED phase: the case passes when the measurement did and an LED phase that ran
/// gave a valid sample. The actual-capture text is kept as the result's note only when the case
/// failed, since the result has no other text field.
/// </summary>
public static class ResolutionBenchmarkCaseOutcome
{
    public static ResolutionBenchmarkResult Completed(
        string actual,
        LedLagTestResult? ledResult,
        ResolutionBenchmarkResult? measured = null)
    {
        var result = measured ?? new ResolutionBenchmarkResult { Succeeded = true };
        var succeeded = result.Succeeded && (ledResult is null || ledResult.Statistics.ValidSamples > 0);
        return result with
        {
            Succeeded = succeeded,
            Camera = measured?.Camera ?? ledResult?.Camera ?? new CameraPipelineDescriptor(),
            EndToEndLedLag = ledResult?.Statistics ?? result.EndToEndLedLag,
            Error = succeeded
                ? result.Error
                : string.Join("; ", new[] { actual, result.Error, ledResult?.Error }.Where(text => !string.IsNullOrEmpty(text)))
        };
    }
}
