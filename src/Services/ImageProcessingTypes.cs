/*
 * Enumerations configuring image processing: the display transform, combinable view analyses,
 * denoise and stabilization strengths, and the context the processing runs in.
 */
using PelveNex.Models;

namespace PelveNex.Services;

public enum ImageProcessingMode
{
    Color,
    Red,
    Green,
    Blue,
    Hsv,
    Lab,
    Gray,
    Binary,
    AdaptiveBinary,
    Clahe,
    Edge,
    SobelX,
    SobelY,
    Canny,
    Sharp,
    Emboss,
    Invert,
    Jet,
    Hot,
    Turbo,
}

/// <summary>
/// Each value is a distinct power of two, so kinds combine and test bitwise; None is the empty set.
/// </summary>
[Flags]
public enum ViewAnalysisKind
{
    None = 0,
    Histogram = 1,
    Focus = 2,
    Color = 4,
    Field = 8,
}

public enum DenoiseStrength
{
    Light,
    Standard,
    Strong,
}

public enum StabilizationPreset
{
    Soft,
    Standard,
    Strong,
}

public enum ImageProcessingExecution
{
    LivePreview,
    StaticImage,
    MediaPlayback,
}
