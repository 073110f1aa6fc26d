/*
 * Finds a closed outline near a caller-chosen point in a bitmap and returns its contour, bounding
 * box, area, perimeter, circularity, label and score, or a failure message. Detect shrinks the
 * image into a PixelBuffer and builds several foreground masks from it: difference from the border
 * background, Otsu dark and bright, and optionally two colour-similarity masks sampled across the
 * strongest gradient near the point. Each mask is cleaned, split into 4-connected components,
 * traced into a pixel-corner outline, scaled back to source pixels, simplified and classified.
 * Candidates far from the point are dropped, near-identical boxes are merged, and the rest are
 * ranked by edge distance less a weighted score. All members are static and keep no state between
 * calls.
 */
#pragma warning disable MA0051 // Complex boundary-detection helpers intentionally stay together.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace UMViewer.Windows.Imaging;

/// <summary>
/// Finds a visible closed boundary from one requested point.
///
/// This deliberately does NOT identify the object. It estimates the
/// background from the sensor border, separates foreground masks
/// (luminance, colour and gradient signals), keeps only components that
/// close on themselves, and ranks the closed candidates by distance and
/// size. A spot between two close rings can therefore no longer decide
/// which boundary is returned.
/// </summary>
public static class AutoShapeEngine
{
    /// <summary>
    /// Fraction of the smaller image side used as the edge-influence radius; with an 800-pixel
    /// short side it gives 800 * 0.01 = 8 source pixels before GetEdgeInfluenceRadius applies its
    /// clamps.
    /// </summary>
    public const double DefaultEdgeInfluenceFraction = 0.01;

    /// <summary>
    /// Works in source-pixel coordinates throughout: the requested point, the radius, every contour
    /// and the returned box are all in source pixels, while masks and components are in downsampled
    /// buffer cells. The result's Shape is null whenever Message describes a failure.
    /// </summary>
    public static DetectionResult Detect(
        BitmapSource source,
        Point requestedPoint,
        double edgeInfluenceFraction = DefaultEdgeInfluenceFraction)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Below 24 pixels the downsampled grid is too small to hold a component that survives the
        // cleaning, area and edge-touch filters.
        if (source.PixelWidth < 24 ||
            source.PixelHeight < 24)
        {
            return Failure("AUTO SHAPE: the image is too small for closed-contour detection");
        }

        PixelBuffer buffer = PixelBuffer.From(source);

        // Clamping lets a point just outside the bitmap still be measured against boxes and
        // contours as if it lay on the nearest edge pixel.
        Point requested = new(
            Math.Clamp(requestedPoint.X, 0.0, source.PixelWidth - 1.0),
            Math.Clamp(requestedPoint.Y, 0.0, source.PixelHeight - 1.0));

        double edgeInfluenceRadius = GetEdgeInfluenceRadius(
            source.PixelWidth,
            source.PixelHeight,
            edgeInfluenceFraction);

        // Mask order is colour, dark, bright, then up to two local colour-similarity masks; this
        // order also decides which of two duplicate candidates is kept.
        IReadOnlyList<bool[]> masks = BuildMasks(buffer, requested, edgeInfluenceRadius);

        List<RawCandidate> raw = [];

        foreach (bool[] rawMask in masks)
        {
            // Closing runs first so one-cell breaks in an outline are bridged before the majority
            // vote; the vote then drops cells with fewer than two set neighbours and fills cells
            // with at least five.
            bool[] cleaned = Majority(
                CloseSmallGaps(rawMask, buffer.Width, buffer.Height),
                buffer.Width,
                buffer.Height);

            foreach (Component component in FindComponents(cleaned, buffer))
            {
                // Converts the component's cell bounding box to source pixels; the +1 on the
                // maximum side is needed because each cell covers Step pixels, so a cell at MaxX
                // ends at (MaxX + 1) * Step.
                double componentLeft = component.MinX * buffer.Step;
                double componentTop = component.MinY * buffer.Step;
                double componentRight = (component.MaxX + 1) * buffer.Step;
                double componentBottom = (component.MaxY + 1) * buffer.Step;

                // Per-axis gap from the point to the box, zero when the point lies within that
                // axis range; for a box spanning x 100 to 200, x = 90 gives 10 and x = 150 gives
                // 0.
                double componentDeltaX =
                    requested.X < componentLeft
                        ? componentLeft - requested.X
                        : requested.X > componentRight
                            ? requested.X - componentRight
                            : 0;

                double componentDeltaY =
                    requested.Y < componentTop
                        ? componentTop - requested.Y
                        : requested.Y > componentBottom
                            ? requested.Y - componentBottom
                            : 0;

                // This box distance is a cheap pre-filter before tracing; with radius 10 and Step
                // 2 a component whose box lies more than 14 pixels away is never traced.
                double componentDistance = Math.Sqrt(
                    componentDeltaX * componentDeltaX +
                    componentDeltaY * componentDeltaY);

                // Do not trace rings at the floor, dish, slide or field
                // boundary and then successfully rank those distant
                // structures. The cyan ring is the user's statement of
                // which local edge is intended.
                if (componentDistance > edgeInfluenceRadius + buffer.Step * 2)
                {
                    continue;
                }

                RawCandidate? candidate = BuildCandidate(
                    component,
                    buffer,
                    requested);

                // EdgeDistance is measured to the simplified contour, not the box, so a point deep
                // inside a large ring is still rejected unless it is near that ring's outline.
                if (candidate is null ||
                    candidate.EdgeDistance > edgeInfluenceRadius)
                {
                    continue;
                }

                // Two candidates count as the same boundary when all four box sides differ by at
                // most three cells (3 * Step pixels); the first one found, in mask order, is kept.
                bool duplicate = raw.Any(existing =>
                    Math.Abs(existing.Left - candidate.Left) <= buffer.Step * 3 &&
                    Math.Abs(existing.Top - candidate.Top) <= buffer.Step * 3 &&
                    Math.Abs(existing.Right - candidate.Right) <= buffer.Step * 3 &&
                    Math.Abs(existing.Bottom - candidate.Bottom) <= buffer.Step * 3);

                if (!duplicate)
                {
                    raw.Add(candidate);
                }
            }
        }

