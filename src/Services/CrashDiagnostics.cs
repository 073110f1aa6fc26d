using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelveNex.Services;

/// <summary>
/// Process-wide safety net for exceptions that originate on background threads, thread-pool tasks
/// and event delegates. This sink records <see cref="Exception.ToString"/> before the process exits.
///
/// The log intentionally lives outside the application directory. An installed Linux application
/// may be read-only, while LocalApplicationData remains writable for the current user.
/// </summary>
internal static class CrashDiagnostics
{
    private static readonly object FileLock = new();
    /// <summary>
    /// 0 until handlers are attached, then 1; Interlocked keeps concurrent callers from subscribing
    /// twice.
    /// </summary>
    private static int _registered;

    internal static string LogPath
    {
        get
        {
            // May return an empty string when no per-user data folder exists, in which case
            // logging is silently skipped.
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return string.IsNullOrWhiteSpace(localAppData)
                ? string.Empty
                : Path.Combine(localAppData, "solvemex-usb-microscope", "crash.log");
        }
    }

    internal static void RegisterGlobalHandlers()
    {
        // The first caller sets the flag and subscribes; every later call returns here, so each
        // handler fires once per fault.
        if (Interlocked.Exchange(ref _registered, 1) != 0) return;

        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    internal static void Record(string context, Exception error)
    {
        try
        {
            string path = LogPath;
            // No usable location means no log; this must not throw, because it runs inside crash
            // handlers.
            if (string.IsNullOrWhiteSpace(path)) return;

            string? directory = Path.GetDirectoryName(path);
            var builder = new StringBuilder(1024);
            builder
                .AppendLine("----- SolveMex crash diagnostic -----")
                .Append("timestamp_utc: ").AppendLine(DateTimeOffset.UtcNow.ToString("O"))
                .Append("build_version: ").AppendLine(BuildIdentity.VersionLabel)
                .Append("build_identity: ").AppendLine(BuildIdentity.InstallProof)
                .Append("process_id: ").AppendLine(Environment.ProcessId.ToString())
                .Append("managed_thread_id: ").AppendLine(Environment.CurrentManagedThreadId.ToString())
                .Append("thread_name: ").AppendLine(Thread.CurrentThread.Name ?? "(unnamed)")
                .Append("context: ").AppendLine(string.IsNullOrWhiteSpace(context) ? "(unspecified)" : context)
                .AppendLine("exception:")
                .AppendLine(error.ToString())
                .AppendLine();

            // Serialises writers so entries from concurrent faults do not interleave inside the
            // file.
            lock (FileLock)
            {
                // LogPath always contains a directory part when it is non-empty, so the
                // null-forgiving operator holds here.
                Directory.CreateDirectory(directory!);
                File.AppendAllText(path, builder.ToString(), Encoding.UTF8);
            }
        }
        catch
        {
            // A logging failure must never replace or suppress the original fault.
        }
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs eventArgs)
    {
        // ExceptionObject can be any object; wrapping keeps Record's Exception contract while
        // still logging its text.
        Exception error = eventArgs.ExceptionObject as Exception
            ?? new InvalidOperationException($"Unhandled non-Exception object: {eventArgs.ExceptionObject}");
        Record($"AppDomain.UnhandledException; terminating={eventArgs.IsTerminating}", error);
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs eventArgs)
    {
        // The exception has not necessarily escaped to the process boundary yet. Recording it does not
        // mask the original fault and restores the diagnostic context lost when a fire-and-forget task faults.
        Record("TaskScheduler.UnobservedTaskException", eventArgs.Exception);
    }
}
