/*
 * Implements the Compare page of the main window, where a stored reference frame is overlaid on
 * the live camera image, plus a narrow set of members used by the engineering window. Settings and
 * the reference image live under _compareStateGate, and the latest live frame lives under
 * _compareLiveFrameGate. Compositions are built by CompareFrameService.Compose outside both locks.
 * Two counters, _compareRenderRequestId and _compareLiveFrameGeneration, are bumped whenever
 * settings or frames change, so late results can be recognised as stale and dropped. Interactive
 * redraws go through one background render loop that coalesces requests and posts finished frames
 * to the UI thread. Drag alignment is throttled by a UI timer, and AUTO ALIGN runs translation
 * matching on the thread pool.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Logging;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Utilities;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelveNex.Models;
using PelveNex.Services;
using PelveNex.ViewModels;
using ZXing;
using ZXing.Common;
using Size = Avalonia.Size;

namespace PelveNex.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Snapshots the reference frame under the state gate and the live frame under the live gate,
    /// then estimates the offset between them on a background task. On success it writes the
    /// offsets, switches to the Mix layer and requests a redraw. Both arrays are cloned so the
    /// matcher owns its inputs: the live array is overwritten in place by later camera frames.
    /// </summary>
    private async Task AutoAlignCompareAsync()
    {
        byte[] reference;
        byte[] live;
        int width;
        int height;
        lock (_compareStateGate)
        {
            // Zero sizes mean no reference has been captured. The same message is used for the
            // live-frame mismatch below, so the user sees one rule: both frames must exist and
            // match.
            if (_compareReferenceFrame is null || _compareWidth <= 0 || _compareHeight <= 0)
            {
                MultiFeatureStatusText.Text = "AUTO ALIGN requires matching Reference and Live frames.";
                return;
            }

            reference = (byte[])_compareReferenceFrame.Clone();
            width = _compareWidth;
            height = _compareHeight;
        }

        lock (_compareLiveFrameGate)
        {
            // The live frame must have exactly the reference's width, height and byte length, or
            // the matcher would compare pixels from different geometries.
            if (_latestCompareLiveFrame is null
                || _latestCompareLiveWidth != width
                || _latestCompareLiveHeight != height
                || _latestCompareLiveFrame.Length != reference.Length)
            {
                MultiFeatureStatusText.Text = "AUTO ALIGN requires matching Reference and Live frames.";
                return;
            }

            live = (byte[])_latestCompareLiveFrame.Clone();
        }

        // Any earlier alignment still running is cancelled before its source is replaced. Linking
        // to the window lifetime token means closing the window also cancels the matching task.
        _compareAlignmentCancellation?.Cancel();
        _compareAlignmentCancellation?.Dispose();
        _compareAlignmentCancellation = CancellationTokenSource.CreateLinkedTokenSource(_windowLifetimeCancellation.Token);
        var cancellationToken = _compareAlignmentCancellation.Token;
        // While this flag is set, UpdateCompareControls disables the option buttons. The blink
        // timer is stopped so it does not keep toggling layers during matching.
        _compareAlignmentRunning = true;
        StopCompareBlinkTimer();
        UpdateCompareControls();
        MultiFeatureStatusText.Text = "AUTO ALIGN · matching Reference to Live...";

        try
        {
            // Keep the heavy matching off Avalonia's UI dispatcher thread.
            var result = await Task.Run(() => CompareFrameService.EstimateTranslation(
                reference,
                live,
                width,
                height,
                CompareMaximumAlignmentOffset,
                cancellationToken), cancellationToken);
            // The offsets are written under the state gate because the render loop and
            // ApplyComparePresentationCore read them under that same lock.
            lock (_compareStateGate)
            {
                _compareReferenceOffsetX = result.OffsetX;
                _compareReferenceOffsetY = result.OffsetY;

                // Alignment is intended for comparison work, so selecting the
                // MIX layer is more useful than only drawing RESULT markers.
                _compareViewMode = ComparePresentationMode.Mix;
            }
            // Queues a redraw through the coalescing render worker instead of composing on this
            // thread.
            RenderCurrentCompareFrame();
            StatusMessageText.Text =
                $"MULTI COMPARE aligned · ΔX {result.OffsetX} · ΔY {result.OffsetY} · " +
                $"confidence {result.Confidence:P0}";
        }
        catch (OperationCanceledException)
        {
            MultiFeatureStatusText.Text = "AUTO ALIGN cancelled.";
        }
        catch (Exception ex)
        {
            MultiFeatureStatusText.Text = "AUTO ALIGN failed: " + ex.Message;
        }
        finally
        {
            // Runs after success, cancellation and failure alike, so the buttons are always
            // re-enabled.
            _compareAlignmentRunning = false;
            UpdateCompareControls();
        }
    }

    /// <summary>
    /// Builds the displayed frame for the active compare layer.  The camera's
    /// most recent frame is cloned into thread-safe storage so a stationary
    /// reference image can be re-composed immediately when its settings change.
    /// </summary>
    private byte[] ApplyComparePresentation(byte[] live, int width, int height, bool useUiBuffer = false)
    {
        // Camera and UI-thread entry point. trackLiveFrame is true, so the passed frame is also
        // stored as the latest live frame. A sourceGeneration of 0 skips the stream check.
        return ApplyComparePresentationCore(
            live,
            width,
            height,
            useUiBuffer ? ComparePresentationBufferTarget.Ui : ComparePresentationBufferTarget.Camera,
            trackLiveFrame: true,
            sourceGeneration: 0,
            out _,
            out _);
    }

    /// <summary>
    /// Overload that hands back the compare generation so the caller can later test the result with
    /// IsComparePresentationCurrent. This overload does not store the frame as the latest live
    /// frame.
    /// </summary>
    private byte[] ApplyComparePresentation(
        byte[] live,
        int width,
        int height,
        long sourceGeneration,
        out long compareGeneration)
    {
        return ApplyComparePresentationCore(
            live,
            width,
            height,
            ComparePresentationBufferTarget.Camera,
            trackLiveFrame: false,
            sourceGeneration,
            out compareGeneration,
            out _);
    }

    /// <summary>
    /// Composes into the separate static buffer and returns both generations, so a still image can
    /// be checked for staleness before it is shown.
    /// </summary>
    private byte[] ApplyStaticComparePresentation(
        byte[] live,
        int width,
        int height,
        out long compareGeneration,
        out long liveGeneration)
    {
        return ApplyComparePresentationCore(
            live,
            width,
            height,
            ComparePresentationBufferTarget.Static,
            trackLiveFrame: false,
            sourceGeneration: 0,
            out compareGeneration,
            out liveGeneration);
    }

    /// <summary>
    /// Takes one snapshot of the settings, optionally records the live frame, composes outside the
    /// locks, and then publishes the output buffer back to its field. The input frame is returned
    /// unchanged whenever there is nothing to compose, so callers can always display the return
    /// value.
    /// </summary>
    private byte[] ApplyComparePresentationCore(
        byte[] live,
        int width,
        int height,
        ComparePresentationBufferTarget bufferTarget,
        bool trackLiveFrame,
        long sourceGeneration,
        out long compareGeneration,
        out long liveGeneration)
    {
        byte[]? reference;
        int referenceWidth;
        int referenceHeight;
        ComparePresentationMode mode;
        double opacity;
        int offsetX;
        int offsetY;
        bool liveOnLeft;
        bool blinkShowsReference;
        byte[] outputBuffer;

        lock (_compareStateGate)
        {
            // The request id is read before anything else. A RenderCurrentCompareFrame call made
            // after this point therefore makes this composition stale.
            compareGeneration = Interlocked.Read(ref _compareRenderRequestId);
            // Fast path: no reference and no live tracking requested means there is nothing to
            // store and nothing to compose.
            if (!_compareLiveTrackingRequested && _compareReferenceFrame is null)
            {
                liveGeneration = Interlocked.Read(ref _compareLiveFrameGeneration);
                return live;
            }

            reference = _compareReferenceFrame;
            referenceWidth = _compareWidth;
            referenceHeight = _compareHeight;
            mode = _compareViewMode;
            opacity = _compareReferenceOpacity;
            // Offsets are kept as doubles because drag deltas are fractional, and they are rounded
            // to whole pixels only here. Math.Round rounds halves to even, so 3.6 becomes 4 and
            // -2.5 becomes -2.
            offsetX = (int)Math.Round(_compareReferenceOffsetX);
            offsetY = (int)Math.Round(_compareReferenceOffsetY);
            liveOnLeft = _compareLiveOnLeft;
            blinkShowsReference = _compareBlinkShowsReference;
            // Each target has its own buffer, so compositions for the camera path, the UI thread
            // and a static image never write into each other's output.
            outputBuffer = bufferTarget switch
            {
                ComparePresentationBufferTarget.Ui => _compareUiPresentationBuffer!,
                ComparePresentationBufferTarget.Static => _compareStaticPresentationBuffer!,
                _ => _comparePresentationBuffer!
            };
        }

        // Four bytes per pixel, so 1920×1080 needs 8,294,400 bytes. checked throws
        // OverflowException instead of wrapping to a wrong size.
        var byteCount = checked(width * height * 4);
        lock (_compareLiveFrameGate)
        {
            if (trackLiveFrame)
            {
                // Discard a frame that belongs to a different source stream.
                if (sourceGeneration != 0 &&
                    sourceGeneration != Interlocked.Read(ref _analysisSourceGeneration))
                {
                    liveGeneration = Interlocked.Read(ref _compareLiveFrameGeneration);
                    return live;
                }

                // The stored array is reused while the size stays the same and is reallocated only
                // when the resolution changes. The copy requires live to hold at least byteCount
                // bytes.
                if (_latestCompareLiveFrame is null || _latestCompareLiveFrame.Length != byteCount)
                    _latestCompareLiveFrame = new byte[byteCount];
                Buffer.BlockCopy(live, 0, _latestCompareLiveFrame, 0, byteCount);
                _latestCompareLiveWidth = width;
                _latestCompareLiveHeight = height;
                // Bumping the live generation marks every presentation built from an older live
                // frame as not current.
                liveGeneration = Interlocked.Increment(ref _compareLiveFrameGeneration);
            }
            else
            {
                liveGeneration = Interlocked.Read(ref _compareLiveFrameGeneration);
            }
        }

        // Composition is skipped when there is no reference, when its size differs from this
        // frame, or when the Live layer is selected. In those cases the live frame is shown
        // directly.
        if (reference is null ||
            referenceWidth != width ||
            referenceHeight != height ||
            reference.Length != byteCount ||
            mode == ComparePresentationMode.Live)
        {
            return live;
        }

        // Composition runs outside both locks so a slow compose never blocks camera threads or UI
        // handlers waiting on the gates.
        var composed = CompareFrameService.Compose(
            reference,
            live,
            width,
            height,
            mode,
            opacity,
            offsetX,
            offsetY,
            liveOnLeft,
            blinkShowsReference,
            outputBuffer);

        // A stale result is still returned to the caller, which can check it with
        // IsComparePresentationCurrent. It is just not written back to the shared buffer field.
        lock (_compareStateGate)
        {
            // A newer compare request may already have started composing.  If
            // this work is stale, discard it instead of publishing an old frame.
            if (compareGeneration != Interlocked.Read(ref _compareRenderRequestId))
                return composed;

            // The array Compose returned is stored so the next call for the same target passes it
            // back in as its output buffer.
            switch (bufferTarget)
            {
                case ComparePresentationBufferTarget.Ui:
                    _compareUiPresentationBuffer = composed;
                    break;
                case ComparePresentationBufferTarget.Static:
                    _compareStaticPresentationBuffer = composed;
                    break;
                default:
                    _comparePresentationBuffer = composed;
                    break;
            }
        }

        return composed;
    }

    /// <summary>
    /// True only if no render request and no new live frame have arrived since both generations
    /// were read.
    /// </summary>
    private bool IsComparePresentationCurrent(long compareGeneration, long liveGeneration)
    {
        return compareGeneration == Interlocked.Read(ref _compareRenderRequestId) &&
               liveGeneration == Interlocked.Read(ref _compareLiveFrameGeneration);
    }

    /// <summary>
    /// Records a camera frame for later compare work without composing it. Nothing is kept while
    /// compare is idle, and a buffer shorter than width×height×4 is ignored rather than copied.
    /// </summary>
    private void StoreLatestCompareLiveFrame(byte[] live, int width, int height)
    {
        bool needsFrame;
        lock (_compareStateGate)
            needsFrame = _compareLiveTrackingRequested || _compareReferenceFrame is not null;
        if (!needsFrame)
            return;

        var byteCount = checked(width * height * 4);
        if (live.Length < byteCount)
            return;

        lock (_compareLiveFrameGate)
        {
            if (_latestCompareLiveFrame is null || _latestCompareLiveFrame.Length != byteCount)
                _latestCompareLiveFrame = new byte[byteCount];
            Buffer.BlockCopy(live, 0, _latestCompareLiveFrame, 0, byteCount);
            _latestCompareLiveWidth = width;
            _latestCompareLiveHeight = height;
            Interlocked.Increment(ref _compareLiveFrameGeneration);
        }
    }

    /// <summary>
    /// Hands out a private clone of the latest live frame. If no consistent frame is stored, it
    /// returns an empty array with zero sizes and false.
    /// </summary>
    private bool TryCopyCompareLiveFrame(out byte[] frame, out int width, out int height)
    {
        lock (_compareLiveFrameGate)
        {
            width = _latestCompareLiveWidth;
            height = _latestCompareLiveHeight;
            // Non-positive sizes give a zero expected length, which fails the check below instead
            // of reaching the checked multiply.
            var expectedLength = width > 0 && height > 0 ? checked(width * height * 4) : 0;
            if (_latestCompareLiveFrame is null ||
                expectedLength <= 0 ||
                _latestCompareLiveFrame.Length != expectedLength)
            {
                frame = Array.Empty<byte>();
                width = 0;
                height = 0;
                return false;
            }

            frame = (byte[])_latestCompareLiveFrame.Clone();
            return true;
        }
    }

    /// <summary>
    /// Bumping the request id makes any in-flight composition stale. The pending flag records that
    /// a redraw is wanted. The compare-exchange starts a worker only if none is active, so many
    /// calls made while the worker is busy collapse into one more pass.
    /// </summary>
    private void RenderCurrentCompareFrame()
    {
        Interlocked.Increment(ref _compareRenderRequestId);
        Interlocked.Exchange(ref _compareRenderPending, 1);

        if (Interlocked.CompareExchange(ref _compareRenderWorkerActive, 1, 0) == 0)
            _ = Task.Run(ProcessCompareRenderLoopAsync);
    }

    /// <summary>
    /// Each pass clears the pending flag, copies the latest live frame, snapshots the settings,
    /// composes, and uploads if nothing newer was requested. The loop ends when a pass finds no new
    /// request pending.
    /// </summary>
    private async Task ProcessCompareRenderLoopAsync()
    {
        try
        {
            while (!_windowLifetimeCancellation.IsCancellationRequested &&
                   Interlocked.Exchange(ref _compareRenderPending, 0) != 0)
            {
                var requestId = Interlocked.Read(ref _compareRenderRequestId);
                byte[]? live;
                int width;
                int height;
                long liveGeneration;
                lock (_compareLiveFrameGate)
                {
                    width = _latestCompareLiveWidth;
                    height = _latestCompareLiveHeight;
                    var expectedLength = width > 0 && height > 0 ? checked(width * height * 4) : 0;
                    if (_latestCompareLiveFrame is null ||
                        expectedLength <= 0 ||
                        _latestCompareLiveFrame.Length != expectedLength)
                    {
                        // continue returns to the loop condition, where the pending flag has
                        // already been cleared. Without a new request, the loop therefore ends
                        // when no valid live frame exists.
                        continue;
                    }

                    // The live frame is copied into a reusable interaction buffer, so camera
                    // writes to _latestCompareLiveFrame cannot change pixels while Compose reads
                    // them.
                    if (_compareInteractionLiveBuffer is null ||
                        _compareInteractionLiveBuffer.Length != expectedLength)
                    {
                        _compareInteractionLiveBuffer = new byte[expectedLength];
                    }
                    Buffer.BlockCopy(
                        _latestCompareLiveFrame, 0, _compareInteractionLiveBuffer, 0, expectedLength);
                    live = _compareInteractionLiveBuffer;
                    liveGeneration = Interlocked.Read(ref _compareLiveFrameGeneration);
                }

                byte[]? reference;
                ComparePresentationMode mode;
                double opacity;
                int offsetX;
                int offsetY;
                bool liveOnLeft;
                bool blinkShowsReference;
                lock (_compareStateGate)
                {
                    reference = _compareReferenceFrame;
                    mode = _compareViewMode;
                    opacity = _compareReferenceOpacity;
                    offsetX = (int)Math.Round(_compareReferenceOffsetX);
                    offsetY = (int)Math.Round(_compareReferenceOffsetY);
                    liveOnLeft = _compareLiveOnLeft;
                    blinkShowsReference = _compareBlinkShowsReference;
                }

                var frame = live;
                // Equal to the expected length computed under the live lock, so a reference of
                // another resolution is left out and the plain live frame is shown.
                var dataLength = checked(width * height * 4);
                if (reference is not null &&
                    reference.Length == dataLength &&
                    mode != ComparePresentationMode.Live)
                {
                    frame = CompareFrameService.Compose(
                        reference,
                        live,
                        width,
                        height,
                        mode,
                        opacity,
                        offsetX,
                        offsetY,
                        liveOnLeft,
                        blinkShowsReference,
                        _compareInteractionPresentationBuffer);
                    // The interaction buffer is published only if this pass is still the newest
                    // request.
                    lock (_compareStateGate)
                    {
                        if (requestId == Interlocked.Read(ref _compareRenderRequestId))
                            _compareInteractionPresentationBuffer = frame;
                    }
                }

                // Awaiting the upload keeps at most one frame queued on the UI dispatcher at a
                // time. ConfigureAwait(false) keeps the loop on the thread pool.
                if (requestId == Interlocked.Read(ref _compareRenderRequestId))
                    await UploadCompareInteractionFrameAsync(frame, width, height, requestId, liveGeneration).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_windowLifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            ReportImageProcessingError("Compare interaction rendering", ex);
        }
        finally
        {
            // The active flag is cleared first and the pending flag is checked again afterwards.
            // This covers a request that set pending after the loop's last exchange but found the
            // worker still marked active and so did not start one.
            Interlocked.Exchange(ref _compareRenderWorkerActive, 0);
            if (!_windowLifetimeCancellation.IsCancellationRequested &&
                Volatile.Read(ref _compareRenderPending) != 0 &&
                Interlocked.CompareExchange(ref _compareRenderWorkerActive, 1, 0) == 0)
            {
                _ = Task.Run(ProcessCompareRenderLoopAsync);
            }
        }
    }

    /// <summary>
    /// Posts the frame to the UI thread at render priority and returns a task that completes after
    /// the post has run, or is cancelled when the window closes. On the UI thread, both generations
    /// are checked again, so a frame superseded while it was queued is not written to the bitmap.
    /// </summary>
    private Task UploadCompareInteractionFrameAsync(byte[] frame, int width, int height, long requestId, long liveGeneration)
    {
        var cancellationToken = _windowLifetimeCancellation.Token;
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.CompletedTask;
        }

        // RunContinuationsAsynchronously stops the awaiting render loop from resuming inline on
        // the UI thread when the result is set.
        var completion = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var cancellationRegistration = cancellationToken.Register(() =>
            completion.TrySetCanceled(cancellationToken));
        Dispatcher.UIThread.Post(
            () =>
            {
                try
                {
                    if (requestId == Interlocked.Read(ref _compareRenderRequestId) &&
                        liveGeneration == Interlocked.Read(ref _compareLiveFrameGeneration) &&
                        !_windowLifetimeCancellation.IsCancellationRequested)
                    {
                        WriteCameraBitmapPixels(frame, width, height, true, true);
                        CameraPreviewImage.InvalidateVisual();
                    }

                    completion.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                }
            },
            DispatcherPriority.Render);
        return AwaitDispatcherPostAsync(
            completion.Task,
            cancellationRegistration);
    }

    /// <summary>
    /// Removes the reference and resets every compare setting to its default: Live layer, 50%
    /// opacity, zero offsets, live on the left and blink showing live. The latest live frame is
    /// kept. An active drag ends without applying its pending sample, and any running alignment is
    /// cancelled.
    /// </summary>
    private void ClearCompareState(bool render)
    {
        EndCompareAlignmentDrag();
        _compareAlignmentCancellation?.Cancel();
        StopCompareBlinkTimer();
        lock (_compareStateGate)
        {
            _compareReferenceFrame = null;
            _comparePresentationBuffer = null;
            _compareUiPresentationBuffer = null;
            _compareStaticPresentationBuffer = null;
            _compareWidth = 0;
            _compareHeight = 0;
            _compareViewMode = ComparePresentationMode.Live;
            _compareReferenceOpacity = 0.5;
            _compareReferenceOffsetX = 0;
            _compareReferenceOffsetY = 0;
            _compareLiveOnLeft = true;
            _compareBlinkShowsReference = false;
        }

        if (render)
            RenderCurrentCompareFrame();
        UpdateCompareControls();
    }

    /// <summary>
    /// Drops the latest live compare frame and the temporary presentation buffers.
    /// When <paramref name="releaseBuffers"/> is set, the reference image and the
    /// compare settings are reset as well.
    /// </summary>
    private void ResetCompareFrameHistory(bool releaseBuffers)
    {
        // Blink is stopped only when the reference goes too, because blinking needs a reference.
        if (releaseBuffers)
            StopCompareBlinkTimer();

        // Invalidate already-started compositions and discard their live source clone.
        Interlocked.Increment(ref _compareRenderRequestId);
        // Clearing the pending flag means a busy render worker ends after its current pass instead
        // of starting another pass from data that is being dropped.
        Interlocked.Exchange(ref _compareRenderPending, 0);
        lock (_compareLiveFrameGate)
        {
            _latestCompareLiveFrame = null;
            _latestCompareLiveWidth = 0;
            _latestCompareLiveHeight = 0;
            _compareInteractionLiveBuffer = null;

            // A fresh generation makes every late result stale.
            Interlocked.Increment(ref _compareLiveFrameGeneration);
        }

        lock (_compareStateGate)
        {
            _comparePresentationBuffer = null;
            _compareUiPresentationBuffer = null;
            _compareStaticPresentationBuffer = null;
            _compareInteractionPresentationBuffer = null;
            if (releaseBuffers)
            {
                _compareReferenceFrame = null;
                _compareWidth = 0;
                _compareHeight = 0;
                _compareViewMode = ComparePresentationMode.Live;
                _compareReferenceOpacity = 0.5;
                _compareReferenceOffsetX = 0;
                _compareReferenceOffsetY = 0;
                _compareLiveOnLeft = true;
            }
        }
    }

    /// <summary>
    /// Only runs while the Compare page is shown. First every visible option button is enabled,
    /// then each one is narrowed down. The first two stay usable without a reference, but all
    /// buttons are locked while alignment runs.
    /// </summary>
    private void UpdateCompareControls()
    {
        if (_multiFeaturePage != MultiFeaturePage.Compare)
            return;

        var hasReference = HasCompareReference;
        SetCompareButtonsEnabled(true);
        MultiOption1Button.IsEnabled = !_compareAlignmentRunning;
        MultiOption2Button.IsEnabled = !_compareAlignmentRunning;
        // Starting at index 2 skips the first two entries of the list. Every later option requires
        // a reference.
        for (var i = 2; i < MultiOptionButtons.Count; i++)
            MultiOptionButtons[i].IsEnabled = hasReference && !_compareAlignmentRunning;

        // The two opacity buttons turn off at the ends of the range: MultiOption10 only works
        // above 0.1 and MultiOption11 only below 0.9.
        MultiOption10Button.IsEnabled =
            hasReference && !_compareAlignmentRunning && _compareReferenceOpacity > 0.1;
        MultiOption11Button.IsEnabled =
            hasReference && !_compareAlignmentRunning && _compareReferenceOpacity < 0.9;

        SetActionButtonContent(MultiOption6Button, _compareLiveOnLeft ? "LIVE L" : "LIVE R");

        // Reflect the current layer.
        SetToolButtonState(MultiOption3Button,  hasReference && _compareViewMode == ComparePresentationMode.Reference);
        SetToolButtonState(MultiOption4Button,  hasReference && _compareViewMode == ComparePresentationMode.Live);
        SetToolButtonState(MultiOption5Button,  hasReference && _compareViewMode == ComparePresentationMode.Split);
        // The side-swap button is highlighted together with Split, because its LIVE L / LIVE R
        // label only matters in that layer.
        SetToolButtonState(MultiOption6Button,  hasReference && _compareViewMode == ComparePresentationMode.Split);
        SetToolButtonState(MultiOption7Button,  hasReference && _compareViewMode == ComparePresentationMode.Mix);
        SetToolButtonState(MultiOption8Button, hasReference && _compareViewMode == ComparePresentationMode.Blink);

        UpdateCompareStatusText();
    }

    private void SetCompareButtonsEnabled(bool enabled)
    {
        foreach (var button in MultiOptionButtons)
            if (button.IsVisible)
                button.IsEnabled = enabled;
    }

    /// <summary>
    /// Builds the status line from the layer, the split side (Split only), opacity as a whole
    /// percentage and rounded offsets. For example, Split with live on the left and offsets 3.4 and
    /// -2 gives "SPLIT · LIVE L · OP … · ΔX 3 · ΔY -2". Mix adds the drag hint.
    /// </summary>
    private void UpdateCompareStatusText()
    {
        if (_multiFeaturePage != MultiFeaturePage.Compare)
            return;

        if (!HasCompareReference)
        {
            MultiFeatureStatusText.Text = "CAPTURE REF or LOAD REF";
            return;
        }

        MultiFeatureStatusText.Text =
            $"{_compareViewMode.ToString().ToUpperInvariant()} · " +
            (_compareViewMode == ComparePresentationMode.Split
                ? (_compareLiveOnLeft ? "LIVE L · " : "LIVE R · ")
                : string.Empty) +
            $"OP {_compareReferenceOpacity:P0} · " +
            $"ΔX {_compareReferenceOffsetX:0} · ΔY {_compareReferenceOffsetY:0}" +
            (_compareViewMode == ComparePresentationMode.Mix ? " · DRAG TO ALIGN" : string.Empty);
    }

    /// <summary>
    /// Stopping before starting restarts the interval, so the first toggle comes one full interval
    /// after the call.
    /// </summary>
    private void StartCompareBlinkTimer()
    {
        if (_compareBlinkTimer is null)
            return;

        _compareBlinkTimer.Stop();
        _compareBlinkTimer.Start();
    }

    private void StopCompareBlinkTimer()
    {
        _compareBlinkTimer?.Stop();
    }

    /// <summary>
    /// Stops itself once the layer is no longer Blink or the reference is gone. Otherwise it flips
    /// which layer Compose shows and requests a redraw.
    /// </summary>
    private void OnCompareBlinkTimerTick(object? sender, EventArgs e)
    {
        lock (_compareStateGate)
        {
            if (_compareViewMode != ComparePresentationMode.Blink || _compareReferenceFrame is null)
            {
                StopCompareBlinkTimer();
                return;
            }

            _compareBlinkShowsReference = !_compareBlinkShowsReference;
        }

        RenderCurrentCompareFrame();
        UpdateCompareStatusText();
    }

    /// <summary>
    /// A drag starts only in the Mix layer, with a reference, with no measurement tool active and
    /// with the left button down. Returning false lets the caller handle the press in some other
    /// way.
    /// </summary>
    private bool HandleComparePointerPressed(PointerPressedEventArgs e)
    {
        if (_multiFeaturePage != MultiFeaturePage.Compare ||
            _compareViewMode != ComparePresentationMode.Mix ||
            !HasCompareReference ||
            _activeMeasurementTool != MeasurementTool.None ||
            !e.GetCurrentPoint(ImageViewport).Properties.IsLeftButtonPressed)
        {
            return false;
        }

        _compareAlignmentDragging = true;
        _lastCompareAlignmentPosition = e.GetPosition(ImageViewport);
        _latestCompareAlignmentPosition = _lastCompareAlignmentPosition;
        _compareAlignmentPositionPending = false;
        // Capturing the pointer keeps move and release events arriving even when the cursor leaves
        // the viewport.
        e.Pointer.Capture(ImageViewport);
        ImageViewport.Cursor = _imagePanCursor;
        return true;
    }

    private bool HandleComparePointerMoved(PointerEventArgs e)
    {
        if (!_compareAlignmentDragging)
            return false;

        // Keep only the most recent pointer sample and apply it once on the
        // UI timer, so a burst of move events does not queue a long series
        // of compare redraws.
        _latestCompareAlignmentPosition = e.GetPosition(ImageViewport);
        // The timer is started only when idle, so it fires once per burst of moves and then stops
        // itself in its tick handler.
        _compareAlignmentPositionPending = true;
        var timer = _compareAlignmentUpdateTimer;
        if (timer is not null && !timer.IsEnabled)
            timer.Start();
        return true;
    }

    /// <summary>
    /// Applies the newest sample, then stops. The next pointer move starts the timer again.
    /// </summary>
    private void OnCompareAlignmentUpdateTimerTick(object? sender, EventArgs e)
    {
        ApplyLatestCompareAlignmentPosition();
        _compareAlignmentUpdateTimer?.Stop();
    }

    /// <summary>
    /// Turns the movement since the last applied sample into a reference offset in image pixels.
    /// Viewport distance is divided by the display scale, so a 20-unit drag at scale 2 moves the
    /// reference 10 pixels. The 0.0001 floor avoids dividing by zero, and fractional offsets
    /// accumulate until composition rounds them.
    /// </summary>
    private void ApplyLatestCompareAlignmentPosition()
    {
        if (!_compareAlignmentDragging || !_compareAlignmentPositionPending)
            return;

        _compareAlignmentPositionPending = false;
        var delta = _latestCompareAlignmentPosition - _lastCompareAlignmentPosition;
        _lastCompareAlignmentPosition = _latestCompareAlignmentPosition;

        var scale = Math.Max(0.0001, _imageScale);
        lock (_compareStateGate)
        {
            _compareReferenceOffsetX += delta.X / scale;
            _compareReferenceOffsetY += delta.Y / scale;
        }

        RenderCurrentCompareFrame();
        UpdateCompareStatusText();
    }

    /// <summary>
    /// The timer is stopped and the last pending sample applied before the drag ends, so the final
    /// pointer position is not lost.
    /// </summary>
    private bool HandleComparePointerReleased(PointerReleasedEventArgs e)
    {
        if (!_compareAlignmentDragging)
            return false;

        _compareAlignmentUpdateTimer?.Stop();
        ApplyLatestCompareAlignmentPosition();
        e.Pointer.Capture(null);
        EndCompareAlignmentDrag();
        UpdateCompareControls();
        return true;
    }

    /// <summary>
    /// With applyPending false, the default, any unapplied sample is discarded. ClearCompareState
    /// relies on this when it drops the reference.
    /// </summary>
    private void EndCompareAlignmentDrag(bool applyPending = false)
    {
        if (!_compareAlignmentDragging)
            return;

        _compareAlignmentUpdateTimer?.Stop();
        if (applyPending)
            ApplyLatestCompareAlignmentPosition();
        _compareAlignmentPositionPending = false;
        _compareAlignmentDragging = false;
        ImageViewport.Cursor = null;
        UpdateCompareStatusText();
    }

    /// <summary>
    /// Narrow integration surface for the engineering window.  It does not expose
    /// the whole microscope ViewModel or permit arbitrary callers to reconfigure hardware.
    /// </summary>
    internal CancellationToken EngineeringLifetimeToken => _windowLifetimeCancellation.Token;
    internal bool EngineeringCameraRunning => IsAnyCameraRunning;
    internal bool EngineeringLedControlReady => _serial.IsControlReady;
    /// <summary>
    /// Shutdown counts as started if any of the three flags or the cancelled lifetime token is set.
    /// </summary>
    internal bool EngineeringShutdownStarted =>
        _safeShutdownStarted || _closingAfterSafeShutdown || _windowLifetimeCancellation.IsCancellationRequested;
    internal CameraResolutionOption? EngineeringCurrentResolution => _selectedResolutionOption;
    internal string EngineeringApplicationVersion => ApplicationVersionLabel;

    /// <summary>
    /// True while an engineering hardware test holds exclusive control.
    /// </summary>
    internal bool IsEngineeringHardwareOperationInProgress =>
        Volatile.Read(ref _engineeringHardwareOperationInProgress) != 0;

    /// <summary>
    /// Gives an engineering hardware test exclusive control of the camera or the
    /// LED controller, if no other camera or hardware operation is active.
    /// </summary>
    internal bool TryBeginEngineeringHardwareOperation(
        EngineeringHardwareOperation operation,
        out string error)
    {
        // Checks in order: shutdown, other busy camera work, a running camera with a selected
        // source and resolution, and for LED lag a ready serial controller. The atomic claim comes
        // last, so a failed check never leaves the flag set, and two concurrent callers cannot
        // both win.
        error = string.Empty;
        if (_safeShutdownStarted || _closingAfterSafeShutdown || _windowLifetimeCancellation.IsCancellationRequested)
        {
            error = "UM Viewer is shutting down.";
            return false;
        }

        if (_cameraOperationInProgress ||
            _usbResetInProgress ||
            _fullRangeAfInProgress ||
            _fullRangeAfRoiSetup ||
            _edfAutomaticCancellation is not null ||
            _autoCalibrationBusy)
        {
            error = "Another camera or hardware operation is active.";
            return false;
        }

        if (!IsAnyCameraRunning || _selectedCameraSource is null || _selectedResolutionOption is null)
        {
            error = "Start a live camera before running this engineering test.";
            return false;
        }

        if (operation == EngineeringHardwareOperation.LedLag && !_serial.IsControlReady)
        {
            error = "The CP2102 microscope controller is not ready.";
            return false;
        }

        if (Interlocked.CompareExchange(ref _engineeringHardwareOperationInProgress, 1, 0) != 0)
        {
            error = "Another Engineering Mode hardware test is already active.";
            return false;
        }

        StatusMessageText.Text = operation switch
        {
            EngineeringHardwareOperation.LedLag => "Engineering LED lag test has exclusive hardware control.",
            EngineeringHardwareOperation.ResolutionBenchmark =>
                "Engineering resolution benchmark has exclusive camera control.",
            _ => "Engineering burn-in has exclusive camera control."
        };
        SetCameraControls(false, IsAnyCameraRunning);
        return true;
    }

    internal void EndEngineeringHardwareOperation()
    {
        // Releases the claim unconditionally. The camera controls are refreshed only while the
        // window is not shutting down.
        Interlocked.Exchange(ref _engineeringHardwareOperationInProgress, 0);
        if (!_safeShutdownStarted && !_closingAfterSafeShutdown)
            SetCameraControls(false, IsAnyCameraRunning);
    }

    /// <summary>
    /// Returns a copy of the resolution options of the selected camera, so the
    /// caller may keep iterating while the main UI changes its own lists.
    /// </summary>
    internal IReadOnlyList<CameraResolutionOption> GetEngineeringResolutionOptions()
    {
        // Without a selected camera an empty array is returned rather than null.
        return _selectedCameraSource is not null
            ? GetResolutionSelectorOptions(_selectedCameraSource, _selectedResolutionOption).ToArray()
            : Array.Empty<CameraResolutionOption>();
    }

    /// <summary>
    /// Captures a snapshot of the selected camera: device, capture geometry,
    /// preview size and requested frame rates.
    /// </summary>
    internal CameraPipelineDescriptor? GetEngineeringCameraDescriptor()
    {
        // Returns null without a selected source and resolution, or when the resolution carries
        // neither a UVC nor an Rpi mode. If both modes are present, UVC is used.
        if (_selectedCameraSource is not { } source ||
            _selectedResolutionOption is not { } resolution)
        {
            return null;
        }

        int captureWidth;
        int captureHeight;
        double captureFps;
        string pixelFormat;
        string deviceName;
        string devicePath;
        string captureInterface;

        var uvcMode = resolution.UvcMode;
        if (uvcMode is not null)
        {
            captureWidth = uvcMode.Width;
            captureHeight = uvcMode.Height;
            captureFps = uvcMode.FrameRate;
            pixelFormat = uvcMode.PixelFormat;
            deviceName = source.UvcDevice?.DisplayName ?? source.DisplayName;
            devicePath = source.UvcDevice?.DevicePath ?? string.Empty;
            captureInterface = "USB UVC / V4L2 / FFmpeg";
        }
        else if (resolution.RpiMode is { } rpiMode)
        {
            captureWidth = rpiMode.Width;
            captureHeight = rpiMode.Height;
            captureFps = rpiMode.FrameRate;
            pixelFormat = "YUV420 -> BGRA";
            deviceName = source.RpiDevice?.SensorDisplayName ?? source.DisplayName;
            // The path is the libcamera index with a prefix, so index 0 becomes "libcamera:0".
            devicePath = source.RpiDevice is null ? string.Empty : "libcamera:" + source.RpiDevice.Index;
            captureInterface = "MIPI CSI / rpicam / FFmpeg";
        }
        else
        {
            return null;
        }

        // Before any frame has been rendered, the display frame size is reported as the preview
        // size.
        var previewWidth = _lastRenderedFrameWidth > 0 ? _lastRenderedFrameWidth : _displayCameraFrameWidth;
        var previewHeight = _lastRenderedFrameHeight > 0 ? _lastRenderedFrameHeight : _displayCameraFrameHeight;

        // The USB UVC backend's pipeline rate is capped at 30, so 60 fps reports 30 and 15 fps
        // stays 15. Other backends report the capture rate unchanged.
        var uvcBackendFps = source.Backend == CameraBackend.UsbUvc
            ? Math.Min(30.0, captureFps)
            : captureFps;

        return new CameraPipelineDescriptor
        {
            Backend = source.Backend,
            Interface = captureInterface,
            DeviceName = deviceName,
            DevicePath = devicePath,
            PixelFormat = pixelFormat,
            CaptureWidth = captureWidth,
            CaptureHeight = captureHeight,
            PreviewWidth = previewWidth,
            PreviewHeight = previewHeight,
            RequestedFps = captureFps,
            PipelineRequestedFps = uvcBackendFps
        };
    }
}
