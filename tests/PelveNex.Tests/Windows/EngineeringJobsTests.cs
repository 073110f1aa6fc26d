/*
 * Drives Engineering Mode against a StandInWindow with a camera and controller. It covers the live
 * analyser, the LED lag test, the resolution benchmark, burn-in, report export and input
 * validation. The window is opened by seven presses on the version text. Most tests first use
 * OpenReadyAsync to wait for CTRL READY and an enabled start button. They then raise Click events
 * and poll status texts on the EngineeringModeWindow, turning numeric texts into values with
 * Number. One test needs no window: it serializes a PerformanceAnalyzerReport and re-parses the
 * CSV with a local quote-aware parser and the JSON with System.Text.Json.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Dialogs;
using Avalonia.Dialogs.Internal;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using PelveNex.Models;
using PelveNex.Services;
using PelveNex.Views;

namespace PelveNex.Tests;

/// <summary>J30-J34: Engineering Mode opened from the main window with the controller and UVC camera stand-ins.</summary>
public class EngineeringJobsTests
{
    [AvaloniaFact]
    public async Task SevenClicksOnTheVersionOpenTheLiveAnalyserAndEscapeClosesIt()
    {
        await using var s = await StandInWindow.OpenAsync();
        // Six presses followed by a pause must not open the window. The single press in OpenAsync
        // below makes seven and must open it.
        PressVersion(s, 6);
        await Task.Delay(300);
        Assert.Empty(s.Window.OwnedWindows.OfType<EngineeringModeWindow>());
        var e = await OpenAsync(s, 1);
        // Both rates above 5 fps, with stage-time, RAM and CPU texts in their final formats, show
        // the analyser is fed with live frames.
        await s.WaitUntilAsync(() => Number(e, "InputCurrentFpsText") > 5 && Number(e, "DisplayCurrentFpsText") > 5 &&
            Text(e, "ProcessingTimeText").EndsWith("ms P95") && Text(e, "RamUsageText").EndsWith("MiB") &&
            Text(e, "CpuUsageText").Contains("% system"), "live rates, stage times and system metrics");
        Assert.Equal("ANALYZER ACTIVE", Text(e, "AnalyzerStateText"));
        // The queue text must start with two counts separated by a slash, followed by "· worker".
        Assert.Matches(@"^\d+ / \d+ · worker", Text(e, "FrameQueueText"));
        Assert.NotEqual("Not connected", Text(e, "CameraSourceText"));
        // Escape is sent as a real key press. Closing hides the window, so IsVisible is polled.
        e.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        await s.WaitUntilAsync(() => !e.IsVisible, "ESC to close the window");
    }

    [AvaloniaFact]
    public async Task LedLagTestSwitchesTheStandInLedAndShowsTheLagStatistics()
    {
        await using var s = await StandInWindow.OpenAsync();
        var e = await OpenReadyAsync(s, "StartLagTestButton");
        // The device's led= state line, kept to compare once the test has restored the LED.
        string before = Led();
        Click(e, "StartLagTestButton");
        // The start button becomes enabled again when the test ends, with a 300-second limit.
        await s.WaitUntilAsync(() => e.FindControl<Button>("StartLagTestButton")!.IsEnabled, "the LED lag test", 300);
        // The analyzer's last progress line ("LED lag test completed.") is posted from its worker and may land after the
        // result line ("Completed: n valid, ...").
        Assert.Matches(@"^(Completed: \d+ valid, \d+ invalid sample\(s\)\.|LED lag test completed\.)$", Text(e, "LagTestStatusText"));
        // 20 cycles, each measured off→on and on→off; a sample can miss its transition on a loaded machine.
        Assert.Matches(@"^([1-9]\d*)/40$", Text(e, "LagSamplesText"));
        // Min, median, P95, P99 and max, each taken as the leading number of its text.
        double[] lag = new[] { "LagMinimumText", "LagMedianText", "LagP95Text", "LagP99Text", "LagMaximumText" }.Select(n => Number(e, n)).ToArray();
        // The minimum must be positive, and the five must be in non-decreasing order: min ≤ median
        // ≤ P95 ≤ P99 ≤ max.
        Assert.True(lag[0] > 0 && lag.SequenceEqual(lag.Order()), string.Join(" ", lag));
        // The LED is put back to the level it had before the test.
        await s.WaitUntilAsync(() => Led() == before, "the LED restored");
    }

    [AvaloniaFact]
    public async Task ResolutionBenchmarkMeasuresTheOneAllowedResolution()
    {
        await using var s = await StandInWindow.OpenAsync();
        var e = await OpenReadyAsync(s, "StartBenchmarkButton");
        // Selects the first duration in the list.
        e.FindControl<ComboBox>("BenchmarkDurationSelector")!.SelectedIndex = 0;
        Click(e, "StartBenchmarkButton");
        // Polls for either outcome, so a failure ends the wait at once and shows up in the
        // exact-text assertion below.
        await s.WaitUntilAsync(() => Text(e, "BenchmarkStatusText").StartsWith("Completed") || Text(e, "BenchmarkStatusText").StartsWith("Failed"),
            "the benchmark", 120);
        Assert.Equal("Completed 1 benchmark case(s).", Text(e, "BenchmarkStatusText"));
        // The second line of the results box is the first data row, split on runs of spaces. Its
        // last field must be PASS, and field index 2 must be a rate above 5.
        string[] row = e.FindControl<TextBox>("BenchmarkResultsTextBox")!.Text!.Split('\n')[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("PASS", row[^1]);
        Assert.True(double.Parse(row[2], CultureInfo.InvariantCulture) > 5, string.Join(" ", row));
    }

    [AvaloniaFact]
    public async Task BurnInWithTheShortestCustomDurationSamplesAndCompletes()
    {
        await using var s = await StandInWindow.OpenAsync();
        var e = await OpenReadyAsync(s, "StartBurnInButton");
        // Index 4 selects the custom duration, and 0.1 min is 6 s.
        e.FindControl<ComboBox>("BurnInDurationSelector")!.SelectedIndex = 4;
        e.FindControl<TextBox>("BurnInCustomMinutesTextBox")!.Text = "0.1";
        Click(e, "StartBurnInButton");
        await s.WaitUntilAsync(() => Text(e, "BurnInStatusText").StartsWith("Completed") || Text(e, "BurnInStatusText").Contains("fail"),
            "the burn-in", 60);
        // Six seconds of burn-in must be reported as 00:00:06 or 00:00:07, with 4 to 7 samples and
        // no errors.
        Assert.Matches(@"^Completed 00:00:0[67] burn-in\.$", Text(e, "BurnInStatusText"));
        Assert.InRange(Number(e, "BurnInSamplesText"), 4, 7);
        Assert.Equal("0", Text(e, "BurnInErrorsText"));
        Assert.False(string.IsNullOrEmpty(Text(e, "BurnInAlertsText")));
    }

    [AvaloniaFact]
    public async Task ExportWritesTheReportAsCsvAndJson()
    {
        // A private temporary folder for both exports.
        string folder = Directory.CreateTempSubdirectory("pelvenex-eng-").FullName;
        await using var s = await StandInWindow.OpenAsync();
        var e = await OpenAsync(s);
        await s.WaitUntilAsync(() => Number(e, "InputCurrentFpsText") > 5, "live frames");
        foreach (string kind in new[] { "CSV", "JSON" })
        {
            // The export buttons are found by their label, "EXPORT CSV" or "EXPORT JSON".
            e.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == "EXPORT " + kind)
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            string path = Path.Combine(folder, "report." + kind.ToLowerInvariant());
            // Each export opens a save picker owned by the Engineering window. Afterwards the
            // status names the full path.
            await SaveAsync(s, e, path);
            await s.WaitUntilAsync(() => Text(e, "EngineeringStatusText") == "Export complete: " + path, kind + " export");
        }
        string[] csv = File.ReadAllLines(Path.Combine(folder, "report.csv"));
        // A leading UTF-8 byte order mark is stripped before the header is checked.
        Assert.StartsWith("record_type,timestamp_utc,session_id", csv[0].TrimStart('\uFEFF'));
        // At least one live row must carry the input_fps_average metric.
        Assert.Contains(csv, line => line.StartsWith("live,") && line.Contains(",input_fps_average,"));
        using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "report.json")));
        Assert.NotEmpty(json.RootElement.GetProperty("liveSnapshots").EnumerateArray());
        Directory.Delete(folder, true);
    }

    [AvaloniaFact]
    public async Task InvalidCustomRoiThresholdAndBurnInMinutesAreRefusedWithAMessage()
    {
        await using var s = await StandInWindow.OpenAsync();
        var e = await OpenReadyAsync(s, "StartLagTestButton");
        // Index 3 shows the custom ROI panel, and a left edge of 95 must be refused with the
        // message below.
        e.FindControl<ComboBox>("LagRoiSelector")!.SelectedIndex = 3;
        Assert.True(e.FindControl<StackPanel>("CustomLagRoiPanel")!.IsVisible);
        e.FindControl<TextBox>("CustomRoiLeftTextBox")!.Text = "95";
        await RefusedAsync(s, e, "StartLagTestButton", "LagTestStatusText",
            "Failed: The custom ROI must remain inside the 0-100% source frame.");
        e.FindControl<ComboBox>("LagRoiSelector")!.SelectedIndex = 1;
        // 0 lies below the 0.0001 minimum the message states.
        e.FindControl<TextBox>("LagThresholdValueTextBox")!.Text = "0";
        await RefusedAsync(s, e, "StartLagTestButton", "LagTestStatusText",
            "Failed: Enter a threshold luma delta between 0.0001 and 255.");
        e.FindControl<ComboBox>("BurnInDurationSelector")!.SelectedIndex = 4;
        // 0.05 lies below the 0.1 minimum.
        e.FindControl<TextBox>("BurnInCustomMinutesTextBox")!.Text = "0.05";
        await RefusedAsync(s, e, "StartBurnInButton", "BurnInStatusText",
            "Failed: Enter a custom burn-in minutes between 0.1 and 1440.");
    }

    [Fact]
    public void ReportCsvKeepsItsColumnsAndJsonParses()
    {
        var report = new PerformanceAnalyzerReport
        {
            Metadata = new PerformanceReportMetadata { ApplicationVersion = "V1", Notes = "a, \"quoted\"\nnote" }
        };
        string csv = PerformanceReportExporter.SerializeCsv(report);
        var rows = ParseCsv(csv);
        Assert.Equal("record_type,timestamp_utc,session_id,test_id,sequence,cycle,direction,camera_interface,capture_resolution," +
            "preview_resolution,pixel_format,requested_fps,metric,value,unit,availability,detail", string.Join(',', rows[0]));
        // Every row, header included, has 17 fields, so the embedded comma and newline did not
        // split a field.
        Assert.All(rows, row => Assert.Equal(17, row.Count));
        // Columns 12 and 13 are metric and value, and the notes must come back exactly as written.
        Assert.Contains(rows, row => row[12] == "notes" && row[13] == "a, \"quoted\"\nnote");
        using var json = JsonDocument.Parse(new PerformanceReportExporter().SerializeJson(report));
        Assert.Equal("V1", json.RootElement.GetProperty("metadata").GetProperty("applicationVersion").GetString());
    }

    private static async Task RefusedAsync(StandInWindow s, EngineeringModeWindow e, string button, string status, string message)
    {
        // Cleared first so the wait can tell the new message from an older one.
        e.FindControl<TextBlock>(status)!.Text = "";
        await s.WaitUntilAsync(() => e.FindControl<Button>(button)!.IsEnabled, button + " enabled");
        Click(e, button);
        // Waits for a message with the button enabled again, which marks the refusal as finished.
        await s.WaitUntilAsync(() => Text(e, status) != "" && e.FindControl<Button>(button)!.IsEnabled, "the refusal");
        Assert.Equal(message, Text(e, status));
    }

    /// <summary>
    /// Clicks the version text in the top bar (pointer pressed and released at its centre). The events are raised on
    /// the text itself: the headless MouseDown drains the window's dispatcher queue and took over a second a click
    /// with the live camera, so seven of them did not fit in the three seconds the opener allows.
    /// </summary>
    private static void PressVersion(StandInWindow s, int times)
    {
        var version = s.Control<TextBlock>("ApplicationVersionText");
        var centre = version.TranslatePoint(new Point(version.Bounds.Width / 2, version.Bounds.Height / 2), s.Window)!.Value;
        // One mouse pointer is reused for every press and release pair.
        var mouse = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
        for (int i = 0; i < times; i++)
        {
            version.RaiseEvent(new PointerPressedEventArgs(version, mouse, s.Window, centre, 0,
                new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None, 1));
            version.RaiseEvent(new PointerReleasedEventArgs(version, mouse, s.Window, centre, 0,
                new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased), KeyModifiers.None, MouseButton.Left));
        }
    }

    private static async Task<EngineeringModeWindow> OpenAsync(StandInWindow s, int clicks = 7)
    {
        PressVersion(s, clicks);
        EngineeringModeWindow? window = null;
        // Polls the owned windows until a visible EngineeringModeWindow appears; the default is
        // seven presses.
        await s.WaitUntilAsync(() => (window = s.Window.OwnedWindows.OfType<EngineeringModeWindow>().FirstOrDefault()) is { IsVisible: true },
            "Engineering Mode");
        return window!;
    }

    private static async Task<EngineeringModeWindow> OpenReadyAsync(StandInWindow s, string button)
    {
        await s.WaitUntilAsync(() => s.Text("ControllerBadgeText") == "CTRL READY", "control ready");
        var e = await OpenAsync(s);
        await s.WaitUntilAsync(() => e.FindControl<Button>(button)!.IsEnabled, button + " enabled");
        return e;
    }

    /// <summary>Answers the managed save picker the window opened with the given file.</summary>
    private static async Task SaveAsync(StandInWindow s, Window owner, string path)
    {
        ManagedFileChooserViewModel? picker = null;
        // The picker's view model is the DataContext of the owned window's content.
        await s.WaitUntilAsync(() => (picker = owner.OwnedWindows.Select(w => (w.Content as Control)?.DataContext)
           .OfType<ManagedFileChooserViewModel>().FirstOrDefault()) is not null, "the file picker");
        // Navigates to the folder, sets the name and confirms, as a user saving would.
        picker!.Navigate(Path.GetDirectoryName(path)!, null!);
        picker.FileName = Path.GetFileName(path);
        picker.Ok();
    }

    private static void Click(Window e, string name) => e.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static string Text(Window e, string name) => e.FindControl<TextBlock>(name)!.Text ?? "";

    /// <summary>The leading number of a text such as "29.9", "12.345 ms" or "1,234".</summary>
    private static double Number(Window e, string name) =>
        double.TryParse(Text(e, name).Split(' ')[0].Replace(",", ""), CultureInfo.InvariantCulture, out double value) ? value : double.NaN;

    private static string Led() =>
        File.ReadAllLines(Environment.GetEnvironmentVariable("UMVIEWER_STUB_STATE")!).FirstOrDefault(l => l.StartsWith("led=")) ?? "";

    private static List<List<string>> ParseCsv(string csv)
    {
        // Starts with one empty row. Each line end closes the current row and opens a new one.
        var rows = new List<List<string>> { new() };
        var field = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < csv.Length; i++)
        {
            char c = csv[i];
            // Inside quotes, a doubled quote adds one literal quote and skips its pair.
            if (quoted && c == '"' && i + 1 < csv.Length && csv[i + 1] == '"') { field.Append('"'); i++; }
            else if (c == '"') quoted = !quoted;
            else if (!quoted && c == ',') { rows[^1].Add(field.ToString()); field.Clear(); }
            else if (!quoted && c is '\n' or '\r')
            {
                // CRLF is treated as a single line end.
                if (c == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n') i++;
                rows[^1].Add(field.ToString()); field.Clear(); rows.Add(new());
            }
            else field.Append(c);
        }
        // Drops the row that the final line end opened.
        rows.RemoveAt(rows.Count - 1);
        return rows;
    }
}
