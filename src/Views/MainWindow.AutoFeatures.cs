/*
 * Runs the AUTO geometry tools. A toolbar button picks a feature, and the current frame is
 * captured once as a still source; if the display was not frozen, it is frozen on that frame.
 * Short left clicks on the overlay then run a detection against that source on a worker thread.
 * Shared fields hold the active feature, the captured source, the results for each feature, an ROI
 * fraction for each feature and a request counter. Every reset, clear or new detection increments
 * that counter, so an outcome that finishes after being superseded is dropped. Two-result features
 * keep a first and a second selection, and an optional lock decides which one the next click
 * replaces.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using UMViewer.Windows.Imaging;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Kinds of AUTO tool. None means no session is active, and the per-feature lookups return
        /// zero for it.
        /// </summary>
        private enum AutoGeometryFeature
        {
            None,
            ParallelLine,
            TwoEdge,
            Circle,
            TwoCircle,
            Rectangle,
            Shape
        }

        /// <summary>
        /// Maps the pressed toolbar button to a feature and refuses loaded video. Reopening the
        /// same feature while a source exists keeps its source and results and only shows the
        /// overlay again. Any other case clears the old session and captures a fresh source before
        /// the overlay becomes active.
        /// </summary>
        private void OpenAutoGeometryFeature(Button button, string title)
        {
            AutoGeometryFeature feature = button == AutoLineButton ? AutoGeometryFeature.ParallelLine :
                button == AutoTwoEdgeButton ? AutoGeometryFeature.TwoEdge :
                button == AutoCircleButton ? AutoGeometryFeature.Circle :
                button == AutoTwoCircleButton ? AutoGeometryFeature.TwoCircle :
                button == AutoRectangleButton ? AutoGeometryFeature.Rectangle :
                button == AutoShapeButton ? AutoGeometryFeature.Shape :
                AutoGeometryFeature.None;
            // Reached when the button is none of the six AUTO buttons.
            if (feature == AutoGeometryFeature.None)
            {
                AutoFeatureStatusText.Text = "Unknown AUTO function.";
                return;
            }

            // Only the presentation is hidden here, so any existing source and results stay in
            // memory.
            if (_loadedMediaActive && _loadedMediaIsVideo)
            {
                SuspendAutoGeometryPresentation();
                AutoFeatureStatusText.Text = "AUTO requires LIVE, FRZ or a loaded still image; loaded video is not supported.";
                StatusMessageText.Text = AutoFeatureStatusText.Text;
                UpdateAutoGeometryControls();
                return;
            }

            // Switching features, or having no source, starts over. With restoreLive true, the
            // clear resumes live display if the earlier session was the one that froze it.
            if (_autoGeometryFeature != feature || _autoGeometrySource == null)
            {
                ClearAutoGeometrySession(restoreLive: true);
                _autoGeometryFeature = feature;
                try
                {
                    CaptureAutoGeometrySource();
                    ResetCurrentAutoGeometryResult();
                }
                catch (Exception ex)
                {
                    // Leaving the feature at None means the next press of any AUTO button passes
                    // the check above and retries the capture.
                    _autoGeometryFeature = AutoGeometryFeature.None;
                    AutoFeatureStatusText.Text = ex.Message;
                    StatusMessageText.Text = "AUTO > " + title + ": " + ex.Message;
                    UpdateAutoGeometryControls();
                    return;
                }
            }

            // Unpausing restores the measurement cursor, and hit testing lets the overlay receive
            // the pointer events handled below.
            _autoGeometryPresentationVisible = true;
            SetAutoGeometryPointerPaused(false);
            AutoGeometryOverlay.IsHitTestVisible = true;
            UpdateAutoGeometryControls();
            RedrawAutoGeometryOverlay();
            string instruction = GetAutoGeometryInstruction();
            AutoFeatureStatusText.Text = instruction;
            StatusMessageText.Text = "AUTO > " + title + ": " + instruction;
        }

        /// <summary>
        /// Builds the detection source from the AIP frame when the snapshot has one, otherwise from
        /// the raw frame. When the current mode or gamma has an effect, it applies the same
        /// processing as the live preview. It then freezes the display on the raw frame if it was
        /// not frozen already.
        /// </summary>
        private void CaptureAutoGeometrySource()
        {
            var snapshot = TakePixelSnapshot();
            // ToArray gives a separate array, so the processing below and the stored source do not
            // write into the snapshot buffers.
            byte[] pixels = (snapshot.AipFrame ?? snapshot.RawFrame).ToArray();
            if (HasImageProcessingEffect(snapshot.Mode, snapshot.GammaLevel))
            {
                // Process reads from pixels and writes into this buffer of the same length, which
                // then replaces pixels.
                byte[] processed = new byte[pixels.Length];
                _imageProcessing.Process(pixels, processed, snapshot.Width, snapshot.Height, snapshot.Mode,
                    snapshot.BinaryThreshold, GetImageProcessingRegion(snapshot.Width, snapshot.Height),
                    gammaLevel: snapshot.GammaLevel, execution: ImageProcessingExecution.LivePreview);
                pixels = processed;
            }

            _autoGeometrySource = new System.Windows.Media.Imaging.BitmapSource(pixels, snapshot.Width, snapshot.Height);
            // True only when this capture is what stops a running camera display.
            // ClearAutoGeometrySession resumes live display only in that case, so a freeze the
            // user set beforehand is left alone.
            _autoGeometryFrozeLive = !_isFrozen && IsAnyCameraRunning;
            if (!_isFrozen)
            {
                // The frozen buffer, its size and the frozen flag are all written under
                // _cameraFrameLock, so code taking the same lock sees them change together. The
                // raw frame is stored, not the processed one, and any earlier processed frozen
                // frame is dropped.
                lock (_cameraFrameLock)
                {
                    _frozenCameraFrame = snapshot.RawFrame.ToArray();
                    _frozenProcessedCameraFrame = null;
                    _frozenFrameWidth = snapshot.Width;
                    _frozenFrameHeight = snapshot.Height;
                    _isFrozen = true;
                    _frozenCaptureStoppedLiveStream = false;
                }

                // The rest of the window is told about the new freeze: the analysis source is
                // invalidated and refreshed at once, the freeze button state is updated and the
                // inspection window is synchronised.
                InvalidateAnalysisSource();
                RequestAnalysisRefresh(force: true);
                SetFreezeButtonState(true, false);
                SynchronizeInspectionWindow("AUTO FRZ");
            }
        }

        /// <summary>
        /// Hides the overlay and stops its input without touching the source or any results, which
        /// is why reopening the feature can show them again. The pause flag and any pending press
        /// are reset as well.
        /// </summary>
        private void SuspendAutoGeometryPresentation()
        {
            _autoGeometryPresentationVisible = false;
            _autoGeometryPointerPaused = false;
            _autoGeometryGuidePoint = null;
            _autoGeometryPointerDown = null;
            AutoGeometryOverlay.IsHitTestVisible = false;
            AutoGeometryOverlay.Cursor = null;
            AutoGeometryOverlay.Children.Clear();
        }

        /// <summary>
        /// Ends the whole session. Incrementing the request id makes any detection still running
        /// discard its outcome, and because that detection's finally block then skips clearing the
        /// busy flag, the flag is cleared here.
        /// </summary>
        private void ClearAutoGeometrySession(bool restoreLive)
        {
            Interlocked.Increment(ref _autoGeometryRequestId);
            // Read before _autoGeometryFrozeLive is reset two lines below; otherwise the live
            // restore could never happen.
            bool shouldRestoreLive = restoreLive && _autoGeometryFrozeLive;
            _autoGeometryBusy = false;
            _autoGeometryFrozeLive = false;
            _autoGeometryFeature = AutoGeometryFeature.None;
            _autoGeometrySource = null;
            _autoGeometryGuidePoint = null;
            _autoLineFirstEdge = null;
            _autoLineSecondEdge = null;
            _autoLinePair = null;
            _autoLockedSelectionIndex = null;
            _autoCircleResult = null;
            _autoTwoCircleFirst = null;
            _autoTwoCircleSecond = null;
            _autoRectangleResult = null;
            _autoShapeResult = null;
            SuspendAutoGeometryPresentation();
            if (shouldRestoreLive)
            {
                ResumeLiveDisplayState();
                SynchronizeInspectionWindow(null);
            }
            UpdateAutoGeometryControls();
        }

        /// <summary>
        /// Clears only the active feature's results and keeps the captured source. The increment
        /// cancels, in effect, any detection in flight, and the busy flag is cleared for the same
        /// reason as in ClearAutoGeometrySession.
        /// </summary>
        private void ResetCurrentAutoGeometryResult()
        {
            Interlocked.Increment(ref _autoGeometryRequestId);
            _autoGeometryBusy = false;
            switch (_autoGeometryFeature)
            {
                // The selection lock only applies to the two-result features, so only those cases
                // clear it.
                case AutoGeometryFeature.ParallelLine:
                case AutoGeometryFeature.TwoEdge:
                    _autoLineFirstEdge = null;
                    _autoLineSecondEdge = null;
                    _autoLinePair = null;
                    _autoLockedSelectionIndex = null;
                    break;
                case AutoGeometryFeature.Circle:
                    _autoCircleResult = null;
                    break;
                case AutoGeometryFeature.TwoCircle:
                    _autoTwoCircleFirst = null;
                    _autoTwoCircleSecond = null;
                    _autoLockedSelectionIndex = null;
                    break;
                case AutoGeometryFeature.Rectangle:
                    _autoRectangleResult = null;
                    break;
                case AutoGeometryFeature.Shape:
                    _autoShapeResult = null;
                    break;
            }
            UpdateAutoGeometryControls();
            RedrawAutoGeometryOverlay();
        }

        /// <summary>
        /// Starts a new measurement on the same frozen source. The guide point is dropped so no
        /// stale ROI is drawn until the pointer moves.
        /// </summary>
        private void OnAutoNewClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            SetAutoGeometryPointerPaused(false);
            _autoGeometryGuidePoint = null;
            ResetCurrentAutoGeometryResult();
            string instruction = GetAutoGeometryInstruction();
            AutoFeatureStatusText.Text = instruction;
            StatusMessageText.Text = "AUTO NEW: " + instruction;
        }

        /// <summary>
        /// Resets in the same way as NEW; only the messages differ.
        /// </summary>
        private void OnAutoCancelClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            SetAutoGeometryPointerPaused(false);
            _autoGeometryGuidePoint = null;
            ResetCurrentAutoGeometryResult();
            AutoFeatureStatusText.Text = "Current detection cancelled; the frozen source is retained and the search ROI is cleared.";
            StatusMessageText.Text = "AUTO detection cancelled; move the pointer and click to restart.";
        }

        /// <summary>
        /// Clearing also resumes live display when this session froze it, and returns the workspace
        /// to its home state.
        /// </summary>
        private void OnAutoClearClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            ClearAutoGeometrySession(restoreLive: true);
            ResetAutoWorkspaceToHome();
            StatusMessageText.Text = "AUTO result and source cleared; LIVE resumed when applicable.";
        }

        /// <summary>
        /// 0.80 and 1.25 are reciprocals, so one step smaller followed by one step larger returns
        /// to the same fraction unless a clamp intervened.
        /// </summary>
        private void OnAutoRoiSmallerClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            ChangeAutoGeometryRoi(0.80d);
        }

        private void OnAutoRoiLargerClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            ChangeAutoGeometryRoi(1.25d);
        }

        /// <summary>
        /// Scales the active feature's ROI fraction and clamps it. Line features may grow to 0.08
        /// and the others to 0.03; for example, a circle fraction of 0.025 × 1.25 = 0.03125 is
        /// stored as 0.03. The old result is cleared after the change, and a current value of 0 (no
        /// feature) makes the call do nothing.
        /// </summary>
        private void ChangeAutoGeometryRoi(double factor)
        {
            double current = GetCurrentAutoGeometryRoiFraction();
            if (current <= 0d)
            {
                return;
            }

            double minimum = GetMinimumAutoGeometryRoiFraction();
            double maximum = _autoGeometryFeature == AutoGeometryFeature.ParallelLine ||
                _autoGeometryFeature == AutoGeometryFeature.TwoEdge ? 0.08d : 0.03d;
            SetCurrentAutoGeometryRoiFraction(Math.Clamp(current * factor, minimum, maximum));
            ResetCurrentAutoGeometryResult();
            string roiText = GetAutoGeometryRoiLabel();
            AutoFeatureStatusText.Text = roiText + " · " + GetAutoGeometryInstruction();
            StatusMessageText.Text = "AUTO search " + roiText + "; previous result cleared.";
        }

        /// <summary>
        /// Each feature keeps its own fraction, so resizing one tool's ROI leaves the others
        /// unchanged. None yields 0, which ChangeAutoGeometryRoi treats as nothing to change.
        /// </summary>
        private double GetCurrentAutoGeometryRoiFraction()
        {
            return _autoGeometryFeature == AutoGeometryFeature.ParallelLine ? _autoLineRoiFraction :
                _autoGeometryFeature == AutoGeometryFeature.TwoEdge ? _autoTwoEdgeRoiFraction :
                _autoGeometryFeature == AutoGeometryFeature.Circle ? _autoCircleRoiFraction :
                _autoGeometryFeature == AutoGeometryFeature.TwoCircle ? _autoTwoCircleRoiFraction :
                _autoGeometryFeature == AutoGeometryFeature.Rectangle ? _autoRectangleRoiFraction :
                _autoGeometryFeature == AutoGeometryFeature.Shape ? _autoShapeRoiFraction :
                0d;
        }

        /// <summary>
        /// With None no field is written.
        /// </summary>
        private void SetCurrentAutoGeometryRoiFraction(double value)
        {
            switch (_autoGeometryFeature)
            {
                case AutoGeometryFeature.ParallelLine:
                    _autoLineRoiFraction = value;
                    break;
                case AutoGeometryFeature.TwoEdge:
                    _autoTwoEdgeRoiFraction = value;
                    break;
                case AutoGeometryFeature.Circle:
                    _autoCircleRoiFraction = value;
                    break;
                case AutoGeometryFeature.TwoCircle:
                    _autoTwoCircleRoiFraction = value;
                    break;
                case AutoGeometryFeature.Rectangle:
                    _autoRectangleRoiFraction = value;
                    break;
                case AutoGeometryFeature.Shape:
                    _autoShapeRoiFraction = value;
                    break;
            }
        }

        /// <summary>
        /// Shows "ROI --" before any source exists; otherwise shows the pixel radius rounded to a
        /// whole number in the current culture.
        /// </summary>
        private string GetAutoGeometryRoiLabel()
        {
            if (_autoGeometrySource == null)
            {
                return "ROI --";
            }

            double radius = GetAutoGeometrySearchRadiusPixels();
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, "ROI R {0:0} px", radius);
        }

        /// <summary>
        /// Turns the active fraction into pixels using the source size. Line features ask
        /// AutoLineEngine for a search radius, and the other features ask their own engine for an
        /// edge influence radius. Circle and TwoCircle share AutoCircleEngine but keep separate
        /// fractions.
        /// </summary>
        private double GetAutoGeometrySearchRadiusPixels()
        {
            var source = _autoGeometrySource;
            if (source == null)
            {
                return 0d;
            }
            if (_autoGeometryFeature == AutoGeometryFeature.ParallelLine ||
                _autoGeometryFeature == AutoGeometryFeature.TwoEdge)
            {
                return AutoLineEngine.GetSearchRadius(source.PixelWidth, source.PixelHeight,
                    _autoGeometryFeature == AutoGeometryFeature.TwoEdge ? _autoTwoEdgeRoiFraction : _autoLineRoiFraction);
            }

            return _autoGeometryFeature == AutoGeometryFeature.Circle ?
                AutoCircleEngine.GetEdgeInfluenceRadius(source.PixelWidth, source.PixelHeight, _autoCircleRoiFraction) :
                _autoGeometryFeature == AutoGeometryFeature.TwoCircle ?
                AutoCircleEngine.GetEdgeInfluenceRadius(source.PixelWidth, source.PixelHeight, _autoTwoCircleRoiFraction) :
                _autoGeometryFeature == AutoGeometryFeature.Rectangle ?
                AutoRectangleEngine.GetEdgeInfluenceRadius(source.PixelWidth, source.PixelHeight, _autoRectangleRoiFraction) :
                _autoGeometryFeature == AutoGeometryFeature.Shape ?
                AutoShapeEngine.GetEdgeInfluenceRadius(source.PixelWidth, source.PixelHeight, _autoShapeRoiFraction) :
                0d;
        }

        /// <summary>
        /// For line features the lower bound is 8 pixels of the shorter image side. On 1920×1080
        /// that gives 8 / 1080 ≈ 0.0074; on a 50-pixel side, 0.16 is clamped to 0.08. Capping at
        /// 0.08 keeps this minimum no larger than the 0.08 maximum in ChangeAutoGeometryRoi, which
        /// Math.Clamp requires. Math.Max(1, …) avoids dividing by zero for an empty image.
        /// </summary>
        private double GetMinimumAutoGeometryRoiFraction()
        {
            if (_autoGeometryFeature == AutoGeometryFeature.ParallelLine ||
                _autoGeometryFeature == AutoGeometryFeature.TwoEdge)
            {
                var source = _autoGeometrySource;
                return source == null ? 0.004d : Math.Clamp(8d / Math.Max(1d,
                    Math.Min(source.PixelWidth, source.PixelHeight)), 0.001d, 0.08d);
            }
            return 0.004d;
        }

        /// <summary>
        /// Lock button 1 maps to selection index 0, and button 2 below maps to index 1.
        /// </summary>
        private void OnAutoLock1Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            ToggleAutoGeometryLock(0);
        }

        private void OnAutoLock2Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            ToggleAutoGeometryLock(1);
        }

        /// <summary>
        /// Locks or unlocks one of the two selections. Only works while a complete pair exists and
        /// the index is 0 or 1. Locking clears the guide point and unpauses the pointer so the next
        /// click can pick the replacement at once.
        /// </summary>
        private void ToggleAutoGeometryLock(int selectionIndex)
        {
            if (!CanLockAutoGeometryPair || selectionIndex < 0 || selectionIndex > 1)
            {
                return;
            }

            // Pressing the already locked selection again releases the lock; pressing the other
            // one moves the lock to it.
            _autoLockedSelectionIndex = _autoLockedSelectionIndex == selectionIndex ? (int?)null : selectionIndex;
            if (_autoLockedSelectionIndex.HasValue)
            {
                _autoGeometryGuidePoint = null;
                SetAutoGeometryPointerPaused(false);
            }

            string name = GetAutoGeometryFeatureLabel(_autoGeometryFeature);
            string status = _autoLockedSelectionIndex == 0
                ? name + ": selection 1 locked; the next click replaces selection 2"
                : _autoLockedSelectionIndex == 1
                    ? name + ": selection 2 locked; the next click replaces selection 1"
                    : name + ": lock released; click near either result to replace it";
            AutoFeatureStatusText.Text = status;
            StatusMessageText.Text = status;
            UpdateAutoGeometryControls();
            RedrawAutoGeometryOverlay();
        }

        /// <summary>
        /// Line features test the pair object rather than both edges, while TwoCircle needs both
        /// circles.
        /// </summary>
        private bool CanLockAutoGeometryPair
        {
            get
            {
                return ((_autoGeometryFeature == AutoGeometryFeature.ParallelLine ||
                    _autoGeometryFeature == AutoGeometryFeature.TwoEdge) && _autoLinePair != null) ||
                    (_autoGeometryFeature == AutoGeometryFeature.TwoCircle &&
                     _autoTwoCircleFirst != null && _autoTwoCircleSecond != null);
            }
        }

        /// <summary>
        /// Any pending press is dropped, so a button released after pausing cannot trigger a
        /// detection. A paused overlay shows the default cursor.
        /// </summary>
        private void SetAutoGeometryPointerPaused(bool paused)
        {
            _autoGeometryPointerPaused = paused;
            _autoGeometryPointerDown = null;
            AutoGeometryOverlay.Cursor = paused ? null : _measurementCursor;
        }

        /// <summary>
        /// Treats a left click within 20 display pixels of a result centre as a lock toggle, and
        /// the nearer centre wins. For example, with the first centre 12 px away and the second 8
        /// px away, the first test fails because 12 &gt; 8, and the second toggles lock 2. On an
        /// exact tie, the first selection wins.
        /// </summary>
        private bool TryToggleAutoGeometryLockAt(Point displayPoint)
        {
            if (!CanLockAutoGeometryPair)
            {
                return false;
            }

            if (_autoGeometryFeature == AutoGeometryFeature.ParallelLine ||
                _autoGeometryFeature == AutoGeometryFeature.TwoEdge)
            {
                double first = DistanceToDisplayedResultHandle(displayPoint, _autoLineFirstEdge?.Centre);
                double second = DistanceToDisplayedResultHandle(displayPoint, _autoLineSecondEdge?.Centre);
                if (first <= 20d && first <= second)
                {
                    ToggleAutoGeometryLock(0);
                    return true;
                }
                if (second <= 20d)
                {
                    ToggleAutoGeometryLock(1);
                    return true;
                }
                return false;
            }

            if (_autoGeometryFeature == AutoGeometryFeature.TwoCircle)
            {
                double first = DistanceToDisplayedResultHandle(displayPoint, _autoTwoCircleFirst?.Centre);
                double second = DistanceToDisplayedResultHandle(displayPoint, _autoTwoCircleSecond?.Centre);
                if (first <= 20d && first <= second)
                {
                    ToggleAutoGeometryLock(0);
                    return true;
                }
                if (second <= 20d)
                {
                    ToggleAutoGeometryLock(1);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns positive infinity when there is no point or it cannot be mapped to the display,
        /// so that handle can never pass the 20-pixel test.
        /// </summary>
        private double DistanceToDisplayedResultHandle(Point displayPoint, System.Windows.Point? imagePoint)
        {
            return imagePoint.HasValue && TryImageToDisplay(ToImage(imagePoint.Value), out Point centre)
                ? DisplayDistance(displayPoint, centre) : double.PositiveInfinity;
        }

        /// <summary>
        /// Ignores presses while hidden or while a detection runs. A right press pauses the pointer
        /// the first time and leaves the selection the second time, keeping results. A left press
        /// first tries a lock toggle, so locks work even while paused. Otherwise it records the
        /// press position, but only over the image, for the release handler.
        /// </summary>
        private void OnAutoGeometryPointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (!_autoGeometryPresentationVisible || _autoGeometryBusy)
            {
                return;
            }

            var point = e.GetCurrentPoint(AutoGeometryOverlay);
            var properties = point.Properties;
            Point displayPoint = e.GetPosition(AutoGeometryOverlay);
            if (properties.IsRightButtonPressed)
            {
                if (!_autoGeometryPointerPaused)
                {
                    _autoGeometryGuidePoint = null;
                    SetAutoGeometryPointerPaused(true);
                    RedrawAutoGeometryOverlay();
                    AutoFeatureStatusText.Text = "Search ROI hidden; the pointer is released for the AUTO controls. Right-click again to leave this selection.";
                    StatusMessageText.Text = AutoFeatureStatusText.Text;
                }
                else
                {
                    SuspendAutoGeometryPresentation();
                    ResetAutoWorkspaceToHome();
                    StatusMessageText.Text = "AUTO selection left; the current result is retained.";
                }
                e.Handled = true;
                return;
            }

            if (!properties.IsLeftButtonPressed)
            {
                return;
            }

            if (TryToggleAutoGeometryLockAt(displayPoint))
            {
                e.Handled = true;
                return;
            }
            if (_autoGeometryPointerPaused)
            {
                return;
            }

            if (!TryDisplayToImage(displayPoint, out _))
            {
                return;
            }

            // Capturing the pointer makes the release reach the overlay even if the pointer has
            // moved off it.
            _autoGeometryPointerDown = displayPoint;
            e.Pointer.Capture(AutoGeometryOverlay);
            e.Handled = true;
        }

        /// <summary>
        /// Moves the guide point that marks the search ROI, but only while unpaused and over the
        /// image. The event is left unhandled while the middle or right button is held.
        /// </summary>
        private void OnAutoGeometryPointerMoved(object sender, PointerEventArgs e)
        {
            if (!_autoGeometryPresentationVisible || _autoGeometrySource == null)
            {
                return;
            }

            if (_autoGeometryPointerPaused)
            {
                return;
            }

            Point displayPoint = e.GetPosition(AutoGeometryOverlay);
            if (TryDisplayToImage(displayPoint, out ImageCoordinate image))
            {
                _autoGeometryGuidePoint = image;
                RedrawAutoGeometryOverlay();
            }

            var properties = e.GetCurrentPoint(AutoGeometryOverlay).Properties;
            if (!properties.IsMiddleButtonPressed && !properties.IsRightButtonPressed)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs a detection on release only if a press was recorded and the pointer moved at most 8
        /// display pixels (64 squared). For example, dx 6 and dy 6 give 72, so that release counts
        /// as a drag and is ignored. The press is taken and cleared first, so each press yields at
        /// most one detection.
        /// </summary>
        private async void OnAutoGeometryPointerReleased(object sender, PointerReleasedEventArgs e)
        {
            Point? down = _autoGeometryPointerDown;
            _autoGeometryPointerDown = null;
            e.Pointer.Capture(null);
            if (!down.HasValue || !_autoGeometryPresentationVisible || _autoGeometryPointerPaused || _autoGeometryBusy)
            {
                return;
            }

            e.Handled = true;
            Point releasedPoint = e.GetPosition(AutoGeometryOverlay);
            double dx = releasedPoint.X - down.Value.X;
            double dy = releasedPoint.Y - down.Value.Y;
            if (dx * dx + dy * dy > 64d)
            {
                return;
            }
            if (!TryDisplayToImage(releasedPoint, out ImageCoordinate image))
            {
                return;
            }

            await DetectAutoGeometryAsync(image);
        }

        /// <summary>
        /// Losing capture cancels the press, so a later release does nothing.
        /// </summary>
        private void OnAutoGeometryPointerCaptureLost(object sender, PointerCaptureLostEventArgs e)
        {
            _autoGeometryPointerDown = null;
        }

        private void OnAutoGeometryOverlaySizeChanged(object sender, Avalonia.Controls.SizeChangedEventArgs e)
        {
            RedrawAutoGeometryOverlay();
        }

        /// <summary>
        /// Copies the source and feature into locals so a later session change cannot alter this
        /// request. It picks which selection the click replaces and runs the engine on the thread
        /// pool. After the await, the outcome is applied only if no newer request id has been
        /// issued since.
        /// </summary>
        private async Task DetectAutoGeometryAsync(ImageCoordinate imagePoint)
        {
            var source = _autoGeometrySource;
            var feature = _autoGeometryFeature;
            if (source == null || feature == AutoGeometryFeature.None)
            {
                return;
            }

            var gestureStart = new System.Windows.Point(imagePoint.X, imagePoint.Y);
            int replacementIndex = feature == AutoGeometryFeature.ParallelLine ||
                                   feature == AutoGeometryFeature.TwoEdge
                ? GetAutoLineReplacementIndex(gestureStart)
                : feature == AutoGeometryFeature.TwoCircle ? GetAutoTwoCircleReplacementIndex(gestureStart) : 0;
            // Index 0 replaces the first selection, so the second one is passed on as the fixed
            // one, and the reverse for index 1.
            var fixedEdge = replacementIndex == 0 ? _autoLineSecondEdge : _autoLineFirstEdge;
            var fixedCircle = replacementIndex == 0 ? _autoTwoCircleSecond : _autoTwoCircleFirst;
            long requestId = Interlocked.Increment(ref _autoGeometryRequestId);
            _autoGeometryBusy = true;
            UpdateAutoGeometryControls();
            AutoFeatureStatusText.Text = "Detecting " + GetAutoGeometryFeatureLabel(feature) + "…";
            try
            {
                // The token only stops the task from starting once the window is closing; the
                // detection itself is not given the token.
                var outcome = await Task.Run(() => RunAutoGeometryDetection(
                    feature, source, gestureStart, replacementIndex, fixedEdge, fixedCircle), _windowLifetimeCancellation.Token);
                // A reset, clear or newer click has incremented the id, so this outcome no longer
                // belongs to the current state.
                if (requestId != Volatile.Read(in _autoGeometryRequestId))
                {
                    return;
                }
                ApplyAutoGeometryDetection(feature, outcome, fixedEdge, fixedCircle);
                if (outcome.Edge != null || outcome.Circle != null ||
                    outcome.Rectangle != null || outcome.Shape != null)
                {
                    // The guide point is only dropped once something was found, so after a miss
                    // the ROI stays where the user clicked.
                    _autoGeometryGuidePoint = null;
                }
                AutoFeatureStatusText.Text = outcome.Message;
                StatusMessageText.Text = outcome.Message;
            }
            catch (OperationCanceledException) when (_windowLifetimeCancellation.IsCancellationRequested)
            {
                // The window is intentionally closing; no UI update is needed.
            }
            catch (Exception ex)
            {
                AutoFeatureStatusText.Text = "AUTO detection failed: " + ex.Message;
                StatusMessageText.Text = AutoFeatureStatusText.Text;
            }
            finally
            {
                // When superseded, the busy flag belongs to the newer request or was already
                // cleared by the reset, so it is left as is.
                if (requestId == Volatile.Read(in _autoGeometryRequestId))
                {
                    _autoGeometryBusy = false;
                    UpdateAutoGeometryControls();
                    RedrawAutoGeometryOverlay();
                }
            }
        }

        /// <summary>
        /// Fills the first empty slot in order, then honours a lock by replacing the other slot.
        /// With neither slot empty nor locked, the edge whose line is nearer the click is replaced,
        /// and a tie goes to the first.
        /// </summary>
        private int GetAutoLineReplacementIndex(System.Windows.Point point)
        {
            if (_autoLineFirstEdge == null)
            {
                return 0;
            }
            if (_autoLineSecondEdge == null)
            {
                return 1;
            }
            if (_autoLockedSelectionIndex == 0)
            {
                return 1;
            }
            if (_autoLockedSelectionIndex == 1)
            {
                return 0;
            }
            return DistanceFromPointToAutoEdge(point, _autoLineFirstEdge) <=
                DistanceFromPointToAutoEdge(point, _autoLineSecondEdge) ? 0 : 1;
        }

        /// <summary>
        /// Same order as for line edges, using distance to each circle's circumference.
        /// </summary>
        private int GetAutoTwoCircleReplacementIndex(System.Windows.Point point)
        {
            if (_autoTwoCircleFirst == null)
            {
                return 0;
            }
            if (_autoTwoCircleSecond == null)
            {
                return 1;
            }
            if (_autoLockedSelectionIndex == 0)
            {
                return 1;
            }
            if (_autoLockedSelectionIndex == 1)
            {
                return 0;
            }
            return DistanceFromPointToCircle(point, _autoTwoCircleFirst) <=
                DistanceFromPointToCircle(point, _autoTwoCircleSecond) ? 0 : 1;
        }

        /// <summary>
        /// Projects the offset from the edge centre onto the tangent rotated by 90°. That equals
        /// the perpendicular distance to the edge's line when Tangent has unit length. For example,
        /// tangent (1, 0), centre (10, 10) and point (15, 13) give a normal of (0, 1) and a
        /// distance of 3.
        /// </summary>
        private static double DistanceFromPointToAutoEdge(System.Windows.Point point, AutoLineEngine.EdgeCandidate edge)
        {
            double normalX = -edge.Tangent.Y;
            double normalY = edge.Tangent.X;
            double deltaX = point.X - edge.Centre.X;
            double deltaY = point.Y - edge.Centre.Y;
            return Math.Abs(deltaX * normalX + deltaY * normalY);
        }

        /// <summary>
        /// Distance from the click to the circumference, inside or outside. With centre (0, 0) and
        /// radius 5, the point (3, 4) gives 0, and the centre itself gives 5.
        /// </summary>
        private static double DistanceFromPointToCircle(System.Windows.Point point, AutoCircleEngine.CircleCandidate circle)
        {
            double deltaX = point.X - circle.Centre.X;
            double deltaY = point.Y - circle.Centre.Y;
            return Math.Abs(Math.Sqrt(deltaX * deltaX + deltaY * deltaY) - circle.Radius);
        }

    }
}
