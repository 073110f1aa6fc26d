/*
 * Fuses several BGRA frames of one size into a single image, either as an exposure blend of
 * exactly three frames or as a focus stack of two or more. Both paths validate the frames first,
 * then process rows in parallel under a shared parallelism policy, with each row written by one
 * iteration so the output needs no locking. The exposure blend weights each frame's pixel by how
 * close its luminance sits to mid-grey, then slightly boosts saturation. The focus stack scores
 * each pixel by local contrast summed over a 5×5 box and keeps, per pixel, the frame with the
 * highest score so far.
 */
namespace PelveNex.Services;

public static class MultiFrameFusionService
{
    /// <summary>
    /// Lookup table indexed by luminance 0 to 255, built once when the type initialises.
    /// </summary>
    private static readonly double[] WellExposedWeights = BuildWeights();

    public static byte[] FuseHdr(IReadOnlyList<byte[]> frames, int width, int height)
    {
        ValidateFrames(frames, width, height, minimumCount: 3, exactCount: 3);
        // Bytes per row at four bytes per pixel; checked so that oversized dimensions throw
        // OverflowException instead of wrapping.
        int stride = checked(width * 4);
        byte[] output = new byte[checked(stride * height)];
        Parallel.For(0, height, CpuWorkloadPolicy.CreateParallelOptions(CpuWorkloadPolicy.FusionParallelism), y =>
        {
            int row = y * stride;
            int end = row + stride;
            for (int index = row; index < end; index += 4)
            {
                double totalWeight = 0, blue = 0, green = 0, red = 0;
                for (int frameIndex = 0; frameIndex < 3; frameIndex++)
                {
                    byte[] source = frames[frameIndex];
                    int luminance = Luminance(source[index + 2], source[index + 1], source[index]);
                    // Every weight is at least 0.04, so totalWeight is at least 0.12 and the
                    // divisions below never divide by zero.
                    double weight = WellExposedWeights[luminance];
                    totalWeight += weight;
                    blue += source[index] * weight;
                    green += source[index + 1] * weight;
                    red += source[index + 2] * weight;
                }

                int fusedBlue = ClampToByte(blue / totalWeight);
                int fusedGreen = ClampToByte(green / totalWeight);
                int fusedRed = ClampToByte(red / totalWeight);
                // Pushes each channel 6% further from the fused luminance to raise saturation; for
                // example, luminance 100 and blue 150 give 100 + 50 × 1.06 = 153.
                int fusedLuminance = Luminance(fusedRed, fusedGreen, fusedBlue);
                output[index] = (byte)ClampToByte(fusedLuminance + ((fusedBlue - fusedLuminance) * 1.06));
                output[index + 1] = (byte)ClampToByte(fusedLuminance + ((fusedGreen - fusedLuminance) * 1.06));
                output[index + 2] = (byte)ClampToByte(fusedLuminance + ((fusedRed - fusedLuminance) * 1.06));
                output[index + 3] = 255;
            }
        });
        return output;
    }

    public static byte[] FuseEdf(IReadOnlyList<byte[]> frames, int width, int height)
    {
        ValidateFrames(frames, width, height, minimumCount: 2, exactCount: null);
        int pixelCount = checked(width * height);
        int frameBytes = checked(pixelCount * 4);
        byte[] output = new byte[frameBytes];
        // Highest focus score seen so far for each pixel, compared against each later frame.
        int[] bestScores = new int[pixelCount];

        for (int frameIndex = 0; frameIndex < frames.Count; frameIndex++)
        {
            byte[] frame = frames[frameIndex];
            int[] scores = BuildSmoothedFocusMap(frame, width, height);
            // The first frame seeds both the output and the scores, and its alpha bytes are copied
            // unchanged.
            if (frameIndex == 0)
            {
                Buffer.BlockCopy(frame, 0, output, 0, frameBytes);
                scores.CopyTo(bestScores, 0);
                continue;
            }

            Parallel.For(0, height, CpuWorkloadPolicy.CreateParallelOptions(CpuWorkloadPolicy.FusionParallelism), y =>
            {
                int pixelRow = y * width;
                int byteRow = pixelRow * 4;
                for (int x = 0; x < width; x++, pixelRow++, byteRow += 4)
                {
                    // The strict comparison means ties keep the earlier frame's pixel.
                    if (scores[pixelRow] <= bestScores[pixelRow])
                    {
                        continue;
                    }

                    bestScores[pixelRow] = scores[pixelRow];
                    output[byteRow] = frame[byteRow];
                    output[byteRow + 1] = frame[byteRow + 1];
                    output[byteRow + 2] = frame[byteRow + 2];
                    output[byteRow + 3] = 255;
                }
            });
        }

        return output;
    }

