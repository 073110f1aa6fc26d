/*
 * Applies one selected transform (colour channel, HSV, Lab, grey or binary threshold, adaptive
 * threshold, tiled histogram equalisation, gradient edges, sharpen, emboss, invert or false
 * colour) to a rectangular region of a 32-bit BGRA frame, then an optional gamma curve to that
 * same region. Process first copies the whole source into the destination, so pixels outside the
 * region keep their original colour and only the region is overwritten. The worker count comes
 * from CpuWorkloadPolicy based on the region's pixel count, and every row loop goes through
 * ForEachRow. Modes that read neighbouring pixels share a luminance buffer that is cached on the
 * instance and rebuilt from the full frame on each call.
 */
using System;
using System.Threading.Tasks;

namespace PelveNex.Services;

/// <summary>
/// Holds reusable luminance and integral buffers as instance state, so one instance carries scratch
/// memory from one Process call to the next and reallocates only when the frame size changes.
/// </summary>
public sealed class ImageProcessingService
{
    /// <summary>
    /// Selects which Sobel gradient ApplySobel reports: the horizontal one, the vertical one, or
    /// the sum of both absolute values.
    /// </summary>
    private enum SobelDirection
    {
        Combined,
        X,
        Y
    }

    /// <summary>
    /// The adaptive threshold window extends 15 pixels each way, so an interior window is 31 x 31 =
    /// 961 pixels; a pixel turns white when its luminance is at least the window mean minus
    /// AdaptiveOffset.
    /// </summary>
    private const int AdaptiveRadius = 15;
    private const int AdaptiveOffset = 7;
    /// <summary>
    /// CLAHE splits the region into 64 x 64 tiles (4096 pixels at most) and caps each histogram bin
    /// at 96 counts before building the tile's mapping.
    /// </summary>
    private const int ClaheTileSize = 64;
    private const int ClaheClipLimit = 96;

    /// <summary>
    /// Per-pixel luma for the whole frame, indexed y * width + x; filled by EnsureLuminance and
    /// read by the adaptive, Sobel and gradient-threshold modes.
    /// </summary>
    private byte[]? _luminance;
    /// <summary>
    /// Summed-area table with one extra leading row and column of zeros, so its size is (width + 1)
    /// * (height + 1).
    /// </summary>
    private int[]? _integralLuminance;

