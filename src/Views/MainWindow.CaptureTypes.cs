/*
 * Nested record types that carry data for the main window: annotation dialog input, an
 * auto-detection result, focus samples, and captured or rendered bitmaps with their size, screen
 * position or calibration. The two bitmap records own their bitmap and release it on Dispose.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using UMViewer.Windows.Imaging;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class MainWindow : Window
{
    private sealed record AnnotationDialogResult(string Text, double FontSize);
    private sealed record AutoDetectionOutcome
    {
        public AutoLineEngine.EdgeCandidate Edge { get; init; } = null!;
        public AutoLineEngine.LinePair LinePair { get; init; } = null!;
        public AutoCircleEngine.CircleCandidate Circle { get; init; } = null!;
        public AutoRectangleEngine.RectangleCandidate Rectangle { get; init; } = null!;
        public AutoShapeEngine.ShapeCandidate Shape { get; init; } = null!;
        /// <summary>
        /// Candidate properties default to null despite their non-nullable types, so only those set
        /// in the initializer hold values; ReplacementIndex stays -1 unless assigned.
        /// </summary>
        public int ReplacementIndex { get; init; } = -1;
        public string Message { get; init; } = string.Empty;
    }

    private readonly record struct FullRangeFocusSample(
        int Position,
        double Score,
        long FrameSequence,
        TimeSpan Elapsed = default,
        long FrameTimestamp = 0);

    private sealed record RenderedApplicationWindow(
        RenderTargetBitmap Bitmap,
        int ScreenX,
        int ScreenY) : IDisposable
    {
        public void Dispose() => Bitmap.Dispose();
    }

    /// <summary>
    /// Dispose frees the Bitmap, and a copy made with a with expression shares that same Bitmap, so
    /// disposing either copy disposes it for both.
    /// </summary>
    private sealed record CaptureFrame(
        CaptureImageKind Kind,
        Avalonia.Media.Imaging.Bitmap Bitmap,
        int Width,
        int Height,
        CaptureCalibrationMetadata Calibration) : IDisposable
    {
        public void Dispose() => Bitmap.Dispose();
    }

    /// <summary>
    /// Record equality compares these byte arrays by reference, not by contents.
    /// </summary>
    private sealed record CapturePixelSnapshot(
        byte[] RawFrame,
        byte[] AipFrame,
        int Width,
        int Height,
        ImageProcessingMode Mode,
        byte BinaryThreshold,
        double GammaLevel);
}