        // Lower key wins. Score lies in [0, 1] and is weighted by max(2, 2 * Step) pixels. With
        // Step 1: candidate A at distance 3 with score 0.8 gives 3 - 1.6 = 1.4, and B at distance
        // 1 with score 0.2 gives 1 - 0.4 = 0.6, so B wins. A higher score can therefore outweigh
        // only a small difference in distance.
        RawCandidate? bestRaw = raw
            .OrderBy(candidate =>
                candidate.EdgeDistance -
                candidate.Score *
                Math.Max(2, buffer.Step * 2))
            .FirstOrDefault();

        if (bestRaw is null)
        {
            return Failure("AUTO SHAPE: closed boundary not found — move the cyan ring closer to the intended edge");
        }

        IReadOnlyList<Point> contour = bestRaw.Contour;

        string label = bestRaw.Label;

        double area = bestRaw.Area;

        double perimeter = bestRaw.Perimeter;

        double circularity = bestRaw.Circularity;

        // An UNKNOWN outline is replaced by its bounding rectangle, and area, perimeter and
        // circularity are recomputed for that rectangle. A 40 by 20 box gives area 800, perimeter
        // 120 and circularity 4π·800 / 14400 ≈ 0.70.
        if (label == "UNKNOWN")
        {
            contour =
            [
                new Point(bestRaw.Left, bestRaw.Top),
                new Point(bestRaw.Right, bestRaw.Top),
                new Point(bestRaw.Right, bestRaw.Bottom),
                new Point(bestRaw.Left, bestRaw.Bottom)
            ];

            label = "UNKNOWN / RECT";

            area = Math.Max(0, bestRaw.Right - bestRaw.Left) *
                Math.Max(0, bestRaw.Bottom - bestRaw.Top);

            perimeter = 2 *
                (Math.Max(0, bestRaw.Right - bestRaw.Left) +
                 Math.Max(0, bestRaw.Bottom - bestRaw.Top));

            circularity = perimeter <= 0
                ? 0
                : Math.Clamp(
                4 * Math.PI * area / (perimeter * perimeter),
                0,
                1);
        }

        // EdgePoint and Score still come from the traced contour, even when the contour has been
        // replaced by a rectangle.
        ShapeCandidate candidate2 = new(
            RequestedPoint: requested,
            EdgePoint: bestRaw.EdgePoint,
            ContourPoints: contour,
            ShapeLabel: label,
            Left: bestRaw.Left,
            Top: bestRaw.Top,
            Right: bestRaw.Right,
            Bottom: bestRaw.Bottom,
            Area: area,
            Perimeter: perimeter,
            Circularity: circularity,
            Score: bestRaw.Score);

