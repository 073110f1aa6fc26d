/*
 * Bundles report metadata with five immutable result lists: live snapshots, system metrics, LED
 * lag tests, benchmarks and burn-in sessions. Metadata starts as a new instance and each list as
 * an empty array, so a report built without a section enumerates it as empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace PelveNex.Models;

public sealed record PerformanceAnalyzerReport
{
    public PerformanceReportMetadata Metadata { get; init; } = new();

    public IReadOnlyList<PerformanceAnalyzerSnapshot> LiveSnapshots { get; init; }
        = Array.Empty<PerformanceAnalyzerSnapshot>();

    public IReadOnlyList<SystemMetricsSnapshot> SystemMetrics { get; init; }
        = Array.Empty<SystemMetricsSnapshot>();

    public IReadOnlyList<LedLagTestResult> LedLagTests { get; init; }
        = Array.Empty<LedLagTestResult>();

    public IReadOnlyList<ResolutionBenchmarkSessionResult> Benchmarks { get; init; }
        = Array.Empty<ResolutionBenchmarkSessionResult>();

    public IReadOnlyList<BurnInSessionResult> BurnInSessions { get; init; }
        = Array.Empty<BurnInSessionResult>();
}
