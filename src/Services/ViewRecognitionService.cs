/*
 * Recognizes content in a raw BGRA frame (4 bytes per pixel, rows packed at width × 4). ScanCodes
 * decodes barcodes with ZXing over up to three image variants (original, contrast-stretched, and
 * an enlarged copy for small frames), removes duplicates and maps corner points back into
 * original-frame coordinates. ReadTextAsync converts the frame to a grayscale PGM temp file, runs
 * the external tesseract program over it with the installed languages it supports, and deletes the
 * file afterwards. ExtractHttpUrl and ExtractFirstHttpUrl turn decoded or recognized text into a
 * normalized http/https URL.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZXing;
using ZXing.Common;

namespace PelveNex.Services;

/// <summary>
/// A point in the original frame's pixel space; ScanCodes divides by the variant scale before
/// creating these.
/// </summary>
public readonly record struct RecognitionPoint(double X, double Y);

/// <summary>
/// Stateless helpers; every call works only on its arguments, and OCR isolates each run in its own
/// GUID-named temp file.
/// </summary>
public static class ViewRecognitionService
{
    public static BarcodeRecognitionResult ScanCodes(byte[] pixels, int width, int height)
    {
        // Validation sits outside the try, so bad arguments throw to the caller instead of
        // becoming a failure result.
        ValidateFrame(pixels, width, height);
        try
        {
            var detections = new List<DecodedBarcode>();
            // All variants are scanned even after a hit, so one code seen in several variants
            // appears several times here.
            foreach (var variant in BuildScanVariants(pixels, width, height))
                foreach (var result in DecodeVariant(variant))
                    if (!string.IsNullOrWhiteSpace(result.Text))
                        detections.Add(new DecodedBarcode(result, variant.Scale));

            // Duplicates are keyed on format plus text, and the first detection wins; because the
            // original frame is yielded first, its coordinates are preferred. Dividing by Scale
            // maps points from an enlarged variant back, e.g. x = 300 at scale 3 becomes 100.
            var normalized = detections
                .GroupBy(item => $"{item.Result.BarcodeFormat}|{item.Result.Text}")
                .Select(group => group.First())
                .Select(item => new BarcodeDetection(
                    FormatLabel(item.Result.BarcodeFormat),
                    item.Result.Text.Trim(),
                    CreateBoundingRectangle(item.Result.ResultPoints, item.Result.BarcodeFormat)
                        .Select(point => new RecognitionPoint(point.X / item.Scale, point.Y / item.Scale)).ToArray()))
                .ToArray();

            return new BarcodeRecognitionResult(width, height, normalized,
                normalized.Length == 0 ? "No QR code or supported barcode found." : $"Recognized {normalized.Length} code(s).",
                null, "FULL");
        }
        catch (Exception exception)
        {
            // Reached, for example, when ScaleBgra's checked size overflows; DecodeVariant already
            // swallows its own decoder errors.
            return new BarcodeRecognitionResult(width, height, Array.Empty<BarcodeDetection>(),
                "QR / Barcode scan failed.", exception.Message, "FULL");
        }
    }

    /// <summary>
    /// Languages are resolved before anything is written, so a missing language set returns without
    /// creating the temp file.
    /// </summary>
    public static async Task<TextRecognitionResult> ReadTextAsync(
        byte[] pixels, int width, int height, CancellationToken cancellationToken)
    {
        ValidateFrame(pixels, width, height);
        var temporaryPath = Path.Combine(Path.GetTempPath(),
            $"solvemex-ocr-{Guid.NewGuid():N}.pgm");
        try
        {
            var languages = await ResolveOcrLanguagesAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(languages))
                return TextRecognitionResult.Unavailable(
                    "No supported OCR language is installed. Install once: sudo apt install tesseract-ocr tesseract-ocr-eng tesseract-ocr-chi-tra tesseract-ocr-chi-sim tesseract-ocr-jpn tesseract-ocr-kor");

            // Only written after languages resolve; the finally block removes it on every path.
            await WritePgmAsync(temporaryPath, pixels, width, height, cancellationToken)
                .ConfigureAwait(false);
            var start = new ProcessStartInfo
            {
                FileName = "tesseract", UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true,
                RedirectStandardError = true, CreateNoWindow = true
            };
            // ArgumentList passes each value as a separate argument, so the temp path needs no
            // quoting. "--psm 6" tells tesseract to treat the image as one uniform block of text.
            foreach (var argument in new[] { temporaryPath, "stdout", "-l", languages, "--psm", "6", "--dpi", "300" })
                start.ArgumentList.Add(argument);

            using var process = new Process { StartInfo = start };
            if (!process.Start())
                return TextRecognitionResult.Unavailable("Tesseract OCR could not start.");
            // Closing stdin means the child never waits for input.
            process.StandardInput.Close();
            // Both reads start before waiting for exit, so a child that fills a pipe buffer cannot
            // stall WaitForExitAsync.
            var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var error = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            var text = (await output.ConfigureAwait(false)).Trim();
            // Stderr is returned as the detail text even on success, where it may hold tesseract
            // warnings.
            var code = (await error.ConfigureAwait(false)).Trim();
            if (process.ExitCode != 0)
                return new TextRecognitionResult(string.Empty, false, "TEXT recognition failed.", code);

            return new TextRecognitionResult(text, true,
                string.IsNullOrWhiteSpace(text)
                    ? "No text found in the original colour frame."
                    : "Text recognized from the original colour frame (" + languages + ").", code);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return TextRecognitionResult.Unavailable(
                "Install OCR once with: sudo apt install tesseract-ocr tesseract-ocr-chi-tra");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers see it, rather than reporting it as an ordinary
            // failure.
            throw;
        }
        catch (Exception exception)
        {
            return new TextRecognitionResult(string.Empty, false, "TEXT recognition failed.", exception.Message);
        }
        finally
        {
            // Deletion errors are ignored so cleanup never replaces the method's result or
            // exception.
            try
            {
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
            catch
            {
            }
        }
    }

    public static string? ExtractHttpUrl(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var text = value.Trim();
        if (Uri.TryCreate(text, UriKind.Absolute, out var absolute)
            && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
            return absolute.AbsoluteUri;

        if (text.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
            && Uri.TryCreate("https://" + text, UriKind.Absolute, out var prefixed))
            return prefixed.AbsoluteUri;

        return null;
    }

    /// <summary>Extracts and normalizes the first HTTP/HTTPS URL found in recognized text.</summary>
    public static string? ExtractFirstHttpUrl(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var direct = ExtractHttpUrl(value);
        if (!string.IsNullOrWhiteSpace(direct))
            return direct;

        var match = Regex.Match(value,
            @"(?i)\b(?:https?://|www\.)[^\s<>""']+");
        return match.Success
            ? ExtractHttpUrl(match.Value.TrimEnd('.', ',', ';', ':', ')', ']'))
            : null;
    }

    /// <summary>
    /// Returns an empty sequence on any exception, so a failing variant does not stop the other
    /// variants from being scanned.
    /// </summary>
    private static IEnumerable<ZXing.Result> DecodeVariant(ScanVariant variant)
    {
        try
        {
            var reader = new BarcodeReaderGeneric
            {
                AutoRotate = true,
                Options = new DecodingOptions
                {
                    TryHarder = true, TryInverted = true,
                    CharacterSet = "UTF-8",
                    PossibleFormats = new List<BarcodeFormat>
                    {
                        BarcodeFormat.QR_CODE,
                        BarcodeFormat.CODE_128, BarcodeFormat.CODE_39, BarcodeFormat.CODE_93,
                        BarcodeFormat.EAN_13, BarcodeFormat.EAN_8, BarcodeFormat.UPC_A, BarcodeFormat.UPC_E,
                        BarcodeFormat.DATA_MATRIX, BarcodeFormat.PDF_417,
                        BarcodeFormat.AZTEC
                    }
                }
            };
            // BGRA32 matches the frame layout, including the grayscale BGRA buffers
            // EnhanceContrast produces.
            var source = new RGBLuminanceSource(variant.Pixels, variant.Width, variant.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
            var results = reader.DecodeMultiple(source) ?? Array.Empty<ZXing.Result>();
            // Single-code Decode runs only as a fallback when DecodeMultiple finds nothing.
            return results.Length > 0
                ? results
                : (reader.Decode(source) is { } result ? new[] { result } : Array.Empty<ZXing.Result>());
        }
        catch
        {
            return Array.Empty<ZXing.Result>();
        }
    }

    /// <summary>
    /// Returns a '+'-joined list in the fixed order below, filtered to what tesseract reports; with
    /// eng and jpn installed the result is "eng+jpn". Null means the probe failed or none is
    /// installed.
    /// </summary>
    private static async Task<string?> ResolveOcrLanguagesAsync(CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo
        {
            FileName = "tesseract", UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
        };
        start.ArgumentList.Add("--list-langs");
        using var process = new Process { StartInfo = start };
        if (!process.Start())
            return null;
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        // Stderr is drained but its content is not used.
        await error.ConfigureAwait(false);
        if (process.ExitCode != 0)
            return null;
        var installed = (await output.ConfigureAwait(false))
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !line.StartsWith("List of available languages", StringComparison.OrdinalIgnoreCase))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var selected = new[] { "chi_tra", "chi_sim", "eng", "jpn", "kor" }
            .Where(installed.Contains).ToArray();
        return selected.Length == 0 ? null : string.Join('+', selected);
    }

    /// <summary>
    /// Lazy iterator; the enhanced buffer is built only when the second variant is requested.
    /// </summary>
    private static IEnumerable<ScanVariant> BuildScanVariants(byte[] pixels, int width, int height)
    {
        // Keep the captured frame unchanged.
        yield return new ScanVariant(pixels, width, height, 1.0);

        // Improve code contrast without mutating the source image.
        var enhanced = EnhanceContrast(pixels);
        yield return new ScanVariant(enhanced, width, height, 1.0);

        int maximum = Math.Max(width, height);
        // Small frames gain an enlarged copy. The longest side of 400 gives ceil(960/400) = 3; 100
        // gives 10, clamped to 4; 700 gives 2.
        if (maximum < 960)
        {
            var scale = Math.Clamp((int)Math.Ceiling(960.0 / Math.Max(1, maximum)), 2, 4);
            yield return new ScanVariant(ScaleBgra(enhanced, width, height, scale),
                width * scale, height * scale, scale);
        }
    }

    /// <summary>
    /// Stretches luma to the full 0–255 range and returns grayscale BGRA with opaque alpha, leaving
    /// the source untouched.
    /// </summary>
    private static byte[] EnhanceContrast(byte[] source)
    {
        var destination = new byte[source.Length];
        byte minimum = 255, maximum = 0;
        for (int i = 0; i < source.Length; i += 4)
        {
            // Weights 77 + 150 + 29 sum to 256, so the shift by 8 yields a weighted average of R,
            // G and B.
            byte luma = (byte)((source[i + 2] * 77 + source[i + 1] * 150 + source[i] * 29) >> 8);
            minimum = Math.Min(minimum, luma);
            maximum = Math.Max(maximum, luma);
        }
        // A floor of 1 avoids division by zero on a uniform frame, which then maps every pixel to
        // 0.
        int range = Math.Max(1, maximum - minimum);
        for (int i = 0; i < source.Length; i += 4)
        {
            byte luma = (byte)((source[i + 2] * 77 + source[i + 1] * 150 + source[i] * 29) >> 8);
            // With min 40 and max 200 (range 160), luma 120 maps to (80 × 255) / 160 = 127.
            byte value = (byte)Math.Clamp((luma - minimum) * 255 / range, 0, 255);
            destination[i] = destination[i + 1] = destination[i + 2] = value;
            destination[i + 3] = 255;
        }
        return destination;
    }

    /// <summary>
    /// Nearest-neighbour enlargement: each source pixel becomes a scale × scale block, so output
    /// (5,3) at scale 2 reads source (2,1).
    /// </summary>
    private static byte[] ScaleBgra(byte[] source, int width, int height, int scale)
    {
        // checked throws OverflowException on oversized frames instead of allocating a wrong-sized
        // buffer.
        var output = new byte[checked(width * scale * height * scale * 4)];
        int outputWidth = width * scale;
        for (int outputY = 0; outputY < height * scale; outputY++)
        {
            int sourceY = outputY / scale;
            for (int outputX = 0; outputX < outputWidth; outputX++)
            {
                int sourceOffset = (sourceY * width + outputX / scale) * 4;
                int outputOffset = (outputY * outputWidth + outputX) * 4;
                Buffer.BlockCopy(source, sourceOffset, output, outputOffset, 4);
            }
        }
        return output;
    }

    /// <summary>
    /// Reduces detector points to an axis-aligned rectangle listed clockwise from top-left in
    /// screen coordinates.
    /// </summary>
    private static IReadOnlyList<RecognitionPoint> CreateBoundingRectangle(
        ZXing.ResultPoint[]? resultPoints, BarcodeFormat format)
    {
        var points = (resultPoints ?? Array.Empty<ZXing.ResultPoint>())
            .Where(point => point is not null)
            .Select(point => new RecognitionPoint(point!.X, point.Y))
            .ToArray();
        // Fewer than two points cannot span a rectangle, so they are returned as given.
        if (points.Length < 2)
            return points;

        var minX = points.Min(point => point.X); var maxX = points.Max(point => point.X);
        var minY = points.Min(point => point.Y); var maxY = points.Max(point => point.Y);

        // QR detector points are finder-pattern centers rather than the code boundary.
        if (format == BarcodeFormat.QR_CODE)
        {
            var centerX = (minX + maxX) / 2; var centerY = (minY + maxY) / 2;
            // Finder-pattern centres span only part of the symbol, so the square is widened by
            // 1.45: a 100-pixel span becomes a 145-pixel side centred on the same point.
            var side = Math.Max(maxX - minX, maxY - minY) * 1.45;
            minX = centerX - side / 2; maxX = centerX + side / 2;
            minY = centerY - side / 2; maxY = centerY + side / 2;
        }
        // A linear barcode often reports two points on one scan line; a height of 0 here returns
        // those raw points instead of a flat rectangle.
        if (maxX - minX < 1.0 || maxY - minY < 1.0)
            return points;

        return new[] { new RecognitionPoint(minX, minY), new RecognitionPoint(maxX, minY),
            new RecognitionPoint(maxX, maxY), new RecognitionPoint(minX, maxY) };
    }

    private static async Task WritePgmAsync(
        string path, byte[] pixels, int width, int height, CancellationToken cancellationToken)
    {
        // CreateNew fails rather than overwrite if the path already exists.
        await using var stream = new FileStream(
            path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            bufferSize: 64 * 1024, useAsync: true);
        // Binary PGM (P5) header: width, height and maximum grey value 255, followed by one byte
        // per pixel.
        var header = Encoding.ASCII.GetBytes($"P5\n{width} {height}\n255\n");
        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        // One reusable row buffer keeps each write to a single image row.
        var row = new byte[width];
        for (int y = 0; y < height; y++)
        {
            int source = y * width * 4;
            for (int x = 0; x < width; x++, source += 4)
                row[x] = (byte)((pixels[source + 2] * 77
                    + pixels[source + 1] * 150 + pixels[source] * 29) >> 8);
            await stream.WriteAsync(row, cancellationToken).ConfigureAwait(false);
        }
    }

    private static void ValidateFrame(byte[] pixels, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        // Longer buffers are accepted and only the first width × height × 4 bytes matter to the
        // scan and PGM paths; checked turns an overflowing size into OverflowException.
        if (width <= 0 || height <= 0 || pixels.Length < checked(width * height * 4))
            throw new ArgumentException("Recognition frame dimensions are invalid.");
    }

    /// <summary>
    /// Unlisted formats turn underscores into spaces, e.g. CODE_128 becomes "CODE 128".
    /// </summary>
    private static string FormatLabel(BarcodeFormat format) => format switch
    {
        BarcodeFormat.QR_CODE => "QR", BarcodeFormat.DATA_MATRIX => "DATA MATRIX", BarcodeFormat.PDF_417 => "PDF417", _ => format.ToString().Replace('_', ' ')
    };

    /// <summary>
    /// Scale is the factor applied to this variant's pixels, used later to map points back to the
    /// original frame.
    /// </summary>
    private sealed record ScanVariant(byte[] Pixels, int Width, int Height, double Scale);
    private sealed record DecodedBarcode(ZXing.Result Result, double Scale);
}
