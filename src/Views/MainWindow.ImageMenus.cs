/*
 * Implements the image-side menus of the main window: Help chapter loading and display, the image
 * category submenus, the view ROI and drawn recognition box, the PIP magnifier, color-map modes,
 * QR/barcode reading, and editing, copying and saving of the recognition result. ROI size and box
 * corners are stored as fields and turned into pixel regions on demand from each frame's width and
 * height. PIP state (_pipVisible, _pipMode, _pipLocked, magnification index) is changed only
 * through SetPipMode, SetPipMagnification, the lock toggle and DisablePip, and each of them ends
 * by refreshing the button states. A barcode read stores its result in _barcodeResult, and
 * RedrawRecognitionOverlay later draws outlines from that stored result.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Clamps the requested index into the chapter range, so with 5 chapters an index of 7
        /// shows chapter 4, and the Next button is then disabled. The previous/next buttons follow
        /// the clamped index. When synchronizeList is set, the list selection is moved to match.
        /// _updatingHelpUi is raised only for that assignment, and the finally block lowers it
        /// again even if the assignment throws.
        /// </summary>
        private void ShowHelpChapter(int chapterIndex, bool synchronizeList)
        {
            // With no document or no chapters, nothing changes and the previous title and body
            // stay on screen.
            if (_helpDocument == null || _helpDocument.Chapters.Count == 0)
            {
                return;
            }

            _helpChapterIndex = Math.Clamp(chapterIndex, 0, _helpDocument.Chapters.Count - 1);
            var chapter = _helpDocument.Chapters[_helpChapterIndex];
            HelpChapterTitleText.Text = chapter.Title;
            // Paragraphs are separated by one blank line.
            HelpBodyText.Text = string.Join(Environment.NewLine + Environment.NewLine, chapter.Paragraphs);
            // Resets the scroll position so each newly shown chapter starts at its top.
            HelpBodyScrollViewer.Offset = default;
            HelpPreviousButton.IsEnabled = _helpChapterIndex > 0;
            HelpNextButton.IsEnabled = _helpChapterIndex < _helpDocument.Chapters.Count - 1;
            if (synchronizeList && HelpChapterList.SelectedIndex != _helpChapterIndex)
            {
                _updatingHelpUi = true;
                try
                {
                    HelpChapterList.SelectedIndex = _helpChapterIndex;
                }
                finally
                {
                    _updatingHelpUi = false;
                }
            }
        }

        /// <summary>
        /// Opens the embedded Help asset for the locale, so "en" reads help.en.json, and matches
        /// JSON property names without regard to case. A null or chapterless result throws
        /// InvalidDataException, so callers must be ready for exceptions from both loading and
        /// parsing.
        /// </summary>
        private static HelpDocument ReadHelpDocument(string locale)
        {
            using var stream = AssetLoader.Open(new Uri($"avares://PelveNex/Assets/Help/help.{locale}.json"));
            var document = JsonSerializer.Deserialize<HelpDocument>(stream, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            if (document == null || document.Chapters.Count == 0)
            {
                throw new InvalidDataException($"HELP language '{locale}' is empty.");
            }
            return document;
        }

        /// <summary>
        /// Builds a one-chapter document that holds the error text as its second paragraph.
        /// ShowHelpChapter therefore always has a chapter to display when loading fails.
        /// </summary>
        private static HelpDocument CreateHelpFallback(string error)
        {
            return new HelpDocument
            {
                Chapters = new List<HelpChapter>
                {
                    new HelpChapter
                    {
                        Id = "error",
                        Title = "Help resource unavailable",
                        Paragraphs = new List<string>
                        {
                            "The selected Help language could not be loaded.",
                            error
                        }
                    }
                }
            };
        }
        /// <summary>
        /// Each category handler passes its submenu panel and category button to ShowImageCategory.
        /// </summary>
        private void OnImageRoiCategoryClick(object sender, RoutedEventArgs e) => ShowImageCategory(ImageRoiSubmenuPanel, RoiCategoryButton);
        private void OnImageOverlayCategoryClick(object sender, RoutedEventArgs e) => ShowImageCategory(ImageOverlaySubmenuPanel, OverlayCategoryButton);
        /// <summary>
        /// Opening the PIP category also turns the magnifier on at 4× when it is hidden. When it is
        /// already visible, its current magnification is kept.
        /// </summary>
        private void OnImagePipCategoryClick(object sender, RoutedEventArgs e)
        {
            ShowImageCategory(ImagePipSubmenuPanel, PipCategoryButton);
            if (!_pipVisible)
            {
                SetPipMagnification(4);
            }
        }
        private void OnImageQrCategoryClick(object sender, RoutedEventArgs e) => ShowImageCategory(ImageQrSubmenuPanel, QrCategoryButton);
        private void OnImageTextCategoryClick(object sender, RoutedEventArgs e) => ShowImageCategory(ImageTextSubmenuPanel, TextCategoryButton);
        private void OnImageMapCategoryClick(object sender, RoutedEventArgs e) => ShowImageCategory(ImageMapSubmenuPanel, MapCategoryButton);
        private void OnImageAnalyzeCategoryClick(object sender, RoutedEventArgs e) => ShowImageCategory(ImageAnalyzeSubmenuPanel, AnalyzeCategoryButton);
        /// <summary>
        /// 200, 400 and 800 select square ROIs, ViewRoiFull selects the whole frame, and 0 turns
        /// the ROI off.
        /// </summary>
        private void OnRoi200Click(object sender, RoutedEventArgs e) => SetViewRoi(200);
        private void OnRoi400Click(object sender, RoutedEventArgs e) => SetViewRoi(400);
        private void OnRoi800Click(object sender, RoutedEventArgs e) => SetViewRoi(800);
        private void OnRoiFullClick(object sender, RoutedEventArgs e) => SetViewRoi(ViewRoiFull);
        private void OnRoiOffClick(object sender, RoutedEventArgs e) => SetViewRoi(0);
        /// <summary>
        /// Arms the box without starting it. The drawing flag stays false until a drag on the image
        /// begins.
        /// </summary>
        private void OnRecognitionDrawBoxClick(object sender, RoutedEventArgs e)
        {
            _recognitionBoxArmed = true;
            _recognitionBoxDrawing = false;
            SetRecognitionBoxButtonState();
            var message = "Draw a rectangle on the image. QR/TEXT READ will use raw Color pixels inside it.";
            QrMenuStatusText.Text = message;
            TextMenuStatusText.Text = message;
            StatusMessageText.Text = "IMAGE: " + message;
        }
        private void OnRecognitionBoxClearClick(object sender, RoutedEventArgs e)
        {
            ClearRecognitionBox();
            var message = "Recognition box cleared. QR/TEXT READ will use the full original Color frame.";
            QrMenuStatusText.Text = message;
            TextMenuStatusText.Text = message;
            StatusMessageText.Text = "IMAGE: " + message;
        }
        /// <summary>
        /// FULL uses the same path as clearing the box, because an inactive box already means the
        /// full frame.
        /// </summary>
        private void OnRecognitionFullClick(object sender, RoutedEventArgs e) => OnRecognitionBoxClearClick(sender, e);

        /// <summary>
        /// After this, GetRecognitionRegion returns the full frame because _recognitionBoxActive is
        /// false. The corners are zeroed and the on-image frame is hidden.
        /// </summary>
        private void ClearRecognitionBox()
        {
            _recognitionBoxArmed = false;
            _recognitionBoxDrawing = false;
            _recognitionBoxActive = false;
            _recognitionBoxStartX = _recognitionBoxStartY = 0;
            _recognitionBoxEndX = _recognitionBoxEndY = 0;
            RecognitionSelectionFrame.IsVisible = false;
            SetRecognitionBoxButtonState();
        }

        /// <summary>
        /// Each button lights only in the category currently shown. For example, an armed box while
        /// the QR menu is open highlights QrDrawBoxButton but not TextDrawBoxButton.
        /// </summary>
        private void SetRecognitionBoxButtonState()
        {
            var qrCategory = _imageMenuCategory == ImageMenuCategory.Qr;
            var textCategory = _imageMenuCategory == ImageMenuCategory.Text;
            SetToolButtonState(QrDrawBoxButton, qrCategory && _recognitionBoxArmed);
            SetToolButtonState(TextDrawBoxButton, textCategory && _recognitionBoxArmed);
            SetToolButtonState(QrClearBoxButton, qrCategory && _recognitionBoxActive);
            SetToolButtonState(TextClearBoxButton, textCategory && _recognitionBoxActive);
        }

        /// <summary>
        /// Any size outside the accepted set falls back to 0 (off), so 300 becomes 0. The size
        /// change and the increments of both generation counters happen inside the same
        /// _cameraFrameLock section. After that the buttons, overlays, frozen image, static fusion
        /// and analysis are refreshed in that order.
        /// </summary>
        private void SetViewRoi(int size)
        {
            lock (_cameraFrameLock)
            {
                _viewRoiSize = size is 200 or 400 or 800 or ViewRoiFull ? size : 0;
                _imageProcessingGeneration++;
                _analysisStateGeneration++;
            }
            SetToolButtonState(Roi200Button, _viewRoiSize == 200);
            SetToolButtonState(Roi400Button, _viewRoiSize == 400);
            SetToolButtonState(Roi800Button, _viewRoiSize == 800);
            SetToolButtonState(RoiFullButton, _viewRoiSize == ViewRoiFull);
            SetToolButtonState(RoiOffButton, _viewRoiSize == 0);
            // The category button stays lit while any ROI is active, even when another category is
            // open.
            SetToolButtonState(RoiCategoryButton, _viewRoiSize != 0 || _imageMenuCategory == ImageMenuCategory.Roi);
            UpdateImageFeatureOverlays(false);
            RenderFrozenImageIfAvailable();
            RenderStaticFusionIfActive();
            RequestAnalysisRefresh(true);
            var areaText = _viewRoiSize switch
            {
                200 => "ROI 200 × 200 · drag the orange frame",
                400 => "ROI 400 × 400 · drag the orange frame",
                800 => "ROI 800 × 800 · drag the orange frame",
                ViewRoiFull => "ROI FULL · processing uses the complete image",
                _ => "ROI OFF · processing uses the complete image"
            };
            // The VIEW line combines the current processing mode in upper case with the area text.
            ImageModeStatusText.Text = "VIEW: " + _imageProcessingMode.ToString().ToUpperInvariant() + " · " + areaText;
            StatusMessageText.Text = "IMAGE: " + areaText;
        }

        /// <summary>
        /// Returns a square of the ROI size, shrunk to the smaller image side and positioned around
        /// the normalized centre. It is clamped so the square stays inside the image. For a
        /// 1920×1080 frame with ROI 800 and centre (0.5, 0.5), x = round(960−400) = 560 and y =
        /// round(540−400) = 140. With centre X 0.9, x = round(1728−400) = 1328, which is clamped to
        /// 1920−800 = 1120.
        /// </summary>
        private ImageProcessingRegion GetImageProcessingRegion(int width, int height)
        {
            // An off ROI (0 or below) processes the whole frame.
            if (_viewRoiSize <= 0)
            {
                return ImageProcessingRegion.Full(width, height);
            }
            // A 640×480 frame with ROI 800 gives a 480 square, and x can then range only over
            // 0..160.
            int roi = Math.Min(_viewRoiSize, Math.Min(width, height));
            int x = Math.Clamp((int)Math.Round(_viewRoiCenterX * width - roi / 2.0), 0, Math.Max(0, width - roi));
            int y = Math.Clamp((int)Math.Round(_viewRoiCenterY * height - roi / 2.0), 0, Math.Max(0, height - roi));
            return new ImageProcessingRegion(x, y, roi, roi);
        }

        /// <summary>
        /// Returns an empty suffix when the ROI is off, so status lines gain nothing.
        /// </summary>
        private string GetImageRoiStatusSuffix()
        {
            return _viewRoiSize switch
            {
                200 => " · ROI 200",
                400 => " · ROI 400",
                800 => " · ROI 800",
                ViewRoiFull => " · ROI FULL",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Unlike the suffix, an off ROI is labelled FULL here.
        /// </summary>
        private string GetImageAreaLabel()
        {
            return _viewRoiSize switch
            {
                200 => "ROI 200",
                400 => "ROI 400",
                800 => "ROI 800",
                ViewRoiFull => "ROI FULL",
                _ => "FULL"
            };
        }

        /// <summary>
        /// Box corners are stored as normalized 0..1 values and may have been dragged in any
        /// direction. Min and max restore left/top and right/bottom, floor and ceiling include
        /// partly covered pixels, and width and height are at least 1. A box from (0.75, 0.2) to
        /// (0.25, 0.6) on a 100×50 frame gives x 25, y 10, width 50, height 20. A zero-area box at
        /// (0.5, 0.5) gives a 1×1 region at x 50.
        /// </summary>
        private ImageProcessingRegion GetRecognitionRegion(int width, int height)
        {
            // An inactive box, or a zero or negative frame size, yields the full frame region.
            if (!_recognitionBoxActive || width <= 0 || height <= 0)
            {
                return ImageProcessingRegion.Full(width, height);
            }

            double left = Math.Clamp(Math.Min(_recognitionBoxStartX, _recognitionBoxEndX), 0, 1);
            double top = Math.Clamp(Math.Min(_recognitionBoxStartY, _recognitionBoxEndY), 0, 1);
            double right = Math.Clamp(Math.Max(_recognitionBoxStartX, _recognitionBoxEndX), 0, 1);
            double bottom = Math.Clamp(Math.Max(_recognitionBoxStartY, _recognitionBoxEndY), 0, 1);

            int x = Math.Clamp((int)Math.Floor(left * width), 0, Math.Max(0, width - 1));
            int y = Math.Clamp((int)Math.Floor(top * height), 0, Math.Max(0, height - 1));
            int right2 = Math.Clamp((int)Math.Ceiling(right * width), x + 1, width);
            int bottom2 = Math.Clamp((int)Math.Ceiling(bottom * height), y + 1, height);
            return new ImageProcessingRegion(x, y, right2 - x, bottom2 - y);
        }

        private string GetRecognitionAreaLabel() => _recognitionBoxActive ? "DRAWN BOX" : "FULL";

        /// <summary>
        /// Switches the calibration overlay off, then updates the controls, the drawing and the
        /// menu status in that order.
        /// </summary>
        private void OnImageOverlayOffClick(object sender, RoutedEventArgs e) { _calibrationOverlayMode = CalibrationOverlayMode.Off; UpdateCalibrationControls(); RedrawCalibrationOverlay(); UpdateImageOverlayMenuStatus(); StatusMessageText.Text = "Overlay OFF."; }
        private void UpdateImageOverlayMenuStatus()
        {
            // The status text is null-checked before it is written.
            if (ImageOverlayStatusText != null) ImageOverlayStatusText.Text = $"OVERLAY: {_calibrationOverlayMode.ToString().ToUpperInvariant()}";
            // The category button stays lit while any overlay mode is on.
            SetToolButtonState(OverlayCategoryButton, _calibrationOverlayMode != CalibrationOverlayMode.Off || _imageMenuCategory == ImageMenuCategory.Overlay);
        }
        private void OnPip2Click(object sender, RoutedEventArgs e) => SetPipMagnification(2);
        private void OnPip4Click(object sender, RoutedEventArgs e) => SetPipMagnification(4);
        private void OnPip8Click(object sender, RoutedEventArgs e) => SetPipMagnification(8);
        private void OnPipSmallToLargeClick(object sender, RoutedEventArgs e) => SetPipMode(PipDisplayMode.SmallToLarge);
        private void OnPipLargeToSmallClick(object sender, RoutedEventArgs e) => SetPipMode(PipDisplayMode.LargeToSmall);

        /// <summary>
        /// Showing either mode also makes the PIP visible. Switching to L→S clears the lock,
        /// because locking applies only to the S→L magnifier.
        /// </summary>
        private void SetPipMode(PipDisplayMode mode)
        {
            _pipMode = mode;
            _pipVisible = true;
            if (mode == PipDisplayMode.LargeToSmall)
            {
                _pipLocked = false;
            }

            PipWindow.IsVisible = true;
            UpdatePipStatus();
            UpdateImageFeatureOverlays(false);
            RefreshPipFromCurrentFrame();
            StatusMessageText.Text = mode == PipDisplayMode.SmallToLarge
                ? $"IMAGE: PIP S→L {CurrentPipMagnification}× — select the magnified source area."
                : "IMAGE: PIP L→S — full-image overview with the visible-area frame.";
        }

        /// <summary>
        /// A magnification not found in PipMagnifications falls back to index 1. The PIP is always
        /// made visible, and the PIP category button is lit unconditionally.
        /// </summary>
        private void SetPipMagnification(int magnification)
        {
            var index = Array.IndexOf(PipMagnifications, magnification);
            _pipMagnificationIndex = index < 0 ? 1 : index;
            _pipVisible = true;
            PipWindow.IsVisible = true;
            SetToolButtonState(Pip2Button, CurrentPipMagnification == 2);
            SetToolButtonState(Pip4Button, CurrentPipMagnification == 4);
            SetToolButtonState(Pip8Button, CurrentPipMagnification == 8);
            SetToolButtonState(PipCategoryButton, true);
            UpdatePipStatus();
            UpdateImageFeatureOverlays(false);
            RefreshPipFromCurrentFrame();
            StatusMessageText.Text = $"IMAGE: PIP {CurrentPipMagnification}× — click the image to select the source area.";
        }

        /// <summary>
        /// The index is clamped so a stale value can never read outside the array.
        /// </summary>
        private int CurrentPipMagnification => PipMagnifications[Math.Clamp(_pipMagnificationIndex, 0, PipMagnifications.Length - 1)];

        /// <summary>
        /// A hidden PIP is first shown at 4×. In L→S mode the toggle does nothing, because locking
        /// applies only to S→L.
        /// </summary>
        private void OnPipLockClick(object sender, RoutedEventArgs e)
        {
            if (!_pipVisible)
            {
                SetPipMagnification(4);
            }
            if (_pipMode != PipDisplayMode.SmallToLarge)
            {
                return;
            }
            _pipLocked = !_pipLocked;
            SetToolButtonState(PipLockButton, _pipLocked);
            UpdatePipStatus();
            StatusMessageText.Text = _pipLocked
                ? "IMAGE: PIP source locked."
                : "IMAGE: PIP follows the selected image point.";
        }

        private void OnPipExitClick(object sender, RoutedEventArgs e)
        {
            DisablePip(); StatusMessageText.Text = "IMAGE: PIP closed.";
        }

        /// <summary>
        /// Resets the mode to S→L as well, so the next time PIP is shown it starts as a magnifier.
        /// The image source is cleared.
        /// </summary>
        private void DisablePip()
        {
            _pipVisible = false;
            _pipLocked = false;
            PipWindow.IsVisible = false;
            PipSampleFrame.IsVisible = false;
            PipNavigationFrame.IsVisible = false;
            PipImage.Source = null;
            _pipMode = PipDisplayMode.SmallToLarge;
            SetToolButtonState(PipCategoryButton, _imageMenuCategory == ImageMenuCategory.Pip);
            SetToolButtonState(PipLockButton, false);
        }

        /// <summary>
        /// The magnification and lock buttons are disabled in L→S mode and lose their highlight
        /// there. The mode buttons light only while PIP is visible.
        /// </summary>
        private void UpdatePipStatus()
        {
            var smallToLarge = _pipMode == PipDisplayMode.SmallToLarge;
            SetToolButtonState(PipSmallToLargeButton, _pipVisible && smallToLarge);
            SetToolButtonState(PipLargeToSmallButton, _pipVisible && !smallToLarge);
            Pip2Button.IsEnabled = smallToLarge;
            Pip4Button.IsEnabled = smallToLarge;
            Pip8Button.IsEnabled = smallToLarge;
            PipLockButton.IsEnabled = smallToLarge;
            SetToolButtonState(Pip2Button, smallToLarge && CurrentPipMagnification == 2);
            SetToolButtonState(Pip4Button, smallToLarge && CurrentPipMagnification == 4);
            SetToolButtonState(Pip8Button, smallToLarge && CurrentPipMagnification == 8);
            SetToolButtonState(PipLockButton, smallToLarge && _pipLocked);

            if (!smallToLarge)
            {
                PipStatusText.Text = "PIP L→S · OVERVIEW";
                PipMenuStatusText.Text = "L→S overview · green frame shows the main view";
                return;
            }

            var mode = _pipLocked ? "LOCK" : "FOLLOW";
            PipStatusText.Text = $"PIP S→L {CurrentPipMagnification}× · {mode}";
            PipMenuStatusText.Text = _pipLocked
                ? $"PIP S→L {CurrentPipMagnification}× source locked"
                : $"PIP S→L {CurrentPipMagnification}× · click or move over the image";
        }
        private void OnJetModeClick(object sender, RoutedEventArgs e) => SetImageProcessingMode(ImageProcessingMode.Jet);
        private void OnHotModeClick(object sender, RoutedEventArgs e) => SetImageProcessingMode(ImageProcessingMode.Hot);
        private void OnTurboModeClick(object sender, RoutedEventArgs e) => SetImageProcessingMode(ImageProcessingMode.Turbo);
        /// <summary>
        /// Both read buttons stay disabled while a read runs, and the finally block re-enables them
        /// on every path. The raw capture is PNG-encoded, and GetRecognitionRegion is passed as a
        /// delegate so the drawn box is mapped to the encoded image's own size.
        /// </summary>
        private async void OnQrReadClick(object sender, RoutedEventArgs e)
        {
            QrMenuStatusText.Text = "QR / BARCODE reading…";
            QrReadButton.IsEnabled = false;
            TextReadButton.IsEnabled = false;
            try
            {
                // With ROI FULL the whole area is scanned. Otherwise SolidView mode receives the
                // current ROI size, which is 0 when the ROI is off.
                var options = _viewRoiSize == ViewRoiFull
                    ? BarcodeRecognitionOptions.FullArea()
                    : new BarcodeRecognitionOptions { RegionMode = BarcodeRecognitionRegionMode.SolidView, RegionSize = _viewRoiSize };
                using var frame = await CreateFrameCaptureAsync(CaptureImageKind.Raw);
                var result = await RecognitionImageBuilder.RecognizeBarcodesAsync(
                    EncodePng(frame.Bitmap),
                    GetRecognitionRegion,
                    GetRecognitionAreaLabel(),
                    options,
                    _windowLifetimeCancellation.Token);
                // If the window lifetime token was cancelled during the awaits, the method returns
                // without storing or showing the result.
                if (_windowLifetimeCancellation.IsCancellationRequested)
                {
                    return;
                }
                // The outline is drawn from the stored result, as after ReadCodeFromImageAsync.
                _barcodeResult = result;
                _recognizedText = null;
                ShowBarcodeResult(result);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                QrMenuStatusText.Text = "QR / BARCODE READ failed";
                StatusMessageText.Text = "IMAGE: QR/BARCODE READ failed · " + exception.Message;
            }
            finally
            {
                QrReadButton.IsEnabled = true;
                TextReadButton.IsEnabled = true;
            }
        }
        /// <summary>
        /// The flag chooses QR rather than OCR for the save file name and title. With no
        /// detections, the message is shown instead of decoded text and saving is disabled.
        /// </summary>
        private void ShowBarcodeResult(BarcodeRecognitionResult result)
        {
            _recognitionResultIsBarcode = true;
            RecognitionOverlay.Children.Clear();
            RecognitionResultPanel.IsVisible = true;
            RecognitionResultTitle.Text = "QR / BARCODE · " + result.AreaLabel;
            RecognitionResultText.Text = result.Detections.Count == 0 ? result.Message : result.DisplayText;
            ResetRecognitionTextSelection();
            RecognitionSaveButton.IsEnabled = result.Detections.Count > 0;
            SetRecognitionUrl(result.FirstUrl);
            QrMenuStatusText.Text = result.Message;
            StatusMessageText.Text = "IMAGE: " + result.Message;
            RedrawRecognitionOverlay();
        }

        /// <summary>
        /// A null, empty or whitespace URL hides the open button. The text foreground switches
        /// between two fixed brushes depending on whether a URL is present.
        /// </summary>
        private void SetRecognitionUrl(string? url)
        {
            _recognitionUrl = url;
            bool hasUrl = !string.IsNullOrWhiteSpace(url);
            RecognitionOpenUrlButton.IsVisible = hasUrl;
            RecognitionResultText.Foreground = Brush.Parse(hasUrl ? "#FFFFD54F" : "#FFFFFFFF");
        }

        private void ResetRecognitionTextSelection()
        {
            RecognitionResultText.SelectionStart = 0;
            RecognitionResultText.SelectionEnd = 0;
            RecognitionResultText.CaretIndex = 0;
        }

        /// <summary>
        /// Selection ends may be in either order, so they are sorted and clamped to the text
        /// length. With SelectionStart 10, SelectionEnd 4 and an 8-character text, start is 4, end
        /// is clamp(10, 4, 8) = 8, and length is 4. It returns false and an empty string when
        /// nothing is selected.
        /// </summary>
        private bool TryGetRecognitionSelection(
            out string fullText,
            out int start,
            out int length,
            out string selectedText)
        {
            fullText = RecognitionResultText.Text ?? string.Empty;
            start = Math.Clamp(Math.Min(RecognitionResultText.SelectionStart, RecognitionResultText.SelectionEnd), 0, fullText.Length);
            int end = Math.Clamp(Math.Max(RecognitionResultText.SelectionStart, RecognitionResultText.SelectionEnd), start, fullText.Length);
            length = end - start;
            selectedText = length > 0 ? fullText.Substring(start, length) : string.Empty;
            return length > 0;
        }

        /// <summary>
        /// Only the selected text is copied. A missing top level or clipboard is reported instead
        /// of throwing.
        /// </summary>
        private async void OnRecognitionCopySelectedClick(object sender, RoutedEventArgs e)
        {
            if (!TryGetRecognitionSelection(out _, out _, out _, out var selectedText))
            {
                StatusMessageText.Text = "COPY: select a URL or text with the left mouse button, then right-click COPY TO CLIPBOARD.";
                return;
            }

            try
            {
                var clipboard = TopLevel.GetTopLevel(RecognitionResultText)?.Clipboard;
                if (clipboard == null)
                {
                    StatusMessageText.Text = "COPY: system clipboard is not available.";
                    return;
                }

                var transfer = new DataTransfer();
                transfer.Add(DataTransferItem.CreateText(selectedText));
                await clipboard.SetDataAsync(transfer);

                StatusMessageText.Text = $"COPY: {selectedText.Length} selected character(s) copied to clipboard.";
            }
            catch (Exception exception)
            {
                StatusMessageText.Text = "COPY: clipboard failed · " + exception.Message;
            }
        }

        /// <summary>
        /// Removes the selection and collapses the caret to where it started. The stored OCR text
        /// is updated only when _recognizedText is set, which is not the case for barcode results.
        /// The save button and URL are recomputed from the edited text.
        /// </summary>
        private void OnRecognitionDeleteSelectedClick(object sender, RoutedEventArgs e)
        {
            if (!TryGetRecognitionSelection(out var fullText, out var start, out var length, out _))
            {
                StatusMessageText.Text = "DELETE: select a URL or text with the left mouse button first.";
                return;
            }

            var updated = fullText.Remove(start, length);
            RecognitionResultText.Text = updated;
            RecognitionResultText.SelectionStart = start;
            RecognitionResultText.SelectionEnd = start;
            RecognitionResultText.CaretIndex = start;

            if (_recognizedText != null)
            {
                _recognizedText = updated;
            }

            RecognitionSaveButton.IsEnabled = !string.IsNullOrWhiteSpace(updated);
            SetRecognitionUrl(ViewRecognitionService.ExtractFirstHttpUrl(updated));
            StatusMessageText.Text = $"DELETE: {length} selected character(s) removed.";
        }

        /// <summary>
        /// The whole visible text is saved, including any edits. A blank result is refused before
        /// the picker opens.
        /// </summary>
        private async void OnRecognitionSaveTextClick(object sender, RoutedEventArgs e)
        {
            var text = RecognitionResultText.Text ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                StatusMessageText.Text = "SAVE TXT: there is no recognized QR or OCR text to save.";
                return;
            }

            var type = _recognitionResultIsBarcode ? "QR" : "OCR";
            IStorageFile? file;
            try
            {
                // The local-time timestamp makes suggested file names sort by creation time.
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = $"SAVE {type} recognition as text",
                    SuggestedFileName = $"SolveMex_{type}_{timestamp}.txt",
                    DefaultExtension = "txt",
                    FileTypeChoices = new[]
                    {
                        new FilePickerFileType("UTF-8 text")
                        {
                            Patterns = new[] { "*.txt" }
                        }
                    }
                });
            }
            catch (Exception exception)
            {
                StatusMessageText.Text = "SAVE TXT: file picker failed · " + exception.Message;
                return;
            }

            // A null file means the picker was dismissed, so the method returns silently. A picked
            // file without a local path gets a message instead.
            var filePath = file?.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(filePath))
            {
                if (file != null)
                {
                    StatusMessageText.Text = "SAVE TXT: select a local folder on this Linux computer.";
                }
                return;
            }

            try
            {
                // UTF8Encoding(false) writes the file without a byte-order mark. Closing the
                // window cancels the write.
                await File.WriteAllTextAsync(filePath, text, new UTF8Encoding(false), _windowLifetimeCancellation.Token);
                StatusMessageText.Text = "SAVE TXT: complete result saved · " + Path.GetFileName(filePath);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                StatusMessageText.Text = "SAVE TXT failed · " + exception.Message;
            }
        }
        /// <summary>
        /// Rebuilds the overlay from _barcodeResult, so it can be called again after the display
        /// mapping changes. Each detection point is mapped with TrySourceToDisplay using the
        /// result's own width and height, and points that fail to map are dropped.
        /// </summary>
        private void RedrawRecognitionOverlay()
        {
            RecognitionOverlay.Children.Clear();
            var result = _barcodeResult;
            if (result == null || result.Detections.Count == 0)
            {
                return;
            }

            foreach (var detection in result.Detections)
            {
                var points = detection.Points
                    .Select(point =>
                    {
                        var ok = TrySourceToDisplay(point.X, point.Y, result.Width, result.Height, out var p);
                        return ok ? (Point?)p : null;
                    })
                    .Where(p => p.HasValue)
                    .Select(p => p!.Value)
                    .ToArray();
                if (points.Length == 0)
                {
                    continue;
                }
                // The modulo closes the outline: four points give segments 0–1, 1–2, 2–3 and 3–0.
                // A single point draws a segment to itself.
                for (int i = 0; i < points.Length; i++)
                {
                    DrawRecognitionSegment(points[i], points[(i + 1) % points.Length], "#FF63F58A", 3);
                }
                // The format label is placed 5 units right of and below the first mapped point.
                var anchor = points[0];
                var label = new TextBlock
                {
                    Text = detection.FormatLabel,
                    Foreground = Brushes.White,
                    Background = Brush.Parse("#D0186A37"),
                    FontWeight = FontWeight.Bold,
                    Padding = new Thickness(5, 2)
                };
                RecognitionOverlay.Children.Add(label);
                Canvas.SetLeft(label, anchor.X + 5);
                Canvas.SetTop(label, anchor.Y + 5);
            }
        }
    }
}
