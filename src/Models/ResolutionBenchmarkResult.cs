/*
 * Immutable records that carry camera-resolution benchmark data: one result per resolution, a
 * session that groups those results, and metadata attached to exported reports. Every property is
 * init-only, and nested objects and strings default to non-null values, except the optional Error
 * fields and the installed-RAM size.
 */
using System;
using System.Collections.Generic;

namespace PelveNex.Models;

/// <summary>
/// カメラ解像度ごとの性能指標。FPS / フレームドロップ /
/// ステージ別所要時間 / システムリソース / LED 点灯から撮影反映までの遅延
/// をまとめて保持する。処理できなかった解像度は <see cref="Supported"/> を
/// false にし、指標は空欄として扱う。
/// </summary>
public sealed record ResolutionBenchmarkResult
{
    public string CaseId { get; init; } = string.Empty;
    public DateTimeOffset StartedAtUtc { get; init; }
    public DateTimeOffset CompletedAtUtc { get; init; }
    /// <summary>
    /// Supported defaults to true, so a result built without setting it counts as a processed
    /// resolution, while Succeeded defaults to false until set.
    /// </summary>
    public bool Supported { get; init; } = true;
    public bool Succeeded { get; init; }
    public CameraPipelineDescriptor Camera { get; init; } = new();
    public FpsStatistics InputFps { get; init; } = new();
    public FpsStatistics DisplayFps { get; init; } = new();
    public FrameDropStatistics Drops { get; init; } = new();
    public PipelineTimingSnapshot Timing { get; init; } = new();
    public LedLagStatistics EndToEndLedLag { get; init; } = new();
    public SystemMetricsSnapshot AverageSystem { get; init; } = new();
    public SystemMetricsSnapshot PeakSystem { get; init; } = new();
    public string? Error { get; init; }
}

/// <summary>複数解像度の性能評価を 1 つのセッションとしてまとめた結果。</summary>
public sealed record ResolutionBenchmarkSessionResult
{
    /// <summary>
    /// Each new session gets a fresh GUID unless one is given, and the "N" format renders it as 32
    /// hex digits without hyphens.
    /// </summary>
    public string SessionId { get; init; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset StartedAtUtc { get; init; }
    public DateTimeOffset CompletedAtUtc { get; init; }
    public bool Cancelled { get; init; }
    /// <summary>
    /// Defaults to an empty array, so the results can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<ResolutionBenchmarkResult> Results { get; init; } = Array.Empty<ResolutionBenchmarkResult>();
    public string? Error { get; init; }
}

/// <summary>CSV / JSON 先頭へ共通付与するメタ情報。</summary>
public sealed record PerformanceReportMetadata
{
    public string Specification { get; init; } = "SolveMex Performance Analyzer Specification";
    public string SpecificationVersion { get; init; } = "1.1";
    public string SchemaVersion { get; init; } = "1.1";
    /// <summary>
    /// The timestamp is taken when the instance is constructed, unless it is set by init.
    /// </summary>
    public DateTimeOffset ExportedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public string ApplicationVersion { get; init; } = string.Empty;
    /// <summary>
    /// OperatingSystem and Platform default to values read from the machine running the process.
    /// </summary>
    public string OperatingSystem { get; init; } = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
    public string Platform { get; init; } = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString();
    public string Processor { get; init; } = string.Empty;
    public long? InstalledRamBytes { get; init; }
    public CameraPipelineDescriptor Camera { get; init; } = new();
    public string Notes { get; init; } = string.Empty;
}