    /// <summary>
    /// Both buffers must hold at least width * height * 4 bytes in B, G, R, A order. The region
    /// defaults to the full frame and is clamped to it; gammaLevel is applied after the mode
    /// transform, and execution only affects how many workers are used.
    /// </summary>
    public void Process(byte[] source, byte[] destination, int width, int height, ImageProcessingMode mode,
                        byte binaryThreshold, ImageProcessingRegion? requestedRegion = null,
                        double gammaLevel = 1, ImageProcessingExecution execution = ImageProcessingExecution.LivePreview)
    {
        // checked makes oversized dimensions throw OverflowException instead of wrapping into a
        // small byte count; a 640 x 480 frame needs 1,228,800 bytes.
        int requiredBytes = checked(width * height * 4);
        if (source.Length < requiredBytes || destination.Length < requiredBytes)
        {
            throw new ArgumentException("BGRA frame buffer is smaller than the declared image size.");
        }

        // Every Apply method iterates x from region.X to region.Right and y from region.Y to
        // region.Bottom with exclusive upper bounds, so Right and Bottom are one past the last
        // pixel.
        ImageProcessingRegion region = (requestedRegion ?? ImageProcessingRegion.Full(width, height))
            .Clamp(width, height);
        // Parallelism is judged on the region rather than the frame: a 500 x 500 region is 250,000
        // pixels, below the policy's 320,000 cut-off, so it runs on one worker even inside a large
        // frame.
        int maxParallelism = CpuWorkloadPolicy.GetImageProcessingParallelism(
            execution, region.Width, region.Height);

        // Every mode writes the complete frame: a partial crop is not the previewed picture.
        // Outside-ROI pixels retain the original BGRA colour while the selected region receives
        // the requested transform, avoiding overlap/black-bar artefacts.
        Buffer.BlockCopy(source, 0, destination, 0, requiredBytes);

        // Each case writes only inside the region; the channel index follows BGRA order, so blue
        // is 0, green 1 and red 2.
        switch (mode)
        {
            case ImageProcessingMode.Red:
                ApplySingleColourChannel(source, destination, width, region, channel: 2, maxParallelism);
                break;
            case ImageProcessingMode.Green:
                ApplySingleColourChannel(source, destination, width, region, channel: 1, maxParallelism);
                break;
            case ImageProcessingMode.Blue:
                ApplySingleColourChannel(source, destination, width, region, channel: 0, maxParallelism);
                break;
            case ImageProcessingMode.Hsv:
                ApplyHsv(source, destination, width, region, maxParallelism);
                break;
            case ImageProcessingMode.Lab:
                ApplyLab(source, destination, width, region, maxParallelism);
                break;
            case ImageProcessingMode.Gray:
                ApplyGray(source, destination, width, region, binaryThreshold, binary: false, maxParallelism);
                break;
            case ImageProcessingMode.Binary:
                ApplyGray(source, destination, width, region, binaryThreshold, binary: true, maxParallelism);
                break;
            case ImageProcessingMode.AdaptiveBinary:
                ApplyAdaptiveBinary(source, destination, width, height, region, maxParallelism);
                break;
            case ImageProcessingMode.Clahe:
                ApplyClahe(source, destination, width, region, maxParallelism);
                break;
            case ImageProcessingMode.Edge:
                ApplySobel(source, destination, width, height, region, SobelDirection.Combined, maxParallelism);
                break;
            case ImageProcessingMode.SobelX:
                ApplySobel(source, destination, width, height, region, SobelDirection.X, maxParallelism);
                break;
            case ImageProcessingMode.SobelY:
                ApplySobel(source, destination, width, height, region, SobelDirection.Y, maxParallelism);
                break;
            case ImageProcessingMode.Canny:
                ApplyCanny(source, destination, width, height, region, maxParallelism);
                break;
            case ImageProcessingMode.Sharp:
                ApplySharp(source, destination, width, height, region, maxParallelism);
                break;
            case ImageProcessingMode.Emboss:
                ApplyEmboss(source, destination, width, height, region, maxParallelism);
                break;
            case ImageProcessingMode.Invert:
                ApplyInvert(source, destination, width, region, maxParallelism);
                break;
            case ImageProcessingMode.Jet:
            case ImageProcessingMode.Hot:
            case ImageProcessingMode.Turbo:
                ApplyColourMap(source, destination, width, region, mode, maxParallelism);
                break;
            // Color leaves the copied pixels untouched, so only the gamma step below can change
            // the image.
            case ImageProcessingMode.Color:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
        }

        // Gamma within 0.001 of 1.0 is skipped, since the lookup table would be almost an identity
        // and the pass would cost a full extra traversal of the region.
        if (Math.Abs(gammaLevel - 1.0) >= 0.001)
        {
            ApplyGamma(destination, width, region, gammaLevel, maxParallelism);
        }
    }

    /// <summary>
    /// Keeps one BGRA channel and zeroes the other two; for channel 2 a pixel (B=10, G=20, R=200)
    /// becomes (0, 0, 200) with alpha forced to 255.
    /// </summary>
    private static void ApplySingleColourChannel(byte[] source, byte[] destination, int width, ImageProcessingRegion region, int channel, int maxDegreeOfParallelism)
    {
        ForEachRow(region.Y, region.Bottom, maxDegreeOfParallelism, y =>
        {
            int offset = ((y * width) + region.X) * 4;
            for (int x = region.X; x < region.Right; x++)
            {
                byte selected = source[offset + channel];
                destination[offset] = channel == 0 ? selected : (byte)0;
                destination[offset + 1] = channel == 1 ? selected : (byte)0;
                destination[offset + 2] = channel == 2 ? selected : (byte)0;
                destination[offset + 3] = 255;
                offset += 4;
            }
        });
    }


    /// <summary>
    /// Converts each region pixel to luma; in binary mode the comparison is inclusive, so with
    /// threshold 128 a luma of 128 becomes white and 127 becomes black.
    /// </summary>
    private static void ApplyGray(byte[] source, byte[] destination, int width, ImageProcessingRegion region, byte threshold, bool binary, int maxDegreeOfParallelism)
    {
        ForEachRow(region.Y, region.Bottom, maxDegreeOfParallelism, y =>
        {
            int offset = ((y * width) + region.X) * 4;
            for (int x = region.X; x < region.Right; x++)
            {
                byte gray = Luma(source[offset + 2], source[offset + 1], source[offset]);
                if (binary)
                {
                    gray = gray >= threshold ? (byte)255 : (byte)0;
                }
                SetGray(destination, offset, gray);
                offset += 4;
            }
        });
    }

