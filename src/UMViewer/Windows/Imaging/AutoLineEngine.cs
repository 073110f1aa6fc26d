/*
 * Finds straight edges in a bitmap near a clicked point and turns two of them into a width
 * measurement. FindEdge converts the image to BGRA32 and computes Sobel gradient strength on
 * luminance inside a circle around the seed. It keeps the strong pixels, groups them into
 * 8-connected chains and fits a line to each chain. It then picks the chain nearest the seed and,
 * when a previous edge's tangent is passed, only accepts chains near-parallel to it. BuildPair and
 * BuildTwoEdgeDistance work only on candidates FindEdge returned and never read pixels again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace UMViewer.Windows.Imaging;

public static class AutoLineEngine
{
    public const double DefaultRoiFraction = 0.018;
    private const double MaximumParallelDifferenceDegrees = 22.0;

    /// <summary>
    /// The fraction is clamped to 0.001–0.08 of the shorter side and the result to 8–48 pixels;
    /// e.g. 1000×800 at 0.018 gives 14.4, while 4000×3000 gives 54, capped to 48.
    /// </summary>
    public static double GetSearchRadius(int width, int height, double roiFraction)
    {
        double radius = Math.Min(width, height) * Math.Clamp(roiFraction, 0.001, 0.08);
        return Math.Clamp(radius, 8.0, 48.0);
    }

    public static EdgeSearchResult FindEdge(
        BitmapSource source,
        Point seed,
        double roiFraction,
        Vector? preferredTangent = null,
        string toolName = "AUTO P-LINE")
    {
        // Besides rejecting tiny images, this keeps the clamps below valid, since they need
        // width-3 and height-3 to be at least 2.
        if (source.PixelWidth < 16 || source.PixelHeight < 16)
            return new EdgeSearchResult(null, $"{toolName}: image is too small");
        var pixels = PixelBuffer.From(source);
        int width = pixels.Width;
        int height = pixels.Height;
        int requestedRadius = (int)Math.Round(GetSearchRadius(width, height, roiFraction));
        // The centre and every sample stay at least 2 pixels from the border, so the 3×3 kernel
        // reads at x±1 and y±1 never leave the buffer.
        int centreX = Math.Clamp((int)Math.Round(seed.X), 2, width - 3);
        int centreY = Math.Clamp((int)Math.Round(seed.Y), 2, height - 3);
        var samples = new List<GradientPixel>();
        double maximumStrength = 0.0;
        int minX = Math.Max(2, centreX - requestedRadius);
        int maxX = Math.Min(width - 3, centreX + requestedRadius);
        int minY = Math.Max(2, centreY - requestedRadius);
        int maxY = Math.Min(height - 3, centreY + requestedRadius);
        int radiusSquared = requestedRadius * requestedRadius;
        for (int y = minY; y <= maxY; y++)
        for (int x = minX; x <= maxX; x++)
        {
            int dx = x - centreX;
            int dy = y - centreY;
            // Pixels outside the circle of requestedRadius around the clamped centre are skipped,
            // making the search area round rather than square.
            if (dx * dx + dy * dy > radiusSquared) continue;
            // Sobel kernels: gx responds to left/right luminance change, gy to up/down; with
            // luminance up to 255 each can reach 1020.
            double gx =
                -pixels.Luminance(x - 1, y - 1) - 2.0 * pixels.Luminance(x - 1, y) - pixels.Luminance(x - 1, y + 1) +
                 pixels.Luminance(x + 1, y - 1) + 2.0 * pixels.Luminance(x + 1, y) + pixels.Luminance(x + 1, y + 1);
            double gy =
                -pixels.Luminance(x - 1, y - 1) - 2.0 * pixels.Luminance(x, y - 1) - pixels.Luminance(x + 1, y - 1) +
                 pixels.Luminance(x - 1, y + 1) + 2.0 * pixels.Luminance(x, y + 1) + pixels.Luminance(x + 1, y + 1);
            double strength = Math.Sqrt(gx * gx + gy * gy);
            maximumStrength = Math.Max(maximumStrength, strength);
            samples.Add(new GradientPixel(x, y, strength));
        }
        // The threshold is 28% of the strongest response but never below 38, e.g. max 400 gives
        // 112, max 100 gives 38, so a flat, noisy area yields no edge.
        double threshold = Math.Max(38.0, maximumStrength * 0.28);
        // The key y*width+x is unique per pixel, and each pixel was sampled once, so ToDictionary
        // cannot meet a duplicate key.
        var edgeMap = samples.Where(pixel => pixel.Strength >= threshold)
                             .ToDictionary(pixel => pixel.Y * width + pixel.X, pixel => pixel);
        if (edgeMap.Count < 3)
            return new EdgeSearchResult(null, $"{toolName}: edge not found in the circle — click closer to a black/white boundary");

        // Group the edge pixels into 8-connected chains.
        var unvisited = new HashSet<int>(edgeMap.Keys);
        var components = new List<List<GradientPixel>>();
        while (unvisited.Count > 0)
        {
            int start = unvisited.First();
            unvisited.Remove(start);
            var queue = new Queue<int>();
            var component = new List<GradientPixel>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                int key = queue.Dequeue();
                // The unvisited set holds only edge keys, so every queued key is an edge pixel and
                // this lookup finds it.
                if (!edgeMap.TryGetValue(key, out GradientPixel pixel)) continue;
                component.Add(pixel);
                for (int ny = pixel.Y - 1; ny <= pixel.Y + 1; ny++)
                for (int nx = pixel.X - 1; nx <= pixel.X + 1; nx++)
                {
                    // Samples lie between 2 and width-3, so nx stays in the same row and a key
                    // never wraps onto a pixel of an adjacent row.
                    int neighbourKey = ny * width + nx;
                    if (unvisited.Remove(neighbourKey)) queue.Enqueue(neighbourKey);
                }
            }
            // Chains of fewer than 3 pixels are dropped as noise, which can leave no component
            // even when edgeMap had enough pixels.
            if (component.Count >= 3) components.Add(component);
        }
        if (components.Count == 0)
            return new EdgeSearchResult(null, $"{toolName}: a continuous edge was not found in the circle");

        // A tangent shorter than 0.001 counts as no preference, so the first edge search applies
        // no parallel filter.
        Vector? preferred = preferredTangent is { Length: > 0.001 } value ? Normalized(value) : null;
        EdgeCandidate? best = null;
        double bestScore = double.PositiveInfinity;
        foreach (var component in components)
        {
            var candidate = FitEdge(component, new Point(centreX, centreY), requestedRadius);
            double nearestDistanceSquared = candidate.Pixels.Min(point =>
            {
                double dx = point.X - centreX;
                double dy = point.Y - centreY;
                return dx * dx + dy * dy;
            });
            double directionPenalty = 0.0;
            if (preferred is Vector reference)
            {
                // The absolute dot product treats opposite tangent directions as equal; the cutoff
                // cos 22° is about 0.927.
                double alignment = Math.Abs(Vector.Multiply(reference, candidate.Tangent));
                // The second edge of a P-line should be near-parallel to the first.
                if (alignment < Math.Cos(MaximumParallelDifferenceDegrees * Math.PI / 180.0)) continue;
                // The penalty grows with misalignment in squared-pixel units, e.g. alignment 0.95
                // at radius 14 adds 0.05×196 = 9.8.
                directionPenalty = (1.0 - alignment) * radiusSquared;
            }
            // Lowest score wins: squared distance from the centre to the chain's nearest pixel,
            // plus the penalty, minus a length bonus of at most 2.5 at 50 pixels. A tie keeps the
            // earlier chain.
            double componentScore = nearestDistanceSquared + directionPenalty - Math.Min(component.Count, 50) * 0.05;
            if (componentScore < bestScore)
            {
                best = candidate;
                bestScore = componentScore;
            }
        }

        return best is null
            ? new EdgeSearchResult(null, preferred is null
                ? $"{toolName}: edge not found in the circle — click closer to the boundary"
                : $"{toolName}: no parallel edge found in the circle — click closer to the second boundary")
            : new EdgeSearchResult(best, $"{toolName}: edge selected");
    }

    public static PairResult BuildPair(EdgeCandidate edge1, EdgeCandidate edge2)
    {
        var a = Normalized(edge1.Tangent);
        var b = Normalized(edge2.Tangent);
        // Direction sign is irrelevant for a parallel line.
        if (Vector.Multiply(a, b) < 0.0) b = -b;
        // The angle between the tangents lies in 0–90°, since the absolute dot product is clamped
        // to 0–1 before Acos.
        double angle = Math.Acos(Math.Clamp(Math.Abs(Vector.Multiply(a, b)), 0.0, 1.0)) * 180.0 / Math.PI;
        if (angle > MaximumParallelDifferenceDegrees)
            return new PairResult(null, $"AUTO P-LINE: selected edges differ by {angle:0.0}° — choose parallel edges");

        // After the sign flip, the sum of the two unit tangents bisects them and becomes the
        // shared axis for both lines.
        var axis = a + b;
        if (axis.Length < 0.001) axis = a;
        axis.Normalize();
        var normal = new Vector(-axis.Y, axis.X);
        var delta = edge2.Centre - edge1.Centre;
        // Splitting delta into parts: e.g. centres (0,0) and (10,4) with axis (1,0) give normal
        // (0,1), perpendicular 4 and shift 5, so midpoint (5,0), second anchor (5,4) and width 4.
        double perpendicular = Vector.Multiply(delta, normal);
        double midpointShift = Vector.Multiply(delta, axis) * 0.5;

        var midpoint = edge1.Centre + axis * midpointShift;
        var secondAnchor = midpoint + normal * perpendicular;
        double width = Math.Abs(perpendicular);
        if (width < 0.5)
            return new PairResult(null, "AUTO P-LINE: both selections are on the same edge");

        // Both output edges take the longer half-length and the common axis, so the drawn lines
        // are parallel and the measurement runs across them.
        double halfLength = Math.Max(edge1.HalfLength, edge2.HalfLength);
        var result1 = edge1 with
        {
            Centre = midpoint,
            Tangent = axis,
            HalfLength = halfLength
        };
        var result2 = edge2 with
        {
            Centre = secondAnchor,
            Tangent = axis,
            HalfLength = halfLength
        };
        return new PairResult(new LinePair(result1, result2, midpoint, secondAnchor, width, angle), "AUTO P-LINE ready");
    }

    /// <summary>
    /// Connects two selected edges directly. Unlike AUTO P-LINE, the
    /// measured anchors are the centres of the two fitted edges.
    /// </summary>
    public static PairResult BuildTwoEdgeDistance(EdgeCandidate edge1, EdgeCandidate edge2)
    {
        var start = edge1.Centre;
        var end = edge2.Centre;
        var delta = end - start;
        double width = delta.Length;
        // The distance is the straight centre-to-centre length, so unlike BuildPair it includes
        // any offset along the edges.
        if (!double.IsFinite(width) || width < 0.5)
            return new PairResult(null, "2-EDGE: both selections are on the same edge");
        // Here the angle is only reported; non-parallel edges are not rejected.
        double angle = Math.Acos(Math.Clamp(Math.Abs(Vector.Multiply(Normalized(edge1.Tangent), Normalized(edge2.Tangent))), 0.0, 1.0)) * 180.0 / Math.PI;
        return new PairResult(new LinePair(edge1, edge2, start, end, width, angle), "2-EDGE ready");
    }

    private static EdgeCandidate FitEdge(
        IReadOnlyList<GradientPixel> component,
        Point seed,
        double radius)
    {
        // The mean and second moments of the pixel coordinates give the chain's principal
        // direction.
        double meanX = component.Average(pixel => pixel.X);
        double meanY = component.Average(pixel => pixel.Y);
        double sxx = 0.0, syy = 0.0, sxy = 0.0, totalStrength = 0.0;
        foreach (var pixel in component)
        {
            double dx = pixel.X - meanX;
            double dy = pixel.Y - meanY;
            sxx += dx * dx;
            syy += dy * dy;
            sxy += dx * dy;
            totalStrength += pixel.Strength;
        }
        // Half the atan2 of the moments gives the axis angle, e.g. a horizontal chain (sxy = syy =
        // 0) gives 0 and tangent (1,0), and a vertical one gives π/2 and (0,1).
        double angle = 0.5 * Math.Atan2(2.0 * sxy, sxx - syy);
        var tangent = new Vector(Math.Cos(angle), Math.Sin(angle));
        tangent.Normalize();
        var center = new Point(meanX, meanY);
        double minT = double.PositiveInfinity, maxT = double.NegativeInfinity;
        var pixels = new List<Point>(component.Count);
        foreach (var pixel in component)
        {
            var point = new Point(pixel.X, pixel.Y);
            pixels.Add(point);
            // Projecting each pixel on the tangent measures the chain's extent along the line.
            double t = Vector.Multiply(point - center, tangent);
            minT = Math.Min(minT, t);
            maxT = Math.Max(maxT, t);
        }
        // Keep the half-length between 1.25 and 2.5 search radii.
        double halfLength = Math.Max(radius * 1.25, (maxT - minT) * 0.5 + 4.0);
        // For example, radius 14 and extent 20 give max(17.5, 14) = 17.5, within the 35 limit.
        // Strength is the mean gradient, and Seed is the clamped centre, not the raw click.
        return new EdgeCandidate(seed, center, tangent, Math.Min(halfLength, radius * 2.5), totalStrength / component.Count, pixels);
    }

    /// <summary>
    /// A near-zero vector becomes (1,0) instead of failing to normalize; Vector is a struct, so the
    /// caller's value is not changed.
    /// </summary>
    private static Vector Normalized(Vector vector)
    {
        if (vector.Length < 0.001) return new Vector(1, 0);
        vector.Normalize();
        return vector;
    }

    public sealed record EdgeCandidate(
        Point Seed,
        Point Centre,
        Vector Tangent,
        double HalfLength,
        double Strength,
        IReadOnlyList<Point> Pixels);

    public sealed record LinePair(
        EdgeCandidate Edge1,
        EdgeCandidate Edge2,
        Point MeasureStart,
        Point MeasureEnd,
        double WidthPixels,
        double ParallelDifferenceDegrees);

    public sealed record EdgeSearchResult(EdgeCandidate? Edge, string Message);
    public sealed record PairResult(LinePair? Pair, string Message);
    private sealed record GradientPixel(int X, int Y, double Strength);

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
        /// The byte order B, G, R, A follows Bgra32; the weights are the BT.601 luma coefficients.
        /// There is no bounds check, so callers keep x and y inside the margins.
        /// </summary>
        public double Luminance(int x, int y)
        {
            int offset = y * _stride + x * 4;
            byte blue = _pixels[offset];
            byte green = _pixels[offset + 1];
            byte red = _pixels[offset + 2];
            return red * 0.299 + green * 0.587 + blue * 0.114;
        }

        /// <summary>
        /// Images in other formats are converted to Bgra32. Rows are copied tightly packed at 4
        /// bytes per pixel, and checked arithmetic throws OverflowException if the buffer size
        /// would overflow.
        /// </summary>
        public static PixelBuffer From(BitmapSource source)
        {
            BitmapSource converted = source.Format == PixelFormats.Bgra32
                ? source
                : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int stride = checked(converted.PixelWidth * 4);
            var pixels = new byte[checked(stride * converted.PixelHeight)];
            converted.CopyPixels(pixels, stride, 0);
            return new PixelBuffer(pixels, converted.PixelWidth, converted.PixelHeight, stride);
        }
    }
}
