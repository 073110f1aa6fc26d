/*
 * Drives the main window's AIP and MULTI panels headlessly by clicking named buttons and reading
 * back status texts and the preview bitmap's pixels. It also tests the EDOF fusion and the
 * stabiliser directly. The window tests open a StandInWindow and poll with WaitUntilAsync. They
 * move the focus motor and LED through the window's own serial service, which ControllerAsync
 * takes out by reflection once it is ready. Pixel checks work on BGRA bytes copied from the shown
 * WriteableBitmap: Mean and Sharpness read green bytes, Difference averages byte differences, and
 * WaitForNewFrameAsync waits for a measured change and then for the picture to settle.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Dialogs.Internal;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using PelveNex.Services;
using PelveNex.Views;

namespace PelveNex.Tests;

/// <summary>AIP (STABILIZE, DENOISE, HDR) and MULTI (COMPARE, EDOF) from the program's start with the stand-ins.</summary>
public class AipMultiJobsTests
{
    [AvaloniaFact]
    public async Task StabilizeAndDenoiseProcessTheLiveStreamWithTheirOptions()
    {
        await using var s = await StandInWindow.OpenAsync();
        s.Click("AipMainButton");
        s.Click("AipStabilizeButton");
        s.Click("AipOption1Button");
        // The options below are changed only after the stabiliser's status appears.
        await s.WaitUntilAsync(() => s.Text("AipFeatureStatusText")!.StartsWith("STABILIZE · X"), "stabilised frames");
        // Options 4 and 6 change settings after option 1 turned stabilisation on; the labels then
        // show STAB ON and RANGE9.
        foreach (var option in new[] { 4, 6 }) s.Click($"AipOption{option}Button");
        Assert.Equal(["STAB ON", "RANGE9"], [Label(s, "AipOption1Button"), Label(s, "AipOption6Button")]);

        s.Click("AipDenoiseButton");
        foreach (var option in new[] { 1, 4 }) s.Click($"AipOption{option}Button");
        await s.WaitUntilAsync(() => s.Text("AipFeatureStatusText")!.Contains("stable pixels smoothed"), "denoised frames");
        s.Click("AipOption7Button");
        // The overall AIP status still names STABILIZE after switching to the DENOISE panel, so
        // the stabiliser stays the active effect.
        Assert.Equal(["DENOISE ON", "A: ORIGINAL", "STABILIZE active"], [Label(s, "AipOption1Button"), Label(s, "AipOption7Button"), s.Text("AipStatusText")]);
    }

    [AvaloniaFact]
    public async Task HdrFusesDarkNormalAndBrightCapturesAndTogglesTheSource()
    {
        await using var s = await StandInWindow.OpenAsync();
        // The serial service is needed here to set the LED level between captures.
        var serial = await ControllerAsync(s);
        s.Click("AipMainButton");
        s.Click("AipHdrButton");
        var frames = new byte[3][];
        int[] levels = [20, 128, 255];
        // The baseline for the first capture: each capture waits for the green mean to move by
        // more than 10 from the previous frame's.
        var previous = Mean(Shown(s));
        for (var slot = 0; slot < 3; slot++)
        {
            // The LED level stands in for the user changing the exposure between the captures.
            await serial.SetLedLevelAsync(levels[slot]);
            // Stores the settled frame in its slot and makes its mean the baseline for the next
            // one; LED levels 20, 128 and 255 give a dark, a normal and a bright frame.
            previous = Mean(frames[slot] = await WaitForNewFrameAsync(s, Mean, previous, 10));
            // Options 1 to 3 take the dark, normal and bright capture in that order, each only
            // after its frame has settled.
            s.Click($"AipOption{slot + 1}Button");
        }
        // Option 4 starts the fusion.
        s.Click("AipOption4Button");
        await s.WaitUntilAsync(() => s.Text("AipFeatureStatusText")!.StartsWith("HDR READY"), "the HDR fusion");
        // Gives the preview time to show the fused frame after the READY text appears.
        await Task.Delay(500);
        var fused = Shown(s);
        // The fused mean must lie at least 10 inside the dark-to-bright range; for example, means
        // of 30 and 200 allow 40 to 190.
        Assert.InRange(Mean(fused), Mean(frames[0]) + 10, Mean(frames[2]) - 10);
        // It must also differ from the normal capture by more than 3 per byte on average, so it is
        // not just the middle frame.
        Assert.True(Difference(fused, frames[1]) > 3);

        // Option 5 shows the normal capture again (mean difference under 1), and option 6 shows
        // the fused result.
        s.Click("AipOption5Button");
        await Task.Delay(500);
        Assert.True(Difference(Shown(s), frames[1]) < 1);
        s.Click("AipOption6Button");
        await Task.Delay(500);
        Assert.True(Difference(Shown(s), fused) < 1);
        Assert.Equal("HDR result active", s.Text("AipStatusText"));

        // CLOSE while a fusion runs clears the bracket, and the fusion that ends after it leaves no result.
        s.Click("AipOption4Button");
        ImageJobsTests.ClickContent(s, "AipHomePanel", "CLOSE");
        // The private field is looked up by name and polled on the window until the fusion says it
        // has ended, so the status check sees the fusion's last effect.
        var processing = MeasurementJobsTests.Field("_hdrProcessing");
        await s.WaitUntilAsync(() => !(bool)processing.GetValue(s.Window)!, "the fusion");
        Assert.Equal("No AIP effect active", s.Text("AipStatusText"));
    }

    [AvaloniaFact]
    public async Task CompareLayersAReferenceOverLiveAndAutoAlignFindsAMadeShift()
    {
        await using var s = await StandInWindow.OpenAsync();
        s.Click("MultiMainButton");
        s.Click("MultiCompareButton");
        // The live frame is kept to build the shifted reference later.
        var live = Shown(s);
        s.Click("MultiOption1Button");
        // {0.5:P0} is formatted with the current culture, so the expected text matches the
        // machine's percent format.
        Assert.Equal($"SPLIT · LIVE L · OP {0.5:P0} · ΔX 0 · ΔY 0", s.Text("MultiFeatureStatusText"));
        // Nudged right-left and down, the reference leaves row 0 black wherever it is shown.
        bool Black(int from, int to) => Shown(s).Skip(from * 4).Take((to - from) * 4).Where((_, i) => i % 4 != 3).All(b => b == 0);
        foreach (var option in new[] { 12, 15, 3 }) s.Click($"MultiOption{option}Button");
        // Black(0, 640) covers all of row 0, since the frame is 640 pixels wide and Skip and Take
        // count four bytes a pixel; alpha bytes are skipped. Options 12, 15 and 3 nudge the
        // reference and show it, so the whole row turns black.
        await s.WaitUntilAsync(() => Black(0, 640), "A: REF");
        s.Click("MultiOption4Button");
        // Option 4 shows live, which has picture in both halves of row 0.
        await s.WaitUntilAsync(() => !Black(0, 320) && !Black(320, 640), "B: LIVE");
        foreach (var option in new[] { 5, 6 }) s.Click($"MultiOption{option}Button");
        // Options 5 and 6 give SPLIT with live on the right, so only the left half of row 0 shows
        // the black reference edge.
        await s.WaitUntilAsync(() => Black(0, 320) && !Black(320, 640), "SPLIT with live on the right");
        foreach (var option in new[] { 7, 11 }) s.Click($"MultiOption{option}Button");
        // Option 7 switches to MIX and option 11 raises the opacity to 60 percent; ΔX -1 and ΔY 1
        // are the earlier nudges.
        Assert.Equal([$"MIX · OP {0.6:P0} · ΔX -1 · ΔY 1 · DRAG TO ALIGN", "LIVE R"], [s.Text("MultiFeatureStatusText"), Label(s, "MultiOption6Button")]);
        s.Click("MultiOption8Button");
        // BLINK alternates the two sources, so both states of row 0 must appear in turn.
        await s.WaitUntilAsync(() => Black(0, 640), "the reference side of BLINK");
        await s.WaitUntilAsync(() => !Black(0, 640), "the live side of BLINK");
        s.Click("MultiOption16Button");
        // Option 16 sets the offset back to zero.
        Assert.Contains("ΔX 0 · ΔY 0", s.Text("MultiFeatureStatusText"));

        var folder = Directory.CreateTempSubdirectory("pelvenex-compare-").FullName;
        File.WriteAllBytes(Path.Combine(folder, "small.png"), TestImages.SolidPng(320, 240));
        s.Click("MultiOption2Button");
        await PickAsync(s, Path.Combine(folder, "small.png"));
        // A 320×240 PNG against the 640×480 live frame must be refused with this exact status
        // text.
        await s.WaitUntilAsync(() => s.Text("StatusMessageText") == "MULTI COMPARE: Reference rejected because pixel dimensions differ.", "the size refusal");

        // A reference made from the live frame moved 5 px right and 3 px down.
        var shifted = new byte[live.Length];
        // Target pixel (x, y) copies live pixel (x-5, y-3), clamped at 0. For example, (10, 4)
        // copies (5, 1), which starts at byte (1*640+5)*4 = 2580.
        for (var y = 0; y < 480; y++)
            for (var x = 0; x < 640; x++)
                Array.Copy(live, (Math.Max(0, y - 3) * 640 + Math.Max(0, x - 5)) * 4, shifted, (y * 640 + x) * 4, 4);
        // Encoded at 640×480, so this reference passes the size check.
        File.WriteAllBytes(Path.Combine(folder, "shifted.png"), TestImages.PngFromBgra(shifted, 640, 480));
        s.Click("MultiOption2Button");
        await PickAsync(s, Path.Combine(folder, "shifted.png"));
        await s.WaitUntilAsync(() => s.Text("StatusMessageText")!.EndsWith("loaded as Reference."), "the loaded reference");
        s.Click("MultiOption9Button");
        await s.WaitUntilAsync(() => s.Text("StatusMessageText")!.StartsWith("MULTI COMPARE aligned"), "AUTO ALIGN");
        // AUTO ALIGN must find the inverse shift, ΔX -5 and ΔY -3, and report it in MIX at 50
        // percent.
        Assert.StartsWith($"MIX · OP {0.5:P0} · ΔX -5 · ΔY -3", s.Text("MultiFeatureStatusText"));
        s.Click("MultiOption17Button");
        // Option 17 drops the reference, and the status then asks for a new one.
        Assert.Equal("CAPTURE REF or LOAD REF", s.Text("MultiFeatureStatusText"));
    }

    [AvaloniaFact]
    public async Task EdofFusesAManualStackAndAnAutomaticFocusSweepIntoASharpImage()
    {
        await using var s = await StandInWindow.OpenAsync();
        var serial = await ControllerAsync(s);
        s.Click("MultiMainButton");
        s.Click("MultiEdfButton");
        // MANUAL: START, then ADD twice, at focus positions out of focus by 6, 4 and 0 blur steps.
        var sharpness = new List<double>();
        // The baseline is the sharpness before the first move; each step then waits for a change
        // of more than 15 percent of the previous value.
        var previous = Sharpness(Shown(s));
        // Focus 24000 with option 3 is START; 34000 and 30000 with option 4 are the two ADDs.
        foreach (var (focus, option) in new[] { (24000, 3), (34000, 4), (30000, 4) })
        {
            await MoveFocusAsync(serial, focus);
            sharpness.Add(previous = Sharpness(await WaitForNewFrameAsync(s, Sharpness, previous, previous * 0.15)));
            // The check runs before each click: option 5 is disabled at first and after START, and
            // is enabled after START and one ADD, that is, at two stacked frames.
            Assert.Equal(sharpness.Count == 3, s.Control<Button>("MultiOption5Button").IsEnabled);
            s.Click($"MultiOption{option}Button");
        }
        s.Click("MultiOption5Button");
        await s.WaitUntilAsync(() => s.Text("MultiFeatureStatusText") == "EDOF READY · 3 FRAMES · B RESULT", "the manual EDOF");
        await Task.Delay(500);
        var fused = Sharpness(Shown(s));
        // For example, frames of sharpness 10, 20 and 50 need a fused value above 45 (90 percent
        // of 50) and above 30 (1.5 × 20).
        Assert.True(fused > sharpness[2] * 0.9 && fused > sharpness[1] * 1.5, $"{fused} against {string.Join(" ", sharpness)}");
        s.Click("MultiOption11Button");
        await Task.Delay(500);
        Assert.Equal(sharpness[1], Sharpness(Shown(s)), sharpness[1] * 0.1);

        // AUTO: SET A and SET B at the ends, RUN sweeps between them and fuses.
        s.Click("MultiOption2Button");
        // Option 2 switches to AUTO; options 6 and 7 store the current focus as ends A and B, and
        // the status then ends in "= " and that position.
        foreach (var (focus, option) in new[] { (26000, 6), (34000, 7) })
        {
            await MoveFocusAsync(serial, focus);
            s.Click($"MultiOption{option}Button");
            await s.WaitUntilAsync(() => s.Text("MultiFeatureStatusText")!.EndsWith("= " + focus), "the end point");
        }
        s.Click("MultiOption10Button");
        // The sweep and fusion get up to 120 seconds.
        await s.WaitUntilAsync(() => s.Text("MultiFeatureStatusText")!.StartsWith("EDOF READY"), "the automatic EDOF", 120);
        await Task.Delay(500);
        // The automatic result only has to reach 90 percent of the in-focus frame's sharpness.
        Assert.True(Sharpness(Shown(s)) > sharpness[2] * 0.9);
        s.Click("MultiOption12Button");
        // After option 12, neither option 10 (RUN) nor option 11 is enabled.
        Assert.False(s.Control<Button>("MultiOption10Button").IsEnabled || s.Control<Button>("MultiOption11Button").IsEnabled);
        s.Click("MultiOption13Button");
        // Option 13 returns to the MULTI home panel.
        Assert.True(s.Control<Control>("MultiHomePanel").IsVisible);
    }

    [Fact]
    public void EdofFusionKeepsEachFramesSharpHalf()
    {
        const int w = 64, h = 32;
        var sharp = new byte[w * h * 4];
        // The seed 3 gives the same noise on every run.
        new Random(3).NextBytes(sharp);
        var blurred = new byte[sharp.Length];
        // Each blurred byte averages itself with the same channel one pixel to the left and right
        // (4 bytes away), clamped at the array ends.
        for (var i = 0; i < sharp.Length; i++)
            blurred[i] = (byte)((sharp[Math.Max(0, i - 4)] + sharp[i] + sharp[Math.Min(sharp.Length - 1, i + 4)]) / 3);
        // Frame 0 is sharp on the left half, frame 1 on the right.
        byte[] Half(bool left) => sharp.Select((b, i) => (i / 4 % w < w / 2) == left ? b : blurred[i]).ToArray();
        // Frame 0 has the sharp bytes in columns 0 to 31 and frame 1 in columns 32 to 63.
        var fused = MultiFrameFusionService.FuseEdf([Half(true), Half(false)], w, h);
        // Counts colour bytes that differ from the sharp source in columns 4 to 28 and 36 to 59.
        // This skips the edges and the seam, where the blur and fusion windows reach across.
        var wrong = fused.Where((b, i) => i % 4 != 3 && i / 4 % w is > 3 and < w - 4 and not (> w / 2 - 4 and < w / 2 + 4) && b != sharp[i]).Count();
        // The limit is w*h/20 = 2048/20 = 102 bytes.
        Assert.True(wrong < w * h / 20, $"{wrong} pixels not from the sharp frame");
    }

    [Fact]
    public void StabilizationMovesAShiftedFrameBackTowardItsReference()
    {
        const int w = 256, h = 144;
        // A smooth pattern, so a smaller leftover shift means a closer match.
        byte[] View(int dx) => Enumerable.Range(0, w * h * 4).Select(i => (byte)(i % 4 == 3 ? 255
            : 128 + 60 * Math.Sin((i / 4 % w + dx) / 9.0) + 60 * Math.Cos(i / 4 / w / 7.0 + (i / 4 % w + dx) / 23.0))).ToArray();
        // View(dx) samples one smooth sin/cos pattern with the column moved by dx, so View(8) is
        // View(0) shifted 8 pixels; alpha is 255.
        byte[] first = new byte[w * h * 4], stabilised = new byte[w * h * 4], unstabilised = new byte[w * h * 4];
        var stabilizer = new StabilizationService();
        // The same instance sees View(0) and then View(8); a new instance that sees only View(8)
        // gives the output to compare against.
        stabilizer.Process(View(0), first, w, h);
        stabilizer.Process(View(8), stabilised, w, h);
        new StabilizationService().Process(View(8), unstabilised, w, h);
        // The stabilised output must be at least 20 percent closer to the first output than the
        // new instance's output is.
        Assert.True(Difference(stabilised, first) < Difference(unstabilised, first) * 0.8);
    }

    /// <summary>The window's controller, once it is ready for commands (the tests move focus and LED with it as a user would).</summary>
    private static async Task<UmSerialService> ControllerAsync(StandInWindow s)
    {
        // _serial is private to MainWindow, so it is read by reflection; the cast throws if it
        // holds another type.
        var serial = (UmSerialService)typeof(MainWindow).GetField("_serial", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(s.Window)!;
        await s.WaitUntilAsync(() => serial.IsControlReady, "the controller");
        return serial;
    }

    /// <summary>
    /// Each button's content is a Panel, and its first TextBlock is the caption shown.
    /// </summary>
    private static string? Label(StandInWindow s, string name) =>
        ((Panel)s.Control<Button>(name).Content!).Children.OfType<TextBlock>().First().Text;

    private static byte[] Shown(StandInWindow s)
    {
        // The pixels are copied while the bitmap is locked; the lock is released when the buffer
        // is disposed.
        var bitmap = (WriteableBitmap)s.Control<Image>("CameraPreviewImage").Source!;
        using var buffer = bitmap.Lock();
        // RowBytes counts any row padding, so the array can be longer than width*height*4.
        var pixels = new byte[buffer.RowBytes * buffer.Size.Height];
        Marshal.Copy(buffer.Address, pixels, 0, pixels.Length);
        return pixels;
    }

    /// <summary>
    /// Zip stops at the shorter array; the result is the mean absolute byte difference, alpha
    /// included, from 0 to 255.
    /// </summary>
    private static double Difference(byte[] a, byte[] b) => a.Zip(b).Average(p => Math.Abs(p.First - p.Second));

    /// <summary>Mean squared step between neighbouring green values: higher when the picture is sharper.</summary>
    private static double Sharpness(byte[] bgra)
    {
        double sum = 0;
        // Starting at 5 pairs each green byte (5, 9, 13…) with the previous pixel's; the rows run
        // on, so a row's first pixel is paired with the previous row's last.
        for (var i = 5; i < bgra.Length; i += 4) sum += (bgra[i] - bgra[i - 4]) * (bgra[i] - bgra[i - 4]);
        // Divided by the pixel count, for example 307,200 at 640×480.
        return sum / (bgra.Length / 4);
    }

    private static async Task MoveFocusAsync(UmSerialService serial, int focus)
    {
        // Polls every 100 ms until the read position is within 2 of the target.
        await serial.AssignFocusPositionAsync(focus);
        while (Math.Abs(await serial.ReadFocusPositionAsync() - focus) > 2) await Task.Delay(100);
    }

    /// <summary>Chooses a file in the open managed file picker as a user would: its folder, then the file.</summary>
    private static async Task PickAsync(StandInWindow s, string path)
    {
        ManagedFileChooserViewModel? chooser = null;
        // The assignment inside the lambda keeps the chooser view model found among the owned
        // windows' controls.
        await s.WaitUntilAsync(() => (chooser = s.Window.OwnedWindows.SelectMany(w => w.GetVisualDescendants())
            .OfType<Control>().Select(c => c.DataContext).OfType<ManagedFileChooserViewModel>().FirstOrDefault()) is not null, "the file picker");
        // The items may not be listed at once, so the test waits for the file to appear before it
        // selects it.
        chooser!.Navigate(Path.GetDirectoryName(path)!);
        ManagedFileChooserItemViewModel? item = null;
        await s.WaitUntilAsync(() => (item = chooser.Items.FirstOrDefault(i => i.Path == path)) is not null, "the file in the picker");
        chooser.SelectSingleFile(item!);
    }

    /// <summary>
    /// The mean green byte, from 0 to 255.
    /// </summary>
    private static double Mean(byte[] bgra) => bgra.Where((_, i) => i % 4 == 1).Average(b => (double)b);

    /// <summary>Waits until the shown frame has changed by the given measure and then holds still (the stand-in has caught up).</summary>
    private static async Task<byte[]> WaitForNewFrameAsync(StandInWindow s, Func<byte[], double> measure, double from, double change)
    {
        // First, the measure must move by more than change from the starting value.
        await s.WaitUntilAsync(() => Math.Abs(measure(Shown(s)) - from) > change, "the stand-in's new frame");
        // Then it samples every 300 ms, at most 100 times (about 30 s), until two samples differ
        // by less than change/20, for example 0.5 when change is 10; last starts at -1, below any
        // Mean or Sharpness.
        for (double last = -1, now, tries = 0; tries < 100; last = now, tries++)
        {
            await Task.Delay(300);
            now = measure(Shown(s));
            // Returns a new copy taken after the check, not the bytes that were measured.
            if (Math.Abs(now - last) < change / 20) return Shown(s);
        }
        throw new TimeoutException("The stand-in's frame did not settle.");
    }
}