    /// <summary>
    /// Local mean thresholding: a summed-area table turns every window sum into four lookups, so
    /// each pixel costs the same whatever the radius.
    /// </summary>
    private void ApplyAdaptiveBinary(byte[] source, byte[] destination, int width, int height, ImageProcessingRegion region, int maxDegreeOfParallelism)
    {
        // The luminance is rebuilt for the whole frame because the integral table below spans the
        // whole frame, even though windows are later clipped to the region.
        EnsureLuminance(source, width, height, maxDegreeOfParallelism);
        int integralStride = width + 1;
        int requiredIntegralCells = checked(integralStride * (height + 1));
        int[] integral;
        // The table is reused when the frame size matches; it is cleared first, although the loop
        // below overwrites every cell except row 0 and column 0, which must stay zero.
        if (_integralLuminance is null || _integralLuminance.Length != requiredIntegralCells)
        {
            integral = new int[requiredIntegralCells];
            _integralLuminance = integral;
        }
        else
        {
            integral = _integralLuminance;
            Array.Clear(integral);
        }
        // Built row by row on one thread, since each row depends on the one above: cell (x+1, y+1)
        // holds the sum of all luma at or above row y and at or left of column x.
        for (int y = 0; y < height; y++)
        {
            int rowSum = 0;
            int luminanceRow = y * width;
            int currentIntegralRow = (y + 1) * integralStride;
            int previousIntegralRow = y * integralStride;
            for (int x = 0; x < width; x++)
            {
                rowSum += _luminance![luminanceRow + x];
                // Example: luma rows [1, 2] and [3, 4] give table rows [0,1,3] and [0,4,10], where
                // 10 is the sum of all four pixels.
                integral[currentIntegralRow + x + 1] = integral[previousIntegralRow + x + 1] + rowSum;
            }
        }

        // Each output row only reads the finished table and writes its own pixels, so rows can run
        // in parallel.
        ForEachRow(region.Y, region.Bottom, maxDegreeOfParallelism, y =>
        {
            // The window is clipped to the region, not to the frame, so near region edges it
            // shrinks: at x = region.X it spans x to x + 15, 16 columns instead of 31.
            int top = Math.Max(region.Y, y - AdaptiveRadius), bottom = Math.Min(region.Bottom - 1, y + AdaptiveRadius);
            for (int x = region.X; x < region.Right; x++)
            {
                int left = Math.Max(region.X, x - AdaptiveRadius), right = Math.Min(region.Right - 1, x + AdaptiveRadius);
                int sum = IntegralArea(integral, integralStride, left, top, right, bottom);
                int area = (right - left + 1) * (bottom - top + 1);
                int mean = sum / Math.Max(1, area);
                // Example: a window mean of 120 gives a cut-off of 113, so a pixel of 114 becomes
                // white and 112 becomes black; the division truncates the mean.
                byte gray = _luminance![y * width + x] >= mean - AdaptiveOffset ? (byte)255 : (byte)0;
                SetGray(destination, (y * width + x) * 4, gray);
            }
        });
    }

    /// <summary>
    /// Returns the sum over the inclusive rectangle left..right by top..bottom using the
    /// inclusion-exclusion of four corners; the +1 shift on right and bottom matches the table's
    /// extra leading row and column.
    /// </summary>
    private static int IntegralArea(int[] integral, int stride, int left, int top, int right, int bottom)
    {
        int exclusiveLeft = left, exclusiveTop = top, exclusiveRight = right + 1, exclusiveBottom = bottom + 1;
        // Unchecked arithmetic lets any wrap-around in the corner values cancel in the difference,
        // as long as the window's own sum fits in an int.
        unchecked
        {
            return integral[exclusiveBottom * stride + exclusiveRight]
                 - integral[exclusiveTop * stride + exclusiveRight]
                 - integral[exclusiveBottom * stride + exclusiveLeft]
                 + integral[exclusiveTop * stride + exclusiveLeft];
        }
    }

