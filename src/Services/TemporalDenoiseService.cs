/*
 * Smooths BGRA frames with a recursive temporal filter, where each output blends the new frame
 * with the previous output kept as history. Settings and history share one lock. The first frame
 * at a given size, or the first after Reset, only seeds the history and passes through unchanged.
 * Rows run in parallel, and a per-pixel luma check skips blending where motion is large.
 */
namespace PelveNex.Services;

public sealed class TemporalDenoiseService
{
    private readonly object _gate = new();
    private DenoiseSettings _settings = DenoiseSettings.For(DenoiseStrength.Standard);
    private byte[]? _accumulator;
    private int _width, _height;

    public DenoiseSettings Settings { get { lock (_gate) return _settings; } }

    /// <summary>
    /// Stores a copy with history clamped to 2 to 8 frames, threshold to 1 to 255 and strength to 0
    /// to 1.
    /// </summary>
    public void UpdateSettings(DenoiseSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (_gate)
            _settings = settings with
            {
                HistoryFrames = Math.Clamp(settings.HistoryFrames, 2, 8),
                MotionThreshold = Math.Clamp(settings.MotionThreshold, 1, 255),
                TemporalStrength = Math.Clamp(settings.TemporalStrength, 0.0, 1.0)
            };
    }

    public void Reset()
    {
        lock (_gate) { _accumulator = null; _width = _height = 0; }
    }

    public DenoiseResult Process(byte[] source, byte[] destination, int width, int height)
    {
        // Four bytes per pixel; checked makes oversized dimensions throw OverflowException instead
        // of wrapping.
        var length = checked(width * height * 4);
        if (source.Length < length || destination.Length < length)
        {
            throw new ArgumentException("Denoise BGRA buffer is smaller than the image.");
        }

        byte[]? previous;
        DenoiseSettings settings;
        lock (_gate)
        {
            settings = _settings;
            // A size change counts as having no history, so the accumulator is replaced by a copy
            // of this frame.
            previous = _width == width && _height == height ? _accumulator : null;
            if (previous == null)
            {
                _accumulator = new byte[length];
                Buffer.BlockCopy(source, 0, _accumulator, 0, length);
                _width = width; _height = height;
            }
        }
        if (previous == null)
        {
            Buffer.BlockCopy(source, 0, destination, 0, length);
            return new DenoiseResult(true, 0);
        }

        var smoothedPixels = 0;
        var keepCurrent = 1.0 / Math.Clamp(settings.HistoryFrames, 2, 8);
        // With 4 history frames and strength 0.78, keepCurrent is 0.25 and oldAlpha is 0.585, so
        // oldWeight is round(149.76) = 150 and currentWeight is 106.
        var oldAlpha = Math.Clamp(settings.TemporalStrength * (1.0 - keepCurrent), 0, .94);
        var oldWeight = (int)Math.Round(oldAlpha * 256);
        var currentWeight = 256 - oldWeight;
        // Each row writes a disjoint byte range, and each worker's smoothed count is summed with
        // Interlocked.Add when it finishes.
        System.Threading.Tasks.Parallel.For(
            0, height, CpuWorkloadPolicy.CreateParallelOptions(CpuWorkloadPolicy.LiveImageParallelism),
            () => 0,
            (y, _, localSmoothed) =>
            {
                var rowStart = y * width * 4;
                var rowEnd = rowStart + width * 4;
                for (var offset = rowStart; offset < rowEnd; offset += 4)
                {
                    var luma = Luma(source, offset);
                    var previousLuma = Luma(previous, offset);
                    // A luma change above the threshold counts as motion: the current pixel is
                    // copied unblended and uncounted, for example at threshold 24 when luma goes
                    // from 100 to 130.
                    if (settings.MotionGuardEnabled && Math.Abs(luma - previousLuma) > settings.MotionThreshold)
                    {
                        destination[offset] = source[offset];
                        destination[offset + 1] = source[offset + 1];
                        destination[offset + 2] = source[offset + 2];
                    }
                    else
                    {
                        destination[offset] = Blend(source[offset], previous[offset], currentWeight, oldWeight);
                        destination[offset + 1] = Blend(source[offset + 1], previous[offset + 1], currentWeight, oldWeight);
                        destination[offset + 2] = Blend(source[offset + 2], previous[offset + 2], currentWeight, oldWeight);
                        localSmoothed++;
                    }
                    destination[offset + 3] = 255;
                }
                return localSmoothed;
            },
            local => System.Threading.Interlocked.Add(ref smoothedPixels, local));

        lock (_gate)
        {
            // Stores the blended output as the next frame's history, but skips it if a Reset or a
            // different size arrived meanwhile.
            if (_width == width && _height == height)
            {
                _accumulator ??= new byte[length];
                Buffer.BlockCopy(destination, 0, _accumulator, 0, length);
            }
        }
        // Max(1, ...) keeps a zero-pixel image from dividing by zero.
        return new DenoiseResult(false, smoothedPixels / (double)Math.Max(1, width * height));
    }

    /// <summary>
    /// Red is at +2; the weights 77, 150 and 29 sum to 256, so the result stays within 0 to 255.
    /// </summary>
    private static int Luma(byte[] pixels, int offset) => (pixels[offset + 2] * 77 + pixels[offset + 1] * 150 + pixels[offset] * 29) >> 8;
    /// <summary>
    /// The weights sum to 256, and adding 128 before the shift rounds to the nearest value.
    /// </summary>
    private static byte Blend(byte current, byte previous, int currentWeight, int oldWeight) => (byte)((current * currentWeight + previous * oldWeight + 128) >> 8);
}
