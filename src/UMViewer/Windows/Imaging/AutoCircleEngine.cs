/*
 * Finds a circle in a bitmap from a single point clicked on or near its circumference. Detect
 * copies the image into a BGRA byte buffer and searches a small square around the click for the
 * strongest luminance or colour gradient, which fixes an edge point and its normal. It then tries
 * centres along lines through that edge point, within ±60° of the normal on both sides, over a
 * range of radii. TraceScore rates each candidate circle from inner/outer contrast sampled around
 * it, and the best one is refined by small angle and radius steps. PixelBuffer reads nearest
 * pixels and returns false instead of reading outside the image.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace UMViewer.Windows.Imaging;

public static class AutoCircleEngine
{
    /// <summary>
    /// Diameter, Area and Circumference derive from Radius alone, e.g. Radius 10 gives 20, about
    /// 314.16 and about 62.83.
    /// </summary>
    public sealed record CircleCandidate(
        Point RequestedPoint,
        Point EdgePoint,
        Point Centre,
        double Radius,
        double Score)
    {
        public double Diameter
        {
            get { return this.Radius * 2.0; }
        }

        public double Area
        {
            get { return Math.PI * this.Radius * this.Radius; }
        }

        public double Circumference
        {
            get { return Math.PI * this.Diameter; }
        }
    }

    /// <summary>
    /// Circle is null on every failure path, and Message then says why.
    /// </summary>
    public sealed record DetectionResult(CircleCandidate? Circle, string Message);

    /// <summary>
    /// With a 1000×800 image this gives round(800 × 0.005) = 4 pixels, which is also the lower
    /// clamp in GetEdgeInfluenceRadius.
    /// </summary>
    public const double DefaultEdgeInfluenceFraction = 0.005;

    public static DetectionResult Detect(
        BitmapSource source,
        Point requestedPoint,
        double edgeInfluenceFraction = DefaultEdgeInfluenceFraction)
    {
        var pixels = PixelBuffer.From(source);
        var width = pixels.Width;
        var height = pixels.Height;
        if (width < 32 || height < 32)
        {
            return Failure("AUTO CIRCLE: image is too small");
        }

        // The click must lie within pixel coordinates 0..width-1 and 0..height-1, so that the edge
        // search starts inside the image.
        if (requestedPoint.X < 0.0 || requestedPoint.Y < 0.0 ||
            requestedPoint.X > width - 1 || requestedPoint.Y > height - 1)
        {
            return Failure("AUTO CIRCLE: click inside the image");
        }

        var maxSearch = GetEdgeInfluenceRadius(width, height, edgeInfluenceFraction);
        var edgeX = requestedPoint.X;
        var edgeY = requestedPoint.Y;
        var normalX = 0.0;
        var normalY = 0.0;
        var bestLocalScore = 0.0;

        // Scans a (2·maxSearch+1)² square and divides gradient strength by distance, so a nearby
        // edge beats a slightly stronger distant one. Magnitude 10 at distance 4 scores 10/3.6 ≈
        // 2.78, which loses to magnitude 8 right at the click.
        for (var dy = -maxSearch; dy <= maxSearch; dy++)
        {
            var y = requestedPoint.Y + dy;
            for (var dx = -maxSearch; dx <= maxSearch; dx++)
            {
                var x = requestedPoint.X + dx;
                // TryGradient fails for points whose 3-pixel strip samples fall off the image, so
                // points near the border are skipped.
                if (!pixels.TryGradient(x, y, out var gradient))
                {
                    continue;
                }

                var distance = Math.Sqrt(dx * dx + dy * dy);
                var localScore = gradient.Magnitude / (1.0 + distance * 0.65);
                // Because the comparison is strict, the first point reached in row-major order
                // wins ties.
                if (localScore <= bestLocalScore)
                {
                    continue;
                }

                bestLocalScore = localScore;
                edgeX = x;
                edgeY = y;
                normalX = gradient.X;
                normalY = gradient.Y;
            }
        }

        // normalX/Y are the winning point's gradient, so normalLength is its magnitude. It stays 0
        // if every gradient failed, and that also ends in this failure.
        var normalLength = Math.Sqrt(normalX * normalX + normalY * normalY);
        if (normalLength < 0.45)
        {
            return Failure("AUTO CIRCLE: circumference edge not found — click directly on the edge");
        }

        normalX /= normalLength;
        normalY /= normalLength;

        // For an 800-pixel short side, the minimum radius is 4.8, clamped and rounded to 5, and
        // the maximum is 416.
        var minimumRadius = (int)Math.Round(Math.Clamp(Math.Min(width, height) * 0.006, 5.0, 10.0));
        var maximumRadius = (int)Math.Round(Math.Clamp(Math.Min(width, height) * 0.52, 80.0, 720.0));
        // Both strength arrays are reused by every TraceScore call and filled compactly from index
        // 0.
        const int angleBins = 36;
        var fullStrengths = new double[angleBins];
        const int arcBins = 21;
        var arcStrengths = new double[arcBins];
        var maximumRadiusLog = Math.Log(1.0 + maximumRadius);
        // The arc covers ±50° around the tested direction, so 21 samples are spaced 5° apart.
        const double arcTolerance = 50.0 * Math.PI / 180.0;

        // The weight rises from 0.72 at radius 0 to 1.0 at maximumRadius, mildly favouring larger
        // circles. With a maximum of 416 and a radius of 20: 0.72 + 0.28 × ln21/ln417 ≈ 0.86.
        static double AdaptiveSizeWeight(double radius, double maximumRadiusLog)
        {
            return 0.72 + 0.28 * Math.Log(1.0 + radius) / maximumRadiusLog;
        }

        // Scores a candidate circle. Strength measured around the whole circle is blended with
        // strength on the arc around the clicked direction. The result is scaled by the share of
        // strong transitions and by how consistently the contrast keeps one polarity.
        double TraceScore(double centreX, double centreY, double radius, double clickedRadialAngle)
        {
            var evidenceCount = 0;
            var transitionCount = 0;
            var signedLuminanceAccumulator = 0.0;
            var absoluteLuminanceAccumulator = 0.0;
            var signedRedAccumulator = 0.0;
            var signedGreenAccumulator = 0.0;
            var signedBlueAccumulator = 0.0;
            var chromaticAccumulator = 0.0;

            for (var angleIndex = 0; angleIndex < angleBins; angleIndex++)
            {
                var angle = 2.0 * Math.PI * angleIndex / angleBins;
                if (!pixels.TryRadialEvidence(
                        centreX, centreY, radius, angle,
                        out var evidence))
                {
                    continue;
                }

                // Only angles with valid evidence are stored, so RobustAggregate, which sorts in
                // place, sees just the first evidenceCount entries.
                fullStrengths[evidenceCount++] = evidence.Strength;
                if (evidence.Strength >= 0.35)
                {
                    transitionCount++;
                }

                signedLuminanceAccumulator += evidence.LuminanceDifference;
                absoluteLuminanceAccumulator += Math.Abs(evidence.LuminanceDifference);
                signedRedAccumulator += evidence.RedDifference;
                signedGreenAccumulator += evidence.GreenDifference;
                signedBlueAccumulator += evidence.BlueDifference;
                chromaticAccumulator += Math.Sqrt(
                    evidence.RedDifference * evidence.RedDifference +
                    evidence.GreenDifference * evidence.GreenDifference +
                    evidence.BlueDifference * evidence.BlueDifference);
            }

            // 0.6 × 36 = 21.6, so at least 22 of the 36 angles must fall inside the image.
            if (evidenceCount < angleBins * 0.6)
            {
                return 0.0;
            }

            var fullScore = RobustAggregate(fullStrengths, evidenceCount);

            const int arcSampleCount = arcBins;
            var arcSlope = (2.0 * arcTolerance) / (arcSampleCount - 1);
            var arcEvidenceCount = 0;
            for (var sampleIndex = 0; sampleIndex < arcSampleCount; sampleIndex++)
            {
                // Samples run from clickedRadialAngle - 50° to clickedRadialAngle + 50°.
                var angle = clickedRadialAngle - arcTolerance + sampleIndex * arcSlope;
                if (pixels.TryRadialEvidence(
                        centreX, centreY, radius, angle,
                        out var evidence))
                {
                    arcStrengths[arcEvidenceCount++] = evidence.Strength;
                }
            }

            // At least 13 of the 21 arc samples must be readable, otherwise the circle is rejected
            // as mostly off-image near the click.
            if (arcEvidenceCount < 13)
            {
                return 0.0;
            }

            var arcScore = RobustAggregate(arcStrengths, arcEvidenceCount);
            var transitionRatio = (double)transitionCount / Math.Max(1, evidenceCount);
            // This reaches 1 when every angle has the same luminance polarity, for example inside
            // darker all round, and falls toward 0 when the polarity flips around the circle.
            // chromaticRatio measures the same consistency for the RGB difference vector.
            var signedColour = Math.Abs(signedLuminanceAccumulator) /
                               Math.Max(0.001, absoluteLuminanceAccumulator);
            var chromaticMagnitude = Math.Sqrt(
                signedRedAccumulator * signedRedAccumulator +
                signedGreenAccumulator * signedGreenAccumulator +
                signedBlueAccumulator * signedBlueAccumulator);
            var chromaticRatio = chromaticMagnitude / Math.Max(0.001, chromaticAccumulator);
            var luminanceCertainty = Math.Clamp(Math.Max(signedColour, chromaticRatio), 0.0, 1.0);
            var circleCertainty = 0.38 + luminanceCertainty * 0.62;
            // Example: fullScore 1.0 and arcScore 0.8 blend to 0.916. A transition ratio of 0.5
            // gives 0.84, and certainty 1.0 leaves it as is, so the score is about 0.77.
            var score = (fullScore * 0.58 + arcScore * 0.42) *
                        (0.68 + transitionRatio * 0.32) * circleCertainty;
            return score;
        }

        var selectedCentreX = 0.0;
        var selectedCentreY = 0.0;
        var bestRadius = 0.0;
        var bestTraceScore = 0.0;
        var bestRadialAngle = 0.0;
        // The centre is edge minus direction × radius. half 0 places it against the gradient and
        // half 1 flips the direction by π, so both polarities of circle are tried. Each half
        // covers 61 directions, 2° apart.
        var normalAngle = Math.Atan2(normalY, normalX);
        for (var half = 0; half <= 1; half++)
        {
            for (var centralRadialOffset = -60; centralRadialOffset <= 60; centralRadialOffset += 2)
            {
                var radialAngle = normalAngle + half * Math.PI +
                                  centralRadialOffset * Math.PI / 180.0;
                var directionX = Math.Cos(radialAngle);
                var directionY = Math.Sin(radialAngle);
                // The radius step grows with size: 2 below 80, 3 below 240, 4 beyond that.
                for (var searchRadius = minimumRadius; searchRadius <= maximumRadius;)
                {
                    var testedCentreX = edgeX - directionX * searchRadius;
                    var testedCentreY = edgeY - directionY * searchRadius;
                    // Centres closer than 3 pixels to any border are not scored.
                    if (testedCentreX >= 3 && testedCentreX <= width - 4 &&
                        testedCentreY >= 3 && testedCentreY <= height - 4)
                    {
                        var testedScore = TraceScore(
                            testedCentreX, testedCentreY, searchRadius, radialAngle);
                        // Directions away from the gradient normal lose up to 4.5% at ±60°.
                        var directIntentPenalty = 1.0 - 0.045 * Math.Abs(centralRadialOffset) / 60.0;
                        testedScore *= directIntentPenalty;
                        testedScore *= AdaptiveSizeWeight(searchRadius, maximumRadiusLog);

                        if (testedScore > bestTraceScore)
                        {
                            bestTraceScore = testedScore;
                            selectedCentreX = testedCentreX;
                            selectedCentreY = testedCentreY;
                            bestRadius = searchRadius;
                            bestRadialAngle = radialAngle;
                        }
                    }

                    searchRadius += searchRadius < 80 ? 2 : searchRadius < 240 ? 3 : 4;
                }
            }
        }

        // bestRadius stays 0 when no candidate scored above 0. A weak best below 0.48 is also
        // rejected.
        if (bestRadius <= 0.0 || bestTraceScore < 0.48)
        {
            return Failure("AUTO CIRCLE: circular arc not found — click a clearer point on the circumference");
        }

        // The refinement tries ±4° in 1° steps and ±5 pixels of radius around the coarse result.
        // The grid is anchored on fixed copies arcRadialAngle and arcRadius, so it does not drift
        // as the best result updates. No direction penalty is applied here, and a cell replaces
        // the best only if it scores strictly higher.
        const int arcRefinementRadialSteps = 4;
        const int arcRefinementRadialSearch = 5;
        const double arcRefinementAngleStepDegrees = 1.0;
        var arcRadialAngle = bestRadialAngle;
        var arcRadius = bestRadius;
        for (var angleStep = -arcRefinementRadialSteps; angleStep <= arcRefinementRadialSteps; angleStep++)
        {
            var testedRadialAngle = arcRadialAngle +
                                    angleStep * arcRefinementAngleStepDegrees * Math.PI / 180.0;
            var directionX = Math.Cos(testedRadialAngle);
            var directionY = Math.Sin(testedRadialAngle);
            for (var radiusStep = -arcRefinementRadialSearch;
                 radiusStep <= arcRefinementRadialSearch;
                 radiusStep++)
            {
                var testedRadius = arcRadius + radiusStep;
                // Refined radii may go up to 3 pixels past maximumRadius but never below 3.
                if (testedRadius < 3 || testedRadius > maximumRadius + 3)
                {
                    continue;
                }

                var testedCentreX = edgeX - directionX * testedRadius;
                var testedCentreY = edgeY - directionY * testedRadius;
                if (testedCentreX < 3 || testedCentreX > width - 4 ||
                    testedCentreY < 3 || testedCentreY > height - 4)
                {
                    continue;
                }

                var testedScore = TraceScore(
                    testedCentreX, testedCentreY, testedRadius, testedRadialAngle) *
                    AdaptiveSizeWeight(testedRadius, maximumRadiusLog);

                if (testedScore > bestTraceScore)
                {
                    bestTraceScore = testedScore;
                    selectedCentreX = testedCentreX;
                    selectedCentreY = testedCentreY;
                    bestRadius = testedRadius;
                    bestRadialAngle = testedRadialAngle;
                }
            }
        }

        // Because the centre was built from the edge point, EdgePoint lies exactly on the returned
        // circle. Score is the final weighted trace score.
        var selectedPoint = new CircleCandidate(
            requestedPoint,
            new Point(edgeX, edgeY),
            new Point(selectedCentreX, selectedCentreY),
            bestRadius,
            bestTraceScore);

        return new DetectionResult(
            selectedPoint,
            "AUTO CIRCLE ready");
    }

    /// <summary>
    /// Returns the half-size of the square searched for an edge. The fraction is clamped to
    /// 0.001..0.03 and the result to 4..28 pixels. Example: 4000×3000 at 0.005 gives round(15) =
    /// 15.
    /// </summary>
    public static int GetEdgeInfluenceRadius(int width, int height, double fraction)
    {
        var clampedFraction = Math.Clamp(fraction, 0.001, 0.03);
        var suppliedImageDimension = Math.Min(width, height);
        return Math.Clamp(
            (int)Math.Round(suppliedImageDimension * clampedFraction),
            4,
            28);
    }

    private static DetectionResult Failure(string message)
    {
        return new DetectionResult(null, message);
    }

    /// <summary>
    /// Blends 64% median with 36% trimmed mean, so a few outlier strengths move the result little.
    /// It sorts values[0..count) in place. With count 36, trim = round(5.76) = 6, which keeps the
    /// 24 middle values. With count 1, trim is 0.
    /// </summary>
    private static double RobustAggregate(double[] values, int count)
    {
        if (count <= 0)
        {
            return 0.0;
        }

        Array.Sort(values, 0, count);
        var median = count % 2 == 1
            ? values[count / 2]
            : (values[count / 2 - 1] + values[count / 2]) * 0.5;

        var trim = Math.Min((int)Math.Round(count * 0.16), (count - 1) / 2);
        var trimmedSum = 0.0;
        var trimmedCount = 0;
        for (var i = trim; i < count - trim; i++)
        {
            trimmedSum += values[i];
            trimmedCount++;
        }

        var trimmedMean = trimmedSum / Math.Max(1, trimmedCount);
        return median * 0.64 + trimmedMean * 0.36;
    }

    private readonly record struct Gradient(double X, double Y, double Magnitude);
    private readonly record struct RadialEvidence(
        double Strength,
        double LuminanceDifference,
        double RedDifference,
        double GreenDifference,
        double BlueDifference);

    /// <summary>
    /// Holds a Bgra32 copy of the image. Width, Height and _stride give the byte layout that
    /// TryPixel reads.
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
        /// Compares 3-pixel strips set 3 pixels left/right and up/down, so each difference spans 6
        /// pixels. Luminance and each colour channel are tried, and the largest gradient is kept,
        /// so colour-only edges are still found. Luminance wins ties.
        /// </summary>
        public bool TryGradient(double x, double y, out Gradient gradient)
        {
            gradient = default;
            if (!TryStripMean(x, y, true, false, out var left) ||
                !TryStripMean(x, y, true, true, out var right) ||
                !TryStripMean(x, y, false, false, out var up) ||
                !TryStripMean(x, y, false, true, out var down))
            {
                return false;
            }

            var dgx = (right.Luminance - left.Luminance) / 6.0;
            var dgy = (down.Luminance - up.Luminance) / 6.0;
            var bestX = dgx;
            var bestY = dgy;
            var bestMagnitude = Math.Sqrt(dgx * dgx + dgy * dgy);

            Span<double> from = [left.Red, left.Green, left.Blue];
            Span<double> to = [right.Red, right.Green, right.Blue];
            Span<double> top = [up.Red, up.Green, up.Blue];
            Span<double> bottom = [down.Red, down.Green, down.Blue];
            for (var channel = 0; channel < 3; channel++)
            {
                var cgx = (to[channel] - from[channel]) / 6.0;
                var cgy = (bottom[channel] - top[channel]) / 6.0;
                var magnitude = Math.Sqrt(cgx * cgx + cgy * cgy);
                if (magnitude <= bestMagnitude)
                {
                    continue;
                }

                bestMagnitude = magnitude;
                bestX = cgx;
                bestY = cgy;
            }

            gradient = new Gradient(bestX, bestY, bestMagnitude);
            return true;
        }

        /// <summary>
        /// Measures contrast across the circle at one angle. Three pairs of points straddle the
        /// radius along the ray, and each difference is outer minus inner. For radius 100, span is
        /// 4.5, so the offsets are 2, 3.25 and 4.5 pixels.
        /// </summary>
        public bool TryRadialEvidence(
            double centreX,
            double centreY,
            double radius,
            double angle,
            out RadialEvidence evidence)
        {
            evidence = default;
            var directionX = Math.Cos(angle);
            var directionY = Math.Sin(angle);

            const double innerGap = 2.0;
            var span = Math.Clamp(radius * 0.045, 3.0, 8.0);
            var centreSpacing = (innerGap + span) * 0.5;
            const int stripCount = 3;

            var innerRed = 0.0;
            var innerGreen = 0.0;
            var innerBlue = 0.0;
            var outerRed = 0.0;
            var outerGreen = 0.0;
            var outerBlue = 0.0;
            var innerOuterLuminance = 0.0;
            for (var stripIndex = 0; stripIndex < stripCount; stripIndex++)
            {
                var offset = stripIndex switch
                {
                    0 => innerGap,
                    1 => centreSpacing,
                    _ => span
                };

                // For small radii the inner point is kept at least half a pixel from the centre.
                var innerRadius = Math.Max(0.5, radius - offset);
                var outerRadius = radius + offset;
                var innerX = centreX + directionX * innerRadius;
                var innerY = centreY + directionY * innerRadius;
                var outerX = centreX + directionX * outerRadius;
                var outerY = centreY + directionY * outerRadius;
                if (!TryPixel(innerX, innerY, out var inner) ||
                    !TryPixel(outerX, outerY, out var outer))
                {
                    return false;
                }

                innerRed += inner.Red;
                innerGreen += inner.Green;
                innerBlue += inner.Blue;
                outerRed += outer.Red;
                outerGreen += outer.Green;
                outerBlue += outer.Blue;
                if (stripIndex == 0)
                {
                    // Only the closest pair, 2 pixels either side, feeds this sharp-edge luminance
                    // term.
                    innerOuterLuminance = outer.Luminance - inner.Luminance;
                }
            }

            var deltaRed = (outerRed - innerRed) / stripCount;
            var deltaGreen = (outerGreen - innerGreen) / stripCount;
            var deltaBlue = (outerBlue - innerBlue) / stripCount;

            var luminance = deltaRed * 0.299 + deltaGreen * 0.587 + deltaBlue * 0.114;
            // The squared channel deltas are summed, divided by 3, and square-rooted. Strength
            // then takes the largest of the three scaled contrasts.
            var colour = Math.Sqrt(
                (deltaRed * deltaRed + deltaGreen * deltaGreen + deltaBlue * deltaBlue) / stripCount);
            var strength = Math.Max(
                Math.Abs(innerOuterLuminance) * 0.25,
                Math.Max(Math.Abs(luminance) * 0.25, colour * 0.22));

            evidence = new RadialEvidence(
                strength, luminance, deltaRed, deltaGreen, deltaBlue);
            return true;
        }

        /// <summary>
        /// Averages three pixels lying on a line perpendicular to the offset direction, 3 pixels
        /// from (x, y). It fails if any of the three is off-image.
        /// </summary>
        private bool TryStripMean(
            double x, double y, bool horizontal, bool positive, out Rgb mean)
        {
            mean = default;
            var red = 0.0;
            var green = 0.0;
            var blue = 0.0;
            for (var i = -1; i <= 1; i++)
            {
                var sampleX = horizontal ? x + (positive ? 3.0 : -3.0) : x + i;
                var sampleY = horizontal ? y + i : y + (positive ? 3.0 : -3.0);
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
        /// Rounds to the nearest pixel without interpolation. Bytes are stored B, G, R, A, so
        /// offset+2 is red.
        /// </summary>
        private bool TryPixel(double x, double y, out Rgb pixel)
        {
            var ix = (int)Math.Round(x);
            var iy = (int)Math.Round(y);
            if (ix < 0 || ix >= Width || iy < 0 || iy >= Height)
            {
                pixel = default;
                return false;
            }

            var offset = iy * _stride + ix * 4;
            pixel = new Rgb(_pixels[offset + 2], _pixels[offset + 1], _pixels[offset]);
            return true;
        }

        /// <summary>
        /// Converts to Bgra32 only when needed, giving 4 bytes per pixel. The checked arithmetic
        /// throws OverflowException rather than wrapping for huge images.
        /// </summary>
        public static PixelBuffer From(BitmapSource source)
        {
            var shown = source.Format == PixelFormats.Bgra32
                ? source
                : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0.0);
            var stride = checked(shown.PixelWidth * 4);
            var pixels = new byte[checked(stride * shown.PixelHeight)];
            shown.CopyPixels(pixels, stride, 0);
            return new PixelBuffer(pixels, shown.PixelWidth, shown.PixelHeight, stride);
        }

        private readonly record struct Rgb(double Red, double Green, double Blue)
        {
            /// <summary>
            /// Uses the Rec. 601 luma weights, the same weights applied to the deltas in
            /// TryRadialEvidence.
            /// </summary>
            public double Luminance => Red * 0.299 + Green * 0.587 + Blue * 0.114;
        }
    }
}
