namespace PelveNex.Models;

/// <summary>
/// Immutable snapshot of the bounded latest-only preview queue.
/// </summary>
public sealed record FrameQueueSnapshot
{
    public int PendingDepth { get; init; }

    public bool WorkerActive { get; init; }

    /// <summary>
    /// Current native queue implementation capacity.
    /// </summary>
    public int Capacity { get; init; } = 1;
}
