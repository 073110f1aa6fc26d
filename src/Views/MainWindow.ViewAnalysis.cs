using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using PelveNex.Models;
using PelveNex.Services;
using ZXing;
using ZXing.Common;

namespace PelveNex.Views;

public partial class MainWindow : Window
{
    private void DrawRecognitionSegment(Point start, Point end, string color, double thickness)
    {
        // The wider dark line is drawn first so that the coloured line on top keeps a visible
        // outline on both light and dark images.
        RecognitionOverlay.Children.Add(new Line { StartPoint = start, EndPoint = end, Stroke = Brush.Parse("#D0000000"), StrokeThickness = thickness + 3 });
        RecognitionOverlay.Children.Add(new Line { StartPoint = start, EndPoint = end, Stroke = Brush.Parse(color), StrokeThickness = thickness });
    }

    private void OnRecognitionClearClick(object? sender, RoutedEventArgs e)
    {
        ClearRecognitionBox();
        _barcodeResult = null;
        _recognizedText = null;
        _recognitionResultIsBarcode = false;
        SetRecognitionUrl(null);
        RecognitionOverlay.Children.Clear();
        RecognitionResultPanel.IsVisible = false;
        RecognitionOpenUrlButton.IsVisible = false;
        RecognitionSaveButton.IsEnabled = false;
        QrMenuStatusText.Text = "DRAW BOX, then drag over the QR; READ uses original Color pixels inside the box";
        TextMenuStatusText.Text = "DRAW BOX, then drag over the text; READ uses original Color pixels inside the box";
        StatusMessageText.Text = "IMAGE recognition result cleared.";
    }

