/*
 * Builds the status snapshot shown in the inspection window, handles digital zoom and panning of
 * the camera image inside ImageViewport, and switches the IMAGE menu categories and processing
 * modes. Pointer events go first to the compare handlers, then to the image-feature handlers, and
 * only then to this file's own pan and loaded-media logic. Every zoom, pan, fit or resize change
 * here ends in ApplyImageTransform. That method clamps the offsets, writes the shared transform
 * matrix, and redraws the zoom controls and the overlays. The shared view state is _imageScale,
 * _imageOffsetX/Y and _digitalZoom, where the scale equals the fit scale times _digitalZoom. Gamma
 * and binary threshold are written under _cameraFrameLock, and each write bumps
 * _imageProcessingGeneration.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Gathers the current window, camera, controller, calibration and measurement state into
        /// one InspectionSnapshot record. Several fields are read back from the text of badge and
        /// label controls, so they show whatever those controls display at the moment of the call.
        /// A non-null stateOverride, such as "ERROR", replaces the computed image state.
        /// </summary>
        private InspectionSnapshot BuildInspectionSnapshot(string? stateOverride)
        {
            // True only when a bitmap exists and the source size is positive. It decides whether
            // the image state shows dimensions and whether the zoom factor is shown or "--".
            bool liveOrFrozenImageAvailable =
                _cameraBitmap != null && _imageSourceWidth > 0 && _imageSourceHeight > 0;
            // For a loaded video, stopped is checked before paused. Any loaded media that is not a
            // video reports "LOADED IMAGE".
            string loadedStateText = _loadedMediaIsVideo
                ? _loadedMediaPlaybackStopped
                    ? "LOADED VIDEO STOPPED"
                    : _loadedMediaPlaybackPaused
                        ? "LOADED VIDEO PAUSED"
                        : "LOADED VIDEO"
                    : "LOADED IMAGE";
            // Precedence is: override, then loaded media, then freeze, then any running camera,
            // then STOPPED.
            string state = stateOverride ?? (_loadedMediaActive
                ? loadedStateText
                : _isFrozen
                    ? "FREEZE"
                    : IsAnyCameraRunning
                        ? "LIVE"
                        : "STOPPED");
            // Loaded-media dimensions are used only while loaded media is active and the dimension
            // is positive; otherwise the camera source size is used. Each axis is chosen on its
            // own.
            int snapshotImageWidth = _loadedMediaActive && _loadedMediaWidth > 0
                ? _loadedMediaWidth
                : _imageSourceWidth;
            int snapshotImageHeight = _loadedMediaActive && _loadedMediaHeight > 0
                ? _loadedMediaHeight
                : _imageSourceHeight;
            // With an image the key reads, for example, "LIVE  1920×1080" with two spaces. Without
            // an image it is just the state word.
            string key = liveOrFrozenImageAvailable
                ? $"{state}  {snapshotImageWidth}×{snapshotImageHeight}"
                : state;

            // Any state that starts with LOADED, in any case, gets its own colour before the
            // switch runs. The switch then matches exact, case-sensitive words, so STOPPED and any
            // unknown override fall to the default colour.
            string stateColor = state.StartsWith("LOADED", StringComparison.OrdinalIgnoreCase)
                ? "#72509A"
                : state switch
                {
                    "ERROR" => "#B42318",
                    "LIVE" => "#18723A",
                    "FREEZE" => "#A45A00",
                    _ => "#66747D"
                };
            // The camera colour comes from substrings of the badge text: "Live" is tested first,
            // then "Error". Anything else, including null text, gets the third colour.
            string cameraColor = CameraBadgeText.Text?.Contains("Live", StringComparison.OrdinalIgnoreCase) == true
                ? "#18723A"
                : CameraBadgeText.Text?.Contains("Error", StringComparison.OrdinalIgnoreCase) == true
                    ? "#B42318"
                    : "#A45A00";
            // Loaded-media size is shown only when both dimensions are positive. Otherwise the
            // fallbacks are the selected resolution option, then the mode label text, then "--".
            string cameraMode = _loadedMediaActive && _loadedMediaWidth > 0 && _loadedMediaHeight > 0
                ? $"{_loadedMediaWidth}×{_loadedMediaHeight}"
                : _selectedResolutionOption?.DisplayName ?? CameraModeText.Text ?? "--";
            // For loaded media only the file name is shown. When the path is null, "Loaded media"
            // passes through GetFileName unchanged because it has no directory part.
            string cameraDevice = _loadedMediaActive
                ? System.IO.Path.GetFileName(_loadedMediaPath ?? "Loaded media")
                : _selectedCameraSource?.DisplayName ?? CameraDeviceText.Text ?? "Not connected";
            string focus = FocusPositionText.Text ?? "--";
            // The LED is shown as level over maximum, for example "40/100", or "--" before any
            // controller status has arrived.
            string led = _lastControllerStatus == null
                ? "--"
                : $"{_lastControllerStatus.LedLevel}/{_lastControllerStatus.LedMaximum}";
            // The firmware parts are formatted as two-digit uppercase hex. For example, main 1,
            // sub 10 and special 0 become "FW 01.0A.00" after the serial number.
            string controller = _lastControllerStatus == null
                ? ControllerBadgeText.Text ?? "Not connected"
                : $"{_lastControllerStatus.SerialNumber}  •  " +
                  $"FW {_lastControllerStatus.FirmwareMain:X2}.{_lastControllerStatus.FirmwareSub:X2}." +
                  $"{_lastControllerStatus.FirmwareSpecial:X2}";
            // Only the last eight measurements are listed, one bullet line each. Older results are
            // still counted in MeasurementCount.
            string measurements = _measurements.Count == 0
                ? "No completed measurement yet."
                : string.Join(
                    Environment.NewLine,
                    System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.TakeLast(_measurements, 8),
                        item => "• " + item.ResultText));

            // Calibrated requires a value that is positive and finite. A null or NaN value fails
            // the pattern, and IsFinite rejects infinity.
            bool calibrated = _millimetresPerPixel is > 0 && double.IsFinite(_millimetresPerPixel.Value);
            string calibrationSummary = calibrated
                ? "CALIBRATED"
                : "NEED CALIBRATION";
            // "MAN" means manual calibration. Any other marker is reported as AUTO, with "?" and
            // "UNKNOWN SOURCE" as fallbacks. The scale keeps up to eight decimals.
            string calibrationDetail = !calibrated
                ? "Measurements currently use pixels. AUTO or MAN CAL enables authoritative µm and mm values."
                : _calibrationMarker == "MAN"
                    ? $"MAN CAL · {_millimetresPerPixel!.Value:0.########} mm/px"
                    : $"AUTO CAL marker {_calibrationMarker ?? "?"} · {_calibrationDecisionSource ?? "UNKNOWN SOURCE"} · {_millimetresPerPixel!.Value:0.########} mm/px";
            (double imageWidth, double imageHeight) = GetMeasurementCoordinateSize();
            // The field of view is the measurement coordinate size times mm/px divided by the
            // zoom, with zoom treated as at least 1. For example, 2000 px × 0.005 mm/px at 2.00×
            // gives H 5 mm.
            string fieldWidth = calibrated && imageWidth > 0 && imageHeight > 0
                ? $"H {imageWidth * _millimetresPerPixel!.Value / Math.Max(1d, _digitalZoom):0.###} mm / " +
                  $"V {imageHeight * _millimetresPerPixel!.Value / Math.Max(1d, _digitalZoom):0.###} mm"
                : "H -- / V --";
            string pixelScale = calibrated
                ? $"{_millimetresPerPixel!.Value:0.########} mm/px"
                : "NEED CAL";

            // ScreenMagnification is always "--" here. Each text-derived field has a literal
            // fallback for when its control's Text is null.
            return new InspectionSnapshot(
                CalibrationState: calibrationSummary,
                CalibrationDetail: calibrationDetail,
                Source: cameraDevice,
                Resolution: cameraMode,
                CameraState: CameraBadgeText.Text ?? "CAM Disconnected",
                CameraStateColor: cameraColor,
                ImageState: key,
                ImageStateColor: stateColor,
                ImageMode: GetImageAreaLabel() + " / " + _imageProcessingMode.ToString().ToUpperInvariant(),
                DigitalZoom: liveOrFrozenImageAvailable ? $"{_digitalZoom:0.00}×" : "--",
                Fov: fieldWidth,
                Scale: pixelScale,
                FocusPosition: focus,
                ScreenMagnification: "--",
                Led: led,
                Controller: controller,
                MeasurementCount: _measurements.Count,
                MeasurementState: MeasurementStatusText.Text ?? "Select a measurement tool",
                MeasurementResults: measurements,
                Status: StatusMessageText.Text ?? "Inspection shows information only; image viewing belongs to IMAGE > PIP.");
        }

        /// <summary>
        /// Each wheel notch moves the zoom by exactly one DigitalZoomStep factor, whatever the
        /// delta's size: up multiplies and down divides. The zoom is anchored at the pointer
        /// position in viewport coordinates.
        /// </summary>
        private void OnImageViewportPointerWheelChanged(
            object? sender,
            PointerWheelEventArgs e)
        {
            // A zero or negligible vertical delta, such as pure horizontal scrolling, is ignored
            // and left unhandled.
            if (!HasZoomableImage || Math.Abs(e.Delta.Y) <= double.Epsilon)
            {
                return;
            }

            double requestedZoom = e.Delta.Y > 0
                ? _digitalZoom * DigitalZoomStep
                : _digitalZoom / DigitalZoomStep;
            ChangeDigitalZoom(
                requestedZoom,
                e.GetPosition(ImageViewport));
            // Marking the event handled stops the wheel from also reaching other handlers further
            // along the route.
            e.Handled = true;
        }

        /// <summary>
        /// Press priority: compare alignment first, then image features, then closing loaded media
        /// with a plain left click, and last, starting a pan with the middle or right button.
        /// </summary>
        private void OnImageViewportPointerPressed(
            object? sender,
            PointerPressedEventArgs e)
        {
            // Button state is read up front because the loaded-media and pan checks below both
            // need it.
            PointerPointProperties pointerProperties = e.GetCurrentPoint(ImageViewport).Properties;

            if (HandleComparePointerPressed(e))
            {
                e.Handled = true;
                return;
            }

            if (HandleImageFeaturePointerPressed(e))
            {
                e.Handled = true;
                return;
            }

            // A left click closes loaded media only when no measurement tool is active, so clicks
            // meant for a tool are not consumed here.
            if (_loadedMediaActive &&
                pointerProperties.IsLeftButtonPressed &&
                _activeMeasurementTool == MeasurementTool.None)
            {
                // The close runs asynchronously and is not awaited, so the handler returns at once
                // with the event already marked handled.
                _ = CloseLoadedMediaAsync("image click");
                e.Handled = true;
                return;
            }

            // Any other left press is left unhandled here.
            if (!pointerProperties.IsMiddleButtonPressed &&
                !pointerProperties.IsRightButtonPressed)
            {
                return;
            }

            // When the whole image already fits, the press is still consumed and a status message
            // explains why nothing moves.
            if (!CanPanImage())
            {
                StatusMessageText.Text = "Digital Zoom: the complete image is already fitted; pan is not needed.";
                e.Handled = true;
                return;
            }

            // Capturing the pointer keeps move and release events arriving at ImageViewport even
            // when the pointer leaves it mid-drag. The pan cursor is set on both the viewport and
            // MeasurementOverlay.
            _isImagePanning = true;
            _lastImagePanPosition = e.GetPosition(ImageViewport);
            e.Pointer.Capture(ImageViewport);
            ImageViewport.Cursor = _imagePanCursor;
            MeasurementOverlay.Cursor = _imagePanCursor;
            e.Handled = true;
        }

        /// <summary>
        /// Move priority matches the press order, so an active compare or feature drag takes moves
        /// before panning.
        /// </summary>
        private void OnImageViewportPointerMoved(
            object? sender,
            PointerEventArgs e)
        {
            if (HandleComparePointerMoved(e))
            {
                e.Handled = true;
                return;
            }

            if (HandleImageFeaturePointerMoved(e))
            {
                e.Handled = true;
                return;
            }

            if (!_isImagePanning)
            {
                return;
            }

            // The last position is updated on every move, so each step applies only the change
            // since the previous event. Because ApplyImageTransform clamps the result, dragging
            // past an edge stops the image, and reversing responds at once.
            Point position = e.GetPosition(ImageViewport);
            Vector delta = position - _lastImagePanPosition;
            _lastImagePanPosition = position;
            ApplyImageTransform(
                _imageScale,
                _imageOffsetX + delta.X,
                _imageOffsetY + delta.Y);
            e.Handled = true;
        }

        /// <summary>
        /// Release follows the same compare-then-feature priority before panning is considered.
        /// </summary>
        private void OnImageViewportPointerReleased(
            object? sender,
            PointerReleasedEventArgs e)
        {
            if (HandleComparePointerReleased(e))
            {
                e.Handled = true;
                return;
            }

            if (HandleImageFeaturePointerReleased(e))
            {
                e.Handled = true;
                return;
            }

            if (!_isImagePanning)
            {
                return;
            }

            // The pan continues while either pan button is still down. For example, releasing
            // right while middle is held keeps panning.
            PointerPointProperties properties = e.GetCurrentPoint(ImageViewport).Properties;
            if (properties.IsMiddleButtonPressed || properties.IsRightButtonPressed)
            {
                return;
            }

            // Releasing capture may also raise capture lost, which calls EndImagePan as well. The
            // _isImagePanning guard makes the second call do nothing.
            e.Pointer.Capture(null);
            EndImagePan();
            e.Handled = true;
        }

        /// <summary>
        /// Losing capture ends compare alignment, feature interaction and panning together,
        /// whichever of them was active.
        /// </summary>
        private void OnImageViewportPointerCaptureLost(
            object? sender,
            PointerCaptureLostEventArgs e)
        {
            EndCompareAlignmentDrag();
            HandleImageFeaturePointerCaptureLost();
            EndImagePan();
        }

        /// <summary>
        /// On resize, the image point at the old viewport centre is kept at the new centre at the
        /// same digital zoom.
        /// </summary>
        private void OnImageViewportSizeChanged(
            object? sender,
            SizeChangedEventArgs e)
        {
            if (!HasZoomableImage ||
                e.NewSize.Width <= 0 ||
                e.NewSize.Height <= 0)
            {
                return;
            }

            // At fit zoom, or when the previous size or scale is unusable, the image is simply
            // refitted to the new size.
            if (_digitalZoom <= 1.0001 ||
                e.PreviousSize.Width <= 0 ||
                e.PreviousSize.Height <= 0 ||
                _imageScale <= 0)
            {
                FitImageToViewport();
                return;
            }

            // Example: previous width 800, offset -200 and scale 2 give image x (400 + 200) / 2 =
            // 300, which is then placed at the new centre.
            double centerImageX =
                (e.PreviousSize.Width / 2d - _imageOffsetX) / _imageScale;
            double centerImageY =
                (e.PreviousSize.Height / 2d - _imageOffsetY) / _imageScale;
            // GetImageFitScale reads the current viewport bounds, so the fit part of the scale
            // follows the new size while _digitalZoom stays the same.
            double scale = GetImageFitScale() * _digitalZoom;
            ApplyImageTransform(
                scale,
                e.NewSize.Width / 2d - centerImageX * scale,
                e.NewSize.Height / 2d - centerImageY * scale);
        }

        /// <summary>
        /// Zooming needs a bitmap, a positive source size and a viewport that has been laid out
        /// with positive bounds.
        /// </summary>
        private bool HasZoomableImage =>
            _cameraBitmap != null &&
            _imageSourceWidth > 0 &&
            _imageSourceHeight > 0 &&
            ImageViewport.Bounds.Width > 0 &&
            ImageViewport.Bounds.Height > 0;

        private Point GetImageViewportCenter() =>
            new(ImageViewport.Bounds.Width / 2d, ImageViewport.Bounds.Height / 2d);

        /// <summary>
        /// Returns the largest uniform scale that shows the whole image. For example, 1920×1080 in
        /// a 960×720 viewport gives min(0.5, 0.667) = 0.5. It returns 1 when any size is unknown.
        /// </summary>
        private double GetImageFitScale()
        {
            if (_imageSourceWidth <= 0 ||
                _imageSourceHeight <= 0 ||
                ImageViewport.Bounds.Width <= 0 ||
                ImageViewport.Bounds.Height <= 0)
            {
                return 1d;
            }

            return Math.Min(
                ImageViewport.Bounds.Width / _imageSourceWidth,
                ImageViewport.Bounds.Height / _imageSourceHeight);
        }

        /// <summary>
        /// Fitting resets digital zoom to 1 and centres the image. With the 0.5 example, the
        /// 960×540 result gets offsets 0 and 90.
        /// </summary>
        private void FitImageToViewport()
        {
            if (!HasZoomableImage)
            {
                return;
            }

            _digitalZoom = 1d;
            double scale = GetImageFitScale();
            double offsetX =
                (ImageViewport.Bounds.Width - _imageSourceWidth * scale) / 2d;
            double offsetY =
                (ImageViewport.Bounds.Height - _imageSourceHeight * scale) / 2d;
            ApplyImageTransform(scale, offsetX, offsetY);
        }

        /// <summary>
        /// Records the zoom and the image point at the viewport centre as fractions of the image
        /// size, each clamped to 0–1. RestoreImageView can reapply this after the image or viewport
        /// changes size. On failure all outputs are 0 and it returns false.
        /// </summary>
        private bool TryCaptureImageView(
            out double zoom,
            out double normalizedCenterX,
            out double normalizedCenterY)
        {
            zoom = normalizedCenterX = normalizedCenterY = 0d;
            if (!HasZoomableImage || _imageScale <= 0)
            {
                return false;
            }

            Point viewCenter = GetImageViewportCenter();
            double centerImageX = (viewCenter.X - _imageOffsetX) / _imageScale;
            double centerImageY = (viewCenter.Y - _imageOffsetY) / _imageScale;
            zoom = _digitalZoom;
            normalizedCenterX = Math.Clamp(
                centerImageX / _imageSourceWidth, 0d, 1d);
            normalizedCenterY = Math.Clamp(
                centerImageY / _imageSourceHeight, 0d, 1d);
            return true;
        }

        /// <summary>
        /// Places the saved fractional point at the viewport centre at the saved zoom, clamped to
        /// the allowed range. Offsets are clamped afterwards, so near an edge or at low zoom the
        /// point may not end up exactly centred.
        /// </summary>
        private void RestoreImageView(
            double zoom,
            double normalizedCenterX,
            double normalizedCenterY)
        {
            if (!HasZoomableImage)
            {
                return;
            }

            _digitalZoom = Math.Clamp(
                zoom, MinimumDigitalZoom, MaximumDigitalZoom);
            double scale = GetImageFitScale() * _digitalZoom;
            Point viewCenter = GetImageViewportCenter();
            double centerImageX = normalizedCenterX * _imageSourceWidth;
            double centerImageY = normalizedCenterY * _imageSourceHeight;
            ApplyImageTransform(
                scale,
                viewCenter.X - centerImageX * scale,
                viewCenter.Y - centerImageY * scale);
        }

        /// <summary>
        /// Zooms so that the image point under the anchor stays under the anchor. A target at or
        /// below 1.0001 snaps to the fitted view instead.
        /// </summary>
        private void ChangeDigitalZoom(
            double requestedZoom,
            Point anchor)
        {
            if (!HasZoomableImage)
            {
                return;
            }

            double targetZoom = Math.Clamp(
                requestedZoom,
                MinimumDigitalZoom,
                MaximumDigitalZoom);
            double targetScale = GetImageFitScale() * targetZoom;
            double oldScale = _imageScale;

            if (targetZoom <= 1.0001)
            {
                _digitalZoom = 1d;
                FitImageToViewport();
                StatusMessageText.Text = "Digital Zoom: FIT 1.00×.";
                return;
            }

            // This converts the anchor from viewport to image coordinates using the current scale.
            // If no scale has been set yet, the image centre is used instead.
            double imageXAtAnchor =
                oldScale > 0
                    ? (anchor.X - _imageOffsetX) / oldScale
                    : _imageSourceWidth / 2d;
            double imageYAtAnchor =
                oldScale > 0
                    ? (anchor.Y - _imageOffsetY) / oldScale
                    : _imageSourceHeight / 2d;

            // Example: scale 1, offset 0, anchor (100, 50) and target scale 2 keep image point
            // (100, 50) under the anchor, giving offsets -100 and -50 before clamping.
            _digitalZoom = targetZoom;
            ApplyImageTransform(
                targetScale,
                anchor.X - imageXAtAnchor * targetScale,
                anchor.Y - imageYAtAnchor * targetScale);
            StatusMessageText.Text = $"Digital Zoom: {_digitalZoom:0.00}×.";
        }

        /// <summary>
        /// The only place in this file that writes _imageScale, the offsets and the matrix. A
        /// non-finite or non-positive scale is ignored and leaves the view as it was.
        /// </summary>
        private void ApplyImageTransform(
            double scale,
            double requestedOffsetX,
            double requestedOffsetY)
        {
            if (!double.IsFinite(scale) || scale <= 0)
            {
                return;
            }

            _imageScale = scale;
            _imageOffsetX = ClampImageAxisOffset(
                ImageViewport.Bounds.Width,
                _imageSourceWidth * scale,
                requestedOffsetX);
            _imageOffsetY = ClampImageAxisOffset(
                ImageViewport.Bounds.Height,
                _imageSourceHeight * scale,
                requestedOffsetY);

            // Uniform scale on the diagonal, with the clamped offsets as the translation part of
            // the matrix.
            _cameraImageTransform.Matrix = new Matrix(
                scale,
                0,
                0,
                scale,
                _imageOffsetX,
                _imageOffsetY);

            // The zoom controls, measurements, calibration overlay and feature overlays are
            // refreshed after every transform, so they follow each zoom or pan step.
            UpdateZoomControls();
            RedrawMeasurements(true);
            RedrawCalibrationOverlay();
            UpdateImageFeatureOverlays(true);
        }

        /// <summary>
        /// Works on one axis at a time. An image smaller than the viewport is centred, and a larger
        /// one is kept between viewportLength - renderedImageLength and 0 so no gap shows at either
        /// side.
        /// </summary>
        private static double ClampImageAxisOffset(
            double viewportLength,
            double renderedImageLength,
            double requestedOffset)
        {
            // A NaN or infinite request is treated as 0.
            if (!double.IsFinite(requestedOffset))
            {
                requestedOffset = 0;
            }

            // With no usable lengths, the request is returned unclamped.
            if (viewportLength <= 0 || renderedImageLength <= 0)
            {
                return requestedOffset;
            }

            if (renderedImageLength <= viewportLength)
            {
                return (viewportLength - renderedImageLength) / 2d;
            }

            // Example: viewport 800 and rendered 1200 allow offsets from -400 to 0, so a request
            // of 50 becomes 0 and -500 becomes -400.
            return Math.Clamp(
                requestedOffset,
                viewportLength - renderedImageLength,
                0d);
        }

        private bool CanPanImage()
        {
            if (!HasZoomableImage)
            {
                return false;
            }

            // The half-pixel margin keeps rounding at fit scale from counting as pannable overflow
            // on either axis.
            return _imageSourceWidth * _imageScale >
                       ImageViewport.Bounds.Width + 0.5 ||
                   _imageSourceHeight * _imageScale >
                       ImageViewport.Bounds.Height + 0.5;
        }

        /// <summary>
        /// This is idempotent through the _isImagePanning guard. The overlay cursor goes back to
        /// the measurement cursor while a tool is active, and to the default otherwise.
        /// </summary>
        private void EndImagePan()
        {
            if (!_isImagePanning)
            {
                return;
            }

            _isImagePanning = false;
            ImageViewport.Cursor = null;
            MeasurementOverlay.Cursor =
                _activeMeasurementTool == MeasurementTool.None
                    ? null
                    : _measurementCursor;
        }

        private void SetZoomControlsAvailable(bool available)
        {
            // Zoom-out is enabled only above fit. The zoom-in limit is written here as the literal
            // 31.9999.
            TopZoomOutButton.IsEnabled = available && _digitalZoom > 1.0001;
            TopZoomInButton.IsEnabled = available && _digitalZoom < 31.9999;
            TopFitButton.IsEnabled = available;
            TopActualPixelsButton.IsEnabled = available;
            TopZoomText.Text = available ? $"{_digitalZoom:0.00}×" : "--";
            // Each zoom-control update also refreshes the inspection window with no state
            // override.
            SynchronizeInspectionWindow(null);
        }

        /// <summary>
        /// Called from ApplyImageTransform, so both the zoom controls and the measurement action
        /// buttons follow every view change.
        /// </summary>
        private void UpdateZoomControls()
        {
            SetZoomControlsAvailable(HasZoomableImage);
            UpdateMeasurementActionButtons();
        }

        /// <summary>
        /// Brushes are parsed on every call, with one colour set for active and another for
        /// inactive.
        /// </summary>
        private static void SetMainPanelButtonState(Button button, bool active)
        {
            button.Background = Brush.Parse(active ? "#FFEDE5" : "#F8F9F9");
            button.BorderBrush = Brush.Parse(active ? "#E56642" : "#CBD2D7");
            button.Foreground = Brush.Parse(active ? "#994328" : "#1E2B36");
        }


        /// <summary>
        /// The category click handlers pass their submenu and button pair to ShowImageCategory.
        /// </summary>
        private void OnImageColorCategoryClick(
            object? sender,
            RoutedEventArgs e)
        {
            ShowImageCategory(ImageColorSubmenuPanel, ColorCategoryButton);
        }

        private void OnImageGrayCategoryClick(
            object? sender,
            RoutedEventArgs e)
        {
            ShowImageCategory(ImageGraySubmenuPanel, GrayCategoryButton);
        }

        private void OnImageEdgeCategoryClick(
            object? sender,
            RoutedEventArgs e)
        {
            ShowImageCategory(ImageEdgeSubmenuPanel, EdgeCategoryButton);
        }

        private void OnImageFxCategoryClick(
            object? sender,
            RoutedEventArgs e)
        {
            ShowImageCategory(ImageFxSubmenuPanel, FxCategoryButton);
        }

        /// <summary>
        /// Makes only the given submenu visible among the eleven IMAGE panels, stores the matching
        /// category, and then re-highlights every category button.
        /// </summary>
        private void ShowImageCategory(
            StackPanel submenu,
            Button categoryButton)
        {
            ImageRoiSubmenuPanel.IsVisible = submenu == ImageRoiSubmenuPanel;
            ImageOverlaySubmenuPanel.IsVisible = submenu == ImageOverlaySubmenuPanel;
            ImagePipSubmenuPanel.IsVisible = submenu == ImagePipSubmenuPanel;
            ImageQrSubmenuPanel.IsVisible = submenu == ImageQrSubmenuPanel;
            ImageTextSubmenuPanel.IsVisible = submenu == ImageTextSubmenuPanel;
            ImageColorSubmenuPanel.IsVisible = submenu == ImageColorSubmenuPanel;
            ImageGraySubmenuPanel.IsVisible = submenu == ImageGraySubmenuPanel;
            ImageEdgeSubmenuPanel.IsVisible = submenu == ImageEdgeSubmenuPanel;
            ImageMapSubmenuPanel.IsVisible = submenu == ImageMapSubmenuPanel;
            ImageFxSubmenuPanel.IsVisible = submenu == ImageFxSubmenuPanel;
            ImageAnalyzeSubmenuPanel.IsVisible = submenu == ImageAnalyzeSubmenuPanel;
            // The Color button, and any button not listed, maps to ImageMenuCategory.Color.
            _imageMenuCategory =
                categoryButton == RoiCategoryButton
                    ? ImageMenuCategory.Roi
                    : categoryButton == OverlayCategoryButton
                        ? ImageMenuCategory.Overlay
                        : categoryButton == PipCategoryButton
                            ? ImageMenuCategory.Pip
                            : categoryButton == QrCategoryButton
                                ? ImageMenuCategory.Qr
                                : categoryButton == TextCategoryButton
                                    ? ImageMenuCategory.Text
                                    : categoryButton == GrayCategoryButton
                                        ? ImageMenuCategory.Gray
                                        : categoryButton == EdgeCategoryButton
                                            ? ImageMenuCategory.Edge
                                            : categoryButton == MapCategoryButton
                                                ? ImageMenuCategory.Map
                                                : categoryButton == FxCategoryButton
                                                    ? ImageMenuCategory.Fx
                                                    : categoryButton == AnalyzeCategoryButton
                                                        ? ImageMenuCategory.Analyze
                                                        : ImageMenuCategory.Color;

            // Each category button stays lit either when it is selected or while its setting is in
            // effect, so active settings remain visible from other categories.
            SetToolButtonState(
                RoiCategoryButton,
                categoryButton == RoiCategoryButton || _viewRoiSize != ViewRoiFull);
            SetToolButtonState(
                OverlayCategoryButton,
                categoryButton == OverlayCategoryButton || _calibrationOverlayMode != CalibrationOverlayMode.Off);
            SetToolButtonState(PipCategoryButton, categoryButton == PipCategoryButton || _pipVisible);
            SetToolButtonState(
                QrCategoryButton,
                categoryButton == QrCategoryButton || _barcodeResult != null);
            SetToolButtonState(
                TextCategoryButton,
                categoryButton == TextCategoryButton || !string.IsNullOrWhiteSpace(_recognizedText));
            SetToolButtonState(
                ColorCategoryButton,
                categoryButton == ColorCategoryButton ||
                _imageProcessingMode is ImageProcessingMode.Color
                    or ImageProcessingMode.Red
                    or ImageProcessingMode.Green
                    or ImageProcessingMode.Blue
                    or ImageProcessingMode.Hsv
                    or ImageProcessingMode.Lab);
            SetToolButtonState(
                GrayCategoryButton,
                categoryButton == GrayCategoryButton ||
                _imageProcessingMode is ImageProcessingMode.Gray
                    or ImageProcessingMode.Binary
                    or ImageProcessingMode.AdaptiveBinary
                    or ImageProcessingMode.Clahe);
            SetToolButtonState(
                EdgeCategoryButton,
                categoryButton == EdgeCategoryButton ||
                _imageProcessingMode is ImageProcessingMode.Edge
                    or ImageProcessingMode.SobelX
                    or ImageProcessingMode.SobelY
                    or ImageProcessingMode.Canny);
            SetToolButtonState(
                MapCategoryButton,
                categoryButton == MapCategoryButton ||
                _imageProcessingMode is ImageProcessingMode.Jet
                    or ImageProcessingMode.Hot
                    or ImageProcessingMode.Turbo);
            // Fx is also lit whenever gamma differs from 1 by at least 0.001, even in a non-Fx
            // processing mode.
            SetToolButtonState(
                FxCategoryButton,
                categoryButton == FxCategoryButton ||
                _imageProcessingMode is ImageProcessingMode.Sharp
                    or ImageProcessingMode.Emboss
                    or ImageProcessingMode.Invert ||
                Math.Abs(_gammaLevel - 1d) >= 0.001);
            SetToolButtonState(
                AnalyzeCategoryButton,
                categoryButton == AnalyzeCategoryButton || _analysisKind != ViewAnalysisKind.None);
            UpdateImageOverlayMenuStatus();
            SetRecognitionBoxButtonState();
        }

        /// <summary>
        /// Opens the category that holds the given mode. Sharp, Emboss, Invert and any mode outside
        /// the first four groups open Fx.
        /// </summary>
        private void ShowImageCategoryForMode(ImageProcessingMode mode)
        {
            if (mode is ImageProcessingMode.Color
                or ImageProcessingMode.Red
                or ImageProcessingMode.Green
                or ImageProcessingMode.Blue
                or ImageProcessingMode.Hsv
                or ImageProcessingMode.Lab)
            {
                ShowImageCategory(ImageColorSubmenuPanel, ColorCategoryButton);
            }
            else if (mode is ImageProcessingMode.Gray
                or ImageProcessingMode.Binary
                or ImageProcessingMode.AdaptiveBinary
                or ImageProcessingMode.Clahe)
            {
                ShowImageCategory(ImageGraySubmenuPanel, GrayCategoryButton);
            }
            else if (mode is ImageProcessingMode.Edge
                or ImageProcessingMode.SobelX
                or ImageProcessingMode.SobelY
                or ImageProcessingMode.Canny)
            {
                ShowImageCategory(ImageEdgeSubmenuPanel, EdgeCategoryButton);
            }
            else if (mode is ImageProcessingMode.Jet
                or ImageProcessingMode.Hot
                or ImageProcessingMode.Turbo)
            {
                ShowImageCategory(ImageMapSubmenuPanel, MapCategoryButton);
            }
            else
            {
                ShowImageCategory(ImageFxSubmenuPanel, FxCategoryButton);
            }
        }

        /// <summary>
        /// Each mode button passes its one mode to SetImageProcessingMode.
        /// </summary>
        private void OnColorModeClick(
            object? sender,
            RoutedEventArgs e)
        {
            SetImageProcessingMode(
                ImageProcessingMode.Color);
        }

        private void OnRedModeClick(
            object? sender,
            RoutedEventArgs e)
        {
            SetImageProcessingMode(
                ImageProcessingMode.Red);
        }

        private void OnGreenModeClick(
            object? sender,
            RoutedEventArgs e)
        {
            SetImageProcessingMode(
                ImageProcessingMode.Green);
        }

        private void OnBlueModeClick(
            object? sender,
            RoutedEventArgs e)
        {
            SetImageProcessingMode(
                ImageProcessingMode.Blue);
        }

        private void OnHsvModeClick(
            object? sender,
            RoutedEventArgs e)
        {
            SetImageProcessingMode(
                ImageProcessingMode.Hsv);
        }

        private void OnLabModeClick(
            object? sender,
            RoutedEventArgs e)
        {
            SetImageProcessingMode(
                ImageProcessingMode.Lab);
        }

        private void OnGrayModeClick(
            object? sender,
            RoutedEventArgs e)
        {
            SetImageProcessingMode(
                ImageProcessingMode.Gray);
        }

        private void OnBinaryModeClick(
            object? sender,
            RoutedEventArgs e)
        {
            SetImageProcessingMode(
                ImageProcessingMode.Binary);
        }

        private void OnAdaptiveBinaryModeClick(
            object? sender,
            RoutedEventArgs e)
        {
            SetImageProcessingMode(
                ImageProcessingMode.AdaptiveBinary);
        }

        private void OnClaheModeClick(
            object? sender,
            RoutedEventArgs e)
        {
            SetImageProcessingMode(
                ImageProcessingMode.Clahe);
        }

        private void OnEdgeModeClick(
            object? sender,
            RoutedEventArgs e)
        {
            SetImageProcessingMode(
                ImageProcessingMode.Edge);
        }

        private void OnSobelXModeClick(
            object? sender,
            RoutedEventArgs e)
        {
            SetImageProcessingMode(
                ImageProcessingMode.SobelX);
        }

        private void OnSobelYModeClick(
            object? sender,
            RoutedEventArgs e)
        {
            SetImageProcessingMode(
                ImageProcessingMode.SobelY);
        }

        private void OnCannyModeClick(
            object? sender,
            RoutedEventArgs e)
        {
            SetImageProcessingMode(
                ImageProcessingMode.Canny);
        }

        private void OnSharpModeClick(
            object? sender,
            RoutedEventArgs e)
        {
            SetImageProcessingMode(
                ImageProcessingMode.Sharp);
        }

        private void OnEmbossModeClick(
            object? sender,
            RoutedEventArgs e)
        {
            SetImageProcessingMode(
                ImageProcessingMode.Emboss);
        }

        private void OnInvertModeClick(
            object? sender,
            RoutedEventArgs e)
        {
            SetImageProcessingMode(
                ImageProcessingMode.Invert);
        }

        /// <summary>
        /// Toggles the gamma panel and switches the menu to the Fx category. The gamma button stays
        /// lit while the panel is open or gamma is not neutral.
        /// </summary>
        private void OnGammaButtonClick(
            object? sender,
            RoutedEventArgs e)
        {
            GammaControlsPanel.IsVisible = !GammaControlsPanel.IsVisible;
            SetToolButtonState(
                GammaButton,
                GammaControlsPanel.IsVisible ||
                Math.Abs(_gammaLevel - 1d) >= 0.001);
            ShowImageCategory(ImageFxSubmenuPanel, FxCategoryButton);
            StatusMessageText.Text = GammaControlsPanel.IsVisible
                ? $"IMAGE: Gamma controls · {_gammaLevel:0.00}"
                : $"IMAGE: Gamma {_gammaLevel:0.00}";
        }

        private void OnGammaSliderChanged(
            object? sender,
            Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            // The value is clamped to 0.35–3.0 and stored under the frame lock. The generation
            // counter is incremented in the same locked step, so a new setting and its generation
            // change are written together.
            lock (_cameraFrameLock)
            {
                _gammaLevel = Math.Clamp(e.NewValue, 0.35, 3.0);
                _imageProcessingGeneration++;
            }

            // If the text control is not assigned yet, the handler returns after storing the
            // value, with no UI update or re-render.
            if (GammaValueText == null)
            {
                return;
            }

            GammaValueText.Text = _gammaLevel.ToString("0.00");
            SetToolButtonState(
                GammaButton,
                GammaControlsPanel.IsVisible ||
                Math.Abs(_gammaLevel - 1d) >= 0.001);
            // Still images, meaning a frozen frame or a static fusion, are re-rendered so the new
            // gamma shows at once.
            RenderFrozenImageIfAvailable();
            RenderStaticFusionIfActive();
            StatusMessageText.Text =
                $"IMAGE: Gamma {_gammaLevel:0.00}{GetImageRoiStatusSuffix()}";
        }

        private void OnGammaResetClick(
            object? sender,
            RoutedEventArgs e)
        {
            // Resetting goes through the slider's Value. If the value is already 1, the slider
            // raises no change event.
            GammaSlider.Value = 1;
            StatusMessageText.Text = "IMAGE: Gamma reset to 1.00.";
        }

        private void OnBinaryThresholdChanged(
            object? sender,
            Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            lock (_cameraFrameLock)
            {
                // The value is rounded and clamped into byte range, so 127.6 becomes 128. It is
                // stored in every mode.
                _binaryThreshold = (byte)Math.Clamp(
                    (int)Math.Round(e.NewValue),
                    0,
                    255);
                _imageProcessingGeneration++;
            }

            if (ImageModeStatusText == null)
            {
                return;
            }

            // The status text and re-render happen only in Binary mode. In other modes the new
            // threshold is just kept for later.
            if (_imageProcessingMode == ImageProcessingMode.Binary)
            {
                ImageModeStatusText.Text =
                    $"VIEW: BINARY · TH {_binaryThreshold}{GetImageRoiStatusSuffix()}";
                RenderFrozenImageIfAvailable();
                RenderStaticFusionIfActive();
            }
        }
    }
}
