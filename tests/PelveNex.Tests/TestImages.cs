/*
 * Produces test inputs without image files on disk. SkiaSharp encodes a solid colour or given BGRA
 * pixels as PNG, and Ffmpeg runs the ffmpeg command to convert files, turning a non-zero exit into
 * an exception that carries its error output.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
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

    public static byte[] PngFromBgra(byte[] bgra, int width, int height)
    {
        // Unpremul means the given colour bytes are encoded as they are, not treated as already
        // multiplied by alpha.
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        // Copies straight into the bitmap's memory, so bgra is expected to be width * height * 4
        // bytes in rows of width * 4.
        Marshal.Copy(bgra, 0, bitmap.GetPixels(), bgra.Length);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>Runs ffmpeg from PATH (overwriting, quiet) and throws with its message on failure.</summary>
    public static void Ffmpeg(params string[] arguments)
    {
        var start = new ProcessStartInfo("ffmpeg") { UseShellExecute = false, RedirectStandardError = true };
        foreach (var argument in new[] { "-y", "-loglevel", "error" }.Concat(arguments))
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Standard error is read to the end before waiting, so a full pipe cannot stall ffmpeg.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException("ffmpeg failed: " + error);
    }
}
