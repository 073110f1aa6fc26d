/*
 * Shared constants for this window live here: shutdown, reconnect, autofocus and engineering-mode
 * timing values, measurement overlay brushes, help locales and the set of picture-in-picture zoom
 * levels. Measurement hit selection is ordered by a lazy iterator that puts the selected
 * measurement first. Circles are drawn onto the auto-geometry overlay canvas. Camera and
 * controller status callbacks may arrive off the UI thread, so they are posted to the Avalonia
 * dispatcher before any control is touched.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using PelveNex.Models;
using PelveNex.ViewModels;
using PelveNex.Services;
using ZXing;
using ZXing.Common;

namespace PelveNex.Views;

public partial class MainWindow : Window
{
    private static readonly TimeSpan UvcDiscoveryRetryDelay = TimeSpan.FromSeconds(1);
    /// <summary>
    /// The whole application shutdown gets 5 s, while a single camera step may take 4 s and
    /// controller or auxiliary steps 2 s each.
    /// </summary>
    private static readonly TimeSpan ApplicationShutdownDeadline = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan CameraShutdownStepTimeout = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan ControllerShutdownStepTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan AuxiliaryShutdownStepTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan DisconnectCleanupTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan CameraReconnectHealthProbeTimeout = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan CameraReconnectHealthProbeInterval = TimeSpan.FromMilliseconds(125);

    /// <summary>
    /// Brushes are parsed once when the type initializes; eight-digit hex strings carry alpha
    /// first, so these two are translucent black.
    /// </summary>
    private static readonly IBrush MeasurementOutlineBrush = Brush.Parse("#D0000000");
    private static readonly IBrush MeasurementLabelBackgroundBrush = Brush.Parse("#C0000000");
    private static readonly IBrush MeasurementManualCalibrationBrush = Brush.Parse("#FF4500");
    private static readonly IBrush MeasurementPointBrush = Brush.Parse("#00BFFF");
    private static readonly IBrush MeasurementDistanceBrush = Brush.Parse("#FFD700");
    private static readonly IBrush MeasurementAngleBrush = Brush.Parse("#87CEFA");
    private static readonly IBrush MeasurementCircleBrush = Brush.Parse("#40E0D0");
    private static readonly IBrush MeasurementSquareBrush = Brush.Parse("#3CB371");
    private static readonly IBrush MeasurementThreePointCircleBrush = Brush.Parse("#32CD32");
    private static readonly IBrush MeasurementArcBrush = Brush.Parse("#FF8C00");
    private static readonly IBrush MeasurementPolygonBrush = Brush.Parse("#DA70D6");
    private static readonly IBrush MeasurementPolylineBrush = Brush.Parse("#9370DB");
    private static readonly IBrush MeasurementCurveBrush = Brush.Parse("#FF69B4");
    private static readonly IBrush MeasurementCompletedDefaultBrush = Brush.Parse("#FF5A36");
    private static readonly IBrush MeasurementPendingDefaultBrush = Brush.Parse("#3DFF78");

    private static readonly TimeSpan EngineeringLedRestoreTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan EngineeringModeMaximumClickGap = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan EngineeringModeMaximumSequenceDuration = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan SolveMexWebsiteHoldDuration = TimeSpan.FromSeconds(3);

    private static readonly TimeSpan FullRangeAfMoveTimeout = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan FullRangeAfCoarseTimeout = TimeSpan.FromSeconds(180);
    private static readonly TimeSpan FullRangeAfFrameTimeout = TimeSpan.FromMilliseconds(1200);
    private static readonly TimeSpan FullRangeAfFirstFrameTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan FullRangeAfMotorStartTimeout = TimeSpan.FromMilliseconds(1200);
    private static readonly TimeSpan FullRangeAfFineStepTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Being static, this lock object is shared by every window instance that writes autofocus
    /// trace output.
    /// </summary>
    private static readonly object FullRangeAfTraceGate = new();

    private static readonly string[] HelpLocales = { "en", "zh-TW", "ja", "ko" };
    /// <summary>
    /// The avares URI resolves the font from embedded assets, and $Default falls back to the
    /// platform font for glyphs it lacks.
    /// </summary>
    private static readonly FontFamily KoreanHelpFontFamily = new("avares://PelveNex/Assets/Fonts#Noto Sans KR, $Default");
    private static readonly int[] PipMagnifications = { 2, 4, 8 };

    private static readonly ViewAnalysisKind[] IndividualAnalysisKinds =
    {
        ViewAnalysisKind.Histogram,
        ViewAnalysisKind.Focus,
        ViewAnalysisKind.Color,
        ViewAnalysisKind.Field,
    };

    /// <summary>
    /// This set is the individual analysis set without Field.
    /// </summary>
    private static readonly ViewAnalysisKind[] IndependentRoiAnalysisKinds =
    {
        ViewAnalysisKind.Histogram,
        ViewAnalysisKind.Focus,
        ViewAnalysisKind.Color,
    };

    /// <summary>
    /// Yields the valid selected index first, then every other index from newest to oldest; for
    /// example, with four measurements and index 1 selected the order is 1, 3, 2, 0.
    /// </summary>
    private IEnumerable<int> BuildMeasurementSelectionOrder()
    {
        // A null or out-of-range selection is skipped here, so enumeration starts straight at the
        // last measurement.
        if (_selectedMeasurementIndex is int selected && selected >= 0 && selected < _measurements.Count)
        {
            yield return selected;
        }

        for (var index = _measurements.Count - 1; index >= 0; index--)
        {
            // Comparing against a nullable never matches when nothing is selected, so no index is
            // skipped in that case.
            if (index == _selectedMeasurementIndex)
            {
                continue;
            }

            yield return index;
        }
    }

    private void DrawCircle(
        IBrush stroke,
        double thickness,
        in SquareProjection.Circle circle)
    {
        // The ellipse is sized to the diameter, and dashed circles are drawn fainter rather than
        // with a dash pattern; hit testing is off so the overlay does not capture pointer input.
        var shape = new Ellipse
        {
            Width = circle.radius * 2d,
            Height = circle.radius * 2d,
            Stroke = stroke,
            StrokeThickness = thickness,
            Opacity = circle.dashed ? 0.78d : 1d,
            IsHitTestVisible = false,
        };
        // Canvas positions use the top-left corner, so the radius is subtracted; centre (100, 50)
        // with radius 20 gives left 80, top 30 and a 40 by 40 ellipse.
        Canvas.SetLeft(shape, circle.centre.X - circle.radius);
        Canvas.SetTop(shape, circle.centre.Y - circle.radius);
        AutoGeometryOverlay.Children.Add(shape);
    }

    private void CameraStatusChanged(string message)
    {
        // Post queues the update asynchronously, so the caller is not blocked and several messages
        // appear in the order they were posted.
        Dispatcher.UIThread.Post(() =>
        {
            StatusMessageText.Text = message;
            // Camera messages also update the startup initialization stage, under the
            // controller-connecting stage name.
            SetStartupInitializationStage("Connecting microscope controller", message);
        });
    }

    private void ControllerStatusChanged(string message)
    {
        // Controller messages only replace the status text and leave the startup stage unchanged.
        Dispatcher.UIThread.Post(() =>
        {
            StatusMessageText.Text = message;
        });
    }
}
