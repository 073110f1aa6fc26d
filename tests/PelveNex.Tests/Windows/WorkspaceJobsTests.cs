using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Dialogs.Internal;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using PelveNex.Services;
using PelveNex.Views;

namespace PelveNex.Tests;

/// <summary>VIX save and load, HELP, the diagnostics logs and the website long-press.</summary>
public class WorkspaceJobsTests
{
    [AvaloniaFact]
    public async Task VixSaveWritesAPreviewAheadOfTheArchiveAndTheFlagExtractsIt()
    {
        await using var s = await StandInWindow.OpenAsync();
        string saved = await SaveVixAsync(s);

        using (var zip = new ZipArchive(File.OpenRead(saved)))
            Assert.Equal(["00_Report.txt", "01_Screen.png", "02_Original.png", "03_Parameters.json", "04_System.json"],
                zip.Entries.Select(entry => entry.FullName).Order());
        Assert.Equal(640, VixArchiveService.Load(saved).State.OriginalPixelWidth);

        string thumbnail = saved + ".png";
        Assert.Equal(0, RunProgram(null, "--vix-thumbnail", saved, thumbnail).ExitCode);
        byte[] preview = File.ReadAllBytes(thumbnail);
        // Bytes 16 to 19 of a PNG hold the big-endian width from its IHDR chunk, so this reads the
        // preview width without decoding the image.
        Assert.Equal(640, BinaryPrimitives.ReadInt32BigEndian(preview.AsSpan(16)));
        // The extracted thumbnail must equal the leading bytes of the .vix file itself, which
        // shows the preview is stored ahead of the zip data.
        Assert.Equal(preview, File.ReadAllBytes(saved)[..preview.Length]);
    }

