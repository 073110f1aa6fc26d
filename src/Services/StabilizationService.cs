/*
 * Stabilizes a stream of BGRA frames by estimating the shift between frames and shifting each
 * frame back. Process samples a small luminance grid from each frame. FindMotion compares that
 * grid with the previous one over a range of integer offsets. The accepted offset is scaled to
 * pixels, added to a clamped target and eased into a smoothed offset. Warp then resamples the
 * frame with that offset and a slight zoom. The gate lock guards the settings and all motion
 * state, which UpdateSettings and Reset clear.
 */
using System.Diagnostics.CodeAnalysis;

namespace PelveNex.Services;

public sealed record StabilizationSettings(
    double CorrectionGain,
    int SearchRange,
    double CorrectionLimitFraction,
    double Response)
{
    /// <summary>
    /// With the Standard limit of 0.045 the zoom is 1 + 0.045 × 2.16 ≈ 1.097. Warp divides each
    /// position's distance from the center by this value, which enlarges the image.
    /// </summary>
    public double CropScale => 1 + (CorrectionLimitFraction * 2.16);

    /// <summary>
    /// Any preset other than Soft and Strong, including Standard, gets the middle values.
    /// </summary>
    public static StabilizationSettings For(StabilizationPreset preset)
        => preset switch
        {
            StabilizationPreset.Soft => new StabilizationSettings(0.70, 3, 0.022, 0.22),
            StabilizationPreset.Strong => new StabilizationSettings(1.70, 8, 0.065, 0.58),
            _ => new StabilizationSettings(1.25, 5, 0.045, 0.44)
        };
}

/// <summary>
/// The translation values are the smoothed pixel offsets that Warp applies. Confidence is 0 on a
/// reference frame.
/// </summary>
public readonly record struct StabilizationResult(
    bool IsReferenceFrame,
    double TranslationX,
    double TranslationY,
    double Confidence);

[SuppressMessage("Microsoft.Reliability", "CA2002:Do not lock on objects with weak identity", Justification = "This instance gate serializes the shared live-preview motion state and is never exposed to another lock owner.")]
public sealed class StabilizationService
{
    private readonly object _gate = new();
    private StabilizationSettings _settings = StabilizationSettings.For(StabilizationPreset.Standard);
    /// <summary>
    /// Luminance grid of the last processed frame; null means the next frame becomes the reference.
    /// </summary>
    private Sample? _previous;
    /// <summary>
    /// Accumulated correction in source pixels, kept within ±CorrectionLimitFraction of the frame
    /// size.
    /// </summary>
    private double _targetX;
    private double _targetY;
    /// <summary>
    /// The offset actually applied, which moves toward the target by the Response fraction each
    /// frame.
    /// </summary>
    private double _smoothedX;
    private double _smoothedY;

    public StabilizationSettings Settings
    {
        get
        {
            lock (_gate)
            {
                return _settings;
            }
        }
    }

    /// <summary>
    /// Replacing the settings also clears the motion state, so the next frame is taken as a new
    /// reference.
    /// </summary>
    public void UpdateSettings(StabilizationSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        lock (_gate)
        {
            _settings = settings;
            ResetUnsafe();
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            ResetUnsafe();
        }
    }

