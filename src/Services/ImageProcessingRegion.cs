/*
 * Describes a rectangle of pixels in an image and can pull it inside given image bounds.
 */
namespace PelveNex.Services;

public readonly record struct ImageProcessingRegion(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// Throws OverflowException instead of wrapping when the sum leaves int range.
    /// </summary>
    public int Right => checked(X + Width);

    public int Bottom => checked(Y + Height);

    public static ImageProcessingRegion Full(int width, int height)
        => new(0, 0, width, height);

    public ImageProcessingRegion Clamp(int imageWidth, int imageHeight)
    {
        var safeX = Math.Clamp(X, 0, Math.Max(0, imageWidth - 1));
        var safeY = Math.Clamp(Y, 0, Math.Max(0, imageHeight - 1));
        // Size never drops below 1, even for a zero-size image: a 100x50 image with X=120,
        // Width=30 gives X=99, Width=1.
        var safeWidth = Math.Clamp(Width, 1, Math.Max(1, imageWidth - safeX));
        var safeHeight = Math.Clamp(Height, 1, Math.Max(1, imageHeight - safeY));
        return new ImageProcessingRegion(safeX, safeY, safeWidth, safeHeight);
    }
}