    [AvaloniaFact]
    public async Task VixLoadRestoresTheStateOrLocksTheSavedImageAndRefusesAnotherSchema()
    {
        await using var s = await StandInWindow.OpenAsync();
        string saved = await SaveVixAsync(s);
        var loaded = VixArchiveService.Load(saved);
        // Record copies change one value in each of several sections. The result is written to a
        // new archive, so every restored value below differs from what the live window showed
        // before.
        var state = loaded.State with
        {
            ImageProcessing = loaded.State.ImageProcessing with { Mode = "Gray" },
            Measurement = loaded.State.Measurement with { Items = [new() { Kind = "Distance", Points = [new() { X = 100, Y = 100 }, new() { X = 300, Y = 100 }] }] },
            Calibration = loaded.State.Calibration with { MillimetresPerPixel = 0.01 },
            WorkspaceState = loaded.State.WorkspaceState with { ActiveWorkspace = "MEAS" },
            HardwareAndCapture = loaded.State.HardwareAndCapture with { FocusPosition = 12345, LedLevel = 100 }
        };
        string edited = saved.Replace(".vix", "-edited.vix"), other = saved.Replace(".vix", "-other.zip");
        VixArchiveService.Save(edited, loaded.OriginalPng, loaded.ScreenPng, state, loaded.System);
        // This second archive holds only a parameters entry with a foreign schema, which the load
        // must refuse.
        using (var zip = ZipFile.Open(other, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("03_Parameters.json").Open()))
            writer.Write("""{ "Schema": "com.example.other" }""");

        await PickAsync(s, "VixLoadButton", other);
        await s.WaitUntilAsync(() => s.Text("VixStatusText")!.Contains("Unsupported VIX schema"), "the refusal");
        // A refused file must not open the load-options dialog, so no owned window remains.
        Assert.Empty(s.Window.OwnedWindows);

        // RESTORE STATE ONLY with the Focus and LED restore: the live image stays.
        await PickAsync(s, "VixLoadButton", edited);
        var dialog = await OptionsDialogAsync(s);
        // The selection relies on the dialog's control order. The last radio button is taken as
        // the state-only choice, and the single check box as the Focus and LED restore.
        dialog.GetLogicalDescendants().OfType<RadioButton>().Last().IsChecked = true;
        dialog.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = true;
        Restore(dialog);
        await s.WaitUntilAsync(() => s.Text("VixStatusText")!.StartsWith("Loaded"), "the state restore");
        Assert.Contains("state only", s.Text("VixStatusText"));
        Assert.False(s.Control<Border>("LoadedMediaBanner").IsVisible);
        Assert.Contains("GRAY", s.Text("ImageModeStatusText"));
        Assert.Contains("0.01 mm/px", s.Text("CalibrationStatusText"));
        // The window keeps measurements in the private _measurements field, read here by
        // reflection. The one Distance item written into the state must come back as exactly one
        // entry.
        Assert.Single((System.Collections.IList)typeof(MainWindow).GetField("_measurements", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(s.Window)!);
        Assert.True(s.Control<Border>("MeasurementToolsPanel").IsVisible);
        string controller = File.ReadAllText(Environment.GetEnvironmentVariable("UMVIEWER_STUB_STATE")!);
        Assert.Contains("focus=12345", controller);
        Assert.Contains("led=100", controller);

        // LOAD SAVED IMAGE & LOCK (the default): the saved original replaces the live camera, frozen.
        await PickAsync(s, "VixLoadButton", edited);
        // Pressing RESTORE without touching any option takes the dialog's default choice.
        Restore(await OptionsDialogAsync(s));
        await s.WaitUntilAsync(() => s.Text("VixStatusText")!.StartsWith("Loaded"), "the image load");
        Assert.Contains("saved image LOCKED", s.Text("VixStatusText"));
        Assert.Equal("FILE VIX", s.Text("CameraBadgeText"));
        Assert.Equal("LOADED VIX ORIGINAL • FROZEN", s.Text("LoadedMediaTitleText"));
        Assert.Contains("0.01 mm/px", s.Text("CalibrationStatusText"));
    }

    [AvaloniaFact]
    public async Task HelpShowsEachLanguageFileAndPagesThroughItsChapters()
    {
        // Neither camera nor controller is needed, and waitForLive is off so opening does not wait
        // for a live frame.
        await using var s = await StandInWindow.OpenAsync(camera: null, controller: false, waitForLive: false);
        s.Click("HelpMainButton");
        var chapters = s.Control<ListBox>("HelpChapterList");
        string[] locales = ["en", "zh-TW", "ja", "ko"];
        for (int language = 0; language < locales.Length; language++)
        {
            s.Control<ComboBox>("HelpLanguageSelector").SelectedIndex = language;
            // The expected titles and labels come from the program's own help JSON assets, reached
            // relative to the stubs folder.
            using var help = JsonDocument.Parse(File.ReadAllText(Path.Combine(StandInWindow.Stubs, "../src/Assets/Help", $"help.{locales[language]}.json")));
            string?[] titles = help.RootElement.GetProperty("chapters").EnumerateArray().Select(c => c.GetProperty("title").GetString()).ToArray();
            Assert.Equal(titles, chapters.ItemsSource!.Cast<string>());
            Assert.Equal(help.RootElement.GetProperty("labels").GetProperty("language").GetString(), s.Text("HelpLanguageLabelText"));
            // A change of language keeps the chapter (the last one, where the previous language ended).
            Assert.Equal(language == 0 ? titles[0] : titles[^1], s.Text("HelpChapterTitleText"));
            // For the first language the walk starts at chapter 0, so one Previous click on the
            // first chapter must leave it showing. For later languages it starts one before the
            // last chapter, because the language change kept the last chapter shown.
            for (int chapter = language == 0 ? 0 : titles.Length - 2; chapter >= 0; chapter--)
            {
                s.Click("HelpPreviousButton");
                Assert.Equal(titles[chapter], s.Text("HelpChapterTitleText"));
            }
            Assert.False(s.Control<Button>("HelpPreviousButton").IsEnabled);
            // Next then walks from the first chapter to the last, where Next must be disabled.
            // That last chapter is where the following language starts.
            for (int chapter = 1; chapter < titles.Length; chapter++)
            {
                s.Click("HelpNextButton");
                Assert.Equal(titles[chapter], s.Text("HelpChapterTitleText"));
            }
            Assert.False(s.Control<Button>("HelpNextButton").IsEnabled);
            // Every language draws; Korean's font (none ships in Assets) falls back to the default.
            Assert.NotNull(s.Window.CaptureRenderedFrame());
        }
        // The list selection also drives the shown title. This needs at least three chapters in
        // the Korean file, the language still selected after the loop.
        chapters.SelectedIndex = 2;
        Assert.Equal(chapters.SelectedItem, s.Text("HelpChapterTitleText"));
    }

    [Fact]
    public async Task CrashLogAndPerformanceLogAreWritten()
    {
        // A fresh temp folder serves as XDG_DATA_HOME, so the single crash log found below can
        // only come from this run.
        string home = Directory.CreateTempSubdirectory("diagnostics-").FullName;
        // A thumbnail source that does not exist ends Main with an exception, which the crash log records.
        using (var crashed = RunProgram(home, "--vix-thumbnail", Path.Combine(home, "missing.vix"), Path.Combine(home, "out.png")))
            Assert.NotEqual(0, crashed.ExitCode);
        // The log may sit in a subfolder of the data home, so all directories are searched and
        // exactly one file is expected.
        string crashLog = File.ReadAllText(Directory.GetFiles(home, "crash.log", SearchOption.AllDirectories).Single());
        Assert.Contains("context: Program.Main fatal exception", crashLog);
        Assert.Contains("FileNotFoundException", crashLog);

        // With UMVIEWER_PERF=1 the window's heartbeat reaches the performance log (flushed every 5 s).
        string perfLog = Path.Combine(home, "perf.log");
        // xvfb-run -a gives the full window a virtual display on a free display number. The serial
        // port points to a path in the temp folder that does not exist.
        var start = new ProcessStartInfo("xvfb-run") { ArgumentList = { "-a", "dotnet", typeof(App).Assembly.Location } };
        start.Environment["UMVIEWER_PERF"] = "1";
        start.Environment["UMVIEWER_PERF_LOG"] = perfLog;
        start.Environment["XDG_DATA_HOME"] = home;
        start.Environment["UMVIEWER_SERIAL_PORT"] = Path.Combine(home, "no-port");
        using var program = Process.Start(start)!;
        try
        {
            var waited = Stopwatch.StartNew();
            // Polls every 200 ms for up to 60 s. If the deadline passes, the asserts below report
            // what is missing.
            while (!(File.Exists(perfLog) && File.ReadAllText(perfLog).Contains("ui.heartbeat_interval_ms")) && waited.Elapsed < TimeSpan.FromSeconds(60))
                await Task.Delay(200);
            Assert.Contains("# session pid=", File.ReadAllText(perfLog));
            Assert.Contains("ui.heartbeat_interval_ms", File.ReadAllText(perfLog));
        }
        finally
        {
            // Killing the entire tree ends both xvfb-run and the program under it, even when an
            // assert has failed.
            program.Kill(entireProcessTree: true);
        }
    }

    [AvaloniaFact]
    public async Task WebsiteOpensOnlyAfterAThreeSecondHoldWithoutMoving()
    {
        await using var s = await StandInWindow.OpenAsync();
        // With the camera stopped the headless input calls return at once (with live frames they can
        // take seconds, longer than the hold).
        s.Click("CameraStopButton");
        await s.WaitUntilAsync(() => s.Text("CameraBadgeText") != "CAM Live", "the camera to stop");
        // Process.Start hands a URL to xdg-open; a recorder made here takes its place.
        string bin = Directory.CreateTempSubdirectory("opener-").FullName, opened = Path.Combine(bin, "opened");
        // The script appends its first argument as a line to the opened file, so each press that
        // opened the site leaves one URL line.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // PATH is changed for the whole process; StandInWindow puts back the PATH it saved when it
        // is disposed.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        var logo = s.Window.GetVisualDescendants().OfType<TextBlock>().First(text => text.Text == "PelveNex");
        // The press goes to the centre of the logo text, converted into window coordinates for the
        // headless mouse calls.
        var at = logo.TranslatePoint(new Point(logo.Bounds.Width / 2, logo.Bounds.Height / 2), s.Window)!.Value;

        s.Window.MouseDown(at, MouseButton.Left);
        // The first press moves 13 px and is held for 3.3 s. The second stays still but is
        // released after 1 s. The 2.5 s wait leaves either of them time to open the site before
        // the check.
        s.Window.MouseMove(at + new Point(13, 0));
        await Task.Delay(3300);
        s.Window.MouseUp(at, MouseButton.Left);
        s.Window.MouseDown(at, MouseButton.Left);
        await Task.Delay(1000);
        s.Window.MouseUp(at, MouseButton.Left);
        await Task.Delay(2500);
        Assert.False(File.Exists(opened), "a moved or early-released press opened the website");

        s.Window.MouseDown(at, MouseButton.Left);
        // An 8 px move must still count as holding still, unlike the 13 px one. The hold is kept
        // until the site opens, within 10 s.
        s.Window.MouseMove(at + new Point(8, 0));
        await s.WaitUntilAsync(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0, "the website", 10);
        s.Window.MouseUp(at, MouseButton.Left);
        Assert.Equal("https://www.maker.example\n", File.ReadAllText(opened));
    }

    private static async Task<string> SaveVixAsync(StandInWindow s)
    {
        // Saves to case.vix in a new temp folder through the VIX panel's file picker, and returns
        // once the status reports Saved.
        string saved = Path.Combine(Directory.CreateTempSubdirectory("vix-window-").FullName, "case.vix");
        s.Click("VixMainButton");
        await PickAsync(s, "VixSaveButton", saved);
        await s.WaitUntilAsync(() => s.Text("VixStatusText")!.StartsWith("Saved"), "the VIX save");
        return saved;
    }

    /// <summary>Clicks the button and answers the managed file picker it opens with the path.</summary>
    private static async Task PickAsync(StandInWindow s, string button, string path)
    {
        s.Click(button);
        ManagedFileChooserViewModel? picker = null;
        // The chooser is found through the DataContext of the owned windows, and each poll stores
        // the match in picker.
        await s.WaitUntilAsync(() => (picker = s.Window.OwnedWindows.Select(w => w.DataContext)
            .OfType<ManagedFileChooserViewModel>().FirstOrDefault()) is not null, "the file picker");
        // An existing file is chosen by navigating to its folder and selecting its item, as a load
        // needs. A path not yet on disk is typed as the file name and confirmed, as a save needs.
        if (File.Exists(path))
        {
            picker!.Navigate(Path.GetDirectoryName(path), null);
            picker.SelectSingleFile(picker.Items.First(item => item.Path == path));
        }
        else
        {
            picker!.FileName = path;
            picker.Ok();
        }
    }

    private static async Task<VixLoadOptionsDialog> OptionsDialogAsync(StandInWindow s)
    {
        VixLoadOptionsDialog? dialog = null;
        await s.WaitUntilAsync(() => (dialog = s.Window.OwnedWindows.OfType<VixLoadOptionsDialog>().FirstOrDefault()) is not null, "the VIX LOAD options");
        return dialog!;
    }

    private static void Restore(VixLoadOptionsDialog dialog) => dialog.GetLogicalDescendants().OfType<Button>()
        .First(button => (string?)button.Content == "RESTORE").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Runs the program with the arguments (and XDG_DATA_HOME when given) to its end.</summary>
    private static Process RunProgram(string? dataHome, params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true };
        start.ArgumentList.Add(typeof(App).Assembly.Location);
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        if (dataHome is not null) start.Environment["XDG_DATA_HOME"] = dataHome;
        var process = Process.Start(start)!;
        // Only standard error is redirected, and it is read to its end before WaitForExit. The
        // exited process is returned so the caller can read its exit code and dispose it.
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process;
    }
}
