/*
 * Aggregates named timings into fixed-bucket histograms and named counts into atomic counters,
 * then appends them as text lines to a log file every five seconds from a background task. Whether
 * it runs is decided once, in the static constructor, from environment variables. When it is off,
 * every public entry returns at once and the collections stay null. Each flush runs behind a
 * one-slot semaphore and takes and resets every histogram and counter, so each line covers only
 * the time since the previous flush. ShutdownAsync cancels the periodic loop, waits for it to end,
 * then runs one last flush.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelveNex.Services;

internal static class PerformanceAnalyzerEnumerableExtensions {
    /// <summary>
    /// Returns null for an empty array instead of throwing, so callers can tell "no value" apart
    /// from zero.
    /// </summary>
    public static double? FirstOrDefaultNullable(this double[] values)
        => values.Length == 0 ? null : values[0];

    public static double? LastOrDefaultNullable(this double[] values)
        => values.Length == 0 ? null : values[^1];
}

/// <summary>
/// Thread-safe aggregate profiler for UM Viewer. Disabled by default.
/// Enable with UMVIEWER_PERF=1. Override the output file with UMVIEWER_PERF_LOG.
/// Snapshots are written periodically from a background task.
/// </summary>
public static class PerformanceProfiler {
    private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Upper bounds are inclusive, and values above the last bound go to one extra overflow bucket.
    /// For example, 3.0 ms lands in index 6 (the 4.0 bound), so percentiles are only as fine as
    /// these steps.
    /// </summary>
    private static readonly double[] DurationBucketUpperBoundsMilliseconds = [
        0.050, 0.100, 0.250, 0.500,
        1.0, 2.0, 4.0, 8.0, 12.0, 16.0, 24.0, 33.0, 50.0, 75.0, 100.0,
        150.0, 250.0, 500.0, 1000.0, 2000.0, 5000.0, 10000.0
    ];

    /// <summary>
    /// Set only in the static constructor; an exception during setup turns it back to false.
    /// </summary>
    private static readonly bool IsProfilerEnabled;
    private static readonly string OutputPath;
    /// <summary>
    /// These stay null when profiling is disabled, which is why every reader copies them to a local
    /// and checks for null.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DurationHistogram>? Durations;
    private static readonly ConcurrentDictionary<string, Counter>? Counters;
    private static readonly CancellationTokenSource? FlushCancellation;
    private static readonly SemaphoreSlim? FlushGate;
    private static readonly Task? FlushTask;

    /// <summary>
    /// Stopwatch timestamp of the last flush; it is swapped atomically so the next flush can
    /// measure its interval.
    /// </summary>
    private static long _lastFlushTimestamp;
    /// <summary>
    /// Stays 0 until a header has actually reached the file, so a failed first write retries the
    /// header on the next flush.
    /// </summary>
    private static int _headerWritten;
    /// <summary>
    /// Makes the cancellation in ShutdownAsync happen only once across concurrent or repeated
    /// calls.
    /// </summary>
    private static int _shutdownRequested;

    static PerformanceProfiler() {
        try {
            IsProfilerEnabled = ReadEnabledEnvironmentVariable();
            if (!IsProfilerEnabled) {
                return;
            }

            OutputPath = ResolveOutputPath();
            Durations = new ConcurrentDictionary<string, DurationHistogram>(StringComparer.Ordinal);
            Counters = new ConcurrentDictionary<string, Counter>(StringComparer.Ordinal);
            FlushCancellation = new CancellationTokenSource();
            FlushGate = new SemaphoreSlim(1, 1);
            _lastFlushTimestamp = Stopwatch.GetTimestamp();
            FlushTask = Task.Run(FlushLoopAsync);
        } catch {
            IsProfilerEnabled = false;
        }
    }

    public static bool Enabled => IsProfilerEnabled;
    /// <summary>
    /// Stays null when profiling is disabled, because OutputPath is never assigned in that case.
    /// </summary>
    public static string LogPath => OutputPath;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static long StartTimestamp() {
        // Returns 0 when disabled; RecordDuration treats a value of 0 or less as "no start", so
        // such timestamps are never recorded.
        return IsProfilerEnabled ? Stopwatch.GetTimestamp() : 0L;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void RecordDuration(string name, long startTimestamp) {
        if (!IsProfilerEnabled || startTimestamp <= 0) {
            return;
        }

        long elapsedTicks = Stopwatch.GetTimestamp() - startTimestamp;
        // A negative elapsed time is dropped rather than recorded as a bogus duration.
        if (elapsedTicks < 0) {
            return;
        }

        // Converts ticks to milliseconds; with a Frequency of 10,000,000, 25,000 ticks gives 2.5
        // ms.
        double milliseconds = elapsedTicks * 1000.0 / Stopwatch.Frequency;
        RecordMillisecondsCore(name, milliseconds);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void RecordMilliseconds(string name, double value) {
        if (!IsProfilerEnabled) {
            return;
        }

        RecordMillisecondsCore(name, value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Increment(string name, long value = 1) {
        // Zero deltas and empty names are ignored; negative values are accepted and lower the
        // interval total.
        if (!IsProfilerEnabled || value == 0 || string.IsNullOrEmpty(name)) {
            return;
        }

        try {
            ConcurrentDictionary<string, Counter>? counters = Counters;
            if (counters is null) {
                return;
            }

            // Trying a plain lookup first keeps the common path off GetOrAdd; GetOrAdd settles
            // races so concurrent first calls share one Counter.
            if (!counters.TryGetValue(name, out Counter? counter)) {
                counter = counters.GetOrAdd(name, static _ => new Counter());
            }

            counter.Add(value);
        } catch {
            // Never throw from diagnostics.
        }
    }

    public static Task FlushAsync(CancellationToken cancellationToken = default) {
        return IsProfilerEnabled ? FlushSafelyAsync(cancellationToken) : Task.CompletedTask;
    }

    public static async Task ShutdownAsync(CancellationToken cancellationToken = default) {
        if (!IsProfilerEnabled) {
            return;
        }

        try {
            if (Interlocked.Exchange(ref _shutdownRequested, 1) == 0) {
                // Cancelling stops the periodic loop and also aborts a loop flush that is still
                // waiting on the gate.
                FlushCancellation?.Cancel();
            }

            Task? flushTask = FlushTask;
            if (flushTask is not null) {
                try {
                    // The caller's token bounds only this wait, and an exception from the loop is
                    // swallowed so the final flush below still runs.
                    await flushTask.WaitAsync(cancellationToken).ConfigureAwait(false);
                } catch {
                    // The final flush still runs best-effort even if the periodic task failed.
                }
            }

            // Writes whatever was recorded since the last periodic flush, which would otherwise be
            // lost at exit.
            await FlushSafelyAsync(cancellationToken).ConfigureAwait(false);
        } catch {
            // Never block application shutdown on diagnostics.
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void RecordMillisecondsCore(string name, double value) {
        // Rejects NaN, infinities, negative values and empty names so they cannot distort the
        // sums, max or buckets.
        if (string.IsNullOrEmpty(name) || !double.IsFinite(value) || value < 0) {
            return;
        }

        try {
            ConcurrentDictionary<string, DurationHistogram>? durations = Durations;
            if (durations is null) {
                return;
            }

            if (!durations.TryGetValue(name, out DurationHistogram? histogram)) {
                histogram = durations.GetOrAdd(name, static _ => new DurationHistogram());
            }

            histogram.Record(value);
        } catch {
            // Never throw from diagnostics.
        }
    }

    private static async Task FlushLoopAsync() {
        CancellationTokenSource? cancellation = FlushCancellation;
        if (cancellation is null) {
            return;
        }

        try {
            using var timer = new PeriodicTimer(FlushInterval);
            // WaitForNextTickAsync throws OperationCanceledException once the token is cancelled;
            // the filter below treats only that case as a normal exit.
            while (await timer.WaitForNextTickAsync(cancellation.Token).ConfigureAwait(false)) {
                await FlushSafelyAsync(cancellation.Token).ConfigureAwait(false);
            }
        } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
            // Normal shutdown path.
        } catch {
            // Never allow diagnostics to disturb the instrument.
        }
    }

    private static async Task FlushSafelyAsync(CancellationToken cancellationToken) {
        SemaphoreSlim? gate = FlushGate;
        string outputPath = OutputPath;
        if (gate is null || string.IsNullOrWhiteSpace(outputPath)) {
            return;
        }

        bool entered = false;
        try {
            // The gate serializes the loop and explicit FlushAsync or ShutdownAsync calls, so two
            // flushes never reset the same data or interleave file writes.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            entered = true;

            long now = Stopwatch.GetTimestamp();
            long previousFlush = Interlocked.Exchange(ref _lastFlushTimestamp, now);
            // The interval is the real time since the previous flush, for example 5.2 s if a tick
            // ran late. The tiny floor keeps rate_per_s from dividing by zero.
            double intervalSeconds = previousFlush > 0
                ? Math.Max(0.000001, (now - previousFlush) / (double)Stopwatch.Frequency)
                : FlushInterval.TotalSeconds;
            bool includeHeader = Volatile.Read(ref _headerWritten) == 0;

            var output = new StringBuilder(2048);
            if (includeHeader) {
                output.AppendLine("# UM Viewer aggregate performance profile");
                output.AppendLine(
                    "# capture_to_scene ends at Avalonia scene update; it excludes compositor present, display scan-out, VNC, and photon latency.");
                output.Append("# session pid=").Append(Environment.ProcessId)
                    .Append(" started_utc=")
                    .AppendLine(DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            }

            bool wroteSomething = AppendDurationSnapshots(output, intervalSeconds);
            wroteSomething |= AppendCounterSnapshots(output, intervalSeconds);
            // When nothing was recorded and the header is already written, the file is not opened.
            // The snapshots above have already reset the empty series.
            if (!includeHeader && !wroteSomething) {
                return;
            }

            string? directory = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(directory)) {
                Directory.CreateDirectory(directory);
            }

            // Append mode with FileShare.ReadWrite lets other processes read or tail the log while
            // it is open.
            await using var stream = new FileStream(
                outputPath,
                FileMode.Append,
                FileAccess.Write,
                FileShare.ReadWrite,
                bufferSize: 4096,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            // No byte-order mark is written, because the file is appended to many times and a mark
            // would land mid-file.
            await using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            await writer.WriteAsync(output.ToString().AsMemory(), cancellationToken).ConfigureAwait(false);
            await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
            // The flag is set only after a successful write, so a failed attempt keeps the header
            // for the next flush.
            if (includeHeader) {
                Volatile.Write(ref _headerWritten, 1);
            }
        } catch {
            // Never allow diagnostics to disturb the instrument.
        } finally {
            // Releasing only after a successful WaitAsync matters: a cancelled wait never took the
            // slot, and releasing it would push the semaphore past its limit of one.
            if (entered) {
                try {
                    gate.Release();
                } catch {
                }
            }
        }
    }

    private static bool AppendDurationSnapshots(StringBuilder output, double intervalSeconds) {
        ConcurrentDictionary<string, DurationHistogram>? durations = Durations;
        if (durations is null) {
            return false;
        }

        bool wroteSomething = false;
        // Enumeration runs alongside recorders without locking the dictionary; entries are never
        // removed, so idle names are simply skipped.
        foreach ((string name, DurationHistogram histogram) in durations) {
            // Samples recorded after this call belong to the next interval rather than being lost.
            DurationSnapshot snapshot = histogram.SnapshotAndReset();
            if (snapshot.Count == 0) {
                continue;
            }

            wroteSomething = true;
            AppendPrefix(output, "duration", name, intervalSeconds);
            output.Append(" count=").Append(snapshot.Count);
            AppendMilliseconds(output, " mean_ms=", snapshot.MeanMilliseconds);
            AppendMilliseconds(output, " p50_ms=", snapshot.P50Milliseconds);
            AppendMilliseconds(output, " p95_ms=", snapshot.P95Milliseconds);
            AppendMilliseconds(output, " p99_ms=", snapshot.P99Milliseconds);
            AppendMilliseconds(output, " max_ms=", snapshot.MaxMilliseconds);
            output.AppendLine();
        }

        return wroteSomething;
    }

    private static bool AppendCounterSnapshots(StringBuilder output, double intervalSeconds) {
        ConcurrentDictionary<string, Counter>? counters = Counters;
        if (counters is null) {
            return false;
        }

        bool wroteSomething = false;
        foreach ((string name, Counter counter) in counters) {
            long value = counter.SnapshotAndReset();
            // Only an exact zero is skipped, so a net negative total from negative increments is
            // still written.
            if (value == 0) {
                continue;
            }

            wroteSomething = true;
            AppendPrefix(output, "counter", name, intervalSeconds);
            output.Append(" value=").Append(value);
            // Per-second rate over the measured interval; a value of 120 over 5 s prints
            // rate_per_s=24.
            output.Append(" rate_per_s=")
                .Append((value / intervalSeconds).ToString("0.###", CultureInfo.InvariantCulture));
            output.AppendLine();
        }

        return wroteSomething;
    }

    private static void AppendPrefix(StringBuilder output, string kind, string name, double intervalSeconds) {
        // Each line is an ISO 8601 UTC timestamp followed by space-separated key=value fields.
        output.Append(DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture))
            .Append(" kind=").Append(kind)
            .Append(" name=");
        AppendSafeName(output, name);
        output.Append(" interval_s=")
            .Append(intervalSeconds.ToString("0.###", CultureInfo.InvariantCulture));
    }

    private static void AppendMilliseconds(StringBuilder output, string label, double value) {
        output.Append(label).Append(value.ToString("0.###", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Replaces whitespace and control characters with '_', so a name like "frame render" becomes
    /// frame_render and cannot split fields or break a line.
    /// </summary>
    private static void AppendSafeName(StringBuilder output, string name) {
        foreach (char character in name) {
            output.Append(char.IsWhiteSpace(character) || char.IsControl(character) ? '_' : character);
        }
    }

    private static bool ReadEnabledEnvironmentVariable() {
        string? value = Environment.GetEnvironmentVariable("UMVIEWER_PERF");
        // Only "1" or "true" in any letter case turn profiling on; any other value, or no variable
        // at all, leaves it off.
        return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
               || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    private static string ResolveOutputPath() {
        string? requestedPath = Environment.GetEnvironmentVariable("UMVIEWER_PERF_LOG");
        if (!string.IsNullOrWhiteSpace(requestedPath)) {
            // A relative path is trimmed and resolved against the current working directory at
            // startup.
            return Path.GetFullPath(requestedPath.Trim());
        }

        // Falls back to a per-process file in the temp folder, so concurrent instances do not
        // share a log.
        return Path.Combine(Path.GetTempPath(), $"umviewer-perf-{Environment.ProcessId}.log");
    }

    private sealed class DurationHistogram {
        /// <summary>
        /// One lock guards all fields together, so count, sum, max and buckets always describe the
        /// same set of samples.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// One slot per bound plus a final overflow slot for values above the largest bound.
        /// </summary>
        private readonly long[] _buckets = new long[DurationBucketUpperBoundsMilliseconds.Length + 1];
        private long _count;
        private double _sumMilliseconds;
        private double _maxMilliseconds;

        public void Record(double milliseconds) {
            // The bucket is found outside the lock because it reads only the shared immutable
            // bounds.
            int bucket = FindBucket(milliseconds);
            lock (_gate) {
                _buckets[bucket]++;
                _count++;
                _sumMilliseconds += milliseconds;
                if (milliseconds > _maxMilliseconds) {
                    _maxMilliseconds = milliseconds;
                }
            }
        }

        public DurationSnapshot SnapshotAndReset() {
            lock (_gate) {
                if (_count == 0) {
                    // The default snapshot has Count 0, which AppendDurationSnapshots skips.
                    return default;
                }

                long count = _count;
                double maximum = _maxMilliseconds;
                // Percentiles are computed from the buckets before they are cleared below, all
                // inside the same lock.
                var snapshot = new DurationSnapshot(
                    Count: count,
                    MeanMilliseconds: _sumMilliseconds / count,
                    P50Milliseconds: Percentile(0.50, count, maximum),
                    P95Milliseconds: Percentile(0.95, count, maximum),
                    P99Milliseconds: Percentile(0.99, count, maximum),
                    MaxMilliseconds: maximum);

                Array.Clear(_buckets);
                _count = 0;
                _sumMilliseconds = 0;
                _maxMilliseconds = 0;
                return snapshot;
            }
        }

        private double Percentile(double percentile, long count, double maximum) {
            // The threshold is the rank of the wanted sample. With 7 samples, p50 needs ceil(3.5)
            // = 4, so the first bucket whose running total reaches 4 samples gives the result.
            long threshold = Math.Max(1, (long)Math.Ceiling(count * percentile));
            long cumulative = 0;
            for (int i = 0; i < _buckets.Length; i++) {
                cumulative += _buckets[i];
                if (cumulative >= threshold) {
                    // A normal bucket reports its upper bound, which can exceed the true maximum
                    // (all samples at 3 ms give p50 = 4 ms). The overflow bucket has no bound and
                    // reports the observed maximum instead.
                    return i < DurationBucketUpperBoundsMilliseconds.Length
                        ? DurationBucketUpperBoundsMilliseconds[i]
                        : maximum;
                }
            }

            return maximum;
        }

        private static int FindBucket(double milliseconds) {
            for (int i = 0; i < DurationBucketUpperBoundsMilliseconds.Length; i++) {
                // A linear scan picks the first bound that is at least the value, so a value
                // exactly on a bound stays in that bucket.
                if (milliseconds <= DurationBucketUpperBoundsMilliseconds[i]) {
                    return i;
                }
            }

            return DurationBucketUpperBoundsMilliseconds.Length;
        }
    }

    private sealed class Counter {
        private long _value;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Add(long value) {
            Interlocked.Add(ref _value, value);
        }

        public long SnapshotAndReset() {
            // Exchange reads and zeroes in one atomic step, so no concurrent Add falls between the
            // read and the reset.
            return Interlocked.Exchange(ref _value, 0);
        }
    }

    private readonly record struct DurationSnapshot(
        long Count,
        double MeanMilliseconds,
        double P50Milliseconds,
        double P95Milliseconds,
        double P99Milliseconds,
        double MaxMilliseconds);
}
