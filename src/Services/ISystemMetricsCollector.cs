/*
 * Contract for collecting a system metrics snapshot asynchronously, with cancellation and
 * asynchronous disposal.
 */
using PelveNex.Models;

namespace PelveNex.Services;

public interface ISystemMetricsCollector : IAsyncDisposable
{
    ValueTask<SystemMetricsSnapshot> CollectAsync(CancellationToken cancellationToken = default);
}
