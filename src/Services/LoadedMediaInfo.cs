/*
 * Holds a loaded media's source and preview sizes, frame rate, codec and duration, plus raw frame
 * pixels.
 */
namespace PelveNex.Services;

public sealed record LoadedMediaInfo(
    int SourceWidth,
    int SourceHeight,
    int PreviewWidth,
    int PreviewHeight,
    double FrameRate,
    string CodecName,
    TimeSpan Duration)
{
    public int Width => SourceWidth;
    public int Height => SourceHeight;
}

public sealed record LoadedMediaFrame(byte[] Pixels, int Width, int Height);