    private static int[] BuildSmoothedFocusMap(byte[] pixels, int width, int height)
    {
        var luminance = new int[checked(width * height)];
        var detail = new int[luminance.Length];
        Parallel.For(0, height, CpuWorkloadPolicy.CreateParallelOptions(CpuWorkloadPolicy.FusionParallelism), y =>
        {
            int byteRow = y * width * 4;
            int pixelRow = y * width;
            for (int x = 0; x < width; x++)
            {
                // Integer luma whose weights sum to 256, so the shift divides by 256; pure white
                // gives 255 × 256 >> 8 = 255.
                luminance[pixelRow + x] = ((pixels[byteRow + 2] * 77) + (pixels[byteRow + 1] * 150) + (pixels[byteRow] * 29)) >> 8;
                byteRow += 4;
            }
        });

        // Four times the centre minus its four neighbours measures sharpness; border pixels, and
        // every pixel of images under 3 pixels wide or tall, keep a detail of 0.
        if (width >= 3 && height >= 3)
        {
            Parallel.For(1, height - 1, CpuWorkloadPolicy.CreateParallelOptions(CpuWorkloadPolicy.FusionParallelism), y =>
            {
                int row = y * width;
                for (int x = 1; x < width - 1; x++)
                {
                    int centre = luminance[row + x] * 4;
                    int cross = luminance[row + x - 1] + luminance[row + x + 1] + luminance[row - width + x] + luminance[row + width + x];
                    detail[row + x] = Math.Abs(centre - cross);
                }
            });
        }

        int integralStride = width + 1;
        // Summed-area table with an extra leading zero row and column, so box lookups at the top
        // or left edge read zeros. It is built sequentially because each row depends on the
        // previous one.
        long[] integral = new long[checked(integralStride * (height + 1))];
        for (int y = 0; y < height; y++)
        {
            long rowSum = 0;
            int detailRow = y * width;
            int currentIntegralRow = (y + 1) * integralStride;
            int previousIntegralRow = y * integralStride;
            for (int x = 0; x < width; x++)
            {
                rowSum += detail[detailRow + x];
                integral[currentIntegralRow + x + 1] = integral[previousIntegralRow + x + 1] + rowSum;
            }
        }

        var smoothed = new int[detail.Length];
        Parallel.For(0, height, CpuWorkloadPolicy.CreateParallelOptions(CpuWorkloadPolicy.FusionParallelism), y =>
        {
            // The 5×5 window is clipped at the image edges, so a corner pixel sums only a 3×3 area
            // and scores lower than an interior pixel with the same detail.
            int top = Math.Max(0, y - 2);
            int bottom = Math.Min(height - 1, y + 2);
            int outputRow = y * width;
            for (int x = 0; x < width; x++)
            {
                int left = Math.Max(0, x - 2);
                int right = Math.Min(width - 1, x + 2);
                // Inclusion–exclusion on the table gives the box sum from four reads, whatever the
                // window size.
                long sum = integral[((bottom + 1) * integralStride) + right + 1]
                    - integral[(top * integralStride) + right + 1]
                    - integral[((bottom + 1) * integralStride) + left]
                    + integral[(top * integralStride) + left];
                // At most 25 values of at most 1020 each, so the sum fits in an int.
                smoothed[outputRow + x] = (int)sum;
            }
        });

        return smoothed;
    }

    private static void ValidateFrames(IReadOnlyList<byte[]> frames, int width, int height, int minimumCount, int? exactCount)
    {
        ArgumentNullException.ThrowIfNull(frames);
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        // The exact count is checked before the minimum, so the exposure blend reports the exact
        // requirement.
        if (exactCount is { } expected && frames.Count != expected)
        {
            throw new ArgumentException($"Fusion requires exactly {expected} frames.", nameof(frames));
        }

        if (frames.Count < minimumCount)
        {
            throw new ArgumentException($"Fusion requires at least {minimumCount} frames.", nameof(frames));
        }

        int expectedLength = checked(width * height * 4);
        // Frames longer than needed pass, and only their first width × height × 4 bytes are read.
        if (frames.Any(frame => frame == null || frame.Length < expectedLength))
        {
            throw new ArgumentException("Fusion frames must share the same BGRA image size.", nameof(frames));
        }
    }

    private static double[] BuildWeights()
    {
        var weights = new double[256];
        for (int index = 0; index < weights.Length; index++)
        {
            // A Gaussian centred on 128 with spread 72: luminance 128 weighs 1.04, while 0 gives
            // about 0.04 + 0.206 = 0.246.
            double normalized = (index - 128.0) / 72.0;
            weights[index] = 0.04 + Math.Exp(-0.5 * normalized * normalized);
        }

        return weights;
    }

    private static int Luminance(int red, int green, int blue)
    {
        // Weights 0.299, 0.587 and 0.114 scaled by 1000; adding 500 rounds to the nearest integer
        // instead of truncating.
        return ((red * 299) + (green * 587) + (blue * 114) + 500) / 1000;
    }

    private static int ClampToByte(double value)
    {
        // Math.Round rounds midpoints to even by default, so 2.5 becomes 2 before clamping.
        return Math.Clamp((int)Math.Round(value), 0, 255);
    }
}
