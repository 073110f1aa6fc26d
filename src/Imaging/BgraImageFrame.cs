namespace PelveNex.Imaging;

/// <summary>
/// A tightly packed BGRA frame, width * height * 4 bytes, that the AUTO CAL engine scans.
/// </summary>
public sealed record BgraImageFrame(byte[] Pixels, int Width, int Height);
