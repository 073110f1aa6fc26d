/*
 * Computes one kind of statistic over a BGRA pixel buffer: a 64-bin luminance histogram, a
 * Laplacian-variance sharpness score, an average colour with its HSV form, or a grid of per-cell
 * mean luminance. Analyze checks the buffer length, clamps the requested region to the image and
 * dispatches by kind. The field grid ignores the region and covers the whole image. Most analyzers
 * sample on a stride from SamplingStep so work stays near a fixed sample budget, and each returns
 * a copy of Empty with only its own fields set.
 */
namespace PelveNex.Services;

public static class ViewAnalysisService
{
    public static ViewAnalysisSnapshot Analyze(byte[] source, int width, int height, ImageProcessingRegion requestedRegion, ViewAnalysisKind kind, int fieldColumns, int fieldRows)
    {
        // The checked product throws on dimensions whose byte count overflows int, rather than
        // wrapping to a small length that would pass the size check.
        int sourceLength = checked(width * height * 4);
        if (source.Length < sourceLength) throw new ArgumentException("BGRA analysis buffer is smaller than its dimensions.");
        var region = requestedRegion.Clamp(width, height);
        // Grid size is clamped to 3..55 columns and 3..39 rows; unknown kinds return the shared
        // Empty instance.
        return kind switch
        {
            ViewAnalysisKind.Histogram => AnalyzeHistogram(source, width, height, region),
            ViewAnalysisKind.Focus => AnalyzeFocus(source, width, height, region),
            ViewAnalysisKind.Color => AnalyzeColor(source, width, height, region),
            ViewAnalysisKind.Field => AnalyzeField(source, width, height, Math.Clamp(fieldColumns, 3, 55), Math.Clamp(fieldRows, 3, 39)),
            _ => ViewAnalysisSnapshot.Empty
        };
    }

    private static ViewAnalysisSnapshot AnalyzeHistogram(byte[] source, int width, int height, ImageProcessingRegion region)
    {
        var histogram = new int[64];
        // Example: a 1000x600 region gives 600000 / 60000 = 10, and sqrt truncates to 3, so every
        // third pixel of every third row is read, about 66,800 samples.
        int step = SamplingStep(region.Width, region.Height, 60_000);
        long luminanceSum = 0;
        int samples = 0;
        for (int y = region.Y; y < region.Bottom; y += step)
        {
            int offset = (y * width + region.X) * 4;
            for (int x = region.X; x < region.Right; x += step)
            {
                byte luma = Luma(source, offset);
                // Shifting right by two maps 0..255 onto 64 bins of four levels each.
                histogram[luma >> 2]++;
                luminanceSum += luma;
                samples++;
                offset += step * 4;
            }
        }
        int peakBin = 0;
        // Only a strictly larger count replaces the peak, so ties keep the lowest bin.
        for (int index = 1; index < histogram.Length; index++) if (histogram[index] > histogram[peakBin]) peakBin = index;
        // PeakLuminance reports the bin centre: bin 10 covers 40..43 and yields 42.
        return ViewAnalysisSnapshot.Empty with
        {
            Kind = ViewAnalysisKind.Histogram,
            Histogram = histogram,
            MeanLuminance = samples == 0 ? 0 : (int)(luminanceSum / samples),
            PeakLuminance = peakBin * 4 + 2
        };
    }

    private static ViewAnalysisSnapshot AnalyzeFocus(byte[] source, int width, int height, ImageProcessingRegion region)
    {
        // Insetting by one pixel on each side keeps all four neighbours inside the buffer; right
        // and bottom are exclusive, so x stops at width - 2.
        int left = Math.Max(1, region.X), top = Math.Max(1, region.Y), right = Math.Min(width - 1, region.Right), bottom = Math.Min(height - 1, region.Bottom);
        double sum = 0, sumSquares = 0;
        int samples = 0;
        int row = width * 4;
        // This stride is fixed at 4 whatever the region size, unlike the SamplingStep budget used
        // elsewhere.
        for (int y = top; y < bottom; y += 4)
        {
            for (int x = left; x < right; x += 4)
            {
                int offset = (y * width + x) * 4;
                // Four times the centre minus its left, right, upper and lower neighbours is 0 on
                // flat areas and large across edges, so sharper images spread these values more.
                int laplacian = Math.Abs(4 * Luma(source, offset) - Luma(source, offset - 4) - Luma(source, offset + 4) - Luma(source, offset - row) - Luma(source, offset + row));
                sum += laplacian;
                sumSquares += (double)laplacian * laplacian;
                samples++;
            }
        }
        double mean = samples == 0 ? 0 : sum / samples;
        double variance = samples == 0 ? 0 : sumSquares / samples - mean * mean;
        // Computing variance as mean of squares minus squared mean can round slightly below zero;
        // such values, and a region with no samples, score 0.
        if (!double.IsFinite(variance) || variance < 0) variance = 0;
        return ViewAnalysisSnapshot.Empty with { Kind = ViewAnalysisKind.Focus, FocusScore = variance };
    }