    /// <summary>
    /// Contrast-limited equalisation per tile: each tile builds a luma histogram, clips it, spreads
    /// the clipped counts evenly, and maps luma through the resulting cumulative curve, writing
    /// grey output.
    /// </summary>
    private static void ApplyClahe(byte[] source, byte[] destination, int width, ImageProcessingRegion region, int maxDegreeOfParallelism)
    {
        const int tileSize = ClaheTileSize;
        // Ceiling division covers partial edge tiles: a 200 x 130 region gives 3 tile rows and 4
        // tile columns, and the last column tiles are only 8 pixels wide.
        int tileRows = (region.Height + tileSize - 1) / tileSize;
        int tileColumns = (region.Width + tileSize - 1) / tileSize;

        // Tiles cover disjoint rectangles of the destination, so they run in parallel without
        // locks; each tile's map applies only to its own pixels.
        Parallel.For(0, tileRows * tileColumns, CpuWorkloadPolicy.CreateParallelOptions(maxDegreeOfParallelism), tileIndex =>
        {
            // Freshly allocated for this independent tile. Never reuse stale counts.
            int[] histogram = new int[256];
            int tileRow = tileIndex / tileColumns;
            int tileColumn = tileIndex % tileColumns;

            int tileY0 = region.Y + tileRow * tileSize;
            int tileY1 = Math.Min(region.Bottom, tileY0 + tileSize);
            int tileX0 = region.X + tileColumn * tileSize;
            int tileX1 = Math.Min(region.Right, tileX0 + tileSize);

            for (int y = tileY0; y < tileY1; y++)
            {
                int offset = ((y * width) + tileX0) * 4;
                for (int x = tileX0; x < tileX1; x++)
                {
                    histogram[Luma(source[offset + 2], source[offset + 1], source[offset])]++;
                    offset += 4;
                }
            }

            // Counts above the limit are cut off and summed: a bin of 500 contributes 404 excess
            // and is set to 96.
            int excessPixels = 0;
            for (int intensity = 0; intensity < histogram.Length; intensity++)
            {
                if (histogram[intensity] <= ClaheClipLimit) continue;
                excessPixels += histogram[intensity] - ClaheClipLimit;
                histogram[intensity] = ClaheClipLimit;
            }

            // The excess is split over all 256 bins with the remainder going to the lowest bins,
            // so the total count is unchanged: 404 excess gives +2 to bins 0..147 and +1 to the
            // rest.
            int redistributionBase = excessPixels / histogram.Length;
            int redistributionRemainder = excessPixels % histogram.Length;
            for (int intensity = 0; intensity < histogram.Length; intensity++)
            {
                histogram[intensity] += redistributionBase + (intensity < redistributionRemainder ? 1 : 0);
            }

            var map = new byte[256];
            int cumulative = 0;
            // Because the clipped histogram still sums to the tile's pixel count, the cumulative
            // value reaches tilePixels at bin 255, so the map ends at 255.
            int tilePixels = Math.Max(1, (tileX1 - tileX0) * (tileY1 - tileY0));
            for (int intensity = 0; intensity < map.Length; intensity++)
            {
                cumulative += histogram[intensity];
                map[intensity] = (byte)Math.Clamp(
                    (int)Math.Round(cumulative * 255.0 / tilePixels), 0, 255);
            }

            for (int y = tileY0; y < tileY1; y++)
            {
                int offset = ((y * width) + tileX0) * 4;
                for (int x = tileX0; x < tileX1; x++)
                {
                    byte luma = Luma(source[offset + 2], source[offset + 1], source[offset]);
                    SetGray(destination, offset, map[luma]);
                    offset += 4;
                }
            }
        });
    }

    /// <summary>
    /// Computes the 3 x 3 Sobel gradients from the cached luminance; neighbours may lie outside the
    /// region, which is why luminance covers the whole frame.
    /// </summary>
    private void ApplySobel(byte[] source, byte[] destination, int width, int height, ImageProcessingRegion region, SobelDirection direction, int maxDegreeOfParallelism)
    {
        EnsureLuminance(source, width, height, maxDegreeOfParallelism);
        // Pre-filling with black gives the frame's outermost rows and columns, which have no full
        // 3 x 3 neighbourhood and are skipped below, a defined value.
        FillRegion(destination, width, region, 0, maxDegreeOfParallelism);
        // Row 0, column 0 and the last row and column of the frame are excluded so every f - width
        // - 1 and f + width + 1 lookup stays inside the buffer.
        int firstRow = Math.Max(1, region.Y), lastRow = Math.Min(height - 1, region.Bottom);
        int firstColumn = Math.Max(1, region.X), lastColumn = Math.Min(width - 1, region.Right);
        ForEachRow(firstRow, lastRow, maxDegreeOfParallelism, y =>
        {
            int rowOffset = y * width;
            for (int x = firstColumn; x < lastColumn; x++)
            {
                int f = rowOffset + x;
                int gradientX = -_luminance![f - width - 1] + _luminance[f - width + 1] +
                                -2 * _luminance[f - 1] + 2 * _luminance[f + 1] +
                                -_luminance[f + width - 1] + _luminance[f + width + 1];
                int gradientY = -_luminance[f - width - 1] - 2 * _luminance[f - width] - _luminance[f - width + 1] +
                                 _luminance[f + width - 1] + 2 * _luminance[f + width] + _luminance[f + width + 1];
                // Each gradient can reach 4 * 255 = 1020, so halving gives up to 510 and the clamp
                // saturates strong edges at 255; a flat area gives 0.
                int magnitude = direction == SobelDirection.X ? Math.Abs(gradientX) / 2 :
                                direction == SobelDirection.Y ? Math.Abs(gradientY) / 2 :
                                (Math.Abs(gradientX) + Math.Abs(gradientY)) / 2;
                SetGray(destination, f * 4, (byte)Math.Clamp(magnitude, 0, 255));
            }
        });
    }

