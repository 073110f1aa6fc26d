/*
 * Declares private nested records of MainWindow that hold data only: analysis snapshots tagged
 * with two generation counters, a rectangle with computed right and bottom edges, a set of
 * measurement, annotation, calibration and selection state, and the inputs for a static image
 * render. Apart from the computed edges, they add no behaviour beyond record equality and copying.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using PelveNex.Models;
using PelveNex.Services;
using System.Collections.Generic;

namespace PelveNex.Views;

public partial class MainWindow : Window
{
    private sealed record AnalysisPublication(
        IReadOnlyList<ViewAnalysisSnapshot> Snapshots,
        long SourceGeneration,
        long StateGeneration);

    private readonly record struct NormalizedAnalysisRoi(
        double Left,
        double Top,
        double Width,
        double Height)
    {
        public double Left { get; init; } = Left;
        public double Top { get; init; } = Top;
        public double Width { get; init; } = Width;
        public double Height { get; init; } = Height;
        /// <summary>
        /// Right and Bottom are computed on every read, so a with copy that sets Left 0.2 and Width
        /// 0.5 gives Right 0.7 without a stored value going stale.
        /// </summary>
        public double Right => Left + Width;
        public double Bottom => Top + Height;
    }

    /// <summary>
    /// Record equality compares the two arrays by reference, so two snapshots with equal contents
    /// in separate arrays are not equal.
    /// </summary>
    private sealed record MeasurementUndoSnapshot(
        MeasurementItem[] Measurements,
        ScreenAnnotation[] ScreenAnnotations,
        double? MillimetresPerPixel,
        string CalibrationMarker,
        double? CalibrationReferenceDiameterMm,
        string CalibrationDecisionSource,
        CalibrationOverlayMode CalibrationOverlayMode,
        bool MeasurementEditMode,
        int? SelectedMeasurementIndex,
        int? SelectedAnnotationIndex);

    /// <summary>
    /// Copying this struct copies the Source array reference, not its bytes, so every copy shares
    /// one buffer and equality on Source is by reference.
    /// </summary>
    private readonly record struct StaticImageRenderRequest(
        StaticImageRenderSource Kind,
        byte[] Source,
        int Width,
        int Height,
        ImageProcessingMode Mode,
        byte Threshold,
        double Gamma,
        ImageProcessingRegion Region,
        long ProcessingGeneration,
        long RequestId)
    {
        public StaticImageRenderSource Kind { get; init; } = Kind;
        public byte[] Source { get; init; } = Source;
        public int Width { get; init; } = Width;
        public int Height { get; init; } = Height;
        public ImageProcessingMode Mode { get; init; } = Mode;
        public byte Threshold { get; init; } = Threshold;
        public double Gamma { get; init; } = Gamma;
        public ImageProcessingRegion Region { get; init; } = Region;
        public long ProcessingGeneration { get; init; } = ProcessingGeneration;
        public long RequestId { get; init; } = RequestId;
    }
}
