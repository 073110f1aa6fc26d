/*
 * Declares private immutable value records in which MainWindow carries focus scores, found peaks,
 * resolution choices and display state as single values.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class MainWindow : Window
{
    private readonly record struct FullRangeFocusFrame(long Sequence, double Score, long SourceGeneration, long Timestamp);
    private readonly record struct FullRangeFocusPeak(int Position, double Score, double Median, double ProminenceRatio);
    /// <summary>
    /// Target and actual positions are stored separately, so the score stays tied to where the
    /// position really was as well as where it was requested.
    /// </summary>
    private readonly record struct FineFocusMeasurement(int TargetPosition, int ActualPosition, double Score);
    private readonly record struct FineFocusPeak(int Position, double Score);
    /// <summary>
    /// Both resolutions are kept together, so the original one remains available next to the one
    /// used for autofocus.
    /// </summary>
    private readonly record struct FullRangeAfResolutionContext(
        CameraSourceOption? Source,
        CameraResolutionOption? OriginalResolution,
        CameraResolutionOption? AutofocusResolution,
        bool Changed);

    /// <summary>
    /// The nullable focus history travels with its own source generation.
    /// </summary>
    private readonly record struct FullRangeAfDisplayContext(
        ViewAnalysisKind AnalysisKinds,
        NormalizedAnalysisRoi FocusRoi,
        bool FocusRoiInitialized,
        double[]? FocusHistory,
        long FocusHistorySourceGeneration);
}
