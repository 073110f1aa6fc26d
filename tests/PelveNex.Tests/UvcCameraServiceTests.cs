/*
 * Tests UvcCameraService against stub programs found through a PATH entry that the constructor
 * puts in front and Dispose restores. The tests cover listing one camera and its modes, streaming,
 * IQ controls, still capture and the failure event. xUnit makes a new instance for each test, so
 * the scene program runs and PATH is set again before every test, and the service is stopped
 * before PATH goes back. StartAsync turns the frame callback into a task, so a test can await the
 * first frame's byte count and size with a timeout.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Tests;

// Tests that put a device stand-in on PATH share this collection so they never run at once.
[Collection("Device stand-ins")]
public sealed class UvcCameraServiceTests : IDisposable
{
    /// <summary>
    /// CallerFilePath resolves this at build time from this source file's folder, not the test
    /// binary's, so the stubs folder two levels above the test project is found whatever the output
    /// directory is.
    /// </summary>
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(SourceFolder(), "../../stubs"));
    /// <summary>
    /// Read before the constructor changes it, so Dispose can put it back; if it is null, the new
    /// PATH ends with the separator and nothing after it.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    private readonly UvcCameraService _service = new();

    public UvcCameraServiceTests()
    {
        // Putting the uvc folder first means a lookup through PATH finds the programs there before
        // any others with the same names.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "uvc") + Path.PathSeparator + _path);
        // The picture source builds itself on first use; that must not eat the service's start timeout.
        using var scene = Process.Start(new ProcessStartInfo(Path.Combine(Stubs, "scene", "scene"), "2 2 1 1") { RedirectStandardOutput = true })!;
        // The wait is bounded at three minutes and its bool result is not checked, so a longer
        // build lets the test go on.
        scene.WaitForExit(TimeSpan.FromMinutes(3));
    }

    public void Dispose()
    {
        // Stops the stream before PATH is restored; one test calls StopAsync twice in a row, so
        // this call may also come after a test has already stopped the service.
        _service.StopAsync().Wait();
        Environment.SetEnvironmentVariable("PATH", _path);
    }

    /// <summary>
    /// The compiler fills file with this source file's path, and the result is its folder.
    /// </summary>
    private static string SourceFolder([CallerFilePath] string file = "") => Path.GetDirectoryName(file)!;

    /// <summary>
    /// This is xUnit v3's token for the running test, passed to each service call.
    /// </summary>
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>
    /// Assert.Single checks that exactly one device is listed and also returns it, so every test
    /// fails here if the stub lists none or several.
    /// </summary>
    private async Task<UvcCameraDevice> CameraAsync() => Assert.Single(await _service.ListDevicesAsync(Ct));

    private async Task<TaskCompletionSource<(int Length, int Width, int Height)>> StartAsync(UvcCameraMode mode)
    {
        // TrySetResult is used because the callback fires for every frame and only the first is
        // kept; RunContinuationsAsynchronously keeps the awaiting test off the thread that runs
        // the callback.
        var frame = new TaskCompletionSource<(int, int, int)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the buffer length and the size are kept, not the pixels; at four bytes a pixel,
        // 640×480 gives 1,228,800.
        await _service.StartAsync(await CameraAsync(), mode, (bgra, w, h) => frame.TrySetResult((bgra.Length, w, h)), Ct);
        return frame;
    }

    [Fact]
    public async Task CameraAndItsModesAreListed()
    {
        var camera = await CameraAsync();
        Assert.Equal("PelveNex Stand-in UVC Camera", camera.DisplayName);
        Assert.True(File.Exists(camera.DevicePath));
        // Contains compares with Equals, so this passes only if UvcCameraMode compares by its four
        // values.
        Assert.Contains(new UvcCameraMode("MJPG", 640, 480, 30), camera.Modes);
        Assert.Contains(new UvcCameraMode("YUYV", 3840, 2160, 5), camera.Modes);
    }

    [Fact]
    public async Task StreamAt640x480DeliversFramesOfThatSizeUntilStopped()
    {
        var frame = await StartAsync(new UvcCameraMode("MJPG", 640, 480, 30));
        Assert.True(_service.IsRunning);
        // 640 * 480 * 4 = 1,228,800 bytes: BGRA at the mode's own size.
        Assert.Equal((640 * 480 * 4, 640, 480), await frame.Task.WaitAsync(TimeSpan.FromSeconds(5), Ct));
        await _service.StopAsync();
        // A second StopAsync on a stopped service must not throw, and IsRunning must stay false.
        await _service.StopAsync();
        Assert.False(_service.IsRunning);
    }

    [Fact]
    public async Task PreviewOfA4KModeIsDownscaledTo1080p()
    {
        var frame = await StartAsync(new UvcCameraMode("MJPG", 3840, 2160, 30));
        // The 3840×2160 preview arrives at half size in each direction: 1920 * 1080 * 4 =
        // 8,294,400 bytes.
        Assert.Equal((1920 * 1080 * 4, 1920, 1080), await frame.Task.WaitAsync(TimeSpan.FromSeconds(5), Ct));
    }

    [Fact]
    public async Task IqControlsAreAppliedAndReadBack()
    {
        var camera = await CameraAsync();
        var profile = await _service.ReadIqProfileAsync(camera, Ct);
        Assert.Equal(13, profile.Controls.Count);
        Assert.True(profile.TryGet(CameraIqControlId.AutoExposure, out var autoExposure));
        // The device's own codes for AutoExposure on and off are 3 and 1, and they are read from
        // the profile.
        Assert.Equal((CameraIqControlKind.Boolean, 3.0, 1.0), (autoExposure.Kind, autoExposure.DeviceOnValue!.Value, autoExposure.DeviceOffValue!.Value));

        // Picks whichever of 10 and 20 the device does not hold now, so the value read back can
        // only match if the write took effect.
        double brightness = profile.Controls[CameraIqControlId.Brightness].CurrentValue == 10 ? 20 : 10;
        // 1 - value turns 1 into 0 and 0 into 1, so the applied value differs from the current
        // one.
        double auto = 1 - autoExposure.CurrentValue;
        var applied = await _service.ApplyIqProfileAsync(camera, profile
            .WithValue(CameraIqControlId.Brightness, brightness)
            .WithValue(CameraIqControlId.AutoExposure, auto), Ct);

        var read = await _service.ReadIqProfileAsync(camera, Ct);
        // Both the profile that ApplyIqProfileAsync returns and a fresh read from the device must
        // carry the new values.
        foreach (var result in new[] { applied, read })
        {
            Assert.Equal(brightness, result.Controls[CameraIqControlId.Brightness].CurrentValue);
            Assert.Equal(auto, result.Controls[CameraIqControlId.AutoExposure].CurrentValue);
        }
    }

    [Fact]
    public async Task StillIsCapturedAtTheNativeSizeOfALargerMode()
    {
        var (pixels, width, height) = await _service.CaptureStillFrameAsync(
            await CameraAsync(), new UvcCameraMode("YUYV", 3840, 2160, 5), Ct);
        // 3840 * 2160 * 4 = 33,177,600 bytes: unlike the preview, the still keeps the mode's
        // native size.
        Assert.Equal((3840, 2160, 3840 * 2160 * 4), (width, height, pixels.Length));
        // Index i % 4 == 1 is the green byte of each BGRA pixel; one nonzero green value shows the
        // picture is not all black.
        Assert.Contains(pixels.Where((_, i) => i % 4 == 1), g => g > 0);
    }

    [Fact]
    public async Task CaptureFailedIsRaisedWhenTheStreamProcessDies()
    {
        var failed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed before the stream starts, so no failure can be raised before a handler
        // exists.
        _service.CaptureFailed += message => failed.TrySetResult(message);
        await StartAsync(new UvcCameraMode("MJPG", 640, 480, 30));

        // The stream's FFmpeg is this process's child; the stand-in feeds it rgb24 from the scene.
        var ffmpeg = Process.GetProcessesByName("ffmpeg").Single(p =>
            File.ReadAllText($"/proc/{p.Id}/stat").Split(')')[^1].Split(' ')[2] == Environment.ProcessId.ToString()
            && File.ReadAllText($"/proc/{p.Id}/cmdline").Contains("rgb24"));
        // In /proc/<pid>/stat the text after the last ')' starts with a space, so field 0 is
        // empty, 1 is the state and 2 is the parent pid. Single throws unless exactly one FFmpeg
        // child of this process has rgb24 in its command line.
        ffmpeg.Kill();

        // The event message must mention the unexpected end, and after it the service must report
        // that it is not running.
        Assert.Contains("ended unexpectedly", await failed.Task.WaitAsync(TimeSpan.FromSeconds(5), Ct));
        Assert.False(_service.IsRunning);
    }
}
