/*
 * Finds an axis-aligned rectangle around a clicked point in a WPF bitmap. Detect copies the bitmap
 * into a BGRA byte buffer and looks in a small window around the clamped point for the strongest
 * distance-weighted colour or luminance gradient. It then tries that edge once as a vertical side
 * and once as a horizontal side. Each attempt ranks positions for the opposite parallel side, then
 * for the two perpendicular sides between them, and EvaluateRectangle samples all four sides of
 * every combination. The higher-scoring attempt wins if it clears a threshold; otherwise a message
 * explains the failure, and no state outlives a call.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;

namespace UMViewer.Windows.Imaging;

/// <summary>
/// Deterministic local rectangle detector for the AUTO ROI button. It treats the
/// requested point only as a search seed for a nearby edge. The result is
/// always a full four-sided rectangle.
/// </summary>
public static class AutoRectangleEngine
{
    /// <summary>
    /// Search radius around the requested point for the seed edge.
    /// Value is a fraction of the shorter image side.
    /// </summary>
    public const double DefaultEdgeInfluenceFraction = 0.012;

    /// <summary>
    /// Coordinates are pixel positions in the converted buffer. Score comes from EvaluateRectangle.
    /// Both detectors build Left ≤ Right and Top ≤ Bottom, so Width, Height and Area are never
    /// negative.
    /// </summary>
    public sealed record RectangleCandidate(
        Point RequestedPoint,
        Point EdgePoint,
        double Left,
        double Top,
        double Right,
        double Bottom,
        double Score)
    {
        public double Width => Right - Left;
        public double Height => Bottom - Top;
        public double Area => Width * Height;
        public Point TopLeft => new(Left, Top);
        public Point BottomRight => new(Right, Bottom);
    }

    /// <summary>
    /// Rectangle is null exactly when the result comes from Failure; Message is meant for display
    /// in both cases.
    /// </summary>
    public sealed record DetectionResult(RectangleCandidate? Rectangle, string Message);

    /// <summary>
    /// The 24-pixel minimum leaves room for the 4-pixel scan margins and the ±2 strip offsets that
    /// TryGradient reads. The seed is clamped to [3, size−4], but points in the search window can
    /// still fall outside the image. TryGradient rejects those, so they are skipped.
    /// </summary>
    public static DetectionResult Detect(
        BitmapSource source,
        Point requestedPoint,
        double edgeInfluenceFraction = DefaultEdgeInfluenceFraction)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.PixelWidth < 24 || source.PixelHeight < 24)
        {
            return Failure("AUTO RECT: the image is too small for rectangle detection");
        }

        var buffer = PixelBuffer.From(source);
        var influenceRadius = GetEdgeInfluenceRadius(buffer.Width, buffer.Height, edgeInfluenceFraction);
        var seed = new Point(
            Math.Clamp(requestedPoint.X, 3, buffer.Width - 4),
            Math.Clamp(requestedPoint.Y, 3, buffer.Height - 4));

        var edgePoint = seed;
        var strongest = new Gradient();
        var strongestEvidence = 0.0;
        // Gradient magnitude is divided by 1 + 0.48·distance, so nearby edges are preferred.
        // Example: magnitude 20 at the seed gives 20, while magnitude 50 at distance 10 gives
        // 50/5.8 ≈ 8.6, so the seed wins. The strict > keeps the first point in scan order when
        // two tie.
        for (var y = -influenceRadius; y <= influenceRadius; y++)
        {
            for (var x = -influenceRadius; x <= influenceRadius; x++)
            {
                var candidate = new Point(seed.X + x, seed.Y + y);
                if (!buffer.TryGradient(candidate.X, candidate.Y, out var gradient))
                {
                    continue;
                }

                var distance = Math.Sqrt(x * x + y * y);
                var weightedEvidence = gradient.Magnitude / (1.0 + distance * 0.48);
                if (weightedEvidence <= strongestEvidence)
                {
                    continue;
                }

                strongestEvidence = weightedEvidence;
                edgePoint = candidate;
                strongest = gradient;
            }
        }

        // The magnitude is in channel units divided by 4, not normalised. This test therefore
        // rejects essentially flat areas, where edgePoint is still the seed.
        if (strongestEvidence < 0.035)
        {
            return Failure("AUTO RECT: edge not found — move the cyan ROI directly onto one side");
        }

        // Both orientations are always tried. The gradient's direction is used only to word the
        // failure message.
        var vertical = DetectFromVerticalSide(buffer, seed, edgePoint);
        var horizontal = DetectFromHorizontalSide(buffer, seed, edgePoint);
        // When both scores are equal, the vertical-side result is kept.
        var best = vertical is null
            ? horizontal
            : horizontal is null
                ? vertical
                : vertical.Score >= horizontal.Score ? vertical : horizontal;
        if (best is null || best.Score < 0.095)
        {
            var direction = Math.Abs(strongest.X) >= Math.Abs(strongest.Y) ? "vertical" : "horizontal";
            return Failure($"AUTO RECT: four connected sides were not confirmed near the selected {direction} edge");
        }

        return new DetectionResult(best, "AUTO RECT ready");
    }

    /// <summary>
    /// The fraction is first limited to 0.003–0.03, and the radius to 5–36 pixels. Example:
    /// 1000×800 at 0.012 gives round(9.6) = 10. A 300×200 image gives round(2.4) = 2, which is
    /// raised to 5.
    /// </summary>
    public static int GetEdgeInfluenceRadius(int width, int height, double fraction)
    {
        var safeFraction = Math.Clamp(fraction, 0.003, 0.03);
        return Math.Clamp((int)Math.Round(Math.Min(width, height) * safeFraction), 5, 36);
    }

    /// <summary>
    /// Treats the edge as a vertical side at column edgeX. The first loop ranks columns for the
    /// opposite vertical side by their local vertical-line evidence on row edgeY. Candidates must
    /// be at least seedMinimum away (10 for 1000×800) and at most 92% of the width away. The
    /// rectangle is always anchored on edgeX.
    /// </summary>
    private static RectangleCandidate? DetectFromVerticalSide(
        PixelBuffer buffer,
        Point requestedPoint,
        Point edgePoint)
    {
        var edgeX = Math.Clamp((int)Math.Round(edgePoint.X), 4, buffer.Width - 5);
        var edgeY = Math.Clamp((int)Math.Round(edgePoint.Y), 4, buffer.Height - 5);
        var seedMinimum = Math.Max(8, (int)Math.Round(Math.Min(buffer.Width, buffer.Height) * DefaultEdgeInfluenceFraction));
        var seedMaximum = Math.Max(seedMinimum + 1, (int)Math.Round(buffer.Width * 0.92));

        var sideCandidates = new List<PositionScore>();
        for (var x = 4; x < buffer.Width - 4; x += 2)
        {
            var distance = Math.Abs(x - edgeX);
            if (distance < seedMinimum || distance > seedMaximum)
            {
                continue;
            }

            var score = LocalAlignedEvidence(buffer, x, edgeY, vertical: true);
            AddSeparatedCandidate(sideCandidates, x, score, maximumCount: 18, minimumSeparation: 4);
        }

        // For each opposite column, rows above and below edgeY are scored across the span
        // left..right, keeping 10 of each. Rows within 5 pixels of edgeY are skipped, so every
        // rectangle straddles the seed row. This allows up to 18·10·10 = 1800 EvaluateRectangle
        // calls.
        RectangleCandidate? best = null;
        foreach (var firstSide in sideCandidates)
        {
            var left = Math.Min(edgeX, firstSide.Position);
            var right = Math.Max(edgeX, firstSide.Position);
            var topCandidates = new List<PositionScore>();
            var bottomCandidates = new List<PositionScore>();
            for (var y = 4; y < buffer.Height - 4; y += 2)
            {
                if (Math.Abs(y - edgeY) < 5)
                {
                    continue;
                }

                var score = SpanEvidence(buffer, left, right, y, vertical: false);
                if (y < edgeY)
                {
                    AddSeparatedCandidate(topCandidates, y, score, 10, 4);
                }
                else
                {
                    AddSeparatedCandidate(bottomCandidates, y, score, 10, 4);
                }
            }

            foreach (var top in topCandidates)
            {
                foreach (var bottom in bottomCandidates)
                {
                    var candidate = EvaluateRectangle(buffer, requestedPoint, edgePoint, left, top.Position, right, bottom.Position);
                    if (candidate is not null && (best is null || candidate.Score > best.Score))
                    {
                        best = candidate;
                    }
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Mirror of DetectFromVerticalSide. The edge is a horizontal side at row edgeY, the opposite
    /// row is searched first (within 92% of the height), then left and right columns spanning
    /// top..bottom.
    /// </summary>
    private static RectangleCandidate? DetectFromHorizontalSide(
        PixelBuffer buffer,
        Point requestedPoint,
        Point edgePoint)
    {
        var edgeX = Math.Clamp((int)Math.Round(edgePoint.X), 4, buffer.Width - 5);
        var edgeY = Math.Clamp((int)Math.Round(edgePoint.Y), 4, buffer.Height - 5);
        var seedMinimum = Math.Max(8, (int)Math.Round(Math.Min(buffer.Width, buffer.Height) * DefaultEdgeInfluenceFraction));
        var seedMaximum = Math.Max(seedMinimum + 1, (int)Math.Round(buffer.Height * 0.92));

        var sideCandidates = new List<PositionScore>();
        for (var y = 4; y < buffer.Height - 4; y += 2)
        {
            var distance = Math.Abs(y - edgeY);
            if (distance < seedMinimum || distance > seedMaximum)
            {
                continue;
            }

            var score = LocalAlignedEvidence(buffer, edgeX, y, vertical: false);
            AddSeparatedCandidate(sideCandidates, y, score, maximumCount: 18, minimumSeparation: 4);
        }

        RectangleCandidate? best = null;
        foreach (var firstSide in sideCandidates)
        {
            var top = Math.Min(edgeY, firstSide.Position);
            var bottom = Math.Max(edgeY, firstSide.Position);
            var leftCandidates = new List<PositionScore>();
            var rightCandidates = new List<PositionScore>();
            for (var x = 4; x < buffer.Width - 4; x += 2)
            {
                if (Math.Abs(x - edgeX) < 5)
                {
                    continue;
                }

                var score = SpanEvidence(buffer, top, bottom, x, vertical: true);
                if (x < edgeX)
                {
                    AddSeparatedCandidate(leftCandidates, x, score, 10, 4);
                }
                else
                {
                    AddSeparatedCandidate(rightCandidates, x, score, 10, 4);
                }
            }

            foreach (var left in leftCandidates)
            {
                foreach (var right in rightCandidates)
                {
                    var candidate = EvaluateRectangle(buffer, requestedPoint, edgePoint, left.Position, top, right.Position, bottom);
                    if (candidate is not null && (best is null || candidate.Score > best.Score))
                    {
                        best = candidate;
                    }
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Returns null for rectangles with a side shorter than max(7, 1% of the shorter image side),
    /// or with any side too weak.
    /// </summary>
    private static RectangleCandidate? EvaluateRectangle(
        PixelBuffer buffer,
        Point requestedPoint,
        Point edgePoint,
        int left,
        int top,
        int right,
        int bottom)
    {
        var width = right - left;
        var height = bottom - top;
        var minimumSide = Math.Max(7, (int)Math.Round(Math.Min(buffer.Width, buffer.Height) * 0.01));
        if (width < minimumSide || height < minimumSide)
        {
            return null;
        }

        var leftEdge = SampleSide(buffer, left, top, left, bottom, vertical: true);
        var rightEdge = SampleSide(buffer, right, top, right, bottom, vertical: true);
        var topEdge = SampleSide(buffer, left, top, right, top, vertical: false);
        var bottomEdge = SampleSide(buffer, left, bottom, right, bottom, vertical: false);

        var weakestAggregate = Math.Min(
            Math.Min(leftEdge.Aggregate, rightEdge.Aggregate),
            Math.Min(topEdge.Aggregate, bottomEdge.Aggregate));
        var weakestCoverage = Math.Min(
            Math.Min(leftEdge.Coverage, rightEdge.Coverage),
            Math.Min(topEdge.Coverage, bottomEdge.Coverage));
        // Coverage 0.34 means at least 11 of the 31 samples must be active, since 10/31 ≈ 0.32 and
        // 11/31 ≈ 0.35. One missing side rejects the whole candidate.
        if (weakestAggregate < 0.040 || weakestCoverage < 0.34)
        {
            return null;
        }

        var meanAggregate = (leftEdge.Aggregate + rightEdge.Aggregate + topEdge.Aggregate + bottomEdge.Aggregate) / 4.0;
        var meanCoverage = (leftEdge.Coverage + rightEdge.Coverage + topEdge.Coverage + bottomEdge.Coverage) / 4.0;
        // Aspect ratios up to 12 are unpenalised. Beyond that the factor drops 0.015 per unit,
        // e.g. aspect 20 gives 0.88, and it bottoms out at 0.72 from aspect ≈30.7.
        var aspect = Math.Max(width, height) / Math.Max(1.0, (double)Math.Min(width, height));
        var shapePenalty = aspect <= 12.0 ? 1.0 : Math.Max(0.72, 1.0 - (aspect - 12.0) * 0.015);
        // The weights sum to 1. Because aggregates and coverage lie in [0, 1], the score does too,
        // which is the scale of the 0.095 acceptance threshold in Detect.
        var score = (meanAggregate * 0.58 + weakestAggregate * 0.27 + meanCoverage * 0.15) * shapePenalty;

        return new RectangleCandidate(
            requestedPoint,
            edgePoint,
            left,
            top,
            right,
            bottom,
            score);
    }

    /// <summary>
    /// Takes 31 samples at the midpoints of equal segments of the side, so the exact corners are
    /// never sampled. vertical:true is used for left and right sides and measures horizontal
    /// gradient. Aggregate blends the median with a mean that drops the 5 lowest and 5 highest
    /// values (21 remain). Coverage is the share of samples at or above 0.065.
    /// </summary>
    private static SideEvidence SampleSide(
        PixelBuffer buffer,
        int x1,
        int y1,
        int x2,
        int y2,
        bool vertical)
    {
        const int sampleCount = 31;
        var values = new double[sampleCount];
        var activeSamples = 0;
        for (var index = 0; index < sampleCount; index++)
        {
            var t = (index + 0.5) / sampleCount;
            var x = x1 + (x2 - x1) * t;
            var y = y1 + (y2 - y1) * t;
            var value = AlignedEvidence(buffer, x, y, vertical);
            values[index] = value;
            if (value >= 0.065)
            {
                activeSamples++;
            }
        }

        Array.Sort(values);
        var trim = 5;
        double trimmedTotal = 0.0;
        for (var index = trim; index < sampleCount - trim; index++)
        {
            trimmedTotal += values[index];
        }
        var trimmedMean = trimmedTotal / (sampleCount - trim * 2);
        return new SideEvidence(values[sampleCount / 2] * 0.58 + trimmedMean * 0.42, activeSamples / (double)sampleCount);
    }

    /// <summary>
    /// Takes 17 samples along the span, sorts them ascending, and averages the 13 strongest. Up to
    /// 4 weak samples, such as a gap or an occluded stretch, do not lower the score. With
    /// vertical:true the samples run down column fixedPosition; otherwise they run along row
    /// fixedPosition.
    /// </summary>
    private static double SpanEvidence(
        PixelBuffer buffer,
        int start,
        int end,
        int fixedPosition,
        bool vertical)
    {
        const int sampleCount = 17;
        var values = new double[sampleCount];
        for (var index = 0; index < sampleCount; index++)
        {
            var t = (index + 0.5) / sampleCount;
            var moving = start + (end - start) * t;
            values[index] = vertical
                ? AlignedEvidence(buffer, fixedPosition, moving, vertical: true)
                : AlignedEvidence(buffer, moving, fixedPosition, vertical: false);
        }

        Array.Sort(values);
        double total = 0.0;
        for (var index = 4; index < sampleCount; index++)
        {
            total += values[index];
        }
        return total / (sampleCount - 4);
    }

    /// <summary>
    /// Keeps the best of 7 samples offset ±3 along the line's own direction, so a short break in
    /// the edge at the probe row still counts.
    /// </summary>
    private static double LocalAlignedEvidence(
        PixelBuffer buffer,
        int x,
        int y,
        bool vertical)
    {
        var best = 0.0;
        for (var offset = -3; offset <= 3; offset++)
        {
            var evidence = vertical
                ? AlignedEvidence(buffer, x, y + offset, true)
                : AlignedEvidence(buffer, x + offset, y, false);
            best = Math.Max(best, evidence);
        }

        return best;
    }

    /// <summary>
    /// Maps a gradient to a 0–1 score for an edge of the given orientation. Example for vertical:
    /// gx = 40, gy = 0 gives 40/255 · 1.0 ≈ 0.157; gx = gy = 40 gives a share of 0.5 and ≈ 0.106.
    /// The 0.001 floor avoids dividing by zero on flat pixels, and out-of-bounds points score 0.
    /// </summary>
    private static double AlignedEvidence(PixelBuffer buffer, double x, double y, bool vertical)
    {
        if (!buffer.TryGradient(x, y, out var gradient))
        {
            return 0.0;
        }

        var magnitude = vertical ? Math.Abs(gradient.X) : Math.Abs(gradient.Y);
        var crossMagnitude = vertical ? Math.Abs(gradient.Y) : Math.Abs(gradient.X);
        var directionShare = magnitude / Math.Max(0.001, magnitude + crossMagnitude);
        return Math.Clamp((magnitude / 255.0) * (0.35 + directionShare * 0.65), 0.0, 1.0);
    }

    /// <summary>
    /// Keeps a list sorted by descending score, capped at maximumCount, with scores below 0.025
    /// ignored. Scans step by 2 with a separation of 4, so neighbouring positions merge into one
    /// entry. The entry moves to the new position only if the new score is higher. Only the first
    /// entry FindIndex matches is compared.
    /// </summary>
    private static void AddSeparatedCandidate(
        List<PositionScore> candidates,
        int position,
        double score,
        int maximumCount,
        int minimumSeparation)
    {
        if (score < 0.025)
        {
            return;
        }

        var existingIndex = candidates.FindIndex(candidate => Math.Abs(candidate.Position - position) < minimumSeparation);
        if (existingIndex >= 0)
        {
            if (score > candidates[existingIndex].Score)
            {
                candidates[existingIndex] = new PositionScore(position, score);
            }
        }
        else
        {
            candidates.Add(new PositionScore(position, score));
        }

        // Re-sorting after every insert keeps the lowest scores at the end, so truncation always
        // discards the weakest entries.
        candidates.Sort((first, second) => second.Score.CompareTo(first.Score));
        if (candidates.Count > maximumCount)
        {
            candidates.RemoveRange(maximumCount, candidates.Count - maximumCount);
        }
    }

    private static DetectionResult Failure(string message) => new(null, message);

    private readonly record struct PositionScore(int Position, double Score);

    private readonly record struct SideEvidence(double Aggregate, double Coverage);

    /// <summary>
    /// X and Y are signed central differences; Magnitude is their Euclidean length. Detect uses the
    /// signs' absolute values only to name the edge direction.
    /// </summary>
    private readonly record struct Gradient(double X, double Y, double Magnitude);

    /// <summary>
    /// Holds a tightly packed BGRA copy of the image, with a row stride of Width·4.
    /// </summary>
    private sealed class PixelBuffer
    {
        private readonly byte[] _pixels;
        private readonly int _stride;

        private PixelBuffer(byte[] pixels, int width, int height, int stride)
        {
            _pixels = pixels;
            Width = width;
            Height = height;
            _stride = stride;
        }

        public int Width { get; }
        public int Height { get; }

        /// <summary>
        /// Compares 3-pixel strip means 2 pixels either side of the point, so differences span 4
        /// pixels and are divided by 4. Luminance and each RGB channel are tried, and whichever
        /// gives the largest magnitude is kept. This finds colour edges with equal luminance.
        /// Example: strips of (200,0,0) and (0,102,0) have luminance 59.8 and ≈59.9, but the red
        /// channel gives gx = −50. Fails if any strip pixel is outside the image.
        /// </summary>
        public bool TryGradient(double x, double y, out Gradient gradient)
        {
            gradient = default;
            if (!TryStripMean(x, y, horizontal: true, positive: false, out var centerLeft) ||
                !TryStripMean(x, y, horizontal: true, positive: true, out var centerRight) ||
                !TryStripMean(x, y, horizontal: false, positive: false, out var centerUp) ||
                !TryStripMean(x, y, horizontal: false, positive: true, out var centerDown))
            {
                return false;
            }

            var centerX = (centerRight.Luminance - centerLeft.Luminance) / 4.0;
            var centerY = (centerDown.Luminance - centerUp.Luminance) / 4.0;
            var strongestX = centerX;
            var strongestY = centerY;
            var strongestMagnitude = Math.Sqrt(centerX * centerX + centerY * centerY);

            var leftMean = new Rgb(centerLeft.Red, centerLeft.Green, centerLeft.Blue);
            var rightMean = new Rgb(centerRight.Red, centerRight.Green, centerRight.Blue);
            var upMean = new Rgb(centerUp.Red, centerUp.Green, centerUp.Blue);
            var downMean = new Rgb(centerDown.Red, centerDown.Green, centerDown.Blue);
            // The spans index channels in red, green, blue order so that one loop can treat each
            // channel alike.
            Span<double> left = stackalloc[] { leftMean.Red, leftMean.Green, leftMean.Blue };
            Span<double> right = stackalloc[] { rightMean.Red, rightMean.Green, rightMean.Blue };
            Span<double> up = stackalloc[] { upMean.Red, upMean.Green, upMean.Blue };
            Span<double> down = stackalloc[] { downMean.Red, downMean.Green, downMean.Blue };
            for (var channel = 0; channel < 3; channel++)
            {
                var channelX = (right[channel] - left[channel]) / 4.0;
                var channelY = (down[channel] - up[channel]) / 4.0;
                var magnitude = Math.Sqrt(channelX * channelX + channelY * channelY);
                if (magnitude > strongestMagnitude)
                {
                    strongestX = channelX;
                    strongestY = channelY;
                    strongestMagnitude = magnitude;
                }
            }

            gradient = new Gradient(strongestX, strongestY, strongestMagnitude);
            return true;
        }

        /// <summary>
        /// horizontal:true reads a 3-pixel column at x±2 (rows y−1..y+1), used for the X
        /// difference. horizontal:false reads a 3-pixel row at y±2, used for the Y difference.
        /// positive picks the + side.
        /// </summary>
        private bool TryStripMean(
            double x,
            double y,
            bool horizontal,
            bool positive,
            out Rgb mean)
        {
            mean = default;
            double red = 0.0;
            double green = 0.0;
            double blue = 0.0;
            for (var offset = -1; offset <= 1; offset++)
            {
                var sampleX = horizontal
                    ? x + (positive ? 2 : -2)
                    : x + offset;
                var sampleY = horizontal
                    ? y + offset
                    : y + (positive ? 2 : -2);
                if (!TryPixel(sampleX, sampleY, out var pixel))
                {
                    return false;
                }

                red += pixel.Red;
                green += pixel.Green;
                blue += pixel.Blue;
            }

            mean = new Rgb(red / 3.0, green / 3.0, blue / 3.0);
            return true;
        }

        /// <summary>
        /// Rounds fractional coordinates to the nearest pixel (Math.Round's default
        /// midpoint-to-even rule). Bytes are stored as blue, green, red, alpha, hence the reversed
        /// offsets; alpha is ignored.
        /// </summary>
        private bool TryPixel(double x, double y, out Rgb pixel)
        {
            var sampleX = (int)Math.Round(x);
            var sampleY = (int)Math.Round(y);
            if (sampleX < 0 || sampleX >= Width || sampleY < 0 || sampleY >= Height)
            {
                pixel = default;
                return false;
            }

            var offset = sampleY * _stride + sampleX * 4;
            pixel = new Rgb(_pixels[offset + 2], _pixels[offset + 1], _pixels[offset]);
            return true;
        }

        /// <summary>
        /// Converts any other pixel format to Bgra32 before copying the whole image. Checked
        /// arithmetic makes an oversized image throw OverflowException instead of wrapping the
        /// stride or buffer length.
        /// </summary>
        public static PixelBuffer From(BitmapSource source)
        {
            var converted = source.Format == System.Windows.Media.PixelFormats.Bgra32
                ? source
                : new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            var stride = checked(converted.PixelWidth * 4);
            var bytes = new byte[checked(stride * converted.PixelHeight)];
            converted.CopyPixels(bytes, stride, 0);
            return new PixelBuffer(bytes, converted.PixelWidth, converted.PixelHeight, stride);
        }

        private readonly record struct Rgb(double Red, double Green, double Blue)
        {
            /// <summary>
            /// These are the Rec. 601 luma weights, which sum to 1, so luminance stays in the 0–255
            /// channel range.
            /// </summary>
            public double Luminance => Red * 0.299 + Green * 0.587 + Blue * 0.114;
        }
    }
}