    public StabilizationResult Process(byte[] source, byte[] destination, int width, int height)
    {
        // checked makes an overflowing width × height × 4 throw instead of wrapping to a small
        // length.
        var sourceLength = checked(width * height * 4);
        if (source.Length < sourceLength || destination.Length < sourceLength)
        {
            throw new ArgumentException("Stabilization BGRA buffer is smaller than the image.");
        }

        // Sampling happens before the lock is taken, so only the comparison and the offset updates
        // are serialized.
        var sample = CreateSample(source, width, height);
        StabilizationSettings settings;
        var isReferenceFrame = false;
        var confidence = 0d;
        double smoothedX;
        double smoothedY;

        lock (_gate)
        {
            settings = _settings;
            // A first frame or a change of resolution yields no comparison; the frame only becomes
            // the new reference.
            if (_previous is null || _previous.SourceWidth != width || _previous.SourceHeight != height)
            {
                _previous = sample;
                isReferenceFrame = true;
            }
            else
            {
                var motion = FindMotion(_previous, sample, settings.SearchRange);
                _previous = sample;
                confidence = motion.Confidence;

                if (motion.IsMeaningful)
                {
                    // Motion is measured in grid cells, so it is scaled to source pixels. With
                    // Standard gain 1.25 and a 1920-wide frame, one cell is 1920/128 × 1.25 =
                    // 18.75 px.
                    var correctionX = motion.X * width / (double)sample.Width * settings.CorrectionGain;
                    var correctionY = motion.Y * height / (double)sample.Height * settings.CorrectionGain;
                    var limitX = width * settings.CorrectionLimitFraction;
                    var limitY = height * settings.CorrectionLimitFraction;
                    // Clamping bounds the accumulated target; for a 1920-wide frame at 0.045 the
                    // limit is ±86.4 px.
                    _targetX = Math.Clamp(_targetX + correctionX, -limitX, limitX);
                    _targetY = Math.Clamp(_targetY + correctionY, -limitY, limitY);
                }

                // Easing runs even without meaningful motion, so the applied offset keeps
                // approaching the target. With Response 0.44 it moves from 0 to 8.25 toward a
                // target of 18.75 in one frame.
                _smoothedX += (_targetX - _smoothedX) * settings.Response;
                _smoothedY += (_targetY - _smoothedY) * settings.Response;
            }

            smoothedX = _smoothedX;
            smoothedY = _smoothedY;
        }

        // Warp uses values copied out under the lock, so it runs without holding it.
        Warp(source, destination, width, height, smoothedX, smoothedY, settings.CropScale);
        return new StabilizationResult(isReferenceFrame, smoothedX, smoothedY, confidence);
    }

    /// <summary>
    /// Callers must hold the gate.
    /// </summary>
    private void ResetUnsafe()
    {
        _previous = null;
        _targetX = 0;
        _targetY = 0;
        _smoothedX = 0;
        _smoothedY = 0;
    }

    private static void Warp(
        byte[] source,
        byte[] destination,
        int width,
        int height,
        double translationX,
        double translationY,
        double cropScale)
    {
        var destinationStride = checked(width * 4);
        var centerX = (width - 1) / 2d;
        var centerY = (height - 1) / 2d;
        // Scales below 1 are raised to 1, so the warp can only zoom in.
        var inverseScale = 1 / Math.Max(1, cropScale);

        // BGRA rows are independent inverse mappings from the stabilized
        // destination back to its translated source.
        var parallelOptionsScalar = CpuWorkloadPolicy.CreateParallelOptions(
            CpuWorkloadPolicy.LiveImageParallelism);
        Parallel.For(0, height, parallelOptionsScalar, y =>
        {
            // Each destination row maps back through the translation and zoom around the center to
            // its nearest source row. The row is clamped to the frame, so edge rows repeat.
            var sourceY = Math.Clamp(
                (int)Math.Round(centerY + ((y - centerY - translationY) * inverseScale)),
                0,
                height - 1);
            var destinationOffset = y * destinationStride;
            var sourceOffset = sourceY * destinationStride;

            for (var x = 0; x < width; x++)
            {
                // For width 1920 (center 959.5), translationX 10 and scale 1.0972, x = 0 maps to
                // 959.5 − 969.5/1.0972 ≈ 76.
                var sourceX = Math.Clamp(
                    (int)Math.Round(centerX + ((x - centerX - translationX) * inverseScale)),
                    0,
                    width - 1);
                var sourcePixel = sourceOffset + (sourceX * 4);
                destination[destinationOffset] = source[sourcePixel];
                destination[destinationOffset + 1] = source[sourcePixel + 1];
                destination[destinationOffset + 2] = source[sourcePixel + 2];
                // Alpha is set to opaque rather than copied from the source.
                destination[destinationOffset + 3] = 255;
                destinationOffset += 4;
            }
        });
    }

