/*
 * Drives the main window's capture panel end to end in a headless Avalonia session. Each test
 * opens a StandInWindow, presses named buttons through their Click routed event, and answers the
 * managed file chooser the window opens. It then polls the capture status line until an expected
 * text appears. The jobs write under HOME, so the class points HOME at a per-instance temporary
 * folder once the window is open, and Dispose restores HOME and deletes the folder. Output files
 * are checked by decoding them with SkiaSharp, by reading the calibration block back, or by
 * probing them with ffprobe and ffmpeg.
 */
using System.Diagnostics;
using System.Reflection;
using System.Xml;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Dialogs;
using Avalonia.Dialogs.Internal;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using PelveNex.Services;
using PelveNex.Views;
using SkiaSharp;

namespace PelveNex.Tests;

/// <summary>The FILE panel's jobs through the main window with the stand-ins: RAW, PHOTO, SCREEN, SAVE ALL, REC, LOAD, A4 CAL PATTERN.</summary>
public sealed class CaptureJobsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder, which
    /// Dispose deletes recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("capture-jobs-").FullName;
    /// <summary>
    /// Captured at construction so Dispose can put HOME back; a null value means it was unset, and
    /// setting it to null removes it again.
    /// </summary>
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");

    public void Dispose()
    {
        // Restored before the folder is deleted, so anything run afterwards does not resolve HOME
        // to a removed directory.
        Environment.SetEnvironmentVariable("HOME", _home);
        Directory.Delete(_folder, true);
    }

    /// <summary>The window with the stand-ins (started first), then HOME, where the jobs write, moved to the test's folder.</summary>
    private async Task<StandInWindow> OpenAsync(string? camera = "uvc", bool controller = true)
    {
        // The window starts while the real HOME is in place, and only then is HOME moved. The
        // jobs' output therefore lands in the test folder. Without a camera there is no live
        // stream, so there is nothing to wait for.
        var session = await StandInWindow.OpenAsync(camera, controller, waitForLive: camera is not null);
        Environment.SetEnvironmentVariable("HOME", _folder);
        return session;
    }

    [AvaloniaFact]
    public async Task RawPhotoAndScreenPngsCarryTheLoadedCalibrationAndLoadReadsItBack()
    {
        await using var s = await OpenAsync();
        string source = Path.Combine(_folder, "calibrated.png");
        // The embedded block declares 640×480, the same as the image, so LOAD adopts 0.01 mm/px
        // and reports CALIBRATED.
        File.WriteAllBytes(source, CaptureCalibrationMetadataService.Embed(TestImages.SolidPng(640, 480), Metadata(640, 480)));
        await LoadAsync(s, source, "LOAD image — calibrated.png — CALIBRATED — 0.01 mm/px");
        // Gray mode makes PHOTO differ from RAW, and INSPECT opens the Inspection window that
        // SCREEN must include.
        Press(s, "GrayModeButton");
        Press(s.Window.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "INSPECT"));

        foreach (string kind in new[] { "RAW", "PHOTO", "SCREEN" })
        {
            string path = Path.Combine(_folder, $"shot_{kind}.png");
            // The button name is built from the kind: "RAW" gives "CaptureRawButton", "PHOTO"
            // gives "CapturePhotoButton" and "SCREEN" gives "CaptureScreenButton".
            await SaveAsync(s, "Capture" + kind[0] + kind[1..].ToLowerInvariant() + "Button", path, kind + " saved");
        }

        using var raw = SKBitmap.Decode(Path.Combine(_folder, "shot_RAW.png"));
        using var photo = SKBitmap.Decode(Path.Combine(_folder, "shot_PHOTO.png"));
        using var screen = SKBitmap.Decode(Path.Combine(_folder, "shot_SCREEN.png"));
        // RAW must keep the loaded image's colour, while PHOTO carries gray mode, so its sampled
        // pixel must have equal red, green and blue.
        Assert.Equal(SKColors.SteelBlue, raw.GetPixel(5, 5));
        var gray = photo.GetPixel(5, 5);
        Assert.True(gray.Red == gray.Green && gray.Green == gray.Blue, gray.ToString());
        // SCREEN composes the main window with the open Inspection window (white, over its dark top bar here).
        Assert.True(screen.Width >= s.Window.ClientSize.Width && screen.Height >= s.Window.ClientSize.Height);
        Assert.Equal(SKColors.White, screen.GetPixel(5, 5));
        // PHOTO is read back with 640×480 and must hold the loaded 0.01 mm/px. SCREEN is read with
        // its own decoded size and must be tagged with its kind.
        Assert.Equal(0.01, CaptureCalibrationMetadataService.TryRead(Path.Combine(_folder, "shot_PHOTO.png"), 640, 480)?.MillimetresPerPixel);
        Assert.Equal("SCREEN", CaptureCalibrationMetadataService.TryRead(Path.Combine(_folder, "shot_SCREEN.png"), screen.Width, screen.Height)?.CaptureKind);

        // Loading the app's own RAW output closes the round trip: the block it wrote is one LOAD
        // accepts.
        await LoadAsync(s, Path.Combine(_folder, "shot_RAW.png"), "LOAD image — shot_RAW.png — CALIBRATED — 0.01 mm/px");
        Assert.Equal("LOADED IMAGE • CALIBRATED", s.Text("LoadedMediaTitleText"));
    }

    [AvaloniaFact]
    public async Task SaveAllWritesRawPhotoAndScreenUnderOneStem()
    {
        await using var s = await OpenAsync();
        // SAVE ALL wants a folder. With the trailing separator, GetFileName is empty, so PickAsync
        // navigates there and keeps the suggested name.
        Press(s, "CaptureSaveAllButton");
        await PickAsync(s, _folder + "/");
        await s.WaitUntilAsync(() => Status(s).StartsWith("SAVE ALL complete"), "SAVE ALL");

        // Single fails unless exactly one RAW file exists. Its name minus "_RAW.png" is the shared
        // stem, so "X_RAW.png" gives "X".
        string rawName = Directory.GetFiles(_folder, "*_RAW.png").Select(Path.GetFileName).Single()!;
        string stem = rawName[..^"_RAW.png".Length];
        // Both sides are ordered, so the check is that the folder holds exactly these three names
        // and nothing else.
        Assert.Equal(new[] { rawName, stem + "_PHOTO.png", stem + "_SCREEN.png" }.Order(), Directory.GetFiles(_folder).Select(Path.GetFileName).Order());
        // The SCREEN size is left open because it follows the window layout.
        Assert.StartsWith($"SAVE ALL complete — RAW 640×480 · PHOTO 640×480 · SCREEN ", Status(s));
    }

    [Theory]
    [InlineData("Part_raw.png", "Part_PHOTO.png")]
    [InlineData("Part.png", "Part_PHOTO.png")]
    public void CompanionNamesDropOnlyTheRawSuffix(string raw, string photo)
    {
        // The helper is private and static, so it is reached by reflection. Its second parameter's
        // enum type is found at run time and "Photo" is parsed into it.
        var build = typeof(MainWindow).GetMethod("BuildCompanionCaptureFileName", BindingFlags.NonPublic | BindingFlags.Static)!;
        // "Part_raw.png" loses "_raw" and gains "_PHOTO", while "Part.png" has no such suffix and
        // just gains "_PHOTO".
        Assert.Equal(photo, build.Invoke(null, [raw, Enum.Parse(build.GetParameters()[1].ParameterType, "Photo")]));
    }

    [AvaloniaFact]
    public async Task RecWritesAnAviOfTheLiveStreamAndASecondClickStopsIt()
    {
        await using var s = await OpenAsync();
        // A POINT mark at the image centre, which the recording burns in.
        Press(s, "PointMeasureButton");
        // The viewport's centre in window coordinates, where a click with POINT active places the
        // mark.
        var viewport = s.Control<Control>("ImageViewport");
        var centre = viewport.TranslatePoint(new Point(viewport.Bounds.Width / 2, viewport.Bounds.Height / 2), s.Window)!.Value;
        s.Window.MouseDown(centre, MouseButton.Left);
        s.Window.MouseUp(centre, MouseButton.Left);
        Press(s, "CaptureRecButton");
        // The label turning to STOP confirms recording began before the delay starts counting.
        await s.WaitUntilAsync(() => s.Text("CaptureRecLabel") == "STOP", "recording");
        // About 2.5 s of recording, which the status pattern below accepts as a duration from
        // 00:00:02 to 00:00:09.
        await Task.Delay(2500);
        Press(s, "CaptureRecButton");
        await s.WaitUntilAsync(() => Status(s).Contains(" saved — "), "the AVI");

        // Recordings go under HOME's Videos folder, in an app subfolder, with a _REC.avi suffix;
        // Single requires exactly one.
        string avi = Directory.GetFiles(Path.Combine(_folder, "Videos", "UM Viewer"), "*_REC.avi").Single();
        Assert.Matches(@"^REC \S+_REC\.avi saved — 00:00:0[2-9] — 640×480 AVI$", Status(s));
        // ffprobe prints one CSV line for the video stream in the order codec, width, height and
        // frame count, for example "mpeg4,640,480,60".
        string probe = Run("ffprobe", "-v", "error", "-select_streams", "v", "-show_entries", "stream=codec_name,width,height,nb_frames", "-of", "csv=p=0", avi);
        var fields = probe.Trim().Split(',');
        Assert.Equal(["mpeg4", "640", "480"], fields[..3]);
        // The frame-count range is wide because the capture rate varies with machine load.
        Assert.InRange(int.Parse(fields[3]), 20, 150);
        string frame = Path.Combine(_folder, "frame.png");
        // The first frame is extracted as a PNG so the burned-in mark can be inspected.
        TestImages.Ffmpeg("-i", avi, "-frames:v", "1", frame);
        using var picture = SKBitmap.Decode(frame);
        // Counts pixels within a 25×25 square (offsets −12 to 12) around a point whose colour has
        // low red, mid green and high blue.
        int Marked(int x0, int y0) => Enumerable.Range(-12, 25).SelectMany(dy => Enumerable.Range(-12, 25).Select(dx => picture.GetPixel(x0 + dx, y0 + dy)))
            .Count(c => c.Red < 90 && c.Green is > 140 and < 240 && c.Blue > 190);
        // The centre of the 640×480 frame must show the mark, and the point at 100,100 must show
        // none, so the colour is not spread over the whole frame.
        Assert.True(Marked(320, 240) > 20 && Marked(100, 100) == 0, $"{Marked(320, 240)} {Marked(100, 100)}");
    }

    [AvaloniaFact]
    public async Task LoadShowsJpegAndTiffFrozenPlaysAVideoAndRefusesAFileThatIsNeither()
    {
        await using var s = await OpenAsync();
        string png = Path.Combine(_folder, "still.png");
        // Its scale block was written for another pixel size, so LOAD does not adopt it.
        File.WriteAllBytes(png, CaptureCalibrationMetadataService.Embed(TestImages.SolidPng(1280, 960), Metadata(640, 480)));
        foreach (string extension in new[] { ".png", ".jpg", ".tif" })
        {
            string path = Path.ChangeExtension(png, extension);
            // ffmpeg transcodes the PNG into JPEG and TIFF, choosing the format from the output
            // extension.
            if (extension != ".png") TestImages.Ffmpeg("-i", png, path);
            await LoadAsync(s, path, $"LOAD image — still{extension} — 1280×960 — FROZEN");
            Assert.Equal("LOADED IMAGE • FROZEN", s.Text("LoadedMediaTitleText"));
            Assert.Equal("FILE Image", s.Text("CameraBadgeText"));
        }

        string clip = Path.Combine(_folder, "clip.mp4");
        // A 2-second 320×240 clip at 10 fps from ffmpeg's lavfi test source.
        TestImages.Ffmpeg("-f", "lavfi", "-i", "testsrc=size=320x240:rate=10", "-t", "2", "-pix_fmt", "yuv420p", clip);
        await LoadAsync(s, clip, "LOAD video — clip.mp4 — 320×240 — PLAYING");
        // Seeing 00:00:01 and then 00:00:00 again shows that playback advances and wraps back to
        // the start.
        await s.WaitUntilAsync(() => s.Text("LoadedMediaTimeText") == "PLAY 00:00:01 / 00:00:02", "the video to play");
        await s.WaitUntilAsync(() => s.Text("LoadedMediaTimeText") == "PLAY 00:00:00 / 00:00:02", "the video to loop");
        Press(s, "LoadedMediaPauseButton");
        Assert.StartsWith("LOAD video — clip.mp4 — PAUSED at", Status(s));
        Press(s, "LoadedMediaPlayButton");
        await s.WaitUntilAsync(() => Status(s).StartsWith("LOAD video — clip.mp4 — PLAYING at"), "PLAY");
        Press(s, "LoadedMediaStopButton");
        // STOP rewinds to 00:00:00.
        await s.WaitUntilAsync(() => Status(s) == "LOAD video — clip.mp4 — STOPPED at 00:00:00", "STOP");
        // LIVE is looked up inside the banner, by its label.
        Press(s.Control<Border>("LoadedMediaBanner").GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "LIVE"));
        await s.WaitUntilAsync(() => s.Text("CameraBadgeText") == "CAM Live", "LIVE");

        string notAnImage = Path.Combine(_folder, "notes.png");
        File.WriteAllText(notAnImage, "neither an image nor a video");
        // This is a text file with a .png name. LOAD must fail and leave the live camera and the
        // hidden banner as they were.
        await LoadAsync(s, notAnImage, "LOAD failed: ");
        Assert.Equal("CAM Live", s.Text("CameraBadgeText"));
        Assert.False(s.Control<Border>("LoadedMediaBanner").IsVisible);
    }

    [AvaloniaFact]
    public async Task CalibrationPatternWritesTheSvgAndGerberUnderDownloads()
    {
        // No camera and no controller are needed for the pattern, and without a camera the open
        // does not wait for live frames.
        await using var s = await OpenAsync(camera: null, controller: false);
        Press(s, "CalibrationPatternButton");
        await s.WaitUntilAsync(() => Status(s).StartsWith("CAL PATTERN saved"), "the pattern");

        // The files are written under HOME's Downloads, in a Calibration Pattern subfolder.
        // Ordering puts .gbr before .svg.
        var files = Directory.GetFiles(Path.Combine(_folder, "Downloads", "UM Viewer", "Calibration Pattern")).Order().ToArray();
        Assert.Equal([".gbr", ".svg"], files.Select(Path.GetExtension));
        Assert.Equal(Path.GetFileNameWithoutExtension(files[0]), Path.GetFileNameWithoutExtension(files[1]));
        // XmlDocument.Load throws on malformed XML, so this checks that the SVG is well-formed.
        new XmlDocument().Load(files[1]);
        // Every Gerber byte must be 7-bit ASCII, and the file must end with the M02 end-of-file
        // command.
        Assert.All(File.ReadAllBytes(files[0]), b => Assert.InRange(b, (byte)0, (byte)127));
        Assert.EndsWith("M02*", File.ReadAllText(files[0]).TrimEnd());
    }

    /// <summary>
    /// A block at 0.01 mm/px whose width and height are the pixel size LOAD compares against the
    /// image. SavedAt is fixed at the Unix epoch.
    /// </summary>
    private static CaptureCalibrationMetadata Metadata(int width, int height) => new()
    {
        CaptureKind = "RAW", PixelWidth = width, PixelHeight = height, MillimetresPerPixel = 0.01,
        CalibrationMarker = "MANUAL", SavedAt = DateTimeOffset.UnixEpoch
    };

    /// <summary>Clicks a button as a user can: only while it is enabled.</summary>
    private static void Press(StandInWindow s, string name) => Press(s.Control<Button>(name));

    private static void Press(Button button)
    {
        // Raising ClickEvent directly does not consult the enabled state, so the assertion
        // enforces that rule first.
        Assert.True(button.IsEffectivelyEnabled, (button.Name ?? button.Content) + " is disabled");
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>
    /// A null text reads as empty, so the StartsWith and Contains checks do not throw.
    /// </summary>
    private static string Status(StandInWindow s) => s.Text("CaptureStatusText") ?? "";

    private static async Task LoadAsync(StandInWindow s, string path, string status)
    {
        Press(s, "CaptureLoadButton");
        await PickAsync(s, path);
        // The limit is 20 s. On timeout, the current status is appended so the failure shows what
        // LOAD reported instead.
        try { await s.WaitUntilAsync(() => Status(s).StartsWith(status), status, 20); }
        catch (TimeoutException e) { throw new TimeoutException(e.Message + " FILE: " + Status(s)); }
    }

    private static async Task SaveAsync(StandInWindow s, string button, string path, string status)
    {
        Press(s, button);
        await PickAsync(s, path);
        // Contains is used because the expected words need not open the status line.
        await s.WaitUntilAsync(() => Status(s).Contains(status), status);
    }

    /// <summary>Answers the managed file picker the window opens: the file's folder, then its name (kept as suggested when none).</summary>
    private static async Task PickAsync(StandInWindow s, string path)
    {
        ManagedFileChooser? chooser = null;
        // The chooser sits in a window owned by the main window. The lambda stores the control it
        // finds while polling, with a 10-second limit.
        await s.WaitUntilAsync(() => (chooser = s.Window.OwnedWindows.SelectMany(w => w.GetLogicalDescendants())
            .OfType<ManagedFileChooser>().FirstOrDefault()) is not null, "the file picker", 10);
        var model = (ManagedFileChooserViewModel)chooser!.DataContext!;
        // Navigates to the target folder, passing null as the second argument.
        model.Navigate(Path.GetDirectoryName(path)!, null!);
        // Skipped when the path ends in a separator, which keeps the picker's suggested name.
        if (Path.GetFileName(path) is { Length: > 0 } name) model.FileName = name;
        if (File.Exists(path))
        {
            // An open picker takes the file selected in its list, not the typed name.
            await s.WaitUntilAsync(() => model.Items.Any(item => item.Path == path), "the file in the picker", 10);
            // Waits until the folder listing shows the file, then selects that entry.
            model.SelectedItems.Add(model.Items.First(item => item.Path == path));
        }
        // The job continues after OK on its own, so callers poll the status afterwards.
        model.Ok();
    }

    private static string Run(string program, params string[] arguments)
    {
        // Only standard output is redirected. ArgumentList passes each argument separately, with
        // no quoting needed.
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true };
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // All output is read before WaitForExit, so a full pipe cannot block the child process.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
