/*
 * Holds the settings for a timed burn-in run and the record for a warning raised during one.
 * ResolveDuration turns the chosen preset into a run length: four presets map to fixed times, and
 * any other preset value falls back to CustomDuration. The remaining settings are warning
 * thresholds for CPU temperature, FPS drop, latency rise and process memory growth.
 */
using System;

namespace PelveNex.Models;

public sealed record BurnInOptions
{
    public BurnInDurationPreset DurationPreset { get; init; }

    public TimeSpan CustomDuration { get; init; } = TimeSpan.FromMinutes(10);

    public TimeSpan SampleInterval { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Degrees Celsius; defaults to 80.
    /// </summary>
    public double CpuTemperatureWarningCelsius { get; init; } = 80d;

    /// <summary>
    /// Fraction, e.g. 0.1 = 10%.
    /// </summary>
    public double FpsDegradationFraction { get; init; } = 0.1d;

    /// <summary>
    /// Fraction, e.g. 0.25 = 25%.
    /// </summary>
    public double LatencyIncreaseFraction { get; init; } = 0.25d;

    /// <summary>
    /// Bytes of process private memory above the baseline that trip
    /// the memory growth warning.
    /// </summary>
    public long ProcessMemoryGrowthWarningBytes { get; init; } = 128L * 1024L * 1024L;

    /// <summary>
    /// Any value outside the four named presets, including an undefined enum value, returns
    /// CustomDuration. With defaults, OneHour gives 60 minutes and any other value gives 10
    /// minutes.
    /// </summary>
    public TimeSpan ResolveDuration() =>
        DurationPreset switch
        {
            BurnInDurationPreset.TenMinutes => TimeSpan.FromMinutes(10),
            BurnInDurationPreset.ThirtyMinutes => TimeSpan.FromMinutes(30),
            BurnInDurationPreset.OneHour => TimeSpan.FromHours(1),
            BurnInDurationPreset.FourHours => TimeSpan.FromHours(4),
            _ => CustomDuration,
        };
}

public sealed record BurnInWarning
{
    public BurnInWarningKind Kind { get; init; }

    public TimeSpan Elapsed { get; init; }

    /// <summary>
    /// Defaults to an empty string, so a warning never carries a null message.
    /// </summary>
    public string Message { get; init; } = string.Empty;
}