    private static Motion FindMotion(Sample previous, Sample current, int requestedRange)
    {
        // The range is limited to 2–9 and the margin is at least range + 2, so y + dy and x + dx
        // never leave the grid.
        var range = Math.Clamp(requestedRange, 2, 9);
        var margin = Math.Max(10, range + 2);
        var zeroScore = long.MaxValue;
        var best = long.MaxValue;
        var bestX = 0;
        var bestY = 0;
        var bestSamples = 0;

        for (var dy = -range; dy <= range; dy++)
        {
            for (var dx = -range; dx <= range; dx++)
            {
                long score = 0;
                var samples = 0;
                // Every second row and column is compared. The score sums the absolute differences
                // of mean-removed luminance, so a uniform brightness change barely alters it.
                for (var y = margin; y < current.Height - margin; y += 2)
                {
                    var previousRow = (y + dy) * previous.Width;
                    var currentRow = y * current.Width;
                    for (var x = margin; x < current.Width - margin; x += 2)
                    {
                        var previousDifference = previous.Luminance[previousRow + x + dx] - previous.Mean;
                        var currentDifference = current.Luminance[currentRow + x] - current.Mean;
                        score += Math.Abs(previousDifference - currentDifference);
                        samples++;
                    }
                }

                if (dx == 0 && dy == 0)
                {
                    zeroScore = score;
                }

                // The strict comparison keeps the first of equal scores in scan order, which
                // starts at the most negative offsets.
                if (score < best)
                {
                    best = score;
                    bestX = dx;
                    bestY = dy;
                    bestSamples = samples;
                }
            }
        }

        var improvement = zeroScore - best;
        // A shift counts only if it is nonzero and beats the zero offset by more than half the
        // sample count, and by at least 18. With margin 10 on the 128×72 grid there are 26 × 54 =
        // 1404 samples, so the gain must exceed 702.
        var isMeaningful = (bestX != 0 || bestY != 0)
            && improvement > Math.Max(18, bestSamples / 2);
        // Confidence is the fractional reduction from the zero-offset score, or 0 when that score
        // is 0.
        var confidence = zeroScore <= 0 ? 0 : Math.Max(0, improvement / (double)zeroScore);
        return isMeaningful
            ? new Motion(bestX, bestY, confidence, true)
            : new Motion(0, 0, confidence, false);
    }

    private static Sample CreateSample(
        byte[] source,
        int sourceWidth,
        int sourceHeight)
    {
        const int analysisWidth = 128;
        const int analysisHeight = 72;
        // An 8% border on each side is skipped. A 1920-wide frame gives a 153-pixel border and a
        // 1614-pixel span spread over 128 columns.
        var borderX = sourceWidth * 8 / 100;
        var borderY = sourceHeight * 8 / 100;
        var sampleWidth = Math.Max(1, sourceWidth - (borderX * 2));
        var sampleHeight = Math.Max(1, sourceHeight - (borderY * 2));
        var luminance = new byte[analysisWidth * analysisHeight];
        long sum = 0;

        for (var y = 0; y < analysisHeight; y++)
        {
            var sourceY = borderY + Math.Min(sampleHeight - 1, y * sampleHeight / analysisHeight);
            for (var x = 0; x < analysisWidth; x++)
            {
                var sourceX = borderX + Math.Min(sampleWidth - 1, x * sampleWidth / analysisWidth);
                var offset = ((sourceY * sourceWidth) + sourceX) * 4;
                // BGRA bytes are weighted blue 29, green 150 and red 77. The weights sum to 256,
                // so shifting right by 8 keeps the result within a byte.
                var value = (byte)(((source[offset] * 29)
                    + (source[offset + 1] * 150)
                    + (source[offset + 2] * 77)) >> 8);
                luminance[(y * analysisWidth) + x] = value;
                sum += value;
            }
        }

        // Mean is the truncated integer average that FindMotion subtracts from each cell.
        return new Sample(
            sourceWidth,
            sourceHeight,
            analysisWidth,
            analysisHeight,
            luminance,
            (int)(sum / luminance.Length));
    }

    private sealed record Sample(
        int SourceWidth,
        int SourceHeight,
        int Width,
        int Height,
        byte[] Luminance,
        int Mean);

    private readonly record struct Motion(
        int X,
        int Y,
        double Confidence,
        bool IsMeaningful);
}
