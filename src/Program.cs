/*
 * Entry point that registers crash handlers and then acts on flags. A thumbnail flag extracts an
 * embedded archive preview without a UI; the build-id and version flags print text. With none of
 * these flags it starts the Avalonia desktop app.
 */
using Avalonia;
using Avalonia.Dialogs;
using PelveNex.Services;

namespace PelveNex;

sealed class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        CrashDiagnostics.RegisterGlobalHandlers();
        try
        {
        int thumbnailIndex = Array.FindIndex(args, argument =>
            string.Equals(argument, "--vix-thumbnail", StringComparison.OrdinalIgnoreCase));
        if (thumbnailIndex >= 0)
        {
            // The two arguments after the flag must exist, and extraction must succeed; otherwise
            // the exit code is 2.
            if (thumbnailIndex + 2 >= args.Length
                || !Services.VixArchiveService.TryExtractEmbeddedPreview(
                    args[thumbnailIndex + 1], args[thumbnailIndex + 2]))
                Environment.ExitCode = 2;
            return;
        }
        // The thumbnail flag is checked first, so it wins when several flags are given.
        if (Array.Exists(args, argument =>
            string.Equals(argument, "--build-id", StringComparison.OrdinalIgnoreCase)))
        {
            Console.WriteLine("V0.65 - UBUNTU AMD64 MANUAL LETTER + RESOLUTION CALIBRATION - 2026-09-08");
            return;
        }
        if (Array.Exists(args, argument =>
            string.Equals(argument, "--version", StringComparison.OrdinalIgnoreCase)))
        {
            Console.WriteLine("V0.65");
            return;
        }
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            CrashDiagnostics.Record("Program.Main fatal exception", ex);
            // The exception is recorded first and then rethrown, so the process still fails as
            // usual.
            throw;
        }
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .With(new X11PlatformOptions { WmClass = "PelveNex" })
        .WithInterFont()
        .UseManagedSystemDialogs()
        .LogToTrace();
}