    /// <summary>
    /// Same gradient sum as the combined Sobel mode, quantised into three grey levels instead of a
    /// continuous magnitude.
    /// </summary>
    private void ApplyCanny(byte[] source, byte[] destination, int width, int height, ImageProcessingRegion region, int maxDegreeOfParallelism)
    {
        EnsureLuminance(source, width, height, maxDegreeOfParallelism);
        FillRegion(destination, width, region, 0, maxDegreeOfParallelism);
        int firstRow = Math.Max(1, region.Y), lastRow = Math.Min(height - 1, region.Bottom);
        int firstColumn = Math.Max(1, region.X), lastColumn = Math.Min(width - 1, region.Right);
        ForEachRow(firstRow, lastRow, maxDegreeOfParallelism, y =>
        {
            int rowOffset = y * width;
            for (int x = firstColumn; x < lastColumn; x++)
            {
                int f = rowOffset + x;
                int gradientX = -_luminance![f - width - 1] + _luminance[f - width + 1] +
                                -2 * _luminance[f - 1] + 2 * _luminance[f + 1] +
                                -_luminance[f + width - 1] + _luminance[f + width + 1];
                int gradientY = -_luminance[f - width - 1] - 2 * _luminance[f - width] - _luminance[f - width + 1] +
                                 _luminance[f + width - 1] + 2 * _luminance[f + width] + _luminance[f + width + 1];
                int magnitude = (Math.Abs(gradientX) + Math.Abs(gradientY)) / 2;
                // Magnitudes of 150 or more become 255, 50 to 149 become 128, and anything lower
                // becomes 0; for example 90 gives 128.
                byte gray = magnitude >= 150 ? (byte)255 : magnitude >= 50 ? (byte)128 : (byte)0;
                SetGray(destination, f * 4, gray);
            }
        });
    }

    /// <summary>
    /// Sharpens each colour channel with a 5-point kernel: five times the centre minus its four
    /// direct neighbours, all read from the source so already-sharpened pixels never feed back.
    /// </summary>
    private static void ApplySharp(byte[] source, byte[] destination, int width, int height, ImageProcessingRegion region, int maxDegreeOfParallelism)
    {
        int firstRow = Math.Max(1, region.Y), lastRow = Math.Min(height - 1, region.Bottom);
        int firstColumn = Math.Max(1, region.X), lastColumn = Math.Min(width - 1, region.Right);
        ForEachRow(firstRow, lastRow, maxDegreeOfParallelism, y =>
        {
            for (int x = firstColumn; x < lastColumn; x++)
            {
                int p = ((y * width) + x) * 4;
                int left = p - 4, right = p + 4, up = p - width * 4, down = p + width * 4;
                for (int channel = 0; channel < 3; channel++)
                {
                    // On a flat patch of value v the result is 5v - 4v = v, so only differences
                    // from the neighbours are amplified; region pixels on the frame border keep
                    // the copied source colour.
                    int value = 5 * source[p + channel] - source[left + channel] - source[right + channel] -
                                 source[up + channel] - source[down + channel];
                    destination[p + channel] = (byte)Math.Clamp(value, 0, 255);
                }
                destination[p + 3] = 255;
            }
        });
    }

    // Luminance relief using a compact edge-difference kernel and a neutral 128 bias.
    private static void ApplyEmboss(byte[] source, byte[] destination, int width, int height, ImageProcessingRegion region, int maxDegreeOfParallelism)
    {
        // The neutral 128 fill is what frame-border pixels keep, since the kernel below skips
        // them.
        FillRegion(destination, width, region, 128, maxDegreeOfParallelism);
        int firstRow = Math.Max(1, region.Y), lastRow = Math.Min(height - 1, region.Bottom);
        int firstColumn = Math.Max(1, region.X), lastColumn = Math.Min(width - 1, region.Right);
        ForEachRow(firstRow, lastRow, maxDegreeOfParallelism, y =>
        {
            for (int x = firstColumn; x < lastColumn; x++)
            {
                int destinationIndex = y * width + x;
                // The weights sum to zero, so a uniform area yields exactly 128; luma is
                // recomputed from the source here rather than taken from the cached buffer.
                int value = -2 * LumaAt(source, width, x - 1, y - 1) - LumaAt(source, width, x, y - 1) - LumaAt(source, width, x - 1, y) +
                            LumaAt(source, width, x + 1, y) + LumaAt(source, width, x, y + 1) + 2 * LumaAt(source, width, x + 1, y + 1) + 128;
                SetGray(destination, destinationIndex * 4, (byte)Math.Clamp(value, 0, 255));
            }
        });
    }

