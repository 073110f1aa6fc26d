/*
 * Drives the main window's camera features headlessly with stub devices. It covers the CAM panel,
 * the IQ panel for a UVC and an rpicam camera, freeze, zoom and pan, closing during a recording
 * and a motor drive, startup with no devices, and recovery after the stream dies. The tests check
 * state through button clicks, status texts and the preview image, and reach private members by
 * reflection through Call and Field. StreamProcess finds this process's FFmpeg child with rgb24 in
 * its command line, or null, so tests can check whether a stream runs or kill it. Two tests call
 * the resolution policy and CameraIqControlInfo.Clamp directly.
 */
using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using PelveNex.Models;
using PelveNex.Views;

namespace PelveNex.Tests;

/// <summary>The camera jobs (CAM panel, IQ, FRZ, view navigation, shutdown) through the main window.</summary>
public class CameraJobsTests
{
    /// <summary>
    /// Looks up a non-public instance method by name and invokes it, returning its result as
    /// object.
    /// </summary>
    private static object? Call(MainWindow window, string method, params object?[] arguments) =>
        typeof(MainWindow).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(window, arguments);

    /// <summary>
    /// Reads a non-public field and casts it to T, unboxing value types.
    /// </summary>
    private static T Field<T>(MainWindow window, string field) =>
        (T)typeof(MainWindow).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window)!;

    /// <summary>The stream's FFmpeg, a child of this process fed by the UVC stand-in.</summary>
    private static Process? StreamProcess() => Process.GetProcessesByName("ffmpeg").SingleOrDefault(p =>
        File.ReadAllText($"/proc/{p.Id}/stat").Split(')')[^1].Split(' ')[2] == Environment.ProcessId.ToString()
        && File.ReadAllText($"/proc/{p.Id}/cmdline").Contains("rgb24"));

    [AvaloniaFact]
    public async Task CamPanelStopsStartsRescansAndShowsTheDiagnostics()
    {
        await using var s = await StandInWindow.OpenAsync();
        s.Click("CameraMainButton");
        // The camera selector shows the camera's name, and the resolution selector holds exactly
        // one mode.
        Assert.Contains("PelveNex Stand-in UVC Camera", s.Control<ComboBox>("CameraSelector").SelectedItem!.ToString());
        Assert.Single(s.Control<ComboBox>("CameraResolutionSelector").Items);

        s.Click("CameraStopButton");
        // A stop counts only when the badge says so and no FFmpeg child is left.
        await s.WaitUntilAsync(() => s.Text("CameraBadgeText") == "CAM Stopped" && StreamProcess() is null, "the stopped camera");
        // Stopping also clears the preview image.
        Assert.Null(s.Control<Image>("CameraPreviewImage").Source);
        s.Click("CameraLiveButton");
        await s.WaitUntilAsync(() => s.Text("CameraBadgeText") == "CAM Live" && s.Control<Image>("CameraPreviewImage").Source is not null, "LIVE");

        // The window puts an icon and the label into each action button.
        ((Panel)s.Control<Button>("CameraLiveButton").Parent!).Children.OfType<Button>()
            .Single(b => b.Content is Grid label && label.Children.OfType<TextBlock>().Single().Text == "DIAG")
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // DIAG has no name, so the previous step found it among the buttons next to
        // CameraLiveButton by its label text and raised Click on it.
        s.Click("CameraRescanButton");
        await s.WaitUntilAsync(() => s.Text("CameraBadgeText") == "CAM Live" && s.Control<Image>("CameraPreviewImage").Source is not null, "the rescanned camera");
        var diagnostics = s.Control<TextBox>("CameraDiagnosticsTextBox");
        // Text can be null while the box fills, hence the comparison with true.
        await s.WaitUntilAsync(() => diagnostics.Text?.Contains("CAMERA START") == true, "the diagnostics");
        Assert.Contains("Manual RESCAN requested.", diagnostics.Text);
        Assert.DoesNotContain("LIVE requested", diagnostics.Text); // RESCAN cleared the earlier lines
    }

    [AvaloniaTheory]
    [InlineData("uvc", "UVC IQ applied and read back successfully.")]
    [InlineData("rpicam", "Sony IMX415 IQ applied; MIPI CSI preview restarted successfully.")]
    public async Task IqPanelReadsStepsAppliesAndResets(string camera, string applied)
    {
        await using var s = await StandInWindow.OpenAsync(camera);
        s.Click("CameraMainButton");
        s.Click("CameraIqButton");
        await s.WaitUntilAsync(() => s.Text("CameraIqStatusText")!.Contains("controls supported"), "the IQ read");
        var contrast = s.Text("CameraIqContrastValue");
        s.Click("CameraIqContrastIncreaseButton");
        // One step up must change the shown value, and that value must then survive APPLY and a
        // fresh READ.
        Assert.NotEqual(contrast, s.Text("CameraIqContrastValue"));
        var stepped = s.Text("CameraIqContrastValue");

        s.Click("CameraIqApplyButton");
        await s.WaitUntilAsync(() => s.Text("CameraIqStatusText") == applied, "APPLY");
        // For rpicam, APPLY restarts the preview, so the badge must show Live again before READ.
        await s.WaitUntilAsync(() => s.Text("CameraBadgeText") == "CAM Live", "the live camera after APPLY");
        s.Click("CameraIqReadButton");
        await s.WaitUntilAsync(() => s.Text("CameraIqStatusText")!.Contains("controls supported"), "the second read");
        Assert.Equal(stepped, s.Text("CameraIqContrastValue"));

        s.Click("CameraIqResetButton");
        Assert.Contains("Factory/default values loaded", s.Text("CameraIqStatusText"));
        // RESET loads the defaults into the panel at once, and the contrast moves away from the
        // stepped value; APPLY of the defaults must succeed too.
        Assert.NotEqual(stepped, s.Text("CameraIqContrastValue"));
        s.Click("CameraIqApplyButton");
        await s.WaitUntilAsync(() => s.Text("CameraIqStatusText") == applied, "APPLY of the defaults");
    }

    [AvaloniaFact]
    public async Task ExposureAndGainFollowAutoExposure()
    {
        await using var s = await StandInWindow.OpenAsync();
        s.Click("CameraMainButton");
        s.Click("CameraIqButton");
        await s.WaitUntilAsync(() => s.Text("CameraIqStatusText")!.Contains("controls supported"), "the IQ read");
        var auto = s.Control<CheckBox>("CameraIqAutoExposureCheckBox");
        // true, false, true checks both directions, including turning auto back on.
        foreach (var on in new[] { true, false, true })
        {
            auto.IsChecked = on;
            // While auto exposure is on, the exposure and gain steppers are disabled; brightness
            // stays enabled either way.
            Assert.Equal(!on, s.Control<Button>("CameraIqExposureIncreaseButton").IsEnabled);
            Assert.Equal(!on, s.Control<Button>("CameraIqGainIncreaseButton").IsEnabled);
            Assert.True(s.Control<Button>("CameraIqBrightnessIncreaseButton").IsEnabled);
        }
    }

    [AvaloniaFact]
    public async Task FreezeHoldsTheFrameAndLiveResumes()
    {
        await using var s = await StandInWindow.OpenAsync();
        var freeze = s.Control<Button>("FreezeButton");
        s.Click("FreezeButton");
        // While frozen, the button caption reads LIVE.
        await s.WaitUntilAsync(() => freeze.Content as string == "LIVE", "the frozen frame");
        // The frame count is taken while frozen; after LIVE it must grow by more than 5.
        var received = Field<long>(s.Window, "_cameraFramesReceived");
        var shown = s.Control<Image>("CameraPreviewImage").Source;
        await Task.Delay(500);
        // The preview keeps the same Source object for 500 ms while frozen.
        Assert.Same(shown, s.Control<Image>("CameraPreviewImage").Source);

        s.Click("FreezeButton");
        await s.WaitUntilAsync(() => freeze.Content as string == "FRZ", "LIVE");
        await s.WaitUntilAsync(() => Field<long>(s.Window, "_cameraFramesReceived") > received + 5, "new frames");
        Assert.Equal("CAM Live", s.Text("CameraBadgeText"));
    }

    [AvaloniaFact]
    public async Task ViewZoomsFitsShowsActualPixelsPansAndResets()
    {
        await using var s = await StandInWindow.OpenAsync();
        Matrix View() => ((MatrixTransform)s.Control<Image>("CameraPreviewImage").RenderTransform!).Matrix;
        // A viewport narrower than the 640x480 frame, so that 1:1 is more than FIT.
        s.Window.Width = 1024;
        s.Click("CameraMainButton");
        // M11 is the horizontal scale of the preview's render transform; below 1 means FIT has
        // shrunk the frame into the viewport.
        await s.WaitUntilAsync(() => View().M11 < 1, "the narrower viewport");
        var fit = View();
        var viewport = s.Control<Control>("ImageViewport");
        // The viewport's centre in window coordinates, where the wheel and the drag act.
        var centre = viewport.TranslatePoint(viewport.Bounds.Center - viewport.Bounds.Position, s.Window)!.Value;

        s.Click("TopZoomInButton");
        // One step in and one out show 1.00× again.
        Assert.NotEqual("1.00×", s.Text("TopZoomText"));
        s.Click("TopZoomOutButton");
        Assert.Equal("1.00×", s.Text("TopZoomText"));
        // Each notch multiplies the scale by 1.15: six give 1.15^6 ≈ 2.313 times the FIT scale,
        // checked to 3 decimals.
        for (int notch = 0; notch < 6; notch++) s.Window.MouseWheel(centre, new Vector(0, 1));
        Assert.Equal(fit.M11 * Math.Pow(1.15, 6), View().M11, 3);
        var zoomed = View();
        // A middle-button drag of (40, 30) must move the translation M31, M32 by exactly 40 and
        // 30.
        s.Window.MouseDown(centre, MouseButton.Middle);
        s.Window.MouseMove(centre + new Point(40, 30));
        s.Window.MouseUp(centre + new Point(40, 30), MouseButton.Middle);
        Assert.Equal((zoomed.M31 + 40, zoomed.M32 + 30), (View().M31, View().M32));

        s.Click("TopActualPixelsButton");
        // Actual pixels sets the scale to 1, which is above FIT here.
        Assert.Equal(1, View().M11, 3);
        s.Click("TopFitButton");
        // Both FIT and RESET restore the exact fit matrix, RESET even after a further zoom.
        Assert.Equal(fit, View());
        s.Click("TopZoomInButton");
        s.Click("TopResetImageButton");
        Assert.Equal(fit, View());
    }

    [AvaloniaFact]
    public async Task ClosingStopsTheStreamTheMotorAndFinishesTheRecording()
    {
        string videos = Directory.CreateTempSubdirectory("pelvenex-videos-").FullName;
        // The recording goes to a temp folder; finally clears the variable and then deletes the
        // folder.
        Environment.SetEnvironmentVariable("XDG_VIDEOS_DIR", videos);
        try
        {
            await using var s = await StandInWindow.OpenAsync();
            await s.WaitUntilAsync(() => s.Text("ControllerBadgeText") == "CTRL READY", "the controller");
            // The file named by UMVIEWER_STUB_STATE holds key=value lines, and the focus= line
            // changes while the motor moves.
            string state = Environment.GetEnvironmentVariable("UMVIEWER_STUB_STATE")!;
            string Focus() => File.ReadAllLines(state).First(line => line.StartsWith("focus="));
            string before = Focus();
            var zPlus = s.Control<Button>("TopZPlusButton");
            // Only a press is sent, no release, so Z+ keeps driving until closing stops it.
            s.Window.MouseDown(zPlus.TranslatePoint(new Point(5, 5), s.Window)!.Value, MouseButton.Left);
            await s.WaitUntilAsync(() => Focus() != before, "the Z+ drive");
            s.Click("CaptureMainButton");
            s.Click("CaptureRecButton");
            await s.WaitUntilAsync(() => s.Control<Control>("RecordingStatusBadge").IsVisible, "the recording");
            await Task.Delay(1000);

            s.Window.Close();
            // Closing gets up to 15 seconds to finish.
            await s.WaitUntilAsync(() => !s.Window.IsVisible, "the closed window", 15);
            Assert.Null(StreamProcess());
            // There must be exactly one AVI, searched in subfolders too.
            var avi = Assert.Single(Directory.GetFiles(videos, "*.avi", SearchOption.AllDirectories));
            Assert.Contains("idx1", File.ReadAllText(avi)); // the index AVI gets when it is finished
            string stopped = Focus();
            await Task.Delay(500);
            // The focus line must stay the same for 500 ms after closing, so the held drive was
            // stopped.
            Assert.Equal(stopped, Focus());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_VIDEOS_DIR", null);
            Directory.Delete(videos, recursive: true);
        }
    }

    [AvaloniaFact]
    public async Task WithoutControllerAndCameraTheWindowOpensAndSaysSo()
    {
        // waitForLive is false because no stream can start without a camera.
        await using var s = await StandInWindow.OpenAsync(camera: null, controller: false, waitForLive: false);
        await s.WaitUntilAsync(() => s.Text("CameraBadgeText") == "CAM Not found", "the camera scan");
        // With no devices the initialization panel stays hidden.
        Assert.False(s.Control<Control>("MicroscopeInitializationPanel").IsVisible);
        Assert.Equal("No camera found", s.Text("CameraPlaceholderTitle"));
        Assert.Equal("CTRL Disconnected", s.Text("ControllerBadgeText"));
    }

    [AvaloniaFact]
    public async Task AStreamThatDiesShowsTheErrorAndRescanRecovers()
    {
        await using var s = await StandInWindow.OpenAsync();
        StreamProcess()!.Kill();
        // After FFmpeg is killed, the badge shows CAM Error and the placeholder shows the message
        // about the unexpected end.
        await s.WaitUntilAsync(() => s.Text("CameraBadgeText") == "CAM Error", "the camera error");
        Assert.Contains("ended unexpectedly", s.Text("CameraPlaceholderDetails"));
        s.Click("CameraRescanButton");
        // RESCAN must bring back both the Live badge and a new FFmpeg child.
        await s.WaitUntilAsync(() => s.Text("CameraBadgeText") == "CAM Live" && StreamProcess() is not null, "the recovered camera");
    }

    [AvaloniaFact]
    public async Task WithoutAVerifiedMicroscopeOnlyTheLowestModeWithin640x480IsOffered()
    {
        await using var s = await StandInWindow.OpenAsync(camera: null, controller: false, waitForLive: false);
        // GetPolicyResolutionOptions is private; Call passes the source and the result is cast to
        // a list.
        IReadOnlyList<CameraResolutionOption> Offered(CameraSourceOption source) =>
            (IReadOnlyList<CameraResolutionOption>)Call(s.Window, "GetPolicyResolutionOptions", source)!;
        // Of these seven modes only MJPG 320×240 at 30 fps is offered: 1280×720 and 800×60 are
        // wider than 640, and the 640×480, the 160×120 at 0 fps and the other 320×240 modes are
        // passed over.
        var uvc = new UvcCameraDevice("/dev/video9", "cam", [
            new("MJPG", 1280, 720, 60), new("YUYV", 640, 480, 30), new("MJPG", 320, 240, 15), new("YUYV", 320, 240, 60),
            new("MJPG", 320, 240, 30), new("MJPG", 160, 120, 0), new("MJPG", 800, 60, 30)]);
        Assert.Equal(new UvcCameraMode("MJPG", 320, 240, 30), Assert.Single(Offered(CameraSourceOption.FromUvc(uvc))).UvcMode);
        RpiCameraDevice Pi(IReadOnlyList<RpiCameraMode> modes) => new(0, "imx415", "", modes);
        // The two 640×480 modes differ only in rate, and the 120 fps one is offered.
        Assert.Equal(new RpiCameraMode(640, 480, 120), Assert.Single(Offered(CameraSourceOption.FromRpi(
            Pi([new(1280, 720, 90), new(640, 480, 60), new(640, 480, 120)])))).RpiMode);
        Assert.Empty(Offered(CameraSourceOption.FromRpi(Pi([new(1280, 720, 90)])))); // such a camera is disabled
    }

    /// <summary>
    /// The rows trace as follows. 12 with step 5 from 0 gives 10; 10 with step 4 from 1 (1, 5, 9,
    /// 13) gives 9; 8 with max 8 gives 8 although it is off the steps; step 0 leaves 3.3 as is; -90
    /// clamps to -64.
    /// </summary>
    [Theory]
    [InlineData(0, 100, 5, 12, 10)]
    [InlineData(0, 8, 5, 8, 8)]
    [InlineData(1, 10, 4, 10, 9)]
    [InlineData(-64, 64, 0, 3.3, 3.3)]
    [InlineData(-64, 64, 1, -90, -64)]
    public void ClampKeepsTheRangeAndSnapsToTheStepFromTheMinimum(double min, double max, double step, double value, double expected) =>
        Assert.Equal(expected, new CameraIqControlInfo(CameraIqControlId.Gain, "gain", CameraIqControlKind.Number, min, max, step, min, min).Clamp(value));
}
