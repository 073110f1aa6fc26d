/*
 * Drives the AIP and MULTI workspace panels of the main window: a feature button picks a page, and
 * a shared row of numbered option buttons is sent by position to the handler for that page. AIP
 * holds live stabilization and temporal denoise settings, plus a three-slot HDR bracket of pixel
 * snapshots that is fused on a background task. MULTI hands COMPARE to its own handler and runs
 * EDOF focus stacking. EDOF frames are added by hand, or captured by stepping the serial focus
 * controller between two stored endpoints. Fused HDR and EDOF results go to a shared static-fusion
 * display, where side A shows a source frame and side B the result. The _hdrProcessing and
 * _edfProcessing flags and the automatic-run cancellation source decide which actions may start,
 * and handlers finish by relabelling buttons through UpdateAipControls or UpdateEdfControls.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PelveNex.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each access builds a fresh list. Its order defines the option numbers: a button's position
    /// plus one is the option passed to the page handlers, so reordering it renumbers every option.
    /// </summary>
    private IReadOnlyList<Button> AipOptionButtons =>
        [AipOption1Button, AipOption2Button, AipOption3Button, AipOption4Button,
         AipOption5Button, AipOption6Button, AipOption7Button, AipOption8Button];

    /// <summary>
    /// Seventeen buttons, enough for the seventeen COMPARE labels. EDOF uses only the first
    /// thirteen.
    /// </summary>
    private IReadOnlyList<Button> MultiOptionButtons =>
        [MultiOption1Button, MultiOption2Button, MultiOption3Button, MultiOption4Button,
         MultiOption5Button, MultiOption6Button, MultiOption7Button, MultiOption8Button,
         MultiOption9Button, MultiOption10Button, MultiOption11Button, MultiOption12Button,
         MultiOption13Button, MultiOption14Button, MultiOption15Button, MultiOption16Button,
         MultiOption17Button];

    /// <summary>
    /// True while either live per-frame effect is on. HDR does not count, because it is a one-off
    /// static fusion rather than a live effect.
    /// </summary>
    private bool IsLiveAipProcessingActive => _denoiseActive || _stabilizationActive;

    /// <summary>
    /// Only hides the panels. Live effects, HDR frames and any fused result stay as they are.
    /// </summary>
    private void OnAipLeaveClick(object? sender, RoutedEventArgs e)
    {
        CloseAllWorkspacePanels();
        StatusMessageText.Text = "AIP controls closed; active STABILIZE, DENOISE or HDR result preserved.";
    }

    /// <summary>
    /// Teardown order: live effects are stopped first, then the HDR result is cleared with the
    /// original redrawn, and only then is the bracket dropped.
    /// </summary>
    private void OnAipCloseClick(object? sender, RoutedEventArgs e)
    {
        StopLiveAipEffects();
        ClearStaticFusion(StaticFusionKind.Hdr, renderOriginal: true);
        ClearHdrFrames();
        CloseAllWorkspacePanels();
        StatusMessageText.Text = "AIP processing closed and cleared.";
    }

    private void OnMultiLeaveClick(object? sender, RoutedEventArgs e)
    {
        CloseAllWorkspacePanels();
        StatusMessageText.Text = "MULTI controls closed; COMPARE and EDOF state preserved.";
    }

    /// <summary>
    /// The automatic EDOF run is cancelled and the controller stopped before COMPARE and EDOF state
    /// is cleared, so a running loop does not keep filling a stack that is being wiped.
    /// </summary>
    private async void OnMultiCloseClick(object? sender, RoutedEventArgs e)
    {
        await StopAutomaticEdfAsync(showStatus: false);
        ClearCompareState(render: true);
        ClearEdfState(renderOriginal: true);
        CloseAllWorkspacePanels();
        StatusMessageText.Text = "MULTI closed; COMPARE and EDOF state cleared.";
    }

    private void OnAipStabilizeClick(object? sender, RoutedEventArgs e)
    {
        _aipFeaturePage = AipFeaturePage.Stabilize;
        ShowAipFeature("STABILIZE", AipStabilizeButton);
    }

    private void OnAipDenoiseClick(object? sender, RoutedEventArgs e)
    {
        _aipFeaturePage = AipFeaturePage.Denoise;
        ShowAipFeature("DENOISE", AipDenoiseButton);
    }

    private void OnAipHdrClick(object? sender, RoutedEventArgs e)
    {
        _aipFeaturePage = AipFeaturePage.Hdr;
        ShowAipFeature("HDR", AipHdrButton);
    }

    /// <summary>
    /// The final UpdateAipControls relabels the option buttons from _aipFeaturePage, so every
    /// caller sets that field before calling here.
    /// </summary>
    private void ShowAipFeature(string title, Button selectedButton)
    {
        AipHomePanel.IsVisible = false;
        AipFeaturePanel.IsVisible = true;
        AipFeatureTitleText.Text = title;
        SetToolButtonState(AipStabilizeButton, selectedButton == AipStabilizeButton);
        SetToolButtonState(AipDenoiseButton, selectedButton == AipDenoiseButton);
        SetToolButtonState(AipHdrButton, selectedButton == AipHdrButton);
        UpdateAipControls();
        StatusMessageText.Text = "AIP > " + title;
    }

    private void OnAipFeatureBackClick(object? sender, RoutedEventArgs e)
    {
        ResetAipWorkspaceToHome();
        StatusMessageText.Text = "AIP: STABILIZE, DENOISE and HDR";
    }

    /// <summary>
    /// Returns to the home panel without stopping any effect and without clearing the HDR bracket.
    /// </summary>
    private void ResetAipWorkspaceToHome()
    {
        _aipFeaturePage = AipFeaturePage.None;
        AipHomePanel.IsVisible = true;
        AipFeaturePanel.IsVisible = false;
        UpdateAipHomeStatus();
    }

    /// <summary>
    /// The option number comes from the button's position in AipOptionButtons. When no feature page
    /// is open, nothing is dispatched, but the labels are still refreshed afterwards.
    /// </summary>
    private async void OnAipOptionClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        int option = IndexOfReference(AipOptionButtons, button) + 1;
        switch (_aipFeaturePage)
        {
            case AipFeaturePage.Stabilize: HandleStabilizeOption(option); break;
            case AipFeaturePage.Denoise: HandleDenoiseOption(option); break;
            case AipFeaturePage.Hdr: await HandleHdrOptionAsync(option); break;
        }
        UpdateAipControls();
    }

    /// <summary>
    /// Option 1 switches stabilization on or off, options 2–4 load whole presets, options 5–7 step
    /// a single setting through the listed values, and option 8 resets the tracker.
    /// </summary>
    private void HandleStabilizeOption(int option)
    {
        switch (option)
        {
            case 1:
                // The tracker is reset on both on and off, so turning stabilization back on starts
                // from a new motion reference rather than a stale one.
                _stabilizationActive = !_stabilizationActive;
                _stabilization.Reset();
                break;
            case 2:
                SetStabilizationPreset(Services.StabilizationPreset.Soft);
                break;
            case 3:
                SetStabilizationPreset(Services.StabilizationPreset.Standard);
                break;
            case 4:
                SetStabilizationPreset(Services.StabilizationPreset.Strong);
                break;
            case 5:
                // The with expression copies the settings with one value changed. After such a
                // step the settings no longer equal any preset, so UpdateAipControls stops
                // highlighting SOFT, STD and STRONG.
                _stabilizationSettings = _stabilizationSettings with
                {
                    CorrectionGain = NextValue(_stabilizationSettings.CorrectionGain,
                        [0.7, 1.0, 1.25, 1.5, 1.7, 2.0])
                };
                _stabilization.UpdateSettings(_stabilizationSettings);
                break;
            case 6:
                _stabilizationSettings = _stabilizationSettings with
                {
                    SearchRange = NextValue(_stabilizationSettings.SearchRange, [3, 5, 7, 8, 9])
                };
                _stabilization.UpdateSettings(_stabilizationSettings);
                break;
            case 7:
                _stabilizationSettings = _stabilizationSettings with
                {
                    Response = NextValue(_stabilizationSettings.Response,
                        [0.22, 0.34, 0.44, 0.58, 0.70])
                };
                _stabilization.UpdateSettings(_stabilizationSettings);
                break;
            case 8:
                _stabilization.Reset();
                break;
        }
        InvalidateAipDisplay();
        AipFeatureStatusText.Text = _stabilizationActive
            ? "STABILIZE ON · establishing or updating the motion reference"
            : "STABILIZE OFF";
    }

    private void SetStabilizationPreset(Services.StabilizationPreset preset)
    {
        _stabilizationSettings = Services.StabilizationSettings.For(preset);
        _stabilization.UpdateSettings(_stabilizationSettings);
    }

    /// <summary>
    /// Same layout as stabilization. Option 7 differs: it only swaps which side is displayed and
    /// leaves the denoise processing untouched.
    /// </summary>
    private void HandleDenoiseOption(int option)
    {
        switch (option)
        {
            case 1:
                // Resetting on every toggle means the temporal history is rebuilt from fresh
                // frames instead of blending in frames from before the switch.
                _denoiseActive = !_denoiseActive;
                _temporalDenoise.Reset();
                break;
            case 2:
                SetDenoiseStrength(Services.DenoiseStrength.Light);
                break;
            case 3:
                SetDenoiseStrength(Services.DenoiseStrength.Standard);
                break;
            case 4:
                SetDenoiseStrength(Services.DenoiseStrength.Strong);
                break;
            case 5:
                _denoiseSettings = _denoiseSettings with
                {
                    HistoryFrames = NextValue(_denoiseSettings.HistoryFrames, [2, 4, 8])
                };
                _temporalDenoise.UpdateSettings(_denoiseSettings);
                break;
            case 6:
                _denoiseSettings = _denoiseSettings with
                {
                    MotionGuardEnabled = !_denoiseSettings.MotionGuardEnabled
                };
                _temporalDenoise.UpdateSettings(_denoiseSettings);
                break;
            case 7:
                _showDenoiseOriginal = !_showDenoiseOriginal;
                break;
            case 8:
                _temporalDenoise.Reset();
                break;
        }
        InvalidateAipDisplay();
        AipFeatureStatusText.Text = _denoiseActive
            ? "DENOISE ON · temporal history with motion protection"
            : "DENOISE OFF";
    }

    /// <summary>
    /// A strength change keeps the current history length and motion-guard choice. For example,
    /// history 8 with the guard off, then STRONG, stays at history 8 with the guard off.
    /// </summary>
    private void SetDenoiseStrength(Services.DenoiseStrength strength)
    {
        _denoiseSettings = Services.DenoiseSettings
            .For(strength, _denoiseSettings.HistoryFrames)
            with { MotionGuardEnabled = _denoiseSettings.MotionGuardEnabled };
        _temporalDenoise.UpdateSettings(_denoiseSettings);
    }

    /// <summary>
    /// Options 1–3 fill bracket slots 0–2 (DARK, NORMAL, BRIGHT). Option 8 has no case because the
    /// HDR page labels only seven buttons.
    /// </summary>
    private async Task HandleHdrOptionAsync(int option)
    {
        switch (option)
        {
            case 1:
            case 2:
            case 3:
                CaptureHdrFrame(option - 1);
                break;
            case 4:
                await FuseHdrAsync();
                break;
            case 5:
                ShowStaticFusionSide(StaticFusionKind.Hdr, original: true);
                break;
            case 6:
                ShowStaticFusionSide(StaticFusionKind.Hdr, original: false);
                break;
            case 7:
                ClearStaticFusion(StaticFusionKind.Hdr, renderOriginal: true);
                ClearHdrFrames();
                break;
        }
    }

    /// <summary>
    /// Any shown fusion is cleared without redrawing the original, since the display is about to be
    /// updated anyway.
    /// </summary>
    private void CaptureHdrFrame(int slot)
    {
        try
        {
            ClearAnyStaticFusion(renderOriginal: false);
            var snapshot = TakePixelSnapshot();
            // All three frames must share one size. A snapshot of a different size drops the whole
            // bracket and adopts the new size. The very first capture, with width and height still
            // 0, also takes this path, which is harmless.
            if (_hdrWidth != snapshot.Width || _hdrHeight != snapshot.Height)
            {
                ClearHdrFrames();
                _hdrWidth = snapshot.Width;
                _hdrHeight = snapshot.Height;
            }
            _hdrFrames[slot] = snapshot.RawFrame;
            string label = slot == 0 ? "DARK" : slot == 1 ? "NORMAL" : "BRIGHT";
            // The count covers filled slots only. For example, capturing BRIGHT after DARK reports
            // 2/3 even though NORMAL is still empty.
            AipFeatureStatusText.Text = $"HDR {label} frame captured · {_hdrFrames.Count(frame => frame != null)}/3";
            StatusMessageText.Text = $"HDR: {label} captured. Adjust exposure or illumination before the next frame.";
        }
        catch (Exception exception) { AipFeatureStatusText.Text = "HDR capture failed: " + exception.Message; }
    }

    /// <summary>
    /// A second FUSE click while fusing returns at once. The filtered array doubles as a snapshot
    /// of the bracket, so captures made during fusion do not change the input.
    /// </summary>
    private async Task FuseHdrAsync()
    {
        if (_hdrProcessing) return;
        var frames = _hdrFrames.Where(frame => frame != null).Select(frame => frame!).ToArray();
        // Exactly three non-null frames are required; with two of three the user is told what is
        // missing.
        if (frames.Length != 3 || _hdrWidth <= 0 || _hdrHeight <= 0)
        {
            AipFeatureStatusText.Text = "HDR requires DARK, NORMAL and BRIGHT frames before FUSE.";
            return;
        }
        _hdrProcessing = true;
        UpdateAipControls();
        AipFeatureStatusText.Text = "HDR FUSING · please wait";
        try
        {
            // Width and height are copied to locals so the background lambda does not read fields
            // that may be cleared while it runs.
            int width = _hdrWidth, height = _hdrHeight;
            byte[] fused = await Task.Run(
                () => Services.MultiFrameFusionService.FuseHdr(frames, width, height),
                _windowLifetimeCancellation.Token);
            // The result is dropped if the bracket was cleared or replaced while fusing.
            if (!ReferenceEquals(_hdrFrames[1], frames[1])) return;
            // Side A of the result shows the NORMAL frame, which is slot 1 of the bracket.
            SetStaticFusionResult(StaticFusionKind.Hdr, frames[1], fused,
                width, height);
            AipFeatureStatusText.Text = "HDR READY · B: HDR displayed";
            StatusMessageText.Text = "AIP > HDR: three-frame fusion completed.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            AipFeatureStatusText.Text = "HDR failed: " + exception.Message;
        }
        finally
        {
            // Runs on every path, including the early return for a replaced bracket, so the busy
            // flag never stays set.
            _hdrProcessing = false;
            UpdateAipControls();
        }
    }

    /// <summary>
    /// Zeroing the size lets the next capture adopt whatever size the camera produces.
    /// </summary>
    private void ClearHdrFrames()
    {
        Array.Clear(_hdrFrames);
        _hdrWidth = 0;
        _hdrHeight = 0;
    }

    private void OnMultiCompareClick(object? sender, RoutedEventArgs e)
    {
        // Live tracking is on only while COMPARE is the open page. The EDOF page and the home
        // reset both switch it off.
        SetCompareLiveTracking(true);
        _multiFeaturePage = MultiFeaturePage.Compare;
        ShowMultiFeature("COMPARE", MultiCompareButton, [
            "CAPTURE REF", "LOAD REF", "A: REF", "B: LIVE", "SPLIT",
            "LIVE L", "MIX", "BLINK", "AUTO ALIGN", "OP−", "OP+", "←", "→", "↑", "↓",
            "RESET ALIGN", "CLEAR"], enabled: true);
        UpdateCompareControls();
    }

    private void OnMultiEdfClick(object? sender, RoutedEventArgs e)
    {
        SetCompareLiveTracking(false);
        _multiFeaturePage = MultiFeaturePage.Edf;
        ShowMultiFeature("EDOF", MultiEdfButton, [
            "MANUAL", "AUTO", "START", "ADD", "GO", "SET A", "SET B", "FR−", "FR+",
            "RUN", "B: EDOF", "CLEAR", "EXIT"], enabled: true);
        UpdateEdfControls();
    }

    /// <summary>
    /// ConfigureReservedButtons labels the buttons from the options list, and the enable flag is
    /// then applied only to buttons still visible. Every option button also loses its selected
    /// highlight here.
    /// </summary>
    private void ShowMultiFeature(string title, Button selectedButton,
        IReadOnlyList<string> options, bool enabled)
    {
        MultiHomePanel.IsVisible = false;
        MultiFeaturePanel.IsVisible = true;
        MultiFeatureTitleText.Text = title;
        ConfigureReservedButtons(MultiOptionButtons, options);
        foreach (var button in MultiOptionButtons)
        {
            SetToolButtonState(button, false);
            if (button.IsVisible) button.IsEnabled = enabled;
        }
        SetToolButtonState(MultiCompareButton, selectedButton == MultiCompareButton);
        SetToolButtonState(MultiEdfButton, selectedButton == MultiEdfButton);
        StatusMessageText.Text = "MULTI > " + title;
    }

    private void OnMultiFeatureBackClick(object? sender, RoutedEventArgs e)
    {
        ResetMultiWorkspaceToHome();
        StatusMessageText.Text = "MULTI: COMPARE and EDOF";
    }

    private void ResetMultiWorkspaceToHome()
    {
        SetCompareLiveTracking(false);
        _multiFeaturePage = MultiFeaturePage.None;
        MultiHomePanel.IsVisible = true;
        MultiFeaturePanel.IsVisible = false;
        SetToolButtonState(MultiCompareButton, false);
        SetToolButtonState(MultiEdfButton, false);
    }

    /// <summary>
    /// COMPARE options go to their own handler and return early, so only EDOF reaches the switch
    /// below, and UpdateEdfControls runs only for EDOF.
    /// </summary>
    private async void OnMultiOptionClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        int option = IndexOfReference(MultiOptionButtons, button) + 1;
        if (_multiFeaturePage == MultiFeaturePage.Compare)
        {
            await HandleCompareOptionAsync(option);
            UpdateCompareControls();
            return;
        }

        if (_multiFeaturePage != MultiFeaturePage.Edf) return;
        switch (option)
        {
            case 1:
                // MANUAL and AUTO can only be switched while nothing is fusing or running
                // automatically, so a stack cannot change mode partway through.
                if (!_edfProcessing && _edfAutomaticCancellation == null) _edfAutomaticMode = false;
                break;
            case 2:
                if (!_edfProcessing && _edfAutomaticCancellation == null) _edfAutomaticMode = true;
                break;
            case 3:
                StartManualEdf();
                break;
            case 4:
                AddManualEdfFrame();
                break;
            case 5:
                await FuseEdfAsync();
                break;
            case 6:
                await SetEdfEndpointAsync(isA: true);
                break;
            case 7:
                await SetEdfEndpointAsync(isA: false);
                break;
            case 8:
                // FR− and FR+ clamp the automatic frame count between MinimumAutomaticEdfFrames
                // and MaximumEdfFrames.
                _edfAutomaticFrameCount = Math.Max(MinimumAutomaticEdfFrames, _edfAutomaticFrameCount - 1);
                break;
            case 9:
                _edfAutomaticFrameCount = Math.Min(MaximumEdfFrames, _edfAutomaticFrameCount + 1);
                break;
            case 10:
                // RUN works as a toggle: while an automatic run holds a cancellation source it
                // stops the run, and otherwise it starts one.
                if (_edfAutomaticCancellation != null) await StopAutomaticEdfAsync(showStatus: true);
                else await RunAutomaticEdfAsync();
                break;
            case 11:
                ToggleEdfResultSide();
                break;
            case 12:
                // CLEAR stays on the EDOF page. EXIT below does the same clearing and then returns
                // to the MULTI home.
                await StopAutomaticEdfAsync(showStatus: false);
                ClearEdfState(renderOriginal: true);
                break;
            case 13:
                await StopAutomaticEdfAsync(showStatus: false);
                ClearEdfState(renderOriginal: true);
                ResetMultiWorkspaceToHome();
                break;
        }
        UpdateEdfControls();
    }

    /// <summary>
    /// Manual mode only. Starting a stack discards earlier frames and any shown fusion, then
    /// captures the first frame right away.
    /// </summary>
    private void StartManualEdf()
    {
        if (_edfAutomaticMode || _edfProcessing || _edfAutomaticCancellation != null) return;
        ClearEdfFramesOnly();
        ClearAnyStaticFusion(renderOriginal: false);
        AddManualEdfFrame();
        MultiFeatureStatusText.Text = $"MANUAL STACK STARTED · {_edfFrames.Count} FRAME";
    }

    /// <summary>
    /// Refused in automatic mode, while fusing or running, or once the stack holds
    /// MaximumEdfFrames.
    /// </summary>
    private void AddManualEdfFrame()
    {
        if (_edfAutomaticMode || _edfProcessing || _edfAutomaticCancellation != null ||
            _edfFrames.Count >= MaximumEdfFrames) return;
        try
        {
            if (_edfFrames.Count == 0) ClearAnyStaticFusion(renderOriginal: false);
            var snapshot = TakePixelSnapshot();
            // A size change restarts the stack with the new snapshot as its only frame, instead of
            // mixing sizes.
            if (_edfFrames.Count > 0 && (_edfWidth != snapshot.Width || _edfHeight != snapshot.Height))
                ClearEdfFramesOnly();
            _edfWidth = snapshot.Width;
            _edfHeight = snapshot.Height;
            _edfFrames.Add(snapshot.RawFrame);
            MultiFeatureStatusText.Text = $"MANUAL STACK · {_edfFrames.Count} FRAME(S)";
            StatusMessageText.Text = "EDOF: move focus to the next plane, then press ADD.";
        }
        catch (Exception exception) { MultiFeatureStatusText.Text = "EDOF ADD failed: " + exception.Message; }
    }

    /// <summary>
    /// At least two frames are needed. The list is copied to an array before fusing. ADD and START
    /// are blocked while _edfProcessing is set.
    /// </summary>
    private async Task FuseEdfAsync()
    {
        if (_edfProcessing || _edfFrames.Count < 2 || _edfWidth <= 0 || _edfHeight <= 0)
        {
            MultiFeatureStatusText.Text = "EDOF requires at least two focus frames.";
            return;
        }
        _edfProcessing = true;
        UpdateEdfControls();
        MultiFeatureStatusText.Text = $"EDOF FUSING · {_edfFrames.Count} FRAMES · please wait";
        var frames = _edfFrames.ToArray();
        try
        {
            int width = _edfWidth, height = _edfHeight;
            byte[] fused = await Task.Run(
                () => Services.MultiFrameFusionService.FuseEdf(frames, width, height),
                _windowLifetimeCancellation.Token);
            // Side A shows the middle frame: index 2 of 5, and also index 2 of 4 because of
            // integer division.
            SetStaticFusionResult(StaticFusionKind.Edf, frames[frames.Length / 2], fused,
                width, height);
            MultiFeatureStatusText.Text = $"EDOF READY · {_edfFrames.Count} FRAMES · B RESULT";
            StatusMessageText.Text = "MULTI > EDOF: focus stack completed.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            MultiFeatureStatusText.Text = "EDOF failed: " + exception.Message;
        }
        finally
        {
            _edfProcessing = false;
            UpdateEdfControls();
        }
    }

    private async Task SetEdfEndpointAsync(bool isA)
    {
        // Endpoints can only be stored in AUTO mode with the controller ready and no run or fusion
        // in progress.
        if (!_edfAutomaticMode || !_serial.IsControlReady || _edfAutomaticCancellation != null || _edfProcessing)
        {
            MultiFeatureStatusText.Text =
                "AUTO EDOF requires a connected CP2102 microscope controller.";
            return;
        }
        try
        {
            // The read uses no cancellation token, so stopping an automatic run does not abort an
            // endpoint read.
            int position = await _serial.ReadFocusPositionAsync(CancellationToken.None);
            if (isA) _edfPositionA = position;
            else _edfPositionB = position;
            FocusPositionText.Text = position.ToString();
            ControllerHeaderFocusText.Text = $"POSITION {position}";
            MultiFeatureStatusText.Text = $"AUTO ENDPOINT {(isA ? "A" : "B")} = {position}";
        }
        catch (Exception exception)
        {
            MultiFeatureStatusText.Text = $"SET {(isA ? "A" : "B")} failed: " + exception.Message;
        }
    }

    /// <summary>
    /// Checks run in order: autofocus or calibration locks, endpoints present and distinct, then
    /// live preview. A run already in progress is ignored silently.
    /// </summary>
    private async Task RunAutomaticEdfAsync()
    {
        if (_fullRangeAfInProgress || _fullRangeAfRoiSetup || _autoCalibrationBusy)
        {
            MultiFeatureStatusText.Text = "AUTO EDOF is locked while F-AF or AUTO CAL is active.";
            return;
        }
        if (!_edfAutomaticMode || !_serial.IsControlReady ||
            _edfPositionA is null || _edfPositionB is null || _edfPositionA == _edfPositionB)
        {
            MultiFeatureStatusText.Text =
                "AUTO EDOF: connect CTRL, move to each end and press SET A / SET B.";
            return;
        }
        if (!IsAnyCameraRunning || _isFrozen)
        {
            MultiFeatureStatusText.Text = "AUTO EDOF requires LIVE camera preview. Press LIVE first.";
            return;
        }
        if (_edfAutomaticCancellation != null || _edfProcessing) return;

        // The linked source lets both STOP and window shutdown cancel the run.
        var cancellation = CancellationTokenSource
            .CreateLinkedTokenSource(_windowLifetimeCancellation.Token);
        _edfAutomaticCancellation = cancellation;
        ClearEdfFramesOnly();
        ClearAnyStaticFusion(renderOriginal: false);
        UpdateEdfControls();
        // Positions are computed once from the endpoints and frame count, so FR−/FR+ presses
        // during a run do not affect it.
        int[] positions = BuildEdfPositions(_edfPositionA.Value, _edfPositionB.Value, _edfAutomaticFrameCount);

        try
        {
            // Each step moves the focus, waits until it is close to the target, pauses 350 ms to
            // settle, captures, then pauses 100 ms. Every wait observes the cancellation token.
            for (int index = 0; index < positions.Length; index++)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                int position = positions[index];
                MultiFeatureStatusText.Text =
                    $"AUTO EDOF · MOVING {index + 1}/{positions.Length} · {position}";
                await _serial.AssignFocusPositionAsync(position, cancellation.Token);
                int actual = await WaitForEdfPositionAsync(position, cancellation.Token);
                FocusPositionText.Text = actual.ToString();
                ControllerHeaderFocusText.Text = $"POSITION {actual}";
                await Task.Delay(350, cancellation.Token);

                var snapshot = TakePixelSnapshot();
                // The first frame sets the stack size. Any later size change aborts the run, while
                // frames already captured are retained.
                if (_edfFrames.Count == 0)
                {
                    _edfWidth = snapshot.Width;
                    _edfHeight = snapshot.Height;
                }
                else if (_edfWidth != snapshot.Width || _edfHeight != snapshot.Height)
                {
                    throw new InvalidOperationException("Camera resolution changed during AUTO EDOF.");
                }
                _edfFrames.Add(snapshot.RawFrame);
                MultiFeatureStatusText.Text =
                    $"AUTO EDOF · CAPTURED {index + 1}/{positions.Length} · {actual}";
                await Task.Delay(100, cancellation.Token);
            }

            // The source is released before fusing, so the controls show the run as finished
            // during fusion. The ReferenceEquals check in finally then no longer matches, which
            // avoids disposing the source twice.
            _edfAutomaticCancellation = null;
            cancellation.Dispose();
            await FuseEdfAsync();
        }
        catch (OperationCanceledException)
        {
            MultiFeatureStatusText.Text =
                $"AUTO EDOF STOPPED · {_edfFrames.Count} FRAME(S) RETAINED";
        }
        catch (Exception exception)
        {
            MultiFeatureStatusText.Text =
                $"AUTO EDOF failed: {exception.Message} · {_edfFrames.Count} frame(s) retained";
        }
        finally
        {
            // Only the source this run created is released. On the success path it was already
            // cleared above.
            if (ReferenceEquals(_edfAutomaticCancellation, cancellation))
            {
                _edfAutomaticCancellation = null;
                cancellation.Dispose();
            }
            UpdateEdfControls();
        }
    }

    /// <summary>
    /// Polls the focus position every 120 ms for up to 12 seconds. A reading within 2 of the target
    /// counts as arrival: for target 1000, a reading of 998 is accepted and 997 is not.
    /// </summary>
    private async Task<int> WaitForEdfPositionAsync(int target, CancellationToken cancellationToken)
    {
        var timeout = Stopwatch.StartNew();
        int last = target;
        while (timeout.Elapsed < TimeSpan.FromSeconds(12))
        {
            cancellationToken.ThrowIfCancellationRequested();
            last = await _serial.ReadFocusPositionAsync(cancellationToken);
            if (Math.Abs(last - target) <= 2)
                return last;
            await Task.Delay(120, cancellationToken);
        }
        // The TimeoutException reaches the general catch in RunAutomaticEdfAsync, which reports
        // failure and keeps the frames captured so far.
        throw new TimeoutException($"Focus Position stopped at {last}; target {target} was not reached.");
    }

    /// <summary>
    /// Cancels the token and sends a stop command that is not tied to any token, so motion is
    /// stopped even though the run's own token is cancelled. Errors from the stop command are
    /// ignored. The field itself is cleared by the run's finally block.
    /// </summary>
    private async Task StopAutomaticEdfAsync(bool showStatus)
    {
        var cancellation = _edfAutomaticCancellation;
        if (cancellation == null) return;
        cancellation.Cancel();
        try { await _serial.StopAllAsync(CancellationToken.None); } catch { }
        if (showStatus)
            MultiFeatureStatusText.Text = $"AUTO EDOF STOPPED · {_edfFrames.Count} FRAME(S) RETAINED";
    }

    /// <summary>
    /// Spreads count positions evenly from start to end, endpoints included: 100 to 200 with count
    /// 5 gives 100, 125, 150, 175, 200. When start is greater than end, the positions descend.
    /// </summary>
    private static int[] BuildEdfPositions(int start, int end, int count)
    {
        count = Math.Clamp(count, MinimumAutomaticEdfFrames, MaximumEdfFrames);
        var positions = new int[count];
        for (int index = 0; index < count; index++)
            positions[index] = (int)Math.Round(start + (end - start) * (index / (double)(count - 1)));
        // Rounding can repeat positions over short ranges. For 0 to 2 with count 5, the raw values
        // 0, 0.5, 1, 1.5, 2 round half-to-even to 0, 0, 1, 2, 2, leaving three distinct positions,
        // so fewer frames than requested are captured.
        return positions.Distinct().ToArray();
    }

    /// <summary>
    /// Does nothing unless the displayed fusion is an EDOF result.
    /// </summary>
    private void ToggleEdfResultSide()
    {
        if (_staticFusionKind != StaticFusionKind.Edf || _staticFusionResult == null) return;
        ShowStaticFusionSide(StaticFusionKind.Edf, !_showStaticFusionOriginal);
    }

    /// <summary>
    /// A full clear also forgets the SET A and SET B endpoints. ClearEdfFramesOnly keeps the
    /// endpoints and the display.
    /// </summary>
    private void ClearEdfState(bool renderOriginal)
    {
        ClearStaticFusion(StaticFusionKind.Edf, renderOriginal);
        ClearEdfFramesOnly();
        _edfPositionA = null;
        _edfPositionB = null;
    }

    private void ClearEdfFramesOnly()
    {
        _edfFrames.Clear();
        _edfWidth = 0;
        _edfHeight = 0;
    }

    /// <summary>
    /// Rebuilds the option labels and highlights from current state, then refreshes the home
    /// summary.
    /// </summary>
    private void UpdateAipControls()
    {
        switch (_aipFeaturePage)
        {
            case AipFeaturePage.Stabilize:
                // Values are shown in their labels: a gain of 1.0 reads GAIN1.00, and Response is
                // formatted as a whole percentage, so 0.44 shows as about 44%.
                ConfigureActiveButtons(AipOptionButtons, [
                    _stabilizationActive ? "STAB ON" : "STAB OFF", "SOFT", "STD", "STRONG",
                    $"GAIN{_stabilizationSettings.CorrectionGain:0.00}",
                    $"RANGE{_stabilizationSettings.SearchRange}",
                    $"RESP{_stabilizationSettings.Response:P0}", "RESET"]);
                SetToolButtonState(AipOption1Button, _stabilizationActive);
                // Preset buttons light up only when every setting equals that preset's values.
                SetToolButtonState(AipOption2Button,
                    _stabilizationSettings == Services.StabilizationSettings.For(Services.StabilizationPreset.Soft));
                SetToolButtonState(AipOption3Button,
                    _stabilizationSettings == Services.StabilizationSettings.For(Services.StabilizationPreset.Standard));
                SetToolButtonState(AipOption4Button,
                    _stabilizationSettings == Services.StabilizationSettings.For(Services.StabilizationPreset.Strong));
                AipFeatureStatusText.Text = _stabilizationActive
                    ? "STABILIZE ON · live display registration"
                    : "STABILIZE OFF";
                break;
            case AipFeaturePage.Denoise:
                ConfigureActiveButtons(AipOptionButtons, [
                    _denoiseActive ? "DENOISE ON" : "DENOISE OFF", "LIGHT", "STD", "STRONG",
                    $"HISTORY {_denoiseSettings.HistoryFrames}",
                    _denoiseSettings.MotionGuardEnabled ? "GUARD ON" : "GUARD OFF",
                    _showDenoiseOriginal ? "A: ORIGINAL" : "B: DENOISED", "RESET"]);
                SetToolButtonState(AipOption1Button, _denoiseActive);
                // Denoise presets are matched on Strength alone, so their highlight survives
                // history and guard changes.
                SetToolButtonState(AipOption2Button,
                    _denoiseSettings.Strength == Services.DenoiseStrength.Light);
                SetToolButtonState(AipOption3Button,
                    _denoiseSettings.Strength == Services.DenoiseStrength.Standard);
                SetToolButtonState(AipOption4Button,
                    _denoiseSettings.Strength == Services.DenoiseStrength.Strong);
                SetToolButtonState(AipOption6Button, _denoiseSettings.MotionGuardEnabled);
                AipFeatureStatusText.Text = _denoiseActive
                    ? "DENOISE ON · time-domain smoothing with motion guard"
                    : "DENOISE OFF";
                break;
            case AipFeaturePage.Hdr:
                ConfigureActiveButtons(AipOptionButtons, [
                    "SET DARK", "SET NORMAL", "SET BRIGHT", "FUSE", "A: SOURCE", "B: HDR", "CLEAR"]);
                // Each of the three capture buttons is highlighted once its slot holds a frame.
                for (int slot = 0; slot < 3; slot++)
                    SetToolButtonState(AipOptionButtons[slot], _hdrFrames[slot] != null);
                // FUSE needs all three frames and no fusion running. A and B need an HDR result on
                // display, and CLEAR needs either a frame or an HDR result.
                AipOption4Button.IsEnabled = !_hdrProcessing && _hdrFrames.All(frame => frame != null);
                AipOption5Button.IsEnabled = !_hdrProcessing && _staticFusionKind == StaticFusionKind.Hdr;
                AipOption6Button.IsEnabled = AipOption5Button.IsEnabled;
                AipOption7Button.IsEnabled = !_hdrProcessing &&
                    (_hdrFrames.Any(frame => frame != null) || _staticFusionKind == StaticFusionKind.Hdr);
                // While fusing, the status text is left unchanged, so the "please wait" message
                // stays visible.
                if (!_hdrProcessing)
                    AipFeatureStatusText.Text = _staticFusionKind == StaticFusionKind.Hdr
                        ? "HDR READY · select A: SOURCE or B: HDR"
                        : $"HDR BRACKET · {_hdrFrames.Count(frame => frame != null)}/3 frames";
                break;
        }
        UpdateAipHomeStatus();
    }
}
