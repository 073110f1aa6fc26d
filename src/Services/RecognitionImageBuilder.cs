using SkiaSharp;

namespace PelveNex.Services;

public enum BarcodeRecognitionRegionMode
{
    FullArea,
    SolidView,
}

/// <summary>The view setting a code read was asked with; the region function decides the pixels read.</summary>
public sealed class BarcodeRecognitionOptions
{
    public BarcodeRecognitionRegionMode RegionMode { get; init; }

    /// <summary>The ROI size in pixels, or 0 when the ROI is off.</summary>
    public int RegionSize { get; init; }

    public static BarcodeRecognitionOptions FullArea() => new() { RegionMode = BarcodeRecognitionRegionMode.FullArea };
}

public static class RecognitionImageBuilder
{
    /// <summary>
    /// Decodes the PNG frame, reads the codes inside region(width, height) and reports their
    /// points in whole-frame coordinates.
    /// </summary>
    public static Task<BarcodeRecognitionResult> RecognizeBarcodesAsync(
        byte[]? png,
        Func<int, int, ImageProcessingRegion> region,
        string areaLabel,
        BarcodeRecognitionOptions options,
        CancellationToken cancellationToken)
    {
        if (png is null || png.Length == 0)
            throw new InvalidOperationException("No image is displayed.");

        return Task.Run(() =>
        {
            using var codec = SKCodec.Create(new MemoryStream(png))
                ?? throw new InvalidDataException("The frame is not a readable image.");
            var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            using var bitmap = SKBitmap.Decode(codec, info)
                ?? throw new InvalidDataException("The frame is not a readable image.");
            int width = bitmap.Width, height = bitmap.Height;
            var area = region(width, height).Clamp(width, height);

            // Rows of the region, copied out of the decoded frame.
            var frame = bitmap.Bytes;
            var pixels = new byte[checked(area.Width * area.Height * 4)];
            for (var row = 0; row < area.Height; row++)
                Buffer.BlockCopy(frame, (area.Y + row) * bitmap.RowBytes + area.X * 4, pixels, row * area.Width * 4, area.Width * 4);
            cancellationToken.ThrowIfCancellationRequested();

            var result = ViewRecognitionService.ScanCodes(pixels, area.Width, area.Height);
            var detections = result.Detections.Select(detection => detection with
            {
                Points = detection.Points.Select(point => new RecognitionPoint(point.X + area.X, point.Y + area.Y)).ToArray()
            }).ToArray();
            return result with
            {
                Width = width,
                Height = height,
                Detections = detections,
                Message = result.Message + " · " + areaLabel,
                AreaLabel = areaLabel
            };
        }, cancellationToken);
    }
}
