using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace PelveNex.Tests;

public class StartupTests
{
    [AvaloniaFact]
    public async Task StartupConnectsTheControllerAndShowsTheLiveCameraAtTheUnverifiedMode()
    {
        await using var session = await StandInWindow.OpenAsync();

        // After a successful startup the initialization panel is hidden, and the preview already
        // holds a 640-pixel-wide frame.
        Assert.False(session.Control<Control>("MicroscopeInitializationPanel").IsVisible);
        Assert.Equal(640, session.Control<Image>("CameraPreviewImage").Source!.Size.Width);
        var resolution = session.Control<ComboBox>("TopResolutionSelector");
        Assert.StartsWith("640x480", resolution.SelectedItem!.ToString());
        // While the mode is unverified, the resolution selector shows 640x480 and stays disabled.
        Assert.False(resolution.IsEnabled);
    }

    [Theory]
    [InlineData("--version", 0, "V0.65")]
    [InlineData("--build-id", 0, "V0.65 - UBUNTU AMD64")]
    [InlineData("--vix-thumbnail /nonexistent.vix /tmp/x.png --version", null, "")]
    public void CommandLineFlags(string arguments, int? exitCode, string output)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(typeof(PelveNex.App).Assembly.Location);
        // The flag string is split on single spaces, so no argument in these cases may contain a
        // space.
        foreach (string argument in arguments.Split(' ')) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Standard output is read to its end before WaitForExit, so a full output pipe cannot
        // stall the child.
        string stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // A null expected code means any non-zero exit passes. The thumbnail case needs a failure
        // only, whatever comes after it.
        if (exitCode is null) Assert.NotEqual(0, process.ExitCode);
        else Assert.Equal(exitCode, process.ExitCode);
        Assert.StartsWith(output, stdout);
    }

    [Fact]
    public void ThumbnailFlagExitsTwoOnAFileWithNoPreview()
    {
        string source = Path.GetTempFileName();
        // The temp file holds text rather than a PNG preview. The thumbnail flag must therefore
        // exit with code 2 and create no output file.
        File.WriteAllText(source, "not a png");
        var start = new ProcessStartInfo("dotnet", [typeof(PelveNex.App).Assembly.Location, "--vix-thumbnail", source, source + ".png"]);
        using var process = Process.Start(start)!;
        process.WaitForExit();
        Assert.Equal(2, process.ExitCode);
        Assert.False(File.Exists(source + ".png"));
    }
}
