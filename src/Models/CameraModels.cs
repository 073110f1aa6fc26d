/*
 * Enumerations describing cameras: the capture backend, with fixed integer values, and
 * image-quality controls named by identity and by value kind.
 */
namespace PelveNex.Models;

public enum CameraBackend
{
    /// <summary>
    /// Explicit values keep each backend's number fixed even if members are reordered or added.
    /// </summary>
    UsbUvc = 0,
    RaspberryPi = 1,
}

public enum CameraIqControlKind
{
    Number,
    Boolean,
    Menu,
}

public enum CameraIqControlId
{
    Brightness,
    Contrast,
    Sharpness,
    Saturation,
    Hue,
    Gamma,
    Exposure,
    Gain,
    WhiteBalance,
    AutoExposure,
    AutoWhiteBalance,
    BacklightCompensation,
    PowerLineFrequency,
}
