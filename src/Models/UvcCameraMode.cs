/*
 * Describes one capture mode and derives both its list label and the matching ffmpeg input pixel
 * format name.
 */
namespace PelveNex.Models;

/// <summary>A native UVC video mode: pixel format, resolution and frame rate.</summary>
public sealed record UvcCameraMode(
    string PixelFormat,
    int Width,
    int Height,
    double FrameRate)
{
    public string DisplayName => $"{Width}x{Height}  {FrameRate:0.###} fps  {PixelFormat}";

    public override string ToString() => DisplayName;

    /// <summary>
    /// Codes are compared case-insensitively; unlisted codes pass through lowercased, so "H264"
    /// yields "h264".
    /// </summary>
    public string FfmpegInputFormat => PixelFormat.ToUpperInvariant() switch
    {
        "MJPG" or "JPEG" => "mjpeg",
        "YUYV" or "YUY2" => "yuyv422",
        "NV12" => "nv12",
        _ => PixelFormat.ToLowerInvariant(),
    };
}
