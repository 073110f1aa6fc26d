namespace PelveNex.Models;

/// <summary>
/// One selectable camera entry for the camera-source picker. The factory methods derive the
/// backend from the typed device payload.
/// </summary>
public sealed record CameraSourceOption(
    CameraBackend Backend,
    string DisplayName,
    UvcCameraDevice? UvcDevice = null,
    RpiCameraDevice? RpiDevice = null)
{
    /// <summary>
    /// Sets only the UVC payload, so RpiDevice stays null and Backend always matches the device
    /// kind the picker reads.
    /// </summary>
    public static CameraSourceOption FromUvc(UvcCameraDevice device) => new(
        CameraBackend.UsbUvc, $"USB UVC — {device}", UvcDevice: device);

    /// <summary>
    /// Mirror of FromUvc: only RpiDevice is set, and the label prefix tells CSI modules apart from
    /// USB cameras.
    /// </summary>
    public static CameraSourceOption FromRpi(RpiCameraDevice device) => new(
        CameraBackend.RaspberryPi, $"MIPI CSI — {device}", RpiDevice: device);

    /// <summary>
    /// Pickers that render items through ToString show the label, not the record's generated member
    /// dump.
    /// </summary>
    public override string ToString() => DisplayName;
}

/// <summary>
/// One selectable capture-resolution mode. Carries the typed mode matching the source.
/// </summary>
public sealed record CameraResolutionOption(
    CameraBackend Backend,
    string DisplayName,
    UvcCameraMode? UvcMode = null,
    RpiCameraMode? RpiMode = null)
{
    /// <summary>
    /// Reuses the mode's own DisplayName, so the listed text is whatever the mode type formats.
    /// </summary>
    public static CameraResolutionOption FromUvc(UvcCameraMode mode) => new(
        CameraBackend.UsbUvc, mode.DisplayName, UvcMode: mode);

    public static CameraResolutionOption FromRpi(RpiCameraMode mode) => new(
        CameraBackend.RaspberryPi, mode.DisplayName, RpiMode: mode);

    /// <summary>The size and frame rate of whichever mode is set; 0 when neither is.</summary>
    public int Width => UvcMode?.Width ?? RpiMode?.Width ?? 0;
    public int Height => UvcMode?.Height ?? RpiMode?.Height ?? 0;
    public double DisplayFps => UvcMode?.FrameRate ?? RpiMode?.FrameRate ?? 0;

    public override string ToString() => DisplayName;
}
