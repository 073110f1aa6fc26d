/*
 * Keeps per-session camera-pipeline metrics in memory and runs three measurements on top of them.
 * Each frame gets a PerformanceFrameToken stamped with the session generation. The token then
 * moves through input, processing start and completion, render start, and finally display or drop.
 * Every stage re-checks that generation under _gate, so callbacks from before the latest Activate
 * change nothing. Rate accumulators and duration rings feed GetSnapshot, which the burn-in loop
 * polls. The LED lag test drives a caller's level delegate and reads frame brightness from
 * OnInputFrame through an observation phase guarded by _ledGate: first a baseline, then a
 * debounced crossing after the command.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using PelveNex.Models;

namespace PelveNex.Services;

/// <summary>
/// In-memory metrics session for the camera pipeline.
///
/// The service is deliberately thread-safe and best-effort.  Camera callbacks,
/// the bounded intake worker, and the UI thread call it without serializing the
/// frame path through shared infrastructure; malformed callbacks or low-level
/// sensor failures are contained here instead of entering the camera threads.
/// </summary>
public sealed class PerformanceAnalyzerService : IDisposable
{
    /// <summary>
    /// Chooses how ObserveLedBrightness treats each sampled frame: it either adds the value to the
    /// baseline or tests it against the detection threshold.
    /// </summary>
    private enum LedObservationMode
    {
        Baseline,
        Detection
    }

    /// <summary>
    /// Mutable state for one baseline or detection step of the LED test. A fresh instance is
    /// installed for each step. Its fields are read and changed only while _ledGate is held.
    /// </summary>
    private sealed class LedObservationPhase
    {
        public LedObservationMode Mode { get; init; }
        public LedLagDirection Direction { get; init; }
        /// <summary>
        /// Counts down once per frame before baseline values start to be collected, so the first
        /// frames after a level change are left out of the average.
        /// </summary>
        public int SettleFramesRemaining { get; set; }
        public int BaselineFrameTarget { get; init; }
        public List<double> BaselineValues { get; } = new();
        public TaskCompletionSource<BaselineMeasurement>? BaselineCompletion { get; init; }
        public TaskCompletionSource<DetectionMeasurement>? DetectionCompletion { get; init; }
        public double Threshold { get; init; }
        public int RequiredCrossings { get; init; }
        public int ConsecutiveCrossings { get; set; }
        /// <summary>
        /// Monotonic timestamp of the LED command. Once the phase is armed, frames stamped earlier
        /// than this are ignored.
        /// </summary>
        public long CommandTimestamp { get; set; }
        public bool Armed { get; set; }
        /// <summary>
        /// Frames that arrive before arming wait here, at most the four latest, until
        /// ArmLedDetection replays them.
        /// </summary>
        public Queue<LedFrameObservation> PreArmFrames { get; } = new();
        /// <summary>
        /// Frame that began the current run of crossings. Its timestamp, not the confirming
        /// frame's, becomes the reported detection time.
        /// </summary>
        public LedFrameObservation? FirstCrossing { get; set; }
    }

    /// <summary>
    /// One brightness reading, tagged with the frame id and monotonic timestamp from OnInputFrame.
    /// </summary>
    private readonly record struct LedFrameObservation(
        long FrameId,
        long Timestamp,
        double Brightness);

    /// <summary>
    /// Mean and population standard deviation of the baseline frames. They are used to place the
    /// detection threshold.
    /// </summary>
    private readonly record struct BaselineMeasurement(
        double Mean,
        double StandardDeviation);

    /// <summary>
    /// First frame of the confirmed crossing run, plus the id of the frame that completed the
    /// debounce.
    /// </summary>
    private readonly record struct DetectionMeasurement(
        long FirstCrossingTimestamp,
        double FirstCrossingBrightness,
        long ConfirmationFrameId);

    /// <summary>
    /// Tracks arrival times for one stream. A ring of recent timestamps gives rolling rates, and a
    /// total count with first and last timestamps gives the run average. One-second buckets, each
    /// one tick-frequency of timestamp units long, give the minimum and maximum rates.
    /// </summary>
    private sealed class FrameRateAccumulator
    {
        private readonly long[] _timestamps;
        private readonly long _frequency;
        private int _head;
        private int _count;
        private long _total;
        private long _runStarted;
        private long _firstTimestamp;
        private long _lastTimestamp;
        private long _bucketStarted;
        private int _bucketCount;
        private double? _minimumBucketFps;
        private double? _maximumBucketFps;

        public FrameRateAccumulator(int capacity, long frequency)
        {
            // The ring has at least 16 slots. The frequency is floored at 1 so no division by it
            // can be by zero.
            _timestamps = new long[Math.Max(16, capacity)];
            _frequency = Math.Max(1L, frequency);
        }

        public void Reset(long runStarted)
        {
            Array.Clear(_timestamps);
            _head = 0;
            _count = 0;
            _total = 0;
            // Rolling measures young-run rates from the later of this session start and the first
            // frame.
            _runStarted = runStarted;
            _firstTimestamp = 0;
            _lastTimestamp = 0;
            _bucketStarted = runStarted;
            _bucketCount = 0;
            _minimumBucketFps = null;
            _maximumBucketFps = null;
        }

        public void Add(long timestamp)
        {
            // Non-positive timestamps are ignored, because zero in _firstTimestamp means no frame
            // has been seen yet.
            if (timestamp <= 0) return;
            // The first frame restarts the bucket clock, so the first bucket is timed from that
            // frame rather than from Reset.
            if (_firstTimestamp == 0)
            {
                _firstTimestamp = timestamp;
                _bucketStarted = timestamp;
            }
            // Expired buckets are closed before counting, so this frame lands in the bucket that
            // contains its timestamp.
            FinalizeBuckets(timestamp);
            ++_bucketCount;

            _lastTimestamp = timestamp;
            ++_total;
            var index = (_head + _count) % _timestamps.Length;
            // When the ring is full, the oldest slot is reused. With length 16, head 0 and count
            // 16, head becomes 1 and index becomes (1 + 15) % 16 = 0, the slot just vacated.
            if (_count == _timestamps.Length)
            {
                _head = (_head + 1) % _timestamps.Length;
                index = (_head + _count - 1) % _timestamps.Length;
            }
            else
            {
                ++_count;
            }
            _timestamps[index] = timestamp;
        }

        /// <summary>
        /// All three windows and the average are computed against the same now, so the fields of
        /// one snapshot agree.
        /// </summary>
        public FpsStatistics Snapshot(long now)
        {
            var one = Rolling(now, 1);
            var five = Rolling(now, 5);
            var ten = Rolling(now, 10);
            var average = 0.0;
            // The average is frame intervals divided by span. For example, 101 frames spanning
            // exactly one frequency of ticks give 100 fps. Fewer than two frames, or no span,
            // leave it at 0.
            if (_total >= 2 && _lastTimestamp > _firstTimestamp)
            {
                average = (_total - 1) * (double)_frequency /
                          (_lastTimestamp - _firstTimestamp);
            }

            // Until a bucket has closed, minimum and maximum fall back to the run average, or to
            // the one-second rate if there is no average yet.
            var minimum = _minimumBucketFps ?? (average > 0.0 ? average : one);
            var maximum = _maximumBucketFps ?? (average > 0.0 ? average : one);
            return new FpsStatistics
            {
                TotalFrames = _total,
                CurrentFps = one,
                AverageFps = FiniteOrZero(average),
                MinimumFps = FiniteOrZero(minimum),
                MaximumFps = FiniteOrZero(maximum),
                Rolling = new FpsRollingWindows(one, five, ten)
            };
        }

        /// <summary>
        /// A bucket lasts one second of ticks. A finished bucket's frame count is its rate, and
        /// each whole second skipped in between adds a zero rate. Example with frequency 1000: the
        /// bucket started at 1000 and the timestamp is 4500, so elapsedBuckets is 3. The old count
        /// is recorded, two zeros follow, and the next bucket starts at 4000.
        /// </summary>
        private void FinalizeBuckets(long timestamp)
        {
            var duration = _frequency;
            // Nothing to close while the timestamp is still inside the current bucket.
            if (_bucketStarted <= 0 || timestamp < _bucketStarted + duration) return;

            var elapsedBuckets = (timestamp - _bucketStarted) / duration;
            // Always include the just-expired bucket.  Additional idle buckets
            // have exactly zero measured frames and therefore a zero frame rate.
            AddBucketRate(_bucketCount);
            for (long i = 1; i < elapsedBuckets; ++i) AddBucketRate(0);
            _bucketStarted += elapsedBuckets * duration;
            _bucketCount = 0;
        }

        /// <summary>
        /// Folds one bucket rate into the running minimum and maximum. The first bucket sets both.
        /// </summary>
        private void AddBucketRate(double fps)
        {
            _minimumBucketFps = _minimumBucketFps is null
                ? fps
                : Math.Min(_minimumBucketFps.Value, fps);
            _maximumBucketFps = _maximumBucketFps is null
                ? fps
                : Math.Max(_maximumBucketFps.Value, fps);
        }

        /// <summary>
        /// Counts ring timestamps inside (now - seconds, now]. A run younger than the window
        /// reports intervals over elapsed time: a run 0.5 s old with 16 frames gives 15 / 0.5 = 30
        /// fps. An older run reports frames per second of the window.
        /// </summary>
        private double Rolling(long now, int seconds)
        {
            if (_count == 0 || now <= 0) return 0;
            // checked makes an overflowing window throw, and GetSnapshot's catch handles it.
            var window = checked(seconds * _frequency);
            var threshold = now - window;
            var count = 0;
            for (var i = 0; i < _count; ++i)
            {
                var ts = _timestamps[(_head + i) % _timestamps.Length];
                if (ts > threshold && ts <= now) ++count;
            }
            if (count == 0) return 0;
            // Elapsed time is measured from the later of session start and first frame, so frames
            // do not count against idle time before the camera began.
            var interval = Math.Max(0, now - Math.Max(_runStarted, _firstTimestamp));
            if (interval <= 0) return 0;
            return FiniteOrZero(interval < window
                ? (Math.Max(0, count - 1) * (double)_frequency) / interval
                : count / (double)seconds);
        }

        /// <summary>
        /// NaN, infinities and negative values become zero, so snapshots never carry them.
        /// </summary>
        private static double FiniteOrZero(double value)
        {
            return double.IsFinite(value) && value >= 0
                ? value
                : 0;
        }
    }

    /// <summary>
    /// Keeps lifetime count, sum, minimum, maximum and latest value for one pipeline stage, plus a
    /// ring of recent values used only for percentiles.
    /// </summary>
    private sealed class DurationAccumulator
    {
        private readonly double[] _recent;
        private int _head;
        private int _count;
        private long _totalCount;
        private double _sum;
        private double _minimum;
        private double _maximum;
        private double _latest;

        public DurationAccumulator(int capacity)
        {
            _recent = new double[Math.Max(16, capacity)];
            // Reset seeds minimum and maximum with opposite infinities so the first Add replaces
            // both.
            Reset();
        }

        public void Reset()
        {
            Array.Clear(_recent);
            _head = 0;
            _count = 0;
            _totalCount = 0;
            _sum = 0;
            _minimum = double.PositiveInfinity;
            _maximum = double.NegativeInfinity;
            _latest = 0;
        }

        public void Add(double milliseconds)
        {
            // NaN, infinite and negative durations are dropped without being counted.
            if (!double.IsFinite(milliseconds) || milliseconds < 0) return;
            // Same overwrite-the-oldest ring logic as FrameRateAccumulator.Add.
            var index = (_head + _count) % _recent.Length;
            if (_count == _recent.Length)
            {
                _head = (_head + 1) % _recent.Length;
                index = (_head + _count - 1) % _recent.Length;
            }
            else
            {
                ++_count;
            }
            _recent[index] = milliseconds;
            ++_totalCount;
            _sum += milliseconds;
            _minimum = Math.Min(_minimum, milliseconds);
            _maximum = Math.Max(_maximum, milliseconds);
            _latest = milliseconds;
        }

        /// <summary>
        /// Returns null until a value has been added. Average, minimum and maximum cover the whole
        /// session. The percentiles come only from the retained ring, copied in age order and then
        /// sorted.
        /// </summary>
        public DurationStatistics? SnapshotOrNull()
        {
            if (_totalCount == 0) return null;
            var ordered = new double[_count];
            for (var i = 0; i < _count; ++i) ordered[i] = _recent[(_head + i) % _recent.Length];
            Array.Sort(ordered);
            return new DurationStatistics
            {
                SampleCount = _totalCount,
                LatestMilliseconds = _latest,
                AverageMilliseconds = _sum / _totalCount,
                MinimumMilliseconds = _minimum,
                MaximumMilliseconds = _maximum,
                P50Milliseconds = Percentile(ordered, .50),
                P95Milliseconds = Percentile(ordered, .95),
                P99Milliseconds = Percentile(ordered, .99)
            };
        }
    }

    /// <summary>
    /// Ring that keeps the last capacity items in insertion order. Capacity is at least 1.
    /// </summary>
    private sealed class FixedRing<T>
    {
        private readonly T[] _items;
        private int _head;
        private int _count;

        public FixedRing(int capacity) => _items = new T[Math.Max(1, capacity)];

        public void Add(T item)
        {
            // When full, the new item replaces the oldest at head and head moves on, so Snapshot
            // still starts from the oldest survivor.
            if (_count == _items.Length)
            {
                _items[_head] = item;
                _head = (_head + 1) % _items.Length;
                return;
            }
            _items[(_head + _count) % _items.Length] = item;
            ++_count;
        }

        /// <summary>
        /// Returns a new array, oldest first, that stays valid after _gate is released.
        /// </summary>
        public IReadOnlyList<T> Snapshot()
        {
            var result = new T[_count];
            for (var i = 0; i < _count; ++i) result[i] = _items[(_head + i) % _items.Length];
            return result;
        }

        public void Clear()
        {
            Array.Clear(_items);
            _head = 0;
            _count = 0;
        }
    }

    /// <summary>
    /// Ring sizes: timestamps per rate accumulator, values per duration stage, and recent frame
    /// samples kept for snapshots.
    /// </summary>
    private const int TimestampCapacity = 4096;
    private const int DurationCapacity = 2048;
    private const int FrameSampleCapacity = 4096;

    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// _gate guards all session metrics, and _ledGate guards the LED phase and progress. No code
    /// here takes one of these locks while holding the other.
    /// </summary>
    private readonly object _gate = new();
    private readonly object _ledGate = new();
    private readonly FrameRateAccumulator _inputRate;
    private readonly FrameRateAccumulator _displayRate;
    private readonly DurationAccumulator _captureDuration = new(DurationCapacity);
    private readonly DurationAccumulator _decodeDuration = new(DurationCapacity);
    private readonly DurationAccumulator _queueDuration = new(DurationCapacity);
    private readonly DurationAccumulator _processingDuration = new(DurationCapacity);
    private readonly DurationAccumulator _renderDuration = new(DurationCapacity);
    private readonly DurationAccumulator _internalDuration = new(DurationCapacity);
    private readonly FixedRing<FrameTelemetrySample> _recentFrames = new(FrameSampleCapacity);
    /// <summary>
    /// Allows a single LED test at a time. RunLedLagTestAsync tries to take it without waiting.
    /// </summary>
    private readonly SemaphoreSlim _ledRunGate = new(1, 1);

    /// <summary>
    /// _active is 0 or 1 and is read without a lock on the frame path. _activeGeneration tags
    /// tokens, so frames from an earlier session are rejected after reactivation.
    /// </summary>
    private int _active;
    private int _disposed;
    private long _sessionGeneration;
    private long _activeGeneration;
    private long _sessionStartedTimestamp;
    private long _nextFrameId;
    private PerformanceSessionMetadata? _metadata;
    private long _pendingReplaced;
    private long _frozenSkipped;
    private long _uiRejected;
    /// <summary>
    /// Stays within 0..1 through SetQueueState, matching the queue Capacity of 1 reported in
    /// snapshots.
    /// </summary>
    private int _queueDepth;
    private bool _workerActive;
    private double? _latestBrightness;
    private long _errorCount;
    private BrightnessRoiDefinition _brightnessRoi = BrightnessRoiDefinition.CenterTenPercent;
    /// <summary>
    /// Current LED phase, or null between phases. _ledObservationActive mirrors it as an int so
    /// OnInputFrame can skip _ledGate when no phase is installed.
    /// </summary>
    private LedObservationPhase? _ledPhase;
    private LedLagProgress _ledProgress = new()
    {
        State = LedLagTestState.Idle,
        Message = "LED lag test is idle."
    };
    /// <summary>
    /// Linked source of the running LED test, kept so Deactivate and Dispose can cancel it.
    /// </summary>
    private CancellationTokenSource? _ledRunCancellation;
    private int _ledObservationActive;

    public PerformanceAnalyzerService(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Both accumulators take the provider's tick frequency, so every timestamp fed to them
        // must come from this same provider.
        _inputRate = new FrameRateAccumulator(TimestampCapacity, _timeProvider.TimestampFrequency);
        _displayRate = new FrameRateAccumulator(TimestampCapacity, _timeProvider.TimestampFrequency);
    }

    public bool IsActive => Volatile.Read(ref _active) != 0;
    public BrightnessRoiDefinition BrightnessRoi => Volatile.Read(ref _brightnessRoi);
    /// <summary>
    /// _ledProgress is only ever replaced here, by assignment or by with, so returning the
    /// reference under the lock gives a consistent value.
    /// </summary>
    public LedLagProgress LedProgress { get { lock (_ledGate) return _ledProgress; } }
    /// <summary>
    /// Raised on whichever thread publishes progress, including camera threads through
    /// ObserveLedBrightness callers and the LED test's continuations. Handler exceptions are
    /// swallowed.
    /// </summary>
    public event Action<LedLagProgress>? LedProgressChanged;

    public long GetTimestamp() => _timeProvider.GetTimestamp();

    /// <summary>
    /// Starts a new session and returns its generation, or 0 after Dispose. Every counter, ring and
    /// accumulator is cleared under _gate. The generation is incremented so tokens from earlier
    /// sessions fail IsCurrentLocked and CanRecord.
    /// </summary>
    public long Activate(PerformanceSessionMetadata? metadata = null)
    {
        if (Volatile.Read(ref _disposed) != 0) return 0;

        // Mark inactive first so old callbacks are rejected even if the
        // generation store below is observed before the next callback.
        Volatile.Write(ref _active, 0);
        long generation;
        lock (_gate)
        {
            generation = ++_sessionGeneration;
            _activeGeneration = generation;
            // The session start timestamp is both the origin of Elapsed and the start of the first
            // rate bucket.
            _sessionStartedTimestamp = _timeProvider.GetTimestamp();
            _nextFrameId = 0;
            _metadata = metadata ?? new PerformanceSessionMetadata
            {
                StartedAtUtc = _timeProvider.GetUtcNow()
            };
            _inputRate.Reset(_sessionStartedTimestamp);
            _displayRate.Reset(_sessionStartedTimestamp);
            _captureDuration.Reset();
            _decodeDuration.Reset();
            _queueDuration.Reset();
            _processingDuration.Reset();
            _renderDuration.Reset();
            _internalDuration.Reset();
            _recentFrames.Clear();
            _pendingReplaced = 0;
            _frozenSkipped = 0;
            _uiRejected = 0;
            _queueDepth = 0;
            _workerActive = false;
            _latestBrightness = null;
            _errorCount = 0;
        }

        // The generation is written before _active becomes 1, so a callback that sees the session
        // as active also sees its generation.
        Volatile.Write(ref _activeGeneration, generation);
        Volatile.Write(ref _active, 1);
        return generation;
    }

    /// <summary>
    /// Stops recording, cancels any running LED test and returns the final snapshot. The collected
    /// data stays readable until the next Activate.
    /// </summary>
    public PerformanceAnalyzerSnapshot Deactivate(bool includeRecentFrames = true)
    {
        Volatile.Write(ref _active, 0);
        try { _ledRunCancellation?.Cancel(); } catch { }
        return GetSnapshot(includeRecentFrames);
    }

    /// <summary>
    /// Stores a normalized copy of the ROI. Non-finite fields take the centre-10% defaults, sizes
    /// are at least 0.0001, and MaximumSamples is kept within 1..65536. The origin is then pulled
    /// back so the region fits: Left 0.95 with Width 0.1 becomes Left 0.9. A null ROI keeps the
    /// current one.
    /// </summary>
    public void ConfigureBrightnessRoi(BrightnessRoiDefinition? roi)
    {
        if (roi is null) return;
        try
        {
            var normalized = roi with
            {
                Left = ClampFinite(roi.Left, 0, 1, .45),
                Top = ClampFinite(roi.Top, 0, 1, .45),
                Width = ClampFinite(roi.Width, .0001, 1, .1),
                Height = ClampFinite(roi.Height, .0001, 1, .1),
                MaximumSamples = Math.Clamp(roi.MaximumSamples, 1, 65536)
            };
            normalized = normalized with
            {
                Left = Math.Min(normalized.Left, 1 - normalized.Width),
                Top = Math.Min(normalized.Top, 1 - normalized.Height)
            };
            // The reference is swapped atomically, and readers take whichever reference they see
            // without locking.
            Volatile.Write(ref _brightnessRoi, normalized);
        }
        catch { }
    }

    /// <summary>
    /// Entry point for each camera frame. Brightness is sampled outside the lock, then a frame id
    /// is assigned and the arrival counted. When the service is inactive, the session is stale or
    /// anything throws, a default token is returned for the later stages to check through
    /// CanRecord.
    /// </summary>
    public PerformanceFrameToken OnInputFrame(
        byte[]? bgra,
        int width,
        int height,
        bool sampleBrightness = true)
    {
        if (Volatile.Read(ref _active) == 0) return default;
        try
        {
            // The generation is captured before the work. If Activate runs in the meantime, the
            // re-check under the lock drops this frame instead of counting it in the new session.
            var generation = Volatile.Read(ref _activeGeneration);
            var timestamp = _timeProvider.GetTimestamp();
            // Brightness is sampled only when requested and pixels are present. The ROI is read
            // once, so a concurrent ConfigureBrightnessRoi cannot change it part way through the
            // frame.
            double? brightness = sampleBrightness && bgra is not null
                ? CalculateBrightnessLuma(
                    bgra,
                    width,
                    height,
                    Volatile.Read(ref _brightnessRoi))
                : null;

            long frameId;
            lock (_gate)
            {
                if (Volatile.Read(ref _active) == 0 || generation != _activeGeneration) return default;
                frameId = ++_nextFrameId;
                _inputRate.Add(timestamp);
                if (brightness is not null) _latestBrightness = brightness;
            }
            // LED observation runs after _gate is released and uses the same timestamp that starts
            // the frame's pipeline timing.
            if (brightness is { } observedBrightness &&
                Volatile.Read(ref _ledObservationActive) != 0)
            {
                ObserveLedBrightness(frameId, timestamp, observedBrightness);
            }
            return new PerformanceFrameToken(
                generation,
                frameId,
                timestamp,
                width,
                height,
                brightness);
        }
        catch { return default; }
    }

    /// <summary>
    /// Records queue wait from input to now and returns a copy carrying the processing-start stamp.
    /// A rejected token comes back unchanged.
    /// </summary>
    public PerformanceFrameToken MarkProcessingStarted(PerformanceFrameToken token)
    {
        if (!CanRecord(token)) return token;
        try
        {
            var now = _timeProvider.GetTimestamp();
            lock (_gate)
            {
                if (!IsCurrentLocked(token)) return token;
                _queueDuration.Add(ElapsedMilliseconds(token.InputTimestamp, now));
            }
            return token with { ProcessingStartedTimestamp = now };
        }
        catch { return token; }
    }

    /// <summary>
    /// Processing duration is recorded only when a start stamp exists. The completion stamp is
    /// added to the copy either way.
    /// </summary>
    public PerformanceFrameToken MarkProcessingCompleted(PerformanceFrameToken token)
    {
        if (!CanRecord(token)) return token;
        try
        {
            var now = _timeProvider.GetTimestamp();
            if (token.ProcessingStartedTimestamp > 0)
            {
                lock (_gate)
                {
                    if (IsCurrentLocked(token))
                        _processingDuration.Add(ElapsedMilliseconds(token.ProcessingStartedTimestamp, now));
                }
            }
            return token with { ProcessingCompletedTimestamp = now };
        }
        catch { return token; }
    }

    /// <summary>
    /// Only stamps the token. The render duration is computed later in MarkDisplaySubmitted.
    /// </summary>
    public PerformanceFrameToken MarkRenderStarted(PerformanceFrameToken token)
    {
        if (!CanRecord(token)) return token;
        try { return token with { RenderStartedTimestamp = _timeProvider.GetTimestamp() }; }
        catch { return token; }
    }

    /// <summary>
    /// Final stage for a displayed frame. It counts the display rate, records render and
    /// input-to-display durations when their stamps exist, and stores a frame sample.
    /// </summary>
    public void MarkDisplaySubmitted(PerformanceFrameToken token)
    {
        if (!CanRecord(token)) return;
        try
        {
            var now = _timeProvider.GetTimestamp();
            lock (_gate)
            {
                if (!IsCurrentLocked(token)) return;
                _displayRate.Add(now);
                if (token.RenderStartedTimestamp > 0)
                    _renderDuration.Add(ElapsedMilliseconds(token.RenderStartedTimestamp, now));
                _internalDuration.Add(ElapsedMilliseconds(token.InputTimestamp, now));
                _recentFrames.Add(BuildFrameSample(token, now, FrameOutcome.Displayed, null));
            }
        }
        catch { }
    }

    /// <summary>
    /// Counts the drop under its reason and stores a dropped sample. A reason outside the three
    /// listed still produces a sample but bumps no counter.
    /// </summary>
    public void RecordDrop(PerformanceFrameToken token, FrameDropReason reason)
    {
        if (!CanRecord(token)) return;
        try
        {
            var now = _timeProvider.GetTimestamp();
            lock (_gate)
            {
                if (!IsCurrentLocked(token)) return;
                switch (reason)
                {
                    case FrameDropReason.PendingReplaced: ++_pendingReplaced; break;
                    case FrameDropReason.FrozenSkipped: ++_frozenSkipped; break;
                    case FrameDropReason.UiRejected: ++_uiRejected; break;
                }
                _recentFrames.Add(BuildFrameSample(token, now, FrameOutcome.Dropped, reason));
            }
        }
        catch { }
    }

    public void SetQueueState(int pendingDepth, bool workerActive)
    {
        if (Volatile.Read(ref _active) == 0) return;
        try
        {
            lock (_gate)
            {
                if (Volatile.Read(ref _active) == 0) return;
                // Any depth above one is reported as one, and negatives as zero.
                _queueDepth = Math.Clamp(pendingDepth, 0, 1);
                _workerActive = workerActive;
            }
        }
        catch { }
    }

    /// <summary>
    /// Standalone durations carry no token, so only the active flag is checked, not the generation.
    /// </summary>
    public void RecordCaptureMilliseconds(double milliseconds)
        => RecordStandaloneDuration(_captureDuration, milliseconds);

    public void RecordDecodeMilliseconds(double milliseconds)
        => RecordStandaloneDuration(_decodeDuration, milliseconds);

    public void RecordProcessingMilliseconds(double milliseconds)
        => RecordStandaloneDuration(_processingDuration, milliseconds);

    public void RecordRenderMilliseconds(double milliseconds)
        => RecordStandaloneDuration(_renderDuration, milliseconds);

    public void RecordInternalTotalMilliseconds(double milliseconds)
        => RecordStandaloneDuration(_internalDuration, milliseconds);

    /// <summary>
    /// Uses Interlocked rather than _gate, and GetSnapshot reads the counter with Interlocked.Read
    /// to match.
    /// </summary>
    public void RecordError()
    {
        if (Volatile.Read(ref _active) == 0) return;
        try { Interlocked.Increment(ref _errorCount); }
        catch { }
    }

    /// <summary>
    /// Builds one view under _gate, using a single now for every rate window. Recent frames are
    /// copied only on request. If anything throws, a minimal snapshot with just the active flag and
    /// wall-clock time is returned.
    /// </summary>
    public PerformanceAnalyzerSnapshot GetSnapshot(bool includeRecentFrames = false)
    {
        try
        {
            var now = _timeProvider.GetTimestamp();
            lock (_gate)
            {
                return new PerformanceAnalyzerSnapshot
                {
                    SessionGeneration = _activeGeneration,
                    Active = Volatile.Read(ref _active) != 0,
                    SampledAtUtc = _timeProvider.GetUtcNow(),
                    Elapsed = _sessionStartedTimestamp > 0
                        ? SafeElapsed(_sessionStartedTimestamp, now)
                        : TimeSpan.Zero,
                    Metadata = _metadata,
                    InputFps = _inputRate.Snapshot(now),
                    DisplayFps = _displayRate.Snapshot(now),
                    Drops = new FrameDropStatistics
                    {
                        PendingReplaced = _pendingReplaced,
                        FrozenSkipped = _frozenSkipped,
                        UiRejected = _uiRejected
                    },
                    Queue = new FrameQueueSnapshot
                    {
                        PendingDepth = _queueDepth,
                        WorkerActive = _workerActive,
                        Capacity = 1
                    },
                    Timing = new PipelineTimingSnapshot
                    {
                        Capture = _captureDuration.SnapshotOrNull(),
                        Decode = _decodeDuration.SnapshotOrNull(),
                        QueueWait = _queueDuration.SnapshotOrNull(),
                        Processing = _processingDuration.SnapshotOrNull(),
                        Render = _renderDuration.SnapshotOrNull(),
                        InternalTotal = _internalDuration.SnapshotOrNull()
                    },
                    LatestBrightnessLuma = _latestBrightness,
                    ErrorCount = Interlocked.Read(ref _errorCount),
                    RecentFrames = includeRecentFrames ? _recentFrames.Snapshot() : Array.Empty<FrameTelemetrySample>()
                };
            }
        }
        catch
        {
            return new PerformanceAnalyzerSnapshot
            {
                Active = Volatile.Read(ref _active) != 0,
                SampledAtUtc = DateTimeOffset.UtcNow
            };
        }
    }

    /// <summary>
    /// Runs the LED lag test. For each planned cycle and direction, it sets the preparation level,
    /// collects a brightness baseline, derives a threshold and installs detection. It then sends
    /// the command level, arms detection with the command timestamp, and waits for a debounced
    /// crossing. Lag is the first-crossing time minus the command time. Failure or cancellation
    /// ends the loop, but a result holding every sample so far is still returned.
    /// </summary>
    public async Task<LedLagTestResult> RunLedLagTestAsync(
        LedLagTestOptions options,
        LedLevelCommandDelegate setLevelAsync,
        LedTestRestoreDelegate? restoreAsync = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(setLevelAsync);

        var testId = Guid.NewGuid().ToString("N");
        var startedAt = _timeProvider.GetUtcNow();
        var samples = new List<LedLagSample>();
        var state = LedLagTestState.Failed;
        string? error = null;
        var acquired = false;
        CancellationTokenSource? linked = null;
        CancellationToken token = default;
        int planCount = 0;
        CameraPipelineDescriptor? camera = null;

        try
        {
            // Validation and the active check sit inside the try, so their exceptions become a
            // Failed result rather than escaping.
            ValidateLedOptions(options);

            if (!IsActive)
            {
                throw new InvalidOperationException(
                    "Activate Performance Analyzer before starting an LED lag test.");
            }

            // A zero wait makes a second concurrent test fail at once instead of queueing.
            acquired = await _ledRunGate.WaitAsync(0, cancellationToken).ConfigureAwait(false);
            if (!acquired)
            {
                throw new InvalidOperationException("Another LED lag test is already running.");
            }

            linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Published so Deactivate and Dispose can cancel this run through the linked source.
            _ledRunCancellation = linked;
            token = linked.Token;
            ConfigureBrightnessRoi(options.Roi);
            var plan = BuildLedPlan(options);
            planCount = plan.Count;
            camera = GetActiveCameraDescriptor();
            var resolution = camera?.CaptureResolution ?? "N/A";

            PublishLedProgress(new LedLagProgress
            {
                TestId = testId,
                State = LedLagTestState.Preparing,
                RequestedSamples = plan.Count,
                Message = "Preparing LED lag test."
            });

            var sequence = 0;
            foreach (var (cycle, direction) in plan)
            {
                token.ThrowIfCancellationRequested();
                // Off-to-on starts from OffLevel and commands OnLevel. On-to-off does the reverse.
                var commandLevel = direction == LedLagDirection.OffToOn
                    ? options.OnLevel
                    : options.OffLevel;
                var preparationLevel = direction == LedLagDirection.OffToOn
                    ? options.OffLevel
                    : options.OnLevel;

                PublishLedProgress(new LedLagProgress
                {
                    TestId = testId,
                    State = LedLagTestState.Preparing,
                    CompletedSamples = samples.Count,
                    RequestedSamples = plan.Count,
                    CurrentDirection = direction,
                    Message = $"Preparing {direction} baseline."
                });

                await setLevelAsync(preparationLevel, token).ConfigureAwait(false);
                var baseline = await CollectLedBaselineAsync(
                        options,
                        testId,
                        samples.Count,
                        plan.Count,
                        direction,
                        token)
                    .ConfigureAwait(false);
                var threshold = CalculateLedThreshold(options, direction, baseline);

                // Detection is installed before the command is sent, so frames that arrive while
                // the delegate runs are buffered rather than lost.
                var detectionTask = BeginLedDetection(
                    options,
                    testId,
                    samples.Count,
                    plan.Count,
                    direction,
                    threshold);
                // Fallback stamp taken just before the delegate call. It is used when the delegate
                // reports no command timestamp of its own.
                var commandObservedTimestamp = _timeProvider.GetTimestamp();
                var command = await setLevelAsync(commandLevel, token).ConfigureAwait(false);
                long commandTimestamp = command.CommandTimestamp > 0
                    ? command.CommandTimestamp
                    : commandObservedTimestamp;
                var commandSource = command.CommandTimestamp > 0
                    ? command.TimestampSource
                    : "DelegateInvocationFallback";
                // Arming happens only after the delegate returns. Buffered frames stamped at or
                // after commandTimestamp are replayed at this point.
                ArmLedDetection(commandTimestamp);
                var currentSequence = ++sequence;

                try
                {
                    // The timeout starts here, after the command has completed.
                    var detected = await detectionTask
                        .WaitAsync(options.TransitionTimeout, token)
                        .ConfigureAwait(false);
                    // Lag runs from the command stamp to the first frame of the confirmed run, not
                    // to the frame that completed the debounce.
                    var lag = ElapsedMilliseconds(commandTimestamp, detected.FirstCrossingTimestamp);
                    samples.Add(new LedLagSample
                    {
                        TestId = testId,
                        Sequence = currentSequence,
                        Cycle = cycle,
                        Direction = direction,
                        Resolution = resolution,
                        CommandTimestamp = commandTimestamp,
                        BrightnessDetectedTimestamp = detected.FirstCrossingTimestamp,
                        LagMilliseconds = lag,
                        BaselineBrightness = baseline.Mean,
                        DetectedBrightness = detected.FirstCrossingBrightness,
                        Threshold = threshold,
                        BaselineNoise = baseline.StandardDeviation,
                        ConfirmingFrames = options.ConsecutiveDetectionFrames,
                        Valid = double.IsFinite(lag) && lag >= 0,
                        InvalidReason = double.IsFinite(lag) && lag >= 0
                            ? null
                            : "The monotonic command/detection timestamps were invalid.",
                        TimestampSource = commandSource
                    });
                }
                catch (TimeoutException)
                {
                    // Only the detection wait's timeout is handled here, giving an invalid sample
                    // with no lag before the loop moves on. A baseline timeout ends the whole run
                    // as Failed.
                    samples.Add(new LedLagSample
                    {
                        TestId = testId,
                        Sequence = currentSequence,
                        Cycle = cycle,
                        Direction = direction,
                        Resolution = resolution,
                        CommandTimestamp = commandTimestamp,
                        BaselineBrightness = baseline.Mean,
                        Threshold = threshold,
                        BaselineNoise = baseline.StandardDeviation,
                        ConfirmingFrames = options.ConsecutiveDetectionFrames,
                        Valid = false,
                        InvalidReason =
                            $"Brightness did not cross the threshold for " +
                            $"{options.ConsecutiveDetectionFrames} consecutive frames within " +
                            $"{options.TransitionTimeout.TotalMilliseconds:0} ms.",
                        TimestampSource = commandSource
                    });
                }
                finally
                {
                    // Clearing the phase stops later frames from touching this finished detection
                    // before the next baseline is installed.
                    EndLedObservationPhase();
                }

                PublishLedProgress(new LedLagProgress
                {
                    TestId = testId,
                    State = LedLagTestState.AwaitingTransition,
                    CompletedSamples = samples.Count,
                    RequestedSamples = plan.Count,
                    CurrentDirection = direction,
                    Message = $"Completed {samples.Count}/{plan.Count} LED samples."
                });
            }

            state = LedLagTestState.Completed;
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the caller, Deactivate or Dispose ends the run as Cancelled, with
            // no error text.
            state = LedLagTestState.Cancelled;
        }
        catch (Exception ex)
        {
            state = LedLagTestState.Failed;
            error = OneLine(ex.Message);
        }
        finally
        {
            // Cleanup runs only if this call holds the run gate, so a rejected second caller
            // cannot end the active test's phase or restore its LED.
            if (acquired)
            {
                EndLedObservationPhase();
                try
                {
                    if (restoreAsync is not null)
                    {
                        // Restore uses CancellationToken.None so it still runs after cancellation.
                        // A supplied restore delegate takes precedence over RestoreLevel.
                        await restoreAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                    else if (options.RestoreLevel is int restoreLevel)
                    {
                        await setLevelAsync(restoreLevel, CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                }
                catch (Exception restoreException)
                {
                    var restoreError = $"LED restore failed: {OneLine(restoreException.Message)}";
                    error = string.IsNullOrEmpty(error)
                        ? restoreError
                        : $"{error} | {restoreError}";
                    // A failed restore turns a completed run into Failed, and its message is
                    // appended to any earlier error.
                    if (state == LedLagTestState.Completed) state = LedLagTestState.Failed;
                }

                try { _ledRunGate.Release(); }
                catch { }
            }
            // The shared field is cleared only if it still points at this run's source.
            if (ReferenceEquals(_ledRunCancellation, linked)) _ledRunCancellation = null;
            linked?.Dispose();
        }

        // Statistics use planCount, which stays 0 if the run failed before the plan was built.
        var result = new LedLagTestResult
        {
            TestId = testId,
            StartedAtUtc = startedAt,
            CompletedAtUtc = _timeProvider.GetUtcNow(),
            State = state,
            Camera = camera,
            Options = options,
            Samples = new ReadOnlyCollection<LedLagSample>(samples),
            Statistics = CalculateLedStatistics(samples, planCount),
            Error = error
        };
        // The final progress carries the end state. Its message is the error text when there is
        // one.
        PublishLedProgress(new LedLagProgress
        {
            TestId = testId,
            State = state,
            CompletedSamples = samples.Count,
            RequestedSamples = result.Statistics.RequestedSamples,
            Message = error ?? state switch
            {
                LedLagTestState.Completed => "LED lag test completed.",
                LedLagTestState.Cancelled => "LED lag test cancelled.",
                _ => "LED lag test failed."
            }
        });
        return result;
    }

    /// <summary>
    /// Polls GetSnapshot and the system collector every interval, with a floor of 100 ms, until the
    /// duration passes. Each sample is kept, and each warning kind is raised at most once.
    /// Baselines for display fps, latency and memory come from the first sample where each is
    /// positive or available. Drops and errors are compared against the values read at start.
    /// </summary>
    public async Task<BurnInSessionResult> RunBurnInAsync(
        BurnInOptions options,
        ISystemMetricsCollector systemMetricsCollector,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(systemMetricsCollector);

        var sessionId = Guid.NewGuid().ToString("N");
        var started = _timeProvider.GetUtcNow();
        var samples = new List<BurnInSample>();
        var warnings = new List<BurnInWarning>();
        var emittedWarnings = new HashSet<BurnInWarningKind>();
        string? error = null;
        var completed = false;
        var cancelled = false;
        var camera = GetActiveCameraDescriptor();

        try
        {
            if (!IsActive)
                throw new InvalidOperationException("Activate Performance Analyzer before starting burn-in.");
            var duration = options.ResolveDuration();
            if (duration <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(options), "Burn-in duration must be positive.");
            var interval = options.SampleInterval < TimeSpan.FromMilliseconds(100)
                ? TimeSpan.FromMilliseconds(100)
                : options.SampleInterval;
            var startTimestamp = _timeProvider.GetTimestamp();

            double? baselineDisplayFps = null;
            double? baselineLatency = null;
            long? baselineMemory = null;
            var baselineDrops = GetSnapshot().Drops.ApplicationTotal;
            var baselineErrors = GetSnapshot().ErrorCount;

            // The elapsed check runs before each delay, so the last sample can land up to one
            // interval past the duration.
            while (SafeElapsed(startTimestamp, _timeProvider.GetTimestamp()) < duration)
            {
                await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
                var now = _timeProvider.GetTimestamp();
                var elapsed = SafeElapsed(startTimestamp, now);
                var performance = GetSnapshot();
                var systemSnapshot = await systemMetricsCollector.CollectAsync(cancellationToken).ConfigureAwait(false);
                var internalLatency = performance.Timing.InternalTotal?.LatestMilliseconds;
                var sample = new BurnInSample
                {
                    SampledAtUtc = _timeProvider.GetUtcNow(),
                    Elapsed = elapsed,
                    InputFps = performance.InputFps.CurrentFps,
                    DisplayFps = performance.DisplayFps.CurrentFps,
                    ApplicationDroppedFrames = performance.Drops.ApplicationTotal,
                    InternalLatencyMilliseconds = internalLatency,
                    System = systemSnapshot,
                    ErrorCount = performance.ErrorCount
                };
                samples.Add(sample);
                // ??= keeps the first usable value, and zero fps or zero latency never becomes a
                // baseline.
                baselineDisplayFps ??= sample.DisplayFps > 0 ? sample.DisplayFps : null;
                baselineLatency ??= internalLatency is > 0 ? internalLatency : null;
                baselineMemory ??= systemSnapshot.ProcessWorkingSetBytes.IsAvailable
                    ? systemSnapshot.ProcessWorkingSetBytes.Value
                    : null;
                AddBurnInWarnings(options, sample, baselineDisplayFps, baselineLatency, baselineMemory,
                    baselineDrops, baselineErrors, emittedWarnings, warnings);
            }
            completed = true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation keeps the samples gathered so far and sets Cancelled. Other errors are
            // stored as one line.
            cancelled = true;
        }
        catch (Exception ex)
        {
            error = OneLine(ex.Message);
        }

        return new BurnInSessionResult
        {
            SessionId = sessionId,
            StartedAtUtc = started,
            CompletedAtUtc = _timeProvider.GetUtcNow(),
            Camera = camera,
            Options = options,
            Completed = completed,
            Cancelled = cancelled,
            Samples = new ReadOnlyCollection<BurnInSample>(samples),
            Warnings = new ReadOnlyCollection<BurnInWarning>(warnings),
            Error = error
        };
    }

    /// <summary>
    /// Runs the caller's benchmark cases in order. Each result gets the case id, and default start
    /// or completion times are filled in. A case that throws is recorded as failed and the loop
    /// continues. Cancellation, whether seen before a case or raised by one, stops the loop with
    /// finished results kept.
    /// </summary>
    public async Task<ResolutionBenchmarkSessionResult> RunResolutionBenchmarkAsync(
        IReadOnlyList<ResolutionBenchmarkCase> cases,
        ResolutionBenchmarkCaseDelegate runCaseAsync,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(cases);
        ArgumentNullException.ThrowIfNull(runCaseAsync);
        var sessionId = Guid.NewGuid().ToString("N");
        var started = _timeProvider.GetUtcNow();
        var results = new List<ResolutionBenchmarkResult>(cases.Count);
        var cancelled = false;
        string? error = null;

        foreach (var benchmarkCase in cases)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                cancelled = true;
                break;
            }
            var caseStarted = _timeProvider.GetUtcNow();
            try
            {
                var result = await runCaseAsync(benchmarkCase, cancellationToken).ConfigureAwait(false);
                results.Add(result with
                {
                    CaseId = benchmarkCase.CaseId,
                    StartedAtUtc = result.StartedAtUtc == default ? caseStarted : result.StartedAtUtc,
                    CompletedAtUtc = result.CompletedAtUtc == default ? _timeProvider.GetUtcNow() : result.CompletedAtUtc
                });
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
                break;
            }
            catch (Exception ex)
            {
                results.Add(new ResolutionBenchmarkResult
                {
                    CaseId = benchmarkCase.CaseId,
                    StartedAtUtc = caseStarted,
                    CompletedAtUtc = _timeProvider.GetUtcNow(),
                    Supported = true,
                    Succeeded = false,
                    Error = OneLine(ex.Message)
                });
            }
        }

        return new ResolutionBenchmarkSessionResult
        {
            SessionId = sessionId,
            StartedAtUtc = started,
            CompletedAtUtc = _timeProvider.GetUtcNow(),
            Cancelled = cancelled,
            Results = new ReadOnlyCollection<ResolutionBenchmarkResult>(results),
            Error = error
        };
    }

    /// <summary>
    /// Compute an average Rec. 601-like Y luma value from an ROI of the final
    /// BGRA preview frame. The selected region has a hard 65,536-sample bound.
    /// </summary>
    public static double? CalculateBrightnessLuma(
        byte[]? bgra,
        int width,
        int height,
        BrightnessRoiDefinition? roi = null)
    {
        // Returns null for missing pixels, a non-positive size, a buffer shorter than
        // width*height*4, or any exception, including checked overflow.
        if (bgra is null || width <= 0 || height <= 0) return null;
        try
        {
            var requiredBytes = checked(width * height * 4);
            if (bgra.Length < requiredBytes) return null;
            roi ??= BrightnessRoiDefinition.CenterTenPercent;
            ResolveBrightnessRegion(roi, width, height,
                out var regionLeft, out var regionTop, out var regionWidth, out var regionHeight);
            var region = (long)regionWidth * regionHeight;
            var maximum = Math.Clamp(roi.MaximumSamples, 1, 65_536);
            // At most 65,536 samples are spread evenly over the region instead of reading every
            // pixel.
            var target = (int)Math.Min(region, maximum);
            long weightedLuma = 0;
            for (var sample = 0L; sample < target; ++sample)
            {
                // Takes the midpoint of each of target equal slices of the region, in row-major
                // order. With a region of 10 and a target of 4, the indices are 10/8=1, 30/8=3,
                // 50/8=6 and 70/8=8.
                var linearIndex = (((2L * sample + 1) * region) / (2L * target));
                var row = regionTop + (int)(linearIndex / regionWidth);
                var column = regionLeft + (int)(linearIndex % regionWidth);
                var offset = checked((row * width + column) * 4);
                var blue = bgra[offset];
                var green = bgra[offset + 1];
                var red = bgra[offset + 2];
                // The integer weights sum to 256, and +128 rounds before the shift. A white pixel
                // gives (256*255+128)>>8 = 255.
                weightedLuma += (77 * red + 150 * green + 29 * blue + 128) >> 8;
            }
            return target == 0 ? null : weightedLuma / (double)target;
        }
        catch { return null; }
    }

    /// <summary>
    /// Lock-free pre-check. The locked IsCurrentLocked repeats it before any write.
    /// </summary>
    private bool CanRecord(PerformanceFrameToken token)
    {
        return token.IsValid &&
               Volatile.Read(ref _active) != 0 &&
               token.SessionGeneration == Volatile.Read(ref _activeGeneration);
    }

    /// <summary>
    /// Must be called with _gate held, because _activeGeneration is read plainly.
    /// </summary>
    private bool IsCurrentLocked(PerformanceFrameToken token)
        => Volatile.Read(ref _active) != 0 && token.SessionGeneration == _activeGeneration;

    /// <summary>
    /// The active flag is checked before the lock and again under it, so nothing is added while
    /// Activate holds _active at 0 during its reset.
    /// </summary>
    private void RecordStandaloneDuration(
        DurationAccumulator accumulator,
        double milliseconds)
    {
        if (Volatile.Read(ref _active) == 0 ||
            !double.IsFinite(milliseconds) ||
            milliseconds < 0)
        {
            return;
        }
        try
        {
            lock (_gate)
            {
                if (Volatile.Read(ref _active) != 0) accumulator.Add(milliseconds);
            }
        }
        catch { }
    }

    /// <summary>
    /// Derives per-stage durations from the token's stamps. A stage is left null when its start
    /// stamp was never set or its stamps are out of order.
    /// </summary>
    private FrameTelemetrySample BuildFrameSample(
        PerformanceFrameToken token,
        long completedTimestamp,
        FrameOutcome outcome,
        FrameDropReason? dropReason)
    {
        return new FrameTelemetrySample
        {
            FrameId = token.FrameId,
            InputTimestamp = token.InputTimestamp,
            Width = token.Width,
            Height = token.Height,
            BrightnessLuma = token.BrightnessLuma,
            QueueWaitMilliseconds = token.ProcessingStartedTimestamp > 0
                ? ElapsedMilliseconds(token.InputTimestamp, token.ProcessingStartedTimestamp)
                : null,
            ProcessingMilliseconds = token.ProcessingStartedTimestamp > 0 &&
                                     token.ProcessingCompletedTimestamp >= token.ProcessingStartedTimestamp
                ? ElapsedMilliseconds(token.ProcessingStartedTimestamp, token.ProcessingCompletedTimestamp)
                : null,
            RenderMilliseconds = token.RenderStartedTimestamp > 0
                ? ElapsedMilliseconds(token.RenderStartedTimestamp, completedTimestamp)
                : null,
            InternalTotalMilliseconds = completedTimestamp >= token.InputTimestamp
                ? ElapsedMilliseconds(token.InputTimestamp, completedTimestamp)
                : null,
            Outcome = outcome,
            DropReason = dropReason
        };
    }

    /// <summary>
    /// Installs a baseline phase and waits for ObserveLedBrightness to skip the settle frames and
    /// gather the target count. It then returns their mean and standard deviation.
    /// </summary>
    private async Task<BaselineMeasurement> CollectLedBaselineAsync(
        LedLagTestOptions options,
        string testId,
        int completedSamples,
        int requestedSamples,
        LedLagDirection direction,
        CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the awaiting test loop from running inline on the
        // camera thread that completes the source while holding _ledGate.
        var completion = new TaskCompletionSource<BaselineMeasurement>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_ledGate)
        {
            _ledPhase = new LedObservationPhase
            {
                Mode = LedObservationMode.Baseline,
                BaselineCompletion = completion,
                SettleFramesRemaining = options.BaselineSettleFrameCount,
                BaselineFrameTarget = options.BaselineFrameCount,
                Direction = direction
            };
            // Enabling the flag makes OnInputFrame start routing brightness into this phase.
            Volatile.Write(ref _ledObservationActive, 1);
        }

        PublishLedProgress(new LedLagProgress
        {
            TestId = testId,
            State = LedLagTestState.CollectingBaseline,
            CompletedSamples = completedSamples,
            RequestedSamples = requestedSamples,
            CurrentDirection = direction,
            Message = $"Collecting {options.BaselineFrameCount}-frame baseline."
        });

        // A quiescent UI may intentionally render only the changes needed to
        // keep the camera pipeline alive. Allow enough real time for those
        // sparse frames instead of assuming the preview is actively animating.
        var baselineTimeout = TimeSpan.FromTicks(Math.Max(
            options.TransitionTimeout.Ticks,
            TimeSpan.FromSeconds(2).Ticks));
        // For example, a 500 ms transition timeout still allows 2 s for the baseline, and a 5 s
        // timeout allows 5 s. A timeout is rethrown with a message about missing frames.
        try
        {
            return await completion.Task
                .WaitAsync(baselineTimeout, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException("No camera frames were available for the LED brightness baseline.");
        }
    }

    /// <summary>
    /// Installs an unarmed detection phase and returns its task. The caller must arm it with the
    /// command timestamp before any crossing is evaluated.
    /// </summary>
    private Task<DetectionMeasurement> BeginLedDetection(
        LedLagTestOptions options,
        string testId,
        int completedSamples,
        int requestedSamples,
        LedLagDirection direction,
        double threshold)
    {
        var completion = new TaskCompletionSource<DetectionMeasurement>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_ledGate)
        {
            _ledPhase = new LedObservationPhase
            {
                Mode = LedObservationMode.Detection,
                DetectionCompletion = completion,
                Direction = direction,
                Threshold = threshold,
                RequiredCrossings = options.ConsecutiveDetectionFrames,
                Armed = false
            };
            Volatile.Write(ref _ledObservationActive, 1);
        }

        PublishLedProgress(new LedLagProgress
        {
            TestId = testId,
            State = LedLagTestState.AwaitingTransition,
            CompletedSamples = completedSamples,
            RequestedSamples = requestedSamples,
            CurrentDirection = direction,
            Message = $"Waiting for {direction} brightness transition."
        });
        return completion.Task;
    }

    /// <summary>
    /// Does nothing if the current phase is not a detection phase, for example after
    /// EndLedObservationPhase.
    /// </summary>
    private void ArmLedDetection(long commandTimestamp)
    {
        lock (_ledGate)
        {
            var phase = _ledPhase;
            if (phase is null || phase.Mode != LedObservationMode.Detection) return;
            phase.CommandTimestamp = commandTimestamp;
            phase.Armed = true;
            // Frames delivered while the command was completing may already
            // show the transition; replay those taken at or after the command
            // timestamp.
            foreach (var observation in phase.PreArmFrames)
            {
                if (observation.Timestamp < commandTimestamp) continue;
                ProcessLedDetectionLocked(phase, observation);
                // Replay stops once detection has completed.
                if (phase.DetectionCompletion?.Task.IsCompleted == true) break;
            }
            phase.PreArmFrames.Clear();
        }
    }

    /// <summary>
    /// Called for each sampled frame while a phase may exist. Exceptions are swallowed so the
    /// camera path is not affected.
    /// </summary>
    private void ObserveLedBrightness(long frameId, long timestamp, double brightness)
    {
        try
        {
            lock (_ledGate)
            {
                var phase = _ledPhase;
                if (phase is null) return;

                if (phase.Mode == LedObservationMode.Baseline)
                {
                    if (phase.SettleFramesRemaining > 0)
                    {
                        --phase.SettleFramesRemaining;
                        return;
                    }
                    phase.BaselineValues.Add(brightness);
                    // Once the target is met, each further frame recomputes the baseline, but only
                    // the first TrySetResult takes effect.
                    if (phase.BaselineValues.Count >= phase.BaselineFrameTarget)
                    {
                        var baseline = CalculateBaseline(phase.BaselineValues);
                        phase.BaselineCompletion?.TrySetResult(baseline);
                    }
                }
                else if (phase.Mode == LedObservationMode.Detection)
                {
                    var observation = new LedFrameObservation(frameId, timestamp, brightness);
                    if (!phase.Armed)
                    {
                        // Only the four most recent pre-arm frames are kept for replay.
                        phase.PreArmFrames.Enqueue(observation);
                        while (phase.PreArmFrames.Count > 4) phase.PreArmFrames.Dequeue();
                    }
                    else if (timestamp >= phase.CommandTimestamp)
                    {
                        ProcessLedDetectionLocked(phase, observation);
                    }
                }
                // Every observed brightness updates the stored progress value without raising
                // LedProgressChanged.
                _ledProgress = _ledProgress with { CurrentBrightness = brightness };
            }
        }
        catch { }
    }

    /// <summary>
    /// Debounce: a frame on the expected side of the threshold, with equality counting, extends the
    /// run, and any other frame resets it. Example with RequiredCrossings 2, off-to-on, threshold
    /// 100: readings 90, 105, 98, 110 and 112 confirm on the fifth frame. The fourth frame's
    /// timestamp and brightness are reported.
    /// </summary>
    private static void ProcessLedDetectionLocked(
        LedObservationPhase phase,
        LedFrameObservation observation)
    {
        var crossed = phase.Direction == LedLagDirection.OffToOn
            ? observation.Brightness >= phase.Threshold
            : observation.Brightness <= phase.Threshold;
        if (!crossed)
        {
            phase.ConsecutiveCrossings = 0;
            phase.FirstCrossing = null;
            return;
        }
        if (phase.ConsecutiveCrossings == 0) phase.FirstCrossing = observation;
        phase.ConsecutiveCrossings++;
        if (phase.ConsecutiveCrossings >= phase.RequiredCrossings &&
            phase.FirstCrossing is { } crossing)
        {
            phase.DetectionCompletion?.TrySetResult(new DetectionMeasurement(
                crossing.Timestamp,
                crossing.Brightness,
                observation.FrameId));
        }
    }

    /// <summary>
    /// Clears the phase and the flag together, so OnInputFrame stops routing brightness.
    /// </summary>
    private void EndLedObservationPhase()
    {
        lock (_ledGate)
        {
            _ledPhase = null;
            Volatile.Write(ref _ledObservationActive, 0);
        }
    }

    /// <summary>
    /// The event is raised after the lock is released, so handler code never runs while _ledGate is
    /// held.
    /// </summary>
    private void PublishLedProgress(LedLagProgress progress)
    {
        lock (_ledGate) _ledProgress = progress;
        NotifyLedProgress(progress);
    }

    private void NotifyLedProgress(LedLagProgress progress)
    {
        try { LedProgressChanged?.Invoke(progress); }
        catch { }
    }

    /// <summary>
    /// Rejects options outside the supported ranges. Each exception message states the rule that
    /// failed.
    /// </summary>
    private static void ValidateLedOptions(LedLagTestOptions options)
    {
        if (options.CycleCount is not (20 or 50 or 100))
            throw new ArgumentOutOfRangeException(nameof(options), "LED cycle count must be 20, 50 or 100.");
        if (options.ConsecutiveDetectionFrames is < 2 or > 3)
            throw new ArgumentOutOfRangeException(nameof(options), "LED detection debounce must be two or three frames.");
        if (options.BaselineFrameCount is < 2 or > 120 ||
            options.BaselineSettleFrameCount is < 0 or > 120)
            throw new ArgumentOutOfRangeException(nameof(options), "LED baseline frame counts are out of range.");
        if (options.TransitionTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(options), "LED transition timeout must be positive.");
        if (options.OffLevel is < 0 or > 255 || options.OnLevel is < 0 or > 255 ||
            options.OffLevel == options.OnLevel)
            throw new ArgumentOutOfRangeException(nameof(options), "LED ON/OFF levels must be distinct values from 0 through 255.");
        // A null RestoreLevel passes, because the relational pattern does not match null.
        if (options.RestoreLevel is < 0 or > 255)
            throw new ArgumentOutOfRangeException(nameof(options), "LED restore level must be from 0 through 255.");
        if (!double.IsFinite(options.FixedDeltaLuma) || options.FixedDeltaLuma is <= 0 or > 255
            || !double.IsFinite(options.BaselinePercentage) || options.BaselinePercentage is <= 0 or > 1
            || !double.IsFinite(options.AutomaticNoiseMultiplier) || options.AutomaticNoiseMultiplier <= 0
            || !double.IsFinite(options.AutomaticMinimumDelta) || options.AutomaticMinimumDelta <= 0)
            throw new ArgumentOutOfRangeException(nameof(options), "LED threshold configuration is invalid.");
    }

    /// <summary>
    /// Cycles are numbered from 1. With both directions, each cycle yields off-to-on and then
    /// on-to-off, so 20 cycles give 40 steps.
    /// </summary>
    private static IReadOnlyList<(int Cycle, LedLagDirection Direction)> BuildLedPlan(
        LedLagTestOptions options)
    {
        var result = new List<(int, LedLagDirection)>(
            options.CycleCount * (options.DirectionMode == LedLagDirectionMode.BothDirections ? 2 : 1));
        for (var cycle = 1; cycle <= options.CycleCount; ++cycle)
        {
            if (options.DirectionMode is LedLagDirectionMode.OffToOnOnly or LedLagDirectionMode.BothDirections)
                result.Add((cycle, LedLagDirection.OffToOn));
            if (options.DirectionMode is LedLagDirectionMode.OnToOffOnly or LedLagDirectionMode.BothDirections)
                result.Add((cycle, LedLagDirection.OnToOff));
        }
        return result;
    }

    /// <summary>
    /// The threshold is the baseline mean moved by delta toward the expected level, clamped to
    /// 0..255. Fixed mode uses FixedDeltaLuma. Percentage mode uses the larger of the minimum delta
    /// and |mean|*percentage. Any other mode uses the larger of the minimum delta and
    /// stddev*multiplier. Example: mean 40, stddev 2, multiplier 5, minimum 10 gives delta 10 and
    /// an off-to-on threshold of 50.
    /// </summary>
    private static double CalculateLedThreshold(
        LedLagTestOptions options,
        LedLagDirection direction,
        BaselineMeasurement baseline)
    {
        var delta = options.ThresholdMode switch
        {
            LedLagThresholdMode.Fixed => options.FixedDeltaLuma,
            LedLagThresholdMode.PercentageFromBaseline =>
                Math.Max(options.AutomaticMinimumDelta,
                    Math.Abs(baseline.Mean) * options.BaselinePercentage),
            _ => Math.Max(options.AutomaticMinimumDelta,
                baseline.StandardDeviation * options.AutomaticNoiseMultiplier)
        };
        return Math.Clamp(direction == LedLagDirection.OffToOn
            ? baseline.Mean + delta
            : baseline.Mean - delta, 0, 255);
    }

    /// <summary>
    /// Population standard deviation, dividing by count. Empty input gives a zero mean and zero
    /// deviation.
    /// </summary>
    private static BaselineMeasurement CalculateBaseline(IReadOnlyList<double> values)
    {
        if (values.Count == 0) return default;
        var mean = values.Average();
        var variance = values.Sum(value => (value - mean) * (value - mean)) / values.Count;
        return new BaselineMeasurement(mean, Math.Sqrt(Math.Max(0, variance)));
    }

    /// <summary>
    /// Summarizes samples that carry a lag value. The invalid count is all recorded samples minus
    /// those. Deviation is population-based, and the percentiles use the same interpolation as the
    /// duration statistics.
    /// </summary>
    private static LedLagStatistics CalculateLedStatistics(
        IReadOnlyList<LedLagSample> samples,
        int requestedSamples)
    {
        var valid = samples.Where(sample => sample.LagMilliseconds is not null).ToArray();
        var ordered = valid
            .Select(sample => sample.LagMilliseconds!.Value)
            .OrderBy(value => value)
            .ToArray();
        var average = ordered.Length == 0 ? (double?)null : ordered.Average();
        var deviation = average is { } value
            ? Math.Sqrt(ordered.Sum(item => (item - value) * (item - value)) / ordered.Length)
            : (double?)null;
        return new LedLagStatistics
        {
            RequestedSamples = requestedSamples,
            ValidSamples = ordered.Length,
            InvalidSamples = samples.Count - ordered.Length,
            AverageMilliseconds = average,
            MinimumMilliseconds = ordered.FirstOrDefaultNullable(),
            MaximumMilliseconds = ordered.LastOrDefaultNullable(),
            MedianMilliseconds = Percentile(ordered, .50),
            StandardDeviationMilliseconds = deviation,
            P95Milliseconds = Percentile(ordered, .95),
            P99Milliseconds = Percentile(ordered, .99),
            OffToOnAverageMilliseconds = AverageDirection(valid, LedLagDirection.OffToOn),
            OnToOffAverageMilliseconds = AverageDirection(valid, LedLagDirection.OnToOff)
        };
    }

    /// <summary>
    /// Mean lag for one direction, or null if that direction has no lag values.
    /// </summary>
    private static double? AverageDirection(
        IEnumerable<LedLagSample> samples,
        LedLagDirection direction)
    {
        var values = samples
            .Where(sample => sample.Direction == direction && sample.LagMilliseconds is not null)
            .Select(sample => sample.LagMilliseconds!.Value)
            .ToArray();
        return values.Length == 0 ? null : values.Average();
    }

    /// <summary>
    /// Linear interpolation between neighbouring ranks of a sorted array, or null when it is empty.
    /// With 5 values, p95 sits at position 3.8, giving v3 + 0.8*(v4 - v3).
    /// </summary>
    private static double? Percentile(double[] sorted, double percentile)
    {
        if (sorted.Length == 0) return null;
        var position = Math.Clamp(percentile, 0, 1) * (sorted.Length - 1);
        var lower = (int)Math.Floor(position);
        var upper = (int)Math.Ceiling(position);
        if (lower == upper) return sorted[lower];
        var fraction = position - lower;
        return sorted[lower] + (sorted[upper] - sorted[lower]) * fraction;
    }

    /// <summary>
    /// The emitted set allows each warning kind once per run. Later samples that still qualify add
    /// nothing.
    /// </summary>
    private static void AddBurnInWarnings(BurnInOptions options, BurnInSample sample,
        double? baselineDisplayFps, double? baselineLatency, long? baselineMemory,
        long baselineDrops, long baselineErrors, ISet<BurnInWarningKind> emitted,
        ICollection<BurnInWarning> warnings)
    {
        void Add(BurnInWarningKind kind, string message)
        {
            if (!emitted.Add(kind)) return;
            warnings.Add(new BurnInWarning { Kind = kind, Elapsed = sample.Elapsed, Message = message });
        }

        if (sample.System.CpuTemperatureCelsius.IsAvailable &&
            sample.System.CpuTemperatureCelsius.Value is var temperature &&
            temperature >= options.CpuTemperatureWarningCelsius)
        {
            Add(BurnInWarningKind.Thermal, $"CPU temperature reached {temperature:0.0} C.");
        }
        if (sample.System.ThrottlingStatus.IsAvailable &&
            sample.System.ThrottlingStatus.Value is { } throttling &&
            IsThrottlingActive(throttling))
        {
            Add(BurnInWarningKind.Throttling, $"Platform reported thermal/power throttling: {throttling}.");
        }
        // With a baseline of 30 fps and a fraction of 0.2, any sample below 24 fps triggers the
        // warning.
        if (baselineDisplayFps is > 0 &&
            sample.DisplayFps >= 0 && sample.DisplayFps < baselineDisplayFps.Value * (1 - options.FpsDegradationFraction))
        {
            Add(BurnInWarningKind.FpsDegradation,
                $"Display FPS fell from baseline {baselineDisplayFps:0.0} to {sample.DisplayFps:0.0}.");
        }
        if (baselineLatency is > 0 && sample.InternalLatencyMilliseconds is { } latency &&
            latency > baselineLatency.Value * (1 + options.LatencyIncreaseFraction))
        {
            Add(BurnInWarningKind.LatencyIncrease,
                $"Internal latency rose from baseline {baselineLatency:0.0} ms to {latency:0.0} ms.");
        }
        if (baselineMemory is { } memoryBaseline &&
            sample.System.ProcessWorkingSetBytes.IsAvailable &&
            sample.System.ProcessWorkingSetBytes.Value is var memory &&
            memory - memoryBaseline >= options.ProcessMemoryGrowthWarningBytes)
        {
            Add(BurnInWarningKind.MemoryGrowth,
                $"Process working set grew by {memory - memoryBaseline:N0} bytes.");
        }
        // Drops and errors are compared with the counts read when burn-in started, so any increase
        // warns.
        if (sample.ApplicationDroppedFrames > baselineDrops)
        {
            Add(BurnInWarningKind.FrameDropAccumulation,
                $"Application dropped-frame count increased to {sample.ApplicationDroppedFrames}.");
        }
        if (sample.ErrorCount > baselineErrors)
            Add(BurnInWarningKind.ErrorCountIncrease,
                $"Analyzer-observed error count increased to {sample.ErrorCount}.");
    }

    private CameraPipelineDescriptor? GetActiveCameraDescriptor()
    {
        lock (_gate) return _metadata?.Camera;
    }

    /// <summary>
    /// Empty text, 0, 0x0, text starting with None, or text containing "not throttled" means no
    /// throttling, case-insensitive after trimming. Any other text counts as active.
    /// </summary>
    private static bool IsThrottlingActive(string status)
    {
        var value = status.Trim();
        if (value.Length == 0 || value.Equals("0", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("0x0", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("None", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("not throttled", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Turns an ROI into a pixel rectangle inside the image. The three centre presets ignore the
    /// normalized fields. Otherwise those fields are clamped so the rectangle is at least one pixel
    /// and lies within the image. Example: 1920x1080 with CenterTenPercent gives 192x108 at (864,
    /// 486).
    /// </summary>
    private static void ResolveBrightnessRegion(
        BrightnessRoiDefinition roi,
        int imageWidth,
        int imageHeight,
        out int left,
        out int top,
        out int width,
        out int height)
    {
        switch (roi.Preset)
        {
            case BrightnessRoiPreset.CenterFivePercent:
                width = Math.Max(1, (int)Math.Round(imageWidth * .05));
                height = Math.Max(1, (int)Math.Round(imageHeight * .05));
                left = (imageWidth - width) / 2;
                top = (imageHeight - height) / 2;
                return;
            case BrightnessRoiPreset.CenterTenPercent:
                width = Math.Max(1, (int)Math.Round(imageWidth * .10));
                height = Math.Max(1, (int)Math.Round(imageHeight * .10));
                left = (imageWidth - width) / 2;
                top = (imageHeight - height) / 2;
                return;
            case BrightnessRoiPreset.Center64Pixels:
                width = Math.Min(64, imageWidth);
                height = Math.Min(64, imageHeight);
                left = (imageWidth - width) / 2;
                top = (imageHeight - height) / 2;
                return;
        }

        // A lower bound of one pixel expressed as a fraction keeps rounding from producing a zero
        // width or height.
        var normalizedWidth = ClampFinite(roi.Width, 1.0 / imageWidth, 1, .1);
        var normalizedHeight = ClampFinite(roi.Height, 1.0 / imageHeight, 1, .1);
        width = Math.Clamp((int)Math.Round(normalizedWidth * imageWidth), 1, imageWidth);
        height = Math.Clamp((int)Math.Round(normalizedHeight * imageHeight), 1, imageHeight);
        left = Math.Clamp((int)Math.Round(ClampFinite(
                roi.Left, 0, 1 - normalizedWidth, (1 - normalizedWidth) / 2) * imageWidth),
            0, imageWidth - width);
        top = Math.Clamp((int)Math.Round(ClampFinite(
                roi.Top, 0, 1 - normalizedHeight, (1 - normalizedHeight) / 2) * imageHeight),
            0, imageHeight - height);
    }

    /// <summary>
    /// Returns 0 for an unset start or an end earlier than the start.
    /// </summary>
    private double ElapsedMilliseconds(long start, long end)
    {
        if (start <= 0 || end < start) return 0;
        return SafeElapsed(start, end).TotalMilliseconds;
    }

    /// <summary>
    /// If the provider throws, falls back to dividing the tick difference by the provider's
    /// frequency.
    /// </summary>
    private TimeSpan SafeElapsed(long start, long end)
    {
        try { return _timeProvider.GetElapsedTime(start, end); }
        catch
        {
            if (end < start || _timeProvider.TimestampFrequency <= 0) return TimeSpan.Zero;
            return TimeSpan.FromSeconds((end - start) / (double)_timeProvider.TimestampFrequency);
        }
    }

    /// <summary>
    /// Non-finite values take the fallback. An inverted range collapses to its minimum, because
    /// Math.Clamp throws when min exceeds max.
    /// </summary>
    private static double ClampFinite(double value, double minimum, double maximum, double fallback)
    {
        if (!double.IsFinite(value)) value = fallback;
        if (maximum < minimum) maximum = minimum;
        return Math.Clamp(value, minimum, maximum);
    }

    /// <summary>
    /// Collapses line breaks so each message fits a one-line error field. Blank input becomes a
    /// placeholder.
    /// </summary>
    private static string OneLine(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "Unknown error.";
        return value.Replace('\r', ' ').Replace('\n', ' ').Trim();
    }

    /// <summary>
    /// Only the first call deactivates, cancels any LED test and disposes the run gate. Later calls
    /// return at once.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Volatile.Write(ref _active, 0);
        try { _ledRunCancellation?.Cancel(); } catch { }
        _ledRunGate.Dispose();
    }
}
