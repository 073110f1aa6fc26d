/*
 * Immutable records carry display-only diagnostic frames, a fractional brightness sampling region
 * and the parameters of an LED latency test, with defaults set by property initializers.
 * LedLagTestOptions routes two init properties through one backing field and embeds a
 * BrightnessRoiDefinition.
 */
using System;
using System.Collections.Generic;

namespace PelveNex.Models;

/// <summary>A complete display-only diagnostic frame. No imaging buffers or action objects are carried.</summary>
public sealed record PerformanceAnalyzerSnapshot
{
    public long SessionGeneration { get; init; }
    public bool Active { get; init; }
    /// <summary>
    /// The UtcNow default is taken once when the record is constructed; a with-expression copies
    /// the existing timestamp rather than taking a new one.
    /// </summary>
    public DateTimeOffset SampledAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public TimeSpan Elapsed { get; init; }
    public PerformanceSessionMetadata? Metadata { get; init; }
    public FpsStatistics InputFps { get; init; } = new();
    public FpsStatistics DisplayFps { get; init; } = new();
    public FrameDropStatistics Drops { get; init; } = new();
    public FrameQueueSnapshot Queue { get; init; } = new();
    public PipelineTimingSnapshot Timing { get; init; } = new();
    public double? LatestBrightnessLuma { get; init; }
    public long ErrorCount { get; init; }
    /// <summary>
    /// Defaults to a shared empty array so readers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<FrameTelemetrySample> RecentFrames { get; init; } = Array.Empty<FrameTelemetrySample>();
}

/// <summary>Immutable, controller-independent definition for a hardware-RGB brightness sample.</summary>
public sealed record BrightnessRoiDefinition
{
    public BrightnessRoiPreset Preset { get; init; } = BrightnessRoiPreset.CenterTenPercent;
    /// <summary>
    /// Coordinates are fractions of the frame: Left 0.45 plus half of Width 0.10 puts the region's
    /// centre at 0.5.
    /// </summary>
    public double Left { get; init; } = 0.45;
    public double Top { get; init; } = 0.45;
    public double Width { get; init; } = 0.10;
    public double Height { get; init; } = 0.10;
    public int MaximumSamples { get; init; } = 4096;

    /// <summary>
    /// These three shared instances differ only in Preset; each keeps the default geometry above.
    /// Sharing one instance works because init-only properties cannot change after construction.
    /// </summary>
    public static BrightnessRoiDefinition CenterFivePercent { get; } = new() { Preset = BrightnessRoiPreset.CenterFivePercent };
    public static BrightnessRoiDefinition CenterTenPercent { get; } = new() { Preset = BrightnessRoiPreset.CenterTenPercent };
    public static BrightnessRoiDefinition Center64Pixels { get; } = new() { Preset = BrightnessRoiPreset.Center64Pixels };
}

/// <summary>User-facing latency test parameters. No FramePacket or imaging interfaces are captured.</summary>
public sealed record LedLagTestOptions
{
    /// <summary>
    /// Backing field shared by FixedDeltaLuma and FixedThresholdLuma, so setting either sets both;
    /// if both appear in one initializer, the later assignment wins.
    /// </summary>
    private double _fixedDeltaLuma = 10;
    public int CycleCount { get; init; } = 20;
    public LedLagDirectionMode DirectionMode { get; init; } = LedLagDirectionMode.BothDirections;
    public LedLagThresholdMode ThresholdMode { get; init; } = LedLagThresholdMode.AutomaticNoiseBased;
    public double FixedDeltaLuma { get => _fixedDeltaLuma; init => _fixedDeltaLuma = value; }

    /// <summary>
    /// The JsonIgnore attribute below keeps System.Text.Json from reading or writing this alias, so
    /// the value round-trips only as FixedDeltaLuma.
    /// </summary>
    [Obsolete("Use FixedDeltaLuma; fixed mode is a delta from baseline.")]
    [System.Text.Json.Serialization.JsonIgnore]
    public double FixedThresholdLuma { get => _fixedDeltaLuma; init => _fixedDeltaLuma = value; }
    public double BaselinePercentage { get; init; } = 0.10;
    public double AutomaticNoiseMultiplier { get; init; } = 3;
    public double AutomaticMinimumDelta { get; init; } = 4;
    public int BaselineFrameCount { get; init; } = 5;
    public int BaselineSettleFrameCount { get; init; } = 3;
    public int ConsecutiveDetectionFrames { get; init; } = 2;
    public TimeSpan TransitionTimeout { get; init; } = TimeSpan.FromSeconds(2);
    public int OffLevel { get; init; }
    public int OnLevel { get; init; } = 128;
    public int? RestoreLevel { get; init; }
    /// <summary>The whole LED state read before the test, for a restore callback to put back.</summary>
    public UmLedState? RestoreState { get; init; }
    public BrightnessRoiDefinition Roi { get; init; } = BrightnessRoiDefinition.CenterTenPercent;
}
