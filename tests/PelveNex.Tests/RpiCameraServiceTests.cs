using System.Diagnostics;
using System.Runtime.CompilerServices;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Tests;

// Tests that put a device stand-in on PATH share this collection so they never run at once.
[Collection("Device stand-ins")]
public sealed class RpiCameraServiceTests : IDisposable
{
    /// <summary>
    /// Resolved from this source file's folder through CallerFilePath: two levels above
    /// tests/PelveNex.Tests is the folder that holds stubs.
    /// </summary>
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(SourceFolder(), "../../stubs"));
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    private readonly RpiCameraService _service = new();

    public RpiCameraServiceTests()
    {
        // The rpicam folder goes first so its tool is found before any other. The previous PATH is
        // kept in _path and restored in Dispose.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "rpicam") + Path.PathSeparator + _path);
        // The picture source builds itself on first use; that must not eat the service's start timeout.
        using var scene = Process.Start(new ProcessStartInfo(Path.Combine(Stubs, "scene", "scene"), "2 2 1 1") { RedirectStandardOutput = true })!;
        // The arguments 2 2 1 1 ask for one 2 x 2 frame at 1 fps. Waiting up to 3 min covers the
        // first build.
        scene.WaitForExit(TimeSpan.FromMinutes(3));
    }

    public void Dispose()
    {
        // Stops any stream a test left running before PATH is put back.
        _service.StopAsync().Wait();
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("UMVIEWER_STUB_RPICAM_LOG", null);
    }

    private static string SourceFolder([CallerFilePath] string file = "") => Path.GetDirectoryName(file)!;

    /// <summary>
    /// Fails unless exactly one camera is listed.
    /// </summary>
    private async Task<RpiCameraDevice> CameraAsync() =>
        Assert.Single(await _service.ListDevicesAsync(TestContext.Current.CancellationToken));

    [Fact]
    public async Task CameraAndModesAreListed()
    {
        var camera = await CameraAsync();
        Assert.Equal(0, camera.Index);
        Assert.True(camera.IsImx415);
        Assert.Equal(
            [new RpiCameraMode(640, 480, 120), new RpiCameraMode(1280, 720, 90), new RpiCameraMode(1920, 1080, 60), new RpiCameraMode(3840, 2160, 30)],
            camera.Modes);
    }

    [Fact]
    public async Task StreamDeliversBgraFramesOfTheModeSizeUntilStopped()
    {
        var camera = await CameraAsync();
        var mode = camera.Modes[0];
        var frames = new List<(int Length, int Width, int Height)>();
        var three = new TaskCompletionSource();
        await _service.StartAsync(camera, mode, (bgra, width, height) =>
        {
            // Frames may arrive on another thread. The first three are recorded and the fourth
            // completes the wait.
            lock (frames)
                if (frames.Count < 3) frames.Add((bgra.Length, width, height));
                else three.TrySetResult();
        }, TestContext.Current.CancellationToken);
        Assert.True(_service.IsRunning);
        await three.Task.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken);
        Assert.All(frames, frame => Assert.Equal((mode.Width * mode.Height * 4, mode.Width, mode.Height), frame));

        await _service.StopAsync();
        // Stopping a second time must be allowed.
        await _service.StopAsync();
        Assert.False(_service.IsRunning);
    }

    [Fact]
    public async Task StillFrameIsCaptured()
    {
        var camera = await CameraAsync();
        var (pixels, width, height) = await _service.CaptureStillFrameAsync(camera, camera.Modes[1], TestContext.Current.CancellationToken);
        Assert.Equal((1280, 720), (width, height));
        Assert.Equal(width * height * 4, pixels.Length);
        // Skipping every fourth byte (alpha), more than 8 distinct values show that the still has
        // picture content.
        Assert.True(pixels.Where((_, i) => i % 4 != 3).Distinct().Count() > 8, "the still is a picture, not one colour");
    }

    [Fact]
    public async Task AppliedProfileReachesTheNextStart()
    {
        string log = Path.Combine(Directory.CreateTempSubdirectory("rpicam-test-").FullName, "args.log");
        // With this variable set, each launch of the camera tool writes its arguments as one line
        // to this log.
        Environment.SetEnvironmentVariable("UMVIEWER_STUB_RPICAM_LOG", log);
        var camera = await CameraAsync();
        var requested = _service.ReadIqProfile(camera).WithValues(new Dictionary<CameraIqControlId, double>
        {
            [CameraIqControlId.Brightness] = 0.3,
            [CameraIqControlId.AutoExposure] = 0,
            [CameraIqControlId.Exposure] = 20000,
            [CameraIqControlId.AutoWhiteBalance] = 0,
        });
        _service.ApplyIqProfile(camera, requested);
        // The applied value can be read back at once, before any stream starts.
        Assert.Equal(0.3, _service.ReadIqProfile(camera).Controls[CameraIqControlId.Brightness].CurrentValue, 6);

        await _service.StartAsync(camera, camera.Modes[1], (_, _, _) => { }, TestContext.Current.CancellationToken);
        await _service.StopAsync();
        // A single line means a single launch. The space after 0.3 and after 20000 keeps a longer
        // number from matching.
        string arguments = Assert.Single(File.ReadAllLines(log));
        Assert.Contains("--width 1280 --height 720 --framerate 90 --codec yuv420", arguments);
        Assert.Contains("--brightness 0.3 ", arguments);
        // With auto exposure off, the fixed exposure of 20000 must appear as --shutter. With auto
        // white balance off, a fixed daylight setting must appear.
        Assert.Contains("--shutter 20000 ", arguments);
        Assert.Contains("--awb daylight", arguments);
    }

    [Fact]
    public async Task StartFailsWithTheCameraErrorWhenTheModeIsRefused()
    {
        var camera = await CameraAsync();
        // 641 x 480 is not among the listed modes. The tool's refusal text must reach the
        // exception message, and nothing may be left running.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _service.StartAsync(camera, new RpiCameraMode(641, 480, 30), (_, _, _) => { }, TestContext.Current.CancellationToken));
        Assert.Contains("bad size 641x480", error.Message);
        Assert.False(_service.IsRunning);
    }
}
