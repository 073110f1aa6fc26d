using System.Diagnostics;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Dialogs;
using Avalonia.Headless;
using Avalonia.Interactivity;
using PelveNex.ViewModels;
using PelveNex.Views;

[assembly: AvaloniaTestApplication(typeof(PelveNex.Tests.TestAppBuilder))]
// The window tests set PATH and UMVIEWER_* for the whole process, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelveNex.Tests;

public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .WithInterFont()
        .UseManagedSystemDialogs();
}

/// <summary>
/// The main window opened as App opens it, with the controller stand-in on its port and a camera
/// stand-in ("uvc" or "rpicam") first on PATH, as stubs/run-with-stand-ins starts the program.
/// </summary>
public sealed class StandInWindow : IAsyncDisposable
{
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(SourceFolder(), "../../../stubs"));
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    private readonly ControllerStandIn? _controller;

    private StandInWindow(string? camera, bool controller)
    {
        if (camera is not null)
        {
            // The picture source builds itself on first use; that must not eat the camera's start timeout.
            using var scene = Process.Start(new ProcessStartInfo(Path.Combine(Stubs, "scene", "scene"), "2 2 1 1") { RedirectStandardOutput = true })!;
            scene.WaitForExit(TimeSpan.FromMinutes(3));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, camera) + Path.PathSeparator + _path);
        }
        else
        {
            Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");
        }

        _controller = controller ? new ControllerStandIn() : null;
        string port = _controller?.Port ?? Path.Combine(Path.GetTempPath(), $"pelvenex-no-port-{Guid.NewGuid():N}");
        Environment.SetEnvironmentVariable("UMVIEWER_SERIAL_PORT", port);
        Environment.SetEnvironmentVariable("UMVIEWER_STUB_STATE", Path.Combine(Path.GetDirectoryName(port)!, "controller.state"));
        Window = new MainWindow { DataContext = new MainViewModel() };
        Window.Show();
    }

    public MainWindow Window { get; }

    public static async Task<StandInWindow> OpenAsync(string? camera = "uvc", bool controller = true, bool waitForLive = true)
    {
        var session = new StandInWindow(camera, controller);
        if (waitForLive) await session.WaitUntilAsync(() => session.Text("CameraBadgeText") == "CAM Live" && session.Control<Image>("CameraPreviewImage").Source is not null, "the live camera");
        return session;
    }

    public T Control<T>(string name) where T : Control => Window.FindControl<T>(name)
        ?? throw new InvalidOperationException($"No control named {name}.");

    public string? Text(string name) => Control<TextBlock>(name).Text;

    public void Click(string name) => Control<Button>(name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Lets the window run (its dispatcher keeps going while this awaits) until the condition holds.</summary>
    public async Task WaitUntilAsync(Func<bool> condition, string what, int seconds = 60)
    {
        var deadline = Stopwatch.StartNew();
        while (!condition())
        {
            if (deadline.Elapsed > TimeSpan.FromSeconds(seconds))
                throw new TimeoutException($"Waited {seconds} s for {what}; status: {Text("StatusMessageText")}");
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        Window.Close();
        var closing = Stopwatch.StartNew();
        while (Window.IsVisible && closing.Elapsed < TimeSpan.FromSeconds(15)) await Task.Delay(50);
        _controller?.Dispose();
        Environment.SetEnvironmentVariable("PATH", _path);
    }

    private static string SourceFolder([CallerFilePath] string file = "") => Path.GetDirectoryName(file)!;
}