    /// <summary>
    /// Replaces each colour byte v with 255 - v and forces alpha to 255; for example (10, 200, 255)
    /// becomes (245, 55, 0).
    /// </summary>
    private static void ApplyInvert(byte[] source, byte[] destination, int width, ImageProcessingRegion region, int maxDegreeOfParallelism)
    {
        ForEachRow(region.Y, region.Bottom, maxDegreeOfParallelism, y =>
        {
            int offset = ((y * width) + region.X) * 4;
            for (int x = region.X; x < region.Right; ++x)
            {
                destination[offset] = (byte)(255 - source[offset]);
                destination[offset + 1] = (byte)(255 - source[offset + 1]);
                destination[offset + 2] = (byte)(255 - source[offset + 2]);
                destination[offset + 3] = 255;
                offset += 4;
            }
        });
    }

    /// <summary>
    /// Encodes HSV into the BGRA bytes: value goes to blue, saturation to green, and hue scaled
    /// from 0..360 to 0..255 goes to red.
    /// </summary>
    private static void ApplyHsv(byte[] source, byte[] destination, int width, ImageProcessingRegion region, int maxDegreeOfParallelism)
    {
        ForEachRow(region.Y, region.Bottom, maxDegreeOfParallelism, y =>
        {
            int offset = ((y * width) + region.X) * 4;
            for (int x = region.X; x < region.Right; ++x)
            {
                double blue = source[offset] / 255.0, green = source[offset + 1] / 255.0, red = source[offset + 2] / 255.0;
                double max = Math.Max(red, Math.Max(green, blue)), min = Math.Min(red, Math.Min(green, blue));
                double delta = max - min;
                double hue = 0;
                if (delta > 0)
                {
                    // C# % keeps the sign of the dividend, so a negative hue from the red branch
                    // is wrapped by adding 360; pure green gives 120 degrees, stored as 85.
                    if (max == red) hue = 60 * (((green - blue) / delta) % 6);
                    else if (max == green) hue = 60 * (((blue - red) / delta) + 2);
                    else hue = 60 * (((red - green) / delta) + 4);
                    if (hue < 0) hue += 360;
                }
                // Pure red (B=0, G=0, R=255) has max 1 and delta 1, so it is stored as blue 255,
                // green 255 and red 0.
                destination[offset] = (byte)Math.Clamp((int)Math.Round(max * 255), 0, 255);
                destination[offset + 1] = (byte)Math.Clamp((int)Math.Round((max == 0 ? 0 : delta / max) * 255), 0, 255);
                destination[offset + 2] = (byte)Math.Clamp((int)Math.Round((hue / 360.0) * 255), 0, 255);
                destination[offset + 3] = 255;
                offset += 4;
            }
        });
    }

    /// <summary>
    /// Converts sRGB to CIE Lab and stores L in red, a in green and b in blue, each rescaled to a
    /// byte.
    /// </summary>
    private static void ApplyLab(byte[] source, byte[] destination, int width, ImageProcessingRegion region, int maxDegreeOfParallelism)
    {
        ForEachRow(region.Y, region.Bottom, maxDegreeOfParallelism, yIndex =>
        {
            int offset = ((yIndex * width) + region.X) * 4;
            for (int x = region.X; x < region.Right; ++x)
            {
                // Each channel is first linearised with the sRGB transfer curve in Linear.
                double red = Linear(source[offset + 2] / 255.0), green = Linear(source[offset + 1] / 255.0), blue = Linear(source[offset] / 255.0);
                // X and Z are divided by the white point terms 0.95047 and 1.08883, so white gives
                // roughly 1 on all three axes.
                double x2 = (red * 0.4124 + green * 0.3576 + blue * 0.1805) / 0.95047;
                double y2 = red * 0.2126 + green * 0.7152 + blue * 0.0722;
                double z2 = (red * 0.0193 + green * 0.1192 + blue * 0.9505) / 1.08883;
                // White gives fy = 1, so lightness is (116 - 16) / 100 = 1 and is stored as 255;
                // neutral greys give a and b near 128.
                double fx = LabPivot(x2), fy = LabPivot(y2), fz = LabPivot(z2);
                byte lightness = UnitByte((116 * fy - 16) / 100.0);
                byte a = UnitByte((500 * (fx - fy) + 128) / 255.0);
                byte b = UnitByte((200 * (fy - fz) + 128) / 255.0);
                // Written in BGRA order, so b lands in blue, a in green and lightness in red.
                destination[offset] = b;
                destination[offset + 1] = a;
                destination[offset + 2] = lightness;
                destination[offset + 3] = 255;
                offset += 4;
            }
        });
    }

