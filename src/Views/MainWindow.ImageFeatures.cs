/*
 * Routes left-button presses, moves, releases and capture loss on the image viewport to one of
 * four interactions: drawing a QR/TEXT recognition box, choosing the PIP sample point, editing an
 * analysis ROI, or dragging the view ROI. Press, move and release check these states in the same
 * order, so whichever interaction a press starts also owns the moves and the release that follow.
 * Pointer positions are stored as normalized 0..1 source coordinates, and overlays are placed by
 * scaling source pixels back through _imageOffsetX/Y and _imageScale. View ROI moves are batched
 * through a short DispatcherTimer and applied for good on release or capture loss. The PIP window
 * is filled from a copied frame, either as a magnified crop or as a letterboxed overview, and
 * frame copies are taken under the camera locks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class MainWindow
{
	/// <summary>
	/// Returns true when the press was consumed. Only the left button counts, and only while no
	/// measurement tool is active. The recognition box comes first, then PIP selection, analysis
	/// ROIs and the view ROI.
	/// </summary>
	private bool HandleImageFeaturePointerPressed(PointerPressedEventArgs e)
	{
		var properties = e.GetCurrentPoint(ImageViewport).Properties;
		if (!properties.IsLeftButtonPressed || _activeMeasurementTool != MeasurementTool.None)
			return false;

		Point point = e.GetPosition(ImageViewport);
		// The box starts with zero size at the press point. Capturing the pointer keeps move and
		// release events coming to the viewport even if the drag leaves it.
		if (_recognitionBoxArmed && _imageMenuCategory is ImageMenuCategory.Qr or ImageMenuCategory.Text
			&& TryDisplayToSourceNormalized(point, out double boxX, out double boxY))
		{
			_recognitionBoxStartX = _recognitionBoxEndX = boxX;
			_recognitionBoxStartY = _recognitionBoxEndY = boxY;
			_recognitionBoxDrawing = true;
			_recognitionBoxActive = true;
			e.Pointer.Capture(ImageViewport);
			UpdateImageFeatureOverlays();
			return true;
		}

		// In small-select mode a click moves the PIP sample centre. The press is consumed even
		// when it falls outside the image, so it cannot start an ROI drag underneath.
		if (_imageMenuCategory == ImageMenuCategory.Pip
			&& _pipVisible
			&& _pipMode == PipDisplayMode.SmallSelect
			&& !_pipLocked)
		{
			if (TryDisplayToSourceNormalized(point, out double nx, out double ny))
			{
				_pipSourceX = nx;
				_pipSourceY = ny;
				RefreshPipFromCurrentFrame();
				UpdateImageFeatureOverlays();
			}
			return true;
		}

		if (TryBeginAnalysisRoiInteraction(point, e.Pointer))
			return true;

		// The view ROI can only be grabbed by pressing inside its displayed rectangle. The PIP
		// category is excluded so that PIP clicks never move it.
		if (_viewRoiSize > 0
			&& _imageMenuCategory != ImageMenuCategory.Pip
			&& IsPointInsideDisplayedRoi(point))
		{
			_viewRoiDragging = true;
			e.Pointer.Capture(ImageViewport);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Each state set by a press takes precedence here. The PIP branch at the end is the only one
	/// that does not need an earlier press to have been consumed.
	/// </summary>
	private bool HandleImageFeaturePointerMoved(PointerEventArgs e)
	{
		Point point = e.GetPosition(ImageViewport);
		if (_recognitionBoxDrawing)
		{
			if (TryDisplayToSourceNormalized(point, out double nx, out double ny))
			{
				_recognitionBoxEndX = nx;
				_recognitionBoxEndY = ny;
				UpdateImageFeatureOverlays();
			}
			return true;
		}

		if (_analysisRoiInteraction != AnalysisRoiInteraction.None)
		{
			UpdateAnalysisRoiInteraction(point);
			return true;
		}

		if (_viewRoiDragging)
		{
			if (TryDisplayToSourceNormalized(point, out double nx, out double ny))
			{
				// Both centre coordinates and the generation counter change under
				// _cameraFrameLock, so any reader holding that lock sees them change together. The
				// costly render is deferred through ScheduleViewRoiRender.
				lock (_cameraFrameLock)
				{
					_viewRoiCenterX = nx;
					_viewRoiCenterY = ny;
					_analysisStateGeneration++;
				}
				UpdateImageFeatureOverlays();
				ScheduleViewRoiRender();
			}
			return true;
		}

		// Dragging with the left button held makes the PIP sample follow the pointer. The
		// on-demand refresh is skipped while IsPipSourceContinuouslyUpdating is true; in that case
		// only the overlay is moved here.
		if (_imageMenuCategory == ImageMenuCategory.Pip
			&& _pipVisible
			&& _pipMode == PipDisplayMode.SmallSelect
			&& !_pipLocked
			&& e.GetCurrentPoint(ImageViewport).Properties.IsLeftButtonPressed
			&& TryDisplayToSourceNormalized(point, out double pipX, out double pipY))
		{
			_pipSourceX = pipX;
			_pipSourceY = pipY;
			if (!IsPipSourceContinuouslyUpdating())
				RefreshPipFromCurrentFrame();
			UpdateImageFeatureOverlays();
			return true;
		}

		return false;
	}

	private bool HandleImageFeaturePointerReleased(PointerReleasedEventArgs e)
	{
		if (_recognitionBoxDrawing)
		{
			_recognitionBoxDrawing = false;
			_recognitionBoxArmed = false;
			// A box smaller than 24 source pixels on either side is discarded, and the user is
			// asked to draw again.
			if (!HasUsableRecognitionBox())
			{
				ClearRecognitionBox();
				StatusMessageText.Text = "Recognition box is too small. Press DRAW BOX and drag a larger area.";
			}
			else
			{
				string message = "Recognition box selected. QR/TEXT READ will use only the original Color pixels inside it.";
				QrMenuStatusText.Text = message;
				TextMenuStatusText.Text = message;
				StatusMessageText.Text = "IMAGE: " + message;
				SetRecognitionBoxButtonState();
			}
			UpdateImageFeatureOverlays();
			e.Pointer.Capture(null);
			return true;
		}

		if (_analysisRoiInteraction != AnalysisRoiInteraction.None)
		{
			CompleteAnalysisRoiInteraction();
			e.Pointer.Capture(null);
			return true;
		}

		if (!_viewRoiDragging)
			return false;

		// The timer is stopped first so that a pending tick cannot apply the same render again.
		// forceAnalysis requests a forced analysis refresh even when no render is pending.
		_viewRoiUpdateTimer?.Stop();
		ApplyPendingViewRoiRender(forceAnalysis: true);
		_viewRoiDragging = false;
		e.Pointer.Capture(null);
		return true;
	}

	/// <summary>
	/// Unlike release, this runs every cleanup step regardless of which interaction was active, and
	/// it shows no status message. A box that is still large enough is kept.
	/// </summary>
	private void HandleImageFeaturePointerCaptureLost()
	{
		if (_recognitionBoxDrawing)
		{
			_recognitionBoxDrawing = false;
			_recognitionBoxArmed = false;
			if (!HasUsableRecognitionBox())
				ClearRecognitionBox();
			UpdateImageFeatureOverlays();
		}
		CompleteAnalysisRoiInteraction();
		_viewRoiUpdateTimer?.Stop();
		ApplyPendingViewRoiRender(forceAnalysis: true);
		_viewRoiDragging = false;
	}

	/// <summary>
	/// Batches pointer moves: several moves within the 8 ms interval lead to a single
	/// ApplyPendingViewRoiRender. Removing the handler before adding it ensures it is subscribed
	/// only once.
	/// </summary>
	private void ScheduleViewRoiRender()
	{
		_viewRoiRenderPending = true;
		_viewRoiUpdateTimer ??= new DispatcherTimer
		{
			Interval = TimeSpan.FromMilliseconds(8d),
		};
		_viewRoiUpdateTimer.Tick -= OnViewRoiUpdateTimerTick;
		_viewRoiUpdateTimer.Tick += OnViewRoiUpdateTimerTick;
		if (!_viewRoiUpdateTimer.IsEnabled)
			_viewRoiUpdateTimer.Start();
		PerformanceProfiler.Increment("roi.pointer_events");
	}

	/// <summary>
	/// Works as a one-shot: after one apply the timer stops, and the next ScheduleViewRoiRender
	/// starts it again.
	/// </summary>
	private void OnViewRoiUpdateTimerTick(object? sender, EventArgs e)
	{
		ApplyPendingViewRoiRender(forceAnalysis: false);
		_viewRoiUpdateTimer?.Stop();
	}

	/// <summary>
	/// With nothing pending, only a forced call does anything, and then just the analysis refresh.
	/// Otherwise the image-processing generation is bumped. The static image is re-rendered only
	/// for a frozen frame or an active static fusion, followed by an analysis refresh.
	/// </summary>
	private void ApplyPendingViewRoiRender(bool forceAnalysis)
	{
		if (!_viewRoiRenderPending)
		{
			if (forceAnalysis)
				RequestAnalysisRefresh(force: true);
			return;
		}

		_viewRoiRenderPending = false;
		bool hasStaticFrame;
		lock (_cameraFrameLock)
		{
			_imageProcessingGeneration++;
			hasStaticFrame = _isFrozen && _frozenCameraFrame != null;
		}

		// The two locks are taken one after the other and never nested. The fusion state is
		// checked only when there is no frozen frame.
		if (!hasStaticFrame)
		{
			lock (_aipStateGate)
				hasStaticFrame = _staticFusionKind != StaticFusionKind.None;
		}

		if (hasStaticFrame)
			RequestStaticImageRender();

		RequestAnalysisRefresh(force: forceAnalysis);
		PerformanceProfiler.Increment("roi.updates_applied");
	}

	/// <summary>
	/// Compares against the display-space corners of the processing region, with the edges counted
	/// as inside. Returns false when there is no ROI or no source size.
	/// </summary>
	private bool IsPointInsideDisplayedRoi(Point point)
	{
		if (_viewRoiSize <= 0 || _imageSourceWidth <= 0 || _imageSourceHeight <= 0)
			return false;

		var region = GetImageProcessingRegion(_imageSourceWidth, _imageSourceHeight);
		if (!TrySourceToDisplay(region.X, region.Y, _imageSourceWidth, _imageSourceHeight, out Point topLeft)
			|| !TrySourceToDisplay(region.Right, region.Bottom, _imageSourceWidth, _imageSourceHeight, out Point bottomRight))
			return false;

		return point.X >= topLeft.X && point.X <= bottomRight.X
			&& point.Y >= topLeft.Y && point.Y <= bottomRight.Y;
	}

	private bool HasUsableRecognitionBox()
	{
		if (!_recognitionBoxActive || _imageSourceWidth <= 0 || _imageSourceHeight <= 0)
			return false;

		// The 24-pixel minimum is measured in source pixels, not screen pixels.
		var region = GetRecognitionRegion(_imageSourceWidth, _imageSourceHeight);
		return region.Width >= 24 && region.Height >= 24;
	}

	/// <summary>
	/// Example: with offset 10, scale 0.5 and a 640-pixel-wide source, display X 170 gives
	/// (170-10)/0.5 = 320 and then 320/640 = 0.5. Points outside the drawn image return false with
	/// x = y = 0.
	/// </summary>
	private bool TryDisplayToSourceNormalized(Point display, out double x, out double y)
	{
		x = y = 0d;
		if (_imageSourceWidth <= 0 || _imageSourceHeight <= 0 || _imageScale <= 0d)
			return false;

		double sourceX = (display.X - _imageOffsetX) / _imageScale;
		double sourceY = (display.Y - _imageOffsetY) / _imageScale;
		// Keep edge interpretation identical to ROI placement/drawing. The source image occupies
		// [offset, offset + size * scale] in display coordinates, so dividing by the source size
		// maps both the left and right display edges to normalized 0.0 and 1.0. DRAW BOX, digital
		// ZOOM + ROI, pointer editing, and PIP sample positioning must share this coordinate model
		// so the rendered rectangle cannot diverge from the processed region.
		if (sourceX < 0d || sourceY < 0d || sourceX > _imageSourceWidth || sourceY > _imageSourceHeight)
			return false;

		// The clamp only absorbs floating-point drift, because the range check above has already
		// rejected points outside the image.
		x = Math.Clamp(sourceX / _imageSourceWidth, 0d, 1d);
		y = Math.Clamp(sourceY / _imageSourceHeight, 0d, 1d);
		return true;
	}

	/// <summary>
	/// sourceWidth and sourceHeight may describe a frame of a different size than
	/// _imageSourceWidth/Height, so the point is first rescaled to the displayed size. Example: x
	/// 400 in a 1280-wide frame shown as 640 becomes 200 before scaling and offsetting.
	/// </summary>
	private bool TrySourceToDisplay(double sourceX, double sourceY, int sourceWidth, int sourceHeight, out Point display)
	{
		display = default;
		if (_imageSourceWidth <= 0 || _imageSourceHeight <= 0 || sourceWidth <= 0 || sourceHeight <= 0 || _imageScale <= 0d)
			return false;

		double canonicalX = sourceX * _imageSourceWidth / sourceWidth;
		double canonicalY = sourceY * _imageSourceHeight / sourceHeight;
		display = new Point(_imageOffsetX + canonicalX * _imageScale, _imageOffsetY + canonicalY * _imageScale);
		return true;
	}

	/// <summary>
	/// Resizes the overlay canvas to the viewport, then shows or hides and positions each frame
	/// from the current regions. redrawRecognition also redraws the recognition results.
	/// </summary>
	private void UpdateImageFeatureOverlays(bool redrawRecognition = false)
	{
		RecognitionOverlay.Width = ImageViewport.Bounds.Width;
		RecognitionOverlay.Height = ImageViewport.Bounds.Height;

		bool roiVisible = _viewRoiSize != 0 && _imageSourceWidth > 0 && _imageSourceHeight > 0;
		ViewRoiFrame.IsVisible = roiVisible;
		if (roiVisible)
		{
			var region = GetImageProcessingRegion(_imageSourceWidth, _imageSourceHeight);
			PositionFrame(ViewRoiFrame, region);
		}

		foreach (ViewAnalysisKind kind in IndependentRoiAnalysisKinds)
		{
			Border frame = GetAnalysisRoiFrame(kind);
			// An analysis frame appears only when its kind is enabled and its bit is set in
			// _initializedAnalysisRois. The region is read under _cameraFrameLock, the same lock
			// the view ROI drag writes under.
			bool visible = HasAnalysisKind(kind)
				&& (_initializedAnalysisRois & kind) == kind
				&& _imageSourceWidth > 0
				&& _imageSourceHeight > 0;
			frame.IsVisible = visible;
			if (visible)
			{
				ImageProcessingRegion region;
				lock (_cameraFrameLock)
					region = GetAnalysisRegion(kind, _imageSourceWidth, _imageSourceHeight);
				PositionFrame(frame, region);
			}
		}

		bool recognitionBoxVisible = _recognitionBoxActive && _imageSourceWidth > 0 && _imageSourceHeight > 0;
		RecognitionSelectionFrame.IsVisible = recognitionBoxVisible;
		if (recognitionBoxVisible)
			PositionFrame(RecognitionSelectionFrame, GetRecognitionRegion(_imageSourceWidth, _imageSourceHeight));

		if (_pipVisible && _imageSourceWidth > 0 && _imageSourceHeight > 0)
			PositionPipWindowAndSampleFrame();

		if (redrawRecognition)
			RedrawRecognitionOverlay();
	}

	/// <summary>
	/// Region values are source pixels of the displayed size; they are mapped to the canvas with
	/// the same offset and scale used for pointer input.
	/// </summary>
	private void PositionFrame(Border frame, ImageProcessingRegion region)
	{
		frame.Width = region.Width * _imageScale;
		frame.Height = region.Height * _imageScale;
		Canvas.SetLeft(frame, _imageOffsetX + region.X * _imageScale);
		Canvas.SetTop(frame, _imageOffsetY + region.Y * _imageScale);
	}

	/// <summary>
	/// LargeToSmall pins the window 12 px from the top-right corner and shows the viewport outline.
	/// Otherwise a sample rectangle marks the source area that the magnified window displays.
	/// </summary>
	private void PositionPipWindowAndSampleFrame()
	{
		if (_pipMode == PipDisplayMode.LargeToSmall)
		{
			PipSampleFrame.IsVisible = false;
			PipNavigationFrame.IsVisible = true;
			PipWindow.IsVisible = true;
			Canvas.SetLeft(PipWindow, Math.Max(0d, ImageViewport.Bounds.Width - PipWindow.Width - 12d));
			Canvas.SetTop(PipWindow, 12d);
			PositionPipNavigationFrame();
			return;
		}

		PipNavigationFrame.IsVisible = false;
		// The crop is sized so that, magnified, it fills 290 by 200. Example: with scale 0.5 and
		// magnification 2, 290/0.5/2 gives 290 source pixels across. The size is clamped to the
		// image.
		int sourceWidth = Math.Clamp((int)Math.Round(290d / Math.Max(0.0001d, _imageScale) / CurrentPipMagnification), 1, _imageSourceWidth);
		int sourceHeight = Math.Clamp((int)Math.Round(200d / Math.Max(0.0001d, _imageScale) / CurrentPipMagnification), 1, _imageSourceHeight);
		// The crop is clamped to stay inside the image, so near an edge it is no longer centred on
		// the selected point.
		int sourceLeft = Math.Clamp((int)Math.Round(_pipSourceX * _imageSourceWidth - sourceWidth / 2d), 0, Math.Max(0, _imageSourceWidth - sourceWidth));
		int sourceTop = Math.Clamp((int)Math.Round(_pipSourceY * _imageSourceHeight - sourceHeight / 2d), 0, Math.Max(0, _imageSourceHeight - sourceHeight));
		PositionFrame(PipSampleFrame, new ImageProcessingRegion(sourceLeft, sourceTop, sourceWidth, sourceHeight));
		PipSampleFrame.IsVisible = true;
		PipWindow.IsVisible = true;

		Point selectedDisplay = new(
			_imageOffsetX + (_pipSourceX * _imageSourceWidth) * _imageScale,
			_imageOffsetY + (_pipSourceY * _imageSourceHeight) * _imageScale);
		// The window goes into the half of the viewport opposite the selection: a selection on the
		// left puts it on the right, and a selection in the upper half puts it at the bottom.
		double left = selectedDisplay.X < ImageViewport.Bounds.Width / 2d
			? Math.Max(0d, ImageViewport.Bounds.Width - PipWindow.Width - 12d)
			: 12d;
		double top = selectedDisplay.Y < ImageViewport.Bounds.Height / 2d
			? Math.Max(0d, ImageViewport.Bounds.Height - PipWindow.Height - 12d)
			: 12d;
		Canvas.SetLeft(PipWindow, left);
		Canvas.SetTop(PipWindow, top);
	}

	/// <summary>
	/// Uses the same crop sizing as PositionPipWindowAndSampleFrame, but against the frame's own
	/// width and height. The frame is read as 4 bytes per pixel, to match Bgra8888.
	/// </summary>
	private void UpdatePipFromFrame(byte[] frame, int width, int height)
	{
		if (!_pipVisible || width <= 0 || height <= 0)
			return;

		if (_pipMode == PipDisplayMode.LargeToSmall)
		{
			UpdateOverviewPipFromFrame(frame, width, height);
			return;
		}

		int sourceWidth = Math.Clamp((int)Math.Round(290d / Math.Max(0.0001d, _imageScale) / CurrentPipMagnification), 1, width);
		int sourceHeight = Math.Clamp((int)Math.Round(200d / Math.Max(0.0001d, _imageScale) / CurrentPipMagnification), 1, height);
		int selectedX = (int)Math.Round(_pipSourceX * width);
		int selectedY = (int)Math.Round(_pipSourceY * height);
		int left = Math.Clamp(selectedX - sourceWidth / 2, 0, Math.Max(0, width - sourceWidth));
		int top = Math.Clamp(selectedY - sourceHeight / 2, 0, Math.Max(0, height - sourceHeight));
		// checked arithmetic throws OverflowException instead of wrapping on huge sizes. The
		// staging buffer is reused while its length matches.
		int rowBytes = checked(sourceWidth * 4);
		int requiredBytes = checked(rowBytes * sourceHeight);
		byte[] pixels = _pipPixels is null || _pipPixels.Length != requiredBytes
			? _pipPixels = new byte[requiredBytes]
			: _pipPixels;
		int frameStride = checked(width * 4);
		for (int row = 0; row < sourceHeight; row++)
			Buffer.BlockCopy(frame, checked((top + row) * frameStride + left * 4), pixels, checked(row * rowBytes), rowBytes);

		// The bitmap is recreated, and PipImage rebound, only when the crop size changes;
		// otherwise it is overwritten in place.
		if (_pipBitmap is null || _pipBitmap.PixelSize.Width != sourceWidth || _pipBitmap.PixelSize.Height != sourceHeight)
		{
			_pipBitmap?.Dispose();
			_pipBitmap = new WriteableBitmap(
				new PixelSize(sourceWidth, sourceHeight),
				new Vector(96, 96),
				PixelFormat.Bgra8888,
				AlphaFormat.Opaque);
			PipImage.Source = _pipBitmap;
		}

		using (var locked = (_pipBitmap ?? throw new InvalidOperationException("PIP bitmap was not initialized.")).Lock())
		{
			// When the bitmap stride equals the packed row width, a single copy is enough.
			// Otherwise rows are copied one at a time, each limited to the shorter of the two row
			// lengths.
			if (locked.RowBytes == rowBytes)
			{
				System.Runtime.InteropServices.Marshal.Copy(pixels, 0, locked.Address, requiredBytes);
			}
			else
			{
				for (int row = 0; row < sourceHeight; row++)
				{
					System.Runtime.InteropServices.Marshal.Copy(
						pixels,
						checked(row * rowBytes),
						IntPtr.Add(locked.Address, checked(row * locked.RowBytes)),
						Math.Min(rowBytes, locked.RowBytes));
				}
			}
		}
		PipImage.InvalidateVisual();
		PositionPipWindowAndSampleFrame();
	}

	/// <summary>
	/// Scales the whole frame into a fixed 290 by 200 buffer, keeping the aspect ratio and centring
	/// it. Example: 1920x1080 gives ratio min(0.151, 0.185) = 0.151, so the image is 290x163 with
	/// 18-pixel bars above and below.
	/// </summary>
	private void UpdateOverviewPipFromFrame(byte[] frame, int width, int height)
	{
		const int outputWidth = 290;
		const int outputHeight = 200;
		const int rowBytes = outputWidth * 4;
		int requiredBytes = checked(rowBytes * outputHeight);
		byte[] pixels = _pipPixels is null || _pipPixels.Length != requiredBytes
			? _pipPixels = new byte[requiredBytes]
			: _pipPixels;
		// The reused buffer is filled with opaque black on every call, so the letterbox bars never
		// keep pixels from an earlier frame.
		for (int i = 0; i < pixels.Length; i += 4)
		{
			pixels[i + 0] = 0;
			pixels[i + 1] = 0;
			pixels[i + 2] = 0;
			pixels[i + 3] = 255;
		}

		double ratio = Math.Min((double)outputWidth / width, (double)outputHeight / height);
		int fittedWidth = Math.Max(1, (int)Math.Round(width * ratio));
		int fittedHeight = Math.Max(1, (int)Math.Round(height * ratio));
		int offsetX = (outputWidth - fittedWidth) / 2;
		int offsetY = (outputHeight - fittedHeight) / 2;
		for (int row = 0; row < fittedHeight; row++)
		{
			// Nearest-neighbour sampling: row/ratio is truncated, and the clamp keeps rounding on
			// the last row or column inside the frame.
			int sourceY = Math.Clamp((int)(row / ratio), 0, height - 1);
			for (int column = 0; column < fittedWidth; column++)
			{
				int sourceX = Math.Clamp((int)(column / ratio), 0, width - 1);
				int sourceIndex = (sourceY * width + sourceX) * 4;
				int targetIndex = ((offsetY + row) * outputWidth + offsetX + column) * 4;
				pixels[targetIndex + 0] = frame[sourceIndex + 0];
				pixels[targetIndex + 1] = frame[sourceIndex + 1];
				pixels[targetIndex + 2] = frame[sourceIndex + 2];
				pixels[targetIndex + 3] = 255;
			}
		}

		if (_pipBitmap is null || _pipBitmap.PixelSize.Width != outputWidth || _pipBitmap.PixelSize.Height != outputHeight)
		{
			_pipBitmap?.Dispose();
			_pipBitmap = new WriteableBitmap(
				new PixelSize(outputWidth, outputHeight),
				new Vector(96, 96),
				PixelFormat.Bgra8888,
				AlphaFormat.Opaque);
			PipImage.Source = _pipBitmap;
		}

		using (var locked = (_pipBitmap ?? throw new InvalidOperationException("PIP overview bitmap was not initialized.")).Lock())
		{
			int frameRowBytes = outputWidth * 4;
			if (locked.RowBytes == frameRowBytes)
			{
				System.Runtime.InteropServices.Marshal.Copy(pixels, 0, locked.Address, requiredBytes);
			}
			else
			{
				for (int row = 0; row < outputHeight; row++)
				{
					System.Runtime.InteropServices.Marshal.Copy(
						pixels,
						checked(row * frameRowBytes),
						IntPtr.Add(locked.Address, checked(row * locked.RowBytes)),
						Math.Min(frameRowBytes, locked.RowBytes));
				}
			}
		}
		PipImage.InvalidateVisual();
		PositionPipWindowAndSampleFrame();
	}

	/// <summary>
	/// Maps the part of the image visible in the viewport back to source pixels, clamped to the
	/// image, and draws it inside the overview's letterboxed area. Its minimum size is 2 px.
	/// </summary>
	private void PositionPipNavigationFrame()
	{
		if (_imageSourceWidth <= 0 || _imageSourceHeight <= 0 || _imageScale <= 0d)
		{
			PipNavigationFrame.IsVisible = false;
			return;
		}

		double ratio = Math.Min(290d / _imageSourceWidth, 200d / _imageSourceHeight);
		double renderedWidth = _imageSourceWidth * ratio;
		double renderedHeight = _imageSourceHeight * ratio;
		double renderedLeft = (290d - renderedWidth) / 2d;
		double renderedTop = (200d - renderedHeight) / 2d;
		// A negative offset means the image is panned past the viewport's left or top edge, so the
		// visible area starts inside the image.
		double sourceLeft = Math.Clamp(-_imageOffsetX / _imageScale, 0d, _imageSourceWidth);
		double sourceTop = Math.Clamp(-_imageOffsetY / _imageScale, 0d, _imageSourceHeight);
		double sourceRight = Math.Clamp((ImageViewport.Bounds.Width - _imageOffsetX) / _imageScale, 0d, _imageSourceWidth);
		double sourceBottom = Math.Clamp((ImageViewport.Bounds.Height - _imageOffsetY) / _imageScale, 0d, _imageSourceHeight);
		PipNavigationFrame.Width = Math.Max(2d, (sourceRight - sourceLeft) * ratio);
		PipNavigationFrame.Height = Math.Max(2d, (sourceBottom - sourceTop) * ratio);
		Canvas.SetLeft(PipNavigationFrame, renderedLeft + sourceLeft * ratio);
		Canvas.SetTop(PipNavigationFrame, renderedTop + sourceTop * ratio);
		PipNavigationFrame.IsVisible = true;
	}

	private void RefreshPipFromCurrentFrame()
	{
		if (!TryCopyDisplayedImageFrame(out byte[] frame, out int width, out int height))
			return;
		UpdatePipFromFrame(frame, width, height);
	}

	/// <summary>
	/// Returns false for a frozen frame or a static fusion. Returns true while a camera is running,
	/// or while loaded video is active and neither paused nor stopped.
	/// </summary>
	private bool IsPipSourceContinuouslyUpdating()
	{
		StaticFusionKind fusion;
		lock (_aipStateGate)
			fusion = _staticFusionKind;
		if (_isFrozen || fusion != StaticFusionKind.None)
			return false;

		return IsAnyCameraRunning || _loadedMediaActive && _loadedMediaIsVideo && !_loadedMediaPlaybackPaused && !_loadedMediaPlaybackStopped;
	}

	/// <summary>
	/// The frozen frame is preferred; otherwise the live display frame is read under
	/// _cameraQueueGate. The result is always a new array the caller owns, trimmed to
	/// width*height*4 bytes. A buffer shorter than that returns false with zero sizes.
	/// </summary>
	private bool TryCopyOriginalImageFrame(out byte[] pixels, out int width, out int height)
	{
		byte[]? source;
		lock (_cameraFrameLock)
		{
			source = _isFrozen ? _frozenCameraFrame : null;
			width = source is not null ? _frozenFrameWidth : 0;
			height = source is not null ? _frozenFrameHeight : 0;
		}

		if (source is not null)
		{
			int bytes = width > 0 && height > 0 ? checked(width * height * 4) : 0;
			if (bytes <= 0 || source.Length < bytes)
			{
				pixels = [];
				width = height = 0;
				return false;
			}

			pixels = source.AsSpan(0, bytes).ToArray();
			return true;
		}

		lock (_cameraQueueGate)
		{
			byte[]? live = _displayCameraFrame;
			width = _displayCameraFrameWidth;
			height = _displayCameraFrameHeight;
			int bytes = width > 0 && height > 0 ? checked(width * height * 4) : 0;
			if (live is null || bytes <= 0 || live.Length < bytes)
			{
				pixels = [];
				width = height = 0;
				return false;
			}

			pixels = live.AsSpan(0, bytes).ToArray();
			return true;
		}
	}

	/// <summary>
	/// Copies the unprocessed frame, cropped to the recognition box when one is active. It also
	/// returns the full frame size and the crop region so that results can be mapped back with
	/// MapBarcodeResultToSource.
	/// </summary>
	private bool TryCopyRecognitionImageFrame(out byte[] pixels, out int width, out int height,
		out int sourceWidth, out int sourceHeight, out ImageProcessingRegion sourceRegion, out string areaLabel)
	{
		if (!TryCopyOriginalImageFrame(out byte[] source, out sourceWidth, out sourceHeight))
		{
			pixels = [];
			width = height = 0;
			sourceRegion = default;
			areaLabel = "FULL";
			return false;
		}

		bool useBox = _recognitionBoxActive;
		// The box region is clamped to the frame, so the row copies below stay within the source
		// buffer.
		sourceRegion = useBox ? GetRecognitionRegion(sourceWidth, sourceHeight).Clamp(sourceWidth, sourceHeight) : ImageProcessingRegion.Full(sourceWidth, sourceHeight);
		areaLabel = GetRecognitionAreaLabel();
		width = sourceRegion.Width;
		height = sourceRegion.Height;
		if (!useBox)
		{
			pixels = source;
			return true;
		}

		int outputRowBytes = checked(width * 4);
		pixels = new byte[checked(outputRowBytes * height)];
		int sourceRowBytes = checked(sourceWidth * 4);
		for (int row = 0; row < height; row++)
			Buffer.BlockCopy(source, checked((sourceRegion.Y + row) * sourceRowBytes + sourceRegion.X * 4),
				pixels, checked(row * outputRowBytes), outputRowBytes);
		return true;
	}

	/// <summary>
	/// Detections are in crop coordinates, so each point is shifted by the region origin. Example:
	/// point (5,7) in a crop starting at (100,40) becomes (105,47). Width and height are set back
	/// to the full frame.
	/// </summary>
	private static BarcodeRecognitionResult MapBarcodeResultToSource(BarcodeRecognitionResult result,
		int sourceWidth, int sourceHeight, ImageProcessingRegion sourceRegion, string areaLabel)
	{
		var mapped = result.Detections.Select(detection => detection with
		{
			Points = detection.Points.Select(point => new RecognitionPoint(point.X + sourceRegion.X, point.Y + sourceRegion.Y)).ToArray(),
		}).ToArray();
		return result with { Width = sourceWidth, Height = sourceHeight, Detections = mapped, Message = result.Message + " · " + areaLabel, AreaLabel = areaLabel };
	}

	/// <summary>
	/// Takes the mode, threshold and gamma together under _cameraFrameLock. When they have no
	/// visible effect, the unprocessed copy is returned as is; otherwise the result goes into a new
	/// buffer of the same length.
	/// </summary>
	private bool TryCopyDisplayedImageFrame(out byte[] pixels, out int width, out int height)
	{
		if (!TryCopyOriginalImageFrame(out byte[] source, out width, out height))
		{
			pixels = [];
			return false;
		}

		ImageProcessingMode mode;
		byte threshold;
		double gamma;
		lock (_cameraFrameLock)
		{
			mode = _imageProcessingMode;
			threshold = _binaryThreshold;
			gamma = _gammaLevel;
		}

		if (!HasImageProcessingEffect(mode, gamma))
		{
			pixels = source;
			return true;
		}

		pixels = new byte[source.Length];
		_frozenImageProcessing.Process(source, pixels, width, height, mode, threshold,
			GetImageProcessingRegion(width, height), gamma, ImageProcessingExecution.LivePreview);
		return true;
	}

	/// <summary>
	/// Puts every image feature back to its defaults: no view ROI with the centre at 0.5, no box,
	/// no PIP, gamma 1.0, no analysis kinds or results, and the ROI OFF button selected.
	/// </summary>
	private void ResetImageFeatureState()
	{
		_viewRoiSize = 0;
		_viewRoiCenterX = _viewRoiCenterY = 0.5;
		ClearRecognitionBox();
		DisablePip();
		_gammaLevel = 1.0;
		GammaSlider.Value = 1.0;
		GammaValueText.Text = "1.00";
		GammaControlsPanel.IsVisible = false;
		SetToolButtonState(GammaButton, false);
		SetAnalysisKinds(ViewAnalysisKind.None);
		_initializedAnalysisRois = ViewAnalysisKind.None;
		_analysisRoiInteraction = AnalysisRoiInteraction.None;
		_draggedAnalysisRoiKind = ViewAnalysisKind.None;
		HistogramAnalysisRoiFrame.IsVisible = false;
		FocusAnalysisRoiFrame.IsVisible = false;
		ColorAnalysisRoiFrame.IsVisible = false;
		_barcodeResult = null;
		_recognizedText = null;
		_recognitionResultIsBarcode = false;
		SetRecognitionUrl(null);
		RecognitionOverlay.Children.Clear();
		RecognitionResultPanel.IsVisible = false;
		RecognitionSaveButton.IsEnabled = false;
		ViewRoiFrame.IsVisible = false;
		SetToolButtonState(Roi200Button, false);
		SetToolButtonState(Roi400Button, false);
		SetToolButtonState(Roi800Button, false);
		SetToolButtonState(RoiFullButton, false);
		SetToolButtonState(RoiOffButton, true);
	}
}