    private static ViewAnalysisSnapshot AnalyzeColor(byte[] source, int width, int height, ImageProcessingRegion region)
    {
        int step = SamplingStep(region.Width, region.Height, 50_000);
        long red = 0, green = 0, blue = 0;
        int samples = 0;
        for (int y = region.Y; y < region.Bottom; y += step)
        {
            int offset = (y * width + region.X) * 4;
            for (int x = region.X; x < region.Right; x += step)
            {
                // Bytes are in B, G, R order at offsets 0..2; the alpha byte at offset 3 is
                // ignored.
                blue += source[offset];
                green += source[offset + 1];
                red += source[offset + 2];
                samples++;
                offset += step * 4;
            }
        }
        int r = samples == 0 ? 0 : (int)(red / samples);
        int g = samples == 0 ? 0 : (int)(green / samples);
        int b = samples == 0 ? 0 : (int)(blue / samples);
        RgbToHsv(r, g, b, out int hue, out int saturation, out int value);
        // MeanLuminance here is taken from the averaged colour with the same 30/59/11 weights as
        // Luma, not averaged per pixel.
        return ViewAnalysisSnapshot.Empty with
        {
            Kind = ViewAnalysisKind.Color,
            Red = r,
            Green = g,
            Blue = b,
            MeanLuminance = (r * 30 + g * 59 + b * 11) / 100,
            Hue = hue,
            Saturation = saturation,
            Value = value
        };
    }

    private static ViewAnalysisSnapshot AnalyzeField(byte[] source, int width, int height, int columns, int rows)
    {
        var values = new double[checked(columns * rows)];
        for (int cell = 0, cellY = 0; cellY < rows; cellY++)
        {
            // Integer division spreads the remainder: height 100 with 3 rows gives bands 0..33,
            // 33..66 and 66..100.
            int top = cellY * height / rows;
            // Max keeps each band at least one pixel tall when there are more rows than image
            // rows.
            int bottom = Math.Max(top + 1, (cellY + 1) * height / rows);
            for (int cellX = 0; cellX < columns; cellX++, cell++)
            {
                int left = cellX * width / columns;
                int right = Math.Max(left + 1, (cellX + 1) * width / columns);
                // Each cell aims for about 500 samples.
                int step = SamplingStep(right - left, bottom - top, 500);
                long sum = 0;
                int samples = 0;
                for (int y = top; y < bottom; y += step)
                {
                    int offset = (y * width + left) * 4;
                    for (int x = left; x < right; x += step)
                    {
                        sum += Luma(source, offset);
                        samples++;
                        offset += step * 4;
                    }
                }
                // Values are stored row by row, so a cell's index is cellY * columns + cellX.
                values[cell] = samples == 0 ? 0 : (double)sum / samples;
            }
        }
        return ViewAnalysisSnapshot.Empty with { Kind = ViewAnalysisKind.Field, FieldColumns = columns, FieldRows = rows, FieldValues = values };
    }

    private static int SamplingStep(int width, int height, int targetSamples)
    {
        long pixels = Math.Max(1, (long)Math.Max(1, width) * Math.Max(1, height));
        // The stride is the square root of pixels per wanted sample, truncated and at least 1, so
        // regions smaller than the budget read every pixel.
        return Math.Max(1, (int)Math.Sqrt((double)(pixels / Math.Max(1, targetSamples))));
    }

    /// <summary>
    /// Weights are percentages summing to 100, so the truncated result stays within 0..255.
    /// </summary>
    private static byte Luma(byte[] source, int offset) => (byte)((source[offset + 2] * 30 + source[offset + 1] * 59 + source[offset] * 11) / 100);

    private static void RgbToHsv(int red, int green, int blue, out int hue, out int saturation, out int value)
    {
        double r = red / 255d, g = green / 255d, b = blue / 255d;
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), delta = max - min;
        // For a red maximum the remainder can be negative: RGB 255,0,128 gives about -30 degrees,
        // which the next line shifts to 330.
        double h = delta <= double.Epsilon ? 0 : max == r ? 60 * (((g - b) / delta) % 6) : max == g ? 60 * ((b - r) / delta + 2) : 60 * ((r - g) / delta + 4);
        if (h < 0) h += 360;
        hue = (int)Math.Round(h);
        // Saturation and value are scaled to whole percentages 0..100.
        saturation = max <= double.Epsilon ? 0 : (int)Math.Round(delta / max * 100);
        value = (int)Math.Round(max * 100);
    }
}

/// <summary>
/// Fields that do not belong to Kind keep their defaults; the array properties default to empty
/// arrays rather than null.
/// </summary>
public sealed record ViewAnalysisSnapshot
{
    public static ViewAnalysisSnapshot Empty { get; } = new();
    public ViewAnalysisKind Kind { get; init; }
    public int[] Histogram { get; init; } = [];
    public int MeanLuminance { get; init; }
    public int PeakLuminance { get; init; }
    public double FocusScore { get; init; }
    public int Red { get; init; }
    public int Green { get; init; }
    public int Blue { get; init; }
    public int Hue { get; init; }
    public int Saturation { get; init; }
    public int Value { get; init; }
    public int FieldColumns { get; init; }
    public int FieldRows { get; init; }
    public double[] FieldValues { get; init; } = [];
}
