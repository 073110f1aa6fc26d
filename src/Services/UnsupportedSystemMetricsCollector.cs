/*
 * Collector for platforms with no real implementation: every call returns a fresh snapshot in
 * which each metric is NotSupported with one shared message. It holds no state and has nothing to
 * release.
 */
using System.Threading;
using System.Threading.Tasks;
using PelveNex.Models;

namespace PelveNex.Services;

public sealed class UnsupportedSystemMetricsCollector : ISystemMetricsCollector
{
    private const string UnsupportedMessage = "This platform collector is not implemented; the metric is N/A.";

    /// <summary>
    /// The cancellation token is ignored because nothing is read or awaited.
    /// </summary>
    public ValueTask<SystemMetricsSnapshot> CollectAsync(CancellationToken cancellationToken = default)
        => ValueTask.FromResult(CreateSnapshot());

    /// <summary>
    /// Internal so the Linux collector can return the same snapshot when it runs on another
    /// platform; no SampledAtUtc is assigned.
    /// </summary>
    internal static SystemMetricsSnapshot CreateSnapshot()
        => new()
        {
            SystemCpuPercent = MetricValue<double>.NotSupported(UnsupportedMessage),
            ProcessCpuPercent = MetricValue<double>.NotSupported(UnsupportedMessage),
            RamUsedBytes = MetricValue<long>.NotSupported(UnsupportedMessage),
            RamTotalBytes = MetricValue<long>.NotSupported(UnsupportedMessage),
            ProcessWorkingSetBytes = MetricValue<long>.NotSupported(UnsupportedMessage),
            ProcessPrivateBytes = MetricValue<long>.NotSupported(UnsupportedMessage),
            CpuTemperatureCelsius = MetricValue<double>.NotSupported(UnsupportedMessage),
            CpuFrequencyMegahertz = MetricValue<double>.NotSupported(UnsupportedMessage),
            GpuUsagePercent = MetricValue<double>.NotSupported(UnsupportedMessage),
            GpuTemperatureCelsius = MetricValue<double>.NotSupported(UnsupportedMessage),
            ThrottlingStatus = MetricValue<string>.NotSupported(UnsupportedMessage)
        };

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
