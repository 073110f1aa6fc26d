using System;
using System.Collections.Generic;
using Avalonia.Controls;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// One focus-sweep reading: the motor position, its sharpness score, and the frame sequence,
    /// elapsed time and timestamp that tie the score to a frame.
    /// </summary>
    private readonly record struct FullRangeFocusSample(int Position, double Score, long FrameSequence, TimeSpan Elapsed, long FrameTimestamp);

    /// <summary>
    /// SourceGeneration lets a frame be matched to the camera source it came from.
    /// </summary>
    private readonly record struct FullRangeFocusFrame(long Sequence, double Score, long SourceGeneration, long Timestamp);
    private readonly record struct FullRangeFocusPeak(int Position, double Score, double Median, double ProminenceRatio);
    private readonly record struct FineFocusMeasurement(int TargetPosition, int ActualPosition, double Score);
    private readonly record struct FineFocusPeak(int Position, double Score);
    /// <summary>
    /// Changed records whether the resolution was switched for autofocus, with the original kept
    /// alongside.
    /// </summary>
    private readonly record struct FullRangeAfResolutionContext(
        CameraSourceOption? Source,
        CameraResolutionOption? OriginalResolution,
        CameraResolutionOption? AutofocusResolution,
        bool Changed);

    private readonly record struct FullRangeAfDisplayContext(
        ViewAnalysisKind AnalysisKinds,
        NormalizedAnalysisRoi FocusRoi,
        bool FocusRoiInitialized,
        double[]? FocusHistory,
        long FocusHistorySourceGeneration);
    /// <summary>
    /// Snapshots carry the source and state generations they were computed under.
    /// </summary>
    private sealed record AnalysisPublication(
        IReadOnlyList<ViewAnalysisSnapshot> Snapshots,
        long SourceGeneration,
        long StateGeneration);
}
