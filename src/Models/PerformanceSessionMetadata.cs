using System.Runtime.InteropServices;

namespace PelveNex.Models;

/// <summary>
/// Implementation-independent camera port captured when a performance session begins.
/// </summary>
public sealed record CameraPipelineDescriptor
{
    public CameraBackend Backend { get; init; } = CameraBackend.UsbUvc;

    /// <summary>Input contract, for example MJPEG.</summary>
    public string Interface { get; init; } = string.Empty;

    public string DeviceName { get; init; } = string.Empty;
    public string DevicePath { get; init; } = string.Empty;
    public string PixelFormat { get; init; } = string.Empty;

    public int CaptureWidth { get; init; }
    public int CaptureHeight { get; init; }

    public int PreviewWidth { get; init; }
    public int PreviewHeight { get; init; }

    /// <summary>Device-negotiated mode, retained separately from pipeline policy.</summary>
    public double RequestedFps { get; init; }

    /// <summary>Requested pipeline budget; device/backend may deliver fewer frames.</summary>
    public double PipelineRequestedFps { get; init; }

    /// <summary>
    /// Both dimensions must be positive; a zero or negative width or height, including the unset
    /// default, shows "N/A" instead of "0x0".
    /// </summary>
    public string CaptureResolution =>
        CaptureWidth > 0 && CaptureHeight > 0 ? $"{CaptureWidth}x{CaptureHeight}" : "N/A";

    public string PreviewResolution =>
        PreviewWidth > 0 && PreviewHeight > 0 ? $"{PreviewWidth}x{PreviewHeight}" : "N/A";
}

/// <summary>
/// Session-wide provenance shared by performance exports and the debug ZIP. Values are
/// copied by services; later UI changes must not rewrite data inside the archive.
/// </summary>
public sealed record PerformanceSessionMetadata
{
    /// <summary>
    /// Defaults are evaluated per instance, so each new record gets a fresh 32-hex-digit id and
    /// start time unless an init overrides them.
    /// </summary>
    public string SessionId { get; init; } = Guid.NewGuid().ToString("N");
    public string SessionName { get; init; } = "Live Performance";
    public DateTimeOffset StartedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public string ApplicationVersion { get; init; } = string.Empty;
    /// <summary>
    /// OS and architecture are read from the running process when the record is created, not from
    /// the capture device.
    /// </summary>
    public string OperatingSystem { get; init; } = RuntimeInformation.OSDescription;
    public string Platform { get; init; } = RuntimeInformation.OSArchitecture.ToString();
    public string Processor { get; init; } = string.Empty;
    public long? InstalledRamBytes { get; init; }

    public CameraPipelineDescriptor Camera { get; init; } = new();

    /// <summary>Minimal non-secret operator/session labels; no discovery or profile data.</summary>
    public IReadOnlyDictionary<string, string> Tags { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
}