    /// <summary>
    /// Maps each pixel's luma through the Jet, Hot or Turbo palette; any mode other than Hot or
    /// Turbo falls back to Jet.
    /// </summary>
    private static void ApplyColourMap(byte[] source, byte[] destination, int width, ImageProcessingRegion region, ImageProcessingMode mode, int maxDegreeOfParallelism)
    {
        ForEachRow(region.Y, region.Bottom, maxDegreeOfParallelism, y =>
        {
            int offset = ((y * width) + region.X) * 4;
            for (int x = region.X; x < region.Right; ++x)
            {
                // The palette is indexed only by luma, so the source colour is lost and equal-luma
                // pixels get the same output colour.
                byte gray = Luma(source[offset + 2], source[offset + 1], source[offset]);
                (byte red, byte green, byte blue) = mode switch
                {
                    ImageProcessingMode.Hot => Hot(gray),
                    ImageProcessingMode.Turbo => Turbo(gray),
                    _ => Jet(gray)
                };
                destination[offset] = blue;
                destination[offset + 1] = green;
                destination[offset + 2] = red;
                destination[offset + 3] = 255;
                offset += 4;
            }
        });
    }

    /// <summary>
    /// Runs on the destination after the mode transform, so it adjusts the processed region, not
    /// the original, and leaves alpha untouched.
    /// </summary>
    private static void ApplyGamma(byte[] destination, int width, ImageProcessingRegion region, double gammaLevel, int maxDegreeOfParallelism)
    {
        // Gamma is limited to 0.35..3.0 and the table applies value^(1/gamma), so gamma above 1
        // brightens mid-tones.
        double gamma = Math.Clamp(gammaLevel, 0.35, 3.0);
        double inverse = 1.0 / gamma;
        byte[] lut = new byte[256];
        for (int value = 0; value < lut.Length; ++value)
        {
            // Example with gamma 2: input 64 gives (64/255)^0.5 * 255, about 128; inputs 0 and 255
            // always stay 0 and 255.
            lut[value] = (byte)Math.Clamp((int)Math.Round(Math.Pow(value / 255.0, inverse) * 255), 0, 255);
        }

        ForEachRow(region.Y, region.Bottom, maxDegreeOfParallelism, y =>
        {
            int offset = ((y * width) + region.X) * 4;
            for (int x = region.X; x < region.Right; ++x)
            {
                destination[offset] = lut[destination[offset]];
                destination[offset + 1] = lut[destination[offset + 1]];
                destination[offset + 2] = lut[destination[offset + 2]];
                offset += 4;
            }
        });
    }

    /// <summary>
    /// Recomputes luma for every pixel of the frame on each call; the buffer is replaced only when
    /// the pixel count changes.
    /// </summary>
    private void EnsureLuminance(byte[] source, int width, int height, int maxDegreeOfParallelism)
    {
        int requiredPixels = checked(width * height);
        if (_luminance is null || _luminance.Length != requiredPixels)
        {
            _luminance = new byte[requiredPixels];
        }

        // Rows write disjoint slices of the shared buffer, so the parallel fill needs no locking.
        ForEachRow(0, height, maxDegreeOfParallelism, y =>
        {
            int luminanceOffset = y * width;
            int sourceOffset = luminanceOffset * 4;
            int rowEnd = luminanceOffset + width;
            while (luminanceOffset < rowEnd)
            {
                _luminance[luminanceOffset] = Luma(source[sourceOffset + 2], source[sourceOffset + 1], source[sourceOffset]);
                ++luminanceOffset;
                sourceOffset += 4;
            }
        });
    }

    private static void FillRegion(byte[] destination, int width, ImageProcessingRegion region, byte value, int maxDegreeOfParallelism)
    {
        ForEachRow(region.Y, region.Bottom, maxDegreeOfParallelism, y =>
        {
            int offset = ((y * width) + region.X) * 4;
            for (int x = region.X; x < region.Right; ++x)
            {
                SetGray(destination, offset, value);
                offset += 4;
            }
        });
    }

