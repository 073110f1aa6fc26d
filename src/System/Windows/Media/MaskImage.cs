/*
 * Keeps a BGRA32-only bitmap model. PixelFormat names a format, BitmapSource checks and holds a
 * packed BGRA buffer and copies its rows out at a caller-chosen stride, and FormatConvertedBitmap
 * builds a new bitmap from a copy of another bitmap's pixels. Only Bgra32 is accepted as a target
 * format.
 */
namespace System.Windows.Media
{
    public readonly record struct PixelFormat(string Name) : IEquatable<PixelFormat>
    {
        public string Name { get; init; } = Name;
    }

    public static class PixelFormats
    {
        public static PixelFormat Bgra32 { get; } = new("Bgra32");
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapSource
    {
        /// <summary>
        /// Held as passed in, not copied. Rows are packed at width*4 bytes with no padding.
        /// </summary>
        readonly byte[] _pixels;

        public BitmapSource(byte[] pixels, int pixelWidth, int pixelHeight)
        {
            ArgumentNullException.ThrowIfNull(pixels);
            if (pixelWidth <= 0 || pixelHeight <= 0) throw new ArgumentOutOfRangeException(nameof(pixelWidth), "AUTO image dimensions must be positive.");
            // Checked arithmetic throws OverflowException when the byte count exceeds int. A
            // longer buffer is accepted and its extra bytes are ignored.
            int requiredBytes = checked(pixelWidth * pixelHeight * 4);
            if (pixels.Length < requiredBytes) throw new ArgumentException("AUTO BGRA buffer is smaller than its dimensions.", nameof(pixels));
            _pixels = pixels;
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
        }

        public int PixelWidth { get; }
        public int PixelHeight { get; }
        public PixelFormat Format => PixelFormats.Bgra32;

        public void CopyPixels(byte[] destination, int stride, int offset)
        {
            ArgumentNullException.ThrowIfNull(destination);
            int rowBytes = checked(PixelWidth * 4);
            if (stride < rowBytes) throw new ArgumentOutOfRangeException(nameof(stride), "Destination stride is smaller than one BGRA row.");
            // Example: width 10, height 3, stride 48, offset 4 gives rowBytes 40 and needs a
            // length of at least 4+48*3=148.
            int requiredLength = checked(offset + stride * PixelHeight);
            if (offset < 0 || destination.Length < requiredLength) throw new ArgumentException("Destination buffer is too small for the AUTO image.", nameof(destination));

            // Copies row by row because the source rows are packed while destination rows may be
            // padded out to the stride.
            for (int y = 0; y < PixelHeight; y++) Buffer.BlockCopy(_pixels, y * rowBytes, destination, offset + y * stride, rowBytes);
        }

        internal byte[] ClonePixels()
        {
            int length = checked(PixelWidth * PixelHeight * 4);
            byte[] clone = new byte[length];
            Buffer.BlockCopy(_pixels, 0, clone, 0, length);
            return clone;
        }
    }

    public sealed class FormatConvertedBitmap : BitmapSource
    {
        /// <summary>
        /// Static helpers do the null checks because the base constructor runs before this body.
        /// </summary>
        public FormatConvertedBitmap(BitmapSource source, PixelFormat destinationFormat, object? destinationPalette, double alphaThreshold)
            : base(CloneSourcePixels(source), GetSourceWidth(source), GetSourceHeight(source))
        {
            // Checked only after the source pixels have already been cloned.
            if (destinationFormat != PixelFormats.Bgra32) throw new NotSupportedException("The Linux AUTO compatibility layer supports BGRA32 only.");
        }

        static byte[] CloneSourcePixels(BitmapSource source)
            => (source?.ClonePixels()) ?? throw new ArgumentNullException(nameof(source));

        static int GetSourceWidth(BitmapSource source)
            => (source ?? throw new ArgumentNullException(nameof(source))).PixelWidth;

        static int GetSourceHeight(BitmapSource source)
            => (source ?? throw new ArgumentNullException(nameof(source))).PixelHeight;
    }
}
