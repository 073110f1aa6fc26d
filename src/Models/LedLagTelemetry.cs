/*
 * Holds the data for an LED lag test: a receipt for when one LED command was issued, a record for
 * each measured sample, summary statistics over a run, and progress snapshots. The types are plain
 * immutable records with no behavior, so they share no state and need no order of calls.
 */
namespace PelveNex.Models;

/// <summary>
/// A caller that passes only the command timestamp gets CompletedTimestamp 0 and TimestampSource
/// "SerialWrite".
/// </summary>
public readonly record struct LedCommandReceipt(
    long CommandTimestamp,
    long CompletedTimestamp = 0,
    string TimestampSource = "SerialWrite");

public sealed record LedLagSample
{
    public string TestId { get; init; } = string.Empty;
    public int Sequence { get; init; }
    public int Cycle { get; init; }
    public LedLagDirection Direction { get; init; }
    public string Resolution { get; init; } = string.Empty;
    public long CommandTimestamp { get; init; }
    /// <summary>
    /// Nullable, like the lag and detected brightness below, so a sample can be kept without a
    /// detected change.
    /// </summary>
    public long? BrightnessDetectedTimestamp { get; init; }
    public double? LagMilliseconds { get; init; }
    public double BaselineBrightness { get; init; }
    public double? DetectedBrightness { get; init; }
    public double Threshold { get; init; }
    public double BaselineNoise { get; init; }
    public int ConfirmingFrames { get; init; }
    public bool Valid { get; init; }
    /// <summary>
    /// Nullable, so it can stay empty when Valid is true.
    /// </summary>
    public string? InvalidReason { get; init; }
    public string TimestampSource { get; init; } = string.Empty;
}

public sealed record LedLagStatistics
{
    public int RequestedSamples { get; init; }
    public int ValidSamples { get; init; }
    public int InvalidSamples { get; init; }
    /// <summary>
    /// Unlike the counts above, these figures are nullable, so a run can report its counts with the
    /// figures left unset.
    /// </summary>
    public double? AverageMilliseconds { get; init; }
    public double? MinimumMilliseconds { get; init; }
    public double? MaximumMilliseconds { get; init; }
    public double? MedianMilliseconds { get; init; }
    public double? StandardDeviationMilliseconds { get; init; }
    public double? P95Milliseconds { get; init; }
    public double? P99Milliseconds { get; init; }
    public double? OffToOnAverageMilliseconds { get; init; }
    public double? OnToOffAverageMilliseconds { get; init; }
}

public sealed record LedLagProgress
{
    public string TestId { get; init; } = string.Empty;
    public LedLagTestState State { get; init; }
    public int CompletedSamples { get; init; }
    public int RequestedSamples { get; init; }
    /// <summary>
    /// Nullable, so a snapshot can carry no current direction.
    /// </summary>
    public LedLagDirection? CurrentDirection { get; init; }
    public double? CurrentBrightness { get; init; }
    public string Message { get; init; } = string.Empty;
}