        return new DetectionResult(candidate2, "AUTO SHAPE ready");
    }

    /// <summary>
    /// Returns a whole number of source pixels between 7 and 48. A 4000 by 3000 image at 0.01 gives
    /// 30, at 0.025 gives 75, which is clamped to 48, and a 300 by 300 image at 0.01 gives 3, which
    /// is raised to 7. Fractions outside [0.004, 0.025] are clamped before use.
    /// </summary>
    public static int GetEdgeInfluenceRadius(
        int width,
        int height,
        double fraction)
    {
        double clamped = Math.Clamp(fraction, 0.004, 0.025);

        return Math.Clamp(
            (int)Math.Round(Math.Min(width, height) * clamped),
            7,
            48);
    }

    /// <summary>
    /// Builds masks on the buffer grid. The outermost row and column of cells are never set, so no
    /// component in these masks can reach the grid edge.
    /// </summary>
    private static List<bool[]> BuildMasks(
        PixelBuffer buffer,
        Point requestedPoint,
        double influenceRadius)
    {
        int pixels = buffer.Width * buffer.Height;
        // One global luminance threshold for the whole buffer; dark and bright cells must also
        // differ from the border average, so the threshold alone does not decide.
        int threshold = OtsuThreshold(buffer.Luminance);
        (double BorderR, double BorderG, double BorderB, double BorderLuma) =
            EstimateBorderBackground(buffer);

        bool[] colour = new bool[pixels];
        bool[] dark = new bool[pixels];
        bool[] bright = new bool[pixels];

        for (int y = 1; y < buffer.Height - 1; y++)
        {
            for (int x = 1; x < buffer.Width - 1; x++)
            {
                int index = y * buffer.Width + x;

                double distance =
                    (Math.Abs(buffer.Red[index] - BorderR) +
                     Math.Abs(buffer.Green[index] - BorderG) +
                     Math.Abs(buffer.Blue[index] - BorderB)) / 3d;

                double lumaDistance =
                    Math.Abs(buffer.Luminance[index] - BorderLuma);

                // A cell counts as colour foreground when its mean channel difference from the
                // border background is at least 22 with a luminance difference of at least 5, or
                // when its luminance differs by 20 or more on its own.
                colour[index] =
                    (distance >= 22 && lumaDistance >= 5) ||
                    lumaDistance >= 20;

                // The extra 10-level margin from the border luminance keeps a background that
                // falls on the dark side of the Otsu split from being marked as foreground; bright
                // cells are treated the same way in the other direction.
                dark[index] =
                    buffer.Luminance[index] <= threshold - 3 &&
                    BorderLuma - buffer.Luminance[index] >= 10;

                bright[index] =
                    buffer.Luminance[index] >= threshold + 3 &&
                    buffer.Luminance[index] - BorderLuma >= 10;
            }
        }

        List<bool[]> masks = [colour, dark, bright];

        AddLocalEdgeColourMasks(
            masks,
            buffer,
            requestedPoint,
            influenceRadius);

        return masks;
    }

    /// <summary>
    /// Several real cells may share the same dish/slide colour, so
    /// whole-image colour segmentation can merge a target with a
    /// neighbour into one raft. Only the cyan ring decides the local
    /// intended edge; after that, colour-similarity masks sampled on
    /// both sides of that edge are added. The object's own edge
    /// must then close its mask, while a distant neighbour stays
    /// disconnected and outside the ranked boundary results.
    /// </summary>
    private static void AddLocalEdgeColourMasks(
        List<bool[]> masks,
        PixelBuffer buffer,
        Point requestedPoint,
        double influenceRadius)
    {
        // The anchor is the point in buffer cells, kept two cells inside the grid; the search
        // radius is the influence radius in cells, clamped to 2..14. For example, 30 pixels at
        // Step 3 gives 10 cells.
        int anchorX = Math.Clamp(
            (int)Math.Round(requestedPoint.X / buffer.Step),
            2,
            buffer.Width - 3);

        int anchorY = Math.Clamp(
            (int)Math.Round(requestedPoint.Y / buffer.Step),
            2,
            buffer.Height - 3);

        int radius = Math.Clamp(
            (int)Math.Ceiling(influenceRadius / buffer.Step),
            2,
            14);

        double bestScore = 0;
        int bestX = anchorX;
        int bestY = anchorY;
        double directionX = 1;
        double directionY = 0;

        // Scans a disc of cells around the anchor. Coordinates are clamped to 1..size-2 so the
        // four neighbour indices stay in range. Offsets beyond the grid re-sample an edge cell,
        // but their distance is still taken from the unclamped offset.
        for (int offsetY = -radius; offsetY <= radius; offsetY++)
        {
            for (int offsetX = -radius; offsetX <= radius; offsetX++)
            {
                if (offsetX * offsetX + offsetY * offsetY > radius * radius)
                {
                    continue;
                }

                int x = Math.Clamp(anchorX + offsetX, 1, buffer.Width - 2);
                int y = Math.Clamp(anchorY + offsetY, 1, buffer.Height - 2);

                int index = y * buffer.Width + x;

                int left = index - 1;
                int right = index + 1;
                int up = index - buffer.Width;
                int down = index + buffer.Width;

                (double gx, double gy, double gradient) =
                    StrongestGradient(buffer, left, right, up, down);

                double distance = Math.Sqrt(
                    offsetX * offsetX +
                    offsetY * offsetY);

                // Prefer a strong gradient close to the ring, taken from
                // whichever channel (luminance or colour) shows it best.
                double score = gradient / (1.0 + distance * 0.28);

                // Strict comparison keeps the first cell in row-major scan order when scores tie.
                if (score <= bestScore)
                {
                    continue;
                }

                bestScore = score;
                bestX = x;
                bestY = y;
                directionX = gx;
                directionY = gy;
            }
        }

        double directionLength = Math.Sqrt(
            directionX * directionX + directionY * directionY);

        // No masks are added when the strongest nearby edge is weak (score below 8) or has no
        // usable direction.
        if (bestScore < 8 || directionLength < 0.001)
        {
            return;
        }

        // Unit direction along the winning channel's gradient, which points from lower toward
        // higher values of that channel; the two probes are placed on either side of the edge
        // along it.
        directionX /= directionLength;
        directionY /= directionLength;

        // Probe distance in cells is a third of the search radius, limited to 2..5; a radius of 10
        // gives 3, and a radius of 2 gives 2.
        int probeRadius = Math.Clamp(radius / 3, 2, 5);

        int outsideX = Math.Clamp(
            (int)Math.Round(
                bestX + directionX * probeRadius),
            0,
            buffer.Width - 1);

        int outsideY = Math.Clamp(
            (int)Math.Round(
                bestY + directionY * probeRadius),
            0,
            buffer.Height - 1);

        int insideX = Math.Clamp(
            (int)Math.Round(
                bestX - directionX * probeRadius),
            0,
            buffer.Width - 1);

        int insideY = Math.Clamp(
            (int)Math.Round(
                bestY - directionY * probeRadius),
            0,
            buffer.Height - 1);

        int outsideIndex = outsideY * buffer.Width + outsideX;
        int insideIndex = insideY * buffer.Width + insideX;

        int localContrast =
            Math.Abs(buffer.Red[outsideIndex] - buffer.Red[insideIndex]) +
            Math.Abs(buffer.Green[outsideIndex] - buffer.Green[insideIndex]) +
            Math.Abs(buffer.Blue[outsideIndex] - buffer.Blue[insideIndex]);

        // Both masks are added only when the two probes differ by a mean of at least 8 levels per
        // channel; otherwise neither is added.
        if (localContrast / 3d < 8)
        {
            return;
        }

        masks.Add(
            BuildColourSimilarityMask(
                buffer,
                outsideIndex));

        masks.Add(
            BuildColourSimilarityMask(
                buffer,
                insideIndex));
    }

    /// <summary>
    /// Central differences at one cell, tried on luminance, red, green and blue in turn. It returns
    /// the gradient vector and magnitude of the channel with the largest magnitude; on a tie the
    /// earlier channel, luminance first, is kept.
    /// </summary>
    private static (double X, double Y, double Magnitude) StrongestGradient(
        PixelBuffer buffer,
        int left,
        int right,
        int top,
        int bottom)
    {
        (double X, double Y, double Magnitude) best = (0, 0, 0);

        // Local function that updates the captured best tuple, so the call order decides ties.
        void Test(byte[] channel)
        {
            double gx = channel[right] - channel[left];
            double gy = channel[bottom] - channel[top];
            double magnitude = Math.Sqrt(gx * gx + gy * gy);

            if (magnitude > best.Magnitude)
            {
                best = (gx, gy, magnitude);
            }
        }

        Test(buffer.Luminance);
        Test(buffer.Red);
        Test(buffer.Green);
        Test(buffer.Blue);

        return best;
    }

    /// <summary>
    /// Marks every inner cell whose colour is close to the sample cell: mean channel difference of
    /// at most 20, or at most 30 when luminance is also within 16. The grid's outer ring stays
    /// false.
    /// </summary>
    private static bool[] BuildColourSimilarityMask(
        PixelBuffer buffer,
        int sampleIndex)
    {
        bool[] mask = new bool[buffer.Width * buffer.Height];

        int sampleRed = buffer.Red[sampleIndex];
        int sampleGreen = buffer.Green[sampleIndex];
        int sampleBlue = buffer.Blue[sampleIndex];
        int sampleLuma = buffer.Luminance[sampleIndex];

        for (int y = 1; y < buffer.Height - 1; y++)
        {
            for (int x = 1; x < buffer.Width - 1; x++)
            {
                int index = y * buffer.Width + x;

                double channelDistance =
                    (Math.Abs(buffer.Red[index] - sampleRed) +
                     Math.Abs(buffer.Green[index] - sampleGreen) +
                     Math.Abs(buffer.Blue[index] - sampleBlue)) / 3d;

                double lumaDistance =
                    Math.Abs(buffer.Luminance[index] - sampleLuma);

                mask[index] =
                    channelDistance <= 20 ||
                    (channelDistance <= 30 &&
                     lumaDistance <= 16);
            }
        }

        return mask;
    }

    /// <summary>
    /// Averages colour and luminance over a frame of cells along all four buffer edges. The frame
    /// width is a fortieth of the smaller side, clamped to 2..8; a 720 by 540 grid gives 13, which
    /// is clamped to 8. Each cell is visited once, so corner cells are not counted twice.
    /// </summary>
    private static (double R, double G, double B, double Luma) EstimateBorderBackground(
        PixelBuffer buffer)
    {
        long r = 0, g = 0, b = 0, luma = 0;
        int count = 0;

        int band = Math.Clamp(
            Math.Min(buffer.Width, buffer.Height) / 40,
            2,
            8);

        for (int y = 0; y < buffer.Height; y++)
        {
            for (int x = 0; x < buffer.Width; x++)
            {
                bool border =
                    x < band ||
                    x >= buffer.Width - band ||
                    y < band ||
                    y >= buffer.Height - band;

                if (!border)
                {
                    continue;
                }

                int index = y * buffer.Width + x;

                r += buffer.Red[index];
                g += buffer.Green[index];
                b += buffer.Blue[index];
                luma += buffer.Luminance[index];
                count++;
            }
        }

        double divisor = Math.Max(1, count);

        return (
            r / divisor,
            g / divisor,
            b / divisor,
            luma / divisor);
    }

    /// <summary>
    /// Otsu's method: picks the bin that maximises the between-class variance weightB * weightF *
    /// (meanB - meanF)². The returned value is the last luminance of the lower class. When every
    /// cell has the same value, the loop stops at the first non-empty bin and 128 is returned.
    /// </summary>
    private static int OtsuThreshold(byte[] luminance)
    {
        int[] histogram = new int[256];

        foreach (byte value in luminance)
        {
            histogram[value]++;
        }

        long total = luminance.Length;
        long sum = 0;

        for (int i = 0; i < histogram.Length; i++)
        {
            sum += (long)i * histogram[i];
        }

        long weightB = 0;
        long sumB = 0;
        double best = -1;
        int threshold = 128;

        for (int i = 0; i < histogram.Length; i++)
        {
            weightB += histogram[i];

            if (weightB == 0)
            {
                continue;
            }

            long weightF = total - weightB;

            if (weightF == 0)
            {
                break;
            }

            sumB += (long)i * histogram[i];

            double meanB = (double)sumB / weightB;
            double meanF = (double)(sum - sumB) / weightF;
            double delta = meanB - meanF;

            double variance =
                (double)weightB * weightF * delta * delta;

            // Strict comparison keeps the lowest threshold when several bins give equal variance.
            if (variance > best)
            {
                best = variance;
                threshold = i;
            }
        }

        return threshold;
    }

    /// <summary>
    /// 3x3 majority filter in which the centre cell also votes. A set cell stays set with at least
    /// 3 of 9 votes (itself plus two neighbours), and a clear cell becomes set with at least 5. The
    /// outer ring of the result is left false.
    /// </summary>
    private static bool[] Majority(
        bool[] source,
        int width,
        int height)
    {
        bool[] result = new bool[source.Length];

        for (int y = 1; y < height - 1; y++)
        {
            for (int x = 1; x < width - 1; x++)
            {
                int votes = 0;

                for (int dy = -1; dy <= 1; dy++)
                {
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if (source[(y + dy) * width + x + dx])
                        {
                            votes++;
                        }
                    }
                }

                int index = y * width + x;

                result[index] =
                    source[index]
                        ? votes >= 3
                        : votes >= 5;
            }
        }

        return result;
    }

    /// <summary>
    /// Morphological closing with a 3x3 square. Both passes leave the outer ring false, and erosion
    /// then clears the next ring too, because it reads that false outer ring. Cleaned masks are
    /// therefore empty in their two outermost rows and columns.
    /// </summary>
    private static bool[] CloseSmallGaps(
        bool[] source,
        int width,
        int height)
        => Erode(Dilate(source, width, height), width, height);

    /// <summary>
    /// A cell becomes true when any of its nine neighbours, itself included, is set.
    /// </summary>
    private static bool[] Dilate(bool[] source, int width, int height)
    {
        bool[] result = new bool[source.Length];

        for (int y = 1; y < height - 1; y++)
        {
            for (int x = 1; x < width - 1; x++)
            {
                bool positive = false;

                for (int dy = -1; dy <= 1 && !positive; dy++)
                {
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if (source[(y + dy) * width + x + dx])
                        {
                            positive = true;
                            break;
                        }
                    }
                }

                result[y * width + x] = positive;
            }
        }

        return result;
    }

    /// <summary>
    /// A cell stays true only when all nine cells of its 3x3 neighbourhood are set.
    /// </summary>
    private static bool[] Erode(bool[] source, int width, int height)
    {
        bool[] result = new bool[source.Length];

        for (int y = 1; y < height - 1; y++)
        {
            for (int x = 1; x < width - 1; x++)
            {
                bool keep = true;

                for (int dy = -1; dy <= 1 && keep; dy++)
                {
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if (!source[(y + dy) * width + x + dx])
                        {
                            keep = false;
                            break;
                        }
                    }
                }

                result[y * width + x] = keep;
            }
        }

        return result;
    }

    /// <summary>
    /// Lazily yields 4-connected components found by breadth-first flood fill, with the same queue
    /// and seen array shared across seeds. The area limits scale with the grid: a 720 by 540 grid
    /// of 388,800 cells needs at least 32 cells (more than the floor of 18) and at most 318,816.
    /// </summary>
    private static IEnumerable<Component> FindComponents(
        bool[] mask,
        PixelBuffer buffer)
    {
        bool[] seen = new bool[mask.Length];
        Queue<int> queue = new();

        int minimumArea = Math.Max(
            18,
            mask.Length / 12_000);

        int maximumArea = (int)(
            mask.Length * 0.82);

        for (int seed = 0; seed < mask.Length; seed++)
        {
            if (!mask[seed] || seen[seed])
            {
                continue;
            }

            seen[seed] = true;
            queue.Enqueue(seed);

            List<int> pixels = [];
            int minX = buffer.Width;
            int minY = buffer.Height;
            int maxX = 0;
            int maxY = 0;
            double contrast = 0;

            while (queue.Count > 0)
            {
                int index = queue.Dequeue();

                int x = index % buffer.Width;
                int y = index / buffer.Width;

                pixels.Add(index);

                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);

                contrast += buffer.LocalContrast(index);

                Try(index - 1, x - 1, y);
                Try(index + 1, x + 1, y);
                Try(index - buffer.Width, x, y - 1);
                Try(index + buffer.Width, x, y + 1);
            }

            int boundingWidth = maxX - minX + 1;
            int boundingHeight = maxY - minY + 1;

            // Fill is the share of the bounding box the component covers; below 0.035, for example
            // a thin diagonal streak across a wide box, the component is discarded.
            double fill =
                pixels.Count /
                (double)Math.Max(
                    1,
                    boundingWidth * boundingHeight);

            // Components touching the grid edge, too small, too large, narrower than 4 cells
            // either way, or too sparse are skipped.
            if (minX <= 0 ||
                minY <= 0 ||
                maxX >= buffer.Width - 1 ||
                maxY >= buffer.Height - 1 ||
                pixels.Count < minimumArea ||
                pixels.Count > maximumArea ||
                boundingWidth < 4 ||
                boundingHeight < 4 ||
                fill < 0.035)
            {
                continue;
            }

            yield return new Component(
                Pixels: pixels,
                MinX: minX,
                MinY: minY,
                MaxX: maxX,
                MaxY: maxY,
                MeanContrast: contrast / Math.Max(1, pixels.Count));
        }

        // The x and y checks stop row wrap-around: index - 1 at x = 0 would otherwise reach the
        // last cell of the row above.
        void Try(int next, int x, int y)
        {
            if (x < 0 ||
                x >= buffer.Width ||
                y < 0 ||
                y >= buffer.Height ||
                next < 0 ||
                next >= mask.Length ||
                seen[next] ||
                !mask[next])
            {
                return;
            }

            seen[next] = true;
            queue.Enqueue(next);
        }
    }

    /// <summary>
    /// Rebuilds the component as its own mask so tracing sees only that component. It scales the
    /// outline to source pixels and simplifies it twice. A fine pass (tolerance at least 1.4
    /// pixels, up to 72 points) gives the returned contour. A coarse pass (tolerance 2.2% of the
    /// smaller side, at least 2.4, up to 20 points) gives only the vertex count for Classify.
    /// Returns null when any geometry check fails.
    /// </summary>
    private static RawCandidate? BuildCandidate(
        Component component,
        PixelBuffer buffer,
        Point requestedPoint)
    {
        bool[] raw = new bool[buffer.Width * buffer.Height];

        foreach (int index in component.Pixels)
        {
            raw[index] = true;
        }

        IReadOnlyList<Point> boundary =
            TraceLargestClosedBoundary(
                raw,
                buffer.Width,
                buffer.Height);

        if (boundary.Count < 4)
        {
            return null;
        }

        // Corner-grid coordinates are multiplied by Step; the far corner can land one Step past
        // the image, hence the clamp to the last source pixel.
        List<Point> scaled = boundary
            .Select(point => new Point(
                Math.Min(buffer.SourceWidth - 1, point.X * buffer.Step),
                Math.Min(buffer.SourceHeight - 1, point.Y * buffer.Step)))
            .ToList();

        IReadOnlyList<Point> contour = SimplifyClosedPolygon(
            scaled,
            Math.Max(1.4, buffer.Step * 1.25),
            maximumPoints: 72);

        if (contour.Count < 3)
        {
            return null;
        }

        double left = contour.Min(point => point.X);
        double top = contour.Min(point => point.Y);
        double right = contour.Max(point => point.X);
        double bottom = contour.Max(point => point.Y);
        double width = right - left;
        double height = bottom - top;

        if (width < buffer.Step * 3 || height < buffer.Step * 3)
        {
            return null;
        }

        double area = PolygonArea(contour);
        double perimeter = PolygonPerimeter(contour);

        if (area <= 1 || perimeter <= 1)
        {
            return null;
        }

        (double boundaryDistance, Point edgePoint) =
            ClosestContourPoint(requestedPoint, contour);

        // 4πA/P² is 1 for a circle and falls for elongated or jagged outlines.
        double circularity = Math.Clamp(
            4 * Math.PI * area / (perimeter * perimeter),
            0,
            1);

        // Aspect is the short side over the long side, so it lies in (0, 1]. Rectangularity is the
        // polygon area over the bounding-box area.
        double aspect = Math.Min(width, height) / Math.Max(width, height);
        double rectangularity = area / Math.Max(1, width * height);

        IReadOnlyList<Point> vertices = SimplifyClosedPolygon(
            scaled,
            Math.Max(2.4, Math.Min(width, height) * 0.022),
            maximumPoints: 20);

        string label = Classify(
            circularity,
            aspect,
            rectangularity,
            vertices.Count);

        // Weighted sum of four terms, each clamped to [0, 1], so Score stays in [0, 1]. Mean
        // contrast / 64 weighs 0.35, rectangularity 0.20, circularity 0.15 and log10(area + 10) /
        // 5 weighs 0.30; an area of 990 gives log10(1000) / 5 = 0.6, which contributes 0.18.
        double score = Math.Clamp(component.MeanContrast / 64, 0, 1) * 0.35 +
            Math.Clamp(rectangularity, 0, 1) * 0.20 +
            Math.Clamp(circularity, 0, 1) * 0.15 +
            Math.Clamp(Math.Log10(area + 10) / 5, 0, 1) * 0.30;

        return new RawCandidate(
            contour,
            edgePoint,
            label,
            left,
            top,
            right,
            bottom,
            area,
            perimeter,
            circularity,
            boundaryDistance,
            score);
    }

    /// <summary>
    /// Rules are tried in order and the first match wins; an outline with aspect 0.1 is always
    /// LINE, whatever its circularity or vertex count.
    /// </summary>
    private static string Classify(
        double circularity,
        double aspect,
        double rectangularity,
        int vertexCount)
    {
        if (aspect <= 0.16)
        {
            return "LINE";
        }

        if (circularity >= 0.78 && aspect >= 0.8)
        {
            return "CIRCLE";
        }

        if (rectangularity >= 0.78 &&
            vertexCount >= 4 &&
            vertexCount <= 8)
        {
            return "RECTANGLE";
        }

        if (vertexCount >= 3 && vertexCount <= 16)
        {
            return "POLYGON";
        }

        return "UNKNOWN";
    }

    /// <summary>
    /// Traces the outer boundary of one connected mask as directed unit
    /// edges on the pixel-corner grid. A true closed object yields one
    /// dominant cycle; disconnected noise is ignored by keeping the
    /// largest cycle. The source pixels themselves must form a
    /// connected, closed outline.
    /// </summary>
    private static IReadOnlyList<Point> TraceLargestClosedBoundary(
        bool[] mask,
        int width,
        int height)
    {
        // Vertices live on the pixel-corner grid, which has one more column than the mask, so
        // corners at x = width can be addressed.
        int vertexWidth = width + 1;

        bool InsideMask(int x, int y)
            => x >= 0 && x < width && y >= 0 && y < height && mask[y * width + x];

        int VertexIndex(int x, int y) => y * vertexWidth + x;

        List<BoundaryEdge> edges = [];

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (!mask[y * width + x])
                {
                    continue;
                }

                // Directed unit edges with the foreground on the right
                // of every edge.
                if (!InsideMask(x, y - 1))
                {
                    edges.Add(new BoundaryEdge(VertexIndex(x, y), VertexIndex(x + 1, y)));
                }

                if (!InsideMask(x + 1, y))
                {
                    edges.Add(new BoundaryEdge(VertexIndex(x + 1, y), VertexIndex(x + 1, y + 1)));
                }

                if (!InsideMask(x, y + 1))
                {
                    edges.Add(new BoundaryEdge(VertexIndex(x + 1, y + 1), VertexIndex(x, y + 1)));
                }

                if (!InsideMask(x - 1, y))
                {
                    edges.Add(new BoundaryEdge(VertexIndex(x, y + 1), VertexIndex(x, y)));
                }
            }
        }

        // An empty mask yields no edges and therefore no boundary.
        if (edges.Count == 0)
        {
            return [];
        }

        // Maps each corner vertex to the edges leaving it. A vertex where two diagonally touching
        // cells meet has two outgoing edges, and the walk takes the first unused one in insertion
        // order.
        Dictionary<int, List<int>> outgoing = new();

        for (int i = 0; i < edges.Count; i++)
        {
            if (!outgoing.TryGetValue(edges[i].Start, out List<int>? connected))
            {
                connected = [];
                outgoing[edges[i].Start] = connected;
            }

            connected.Add(i);
        }

        bool[] used = new bool[edges.Count];
        List<int>? bestCycle = null;

        double bestArea = 0;

        // Walks unused edges into cycles, marking each edge once, so no edge belongs to two
        // cycles. The guard caps a walk at slightly more steps than there are edges.
        for (int start = 0; start < edges.Count; start++)
        {
            if (used[start])
            {
                continue;
            }

            BoundaryEdge first = edges[start];

            List<int> cycle = [first.Start];

            used[start] = true;
            int current = first.End;
            int guard = 0;

            while (current != first.Start && guard++ <= edges.Count + 4)
            {
                cycle.Add(current);

                if (!outgoing.TryGetValue(current, out List<int>? options))
                {
                    break;
                }

                int chosen = options.FirstOrDefault(i => !used[i], -1);

                if (chosen < 0)
                {
                    break;
                }

                used[chosen] = true;
                current = edges[chosen].End;
            }

            // Walks that dead-end or run out of steps, and cycles of fewer than four vertices, are
            // ignored. Hole outlines also form closed cycles, but the outer outline encloses them
            // and so has the larger area.
            if (current != first.Start || cycle.Count < 4)
            {
                continue;
            }

            // Shoelace area of the closed cycle; the largest cycle wins.
            double signedDoubled = 0;

            for (int i = 0; i < cycle.Count; i++)
            {
                int a = cycle[i];
                int b = cycle[(i + 1) % cycle.Count];

                int ax = a % vertexWidth;
                int ay = a / vertexWidth;
                int bx = b % vertexWidth;
                int by = b / vertexWidth;

                signedDoubled += ax * (double)by - bx * (double)ay;
            }

            double area = Math.Abs(signedDoubled);

            if (area > bestArea)
            {
                bestArea = area;
                bestCycle = cycle;
            }
        }

        if (bestCycle is null)
        {
            return [];
        }

        // The result is in corner-grid units of the buffer, not source pixels; BuildCandidate does
        // the scaling.
        return bestCycle.Select(vertex => new Point(
            vertex % vertexWidth,
            vertex / vertexWidth)).ToArray();
    }

    /// <summary>
    /// Ramer-Douglas-Peucker on the closed contour, anchored at the
    /// vertex farthest from the contour centroid. While more vertices
    /// than allowed remain, every second vertex is dropped, which keeps
    /// the vertex count bounded.
    /// </summary>
    private static IReadOnlyList<Point> SimplifyClosedPolygon(
        IReadOnlyList<Point> points,
        double epsilon,
        int maximumPoints)
    {
        // Three or fewer points are returned as a copy without simplification.
        if (points.Count <= 3)
        {
            return points.ToArray();
        }

        // Anchor the closed polygon at the contour's farthest point from
        // its own centroid, which lies on the outer rim.
        int start = 0;
        double farthest = -1;
        Point centroid = new(
            points.Average(point => point.X),
            points.Average(point => point.Y));

        for (int i = 0; i < points.Count; i++)
        {
            Vector delta = points[i] - centroid;
            double distance = delta.LengthSquared;

            if (distance > farthest)
            {
                farthest = distance;
                start = i;
            }
        }

        // Rotates the list to begin at the anchor and repeats the anchor at the end, so the
        // open-path algorithm keeps it as a fixed endpoint.
        List<Point> closed = new(points.Count + 1);

        for (int i = 0; i < points.Count; i++)
        {
            closed.Add(points[(start + i) % points.Count]);
        }

        closed.Add(closed[0]);

        List<Point> simplified =
            DouglasPeucker(closed, epsilon);

        // Drops the repeated closing point so the result is an implicitly closed polygon again.
        if (simplified.Count > 1 &&
            (simplified[^1] - simplified[0]).Length <= 0.001)
        {
            simplified.RemoveAt(simplified.Count - 1);
        }

        // Halving keeps indices 0, 2, 4 and so on; 90 points with a limit of 72 become 45.
        while (simplified.Count > maximumPoints)
        {
            List<Point> coarser = new((simplified.Count + 1) / 2);

            for (int i = 0; i < simplified.Count; i += 2)
            {
                coarser.Add(simplified[i]);
            }

            simplified = coarser;
        }

        // When simplification collapses below a triangle, the first three input points are
        // returned instead.
        return simplified.Count < 3
            ? points.Take(3).ToArray()
            : simplified;
    }

    /// <summary>
    /// Iterative Douglas-Peucker using an explicit stack of index ranges. Both endpoints are always
    /// kept, and a point is kept when it lies strictly farther than epsilon from the chord of its
    /// current range. The output preserves the input order.
    /// </summary>
    private static List<Point> DouglasPeucker(
        IReadOnlyList<Point> points,
        double epsilon)
    {
        if (points.Count <= 2)
        {
            return points.ToList();
        }

        bool[] keep = new bool[points.Count];
        keep[0] = true;
        keep[^1] = true;

        Stack<(int Start, int End)> stack = new();
        stack.Push((0, points.Count - 1));

        while (stack.Count > 0)
        {
            (int start, int end) = stack.Pop();

            double maximum = 0;
            int index = -1;

            for (int i = start + 1; i < end; i++)
            {
                double distance = PointToSegmentDistance(
                    points[i],
                    points[start],
                    points[end]);

                if (distance > maximum)
                {
                    maximum = distance;
                    index = i;
                }
            }

            if (index >= 0 && maximum > epsilon)
            {
                keep[index] = true;
                stack.Push((start, index));
                stack.Push((index, end));
            }
        }

        List<Point> result = [];

        for (int i = 0; i < points.Count; i++)
        {
            if (keep[i])
            {
                result.Add(points[i]);
            }
        }

        return result;
    }

    /// <summary>
    /// Checks every edge of the closed contour, including the closing edge from the last point to
    /// the first. It returns the shortest distance from the point and the projected point on that
    /// edge, both in the contour's own units.
    /// </summary>
    private static (double Distance, Point EdgePoint) ClosestContourPoint(
        Point point,
        IReadOnlyList<Point> contour)
    {
        double best = double.PositiveInfinity;
        Point bestPoint = contour[0];

        for (int index = 0; index < contour.Count; index++)
        {
            Point a = contour[index];
            Point b = contour[(index + 1) % contour.Count];
            Vector segment = b - a;

            double lengthSquared = segment.LengthSquared;

            // A zero-length edge projects onto its start point instead of dividing by zero.
            double amount = lengthSquared <= 0.000_000_001
                ? 0
                : Vector.Multiply(point - a, segment) / lengthSquared;

            amount = Math.Clamp(amount, 0, 1);

            Point projected = a + segment * amount;
            double distance = (point - projected).Length;

            if (distance < best)
            {
                best = distance;
                bestPoint = projected;
            }
        }

        return (best, bestPoint);
    }

    /// <summary>
    /// Distance to the closest point of segment ab, not of the infinite line; the projection factor
    /// is clamped to [0, 1].
    /// </summary>
    private static double PointToSegmentDistance(
        Point point,
        Point a,
        Point b)
    {
        Vector segment = b - a;
        double lengthSquared = segment.LengthSquared;

        if (lengthSquared <= 0.000_000_001)
        {
            return (point - a).Length;
        }

        double amount = Vector.Multiply(point - a, segment) / lengthSquared;
        amount = Math.Clamp(amount, 0, 1);

        return (point - (a + segment * amount)).Length;
    }

    /// <summary>
    /// Shoelace formula over the implicitly closed polygon; taking the absolute value makes the
    /// result independent of winding direction.
    /// </summary>
    private static double PolygonArea(IReadOnlyList<Point> points)
    {
        double sum = 0;

        for (int i = 0; i < points.Count; i++)
        {
            Point a = points[i];
            Point b = points[(i + 1) % points.Count];

            sum += a.X * b.Y - b.X * a.Y;
        }

        return Math.Abs(sum) / 2;
    }

    /// <summary>
    /// Sums every edge length, including the closing edge from the last point back to the first.
    /// </summary>
    private static double PolygonPerimeter(IReadOnlyList<Point> points)
    {
        double sum = 0;

        for (int i = 0; i < points.Count; i++)
        {
            sum += (points[(i + 1) % points.Count] - points[i]).Length;
        }

        return sum;
    }

    private static DetectionResult Failure(string message)
        => new(null, message);

    /// <summary>
    /// Accepted shape in source-pixel coordinates; the box members describe the returned contour's
    /// extent, and Width and Height are derived from them.
    /// </summary>
    public sealed record ShapeCandidate(
        Point RequestedPoint,
        Point EdgePoint,
        IReadOnlyList<Point> ContourPoints,
        string ShapeLabel,
        double Left,
        double Top,
        double Right,
        double Bottom,
        double Area,
        double Perimeter,
        double Circularity,
        double Score)
    {
        public double Width => Right - Left;

        public double Height => Bottom - Top;

        public Point TopLeft => new(Left, Top);

        public Point BottomRight => new(Right, Bottom);
    }

    /// <summary>
    /// Shape is null on failure, and Message then explains why; on success Message is the ready
    /// text.
    /// </summary>
    public sealed record DetectionResult(
        ShapeCandidate? Shape,
        string Message);

    /// <summary>
    /// Pixels are row-major indices into the buffer grid and the Min and Max values are cell
    /// coordinates; MeanContrast averages PixelBuffer.LocalContrast over the pixels.
    /// </summary>
    private sealed record Component(
        List<int> Pixels,
        int MinX,
        int MinY,
        int MaxX,
        int MaxY,
        double MeanContrast);

    /// <summary>
    /// Downsampled copy of the image as separate row-major channel arrays of Width * Height cells,
    /// with each cell taken from the source pixel at (x * Step, y * Step).
    /// </summary>
    private sealed class PixelBuffer(
        int sourceWidth,
        int sourceHeight,
        int width,
        int height,
        int step,
        byte[] red,
        byte[] green,
        byte[] blue,
        byte[] luminance)
    {
        public int SourceWidth { get; } = sourceWidth;
        public int SourceHeight { get; } = sourceHeight;
        public int Width { get; } = width;
        public int Height { get; } = height;
        public int Step { get; } = step;
        public byte[] Red { get; } = red;
        public byte[] Green { get; } = green;
        public byte[] Blue { get; } = blue;
        public byte[] Luminance { get; } = luminance;

        /// <summary>
        /// Averages five absolute central differences (luminance horizontally and vertically, plus
        /// red, green and blue horizontally). Neighbours are clamped at the grid edges, so edge
        /// cells compare against themselves on that side.
        /// </summary>
        public double LocalContrast(int index)
        {
            int x = index % Width;
            int y = index / Width;

            int left = y * Width + Math.Max(0, x - 1);
            int right = y * Width + Math.Min(Width - 1, x + 1);
            int up = Math.Max(0, y - 1) * Width + x;
            int down = Math.Min(Height - 1, y + 1) * Width + x;

            return (
                Math.Abs(Luminance[right] - Luminance[left]) +
                Math.Abs(Luminance[down] - Luminance[up]) +
                Math.Abs(Red[right] - Red[left]) +
                Math.Abs(Green[right] - Green[left]) +
                Math.Abs(Blue[right] - Blue[left])) / 5.0;
        }

        /// <summary>
        /// Converts to Bgra32 when needed and chooses Step so the longer side fits in at most 720
        /// cells. A 4000 by 3000 image gets Step ceil(5.56) = 6 and a 667 by 500 grid. Checked
        /// arithmetic raises OverflowException for images whose byte size does not fit in an int.
        /// </summary>
        public static PixelBuffer From(BitmapSource source)
        {
            BitmapSource converted = source.Format == PixelFormats.Bgra32
                ? source
                : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

            int sourceWidth = converted.PixelWidth;
            int sourceHeight = converted.PixelHeight;
            int stride = checked(sourceWidth * 4);

            byte[] raw = new byte[checked(stride * sourceHeight)];
            converted.CopyPixels(raw, stride, 0);

            int step = Math.Max(
                1,
                (int)Math.Ceiling(
                    Math.Max(sourceWidth, sourceHeight) / 720.0));

            int width = (sourceWidth + step - 1) / step;
            int height = (sourceHeight + step - 1) / step;
            int pixels = checked(width * height);

            byte[] red = new byte[pixels];
            byte[] green = new byte[pixels];
            byte[] blue = new byte[pixels];
            byte[] luminance = new byte[pixels];

            for (int y = 0; y < height; y++)
            {
                int sourceY = Math.Min(sourceHeight - 1, y * step);

                for (int x = 0; x < width; x++)
                {
                    int sourceX = Math.Min(sourceWidth - 1, x * step);
                    int sourceIndex = sourceY * stride + sourceX * 4;
                    int pixelIndex = y * width + x;

                    // Bgra32 stores each pixel as blue, green, red, then alpha; alpha is not read.
                    byte b = raw[sourceIndex];
                    byte g = raw[sourceIndex + 1];
                    byte r = raw[sourceIndex + 2];

                    red[pixelIndex] = r;
                    green[pixelIndex] = g;
                    blue[pixelIndex] = b;
                    // Integer weights 30/59/11 sum to 100, so the result stays within 0..255 and
                    // fits a byte.
                    luminance[pixelIndex] =
                        (byte)((r * 30 + g * 59 + b * 11) / 100);
                }
            }

            return new PixelBuffer(
                sourceWidth,
                sourceHeight,
                width,
                height,
                step,
                red,
                green,
                blue,
                luminance);
        }
    }

    /// <summary>
    /// Directed unit edge between two vertex indices on the pixel-corner grid, where index = y *
    /// (width + 1) + x.
    /// </summary>
    private readonly record struct BoundaryEdge(
        int Start,
        int End);

    /// <summary>
    /// Candidate before ranking, in source pixels; EdgeDistance is the distance from the requested
    /// point to the simplified contour and is the main ranking term in Detect.
    /// </summary>
    private sealed record RawCandidate(
        IReadOnlyList<Point> Contour,
        Point EdgePoint,
        string Label,
        double Left,
        double Top,
        double Right,
        double Bottom,
        double Area,
        double Perimeter,
        double Circularity,
        double EdgeDistance,
        double Score);
}
#pragma warning restore MA0051
