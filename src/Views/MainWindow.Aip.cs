/*
 * Turns each raw camera frame into the frame to display by applying the live AIP effects, temporal
 * denoise and then stabilization, or by swapping in a stored static fusion result such as HDR when
 * its size matches. It also keeps a copy of the last processed frame so a capture can take it. The
 * frame thread and UI-side methods share all of this state through _aipStateGate. The frame path
 * reads its flags under the lock, does the heavy work outside it, and stores the snapshot back
 * under it, while UI methods set or clear fusion state and then request a render. Status text from
 * the frame path is throttled and posted to the UI thread. The same class handles screen
 * annotations: freehand DRAW strokes and TEXT labels from a modal dialog, driven by Begin, Update
 * and Complete pointer handlers that share the captured pointer and undo snapshots.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Input;
using Avalonia.Threading;
using System.Diagnostics;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class MainWindow
{
    /// <summary>
    /// Each feature button is lit when its effect is active or its feature page is open. The status
    /// text names only one effect, in the order stabilize, denoise, then HDR, so when both live
    /// effects run it shows STABILIZE only.
    /// </summary>
    private void UpdateAipHomeStatus()
    {
        SetToolButtonState(AipStabilizeButton,
            _stabilizationActive || _aipFeaturePage == AipFeaturePage.Stabilize);
        SetToolButtonState(AipDenoiseButton,
            _denoiseActive || _aipFeaturePage == AipFeaturePage.Denoise);
        SetToolButtonState(AipHdrButton,
            _staticFusionKind == StaticFusionKind.Hdr || _aipFeaturePage == AipFeaturePage.Hdr);

        AipStatusText.Text = _stabilizationActive ? "STABILIZE active"
            : _denoiseActive ? "DENOISE active"
            : _staticFusionKind == StaticFusionKind.Hdr ? "HDR result active"
            : "No AIP effect active";
    }

    private void ConfigureActiveButtons(IReadOnlyList<Button> buttons, IReadOnlyList<string> labels)
    {
        ConfigureReservedButtons(buttons, labels);

        // Active toggles should communicate their state through occupancy rather
        // than a ring. The previous button borders already encode block,
        // primary, navigation and destructive meaning; a second highlight ring
        // made low-opacity buttons look unnecessarily heavy.
        foreach (var button in buttons)
        {
            SetToolButtonState(button, active: false);
            // Only visible buttons are re-enabled; hidden buttons keep their current enabled
            // state.
            if (button.IsVisible)
                button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns the frame to show for one raw frame. A matching static fusion result is returned as
    /// the stored array itself, and with nothing active the raw frame passes through unchanged.
    /// Otherwise the result is one of the two reused work buffers, so the next frame overwrites it.
    /// </summary>
    private byte[] ApplyLiveAipEffects(byte[] rawFrame, int width, int height)
    {
        byte[]? staticFusion;
        bool denoiseActive;
        bool showDenoiseOriginal;
        bool stabilizeActive;
        bool processingInactive;
        // All flags are read in one lock so a frame sees a consistent combination even if the UI
        // toggles effects mid-frame; denoise and stabilization then run outside the lock.
        lock (_aipStateGate)
        {
            // A fusion result whose size differs from this frame is ignored, for example 1920x1080
            // stored while 1280x720 frames arrive, so live processing continues instead of showing
            // a mismatched buffer.
            staticFusion = _staticFusionKind != StaticFusionKind.None
                && _staticFusionWidth == width
                && _staticFusionHeight == height
                    ? _showStaticFusionOriginal ? _staticFusionOriginal : _staticFusionResult
                    : null;
            denoiseActive = _denoiseActive;
            showDenoiseOriginal = _showDenoiseOriginal;
            stabilizeActive = _stabilizationActive;
            processingInactive = staticFusion is null && !denoiseActive && !stabilizeActive;
            // Dropping the snapshot when nothing is active makes TakeAipCaptureFrame return null
            // for plain frames instead of an old processed one.
            if (processingInactive)
            {
                _latestAipCaptureFrame = null;
                _latestAipCaptureWidth = 0;
                _latestAipCaptureHeight = 0;
            }
        }
        if (staticFusion is not null)
            return staticFusion;
        if (processingInactive)
            return rawFrame;

        var display = rawFrame;
        var denoiseResult = default(DenoiseResult);
        var stabilizeResult = default(StabilizationResult);
        var (secondary, tertiary) = GetAipFrameBuffers(rawFrame.Length);

        if (denoiseActive)
        {
            denoiseResult = _temporalDenoise.Process(rawFrame, secondary, width, height);
            // With the original side shown, denoise still runs and reports status, but display
            // stays on the raw frame, which stabilization then uses as its input.
            if (!showDenoiseOriginal)
                display = secondary;
        }

        if (stabilizeActive)
        {
            // Stabilize into a buffer different from its input so the capture
            // snapshot can retain the immediately previous processed frame.
            var stabilizedTarget = ReferenceEquals(display, secondary) ? tertiary : secondary;
            stabilizeResult = _stabilization.Process(display, stabilizedTarget, width, height);
            display = stabilizedTarget;
        }

        // The snapshot is copied because display is a reused buffer that the next frame
        // overwrites.
        StoreLatestAipCaptureFrame(display, width, height);

        QueueAipStatusUpdate(denoiseActive, denoiseResult, stabilizeActive, stabilizeResult);
        return display;
    }

    private (byte[] Secondary, byte[] Tertiary) GetAipFrameBuffers(int length)
    {
        // The background processing thread owns these buffers for the lifetime
        // of a camera session. They are reset with the AIP memories when a
        // camera starts or stops.
        lock (_aipStateGate)
        {
            // Both buffers are allocated lazily and replaced only when the frame byte length
            // changes, such as after a resolution change; otherwise the same arrays come back
            // every frame.
            if (_aipFrameBufferA is null || _aipFrameBufferA.Length != length)
                _aipFrameBufferA = new byte[length];
            if (_aipFrameBufferB is null || _aipFrameBufferB.Length != length)
                _aipFrameBufferB = new byte[length];
            return (_aipFrameBufferA, _aipFrameBufferB);
        }
    }

    private void StoreLatestAipCaptureFrame(byte[] frame, int width, int height)
    {
        lock (_aipStateGate)
        {
            // The snapshot array is reused when the length matches and filled under the lock, so a
            // reader never sees pixels paired with another frame's width or height.
            if (_latestAipCaptureFrame is null || _latestAipCaptureFrame.Length != frame.Length)
                _latestAipCaptureFrame = new byte[frame.Length];
            Buffer.BlockCopy(frame, 0, _latestAipCaptureFrame, 0, frame.Length);
            _latestAipCaptureWidth = width;
            _latestAipCaptureHeight = height;
        }
    }

    /// <summary>
    /// Chooses the frame to capture at the requested size. A matching static fusion result comes
    /// first, or its original if that side is shown, then the last processed live frame. It returns
    /// a clone the caller may keep while processing continues, or null when neither matches.
    /// </summary>
    private byte[]? TakeAipCaptureFrame(int width, int height)
    {
        byte[]? source;
        lock (_aipStateGate)
        {
            source = _staticFusionKind != StaticFusionKind.None
                && _staticFusionWidth == width
                && _staticFusionHeight == height
                    ? _showStaticFusionOriginal ? _staticFusionOriginal : _staticFusionResult
                : _latestAipCaptureWidth == width && _latestAipCaptureHeight == height
                    ? _latestAipCaptureFrame
                    : null;

            return source is null ? null : (byte[])source.Clone();
        }
    }

    /// <summary>
    /// Returns true only when a fusion kind is set, the original exists and both dimensions are
    /// positive. The out array is the stored one, not a copy.
    /// </summary>
    private bool TryGetStaticFusionOriginal(out byte[]? original, out int width, out int height)
    {
        lock (_aipStateGate)
        {
            original = _staticFusionOriginal;
            width = _staticFusionWidth;
            height = _staticFusionHeight;
            return _staticFusionKind != StaticFusionKind.None && original is not null && width > 0 && height > 0;
        }
    }

    /// <summary>
    /// Throttles status updates to at most one per 500 ms of Environment.TickCount64. A call
    /// earlier than _nextAipStatusUpdate posts nothing.
    /// </summary>
    private void QueueAipStatusUpdate(
        bool denoiseActive,
        DenoiseResult denoise,
        bool stabilizeActive,
        StabilizationResult stabilize)
    {
        var now = Environment.TickCount64;
        if (now < Interlocked.Read(ref _nextAipStatusUpdate))
            return;

        // Example: an update at tick 10000 sets the next allowed tick to 10500, so calls at 10001
        // to 10499 are dropped.
        Interlocked.Exchange(ref _nextAipStatusUpdate, now + 500);

        // The result values are captured per call, and the page check runs on the UI thread, so
        // the text changes only if the matching feature page is open when the callback runs.
        Dispatcher.UIThread.Post(() =>
        {
            // The posted callback can run after the window lifetime has been cancelled; it then
            // does nothing.
            if (_windowLifetimeCancellation.IsCancellationRequested)
                return;

            if (_aipFeaturePage == AipFeaturePage.Denoise && denoiseActive)
            {
                // P0 shows a fraction as a whole-number percentage, so 0.734 appears as about 73
                // percent.
                AipFeatureStatusText.Text = denoise.IsReferenceFrame
                    ? "DENOISE · reference frame"
                    : $"DENOISE · {denoise.SmoothedFraction:P0} stable pixels smoothed";
            }
            else if (_aipFeaturePage == AipFeaturePage.Stabilize && stabilizeActive)
            {
                AipFeatureStatusText.Text = stabilize.IsReferenceFrame
                    ? "STABILIZE · reference frame"
                    : $"STABILIZE · X {stabilize.TranslationX:0.0} · " +
                      $"Y {stabilize.TranslationY:0.0} · " +
                      $"CONF {stabilize.Confidence:P0}";
            }
        }, DispatcherPriority.Background);
    }

    private void SetStaticFusionResult(
        StaticFusionKind kind, byte[] original, byte[] result, int width, int height)
    {
        // The original is cloned, so later changes to the caller's array do not affect it. The
        // result array is kept by reference. The result side is shown first, then a render is
        // requested and the home status refreshed.
        lock (_aipStateGate)
        {
            _staticFusionKind = kind;
            _staticFusionOriginal = (byte[])original.Clone();
            _staticFusionResult = result;
            _staticFusionWidth = width;
            _staticFusionHeight = height;
            _showStaticFusionOriginal = false;
        }

        RenderStaticFusionFrame();
        UpdateAipHomeStatus();
    }

    private void ShowStaticFusionSide(StaticFusionKind kind, bool original)
    {
        lock (_aipStateGate)
        {
            // The switch happens only if the requested kind is the one stored and a result exists;
            // otherwise nothing is rendered or refreshed.
            if (_staticFusionKind != kind || _staticFusionResult is null)
                return;
            _showStaticFusionOriginal = original;
        }

        RenderStaticFusionFrame();
        UpdateAipControls();
        UpdateEdfControls();
    }

    private void ClearStaticFusion(StaticFusionKind kind, bool renderOriginal)
    {
        byte[]? originalToRender = null;
        var width = 0;
        var height = 0;
        lock (_aipStateGate)
        {
            // Only the matching kind is cleared, so clearing one kind leaves another kind
            // untouched.
            if (_staticFusionKind != kind)
                return;
            // The original is drawn again only when requested and no camera is running. With a
            // camera running, the preview keeps coming from the live frame path.
            if (renderOriginal && !IsAnyCameraRunning)
            {
                // The reference is taken before the fields are nulled, and drawing happens after
                // the lock is released.
                originalToRender = _staticFusionOriginal;
                width = _staticFusionWidth;
                height = _staticFusionHeight;
            }
            _staticFusionKind = StaticFusionKind.None;
            _staticFusionOriginal = null;
            _staticFusionResult = null;
            _staticFusionWidth = 0;
            _staticFusionHeight = 0;
            _showStaticFusionOriginal = false;
        }

        if (originalToRender is not null)
            RenderAipFrameWithImageEffects(originalToRender, width, height);
        UpdateAipHomeStatus();
    }

    private void ClearAnyStaticFusion(bool renderOriginal)
    {
        StaticFusionKind kind;
        // ClearStaticFusion checks the kind again under its own lock, so if the kind changes
        // between the two locks the clear does nothing.
        lock (_aipStateGate)
            kind = _staticFusionKind;
        if (kind != StaticFusionKind.None)
            ClearStaticFusion(kind, renderOriginal);
    }

    private void RenderStaticFusionFrame()
    {
        var available = false;

        lock (_aipStateGate)
        {
            // Only checks that the visible side has data and a positive size; the drawing itself
            // is left to RequestStaticImageRender.
            available = (_showStaticFusionOriginal ? _staticFusionOriginal : _staticFusionResult) is not null
                && _staticFusionWidth > 0
                && _staticFusionHeight > 0;
        }

        if (available) RequestStaticImageRender();
    }

    private void RenderAipFrameWithImageEffects(byte[] frame, int width, int height)
    {
        var display = frame;
        // When an image processing effect applies, the mode and gamma are applied into a fresh
        // array, so the caller's frame is never modified.
        if (HasImageProcessingEffect(_imageProcessingMode, _gammaLevel))
        {
            display = new byte[frame.Length];
            _imageProcessing.Process(
                frame, display, width, height,
                _imageProcessingMode, _binaryThreshold,
                GetImageProcessingRegion(width, height),
                _gammaLevel,
                ImageProcessingExecution.LivePreview);
        }

        // After writing the pixels, the size is recorded as the last rendered frame, and the
        // placeholder and watermark are hidden.
        WriteCameraBitmapPixels(display, width, height, true, false);
        _lastRenderedFrameWidth = width;
        _lastRenderedFrameHeight = height;
        CameraPreviewImage.InvalidateVisual();
        CameraPlaceholderPanel.IsVisible = false;
        CameraPreviewWatermark.IsVisible = false;
    }

    private void StopLiveAipEffects()
    {
        // Both live effects are turned off and their histories reset, so enabling them again
        // starts from the next frame. The capture snapshot is dropped, then the display is
        // refreshed.
        _denoiseActive = false;
        _showDenoiseOriginal = false;
        _stabilizationActive = false;
        _temporalDenoise.Reset();
        _stabilization.Reset();
        lock (_aipStateGate)
        {
            _latestAipCaptureFrame = null;
            _latestAipCaptureWidth = 0;
            _latestAipCaptureHeight = 0;
        }
        InvalidateAipDisplay();
        UpdateAipHomeStatus();
    }

    /// <summary>
    /// With releaseBuffers false, only the effect histories and the capture snapshot are cleared.
    /// With true, automatic EDF is cancelled, the work buffers and any static fusion result are
    /// discarded, and HDR and EDF frames are cleared.
    /// </summary>
    private void ResetAipFrameHistory(bool releaseBuffers)
    {
        _temporalDenoise.Reset();
        _stabilization.Reset();
        if (releaseBuffers)
            _edfAutomaticCancellation?.Cancel();

        lock (_aipStateGate)
        {
            _latestAipCaptureFrame = null;
            _latestAipCaptureWidth = 0;
            _latestAipCaptureHeight = 0;
            if (releaseBuffers)
            {
                _aipFrameBufferA = null;
                _aipFrameBufferB = null;
                _staticFusionKind = StaticFusionKind.None;
                _staticFusionOriginal = null;
                _staticFusionResult = null;
                _staticFusionWidth = 0;
                _staticFusionHeight = 0;
                _showStaticFusionOriginal = false;
            }
        }

        if (releaseBuffers)
        {
            ClearHdrFrames();
            ClearEdfFramesOnly();
        }
    }

    private void RestoreVixAipMultiState(VixCaseState state)
    {
        // Restores settings from a saved case and clamps every numeric value into its allowed
        // range. A missing section falls back to the defaults of a new state object.
        var aip = state.AipProcessing ?? new VixAipState();
        // Example: a saved StabilizeGain of 4.0 becomes 2.5, and a StabilizeRange of 1 becomes 2.
        _stabilizationSettings = new StabilizationSettings(
            Math.Clamp(aip.StabilizeGain, 0.5, 2.5),
            Math.Clamp(aip.StabilizeRange, 2, 9),
            Math.Clamp(aip.StabilizeLimitFraction, 0.01, 0.1),
            Math.Clamp(aip.StabilizeResponse, 0.1, 0.85));
        _stabilization.UpdateSettings(_stabilizationSettings);
        _stabilizationActive = aip.StabilizeActive;

        // Parsing ignores case; an unknown or missing strength name falls back to Standard.
        var denoiseStrength = Enum.TryParse<DenoiseStrength>(aip.DenoiseStrength, true, out var parsed)
            ? parsed
            : DenoiseStrength.Standard;
        // The preset for the strength is built first; the with expression then replaces its motion
        // guard flag with the saved one.
        _denoiseSettings = DenoiseSettings.For(
            denoiseStrength,
            Math.Clamp(aip.DenoiseHistoryFrames, 2, 8)) with
        {
            MotionGuardEnabled = aip.DenoiseMotionGuard
        };
        _temporalDenoise.UpdateSettings(_denoiseSettings);
        _denoiseActive = aip.DenoiseActive;
        _showDenoiseOriginal = aip.ShowDenoiseOriginal;

        var multi = state.MultiProcessing ?? new VixMultiState();
        _edfAutomaticMode = multi.EdfAutomaticMode;
        // EDF positions outside 0 to FullRangeAfMaximumPosition become null, meaning unset,
        // instead of being clamped.
        _edfPositionA = multi.EdfPositionA is >= 0 and <= FullRangeAfMaximumPosition
            ? multi.EdfPositionA
            : null;
        _edfPositionB = multi.EdfPositionB is >= 0 and <= FullRangeAfMaximumPosition
            ? multi.EdfPositionB
            : null;
        _edfAutomaticFrameCount = Math.Clamp(multi.EdfFrameCount, MinimumAutomaticEdfFrames, MaximumEdfFrames);
        // A NaN or infinite opacity resets to 0.5, and finite values are clamped to 0.1 to 0.9.
        // The offsets are only checked for being finite, not for range.
        _compareReferenceOpacity = double.IsFinite(multi.CompareReferenceOpacity)
            ? Math.Clamp(multi.CompareReferenceOpacity, 0.1, 0.9)
            : 0.5;
        _compareReferenceOffsetX = double.IsFinite(multi.CompareReferenceOffsetX)
            ? multi.CompareReferenceOffsetX
            : 0;
        _compareReferenceOffsetY = double.IsFinite(multi.CompareReferenceOffsetY)
            ? multi.CompareReferenceOffsetY
            : 0;
        _compareLiveOnLeft = multi.CompareLiveOnLeft;
        // The presentation mode is not restored; it always starts as Live.
        _compareViewMode = ComparePresentationMode.Live;

        // Histories are reset but buffers are kept, so a running camera continues with the same
        // work buffers.
        ResetAipFrameHistory(releaseBuffers: false);
        UpdateAipHomeStatus();
        UpdateAipControls();
        UpdateEdfControls();
        UpdateCompareControls();
    }

    private void InvalidateAipDisplay()
    {
        lock (_cameraFrameLock)
        {
            // Abandon any queued renderer work.
            _imageProcessingGeneration++;
        }

        // A frozen view is redrawn from the frozen image; otherwise only an active static fusion
        // result is re-rendered.
        if (_isFrozen)
        {
            RenderFrozenImageIfAvailable();
            return;
        }

        RenderStaticFusionIfActive();
    }

    private void RenderStaticFusionIfActive()
    {
        if (_staticFusionKind != StaticFusionKind.None)
            RenderStaticFusionFrame();
    }
    /// <summary>
    /// Cycles to the value after current and wraps to the first. If current is not found, the index
    /// stays -1 and the first value is returned. Example: for A, B, C with current C, index 2 gives
    /// (2+1+3)%3 = 0, so A. values must not be empty, because the modulo by zero would throw.
    /// </summary>
    private static T NextValue<T>(T current, IReadOnlyList<T> values)
        where T : IEquatable<T>
    {
        var index = -1;
        for (var i = 0; i < values.Count; i++)
        {
            if (values[i].Equals(current))
            {
                index = i;
                break;
            }
        }
        return values[(index + 1 + values.Count) % values.Count];
    }

    /// <summary>
    /// Matches by reference identity rather than Equals, and returns -1 when the button is not in
    /// the list.
    /// </summary>
    private static int IndexOfReference(IReadOnlyList<Button> buttons, Button target)
    {
        for (var i = 0; i < buttons.Count; i++)
        {
            if (ReferenceEquals(buttons[i], target))
                return i;
        }
        return -1;
    }

    private void OnDrawAnnotationClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Clicking while DRAW is active turns it off. Any measurement tool and edit mode are left
        // first, so only one gesture owns the overlay.
        var enabled = _annotationInputMode != AnnotationInputMode.Draw;
        SetMeasurementTool(MeasurementTool.None);
        ExitMeasurementEditMode(false);
        SetAnnotationInputMode(enabled ? AnnotationInputMode.Draw : AnnotationInputMode.None);
        UpdateMeasurementStatus(enabled
            ? "DRAW: drag directly on the image; the stroke appears while the pointer moves."
            : "DRAW ended.");
    }

    private async void OnTextAnnotationClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // A selection that is not a TextScreenAnnotation, or an index out of range, gives null.
        // The dialog then opens empty and a new annotation is placed rather than edited.
        var selected = _selectedAnnotationIndex is >= 0 and var selectedIndex && selectedIndex < _screenAnnotations.Count
            ? _screenAnnotations[selectedIndex] as TextScreenAnnotation
            : null;
        var result = await ShowTextAnnotationDialogAsync(selected);
        // A cancelled dialog returns null and changes nothing.
        if (result is null)
            return;

        if (selected is not null &&
            _selectedAnnotationIndex is var selectedIndexOfUpdate and not null)
        {
            // Editing an existing TEXT preserves its position and draw order rather than
            // adding a second annotation at the same coordinate.
            var index = selectedIndexOfUpdate.Value;
            // The snapshot is taken before replacing, so UNDO brings back the previous text and
            // size.
            CaptureMeasurementUndoSnapshot();
            _screenAnnotations[index] = selected with
            {
                Text = result.Text,
                FontSize = result.FontSize
            };
            RedrawMeasurements(true);
            UpdateMeasurementStatus("TEXT: selected annotation updated.");
            return;
        }

        SetMeasurementTool(MeasurementTool.None);
        ExitMeasurementEditMode(false);
        // The text waits in the pending fields until a left click in BeginAnnotationPointer places
        // it at the clicked image point.
        _pendingAnnotationText = result.Text;
        _pendingAnnotationFontSize = result.FontSize;
        SetAnnotationInputMode(AnnotationInputMode.TextPlacement);
        UpdateMeasurementStatus("TEXT: move the pointer to preview the annotation; left-click to place it.");
    }

    /// <summary>
    /// Builds the modal dialog in code. It returns the trimmed text and the font size, or null when
    /// cancelled or closed.
    /// </summary>
    private async Task<AnnotationDialogResult?> ShowTextAnnotationDialogAsync(
        TextScreenAnnotation? existing)
    {
        var textBox = new TextBox
        {
            Text = existing?.Text ?? string.Empty,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 100,
            MaxLength = 200
        };
        // A new annotation defaults to size 24; an existing size is shown rounded to a whole
        // number.
        var sizeBox = new TextBox { Text = (existing?.FontSize ?? 24).ToString("0"), Width = 90 };
        var validation = new TextBlock { Foreground = Brush.Parse("#B5412E"), TextWrapping = TextWrapping.Wrap };
        var cancel = new Button { Content = "CANCEL", MinWidth = 88 };
        var ok = new Button { Content = "OK", MinWidth = 88 };
        var actions = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
            Children = { cancel, ok }
        };
        var content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 9,
            Children =
            {
                new TextBlock { Text = "Text (maximum 200 characters)", FontWeight = FontWeight.Bold },
                textBox,
                new TextBlock { Text = "Font size (12–96)", FontWeight = FontWeight.Bold },
                sizeBox,
                validation,
                actions
            }
        };
        var dialog = new Window
        {
            Title = existing is null ? "Place TEXT" : "Edit TEXT",
            Width = 440,
            Height = 350,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = content
        };
        cancel.Click += (_, _) => dialog.Close(null);
        // OK keeps the dialog open with a message until the trimmed text is non-empty and the size
        // parses to a finite number from 12 to 96. For example, 8 is rejected and 40 accepted.
        ok.Click += (_, _) =>
        {
            var text = (textBox.Text ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                validation.Text = "Enter at least one character.";
                return;
            }
            if (!double.TryParse(sizeBox.Text, out var size) || !double.IsFinite(size) ||
                size < 12 || size > 96)
            {
                validation.Text = "Font size must be between 12 and 96.";
                return;
            }
            dialog.Close(new AnnotationDialogResult(text, size));
        };
        return await dialog.ShowDialog<AnnotationDialogResult?>(this);
    }

    private void SetAnnotationInputMode(AnnotationInputMode mode)
    {
        // Retire any active annotation gesture before replacing its input mode.
        CancelActiveAnnotationPointer(commitDraw: false);
        // The preview anchor is cleared in every mode, and the pending text is cleared unless
        // entering text placement. Button states, overlay hit testing and the drawing then follow
        // the new mode.
        _annotationInputMode = mode;
        if (mode != AnnotationInputMode.TextPlacement)
        {
            _pendingAnnotationText = null;
            _pendingAnnotationPreviewAnchor = null;
        }
        else
        {
            _pendingAnnotationPreviewAnchor = null;
        }
        SetToolButtonState(DrawAnnotationButton, mode == AnnotationInputMode.Draw);
        SetToolButtonState(TextAnnotationButton, mode == AnnotationInputMode.TextPlacement);
        // Text placement needs pointer movement; other persistent annotations
        // should not block camera-area status or workspace interaction.
        UpdateMeasurementOverlayHitTesting();
        RedrawAnnotations();
    }

    /// <summary>
    /// Returns true when the press is consumed. DRAW starts a stroke and captures the pointer to
    /// the overlay, so moves and the release still arrive if the pointer leaves it. TEXT placement
    /// adds the pending text at the image point, with the size clamped to 12 to 96. In any other
    /// mode the press is left to other handlers.
    /// </summary>
    private bool BeginAnnotationPointer(PointerPressedEventArgs e, Point displayPoint, ImageCoordinate imagePoint)
    {
        if (_annotationInputMode == AnnotationInputMode.Draw)
        {
            // Snapshot before the first point is accepted so UNDO removes the
            // complete stroke as one user operation.
            CaptureMeasurementUndoSnapshot();
            _activeDrawPoints = [imagePoint];
            _annotationCapturedPointer = e.Pointer;
            e.Pointer.Capture(MeasurementOverlay);
            RedrawAnnotations();
            return true;
        }
        if (_annotationInputMode == AnnotationInputMode.TextPlacement && !string.IsNullOrWhiteSpace(_pendingAnnotationText))
        {
            // Snapshot before appending so UNDO removes the placed annotation as
            // one user operation rather than requiring a second history entry.
            CaptureMeasurementUndoSnapshot();
            _screenAnnotations.Add(new TextScreenAnnotation(imagePoint, _pendingAnnotationText, Math.Clamp(
                _pendingAnnotationFontSize,
                12,
                96)));
            _pendingAnnotationText = null;
            // Leaving placement mode also clears the pending text and the preview anchor.
            SetAnnotationInputMode(AnnotationInputMode.None);
            RedrawMeasurements(true);
            UpdateMeasurementStatus("TEXT placed · use SEL to move or edit it.");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Handles a move in priority order: an active stroke from the captured pointer, then dragging
    /// the selected annotation, then the text preview. Returns false when none applies.
    /// </summary>
    private bool UpdateAnnotationPointer(PointerEventArgs e)
    {
        if (_activeDrawPoints is not null && e.Pointer == _annotationCapturedPointer)
        {
            // A point closer than 0.35 image units to the last accepted point is skipped, which
            // thins the stroke. The event is consumed even when no point is added.
            if (e.GetCurrentPoint(MeasurementOverlay).Properties.IsLeftButtonPressed &&
                TryDisplayToImage(e.GetPosition(MeasurementOverlay), out var point) &&
                Distance(_activeDrawPoints[^1], point) >= 0.35)
            {
                _activeDrawPoints.Add(point);
                RedrawAnnotations();
            }
            e.Handled = true;
            return true;
        }
        if (_draggingAnnotation && _selectedAnnotationIndex is int selectedIndex && selectedIndex >= 0 &&
            selectedIndex < _screenAnnotations.Count && _annotationBeforeDrag is not null &&
            e.GetCurrentPoint(MeasurementOverlay).Properties.IsLeftButtonPressed &&
            TryDisplayToImage(e.GetPosition(MeasurementOverlay), out var imagePoint))
        {
            // The offset is measured from the drag start and applied to the copy taken before the
            // drag, so rounding does not add up across move events.
            var dx = imagePoint.X - _annotationDragStart.X;
            var dy = imagePoint.Y - _annotationDragStart.Y;
            _screenAnnotations[selectedIndex] = TranslateAnnotation(_annotationBeforeDrag, dx, dy);
            RedrawAnnotations();
            e.Handled = true;
            return true;
        }
        if (_annotationInputMode == AnnotationInputMode.TextPlacement && !string.IsNullOrWhiteSpace(_pendingAnnotationText))
        {
            var point = e.GetPosition(MeasurementOverlay);
            var anchor = TryDisplayToImage(point, out var previewPoint) ? previewPoint : (ImageCoordinate?)null;
            // The preview is redrawn only when the anchor changes. The anchor becomes null when
            // the position maps outside the image, which hides the preview.
            if (anchor != _pendingAnnotationPreviewAnchor)
            {
                _pendingAnnotationPreviewAnchor = anchor;
                RedrawAnnotations();
            }
            e.Handled = true;
            return true;
        }
        return false;
    }

    private void OnMeasurementPointerExited(object? sender, PointerEventArgs e)
    {
        // Clears the text preview when the pointer leaves the overlay, so no stale preview stays
        // on screen.
        if (_annotationInputMode == AnnotationInputMode.TextPlacement &&
            _pendingAnnotationPreviewAnchor is not null)
        {
            _pendingAnnotationPreviewAnchor = null;
            RedrawAnnotations();
        }
    }

    /// <summary>
    /// Completes only a gesture started by the same captured pointer. A stroke gets its final point
    /// under the same 0.35 spacing and is stored with width 2.5; a drag simply ends. Both release
    /// the capture and redraw.
    /// </summary>
    private bool CompleteAnnotationPointer(PointerReleasedEventArgs e)
    {
        if (_activeDrawPoints is not null && e.Pointer == _annotationCapturedPointer)
        {
            if (TryDisplayToImage(e.GetPosition(MeasurementOverlay), out var point) &&
                Distance(_activeDrawPoints[^1], point) >= 0.35)
            {
                _activeDrawPoints.Add(point);
            }
            // The list already holds the press point, so even a single click leaves a one-point
            // stroke.
            if (_activeDrawPoints.Count > 0)
            {
                _screenAnnotations.Add(
                    new DrawScreenAnnotation(_activeDrawPoints.ToArray(), 2.5));
            }
            _activeDrawPoints = null;
            var pointer = _annotationCapturedPointer;
            _annotationCapturedPointer = null;
            pointer?.Capture(null);
            RedrawMeasurements(true);
            UpdateMeasurementStatus("DRAW added · use SEL, UNDO, DEL or CLEAR ALL to edit it.");
            e.Handled = true;
            return true;
        }
        if (_draggingAnnotation && e.Pointer == _annotationCapturedPointer)
        {
            _draggingAnnotation = false;
            _annotationBeforeDrag = null;
            var pointer = _annotationCapturedPointer;
            _annotationCapturedPointer = null;
            pointer?.Capture(null);
            RedrawMeasurements(true);
            UpdateMeasurementStatus("SEL: annotation moved.");
            e.Handled = true;
            return true;
        }
        return false;
    }
}
