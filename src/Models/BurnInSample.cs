using System;
using System.Collections.Generic;

namespace PelveNex.Models;

/// <summary>
/// One timestamped burn-in measurement interval.
/// </summary>
public sealed record BurnInSample
{
    /// <summary>
    /// UTC timestamp at which the interval was sampled.
    /// </summary>
    public DateTimeOffset SampledAtUtc { get; init; }

    /// <summary>
    /// Elapsed time from session start to the end of this interval.
    /// </summary>
    public TimeSpan Elapsed { get; init; }

    /// <summary>
    /// Camera frames measured during the interval.
    /// </summary>
    public double InputFps { get; init; }

    /// <summary>
    /// Display-loop updates measured during the interval.
    /// </summary>
    public double DisplayFps { get; init; }

    /// <summary>
    /// Application-level dropped-frame count at the end of the interval.
    /// </summary>
    public long ApplicationDroppedFrames { get; init; }

    /// <summary>
    /// Backend-provided latency estimate when available.
    /// </summary>
    public double? InternalLatencyMilliseconds { get; init; }

    /// <summary>
    /// System/process resource snapshot for the interval.
    /// </summary>
    public SystemMetricsSnapshot System { get; init; } = new();

    /// <summary>
    /// Backend/provider errors observed before or during the interval.
    /// </summary>
    public long ErrorCount { get; init; }
}

/// <summary>
/// Completed or cancelled burn-in session data.
/// </summary>
public sealed record BurnInSessionResult
{
    /// <summary>
    /// Stable session identifier.
    /// </summary>
    public string SessionId { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Set when the session began; paired with CompletedAtUtc to give the wall-clock span of the
    /// run, which may be shorter than the requested duration when Cancelled is true.
    /// </summary>
    public DateTimeOffset StartedAtUtc { get; init; }

    /// <summary>
    /// Set when the session stopped, whether it ran to the end, was cancelled or failed; kept as a
    /// DateTimeOffset so both timestamps compare and subtract without time-zone conversion.
    /// </summary>
    public DateTimeOffset CompletedAtUtc { get; init; }

    /// <summary>
    /// Camera used for the session.
    /// </summary>
    public CameraPipelineDescriptor Camera { get; init; } = default!;

    /// <summary>
    /// Effective burn-in options.
    /// </summary>
    public BurnInOptions Options { get; init; } = new();

    /// <summary>
    /// True if the requested burn-in duration completed.
    /// </summary>
    public bool Completed { get; init; }

    /// <summary>
    /// True if cancellation stopped the session.
    /// </summary>
    public bool Cancelled { get; init; }

    /// <summary>
    /// Timestamped interval samples.
    /// </summary>
    public IReadOnlyList<BurnInSample> Samples { get; init; } = Array.Empty<BurnInSample>();

    /// <summary>
    /// Reliability warnings produced during the session.
    /// </summary>
    public IReadOnlyList<BurnInWarning> Warnings { get; init; } = Array.Empty<BurnInWarning>();

    /// <summary>
    /// Fatal session error when the session did not complete.
    /// </summary>
    public string? Error { get; init; }
}
