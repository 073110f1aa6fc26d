/*
 * Holds one LED lag test run: its timing, final state, camera, the options used, the collected
 * samples, the statistics and an optional error.
 */
using System;
using System.Collections.Generic;

namespace PelveNex.Models;

public sealed record LedLagTestResult
{
    /// <summary>
    /// Defaults to a new GUID formatted as 32 hex digits with no hyphens.
    /// </summary>
    public string TestId { get; init; } = Guid.NewGuid().ToString("N");

    public DateTimeOffset StartedAtUtc { get; init; }

    public DateTimeOffset CompletedAtUtc { get; init; }

    public LedLagTestState State { get; init; }

    public CameraPipelineDescriptor? Camera { get; init; }

    public LedLagTestOptions Options { get; init; } = new();

    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public IReadOnlyList<LedLagSample> Samples { get; init; } = Array.Empty<LedLagSample>();

    public LedLagStatistics Statistics { get; init; } = new();

    public string? Error { get; init; }
}
