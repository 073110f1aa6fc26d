/*
 * Holds one point-in-time reading of system and process metrics. Each metric is wrapped in a
 * MetricValue, so a missing reading carries a reason instead of a number.
 */
using System;

namespace PelveNex.Models;

public sealed record SystemMetricsSnapshot
{
    /// <summary>
    /// Defaults to the UTC time at which the record is created.
    /// </summary>
    public DateTimeOffset SampledAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public CameraPipelineDescriptor? Camera { get; init; }

    /// <summary>
    /// CPU percentages start as NotYetAvailable, memory figures as Unavailable, and sensor readings
    /// as NotSupported. A producer that never sets a field leaves it in one of these states.
    /// </summary>
    public MetricValue<double> SystemCpuPercent { get; init; } =
        MetricValue<double>.NotYetAvailable();

    public MetricValue<double> ProcessCpuPercent { get; init; } =
        MetricValue<double>.NotYetAvailable();

    public MetricValue<long> RamUsedBytes { get; init; } = MetricValue<long>.Unavailable();

    public MetricValue<long> RamTotalBytes { get; init; } = MetricValue<long>.Unavailable();

    public MetricValue<long> ProcessWorkingSetBytes { get; init; } = MetricValue<long>.Unavailable();

    public MetricValue<long> ProcessPrivateBytes { get; init; } = MetricValue<long>.Unavailable();

    /// <summary>
    /// Temperature, frequency, GPU and throttling fields default to NotSupported until they are
    /// given a real reading.
    /// </summary>
    public MetricValue<double> CpuTemperatureCelsius { get; init; } = MetricValue<double>.NotSupported();

    public MetricValue<double> CpuFrequencyMegahertz { get; init; } = MetricValue<double>.NotSupported();

    public MetricValue<double> GpuUsagePercent { get; init; } = MetricValue<double>.NotSupported();

    public MetricValue<double> GpuTemperatureCelsius { get; init; } = MetricValue<double>.NotSupported();

    public MetricValue<string> ThrottlingStatus { get; init; } = MetricValue<string>.NotSupported();
}
