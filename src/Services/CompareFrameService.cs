namespace PelveNex.Services;

/// <summary>
/// The reference is drawn shifted by (OffsetX, OffsetY) onto the live frame; Confidence is the
/// grey-level correlation of the two in their overlap at that shift (0..1).
/// </summary>
public readonly record struct CompareAlignmentResult(int OffsetX, int OffsetY, double Confidence);

/// <summary>Alignment and layering of a stored reference frame against the live BGRA frame.</summary>
public static class CompareFrameService
{
    private const int CoarsestSide = 160;

    /// <summary>
    /// Finds the shift that, applied to the reference, best matches the live frame, searching
    /// every shift up to maxOffset on a small grey copy and refining it level by level.
    /// </summary>
    public static CompareAlignmentResult EstimateTranslation(
        byte[] reference, byte[] live, int width, int height, int maxOffset, CancellationToken cancellationToken)
    {
        var levels = new List<(float[] Reference, float[] Live, int Width, int Height)>
        {
            (ToGrey(reference, width, height), ToGrey(live, width, height), width, height)
        };
        while (Math.Max(levels[^1].Width, levels[^1].Height) > CoarsestSide && Math.Min(levels[^1].Width, levels[^1].Height) >= 16)
        {
            var (r, l, w, h) = levels[^1];
            levels.Add((Halve(r, w, h), Halve(l, w, h), w / 2, h / 2));
        }

        int dx = 0, dy = 0;
        for (var level = levels.Count - 1; level >= 0; level--)
        {
            var (r, l, w, h) = levels[level];
            var coarsest = level == levels.Count - 1;
            var range = coarsest ? Math.Max(1, maxOffset >> level) : 2;
            var limit = Math.Max(0, maxOffset >> level);
            var limitX = Math.Min(limit, w / 2);
            var limitY = Math.Min(limit, h / 2);
            int centreX = dx, centreY = dy;
            var best = double.MaxValue;
            for (var y = Math.Max(-limitY, centreY - range); y <= Math.Min(limitY, centreY + range); y++)
            {
                for (var x = Math.Max(-limitX, centreX - range); x <= Math.Min(limitX, centreX + range); x++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var cost = MeanAbsoluteDifference(r, l, w, h, x, y);
                    if (cost < best)
                        (best, dx, dy) = (cost, x, y);
                }
            }

            if (level > 0)
                (dx, dy) = (dx * 2, dy * 2);
        }

        var full = levels[0];
        return new CompareAlignmentResult(dx, dy, Math.Max(0, Correlation(full.Reference, full.Live, width, height, dx, dy)));
    }

    /// <summary>
    /// Builds the shown frame into destination (reused when its length fits). Reference shows the
    /// shifted reference (black where it does not reach); Split shows live on one half and the
    /// reference on the other; Mix blends the reference over live with opacity; Blink shows
    /// either layer.
    /// </summary>
    public static byte[] Compose(
        byte[] reference,
        byte[] live,
        int width,
        int height,
        ComparePresentationMode mode,
        double opacity,
        int offsetX,
        int offsetY,
        bool liveOnLeft,
        bool blinkShowsReference,
        byte[]? destination)
    {
        var stride = checked(width * 4);
        var output = destination is not null && destination.Length == stride * height
            ? destination
            : new byte[stride * height];
        if (mode == ComparePresentationMode.Blink)
            mode = blinkShowsReference ? ComparePresentationMode.Reference : ComparePresentationMode.Live;
        var alpha = double.IsFinite(opacity) ? Math.Clamp(opacity, 0, 1) : 0.5;
        var half = width / 2;

        for (var y = 0; y < height; y++)
        {
            var row = y * stride;
            var sourceY = y - offsetY;
            // Columns where the shifted reference covers this row, and where they start in it.
            var from = sourceY >= 0 && sourceY < height ? Math.Clamp(offsetX, 0, width) : width;
            var to = sourceY >= 0 && sourceY < height ? Math.Clamp(width + offsetX, 0, width) : 0;
            var sourceRow = sourceY * stride - offsetX * 4;

            Buffer.BlockCopy(live, row, output, row, stride);
            switch (mode)
            {
                case ComparePresentationMode.Reference:
                    CopyReference(reference, output, row, sourceRow, 0, width, from, to);
                    break;
                case ComparePresentationMode.Split:
                    CopyReference(reference, output, row, sourceRow, liveOnLeft ? half : 0, liveOnLeft ? width : half, from, to);
                    break;
                case ComparePresentationMode.Mix:
                    for (var x = from; x < to; x++)
                    {
                        for (var c = 0; c < 3; c++)
                        {
                            var i = row + x * 4 + c;
                            output[i] = (byte)(live[i] + (reference[sourceRow + x * 4 + c] - live[i]) * alpha + 0.5);
                        }
                    }
                    break;
            }
        }

        return output;
    }

