/*
 * Builds a snapshot of Linux host and current-process metrics by reading procfs and sysfs text
 * files and the current Process object. CollectAsync checks disposal, platform and cancellation,
 * then under a lock calls CollectLocked, which runs each reader in turn and packs their
 * MetricValue results into a SystemMetricsSnapshot. The two CPU percentages are deltas: their
 * readers keep the prior counters in fields, so the first call reports NotYetAvailable and later
 * calls compare against the previous sample. Each reader catches its own exceptions and reports
 * Unavailable, so one failing source does not blank the others. The parsing helpers take plain
 * text and can run without the filesystem.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PelveNex.Models;

namespace PelveNex.Services;

public sealed class LinuxSystemMetricsCollector : ISystemMetricsCollector
{
    private const string ProcStatPath = "/proc/stat";
    private const string ProcMemInfoPath = "/proc/meminfo";
    private const string ThermalRoot = "/sys/class/thermal";
    private const string CpuFrequencyRoot = "/sys/devices/system/cpu/cpufreq";
    private const string DrmRoot = "/sys/class/drm";
    private const string DevfreqRoot = "/sys/class/devfreq";

    /// <summary>
    /// Supplies both the wall-clock sample time and the monotonic timestamps used for process CPU;
    /// falls back to TimeProvider.System when the constructor gets null.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Handle to the current process, refreshed before each read and disposed once in DisposeAsync.
    /// </summary>
    private readonly Process _process;
    /// <summary>
    /// Serializes CollectLocked so each previous-sample pair below is read and replaced together by
    /// one caller at a time.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Null until the first sample; the CPU readers overwrite these on every successful read,
    /// including when the new delta is rejected.
    /// </summary>
    private long? _previousSystemTotal;
    private long? _previousSystemIdle;
    private TimeSpan? _previousProcessCpu;
    private long? _previousProcessTimestamp;
    /// <summary>
    /// 0 while live, 1 after DisposeAsync; written with Interlocked and read with Volatile so the
    /// flag is seen across threads.
    /// </summary>
    private int _disposed;

    public LinuxSystemMetricsCollector(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        _process = Process.GetCurrentProcess();
    }

    /// <summary>
    /// All work runs synchronously and the result is wrapped in a completed ValueTask. Collection
    /// failures never escape: the outer catch turns them into a snapshot with every metric
    /// Unavailable. Cancellation is checked once before the lock and does not interrupt a sample
    /// already running.
    /// </summary>
    public ValueTask<SystemMetricsSnapshot> CollectAsync(CancellationToken cancellationToken = default)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return ValueTask.FromResult(CreateUnavailableSnapshot("System metrics collector is disposed."));
        }

        // Off Linux the procfs and sysfs paths are not read at all; every metric comes back
        // NotSupported instead.
        if (!OperatingSystem.IsLinux())
        {
            return ValueTask.FromResult(UnsupportedSystemMetricsCollector.CreateSnapshot());
        }

        try
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return ValueTask.FromResult(CreateUnavailableSnapshot("System metrics sampling was cancelled."));
            }

            lock (_gate)
            {
                return ValueTask.FromResult(CollectLocked());
            }
        }
        catch (Exception exception)
        {
            return ValueTask.FromResult(CreateUnavailableSnapshot(OneLine(exception.Message)));
        }
    }

    private SystemMetricsSnapshot CollectLocked()
    {
        // Taken before any reader runs, so the timestamp marks the start of the sample rather than
        // its end.
        var sampledAtUtc = _timeProvider.GetUtcNow();
        var systemCpu = ReadSystemCpuPercent();
        var processCpu = ReadProcessCpuPercent();
        var (ramUsed, ramTotal) = ReadMemory();
        var (processWorkingSet, processPrivate) = ReadProcessMemory();
        // CPU zones match cpu, soc, package or x86_pkg types; GPU zones match any type containing
        // gpu, with no priority among them.
        var cpuTemperature = ReadThermalMetric(
            type => IsCpuThermalType(type),
            "No CPU/SoC thermal zone was exposed by sysfs.");
        var gpuTemperature = ReadThermalMetric(
            type => type.Contains("gpu", StringComparison.OrdinalIgnoreCase),
            "No GPU thermal zone was exposed by sysfs.");

        return new SystemMetricsSnapshot
        {
            SampledAtUtc = sampledAtUtc,
            SystemCpuPercent = systemCpu,
            ProcessCpuPercent = processCpu,
            RamUsedBytes = ramUsed,
            RamTotalBytes = ramTotal,
            ProcessWorkingSetBytes = processWorkingSet,
            ProcessPrivateBytes = processPrivate,
            CpuTemperatureCelsius = cpuTemperature,
            CpuFrequencyMegahertz = ReadCpuFrequency(),
            GpuUsagePercent = ReadGpuUsage(),
            GpuTemperatureCelsius = gpuTemperature,
            ThrottlingStatus = ReadThrottlingStatus()
        };
    }

    /// <summary>
    /// Returns the busy share of aggregate CPU time since the previous call. Example: previous
    /// total 1000 and idle 800, now total 1200 and idle 950, gives deltaTotal 200, deltaIdle 150,
    /// busy 50, so 25%.
    /// </summary>
    private MetricValue<double> ReadSystemCpuPercent()
    {
        try
        {
            var text = File.ReadAllText(ProcStatPath);
            if (!TryParseProcStat(text, out var total, out var idle))
            {
                return MetricValue<double>.Error("The aggregate CPU line in /proc/stat was invalid.");
            }

            // The first call only seeds the baseline, because a percentage needs two readings.
            if (_previousSystemTotal is not { } previousTotal || _previousSystemIdle is not { } previousIdle)
            {
                _previousSystemTotal = total;
                _previousSystemIdle = idle;
                return MetricValue<double>.NotYetAvailable("CPU percentage requires two samples.");
            }

            var deltaTotal = total - previousTotal;
            var deltaIdle = idle - previousIdle;
            // The baseline moves before the delta is checked, so a stalled or reset counter
            // becomes the new reference for the next call.
            _previousSystemTotal = total;
            _previousSystemIdle = idle;
            // Zero when two reads land within the same counter tick; negative if the counters went
            // backwards.
            if (deltaTotal <= 0)
            {
                return MetricValue<double>.NotYetAvailable("The /proc/stat CPU counter did not advance.");
            }

            // Clamping idle into 0..deltaTotal keeps busy between 0 and deltaTotal, so the ratio
            // stays in 0..1 before scaling.
            var busy = deltaTotal - Math.Clamp(deltaIdle, 0, deltaTotal);
            return MetricValue<double>.Available(Math.Clamp((double)busy / deltaTotal * 100.0, 0, 100));
        }
        catch (Exception exception)
        {
            return MetricValue<double>.Unavailable($"/proc/stat: {OneLine(exception.Message)}");
        }
    }

    /// <summary>
    /// CPU time used by this process over elapsed wall time, divided by the processor count so 100
    /// means every core is busy. Example: 0.5 s of CPU over 1 s on 4 processors gives 0.5 / 1 / 4 *
    /// 100 = 12.5.
    /// </summary>
    private MetricValue<double> ReadProcessCpuPercent()
    {
        try
        {
            // Refresh discards cached process data so TotalProcessorTime reflects the current
            // moment.
            _process.Refresh();
            var currentCpu = _process.TotalProcessorTime;
            var currentTimestamp = _timeProvider.GetTimestamp();
            if (_previousProcessCpu is not { } previousCpu || _previousProcessTimestamp is not { } previousTimestamp)
            {
                _previousProcessCpu = currentCpu;
                _previousProcessTimestamp = currentTimestamp;
                return MetricValue<double>.NotYetAvailable("Process CPU percentage requires two samples.");
            }

            var elapsed = _timeProvider.GetElapsedTime(previousTimestamp, currentTimestamp);
            _previousProcessCpu = currentCpu;
            _previousProcessTimestamp = currentTimestamp;
            if (elapsed <= TimeSpan.Zero)
            {
                return MetricValue<double>.NotYetAvailable("The process CPU sampling clock did not advance.");
            }

            var cpuPercent = (currentCpu - previousCpu).TotalSeconds
                / elapsed.TotalSeconds
                / Math.Max(1, Environment.ProcessorCount) * 100.0;
            // A non-finite ratio becomes 0, then the value is held within 0..100.
            return MetricValue<double>.Available(Math.Clamp(double.IsFinite(cpuPercent) ? cpuPercent : 0, 0, 100));
        }
        catch (Exception exception)
        {
            return MetricValue<double>.Unavailable($"Process CPU: {OneLine(exception.Message)}");
        }
    }

    /// <summary>
    /// Used and total always share one outcome: both available, or both carrying the same error.
    /// </summary>
    private static (MetricValue<long> Used, MetricValue<long> Total) ReadMemory()
    {
        try
        {
            var text = File.ReadAllText(ProcMemInfoPath);
            if (!TryParseMemInfo(text, out var totalBytes, out var usedBytes))
            {
                var error = MetricValue<long>.Error("/proc/meminfo did not contain valid MemTotal/MemAvailable values.");
                return (error, error);
            }

            return (MetricValue<long>.Available(usedBytes), MetricValue<long>.Available(totalBytes));
        }
        catch (Exception exception)
        {
            var failure = MetricValue<long>.Unavailable($"/proc/meminfo: {OneLine(exception.Message)}");
            return (failure, failure);
        }
    }

    /// <summary>
    /// Negative sizes from the Process object are floored at 0; any exception fails both values
    /// together.
    /// </summary>
    private (MetricValue<long> WorkingSet, MetricValue<long> Private) ReadProcessMemory()
    {
        try
        {
            _process.Refresh();
            return (
                MetricValue<long>.Available(Math.Max(0, _process.WorkingSet64)),
                MetricValue<long>.Available(Math.Max(0, _process.PrivateMemorySize64)));
        }
        catch (Exception exception)
        {
            var failure = MetricValue<long>.Unavailable($"Process memory: {OneLine(exception.Message)}");
            return (failure, failure);
        }
    }

    /// <summary>
    /// Scans thermal_zone* directories, keeps zones whose type matches, then tries their temp files
    /// from lowest priority number upward and returns the first one that normalizes. Zones whose
    /// reading is unparseable or out of range are passed over, and only when none succeeds is the
    /// metric NotSupported.
    /// </summary>
    private static MetricValue<double> ReadThermalMetric(
        Func<string, bool> matchesType,
        string notSupportedMessage)
    {
        try
        {
            if (!Directory.Exists(ThermalRoot))
            {
                return MetricValue<double>.NotSupported(notSupportedMessage);
            }

            var candidates = new List<(int Priority, string Path)>();
            foreach (var zone in Directory.EnumerateDirectories(ThermalRoot, "thermal_zone*", SearchOption.TopDirectoryOnly))
            {
                // Without a readable type file the directory name stands in, for example
                // thermal_zone0, which neither predicate matches, so such zones are skipped.
                var type = TryReadText(Path.Combine(zone, "type")) ?? Path.GetFileName(zone);
                if (!matchesType(type))
                {
                    continue;
                }

                var temperaturePath = Path.Combine(zone, "temp");
                if (File.Exists(temperaturePath))
                {
                    candidates.Add((ThermalPriority(type), temperaturePath));
                }
            }

            // OrderBy is stable, so zones with equal priority keep the order the directory
            // enumeration produced.
            foreach (var candidate in candidates.OrderBy(item => item.Priority))
            {
                if (TryNormalizeTemperature(TryReadText(candidate.Path), out var celsius))
                {
                    return MetricValue<double>.Available(celsius);
                }
            }

            return MetricValue<double>.NotSupported(notSupportedMessage);
        }
        catch (Exception exception)
        {
            return MetricValue<double>.Unavailable($"Thermal sysfs: {OneLine(exception.Message)}");
        }
    }

    /// <summary>
    /// Averages scaling_cur_freq across policy directories and converts kHz to MHz. Example:
    /// 1500000 and 600000 kHz become 1500 and 600 MHz, averaging 1050. Unreadable, unparseable or
    /// non-positive entries are left out.
    /// </summary>
    private static MetricValue<double> ReadCpuFrequency()
    {
        try
        {
            if (!Directory.Exists(CpuFrequencyRoot))
            {
                return MetricValue<double>.NotSupported("CPU cpufreq sysfs is unavailable.");
            }

            var frequencies = new List<double>();
            foreach (var policy in Directory.EnumerateDirectories(CpuFrequencyRoot, "policy*", SearchOption.TopDirectoryOnly))
            {
                var text = TryReadText(Path.Combine(policy, "scaling_cur_freq"));
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var khz)
                    && khz > 0)
                {
                    frequencies.Add(khz / 1000.0);
                }
            }

            return frequencies.Count == 0
                ? MetricValue<double>.NotSupported("No scaling_cur_freq value was exposed by cpufreq.")
                : MetricValue<double>.Available(frequencies.Average());
        }
        catch (Exception exception)
        {
            return MetricValue<double>.Unavailable($"CPU frequency sysfs: {OneLine(exception.Message)}");
        }
    }

    /// <summary>
    /// Gathers candidate counter paths from DRM cards and from devfreq devices named like gpu, mali
    /// or v3d, then returns the first that yields a number, clamped to 0..100. Candidate paths that
    /// do not exist read as null and are skipped.
    /// </summary>
    private static MetricValue<double> ReadGpuUsage()
    {
        try
        {
            var counters = new List<string>();
            if (Directory.Exists(DrmRoot))
            {
                foreach (var card in Directory.EnumerateDirectories(DrmRoot, "card*", SearchOption.TopDirectoryOnly))
                {
                    counters.Add(Path.Combine(card, "device", "gpu_busy_percent"));
                    counters.Add(Path.Combine(card, "device", "gt_busy_percent"));
                }
            }

            if (Directory.Exists(DevfreqRoot))
            {
                foreach (var directory in Directory.EnumerateDirectories(DevfreqRoot, "*", SearchOption.TopDirectoryOnly))
                {
                    // Without a readable name file the directory name is matched instead.
                    var name = TryReadText(Path.Combine(directory, "name")) ?? Path.GetFileName(directory);
                    if (name.Contains("gpu", StringComparison.OrdinalIgnoreCase)
                        || name.Contains("mali", StringComparison.OrdinalIgnoreCase)
                        || name.Contains("v3d", StringComparison.OrdinalIgnoreCase))
                    {
                        counters.Add(Path.Combine(directory, "load"));
                        counters.Add(Path.Combine(directory, "utilization"));
                    }
                }
            }

            // Distinct keeps the first occurrence of each path, so DRM counters are still tried
            // before devfreq ones.
            foreach (var path in counters.Distinct(StringComparer.Ordinal))
            {
                if (TryParseLeadingDouble(TryReadText(path), out var value))
                {
                    return MetricValue<double>.Available(Math.Clamp(value, 0, 100));
                }
            }

            return MetricValue<double>.NotSupported("No supported GPU utilization sysfs counter was found.");
        }
        catch (Exception exception)
        {
            return MetricValue<double>.Unavailable($"GPU utilization sysfs: {OneLine(exception.Message)}");
        }
    }

    /// <summary>
    /// Uses the first of the two files that has non-blank text. A throttled= prefix is stripped,
    /// and the rest is read as hex after 0x or as decimal. Example: throttled=0x4 gives Throttling
    /// flags 0x4, decimal 20 gives Throttling flags 0x14, and 0 gives None (0x0).
    /// </summary>
    private static MetricValue<string> ReadThrottlingStatus()
    {
        var paths = new[]
        {
            "/sys/devices/platform/soc/soc:firmware/get_throttled",
            "/sys/firmware/raspberrypi/get_throttled"
        };

        try
        {
            foreach (var path in paths)
            {
                var text = TryReadText(path);
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                var normalized = text.Trim();
                if (normalized.StartsWith("throttled=", StringComparison.OrdinalIgnoreCase))
                {
                    normalized = normalized["throttled=".Length..];
                }

                if (TryParseInteger(normalized, out var flags))
                {
                    return MetricValue<string>.Available(flags == 0
                        ? "None (0x0)"
                        : $"Throttling flags 0x{flags:X}");
                }

                // Text that is not an integer is reported as-is, and the second path is not tried.
                return MetricValue<string>.Available(text.Trim());
            }

            return MetricValue<string>.NotSupported(
                "The platform does not expose throttling flags through a readable sysfs file.");
        }
        catch (Exception exception)
        {
            return MetricValue<string>.Unavailable($"Throttling status: {OneLine(exception.Message)}");
        }
    }

    /// <summary>
    /// Reads the aggregate line, which starts with "cpu " followed by a space, unlike per-core
    /// lines such as cpu0. Total is the sum of every numeric field, and idle is the fourth plus the
    /// fifth value. Example: "cpu 10 0 5 80 5" gives total 100 and idle 85. Returns false on a
    /// missing line, fewer than four values, a negative or non-numeric field, or overflow.
    /// </summary>
    public static bool TryParseProcStat(string? text, out long total, out long idle)
    {
        total = 0;
        idle = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var lines = text.Replace("\r", string.Empty, StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var cpuLine = lines.FirstOrDefault(line => line.StartsWith("cpu ", StringComparison.Ordinal));
        if (cpuLine is null)
        {
            return false;
        }

        // A null separator array splits on any whitespace, so runs of spaces count as one
        // separator.
        var fields = cpuLine.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length < 5 || fields[0] != "cpu")
        {
            return false;
        }

        var values = new List<long>(fields.Length - 1);
        for (var index = 1; index < fields.Length; index++)
        {
            if (!long.TryParse(fields[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                || value < 0)
            {
                return false;
            }

            values.Add(value);
            try
            {
                total = checked(total + value);
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        try
        {
            // With exactly four values, the fifth is taken as 0.
            idle = checked(values[3] + (values.Count > 4 ? values[4] : 0));
            return total > 0 && idle >= 0 && idle <= total;
        }
        catch (OverflowException)
        {
            total = 0;
            idle = 0;
            return false;
        }
    }

    /// <summary>
    /// Values are read as kibibytes, and used memory is total minus available. Example: MemTotal
    /// 8000 and MemAvailable 6000 give 8192000 total bytes and 2048000 used. The unit suffix is
    /// never read, and a later line with the same key overwrites an earlier one.
    /// </summary>
    public static bool TryParseMemInfo(string? text, out long totalBytes, out long usedBytes)
    {
        totalBytes = 0;
        usedBytes = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        long? totalKibibytes = null;
        long? availableKibibytes = null;
        long? freeKibibytes = null;
        long? buffersKibibytes = null;
        long? cachedKibibytes = null;

        foreach (var line in text.Replace("\r", string.Empty, StringComparison.Ordinal)
                     .Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var separatorIndex = line.IndexOf(':');
            if (separatorIndex <= 0)
            {
                continue;
            }

            var key = line[..separatorIndex].Trim();
            // Takes the first run of digits after the colon, so the value must be an unsigned
            // integer.
            var match = Regex.Match(line[(separatorIndex + 1)..], @"\d+");
            if (!match.Success
                || !long.TryParse(match.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                continue;
            }

            switch (key)
            {
                case "MemTotal":
                    totalKibibytes = value;
                    break;
                case "MemAvailable":
                    availableKibibytes = value;
                    break;
                case "MemFree":
                    freeKibibytes = value;
                    break;
                case "Buffers":
                    buffersKibibytes = value;
                    break;
                case "Cached":
                    cachedKibibytes = value;
                    break;
            }
        }

        // A missing or non-positive MemTotal fails the parse, since used memory cannot be derived
        // without it.
        if (totalKibibytes is not > 0)
        {
            return false;
        }

        // When MemAvailable is absent, MemFree plus Buffers plus Cached stands in; the clamp keeps
        // used memory between 0 and total.
        var availableKibibytesValue = availableKibibytes
            ?? ((freeKibibytes ?? 0) + (buffersKibibytes ?? 0) + (cachedKibibytes ?? 0));
        availableKibibytesValue = Math.Clamp(
            availableKibibytesValue,
            0,
            totalKibibytes.Value);

        try
        {
            totalBytes = checked(totalKibibytes.Value * 1024);
            usedBytes = checked((totalKibibytes.Value - availableKibibytesValue) * 1024);
            return true;
        }
        catch (OverflowException)
        {
            totalBytes = 0;
            usedBytes = 0;
            return false;
        }
    }

    /// <summary>
    /// Readings with magnitude of 1000 or more are treated as millidegrees, so 45000 becomes 45.0,
    /// while 45.5 stays as is. After scaling, any value outside -100..250 is rejected.
    /// </summary>
    public static bool TryNormalizeTemperature(string? text, out double celsius)
    {
        celsius = 0;
        if (!double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var raw)
            || !double.IsFinite(raw))
        {
            return false;
        }

        if (Math.Abs(raw) >= 1000)
        {
            raw /= 1000.0;
        }

        if (raw is < -100 or > 250)
        {
            return false;
        }

        celsius = raw;
        return true;
    }

    private static bool IsCpuThermalType(string type)
        => type.Contains("cpu", StringComparison.OrdinalIgnoreCase)
           || type.Contains("soc", StringComparison.OrdinalIgnoreCase)
           || type.Contains("package", StringComparison.OrdinalIgnoreCase)
           || type.Contains("x86_pkg", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lower numbers are tried first: cpu or package types get 0, soc gets 1, anything else 2.
    /// Example: x86_pkg_temp contains neither package nor cpu nor soc, so it gets 2.
    /// </summary>
    private static int ThermalPriority(string type)
    {
        if (type.Contains("cpu", StringComparison.OrdinalIgnoreCase)
            || type.Contains("package", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        return type.Contains("soc", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
    }

    /// <summary>
    /// Finds the first signed decimal number anywhere in the text, not only at its start. Example:
    /// "load: 37%" yields 37. Exponent forms are not matched.
    /// </summary>
    private static bool TryParseLeadingDouble(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var match = Regex.Match(text, @"[-+]?\d+(?:\.\d+)?");
        return match.Success
               && double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               && double.IsFinite(value);
    }

    /// <summary>
    /// A 0x prefix selects hex for the remainder; anything else is read as decimal. Because the
    /// target is ulong, a negative number fails.
    /// </summary>
    private static bool TryParseInteger(string text, out ulong value)
    {
        text = text.Trim();
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            return ulong.TryParse(text.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
        }

        return ulong.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Returns trimmed contents, or null for a missing file or any read error, so callers treat
    /// both cases as no value.
    /// </summary>
    private static string? TryReadText(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Marks all eleven metrics Unavailable with the same detail; no SampledAtUtc is assigned here.
    /// </summary>
    private static SystemMetricsSnapshot CreateUnavailableSnapshot(string detail)
        => new()
        {
            SystemCpuPercent = MetricValue<double>.Unavailable(detail),
            ProcessCpuPercent = MetricValue<double>.Unavailable(detail),
            RamUsedBytes = MetricValue<long>.Unavailable(detail),
            RamTotalBytes = MetricValue<long>.Unavailable(detail),
            ProcessWorkingSetBytes = MetricValue<long>.Unavailable(detail),
            ProcessPrivateBytes = MetricValue<long>.Unavailable(detail),
            CpuTemperatureCelsius = MetricValue<double>.Unavailable(detail),
            CpuFrequencyMegahertz = MetricValue<double>.Unavailable(detail),
            GpuUsagePercent = MetricValue<double>.Unavailable(detail),
            GpuTemperatureCelsius = MetricValue<double>.Unavailable(detail),
            ThrottlingStatus = MetricValue<string>.Unavailable(detail)
        };

    /// <summary>
    /// Replaces CR and LF with spaces so exception text fits a single-line detail; null or blank
    /// input becomes "Unknown error.".
    /// </summary>
    private static string OneLine(string? value)
        => string.IsNullOrWhiteSpace(value) ? "Unknown error." : value.Replace('\r', ' ').Replace('\n', ' ').Trim();

    /// <summary>
    /// Idempotent: only the first call flips the flag and disposes the process handle. Later
    /// CollectAsync calls return an all-Unavailable snapshot.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return ValueTask.CompletedTask;
        }

        try
        {
            _process.Dispose();
        }
        catch
        {
            // Process disposal is local cleanup; telemetry teardown must not block shutdown.
        }

        return ValueTask.CompletedTask;
    }
}
