/*
 * Drives the program's main window headlessly through the IMAGE panel. Each test loads a generated
 * bitmap through the LOAD button and the managed file picker, clicks buttons by name, and waits
 * for the shown image's bytes, status texts or overlay children to reach the expected state.
 * Pattern, Blank and DrawCode build the input images. LoadAsync writes each one to a fresh temp
 * folder before PickAsync confirms it in the picker. Shown reads the preview bitmap's BGRA bytes,
 * which IsGrey, WhiteShare and Inverted then test, while At, ClickImage and Drag map fractions of
 * the shown image to window points for pointer input.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Dialogs;
using Avalonia.Dialogs.Internal;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using ZXing;

namespace PelveNex.Tests;

/// <summary>The IMAGE panel's jobs (display modes, ROI, PIP, overlays, QR, TEXT, analysis) on loaded images.</summary>
public class ImageJobsTests
{
    [AvaloniaFact]
    public async Task DisplayModesOfEachCategoryGammaAndThresholdChangeTheShownImage()
    {
        await using var s = await StandInWindow.OpenAsync();
        // The grey check runs on the live frame before any image is loaded, so display modes are
        // shown to apply to it as well.
        s.Click("ImageMainButton"); s.Click("GrayCategoryButton");
        s.Click("GrayModeButton"); // on the live frame
        await s.WaitUntilAsync(() => IsGrey(Shown(s)), "a grey live frame");

        using var pattern = Pattern();
        await LoadAsync(s, pattern, "pattern.png");
        // Baseline bytes captured right after loading: every mode below must change them, and both
        // the COLOR mode and the gamma RESET must restore them exactly.
        byte[] colour = Shown(s);
        foreach (var (category, modes) in new[]
        {
            ("Color", new[] { "Red", "Green", "Blue", "Hsv", "Lab" }), ("Gray", ["Gray", "Binary", "AdaptiveBinary", "Clahe"]),
            ("Edge", ["Edge", "SobelX", "SobelY", "Canny"]), ("Map", ["Jet", "Hot", "Turbo"]), ("Fx", ["Sharp", "Emboss", "Invert"]),
        })
        {
            s.Click(category + "CategoryButton");
            foreach (string mode in modes)
            {
                s.Click(mode + "ModeButton");
                // Both the status text (matched in upper case) and the pixels must change, so a
                // label that updates before its image keeps the wait going.
                await s.WaitUntilAsync(() => s.Text("ImageModeStatusText")!.Contains(mode.ToUpperInvariant()) && !Shown(s).SequenceEqual(colour), mode);
            }
        }

        s.Click("GrayCategoryButton"); s.Click("BinaryModeButton");
        s.Control<Slider>("BinaryThresholdSlider").Value = 60;
        // On the Pattern image, threshold 60 leaves more than 40% of pixels white and threshold
        // 200 fewer than 10%; WhiteShare judges white by the blue byte alone.
        await s.WaitUntilAsync(() => WhiteShare(Shown(s)) > 0.4, "threshold 60");
        s.Control<Slider>("BinaryThresholdSlider").Value = 200;
        await s.WaitUntilAsync(() => WhiteShare(Shown(s)) < 0.1, "threshold 200");
        // Binary output holds only 0 and 255 in every byte, alpha included.
        Assert.All(Shown(s), value => Assert.True(value is 0 or 255));

        s.Click("ColorCategoryButton"); s.Click("ColorModeButton");
        await s.WaitUntilAsync(() => Shown(s).SequenceEqual(colour), "the colour image");
        s.Click("GammaButton");
        s.Control<Slider>("GammaSlider").Value = 2;
        // Gamma 2 must lift the mean byte by more than 10 over the untouched image; alpha is
        // counted in both means.
        await s.WaitUntilAsync(() => Shown(s).Average(b => b) > colour.Average(b => b) + 10, "gamma 2");
        ClickContent(s, "GammaControlsPanel", "RESET");
        await s.WaitUntilAsync(() => Shown(s).SequenceEqual(colour), "gamma reset");
    }

    [AvaloniaFact]
    public async Task RoiLimitsProcessingPipMagnifiesLocksAndExitsAndOverlaysCycle()
    {
        await using var s = await StandInWindow.OpenAsync();
        using var pattern = Pattern();
        await LoadAsync(s, pattern, "pattern.png");
        byte[] colour = Shown(s);

        // At 0.01 mm per screen pixel the 2 mm grid step (200 px) is drawn at the 180 px limit, and the caption names that spacing.
        var scale = MeasurementJobsTests.Field("_millimetresPerPixel");
        // Multiplying 0.01 mm per screen pixel by the preview zoom M11 gives the millimetres per
        // image pixel that the window field holds.
        scale.SetValue(s.Window, 0.01 * ((MatrixTransform)s.Control<Image>("CameraPreviewImage").RenderTransform!).Matrix.M11); // as MAN CAL would
        // Three presses from OFF reach GRID.
        for (int click = 0; click < 3; click++) s.Click("TopOverlayButton");
        Assert.Equal("Overlay GRID.", s.Text("StatusMessageText"));
        Assert.Contains("Grid 1.8 mm", s.Control<Canvas>("CalibrationOverlay").Children.OfType<Border>().Select(caption => (caption.Child as TextBlock)?.Text));
        // Two more presses complete the five-step cycle back to OFF, and clearing the scale makes
        // the later cycle run uncalibrated.
        s.Click("TopOverlayButton"); s.Click("TopOverlayButton");
        scale.SetValue(s.Window, null);

        s.Click("ImageMainButton"); s.Click("FxCategoryButton"); s.Click("InvertModeButton");
        s.Click("RoiCategoryButton");
        // Each edge check sits 2 px either side of the square's left edge. For size 200 that is x
        // 352 inverted and x 348 untouched; for 600 it is x 152 and x 148.
        foreach (var (button, size) in new[] { ("Roi200Button", 200), ("Roi400Button", 400), ("Roi800Button", 600) })
        {
            s.Click(button);
            // Only the square (an 800 ROI is capped at the 600 px height) around the centre is inverted.
            await s.WaitUntilAsync(() => Inverted(s, colour, 450, 300) && Inverted(s, colour, 450 - size / 2 + 2, 300)
                && !Inverted(s, colour, 450 - size / 2 - 2, 300), button);
            Assert.True(s.Control<Control>("ViewRoiFrame").IsVisible);
        }
        foreach (string button in new[] { "RoiFullButton", "RoiOffButton" })
        {
            s.Click(button);
            // With the whole frame processed, or ROI off, both a corner pixel and the centre are
            // inverted.
            await s.WaitUntilAsync(() => Inverted(s, colour, 2, 2) && Inverted(s, colour, 450, 300), button);
        }

        s.Click("PipCategoryButton");
        // Opening the PIP category shows the window at 4× in FOLLOW mode.
        Assert.True(s.Control<Control>("PipWindow").IsVisible);
        Assert.Equal("PIP S→L 4× · FOLLOW", s.Text("PipStatusText"));
        s.Click("Pip8Button");
        var sample = s.Control<Control>("PipSampleFrame");
        double start = Canvas.GetLeft(sample);
        // In FOLLOW mode a click on the image moves the sample frame; after LOCK, a click
        // elsewhere leaves it where it was.
        ClickImage(s, 0.2, 0.2);
        double followed = Canvas.GetLeft(sample);
        Assert.NotEqual(start, followed);
        s.Click("PipLockButton");
        Assert.Equal("PIP S→L 8× · LOCK", s.Text("PipStatusText"));
        ClickImage(s, 0.8, 0.8);
        Assert.Equal(followed, Canvas.GetLeft(sample));
        Assert.NotNull(s.Control<Image>("PipImage").Source);
        ClickContent(s, "ImagePipSubmenuPanel", "EXIT");
        Assert.False(s.Control<Control>("PipWindow").IsVisible);

        // From OFF, five presses walk the cycle once. CENTER draws overlay children, the next
        // three report that calibration is needed because the scale was cleared above, and the
        // fifth is OFF with an empty canvas.
        var seen = Enumerable.Range(0, 5).Select(_ =>
        {
            s.Click("TopOverlayButton");
            return (s.Text("StatusMessageText"), s.Control<Canvas>("CalibrationOverlay").Children.Count);
        }).ToList();
        Assert.Equal("Overlay CENTER.", seen[0].Item1);
        Assert.True(seen[0].Item2 > 0);
        Assert.All(seen.Skip(1).Take(3), step => Assert.EndsWith("scale and grid require calibration.", step.Item1));
        Assert.Equal(("Overlay OFF.", 0), seen[4]);
    }

    [AvaloniaFact]
    public async Task QrReadReadsOutlinesAndListsCodesInTheFrameOrTheDrawnBox()
    {
        await using var s = await StandInWindow.OpenAsync();
        using var codes = Blank(900, 600);
        using (var canvas = new SKCanvas(codes))
        {
            // The QR code covers image pixels 40..400 by 100..460 and the CODE 128 barcode
            // 460..860 by 200..360 of the white 900×600 image.
            DrawCode(canvas, BarcodeFormat.QR_CODE, "https://pelvenex.example/qr", 40, 100, 360, 360);
            DrawCode(canvas, BarcodeFormat.CODE_128, "PNX-12345", 460, 200, 400, 160);
        }
        await LoadAsync(s, codes, "codes.png");
        s.Click("ImageMainButton"); s.Click("QrCategoryButton");
        string result = await ReadCodesAsync(s);
        Assert.Contains("QR: https://pelvenex.example/qr", result);
        Assert.Contains("CODE 128: PNX-12345", result);
        Assert.True(s.Control<Button>("RecognitionOpenUrlButton").IsVisible);
        // The result stays readable where the user selects in it: its text against the box as rendered.
        var box = s.Control<TextBox>("RecognitionResultText");
        box.Focus();
        var text = ((ISolidColorBrush)box.Foreground!).Color;
        // Text brightness and the commonest rendered brightness inside the box must differ by more
        // than 100 of 255; for example, text at 255 over a background at 30 gives 225.
        Assert.True(Math.Abs((text.R + text.G + text.B) / 3 - RenderedBackground(s, box)) > 100, "the result text does not stand out from its box");
        // One overlay label per decoded code, in the order listed.
        Assert.Equal(["QR", "CODE 128"], s.Control<Canvas>("RecognitionOverlay").Children.OfType<TextBlock>().Select(label => label.Text));

        s.Click("QrDrawBoxButton");
        // The drag spans image pixels 440..880 by 180..380, enclosing only the barcode, so the QR
        // code and its URL button drop out.
        Drag(s, At(s, 440 / 900.0, 180 / 600.0), At(s, 880 / 900.0, 380 / 600.0));
        result = await ReadCodesAsync(s);
        Assert.Equal("QR / BARCODE · DRAWN BOX", s.Text("RecognitionResultTitle"));
        Assert.Contains("CODE 128: PNX-12345", result);
        Assert.DoesNotContain("QR:", result);
        Assert.False(s.Control<Button>("RecognitionOpenUrlButton").IsVisible);

        // A blank image with the box cleared is read over the whole frame, hence the FULL suffix,
        // and yields nothing.
        using var blank = Blank(400, 300);
        await LoadAsync(s, blank, "blank.png");
        s.Click("QrClearBoxButton");
        Assert.Equal("No QR code or supported barcode found. · FULL", await ReadCodesAsync(s));
    }

    [AvaloniaFact]
    public async Task TextReadReadsPrintedTextThatCanBeCopiedDeletedSavedAndOpened()
    {
        // OpenMP's spinning threads make tesseract crawl on a busy machine; one thread keeps it quick.
        Environment.SetEnvironmentVariable("OMP_THREAD_LIMIT", "1");
        await using var s = await StandInWindow.OpenAsync();
        string browser = Directory.CreateTempSubdirectory("pelvenex-browser-").FullName;
        // A shell script named xdg-open that writes its first argument into a file named opened in
        // the same folder, so the URL the program opens can be read back.
        File.WriteAllText(Path.Combine(browser, "xdg-open"), $"#!/bin/sh\necho \"$1\" > {browser}/opened\n"); // the browser
        // 0b111_101_101 is rwxr-xr-x (octal 755), which makes the script executable.
        File.SetUnixFileMode(Path.Combine(browser, "xdg-open"), (UnixFileMode)0b111_101_101);
        // Prepending the folder to PATH makes this script the first one found by name.
        Environment.SetEnvironmentVariable("PATH", browser + ":" + Environment.GetEnvironmentVariable("PATH"));
        using var text = Blank(900, 300);
        using (var canvas = new SKCanvas(text))
        using (var font = new SKFont(SKTypeface.Default, 64))
        using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
        {
            canvas.DrawText("HELLO 123", 40, 120, font, paint);
            canvas.DrawText("https://pelvenex.example", 40, 220, font, paint);
        }
        await LoadAsync(s, text, "text.png");
        s.Click("ImageMainButton"); s.Click("TextCategoryButton"); s.Click("TextReadButton");
        var result = s.Control<TextBox>("RecognitionResultText");
        // Waiting also for the read button to re-enable shows that recognition has finished, not
        // only that the title has changed.
        await s.WaitUntilAsync(() => s.Text("RecognitionResultTitle") == "TEXT OCR · FULL" && s.Control<Button>("TextReadButton").IsEnabled, "the text", 120);
        Assert.Equal("HELLO 123\nhttps://pelvenex.example", result.Text);

        // Selecting characters 0..6 covers "HELLO " (six characters), which the COPY status count
        // and the clipboard then confirm.
        result.SelectionStart = 0;
        result.SelectionEnd = 6;
        ClickMenu(result, "COPY TO CLIPBOARD");
        await s.WaitUntilAsync(() => s.Text("StatusMessageText")!.StartsWith("COPY: 6"), "the copy");
        Assert.Equal("HELLO ", await s.Window.Clipboard!.TryGetTextAsync());
        ClickMenu(result, "DELETE SELECTED");
        Assert.StartsWith("123\n", result.Text);

        s.Click("RecognitionOpenUrlButton");
        await s.WaitUntilAsync(() => File.Exists(Path.Combine(browser, "opened")), "the browser");
        // echo appends a newline, hence the Trim.
        Assert.Equal("https://pelvenex.example/", File.ReadAllText(Path.Combine(browser, "opened")).Trim());

        string saved = Path.Combine(browser, "result.txt");
        s.Click("RecognitionSaveButton");
        await PickAsync(s, saved);
        await s.WaitUntilAsync(() => File.Exists(saved), "the saved text");
        // The saved file must match the box's text after the deletion above.
        Assert.Equal(result.Text, File.ReadAllText(saved));
        // Set back so later tests in the same process run with the default thread count.
        Environment.SetEnvironmentVariable("OMP_THREAD_LIMIT", null);
    }

    [AvaloniaFact]
    public async Task AnalysisShowsHistogramFocusColourAndFieldAndScoresASharpImageAboveABlurredCopy()
    {
        await using var s = await StandInWindow.OpenAsync();
        s.Click("ImageMainButton");
        s.Window.UpdateLayout(); // as between a user's clicks: the panels are placed in the narrowed viewport
        s.Click("AnalyzeCategoryButton");
        // Turns on four analyses; the FOCUS text appearing shows they already run on the live
        // frame before any load.
        foreach (string kind in new[] { "Histogram", "Focus", "Color", "Field" }) s.Click(kind + "AnalysisButton");
        await s.WaitUntilAsync(() => s.Text("FocusAnalysisResultText")?.StartsWith("FOCUS") == true, "focus on the live frame");

        using var grey = Blank(640, 480, new SKColor(90, 120, 150));
        await LoadAsync(s, grey, "grey.png");
        // A uniform 90,120,150 image must read back as exactly those channel values.
        await s.WaitUntilAsync(() => s.Text("ColorAnalysisResultText")!.StartsWith("RGB 90,120,150"), "the colour");
        foreach (string grid in new[] { "7x5", "13x9", "27x19", "55x39" })
        {
            s.Click($"Field{grid}Button");
            // The title writes the grid size with × in place of x, so 7x5 becomes 7×5.
            await s.WaitUntilAsync(() => s.Text("FieldAnalysisTitleText") == "FIELD LIVE · " + grid.Replace('x', '×'), grid);
        }
        string field = s.Text("FieldAnalysisResultText")!;
        // On a uniform image the CENTER, MIN and MAX field values must be the same text.
        var even = System.Text.RegularExpressions.Regex.Match(field, @"^CENTER (\S+)   MIN (\S+)   MAX (\S+)$");
        Assert.True(even.Success && even.Groups[1].Value == even.Groups[2].Value && even.Groups[2].Value == even.Groups[3].Value, field);
        Assert.StartsWith("MEAN ", s.Text("HistogramAnalysisResultText"));

        // The focus box follows a drag on the image.
        var frame = s.Control<Border>("FocusAnalysisRoiFrame");
        var before = frame.Bounds;
        // The box is grabbed at its centre, in window coordinates, so the press lands on the box.
        var grab = frame.TranslatePoint(new Point(frame.Bounds.Width / 2, frame.Bounds.Height / 2), s.Window)!.Value;
        Drag(s, grab, grab + new Point(60, 40));
        // A 60 px drag must move the box's left edge more than 30 px to the right.
        await s.WaitUntilAsync(() => frame.Bounds.X > before.X + 30, "the dragged focus box");

        using var sharp = Pattern();
        await LoadAsync(s, sharp, "sharp.png");
        await s.WaitUntilAsync(() => Focus(s) > 0, "the sharp focus score");
        double sharpScore = Focus(s);
        // The blurred copy is drawn onto a white bitmap of the same size through a blur of 4 in
        // both directions.
        using var blurred = Blank(sharp.Width, sharp.Height);
        using (var canvas = new SKCanvas(blurred))
        using (var paint = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(4, 4) })
            canvas.DrawBitmap(sharp, 0, 0, paint);
        await LoadAsync(s, blurred, "blurred.png");
        // Waiting for the score to change means the reading comes from the newly loaded image.
        await s.WaitUntilAsync(() => Focus(s) != sharpScore, "the blurred focus score");
        // Blur must cut the focus score below half of the sharp image's score.
        Assert.True(Focus(s) < sharpScore / 2, $"blurred {Focus(s)} against sharp {sharpScore}");
    }

    /// <summary>
    /// Takes the second space-separated word, the number after FOCUS. It returns -1 when the text
    /// is missing or not a number, so waits on Focus &gt; 0 hold until a score appears.
    /// </summary>
    private static double Focus(StandInWindow s) =>
        double.TryParse(s.Text("FocusAnalysisResultText")?.Split(' ').ElementAtOrDefault(1), out double score) ? score : -1;

    /// <summary>
    /// The read button is disabled while a read runs, so its re-enabling marks the result text as
    /// final.
    /// </summary>
    private static async Task<string> ReadCodesAsync(StandInWindow s)
    {
        s.Click("QrReadButton");
        await s.WaitUntilAsync(() => s.Control<Button>("QrReadButton").IsEnabled, "the code read");
        return s.Control<TextBox>("RecognitionResultText").Text!;
    }

    /// <summary>
    /// Fires the menu item's Click event directly; Single throws unless exactly one item carries
    /// that header.
    /// </summary>
    private static void ClickMenu(TextBox box, string header) =>
        box.ContextMenu!.Items.OfType<MenuItem>().Single(item => (string?)item.Header == header).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>Clicks the unnamed button labelled content (the label may sit under an icon) inside the panel.</summary>
    internal static void ClickContent(StandInWindow s, string panel, string content) =>
        s.Control<Control>(panel).GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == content
            || b.GetLogicalDescendants().OfType<TextBlock>().Any(label => label.Text == content)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>The commonest brightness (0..255) over the control as the window renders it: its background.</summary>
    private static int RenderedBackground(StandInWindow s, Control control)
    {
        using var stream = new MemoryStream();
        // The rendered window frame is saved as an image into memory so SkiaSharp can decode it
        // and read its pixels.
        using (var frame = s.Window.CaptureRenderedFrame()!) frame.Save(stream);
        stream.Position = 0;
        using var rendered = SKBitmap.Decode(stream);
        var at = control.TranslatePoint(default, s.Window)!.Value;
        // Every pixel under the control is bucketed by the integer mean of R, G and B, and the
        // most frequent level is returned.
        return (from x in Enumerable.Range((int)at.X, (int)control.Bounds.Width)
                from y in Enumerable.Range((int)at.Y, (int)control.Bounds.Height)
                let pixel = rendered.GetPixel(x, y)
                group pixel by (pixel.Red + pixel.Green + pixel.Blue) / 3 into level
                orderby level.Count() descending
                select level.Key).First();
    }

    /// <summary>
    /// Press, move and release all at the same point.
    /// </summary>
    private static void ClickImage(StandInWindow s, double x, double y) => Drag(s, At(s, x, y), At(s, x, y));

    private static void Drag(StandInWindow s, Point from, Point to)
    {
        // A single move: the pointer jumps straight from the press point to the release point.
        s.Window.MouseDown(from, MouseButton.Left);
        s.Window.MouseMove(to);
        s.Window.MouseUp(to, MouseButton.Left);
    }

    /// <summary>The window point over a fraction of the shown image.</summary>
    private static Point At(StandInWindow s, double x, double y) => s.Control<Image>("CameraPreviewImage") is var image
        ? image.TranslatePoint(new Point(x * image.Bounds.Width, y * image.Bounds.Height), s.Window)!.Value : default;

    /// <summary>The shown image's BGRA bytes.</summary>
    private static byte[] Shown(StandInWindow s)
    {
        // Disposing the lock when the method ends releases the bitmap. The copy spans RowBytes ×
        // height, so any row padding is included.
        using var buffer = ((WriteableBitmap)s.Control<Image>("CameraPreviewImage").Source!).Lock();
        var bytes = new byte[buffer.RowBytes * buffer.Size.Height];
        Marshal.Copy(buffer.Address, bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>
    /// True only when blue, green and red are equal in every pixel.
    /// </summary>
    private static bool IsGrey(byte[] bgra) => Enumerable.Range(0, bgra.Length / 4).All(i => bgra[4 * i] == bgra[4 * i + 1] && bgra[4 * i + 1] == bgra[4 * i + 2]);

    /// <summary>
    /// Fraction of pixels whose blue byte is 255: count × 4 / byte length. For example, 270,000
    /// such pixels among 540,000 give 0.5.
    /// </summary>
    private static double WhiteShare(byte[] bgra) => Enumerable.Range(0, bgra.Length / 4).Count(i => bgra[4 * i] == 255) * 4.0 / bgra.Length;

    /// <summary>Whether the pixel at (x, y) of the 900 px wide image is shown inverted.</summary>
    private static bool Inverted(StandInWindow s, byte[] colour, int x, int y) =>
        Shown(s) is var shown && (y * 900 + x) * 4 is var at && shown[at] == 255 - colour[at] && shown[at + 2] == 255 - colour[at + 2];

    /// <summary>
    /// White unless another colour is given.
    /// </summary>
    private static SKBitmap Blank(int width, int height, SKColor? colour = null)
    {
        var bitmap = new SKBitmap(width, height);
        bitmap.Erase(colour ?? SKColors.White);
        return bitmap;
    }

    /// <summary>A 900x600 colour ramp under a fine dark checkerboard in bands: detail for edges and focus.</summary>
    private static SKBitmap Pattern()
    {
        // Pixel (x, y) is dark (20,30,40) when x/6 + y/6 is even and x % 150 < 100, which gives 6
        // px checks in 100 px bands with 50 px plain gaps. Elsewhere red rises with x, green with
        // y and blue falls with x; for example, (6,0) is (1,0,254).
        var bitmap = new SKBitmap(900, 600);
        for (int y = 0; y < 600; y++)
            for (int x = 0; x < 900; x++)
                bitmap.SetPixel(x, y, (x / 6 + y / 6) % 2 == 0 && x % 150 < 100
                    ? new SKColor(20, 30, 40) : new SKColor((byte)(x * 255 / 900), (byte)(y * 255 / 600), (byte)(255 - x * 255 / 900)));
        return bitmap;
    }

    private static void DrawCode(SKCanvas canvas, BarcodeFormat format, string text, int x, int y, int width, int height)
    {
        // The encoder returns a width×height matrix for the format, and each set cell becomes one
        // 1×1 black square offset by (x, y).
        var matrix = new MultiFormatWriter().encode(text, format, width, height);
        using var black = new SKPaint { Color = SKColors.Black };
        for (int row = 0; row < matrix.Height; row++)
            for (int column = 0; column < matrix.Width; column++)
                if (matrix[column, row]) canvas.DrawRect(x + column, y + row, 1, 1, black);
    }

    private static async Task LoadAsync(StandInWindow s, SKBitmap image, string name)
    {
        // Each load gets its own temp folder, so file names never collide between loads.
        string path = Path.Combine(Directory.CreateTempSubdirectory("pelvenex-image-").FullName, name);
        using (var data = image.Encode(SKEncodedImageFormat.Png, 100)) File.WriteAllBytes(path, data.ToArray());
        s.Click("CaptureLoadButton");
        await PickAsync(s, path);
        // The capture status names the file once the load completes, which is what the wait
        // checks.
        await s.WaitUntilAsync(() => s.Text("CaptureStatusText")?.StartsWith($"LOAD image — {name}") == true, "the loaded image");
    }

    /// <summary>Chooses the path in the program's managed file picker (open or save), as a user would.</summary>
    private static async Task PickAsync(StandInWindow s, string path)
    {
        // Polls the owned windows until one of them holds a picker with its view model set.
        ManagedFileChooserViewModel? chooser = null;
        await s.WaitUntilAsync(() => (chooser = s.Window.OwnedWindows.SelectMany(w => w.GetLogicalDescendants())
            .OfType<ManagedFileChooser>().Select(c => c.DataContext).OfType<ManagedFileChooserViewModel>().FirstOrDefault()) is not null, "the file picker");
        // Navigates with the file name and also sets FileName before Ok, so the picker confirms
        // that exact path whether opening or saving.
        chooser!.Navigate(Path.GetDirectoryName(path)!, Path.GetFileName(path));
        chooser.FileName = Path.GetFileName(path);
        chooser.Ok();
    }
}
