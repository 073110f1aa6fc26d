namespace PelveNex.Models;

/// <summary>A native UVC device and its available video modes.</summary>
public sealed record UvcCameraDevice(
    string DevicePath,
    string DisplayName,
    IReadOnlyList<UvcCameraMode> Modes)
{
    /// <summary>
    /// Includes the path so two devices with the same name stay distinguishable in lists.
    /// </summary>
    public override string ToString() => $"{DisplayName} ({DevicePath})";
}
