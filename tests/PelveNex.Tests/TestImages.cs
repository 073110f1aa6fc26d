using SkiaSharp;

namespace PelveNex.Tests;

/// <summary>Images that the tests make for themselves.</summary>
internal static class TestImages
{
    public static byte[] SolidPng(int width, int height, SKColor? color = null)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(color ?? SKColors.SteelBlue);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