    /// <summary>Fills columns start..end of a row with the reference, black where it does not reach.</summary>
    private static void CopyReference(byte[] reference, byte[] output, int row, int sourceRow, int start, int end, int from, int to)
    {
        for (var x = start; x < end; x++)
        {
            var i = row + x * 4;
            output[i] = output[i + 1] = output[i + 2] = 0;
            output[i + 3] = 255;
        }

        var first = Math.Max(start, from);
        var last = Math.Min(end, to);
        if (last > first)
            Buffer.BlockCopy(reference, sourceRow + first * 4, output, row + first * 4, (last - first) * 4);
    }

    private static float[] ToGrey(byte[] bgra, int width, int height)
    {
        var grey = new float[width * height];
        for (var i = 0; i < grey.Length; i++)
            grey[i] = 0.114f * bgra[i * 4] + 0.587f * bgra[i * 4 + 1] + 0.299f * bgra[i * 4 + 2];
        return grey;
    }

    private static float[] Halve(float[] source, int width, int height)
    {
        int w = width / 2, h = height / 2;
        var result = new float[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var i = 2 * y * width + 2 * x;
                result[y * w + x] = (source[i] + source[i + 1] + source[i + width] + source[i + width + 1]) * 0.25f;
            }
        return result;
    }

    /// <summary>Mean |live(x, y) − reference(x − dx, y − dy)| over the overlap.</summary>
    private static double MeanAbsoluteDifference(float[] reference, float[] live, int width, int height, int dx, int dy)
    {
        double sum = 0;
        int x0 = Math.Max(0, dx), x1 = Math.Min(width, width + dx);
        int y0 = Math.Max(0, dy), y1 = Math.Min(height, height + dy);
        for (var y = y0; y < y1; y++)
        {
            int liveRow = y * width, referenceRow = (y - dy) * width - dx;
            for (var x = x0; x < x1; x++)
                sum += Math.Abs(live[liveRow + x] - reference[referenceRow + x]);
        }
        var count = (double)(x1 - x0) * (y1 - y0);
        return count > 0 ? sum / count : double.MaxValue;
    }

    private static double Correlation(float[] reference, float[] live, int width, int height, int dx, int dy)
    {
        double n = 0, sr = 0, sl = 0, srr = 0, sll = 0, srl = 0;
        int x0 = Math.Max(0, dx), x1 = Math.Min(width, width + dx);
        for (var y = Math.Max(0, dy); y < Math.Min(height, height + dy); y++)
            for (var x = x0; x < x1; x++)
            {
                double l = live[y * width + x], r = reference[(y - dy) * width + x - dx];
                n++; sr += r; sl += l; srr += r * r; sll += l * l; srl += r * l;
            }
        var variance = (srr - sr * sr / n) * (sll - sl * sl / n);
        return n > 0 && variance > 0 ? (srl - sr * sl / n) / Math.Sqrt(variance) : 0;
    }
}
