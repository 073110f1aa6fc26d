/*
 * Drives calibration, measurement, annotation and AUTO geometry through the main window on a
 * loaded PNG, then checks the results by reading MainWindow's private fields _millimetresPerPixel,
 * _measurements and _screenAnnotations through reflection. OpenWithImageAsync opens the window
 * without a camera, waits for start-up to clear and loads the image through PickAsync. At maps
 * image pixel coordinates through the preview's render transform, so Tap and Drag act on exact
 * image points. Expected texts are worked out from those pixel positions and the calibrated scale.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Dialogs.Internal;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PelveNex.Models;
using PelveNex.Views;
using SkiaSharp;

namespace PelveNex.Tests;

/// <summary>Calibration, measurement, annotation and AUTO geometry jobs on an image loaded with LOAD.</summary>
public class MeasurementJobsTests
{
    [AvaloniaFact]
    public async Task AutoCalibrationFindsThePrintedMarkerAndAcceptSetsItsScale()
    {
        // The A4 pattern rasterised at 10 px/mm and cropped around marker A (30 mm).
        var svg = Path.Combine(Folder(), "pattern.svg");
        // Calls the program's non-public static Generate through reflection and takes the Svg text
        // from the object it returns.
        var documents = Type.GetType("UMViewer.Patterns.CalibrationPatternGenerator, PelveNex")!
            .GetMethod("Generate", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, null)!;
        File.WriteAllText(svg, (string)documents.GetType().GetProperty("Svg")!.GetValue(documents)!);
        var png = svg + ".png";
        // A width of 2100 px over the A4 page's 210 mm gives 10 px/mm, so marker A's 30 mm circle
        // is about 300 px across inside the 640×480 crop at (530, 1245).
        TestImages.Ffmpeg("-width", "2100", "-i", svg, "-vf", "crop=640:480:530:1245", png);

        await using var s = await OpenWithImageAsync(png);
        await ScanAsync(s);
        Assert.Contains("Recommended: A from RING CODE", s.Text("AutoCalibrationReviewDetailText"));
        s.Click("AutoCalibrationAcceptButton");
        // Accepting marker A must give about 0.1 mm/px, within ±1.5%.
        Assert.InRange(MillimetresPerPixel(s)!.Value, 0.0985, 0.1015);

        s.Click("ResetCalibrationButton");
        Assert.Null(MillimetresPerPixel(s));

        // The operator may name the printed letter by hand instead: B is 21.424 mm over the same circle.
        await ScanAsync(s);
        s.Click("AutoCalibrationLetterButton");
        ClickButton(s.Control<Control>("AutoCalibrationLetterChoices"), "B");
        Assert.Equal("Selected marker: B · MANUAL LETTER", s.Text("AutoCalibrationReviewResultText"));
        s.Click("AutoCalibrationAcceptButton");
        // B's 21.424 mm over the same circle, about 297..303 px across, gives roughly
        // 0.0707..0.0721 mm/px.
        Assert.InRange(MillimetresPerPixel(s)!.Value, 21.424 / 303, 21.424 / 297);
    }

    [AvaloniaFact]
    public async Task AutoCalibrationOnAnImageWithNoMarkerOffersNothingToAccept()
    {
        await using var s = await OpenWithImageAsync(Png(_ => { }));
        await ScanAsync(s);
        Assert.Equal("No usable circular marker was found.", s.Text("AutoCalibrationReviewResultText"));
        // With nothing found, accept stays disabled and the scale stays unset.
        Assert.False(s.Control<Button>("AutoCalibrationAcceptButton").IsEnabled);
        Assert.Null(MillimetresPerPixel(s));
    }

    [AvaloniaFact]
    public async Task ManualCalibrationThenEachToolMeasuresInMillimetresAndSelectEditsDeleteUndoClearWithTheInspectionWindowFollowing()
    {
        await using var s = await OpenWithImageAsync(Png(_ => { }));
        // The inspection window opens before calibration and must update as the scale and results
        // change.
        ClickButton(s.Window, "INSPECT");
        var inspection = Assert.Single(s.Window.OwnedWindows.OfType<InspectionWindow>());
        Assert.Equal("NEED CAL", inspection.FindControl<TextBlock>("ScaleText")!.Text);
        s.Click("MeasureMainButton");
        s.Click("ManualCalibrationButton");
        // The two taps are 200 px apart, so the 10 mm entered below sets 10 / 200 = 0.05 mm/px.
        await Tap(s, 100, 100);
        await Tap(s, 300, 100);
        var dialog = await DialogAsync(s);
        var box = dialog.GetVisualDescendants().OfType<TextBox>().Single();
        foreach (var entry in new[] { "", "0", "10" })
        {
            Assert.True(dialog.IsVisible); // an empty or zero length is refused and the dialog stays
            box.Text = entry;
            ClickButton(dialog, "OK");
        }
        await s.WaitUntilAsync(() => MillimetresPerPixel(s) is not null, "MAN CAL");
        Assert.Equal(0.05, MillimetresPerPixel(s)!.Value, 9);
        Assert.Equal("0.05 mm/px", inspection.FindControl<TextBlock>("ScaleText")!.Text);

        (string Button, int[] Points)[] tools =
        [
            ("DistanceMeasureButton", [100, 200, 500, 200]), ("PointMeasureButton", [40, 60]),
            ("AngleMeasureButton", [200, 300, 100, 300, 100, 200]), ("CircleMeasureButton", [320, 240, 360, 240]),
            ("SquareMeasureButton", [150, 50, 190, 90]), ("ThreePointCircleMeasureButton", [300, 200, 400, 300, 300, 400]),
            ("ArcMeasureButton", [300, 200, 400, 300, 300, 400]), ("PolygonMeasureButton", [10, 400, 110, 400, 110, 460]),
            ("PolylineMeasureButton", [10, 300, 60, 300]), ("CurveMeasureButton", [500, 300, 550, 350, 600, 300]),
        ];
        // At 0.05 mm/px, the 400 px distance is 20 mm and a 40 px radius is 2 mm. The three points
        // (300,200), (400,300), (300,400) lie on a circle centred at (300,300) with R 100 px = 5
        // mm, and the arc through them is half its circumference, π × 5 = 15.707963 mm. The
        // polygon's 100 and 60 px legs give 5 × 3 / 2 = 7.5 mm².
        foreach (var (button, points) in tools)
        {
            s.Click(button);
            for (int i = 0; i < points.Length; i += 2) await Tap(s, points[i], points[i + 1]);
            // FINISH is pressed only when the tool has left it enabled after its taps.
            if (s.Control<Button>("FinishMeasureButton").IsEnabled) s.Click("FinishMeasureButton");
        }
        // The square's 40 px sides give 2 mm, an area of 4 mm² and a diagonal of 2√2. The
        // polygon's perimeter is 5 + 3 + √34 = 13.830952 mm, and the polyline's 50 px is 2.5 mm.
        Assert.Equal([
            "DISTANCE: 20 mm", "POINT: X 2 mm, Y 3 mm", "ANGLE: 90.00°", "CIRC: R 2 mm · Ø 4 mm",
            "SQUARE: W 2 mm · H 2 mm · A 4 mm² · D 2.828427 mm", "3P CIRC: R 5 mm · Ø 10 mm", "ARC: L 15.707963 mm",
            "POLY: A 7.5 mm² · P 13.830952 mm", "POLYLINE: L 2.5 mm", "CURVE: L 7.214108 mm"], Results(s));
        Assert.Contains("CURVE: L 7.214108 mm", inspection.FindControl<TextBlock>("MeasurementResultsText")!.Text);

        // SEL picks the distance; dragging its end back to x 300 makes it 10 mm.
        s.Click("SelectMeasurementButton");
        await Drag(s, (500, 200), (300, 200));
        Assert.Equal("DISTANCE: 10 mm", Results(s)[0]);
        // Deleting the selected distance leaves nine; undo brings it back at the front with its
        // edited length.
        s.Click("DeleteMeasurementButton");
        Assert.Equal(9, Results(s).Count);
        s.Click("UndoMeasurementButton");
        Assert.Equal("DISTANCE: 10 mm", Results(s)[0]);
        // CLEAR removes every measurement.
        ClickButton(s.Control<Control>("MeasurementToolsPanel"), "CLEAR");
        Assert.Empty(Results(s));
    }

    [AvaloniaFact]
    public async Task DrawEndsOnReleaseAndTextLabelsArePlacedMovedAndEdited()
    {
        await using var s = await OpenWithImageAsync(Png(_ => { }));
        s.Click("MeasureMainButton");
        s.Click("DrawAnnotationButton");
        // The stroke ends where the button is released, at (200,150) in image pixels.
        await Drag(s, (100, 100), (200, 150));
        var stroke = Assert.IsType<DrawScreenAnnotation>(Assert.Single(Annotations(s)));
        Assert.Equal(new ImageCoordinate(200, 150), stroke.Points[^1]);

        s.Click("TextAnnotationButton");
        await AnswerTextDialogAsync(s, "LABEL");
        // The label's text is asked for first; the tap then places it at (300,300).
        await Tap(s, 300, 300);
        s.Click("SelectMeasurementButton");
        s.Click("SelectMeasurementButton");
        // After the drag moves the label to (350,320), pressing TEXT again edits it in place.
        // Position and size 24 stay, and the text becomes EDITED.
        await Drag(s, (300, 300), (350, 320));
        s.Click("TextAnnotationButton");
        await AnswerTextDialogAsync(s, "EDITED");
        Assert.Equal(new TextScreenAnnotation(new ImageCoordinate(350, 320), "EDITED", 24), Annotations(s)[1]);
    }

    [AvaloniaFact]
    public async Task SavedMeasurementsLoadBackWithTheirScale()
    {
        var folder = Folder();
        await using var s = await OpenWithImageAsync(Png(_ => { }));
        s.Click("MeasureMainButton");
        s.Click("DistanceMeasureButton");
        await Tap(s, 100, 200);
        await Tap(s, 500, 200);
        Field("_millimetresPerPixel").SetValue(s.Window, 0.05); // calibrated as MAN CAL would (tested above)
        s.Click("SaveMeasurementButton");
        await PickAsync(s, Path.Combine(folder, "m.csv"), save: true);
        // Saving to m.csv also writes m.dxf beside it; waiting for the DXF and then checking the
        // CSV covers both files.
        await s.WaitUntilAsync(() => File.Exists(Path.Combine(folder, "m.dxf")), "the CSV and DXF pair");
        Assert.True(File.Exists(Path.Combine(folder, "m.csv")));

        // Each file is loaded after measurements and scale are cleared, so the restored 0.05 mm/px
        // and the 20 mm length must come from the file.
        foreach (var file in new[] { "m.csv", "m.dxf" })
        {
            ClickButton(s.Control<Control>("MeasurementToolsPanel"), "CLEAR");
            s.Click("ResetCalibrationButton");
            s.Click("LoadMeasurementButton");
            await PickAsync(s, Path.Combine(folder, file));
            await s.WaitUntilAsync(() => Results(s).Count == 1, "the loaded " + file);
            Assert.Equal(0.05, MillimetresPerPixel(s)!.Value, 9);
            Assert.Equal("DISTANCE: 20 mm", Results(s)[0]);
        }
    }

    [AvaloniaFact]
    public async Task AutoFindsCircleRectangleParallelLinesAndShapeAndAcceptMakesThemMeasurements()
    {
        using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        // A circle centred at (200,240) with radius 60, and a rectangle spanning 380..540 by
        // 180..300.
        await using var s = await OpenWithImageAsync(Png(c => { c.DrawCircle(200, 240, 60, ink); c.DrawRect(380, 180, 160, 120, ink); }));
        (string Button, int[] Clicks)[] features =
            [("AutoCircleButton", [260, 240]), ("AutoRectangleButton", [380, 240]), ("AutoLineButton", [380, 260, 540, 260]), ("AutoShapeButton", [540, 240])];
        // Taps: the circle's rim at (260,240); the rectangle's left edge; one point on each of its
        // left and right edges, 160 px apart; its right edge for the shape.
        foreach (var (button, clicks) in features)
        {
            s.Click("AutoMainButton");
            s.Click(button);
            for (int i = 0; i < clicks.Length; i += 2) await Tap(s, clicks[i], clicks[i + 1]);
            int before = Results(s).Count;
            // Accept is pressed on every poll until a new measurement appears, which covers an
            // AUTO result that is not ready on the first press.
            await s.WaitUntilAsync(() => { s.Click("AutoAcceptButton"); return Results(s).Count > before; }, "the AUTO result", 20);
        }
        // Uncalibrated results are in pixels. The edges are 160 px apart, and the rectangle's area
        // is 160 × 120 = 19200 px² with a perimeter of 2 × (160 + 120) = 560 px.
        Assert.Equal(["P-LINE: 160.00 px", "AUTO SHAPE RECTANGLE: A 19200.00 px² · P 560.00 px"], Results(s)[2..]);
        // The circle is kept as its centre and a rim point, the rectangle as two corners.
        var expected = new[] { (200.0, 240.0), (260, 240), (380, 180), (540, 300) };
        var found = Measurements(s).Take(2).SelectMany(m => m.Points).ToArray();
        Assert.Equal(expected.Length, found.Length);
        // Each found point must lie within 2.5 px of its expected place on both axes.
        for (int i = 0; i < found.Length; i++)
            Assert.True(Math.Abs(found[i].X - expected[i].Item1) <= 2.5 && Math.Abs(found[i].Y - expected[i].Item2) <= 2.5, $"{found[i]} for {expected[i]}");
    }

    private static async Task AnswerTextDialogAsync(StandInWindow s, string text)
    {
        var dialog = await DialogAsync(s);
        dialog.GetVisualDescendants().OfType<TextBox>().First().Text = text;
        ClickButton(dialog, "OK");
        // Waits for the dialog to hide so the next step does not overlap it.
        await s.WaitUntilAsync(() => !dialog.IsVisible, "the TEXT dialog to close");
    }

    /// <summary>AUTO CAL: the first press shows the guide box, the second scans the frame.</summary>
    private static async Task ScanAsync(StandInWindow s)
    {
        s.Click("TopAutoCalibrationButton");
        s.Click("TopAutoCalibrationButton");
        await s.WaitUntilAsync(() => s.Control<Control>("AutoCalibrationReviewPanel").IsVisible, "the AUTO CAL review");
    }

    /// <summary>A 640x480 white PNG with the drawing on it, in a folder of its own.</summary>
    private static string Png(Action<SKCanvas> draw)
    {
        // Each image goes into a fresh GUID-named folder.
        using var bitmap = new SKBitmap(640, 480);
        using (var canvas = new SKCanvas(bitmap)) { canvas.Clear(SKColors.White); draw(canvas); }
        var path = Path.Combine(Folder(), "image.png");
        File.WriteAllBytes(path, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        return path;
    }

    private static async Task<StandInWindow> OpenWithImageAsync(string png)
    {
        // With the controller stand-in connected, the microscope start-up panel leaves the image free.
        var s = await StandInWindow.OpenAsync(camera: null, waitForLive: false);
        // The load is attempted only after the start-up panel has hidden.
        await s.WaitUntilAsync(() => !s.Control<Control>("MicroscopeInitializationPanel").IsVisible, "the controller");
        s.Click("CaptureLoadButton");
        await PickAsync(s, png);
        await s.WaitUntilAsync(() => s.Control<Image>("CameraPreviewImage").Source is not null, "the loaded image");
        return s;
    }

    /// <summary>Drives the managed file picker the window opened: goes to the file's folder and confirms the file.</summary>
    private static async Task PickAsync(StandInWindow s, string path, bool save = false)
    {
        ManagedFileChooserViewModel? picker = null;
        await s.WaitUntilAsync(() => (picker = s.Window.OwnedWindows.Select(w => (w.Content as Control)?.DataContext)
            .OfType<ManagedFileChooserViewModel>().FirstOrDefault()) is not null, "the file picker");
        // Navigates to the folder only. The file is then chosen by name when saving, or by
        // selecting its listed item when opening.
        picker!.Navigate(Path.GetDirectoryName(path)!, null!);
        if (save) picker.FileName = Path.GetFileName(path);
        else
        {
            // The folder listing fills in after navigation, so the wait covers the time before the
            // item can be selected.
            await s.WaitUntilAsync(() => picker.Items.Any(i => i.Path == path), "the file in the picker", 10);
            picker.SelectedItems.Add(picker.Items.First(i => i.Path == path));
        }
        picker.Ok();
    }

    /// <summary>
    /// Copies the private list, so the snapshot keeps its contents when the window's list changes
    /// later.
    /// </summary>
    private static List<MeasurementItem> Measurements(StandInWindow s) => [.. (IEnumerable<MeasurementItem>)Field("_measurements").GetValue(s.Window)!];

    private static List<string> Results(StandInWindow s) => [.. Measurements(s).Select(m => m.ResultText)];

    private static List<ScreenAnnotation> Annotations(StandInWindow s) => [.. (IEnumerable<ScreenAnnotation>)Field("_screenAnnotations").GetValue(s.Window)!];

    /// <summary>The window point where image pixel (x, y) is shown.</summary>
    private static Point At(StandInWindow s, double x, double y)
    {
        // The preview's render transform maps image pixels into ImageViewport coordinates, which
        // are then translated into window coordinates.
        var matrix = ((MatrixTransform)s.Control<Image>("CameraPreviewImage").RenderTransform!).Matrix;
        return s.Control<Grid>("ImageViewport").TranslatePoint(matrix.Transform(new Point(x, y)), s.Window)!.Value;
    }

    /// <summary>
    /// With zero steps the pointer hovers, presses and releases at one point, with no moves in
    /// between.
    /// </summary>
    private static Task Tap(StandInWindow s, double x, double y) => Drag(s, (x, y), (x, y), steps: 0);

    /// <summary>Press, moves with the left button held, release; the window gets a moment between events.</summary>
    private static async Task Drag(StandInWindow s, (double X, double Y) from, (double X, double Y) to, int steps = 4)
    {
        // Hovering first puts the pointer over the point before the press.
        s.Window.MouseMove(At(s, from.X, from.Y));
        s.Window.MouseDown(At(s, from.X, from.Y), MouseButton.Left);
        // Moves in equal steps. With the default of 4, a drag from x 500 to x 300 passes 450, 400,
        // 350 and 300.
        for (int step = 1; step <= steps; step++)
        {
            await Task.Delay(20);
            // The left button flag marks these moves as part of a held drag.
            s.Window.MouseMove(At(s, from.X + (to.X - from.X) * step / steps, from.Y + (to.Y - from.Y) * step / steps), RawInputModifiers.LeftMouseButton);
        }
        await Task.Delay(20);
        s.Window.MouseUp(At(s, to.X, to.Y), MouseButton.Left);
        await Task.Delay(20);
    }

    private static async Task<Window> DialogAsync(StandInWindow s)
    {
        Window? dialog = null;
        // The last visible owned window is taken as the newest dialog.
        await s.WaitUntilAsync(() => (dialog = s.Window.OwnedWindows.LastOrDefault(w => w.IsVisible)) is not null, "the dialog");
        return dialog!;
    }

    /// <summary>Clicks the button under root that reads text (the program gives some buttons an icon beside the text).</summary>
    private static void ClickButton(Control root, string text)
    {
        // Single throws unless exactly one button matches.
        root.GetVisualDescendants().OfType<Button>()
            .Single(b => b.Content as string == text || b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Runs queued dispatcher work so the click's effects are in place when this returns.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Each call makes a new, uniquely named temp folder.
    /// </summary>
    private static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"pelvenex-meas-{Guid.NewGuid():N}")).FullName;

    private static double? MillimetresPerPixel(StandInWindow s) => (double?)Field("_millimetresPerPixel").GetValue(s.Window);

    /// <summary>
    /// Reads a private instance field of MainWindow; the image tests also use it to set the scale.
    /// </summary>
    internal static FieldInfo Field(string name) => typeof(MainWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!;
}
