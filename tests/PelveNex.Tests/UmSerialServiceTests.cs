using System.Diagnostics;
using System.Runtime.CompilerServices;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Tests;

/// <summary>Runs the controller stand-in on a pseudo-terminal under unique temp paths.</summary>
public sealed class ControllerStandIn : IDisposable
{
    private readonly Process _process;
    private readonly string _folder = Directory.CreateTempSubdirectory("pelvenex-serial-").FullName;

    public ControllerStandIn()
    {
        // stderr is redirected and drained by an empty handler so the script cannot block on a
        // full pipe. stdout is kept for reading the port line.
        var start = new ProcessStartInfo("bash") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(StartScript());
        // Both paths lie in the unique temp folder, so separate fixtures never share a port or a
        // state file. The state variable has the same name the scene program reads focus and LED
        // values from.
        start.Environment["UMVIEWER_SERIAL_PORT"] = Path.Combine(_folder, "ttyUM0");
        start.Environment["UMVIEWER_STUB_STATE"] = Path.Combine(_folder, "controller.state");
        _process = Process.Start(start)!;
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        var line = _process.StandardOutput.ReadLineAsync();
        // Allows up to 180 s for the first output line. An ended stream (null) fails in the same
        // way as a timeout.
        if (!line.Wait(TimeSpan.FromSeconds(180)) || line.Result is null)
            throw new InvalidOperationException("The controller stand-in did not print its port.");
        Port = line.Result;
    }

    public string Port { get; }

    private static string StartScript([CallerFilePath] string here = "")
    {
        const string script = "stubs/controller/start";
        // Walks up from this source file's folder, then from the working directory, and takes the
        // first ancestor that contains stubs/controller/start.
        for (var dir = Path.GetDirectoryName(here); dir is not null; dir = Path.GetDirectoryName(dir))
            if (File.Exists(Path.Combine(dir, script))) return Path.Combine(dir, script);
        for (var dir = Environment.CurrentDirectory; dir is not null; dir = Path.GetDirectoryName(dir))
            if (File.Exists(Path.Combine(dir, script))) return Path.Combine(dir, script);
        throw new FileNotFoundException("The controller stand-in was not found.", script);
    }

    public void Dispose()
    {
        // Kills the script and everything it started, then waits so the folder is no longer in use
        // when it is deleted.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        Directory.Delete(_folder, recursive: true);
    }
}

/// <summary>
/// Tests in this collection never run alongside other collections.
/// </summary>
[CollectionDefinition(nameof(SerialPortSetting), DisableParallelization = true)]
public sealed class SerialPortSetting;

/// <summary>UMVIEWER_SERIAL_PORT is process-wide, so these tests run apart from the others.</summary>
[Collection(nameof(SerialPortSetting))]
public sealed class UmSerialServiceTests(ControllerStandIn controller) : IClassFixture<ControllerStandIn>
{
    /// <summary>
    /// Reports synchronously on the caller's thread, unlike Progress&lt;T&gt;, which posts its
    /// callback elsewhere, so each report is seen as it happens.
    /// </summary>
    private sealed class Inline<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    private async Task<UmSerialService> OpenReadyAsync(
        IProgress<UmControllerIdentity>? identity = null,
        TaskCompletionSource<UmControllerStatus>? ready = null)
    {
        // Set before the service is built, so the service uses the fixture's port.
        Environment.SetEnvironmentVariable("UMVIEWER_SERIAL_PORT", controller.Port);
        var serial = new UmSerialService();
        ready ??= new TaskCompletionSource<UmControllerStatus>();
        // The open must return a status with initialisation complete. The first status report
        // completes ready, which is awaited for at most 10 s.
        var status = await serial.OpenFirstAsync(null, TestContext.Current.CancellationToken, identity,
            new Inline<UmControllerStatus>(s => ready.TrySetResult(s)));
        Assert.True(status.InitializationComplete);
        await ready.Task.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken);
        Assert.True(serial.IsControlReady);
        return serial;
    }

    [Fact]
    public async Task Open_reports_identity_and_then_control_ready()
    {
        UmControllerIdentity? identity = null;
        var ready = new TaskCompletionSource<UmControllerStatus>();
        var serial = await OpenReadyAsync(new Inline<UmControllerIdentity>(i => identity = i), ready);

        Assert.NotNull(identity);
        Assert.Equal(controller.Port, identity.PortName);
        Assert.Equal(serial.ControllerSerialNumber, identity.SerialNumber);
        Assert.True(identity.ParametersComplete);
        Assert.True((await ready.Task).RemoteControlEnabled);
        // The access rule: only serial numbers starting with "UM" give a verified identity.
        Assert.Null(serial.VerifiedIdentity);
        await serial.CloseAsync();
        Assert.False(serial.IsConnected);
    }

    [Fact]
    public async Task Assigned_focus_settles_on_target()
    {
        var serial = await OpenReadyAsync();
        // Picks a target far from the current position: 12345 when the position is above 20000,
        // otherwise 23456.
        var target = await serial.ReadFocusPositionAsync(TestContext.Current.CancellationToken) > 20000 ? 12345 : 23456;
        await serial.AssignFocusPositionAsync(target, TestContext.Current.CancellationToken);

        (int status, int motor, int focus) activity = default;
        // Polls every 100 ms, up to 100 times (about 10 s), until focus is at the target and the
        // motor value is 0.
        for (var i = 0; i < 100 && (activity.focus != target || activity.motor != 0); i++)
        {
            await Task.Delay(100, TestContext.Current.CancellationToken);
            activity = await serial.ReadFocusActivityAsync(TestContext.Current.CancellationToken);
        }

        // Only the status bits under mask 0x0D are compared.
        Assert.Equal((0x09, 0, target), (activity.status & 0x0D, activity.motor, activity.focus));
        await serial.CloseAsync();
    }

    [Fact]
    public async Task Led_level_reads_back()
    {
        var serial = await OpenReadyAsync();
        await serial.SetLedLevelAsync(77, TestContext.Current.CancellationToken);
        Assert.Equal(77, (await serial.ReadLedStateAsync()).Level);
        await serial.CloseAsync();
    }

    [Fact]
    public async Task Open_fails_without_a_device_at_the_named_port()
    {
        // A GUID-named path under temp that no device serves.
        Environment.SetEnvironmentVariable("UMVIEWER_SERIAL_PORT", Path.Combine(Path.GetTempPath(), $"no-controller-{Guid.NewGuid():N}"));
        var serial = new UmSerialService();
        // Opening must throw IOException and leave the service disconnected.
        await Assert.ThrowsAsync<IOException>(() => serial.OpenFirstAsync(null, TestContext.Current.CancellationToken, null, null));
        Assert.False(serial.IsConnected);
    }
}
