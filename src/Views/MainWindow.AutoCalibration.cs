/*
 * Calibration for the main window converts image pixels into millimetres and keeps the measurement
 * list in step with the current scale. AUTO CAL takes two presses: the first shows a guide box,
 * and the second freezes a snapshot and runs AutoCalibrationEngine.Scan off the UI thread. The
 * result is then shown in a review panel where the operator accepts, overrides with a glyph
 * candidate, or cancels. _autoCalibrationRequestId works as a generation counter, so that scans
 * finishing after a cancel or a newer request are discarded. Every path here that sets or clears
 * _millimetresPerPixel also increments _calibrationChangeRevisionV065 and rebuilds all
 * measurements, so their texts switch between px and mm together.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using PelveNex.Imaging;
using PelveNex.Models;

namespace PelveNex.Views;
public partial class MainWindow
{
    /// <summary>
    /// Returns the distance from point to the closest point of the segment by projecting onto the
    /// line and clamping the parameter to [0,1]. Example: segment (0,0)-(10,0) with point (5,3)
    /// gives t=0.5, projection (5,0) and distance 3; point (15,4) gives t=1.5, clamped to 1, so the
    /// distance is to (10,0), which is √41≈6.4.
    /// </summary>
    private static double DistanceToSegment(Point point, Point start, Point end)
    {
        double deltaX = end.X - start.X;
        double deltaY = end.Y - start.Y;
        double lengthSquared = deltaX * deltaX + deltaY * deltaY;
        // When both ends coincide, the projection below would divide by zero, so the distance to
        // the single point is used instead.
        if (lengthSquared <= double.Epsilon)
        {
            return Math.Sqrt(DistanceSquared(point, start));
        }

        double t = Math.Clamp(
            ((point.X - start.X) * deltaX + (point.Y - start.Y) * deltaY) / lengthSquared,
            0.0,
            1.0);
        var projection = new Point(start.X + t * deltaX, start.Y + t * deltaY);
        return Math.Sqrt(DistanceSquared(point, projection));
    }

    /// <summary>
    /// The first press only shows the guide. A second press while the guide is visible snapshots
    /// the frame, freezes the display if it was live, and awaits the scan. Guards run before any
    /// state changes, so a rejected press leaves the guide, the review and the calibration
    /// untouched.
    /// </summary>
    private async void OnAutoCalibrationClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // F-AF and AUTO EDOF replace _cameraBitmap while capturing and force every frame into the algorithm ROI.
        // A concurrent calibration request would therefore score artificial EDOF/F-AF pixels instead of the camera.
        if (_fullRangeAfInProgress || _fullRangeAfRoiSetup || _edfAutomaticCancellation is not null)
        {
            StatusMessageText.Text = "AUTO CAL is locked while F-AF or AUTO EDOF is active.";
            return;
        }
        // Scans are not queued, so a press during a scan is refused rather than starting a second
        // one.
        if (_autoCalibrationBusy)
        {
            StatusMessageText.Text = "AUTO CAL is already scanning.";
            return;
        }
        // A loaded video is rejected, while a loaded still, a frozen frame or a live camera frame
        // are all accepted.
        if (_loadedMediaActive && _loadedMediaIsVideo)
        {
            StatusMessageText.Text = "AUTO CAL requires LIVE, FRZ or a loaded still image.";
            return;
        }
        if (_cameraBitmap is null || _imageSourceWidth <= 0 || _imageSourceHeight <= 0)
        {
            StatusMessageText.Text = "Start LIVE or LOAD a still image before using AUTO CAL.";
            return;
        }

        // Both presses reset the viewport, drop any half-placed manual calibration points and
        // leave the active measuring tool.
        FitImageToViewport();
        _pendingMeasurementPoints[MeasurementTool.ManualCalibration].Clear();
        SetMeasurementTool(MeasurementTool.None);

        // Cancelling first closes any earlier review and invalidates any scan still running,
        // because it increments the request id.
        if (!_autoCalibrationGuideVisible)
        {
            CancelAutoCalibrationReview(resumeLive: true, updateStatus: false);
            _autoCalibrationGuideVisible = true;
            UpdateCalibrationControls();
            RedrawCalibrationOverlay();
            StatusMessageText.Text =
                "AUTO CAL GUIDE: keep one complete labelled marker inside the green box, then press AUTO CAL again.";
            return;
        }

        // From here the second press runs. The guide is hidden and the earlier results are cleared
        // before the snapshot, so a failure below leaves nothing stale on screen.
        _autoCalibrationGuideVisible = false;
        _autoCalibrationScan = null;
        ResetAutoCalibrationProposal();
        AutoCalibrationReviewPanel.IsVisible = false;
        AutoCalibrationLetterScroll.IsVisible = false;
        AutoCalibrationLetterButton.IsVisible = false;

        CapturePixelSnapshot snapshot;
        try
        {
            // If the snapshot throws, the guide is already hidden, so the next press starts again
            // with the guide.
            snapshot = TakePixelSnapshot();
        }
        catch (Exception exception)
        {
            StatusMessageText.Text = $"AUTO CAL: {exception.Message}";
            UpdateCalibrationControls();
            return;
        }

        // Detection must never follow marker or ROI drags that begin after the button is pressed.
        _autoCalibrationFrozeLive = !_isFrozen && IsAnyCameraRunning;
        // The freeze is recorded first. Cancel later resumes live only when this handler froze a
        // running camera, not when the operator had already pressed FRZ or a still is shown.
        if (!_isFrozen)
        {
            lock (_cameraFrameLock)
            {
                // The frozen buffer is a copy under the frame lock, so it stays separate from
                // snapshot.RawFrame, which the scan keeps reading.
                _frozenCameraFrame = (byte[])snapshot.RawFrame.Clone();
                _frozenProcessedCameraFrame = null;
                _frozenFrameWidth = snapshot.Width;
                _frozenFrameHeight = snapshot.Height;
                _isFrozen = true;
                _frozenCaptureStoppedLiveStream = false;
            }
            InvalidateAnalysisSource();
            RequestAnalysisRefresh(force: true);
            SetFreezeButtonState(true, false);
            SynchronizeInspectionWindow();
        }

        var sourceFrame = new BgraImageFrame(snapshot.RawFrame, snapshot.Width, snapshot.Height);
        _autoCalibrationSourceFrame = sourceFrame;
        // Each scan gets a new id. Any later cancel or scan increments the counter, so this
        // request can then tell that its result is stale.
        long requestId = System.Threading.Interlocked.Increment(ref _autoCalibrationRequestId);
        _autoCalibrationBusy = true;
        UpdateCalibrationControls();
        RedrawCalibrationOverlay();
        UpdateImageOverlayMenuStatus();
        StatusMessageText.Text = "AUTO CAL: scanning the circle, marker glyph and auxiliary code...";

        try
        {
            // The window-lifetime token can only stop the task before it starts, because Scan
            // itself receives no token; a scan already running finishes and is then checked
            // against the request id.
            var scan = await System.Threading.Tasks.Task.Run(
                () => AutoCalibrationEngine.Scan(sourceFrame),
                _windowLifetimeCancellation.Token);

            if (requestId != System.Threading.Volatile.Read(ref _autoCalibrationRequestId))
            {
                // The operator cancelled or started another scan; discard this late result.
                return;
            }

            _autoCalibrationScan = scan;
            ShowAutoCalibrationReview(scan);
            RedrawCalibrationOverlay();
        }
        catch (OperationCanceledException) when (_windowLifetimeCancellation.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            _autoCalibrationScan = null;
            ResetAutoCalibrationProposal();
            ShowAutoCalibrationFailure("AUTO CAL could not scan this frame.", exception.Message);
            RedrawCalibrationOverlay();
        }
        finally
        {
            // Busy is cleared only if this request is still the current one. A cancel has already
            // cleared it, and a newer scan started after that cancel must keep its own busy flag.
            if (requestId == System.Threading.Volatile.Read(ref _autoCalibrationRequestId))
            {
                _autoCalibrationBusy = false;
                UpdateCalibrationControls();
            }
        }
    }

    /// <summary>
    /// Turns a scan result into a proposal and fills the review panel. There are three failure
    /// gates: no circle, no confident marker or diameter (which points to manual letter selection),
    /// and a missing frozen source. Otherwise it converts the circle diameter into measurement
    /// coordinates and stores the proposal.
    /// </summary>
    private void ShowAutoCalibrationReview(AutoCalibrationEngine.ScanResult scan)
    {
        var circle = scan.SelectedCircle;
        if (circle is null)
        {
            ShowAutoCalibrationFailure(
                "No usable circular marker was found.",
                "Move one complete black calibration circle inside the green box, focus clearly, then try again.");
            return;
        }

        string? detectedMarker = scan.DetectedMarker;
        if (detectedMarker is null || scan.ReferenceDiameterMm is not { } referenceDiameterMm)
        {
            const string title = "The marker letter was not recognised confidently.";
            ShowAutoCalibrationFailure(
                title,
                $"Circle Ø {circle.Radius * 2.0:0.0} px was found. " +
                $"Glyph: {scan.Glyph?.Summary ?? "not available"}. " +
                $"Code: {scan.Code?.Summary ?? "not available"}. " +
                "If this is a complete circle on the 20-circle pattern, press A-Z to select its printed letter, then ACCEPT. CANCEL keeps the previous calibration.");
            return;
        }

        var sourceFrame = _autoCalibrationSourceFrame;
        if (sourceFrame is null)
        {
            ShowAutoCalibrationFailure(
                "The frozen calibration source is unavailable.",
                "Cancel and run AUTO CAL again.");
            return;
        }

        // Detection uses image pixels. The accepted calibration deliberately uses live
        // preview pixels instead, because millimetres are later measured on that preview.
        var (viewWidth, viewHeight) = GetMeasurementCoordinateSize();
        // If the measurement coordinate size is not available, the source frame size is used, so
        // both scales become 1 and the diameter stays in image pixels.
        if (viewWidth <= 0 || viewHeight <= 0)
        {
            viewWidth = sourceFrame.Width;
            viewHeight = sourceFrame.Height;
        }

        // The image-to-view ratio is averaged over both axes. Example: a source of 2000×1500 shown
        // at 1000×750 gives scales of 0.5, so a circle of radius 100 image px (diameter 200)
        // becomes 100 coordinate px.
        double scaleX = viewWidth / sourceFrame.Width;
        double scaleY = viewHeight / sourceFrame.Height;
        double coordinateDiameter = circle.Radius * 2.0 * ((scaleX + scaleY) * 0.5);
        // NaN, infinity and diameters of 1 px or less are rejected, so the later mm/px division
        // stays finite and positive.
        if (!double.IsFinite(coordinateDiameter) || coordinateDiameter <= 1.0)
        {
            ShowAutoCalibrationFailure(
                "The detected circle diameter is invalid.",
                "Cancel and run AUTO CAL again.");
            return;
        }

        // The proposal always uses scan.DetectedMarker. The decision only sets the label (RING
        // CODE when a code candidate exists, otherwise LEGACY GLYPH) and whether the candidates
        // disagree.
        var decision = AutoCalibrationEngine.ResolveMarkerDecision(scan.Code, scan.Glyph);
        string? codeCandidate = decision.CodeCandidate;
        string? glyphCandidate = decision.GlyphCandidate;
        bool candidatesDisagree = decision.CandidatesDisagree;
        string recommendationSource = codeCandidate is not null
            ? "RING CODE"
            : "LEGACY GLYPH";
        SetAutoCalibrationProposal(
            detectedMarker,
            referenceDiameterMm,
            coordinateDiameter,
            recommendationSource);
        // The alternative glyph choice is offered only when code and glyph disagree and the glyph
        // letter has a known diameter. Otherwise its fields stay null and its button stays hidden.
        _autoCalibrationGlyphCandidateMarker = null;
        _autoCalibrationGlyphCandidateReferenceDiameterMm = null;
        if (candidatesDisagree &&
            glyphCandidate is not null &&
            AutoCalibrationEngine.MarkerDiametersMm.TryGetValue(glyphCandidate, out double glyphReferenceDiameterMm))
        {
            _autoCalibrationGlyphCandidateMarker = glyphCandidate;
            _autoCalibrationGlyphCandidateReferenceDiameterMm = glyphReferenceDiameterMm;
        }

        // This check only adds a warning and changes the accept label; it never blocks acceptance.
        bool fullyInsideSafeArea = IsAutoCalibrationCircleInsideSafeBox(circle, scan);
        AutoCalibrationReviewResultText.Foreground = Brush.Parse("#236A32");
        AutoCalibrationReviewResultText.Text = candidatesDisagree
            ? $"Candidates: code {codeCandidate} · glyph {glyphCandidate}"
            : $"Detected marker: {detectedMarker}";
        AutoCalibrationReviewDetailText.Text =
            $"Recommended: {detectedMarker} from {recommendationSource}\n" +
            $"Reference diameter: {referenceDiameterMm:0.######} mm\n" +
            $"Detected circle: {circle.Radius * 2.0:0.0} image px\n" +
            $"Proposed scale: {_proposedMillimetresPerPixel:0.########} mm/px\n" +
            $"Glyph: {scan.Glyph?.Summary ?? "not available"}\n" +
            $"Code: {scan.Code?.Summary ?? "not available"}";

        // Warnings are joined one per line, and the warning text stays hidden when there are none.
        var warnings = new List<string>();
        if (candidatesDisagree)
        {
            warnings.Add(
                $"The ring code indicates {codeCandidate}, while the visible glyph resembles {glyphCandidate}. " +
                "Use the ring-code recommendation or choose the glyph as a manual override.");
        }
        if (!fullyInsideSafeArea)
        {
            warnings.Add("The orange circle is not fully inside the green safe box; its edge may be clipped or distorted.");
        }
        AutoCalibrationReviewWarningText.IsVisible = warnings.Count > 0;
        AutoCalibrationReviewWarningText.Text = string.Join("\n", warnings);

        // The accept label tells apart three cases: disagreeing candidates (using the code), a
        // clean detection, and a circle outside the safe box ("ANYWAY").
        AutoCalibrationAcceptButton.Content = candidatesDisagree
            ? $"USE {detectedMarker} · CODE"
            : (fullyInsideSafeArea ? $"ACCEPT {detectedMarker}" : $"ACCEPT {detectedMarker} ANYWAY");
        AutoCalibrationAcceptButton.MinWidth = candidatesDisagree ? 148 : 132;
        AutoCalibrationAcceptButton.IsEnabled = true;
        AutoCalibrationGlyphCandidateButton.IsVisible = _autoCalibrationGlyphCandidateMarker is not null;
        AutoCalibrationGlyphCandidateButton.Content = _autoCalibrationGlyphCandidateMarker is not null
            ? $"USE {_autoCalibrationGlyphCandidateMarker} · GLYPH"
            : "USE GLYPH";

        AutoCalibrationReviewPanel.IsVisible = true;
        UpdateManualLetterControlsV065();
        StatusMessageText.Text = candidatesDisagree
            ? $"AUTO CAL needs operator confirmation: choose code {codeCandidate}, glyph {glyphCandidate}, or CANCEL."
            : "AUTO CAL ready: check the orange circle and proposed scale, then ACCEPT or CANCEL.";
    }

    /// <summary>
    /// Clears any proposal and disables ACCEPT, so the review panel shows only the message. The
    /// stored calibration is not touched.
    /// </summary>
    private void ShowAutoCalibrationFailure(string title, string detail)
    {
        ResetAutoCalibrationProposal();
        AutoCalibrationReviewResultText.Text = title;
        AutoCalibrationReviewResultText.Foreground = Brush.Parse("#A33A28");
        AutoCalibrationReviewDetailText.Text = detail;
        AutoCalibrationReviewWarningText.IsVisible = false;
        AutoCalibrationAcceptButton.Content = "ACCEPT";
        AutoCalibrationAcceptButton.IsEnabled = false;
        AutoCalibrationGlyphCandidateButton.IsVisible = false;
        AutoCalibrationReviewPanel.IsVisible = true;
        UpdateManualLetterControlsV065();
        StatusMessageText.Text = "AUTO CAL was not applied; review the message and cancel.";
    }

    private void OnAutoCalibrationAcceptClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // All three proposal fields must be set. After a failure or a cancel,
        // ResetAutoCalibrationProposal has nulled them, so accepting does nothing but report.
        if (_autoCalibrationProposedMarker is not { } marker ||
            _autoCalibrationProposedReferenceDiameterMm is not { } referenceDiameterMm ||
            _autoCalibrationProposedSource is not { } source)
        {
            StatusMessageText.Text = "AUTO CAL: no valid result is available to accept.";
            return;
        }

        ApplyAutoCalibrationChoice(marker, referenceDiameterMm, source);
    }

    private void OnAutoCalibrationGlyphCandidateClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The glyph override reuses the proposal's coordinate diameter and only swaps in the glyph
        // letter and its reference diameter.
        if (_autoCalibrationGlyphCandidateMarker is not { } marker ||
            _autoCalibrationGlyphCandidateReferenceDiameterMm is not { } referenceDiameterMm)
        {
            StatusMessageText.Text = "AUTO CAL: no glyph candidate is available to accept.";
            return;
        }

        ApplyAutoCalibrationChoice(
            marker,
            referenceDiameterMm,
            "GLYPH OVERRIDE");
    }

    /// <summary>
    /// Commits a chosen marker as the calibration using the coordinate diameter stored by
    /// SetAutoCalibrationProposal. A choice labelled MANUAL LETTER must also have a frozen source,
    /// be allowed by CalibrationPolicyV065, and match the table diameter exactly; otherwise it
    /// returns without any message.
    /// </summary>
    private void ApplyAutoCalibrationChoice(string marker, double referenceDiameter, string source)
    {
        if (source == "MANUAL LETTER" &&
            (_autoCalibrationSourceFrame is null ||
             !CalibrationPolicyV065.CanSelectLetter(_autoCalibrationScan) ||
             !AutoCalibrationEngine.MarkerDiametersMm.TryGetValue(marker, out double expectedDiameter) ||
             expectedDiameter != referenceDiameter))
        {
            return;
        }

        // Both the stored diameter and the reference diameter are checked again here, because this
        // method reads state that cancel or reset may have nulled.
        if (_autoCalibrationCoordinateDiameter is not { } diameter ||
            !double.IsFinite(diameter) ||
            diameter <= 1.0 ||
            !double.IsFinite(referenceDiameter) ||
            referenceDiameter <= 0.0)
        {
            StatusMessageText.Text = "AUTO CAL: the selected candidate has no valid scale.";
            return;
        }

        // Example: a 5 mm reference circle measuring 100 coordinate px gives 0.05 mm/px.
        double newValue = referenceDiameter / diameter;
        if (!double.IsFinite(newValue) || newValue <= 0.0)
        {
            StatusMessageText.Text = "AUTO CAL: the selected candidate produced an invalid scale.";
            return;
        }

        // The revision is incremented before the new scale is stored, so any check keyed on the
        // revision sees the change together with the new values.
        _calibrationChangeRevisionV065++;
        _millimetresPerPixel = newValue;
        _calibrationMarker = marker;
        _calibrationReferenceDiameterMm = referenceDiameter;
        _calibrationDecisionSource = source;
        _calibrationOverlayMode = CalibrationOverlayMode.All;
        // The review is closed only after the proposal fields have been read, because cancelling
        // nulls them. It also resumes live when AUTO CAL had frozen it.
        CancelAutoCalibrationReview(resumeLive: true, updateStatus: false);
        RecalculateMeasurementResults();
        UpdateCalibrationControls();
        RedrawCalibrationOverlay();
        UpdateMeasurementStatus();
        SynchronizeInspectionWindow();
        StatusMessageText.Text =
            $"AUTO CAL accepted: marker {marker} via {source} · Ø {referenceDiameter:0.######} mm = {newValue:0.########} mm/px. " +
            "Overlay ALL enabled for verification.";
    }

    /// <summary>
    /// Stores the proposal without validating it. Callers must pass a coordinateDiameter already
    /// checked to be finite and above 1, or the proposed scale becomes invalid.
    /// </summary>
    private void SetAutoCalibrationProposal(string marker, double referenceDiameter, double coordinateDiameter, string source)
    {
        _autoCalibrationCoordinateDiameter = coordinateDiameter;
        _autoCalibrationProposedMarker = marker;
        _autoCalibrationProposedReferenceDiameterMm = referenceDiameter;
        _autoCalibrationProposedSource = source;
        _proposedMillimetresPerPixel = referenceDiameter / coordinateDiameter;
    }

    /// <summary>
    /// This also clears the glyph candidate, so the glyph override button has nothing to apply
    /// after a reset.
    /// </summary>
    private void ResetAutoCalibrationProposal()
    {
        _proposedMillimetresPerPixel = null;
        _autoCalibrationCoordinateDiameter = null;
        _autoCalibrationProposedMarker = null;
        _autoCalibrationProposedReferenceDiameterMm = null;
        _autoCalibrationProposedSource = null;
        _autoCalibrationGlyphCandidateMarker = null;
        _autoCalibrationGlyphCandidateReferenceDiameterMm = null;
    }

    private void OnAutoCalibrationCancelClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        CancelAutoCalibrationReview(resumeLive: true, updateStatus: true);
    }

    /// <summary>
    /// A full reset returns measurements to pixels and turns the overlay off. By contrast,
    /// InvalidateCalibration keeps a scale view.
    /// </summary>
    private void OnResetCalibrationClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        CancelAutoCalibrationReview(resumeLive: true, updateStatus: false);
        _pendingMeasurementPoints[MeasurementTool.ManualCalibration].Clear();
        SetMeasurementTool(MeasurementTool.None);
        _calibrationChangeRevisionV065++;
        _millimetresPerPixel = null;
        _calibrationMarker = null;
        _calibrationReferenceDiameterMm = null;
        _calibrationDecisionSource = null;
        _calibrationOverlayMode = CalibrationOverlayMode.Off;
        RecalculateMeasurementResults();
        UpdateCalibrationControls();
        RedrawCalibrationOverlay();
        UpdateMeasurementStatus();
        SynchronizeInspectionWindow();
        StatusMessageText.Text = "Calibration reset; measurements use pixels until AUTO or MAN CAL is accepted again.";
    }

    /// <summary>
    /// A pixelLength of zero gives infinity (or NaN when both inputs are zero), which the finite
    /// check rejects. A negative length or distance is rejected by the sign check.
    /// </summary>
    private void ApplyManualCalibration(double pixelLength, double actualMillimetres)
    {
        double newValue = actualMillimetres / pixelLength;
        if (!double.IsFinite(newValue) || newValue <= 0)
        {
            StatusMessageText.Text = "MAN CAL failed because the calculated scale is invalid.";
            return;
        }

        _calibrationChangeRevisionV065++;
        _millimetresPerPixel = newValue;
        _calibrationMarker = "MAN";
        _calibrationReferenceDiameterMm = null;
        _calibrationDecisionSource = "MANUAL";
        _calibrationOverlayMode = CalibrationOverlayMode.All;
        RecalculateMeasurementResults();
        UpdateCalibrationControls();
        RedrawCalibrationOverlay();
        UpdateMeasurementStatus();
        SynchronizeInspectionWindow();
        StatusMessageText.Text =
            $"MAN CAL accepted: {actualMillimetres:0.######} mm / {pixelLength:0.###} px = {newValue:0.########} mm/px. " +
            "Overlay ALL enabled for verification.";
    }

    private void OnOverlayClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Each press moves one step through Off, Center, Scale, Grid, All and back to Off. Any
        // other value falls back to Off.
        _calibrationOverlayMode = _calibrationOverlayMode switch
        {
            CalibrationOverlayMode.Off => CalibrationOverlayMode.Center,
            CalibrationOverlayMode.Center => CalibrationOverlayMode.Scale,
            CalibrationOverlayMode.Scale => CalibrationOverlayMode.Grid,
            CalibrationOverlayMode.Grid => CalibrationOverlayMode.All,
            _ => CalibrationOverlayMode.Off
        };

        UpdateCalibrationControls();
        RedrawCalibrationOverlay();
        // Without calibration, the Scale, Grid and All modes are still selected, but the message
        // notes that only the centre mark can be drawn.
        StatusMessageText.Text = _calibrationOverlayMode == CalibrationOverlayMode.Off
            ? "Overlay OFF."
            : $"Overlay {_calibrationOverlayMode.ToString().ToUpperInvariant()}" +
              (_millimetresPerPixel is null &&
               (_calibrationOverlayMode == CalibrationOverlayMode.Scale ||
                _calibrationOverlayMode == CalibrationOverlayMode.All ||
                _calibrationOverlayMode == CalibrationOverlayMode.Grid)
                ? ": CENTER is available; scale and grid require calibration."
                : ".");
    }

    /// <summary>
    /// Ends any AUTO CAL stage (guide, scan or review). Incrementing the request id makes an
    /// in-flight scan drop its result, and clearing busy re-enables the buttons at once. The stored
    /// calibration is never changed here.
    /// </summary>
    private void CancelAutoCalibrationReview(bool resumeLive = false, bool updateStatus = false)
    {
        System.Threading.Interlocked.Increment(ref _autoCalibrationRequestId);
        _autoCalibrationBusy = false;
        _autoCalibrationGuideVisible = false;
        _autoCalibrationScan = null;
        _autoCalibrationSourceFrame = null;
        ResetAutoCalibrationProposal();

        AutoCalibrationReviewPanel.IsVisible = false;
        AutoCalibrationLetterScroll.IsVisible = false;
        AutoCalibrationLetterButton.IsVisible = false;
        AutoCalibrationGlyphCandidateButton.IsVisible = false;
        AutoCalibrationReviewResultText.Foreground = Brush.Parse("#236A32");

        // The flag is cleared even when no resume is requested, so a later cancel cannot resume a
        // freeze that belongs to an earlier request.
        bool shouldResume = resumeLive && _autoCalibrationFrozeLive;
        _autoCalibrationFrozeLive = false;
        if (shouldResume)
        {
            ResumeLiveDisplayState();
        }

        UpdateCalibrationControls();
        RedrawCalibrationOverlay();
        if (updateStatus)
        {
            StatusMessageText.Text = "AUTO CAL cancelled; the previous calibration was not changed.";
        }
    }

    /// <summary>
    /// Clears the calibration after a change that makes the scale wrong. The manual tool is left
    /// only if it is active. The overlay is kept in Scale or All and otherwise set to Scale.
    /// </summary>
    private void InvalidateCalibration(string reason)
    {
        CancelAutoCalibrationReview(resumeLive: true, updateStatus: false);
        _pendingMeasurementPoints[MeasurementTool.ManualCalibration].Clear();
        if (_activeMeasurementTool == MeasurementTool.ManualCalibration)
        {
            SetMeasurementTool(MeasurementTool.None);
        }

        _calibrationChangeRevisionV065++;
        _millimetresPerPixel = null;
        _calibrationMarker = null;
        _calibrationReferenceDiameterMm = null;
        _calibrationDecisionSource = null;
        _calibrationOverlayMode = _calibrationOverlayMode is CalibrationOverlayMode.Scale or CalibrationOverlayMode.All
            ? _calibrationOverlayMode
            : CalibrationOverlayMode.Scale;
        RecalculateMeasurementResults();
        UpdateCalibrationControls();
        RedrawCalibrationOverlay();
        UpdateMeasurementStatus();
        SynchronizeInspectionWindow();
        StatusMessageText.Text =
            "Calibration invalidated by " + reason + "; run AUTO or MAN CAL again.";
    }

    /// <summary>
    /// Like InvalidateCalibration, this clears the calibration, but it sets the overlay to Off. It
    /// writes no status message, does not update the measurement status or the inspection window,
    /// and by default does not resume live.
    /// </summary>
    private void ResetCalibrationForSourceChange(bool resumeLive = false)
    {
        CancelAutoCalibrationReview(resumeLive, updateStatus: false);
        _pendingMeasurementPoints[MeasurementTool.ManualCalibration].Clear();
        if (_activeMeasurementTool == MeasurementTool.ManualCalibration)
        {
            SetMeasurementTool(MeasurementTool.None);
        }

        _calibrationChangeRevisionV065++;
        _millimetresPerPixel = null;
        _calibrationMarker = null;
        _calibrationReferenceDiameterMm = null;
        _calibrationDecisionSource = null;
        _calibrationOverlayMode = CalibrationOverlayMode.Off;
        RecalculateMeasurementResults();
        UpdateCalibrationControls();
        RedrawCalibrationOverlay();
    }

    /// <summary>
    /// Each item is rebuilt in place from its tool and points, so its text is formatted again with
    /// the current scale; the list order and count stay the same.
    /// </summary>
    private void RecalculateMeasurementResults()
    {
        for (int index = 0; index < _measurements.Count; index++)
        {
            MeasurementItem measurement = _measurements[index];
            _measurements[index] = CreateMeasurementItem(measurement.Tool, measurement.Points);
        }

        RedrawMeasurements(true);
    }

    /// <summary>
    /// Falls back to pixels when there is no usable scale. Example at 0.05 mm/px: 30 px gives 1.5
    /// mm, while 10 px gives 0.5 mm and is shown as 500 µm. The magnitude test uses the absolute
    /// value, so negative lengths choose the unit the same way.
    /// </summary>
    private string FormatMeasuredLength(double pixels)
    {
        if (_millimetresPerPixel is not { } mmPerPixel ||
            !double.IsFinite(mmPerPixel) ||
            mmPerPixel <= 0.0)
        {
            return $"{pixels:0.00} px";
        }

        double millimetres = pixels * mmPerPixel;
        return Math.Abs(millimetres) >= 1.0
            ? $"{millimetres:0.######} mm"
            : $"{millimetres * 1000.0:0.###} µm";
    }

    /// <summary>
    /// Coordinates are scaled from the image origin, with no offset, so 200 px at 0.05 mm/px reads
    /// as 10 mm.
    /// </summary>
    private string FormatMeasuredPoint(double x, double y)
    {
        if (_millimetresPerPixel is not { } mmPerPixel ||
            !double.IsFinite(mmPerPixel) ||
            mmPerPixel <= 0.0)
        {
            return $"X {x:0.0}, Y {y:0.0} px";
        }

        return $"X {x * mmPerPixel:0.######} mm, " +
               $"Y {y * mmPerPixel:0.######} mm";
    }

    private string GetMeasurementUnitSummary()
    {
        return _millimetresPerPixel is not null
            ? "mm / µm (Calibrated)"
            : "px (Need Calibration)";
    }

    /// <summary>
    /// Returns early when any of the three named controls is null. AUTO CAL stays disabled while
    /// F-AF or AUTO EDOF owns the frame buffer, and MAN CAL stays disabled while the guide or the
    /// review is open. RESET is enabled whenever there is a calibration or an open AUTO CAL stage
    /// to clear.
    /// </summary>
    private void UpdateCalibrationControls()
    {
        if (TopAutoCalibrationButton is null ||
            TopOverlayButton is null ||
            CalibrationStatusText is null)
        {
            return;
        }

        bool canCalibrate = _cameraBitmap is not null &&
                            _imageSourceWidth > 0 &&
                            _imageSourceHeight > 0;
        bool afControlsOwnBuffer = _fullRangeAfInProgress ||
                                   _fullRangeAfRoiSetup ||
                                   _edfAutomaticCancellation is not null;
        TopAutoCalibrationButton.IsEnabled = canCalibrate &&
                                             !_autoCalibrationBusy &&
                                             !afControlsOwnBuffer;
        MeasurementAutoCalibrationButton.IsEnabled = canCalibrate &&
                                                     !_autoCalibrationBusy &&
                                                     !afControlsOwnBuffer;
        ManualCalibrationButton.IsEnabled = canCalibrate &&
                                            !_autoCalibrationBusy &&
                                            !_autoCalibrationGuideVisible &&
                                            !AutoCalibrationReviewPanel.IsVisible;
        ResetCalibrationButton.IsEnabled = _millimetresPerPixel is not null ||
                                           _autoCalibrationGuideVisible ||
                                           AutoCalibrationReviewPanel.IsVisible;
        TopOverlayButton.IsEnabled = canCalibrate;

        bool reviewOpen = _autoCalibrationGuideVisible ||
                          _autoCalibrationBusy ||
                          AutoCalibrationReviewPanel.IsVisible;
        TopAutoCalibrationButton.Background = Brush.Parse(reviewOpen ? "#84C779" : "#D8EFCF");
        TopOverlayButton.Background = Brush.Parse(
            _calibrationOverlayMode == CalibrationOverlayMode.Off ? "#D9EAF7" : "#80BDE3");

        CalibrationStatusText.Text = _millimetresPerPixel is { } scale
            ? $"CALIBRATED · {_calibrationMarker ?? "?"} · {_calibrationDecisionSource ?? "UNKNOWN SOURCE"} · " +
              $"{scale:0.########} mm/px · Overlay {_calibrationOverlayMode.ToString().ToUpperInvariant()}"
            : "NEED CALIBRATION";
        CalibrationStatusText.Foreground = Brush.Parse(
            _millimetresPerPixel is null ? "#A45A00" : "#236A32");
        UpdateImageOverlayMenuStatus();
    }

    /// <summary>
    /// The safe margin is 10% of the shorter image side on every edge. Example: for 1000×800 the
    /// margin is 80, and a circle at (500,400) with radius 300 has edges at 200, 100, 800 and 700,
    /// all within 80…920 and 80…720, so it counts as inside.
    /// </summary>
    private bool IsAutoCalibrationCircleInsideSafeBox(
        AutoCalibrationEngine.CircleCandidate circle,
        AutoCalibrationEngine.ScanResult scan)
    {
        double safeMargin = Math.Min(scan.ImageWidth, scan.ImageHeight) * 0.10;
        return circle.CenterX - circle.Radius >= safeMargin &&
               circle.CenterY - circle.Radius >= safeMargin &&
               circle.CenterX + circle.Radius <= scan.ImageWidth - safeMargin &&
               circle.CenterY + circle.Radius <= scan.ImageHeight - safeMargin;
    }

    /// <summary>
    /// Children are cleared and then redrawn with the permanent layer first and the AUTO CAL layer
    /// second, so the transient marks are added on top.
    /// </summary>
    private void RedrawCalibrationOverlay()
    {
        if (CalibrationOverlay is null)
        {
            return;
        }

        CalibrationOverlay.Children.Clear();
        DrawPermanentCalibrationOverlay();
        DrawAutoCalibrationTransientOverlay();
    }
}
