/*
 * Reads text or a QR code or barcode from the frame currently on screen. Each handler obtains the
 * frame pixels and disables its button while recognition runs. It then replaces the previous
 * recognition result. An OCR result clears any barcode result, and a barcode result clears
 * recognized text, so only one kind is held at a time. Cancellation through the window-lifetime
 * token is swallowed and only re-enables the button.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class MainWindow
{
    private async void ReadTextFromImage()
    {
        // When no frame is obtained the method only posts a hint; the button is never disabled, so
        // it needs no restoring.
        if (!TryCopyRecognitionImageFrame(
                out var pixels,
                out var renderWidth,
                out var renderHeight,
                out var sourceWidth,
                out var sourceHeight,
                out var sourceRegion,
                out var areaLabel))
        {
            StatusMessageText.Text = "TEXT READ is available after an image is displayed.";
            return;
        }

        TextReadButton.IsEnabled = false;
        TextMenuStatusText.Text = "Reading original Color frame · " + areaLabel + "...";
        StatusMessageText.Text = "IMAGE: OCR text recognition · " + areaLabel + "...";

        try
        {
            var result = await ViewRecognitionService.ReadTextAsync(
                pixels,
                renderWidth,
                renderHeight,
                _windowLifetimeCancellation.Token);
            // OCR draws no overlay, so the barcode overlay and stored barcode result are cleared.
            _barcodeResult = null;
            _recognizedText = result.Text;
            _recognitionResultIsBarcode = false;
            RecognitionOverlay.Children.Clear();
            RecognitionResultPanel.IsVisible = true;
            RecognitionResultTitle.Text = "TEXT OCR · " + areaLabel;
            // A blank recognition shows the service's message in place of empty text.
            RecognitionResultText.Text = string.IsNullOrWhiteSpace(result.Text)
                ? result.Message
                : result.Text;
            ResetRecognitionTextSelection();
            // Saving needs non-blank text; the first http URL found in it, if any, becomes the
            // result link.
            RecognitionSaveButton.IsEnabled = !string.IsNullOrWhiteSpace(result.Text);
            SetRecognitionUrl(ViewRecognitionService.ExtractFirstHttpUrl(result.Text));
            TextMenuStatusText.Text = result.Message + " · " + areaLabel;
            StatusMessageText.Text = "IMAGE: " + TextMenuStatusText.Text;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            TextReadButton.IsEnabled = true;
        }
    }

    private async void ReadCodeFromImageAsync()
    {
        if (!TryCopyRecognitionImageFrame(
                out var pixels,
                out var renderWidth,
                out var renderHeight,
                out var sourceWidth,
                out var sourceHeight,
                out var sourceRegion,
                out var areaLabel))
        {
            StatusMessageText.Text = "QR READ is available after an image is displayed.";
            return;
        }

        QrReadButton.IsEnabled = false;
        QrMenuStatusText.Text = "Scanning original Color frame · " + areaLabel + "...";
        StatusMessageText.Text = "IMAGE: scanning QR code / barcode · " + areaLabel + "...";

        try
        {
            // The token only prevents the scan from starting after cancellation; ScanCodes itself
            // receives no token.
            var result = await Task.Run(
                () => ViewRecognitionService.ScanCodes(pixels, renderWidth, renderHeight),
                _windowLifetimeCancellation.Token);
            // The scan sees the render-sized buffer, so the result is mapped with the source size
            // and region before it is stored and drawn.
            result = MapBarcodeResultToSource(
                result,
                sourceWidth,
                sourceHeight,
                sourceRegion,
                areaLabel);
            _barcodeResult = result;
            _recognizedText = null;
            ShowBarcodeResult(result);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            QrReadButton.IsEnabled = true;
        }
    }
}
