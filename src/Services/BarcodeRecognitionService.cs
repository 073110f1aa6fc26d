/*
 * Carries the barcode detections from one recognition pass, with image size, message and
 * diagnostic text, and derives display text and the first HTTP URL found in the detection values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelveNex.Services;

public sealed record BarcodeDetection(
    string FormatLabel,
    string Value,
    IReadOnlyList<RecognitionPoint> Points);

public sealed record BarcodeRecognitionResult(
    int Width,
    int Height,
    IReadOnlyList<BarcodeDetection> Detections,
    string Message,
    string Diagnostic,
    string AreaLabel = "FULL")
{
    /// <summary>
    /// One detection prints as "Format: value"; several are numbered from one, one per line, e.g.
    /// "2. QR: abc".
    /// </summary>
    public string DisplayText =>
        string.Join(Environment.NewLine, Detections.Select((item, index) =>
            Detections.Count == 1
                ? item.FormatLabel + ": " + item.Value
                : string.Format("{0}. {1}: {2}", index + 1, item.FormatLabel, item.Value)));

    public string FirstUrl
    {
        get
        {
            // Null when no detection value yields a URL.
            return Detections
                .Select(item => ViewRecognitionService.ExtractHttpUrl(item.Value))
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        }
    }
}