    /// <summary>
    /// Parallelise only large independent row ranges. Tiny thumbnails keep the scalar path and avoid
    /// scheduling overhead where that overhead would exceed the image-processing work.
    /// </summary>
    private static void ForEachRow(int firstRow, int exclusiveLastRow, int maxDegreeOfParallelism, Action<int> action)
    {
        // An empty or inverted range does nothing, which covers a zero-height region.
        if (exclusiveLastRow <= firstRow) return;
        const int minimumParallelRows = 96;
        // Fewer than 96 rows, or a cap of one worker, runs inline on the calling thread; every
        // caller writes disjoint rows, so either path gives the same result.
        if (maxDegreeOfParallelism <= 1 || exclusiveLastRow - firstRow < minimumParallelRows)
        {
            for (int row = firstRow; row < exclusiveLastRow; row++) action(row);
            return;
        }

        // CreateParallelOptions clamps the cap to 1..logical CPU count before it reaches
        // Parallel.For.
        Parallel.For(firstRow, exclusiveLastRow, CpuWorkloadPolicy.CreateParallelOptions(maxDegreeOfParallelism), action);
    }

    /// <summary>
    /// Reads luma straight from the BGRA source at (x, y); the caller must keep x and y inside the
    /// frame.
    /// </summary>
    private static byte LumaAt(byte[] source, int width, int x, int y)
    {
        int offset = ((y * width) + x) * 4;
        return Luma(source[offset + 2], source[offset + 1], source[offset]);
    }

    /// <summary>
    /// Writes an opaque grey pixel: the same value in blue, green and red, alpha 255.
    /// </summary>
    private static void SetGray(byte[] destination, int offset, byte value)
    {
        destination[offset] = value;
        destination[offset + 1] = value;
        destination[offset + 2] = value;
        destination[offset + 3] = 255;
    }


    /// <summary>
    /// Three shifted triangle ramps: gray 0 gives (0, 0, 128), gray 128 is near (128, 255, 128),
    /// and gray 255 gives (128, 0, 0).
    /// </summary>
    private static (byte Red, byte Green, byte Blue) Jet(byte value)
    {
        double v = value / 255.0;
        return (Scale(1.5 - Math.Abs(4 * v - 3)), Scale(1.5 - Math.Abs(4 * v - 2)), Scale(1.5 - Math.Abs(4 * v - 1)));
    }

    /// <summary>
    /// Red ramps over the first third of the range, green over the second and blue over the last;
    /// gray 85 gives full red with no green or blue.
    /// </summary>
    private static (byte Red, byte Green, byte Blue) Hot(byte value)
    {
        double v = value / 255.0;
        return (Scale(3 * v), Scale(3 * v - 1), Scale(3 * v - 2));
    }

    private static (byte Red, byte Green, byte Blue) Turbo(byte value)
    {
        // Polynomial fit to the Turbo colourmap.
        double v = value / 255.0;
        double r = 0.13572138 + v * (4.61539260 + v * (-42.66032258 + v * (132.13108234 + v * (-152.94239396 + v * 59.28637943))));
        double g = 0.09140261 + v * (2.19418839 + v * (4.84296658 + v * (-14.18503333 + v * (4.27729857 + v * 2.82956604))));
        double b = 0.10667330 + v * (12.64194608 + v * (-60.58204836 + v * (110.36276771 + v * (-89.90310912 + v * 27.34824973))));
        // The polynomials can stray slightly outside 0..1 at the ends, and Scale clamps them to
        // the byte range.
        return (Scale(r), Scale(g), Scale(b));
    }

    /// <summary>
    /// Standard sRGB decoding: a linear segment below 0.04045, a 2.4 power curve above.
    /// </summary>
    private static double Linear(double value) => value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);

    /// <summary>
    /// CIE Lab companding: cube root above 0.008856, a linear segment below so very dark values
    /// stay finite and continuous.
    /// </summary>
    private static double LabPivot(double value) => value > 0.008856 ? Math.Pow(value, 1.0 / 3.0) : 7.787 * value + 16.0 / 116.0;

    /// <summary>
    /// Maps 0..1 to 0..255 with rounding and clamping, so 0.5 becomes 128 and negative or
    /// over-range inputs saturate.
    /// </summary>
    private static byte UnitByte(double value) => (byte)Math.Clamp((int)Math.Round(value * 255), 0, 255);


    private static byte Scale(double value) => UnitByte(value);

    /// <summary>
    /// Integer luma weights 77, 150 and 29 sum to 256, so the shift by 8 is a weighted average that
    /// never exceeds 255; a grey pixel of 200 in every channel returns 200.
    /// </summary>
    private static byte Luma(byte red, byte green, byte blue)
    {
        int value = (77 * red + 150 * green + 29 * blue) >> 8;
        return (byte)value;
    }
}