    // Explicit action: a recognized web address is opened only when the user
    // clicks the button, never merely because an address appeared in the image.
    private void OnOpenRecognitionUrlClick(object? sender, RoutedEventArgs e)
    {
        // An address in the selected text takes priority over the stored recognition URL.
        var selectedUrl = TryGetRecognitionSelection(out _, out _, out _, out var selectedText)
            ? ViewRecognitionService.ExtractFirstHttpUrl(selectedText)
            : null;
        // The selected text decides which address can launch, so a stale
        // earlier URL is not reopened when the selection holds none.
        if (!string.IsNullOrWhiteSpace(selectedText) && string.IsNullOrWhiteSpace(selectedUrl))
        {
            StatusMessageText.Text = "OPEN LINK: the selected text does not contain a web address.";
            return;
        }

        var url = selectedUrl ?? _recognitionUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            // UseShellExecute lets the operating system open the address with its default handler
            // instead of treating it as an executable path.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
            StatusMessageText.Text = "Opened recognized web link.";
        }
        catch (Exception ex)
        {
            StatusMessageText.Text = "Could not open link: " + ex.Message;
        }
    }

    private void OnHistogramAnalysisClick(object? sender, RoutedEventArgs e) =>
        ToggleAnalysisKind(ViewAnalysisKind.Histogram);
    private void OnFocusAnalysisClick(object? sender, RoutedEventArgs e) =>
        ToggleAnalysisKind(ViewAnalysisKind.Focus);
    private void OnColorAnalysisClick(object? sender, RoutedEventArgs e) =>
        ToggleAnalysisKind(ViewAnalysisKind.Color);
    private void OnFieldAnalysisClick(object? sender, RoutedEventArgs e) =>
        ToggleAnalysisKind(ViewAnalysisKind.Field);

    private void OnField7x5Click(object? sender, RoutedEventArgs e) => SetFieldGrid(7, 5);
    private void OnField13x9Click(object? sender, RoutedEventArgs e) => SetFieldGrid(13, 9);
    private void OnField27x19Click(object? sender, RoutedEventArgs e) => SetFieldGrid(27, 19);
    private void OnField55x39Click(object? sender, RoutedEventArgs e) => SetFieldGrid(55, 39);

    private void SetFieldGrid(int columns, int rows)
    {
        lock (_cameraFrameLock)
        {
            _fieldColumns = columns;
            _fieldRows = rows;
            // The generation bump makes any computation already running under the old density
            // discard its result.
            ++_analysisStateGeneration;
        }

        // Choosing a density is an affirmative "show the FIELD heatmap" action.
        // If Field is already open the density change keeps it visible and
        // recomputes immediately; otherwise the requested density opens it.
        if (HasAnalysisKind(ViewAnalysisKind.Field))
        {
            // Passing None as newly opened keeps the Field panel where the user dragged it.
            ApplyAnalysisKinds(_analysisKind, ViewAnalysisKind.None);
        }
        else
        {
            ApplyAnalysisKinds(_analysisKind | ViewAnalysisKind.Field, ViewAnalysisKind.Field);
        }
    }

    // The four diagnostic windows are intentionally a checked group rather than
    // four exclusive modes.
    private static ViewAnalysisKind AllAnalysisKinds =>
        ViewAnalysisKind.Histogram | ViewAnalysisKind.Focus |
        ViewAnalysisKind.Color | ViewAnalysisKind.Field;

    /// <summary>
    /// Every bit of kind must be set, so a composite such as Histogram|Focus matches only when both
    /// are open.
    /// </summary>
    private bool HasAnalysisKind(ViewAnalysisKind kind) => (_analysisKind & kind) == kind;

    private void ToggleAnalysisKind(ViewAnalysisKind kind)
    {
        // While a Full Range AF sequence or its ROI setup is active, the Focus
        // toggle is intentionally inert so the sequence's analyzer and metering
        // ROI are not altered.
        if (_fullRangeAfInProgress || _fullRangeAfRoiSetup)
        {
            if (kind == ViewAnalysisKind.Focus)
            {
                StatusMessageText.Text = _fullRangeAfInProgress
                    ? "FULL RANGE AF: the Focus analyzer and metering ROI remain locked until the scan finishes."
                    : "FULL RANGE AF ROI SETUP: adjust the orange ROI, then press the separate green START AF button; use CANCEL to leave setup.";
                return;
            }
        }

        var opening = !HasAnalysisKind(kind);
        // The ROI is seeded before the panel is applied, so the first computation already has a
        // bounded region.
        if (opening && IsIndependentRoiAnalysisKind(kind))
        {
            EnsureAnalysisRoiInitialized(kind);
        }

        // IMAGE ANALYZE is inclusive, not destructive.
        var requested = opening
            ? _analysisKind | kind
            : _analysisKind & ~kind;
        ApplyAnalysisKinds(requested, opening ? kind : ViewAnalysisKind.None);
    }

    // A full replacement is reserved for explicit state load, CLEAR, and the
    // exit button. Individual ANALYZE buttons use the additive toggle path.
    private void SetAnalysisKinds(ViewAnalysisKind kinds) =>
        ApplyAnalysisKinds(kinds, newlyOpened: kinds);

    private void ApplyAnalysisKinds(ViewAnalysisKind kinds, ViewAnalysisKind newlyOpened = ViewAnalysisKind.None)
    {
        // Bits outside the four known kinds are dropped before anything is stored.
        kinds &= AllAnalysisKinds;

        // Ensure enabled independent panels receive a bounded ROI. The Field
        // panel intentionally remains a full-frame estimate because its cells
        // span the sampled image.
        foreach (var roiKind in IndependentRoiAnalysisKinds)
        {
            if ((kinds & roiKind) == roiKind)
            {
                EnsureAnalysisRoiInitialized(roiKind);
            }
        }

        lock (_cameraFrameLock)
        {
            _analysisKind = kinds;
            ++_analysisStateGeneration;
        }
        // No published producer result survives the activation boundary.
        // Reset the visible generation explicitly so the next frame
        // repopulates all newly visible charts instead of being skipped as a
        // duplicate of the previous activation.
        Volatile.Write(ref _latestAnalysisPublication, null);
        // The UI-side marker is cleared as well, so the first new publication is not treated as
        // already rendered. Zeroing the timestamp lets the forced refresh below run immediately.
        _renderedAnalysisPublication = null;
        Interlocked.Exchange(ref _analysisLastComputedTimestamp, 0L);

        foreach (var kind in IndividualAnalysisKinds)
        {
            var enabled = (kinds & kind) == kind;
            GetAnalysisPanel(kind).IsVisible = enabled;
            if (!enabled)
            {
                GetAnalysisCanvas(kind).Children.Clear();
                GetAnalysisResultText(kind).Text = string.Empty;
            }
            else if ((newlyOpened & kind) == kind)
            {
                // Preserve a user's dragged position while a panel is visible;
                // only a newly opened monitor returns to the right-hand dock.
                PlaceAnalysisPanelAtDefault(kind);
            }
        }

        if ((newlyOpened & ViewAnalysisKind.Focus) != 0)
        {
            // Focus history restarts on each fresh open and records the source generation, so
            // scores from an earlier source are not plotted together with new ones.
            _focusScoreHistory.Clear();
            _focusHistorySourceGeneration =
                Interlocked.Read(ref _analysisSourceGeneration);
        }

        SetToolButtonState(HistogramAnalysisButton, HasAnalysisKind(ViewAnalysisKind.Histogram));
        SetToolButtonState(FocusAnalysisButton, HasAnalysisKind(ViewAnalysisKind.Focus));
        SetToolButtonState(ColorAnalysisButton, HasAnalysisKind(ViewAnalysisKind.Color));
        SetToolButtonState(FieldAnalysisButton, HasAnalysisKind(ViewAnalysisKind.Field));
        SetToolButtonState(Field7x5Button, HasAnalysisKind(ViewAnalysisKind.Field) && _fieldColumns == 7);
        SetToolButtonState(Field13x9Button, HasAnalysisKind(ViewAnalysisKind.Field) && _fieldColumns == 13);
        SetToolButtonState(Field27x19Button, HasAnalysisKind(ViewAnalysisKind.Field) && _fieldColumns == 27);
        SetToolButtonState(Field55x39Button, HasAnalysisKind(ViewAnalysisKind.Field) && _fieldColumns == 55);
        // The category button stays lit while any monitor is open, even after the menu has moved
        // to another category.
        SetToolButtonState(AnalyzeCategoryButton, kinds != ViewAnalysisKind.None || _imageMenuCategory == ImageMenuCategory.Analyze);
        UpdateImageFeatureOverlays(false);
        // Request one fresh producer result immediately so CLEAR and
        // reopening charts remain visibly coherent.
        RequestAnalysisRefresh(force: true);
        StatusMessageText.Text = kinds == ViewAnalysisKind.None
            ? "IMAGE analysis closed."
            : "IMAGE ANALYZE: " + kinds.ToString().ToUpperInvariant();
    }

    private void OnAnalysisExitClick(object? sender, RoutedEventArgs e) =>
        SetAnalysisKinds(ViewAnalysisKind.None);

    private Border GetAnalysisPanel(ViewAnalysisKind kind) => kind switch
    {
        ViewAnalysisKind.Histogram => HistogramAnalysisPanel,
        ViewAnalysisKind.Focus => FocusAnalysisPanel,
        ViewAnalysisKind.Color => ColorAnalysisPanel,
        ViewAnalysisKind.Field => FieldAnalysisPanel,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };

    private Canvas GetAnalysisCanvas(ViewAnalysisKind kind) => kind switch
    {
        ViewAnalysisKind.Histogram => HistogramAnalysisChartCanvas,
        ViewAnalysisKind.Focus => FocusAnalysisChartCanvas,
        ViewAnalysisKind.Color => ColorAnalysisChartCanvas,
        ViewAnalysisKind.Field => FieldAnalysisChartCanvas,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };

    private TextBlock GetAnalysisResultText(ViewAnalysisKind kind) => kind switch
    {
        ViewAnalysisKind.Histogram => HistogramAnalysisResultText,
        ViewAnalysisKind.Focus => FocusAnalysisResultText,
        ViewAnalysisKind.Color => ColorAnalysisResultText,
        ViewAnalysisKind.Field => FieldAnalysisResultText,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };

    private static bool IsIndependentRoiAnalysisKind(ViewAnalysisKind kind) =>
        kind is ViewAnalysisKind.Histogram or ViewAnalysisKind.Focus or ViewAnalysisKind.Color;

    private NormalizedAnalysisRoi GetAnalysisRoi(ViewAnalysisKind kind) => kind switch
    {
        ViewAnalysisKind.Histogram => _histogramAnalysisRoi,
        ViewAnalysisKind.Focus => _focusAnalysisRoi,
        ViewAnalysisKind.Color => _colorAnalysisRoi,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };

    private void SetAnalysisRoiValue(ViewAnalysisKind kind, NormalizedAnalysisRoi roi)
    {
        // Stored ROIs are always normalized against the current source size, so later reads may
        // assume a bounded box.
        roi = NormalizeAnalysisRoi(roi, _imageSourceWidth, _imageSourceHeight);
        lock (_cameraFrameLock)
        {
            switch (kind)
            {
                case ViewAnalysisKind.Histogram:
                    _histogramAnalysisRoi = roi;
                    break;
                case ViewAnalysisKind.Focus:
                    _focusAnalysisRoi = roi;
                    break;
                case ViewAnalysisKind.Color:
                    _colorAnalysisRoi = roi;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
            }
            // Marking the kind as initialized stops EnsureAnalysisRoiInitialized from replacing a
            // restored or user-set ROI with the default.
            _initializedAnalysisRois |= kind;
            ++_analysisStateGeneration;
        }
    }

    // New instruments start from a deliberately small offset ROI, while the
    // heatmap path stays full-frame. Existing restored ROIs remain untouched,
    // including a valid full-frame choice saved by the operator.
    private void EnsureAnalysisRoiInitialized(ViewAnalysisKind kind)
    {
        if (!IsIndependentRoiAnalysisKind(kind) ||
            (_initializedAnalysisRois & kind) == kind)
        {
            return;
        }

        var sourceWidth = Math.Max(0, _imageSourceWidth);
        var sourceHeight = Math.Max(0, _imageSourceHeight);
        // With no known source size there is nothing to scale 64 pixels against. The ROI stays
        // uninitialized, so a later open or apply can try again.
        if (sourceWidth <= 0 || sourceHeight <= 0)
        {
            return;
        }

        // A fresh monitor starts at 64x64 source pixels, or the whole frame
        // when the frame is smaller.
        var width = (double)Math.Min(InitialAnalysisRoiPixels, sourceWidth) / sourceWidth;
        var height = (double)Math.Min(InitialAnalysisRoiPixels, sourceHeight) / sourceHeight;
        var ordinal = Array.IndexOf(IndependentRoiAnalysisKinds, kind);
        // The position comes from the kind's index in IndependentRoiAnalysisKinds, so the monitors
        // do not stack on one spot. Index 0 gives 0.10/0.16, index 1 gives 0.25/0.25 and index 2
        // gives 0.40/0.34. Each value is clamped so the box stays inside the frame, and Max(0, …)
        // turns a missing index into 0.
        var left = Math.Clamp(0.1 + Math.Max(0, ordinal) * 0.15, 0, 1 - width);
        var top = Math.Clamp(0.16 + Math.Max(0, ordinal) * 0.09, 0, 1 - height);
        SetAnalysisRoiValue(kind, new NormalizedAnalysisRoi(left, top, width, height));
    }

    private static NormalizedAnalysisRoi NormalizeAnalysisRoi(
        NormalizedAnalysisRoi roi,
        int sourceWidth,
        int sourceHeight)
    {
        // The floor is 64 source pixels, or the whole axis when the source is smaller. When the
        // size is unknown, 4% of the axis is used instead.
        var minimumWidth = sourceWidth > 0 ? Math.Min(1, 64.0 / sourceWidth) : 0.04;
        var minimumHeight = sourceHeight > 0 ? Math.Min(1, 64.0 / sourceHeight) : 0.04;
        // A non-finite size falls back to half the axis (or the floor, if larger), and a
        // non-finite offset centres the box. Offsets are clamped after the size so that left +
        // width never exceeds 1.
        var width = double.IsFinite(roi.Width)
            ? Math.Clamp(roi.Width, minimumWidth, 1)
            : Math.Max(minimumWidth, 0.5);
        var height = double.IsFinite(roi.Height)
            ? Math.Clamp(roi.Height, minimumHeight, 1)
            : Math.Max(minimumHeight, 0.5);
        var left = double.IsFinite(roi.Left) ? Math.Clamp(roi.Left, 0, 1 - width) : (1 - width) / 2;
        var top = double.IsFinite(roi.Top) ? Math.Clamp(roi.Top, 0, 1 - height) : (1 - height) / 2;
        return new NormalizedAnalysisRoi(left, top, width, height);
    }

    private ImageProcessingRegion GetAnalysisRegion(ViewAnalysisKind kind, int width, int height)
    {
        if (!IsIndependentRoiAnalysisKind(kind))
        {
            return ImageProcessingRegion.Full(width, height);
        }

        var roi = NormalizeAnalysisRoi(GetAnalysisRoi(kind), width, height);
        // Rounding is followed by clamping so the region always has at least one pixel and fits
        // inside the frame. For example, 0.0333 × 1920 rounds to 64, and a left of 0.1 gives 192.
        var regionWidth = Math.Clamp((int)Math.Round(roi.Width * width), 1, width);
        var regionHeight = Math.Clamp((int)Math.Round(roi.Height * height), 1, height);
        // Max(0, …) keeps the upper bound of the clamp from going negative when the region already
        // spans the whole axis.
        var regionLeft = Math.Clamp((int)Math.Round(roi.Left * width), 0, Math.Max(0, width - regionWidth));
        var regionTop = Math.Clamp((int)Math.Round(roi.Top * height), 0, Math.Max(0, height - regionHeight));
        return new ImageProcessingRegion(regionLeft, regionTop, regionWidth, regionHeight);
    }

    private Border GetAnalysisRoiFrame(ViewAnalysisKind kind) => kind switch
    {
        ViewAnalysisKind.Histogram => HistogramAnalysisRoiFrame,
        ViewAnalysisKind.Focus => FocusAnalysisRoiFrame,
        ViewAnalysisKind.Color => ColorAnalysisRoiFrame,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };

    private VixAnalysisRoiState BuildVixAnalysisRoiState(ViewAnalysisKind kind)
    {
        NormalizedAnalysisRoi roi;
        // The ROI fields are written under this lock from the UI side and read from the analysis
        // worker, so the read is locked too.
        lock (_cameraFrameLock) roi = GetAnalysisRoi(kind);
        return new VixAnalysisRoiState
        {
            Left = roi.Left,
            Top = roi.Top,
            Width = roi.Width,
            Height = roi.Height
        };
    }

    private void RestoreAnalysisRoiState(ViewAnalysisKind kind, VixAnalysisRoiState? saved)
    {
        if (saved is null)
        {
            // A missing ROI clears initialization and lets an enabled monitor
            // adopt the bounded default again.
            _initializedAnalysisRois &= ~kind;
            // Clearing the flag lets EnsureAnalysisRoiInitialized apply the small default ROI on
            // the next open.
            return;
        }

        SetAnalysisRoiValue(kind, new NormalizedAnalysisRoi(
            saved.Left,
            saved.Top,
            saved.Width,
            saved.Height));
    }

    // Place each newly shown window at the right edge of the preview area,
    // stacked below the previous instrument. The operator may subsequently
    // drag or resize it; an already-visible panel keeps that layout.
    private void PlaceAnalysisPanelAtDefault(ViewAnalysisKind kind)
    {
        var panel = GetAnalysisPanel(kind);
        var ordinal = Array.IndexOf(IndividualAnalysisKinds, kind);
        var overlayWidth = Math.Max(ImageFeatureOverlay.Bounds.Width, ImageViewport.Bounds.Width);
        var overlayHeight = Math.Max(ImageFeatureOverlay.Bounds.Height, ImageViewport.Bounds.Height);
        var panelWidth = double.IsFinite(panel.Width) ? panel.Width : 300;
        var panelHeight = double.IsFinite(panel.Height) ? panel.Height : 132;

        var maximumTop = Math.Max(10, overlayHeight - panelHeight - 10);
        var preferredStep = panelHeight + 8;
        // For example, with a 132-pixel panel the step is 140, and all four fit when 3 × 140 + 10
        // ≤ maximumTop. With a 500-pixel overlay, maximumTop is 358, so the step shrinks to (358 −
        // 10) / 3 = 116 and panels overlap.
        var allPanelsFit = (IndividualAnalysisKinds.Length - 1) * preferredStep + 10 <= maximumTop;
        var verticalStep = allPanelsFit
            ? preferredStep
            : Math.Max(0, (maximumTop - 10) / Math.Max(1, IndividualAnalysisKinds.Length - 1));

        Canvas.SetLeft(panel, Math.Max(10, overlayWidth - panelWidth - 10));
        // The clamp keeps the last panel's top edge at or above 10 pixels from the top and no
        // lower than maximumTop, even when ordinal is −1 or the overlay is very small.
        Canvas.SetTop(panel, Math.Clamp(10 + ordinal * verticalStep, 10, maximumTop));
    }

    private bool TryAnalyzeOriginalFrame(
        byte[] source,
        int width,
        int height,
        long refreshGeneration = 0,
        bool force = false,
        bool intervalAlreadyReserved = false,
        long sourceGeneration = 0,
        long liveRequestId = 0)
    {
        // TryEnter never blocks, so the camera thread is not held up by a running computation. A
        // false return means "busy", unlike the true returns below, which mean the request was
        // handled, throttled or dropped.
        if (!Monitor.TryEnter(_analysisComputationGate))
        {
            return false;
        }

        try
        {
            ViewAnalysisKind kinds;
            int fieldColumns;
            int fieldRows;
            long stateGeneration;
            lock (_cameraFrameLock)
            {
                kinds = _analysisKind;
                fieldColumns = _fieldColumns;
                fieldRows = _fieldRows;
                stateGeneration = _analysisStateGeneration;
            }

            if (kinds == ViewAnalysisKind.None)
            {
                // No open monitor counts as handled, not busy.
                return true;
            }

            // A caller without a captured source generation adopts the
            // current one.
            if (sourceGeneration == 0)
            {
                sourceGeneration = Interlocked.Read(ref _analysisSourceGeneration);
            }

            // Callers that already reserved the interval, or force a refresh,
            // skip the throttle; a live frame that loses the reservation is an
            // expected throttling miss.
            if (!intervalAlreadyReserved && !force && !TryReserveAnalysisInterval(kinds))
            {
                return true;
            }

            // A forced refresh still stamps the interval so that following
            // live frames are throttled after it.
            if (!intervalAlreadyReserved && force)
            {
                // The stamp is written here so that live frames arriving just after a forced
                // refresh are throttled against it.
                Interlocked.Exchange(ref _analysisLastComputedTimestamp, Stopwatch.GetTimestamp());
            }

            var analysisStarted = PerformanceProfiler.StartTimestamp();
            List<ViewAnalysisSnapshot> analyses;
            try
            {
                analyses = new List<ViewAnalysisSnapshot>(4);
                foreach (var kind in IndividualAnalysisKinds)
                {
                    if ((kinds & kind) == 0) continue;
                    // The region is computed under the lock because the ROI may change while other
                    // kinds are being analyzed.
                    ImageProcessingRegion region;
                    lock (_cameraFrameLock)
                    {
                        region = GetAnalysisRegion(kind, width, height);
                    }
                    analyses.Add(ViewAnalysisService.Analyze(
                        source,
                        width,
                        height,
                        region,
                        kind,
                        fieldColumns,
                        fieldRows));
                }
            }
            finally
            {
                PerformanceProfiler.RecordDuration("analysis.compute_ms", analysisStarted);
            }

            bool stateStillActive;
            lock (_cameraFrameLock)
            {
                // The kinds and the state generation are both compared. Any SetFieldGrid,
                // ApplyAnalysisKinds or SetAnalysisRoiValue call during the computation bumps the
                // generation, so a result built from old settings is never published.
                stateStillActive = kinds == _analysisKind &&
                                   stateGeneration == _analysisStateGeneration;
            }

            // A result computed before a setting change, a CLEAR, a newer live
            // request, or a newer refresh is silently dropped; that is safer
            // than presenting a miscoupled chart/status pair.
            if (!stateStillActive ||
                (sourceGeneration != 0 &&
                 sourceGeneration != Interlocked.Read(ref _analysisSourceGeneration)) ||
                (liveRequestId != 0 &&
                 liveRequestId != Interlocked.Read(ref _liveAnalysisRequestId)) ||
                (refreshGeneration != 0 &&
                 refreshGeneration != Interlocked.Read(ref _analysisRefreshGeneration)))
            {
                return true;
            }

            Volatile.Write(
                ref _latestAnalysisPublication,
                new AnalysisPublication(analyses, sourceGeneration, stateGeneration));
            ScheduleAnalysisRender();
            return true;
        }
        finally
        {
            Monitor.Exit(_analysisComputationGate);
        }
    }

    private bool TryReserveAnalysisInterval(ViewAnalysisKind kinds)
    {
        // The whole chart composite changes as one coherent observation even
        // though its independent windows may be open at the same time.
        // Reserve once with a lock-free compare-and-swap.
        var interval = kinds == ViewAnalysisKind.Field
            ? TimeSpan.FromMilliseconds(500)
            : TimeSpan.FromMilliseconds(220);

        long current;
        long snapshot;
        do
        {
            current = Stopwatch.GetTimestamp();
            snapshot = Interlocked.Read(ref _analysisLastComputedTimestamp);
            if (snapshot != 0 && Stopwatch.GetElapsedTime(snapshot, current) < interval)
            {
                return false;
            }
        } while (Interlocked.CompareExchange(
                     ref _analysisLastComputedTimestamp,
                     current,
                     snapshot) != snapshot);

        return true;
    }

    private void QueueLiveAnalysisFrame(
        byte[] source,
        int width,
        int height,
        long sourceGeneration = 0)
    {
        var currentSourceGeneration =
            Interlocked.Read(ref _analysisSourceGeneration);
        if (sourceGeneration != 0 &&
            sourceGeneration != currentSourceGeneration)
        {
            PerformanceProfiler.Increment(
                "analysis.stale_frames_rejected_before_copy");
            return;
        }
        // From here on, a frame without a generation is treated as belonging to the current
        // source.
        sourceGeneration = currentSourceGeneration;

        // Do not copy the frame or register a request merely to discard it
        // before the interval expires.
        ViewAnalysisKind kinds;
        lock (_cameraFrameLock) kinds = _analysisKind;
        // The interval is reserved before the copy, so a frame that would be throttled anyway
        // costs no allocation or copy.
        if (kinds == ViewAnalysisKind.None || !TryReserveAnalysisInterval(kinds))
        {
            return;
        }

        // The queued request is a complete copy of the frame; lock only to
        // splice it into the single-consumer mailbox.
        var byteCount = checked(width * height * 4);
        // A source buffer shorter than width × height × 4 is dropped rather than partly copied.
        if (byteCount <= 0 || source.Length < byteCount)
        {
            return;
        }
        var copyStarted = PerformanceProfiler.StartTimestamp();
        // The id is taken before the gate. Each queued frame therefore makes any older in-flight
        // live result stale in TryAnalyzeOriginalFrame, even if that result finishes later.
        var liveRequestId = Interlocked.Increment(ref _liveAnalysisRequestId);
        var startProcessor = false;
        var replacedPending = false;
        lock (_liveAnalysisFrameGate)
        {
            // Shutdown is checked under the same gate, so a callback delivered
            // while the window closes queues nothing.
            if (_windowLifetimeCancellation.IsCancellationRequested)
            {
                return;
            }

            // Prefer newest-wins overwrite, but retain the previous reusable
            // allocation when the request shape is unchanged; this removes
            // steady-state GC churn at the live camera frame rate.
            if (_pendingLiveAnalysisFrame is null ||
                _pendingLiveAnalysisFrame.Length != byteCount)
            {
                _pendingLiveAnalysisFrame = new byte[byteCount];
            }
            Buffer.BlockCopy(source, 0, _pendingLiveAnalysisFrame, 0, byteCount);
            _pendingLiveAnalysisWidth = width;
            _pendingLiveAnalysisHeight = height;
            _pendingLiveAnalysisSourceGeneration = sourceGeneration;
            _pendingLiveAnalysisRequestId = liveRequestId;

            // True when the previous frame was never consumed; it was overwritten above and is
            // counted as replaced.
            replacedPending = _liveAnalysisFramePending;
            _liveAnalysisFramePending = true;
            // The flag keeps a single consumer: a frame queued while the loop is running only
            // refreshes the mailbox and starts no second task.
            if (!_liveAnalysisWorkerActive)
            {
                _liveAnalysisWorkerActive = true;
                startProcessor = true;
            }
        }
        PerformanceProfiler.RecordDuration("analysis.queue_copy_ms", copyStarted);
        PerformanceProfiler.Increment("analysis.frames_queued");
        if (replacedPending)
        {
            PerformanceProfiler.Increment("analysis.pending_frames_replaced");
        }

        if (startProcessor)
        {
            // The task is not awaited. The worker clears _liveAnalysisWorkerActive itself when the
            // mailbox is empty.
            _ = Task.Run(ProcessLiveAnalysisLoopAsync);
        }
    }
}
