using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Runtime.InteropServices;
using PelveNex.Models;

namespace PelveNex.Services;

// Wire protocol of the microscope controller, 115200 baud 8N1, ASCII lines ending in LF (a CR
// before it is ignored). The host sends one command line; the controller answers with one line:
// "OK" followed by space-separated key=value fields, or "ERR <text>".
//
//   STATUS           OK sn=<serial> st=<bits> motor=<byte> af=<byte> pos=<0..65535> max=<travel>
//                       led=<level> ledmax=<max> [ledmode=<0..6>] [lens=<code>] [mag=<x>]
//                       afarea=<byte> fw=<main>.<sub>.<special>   (fw parts in hex; [..] only if reported)
//   REMOTE           ask for Remote Mode; st bit 0x08 reports it once confirmed (after bit 0x01)
//   ZPLUS 1|0|STEP   drive Z+ while 1, release on 0, or one micro-step; Z+ lowers pos
//   ZMINUS 1|0|STEP  the same for Z-, which raises pos
//   GOTO <n>         move to the absolute position n and settle there
//   AF               hardware autofocus (st bit 0x04 and af != 0 while it runs)
//   STOP             stop motor, autofocus and LED ramps
//   LEDUP 1|0        ramp the LED level up while 1; LEDDOWN 1|0 ramps it down
//   LED <n>          set the LED level 0..ledmax
//   LEDMODE <n>      set the LED mode 0..6
//
// st bits: 0x01 motor initialization complete (the controller does it by itself after power-up),
// 0x02 LED off, 0x04 autofocus running, 0x08 Remote Mode. motor is 0 while the focus motor stands
// still. Motion and LED commands before Remote Mode answer ERR.

/// <summary>The microscope controller behind its CP2102 USB-UART (focus motor, LED, hardware autofocus).</summary>
public sealed class UmSerialService
{
    private const int BaudRate = 115200;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private SerialPort? _port;
    private string? _portName;
    private bool _linkLost;
    private bool _remoteConfirmed;
    private long _lastExchange;
    private CancellationTokenSource? _session;

    public bool IsConnected => _port is { IsOpen: true } && !_linkLost && IsTransportPresent;

    public bool IsControlReady => IsConnected && _remoteConfirmed;

    public bool IsTransportPresent => _portName is not null && File.Exists(_portName);

    public string? ControllerSerialNumber { get; private set; }

    /// <summary>The identity of the last controller whose serial number starts with "UM"; kept after a disconnect.</summary>
    public UmControllerIdentity? VerifiedIdentity { get; private set; }

    /// <summary>
    /// Opens the first port that answers (UMVIEWER_SERIAL_PORT, else the CP2102 among
    /// /dev/serial/by-id, else /dev/ttyUSB*), reports the identity, and returns once motor
    /// initialization is complete; Remote Mode is confirmed in the background and then reported.
    /// </summary>
    public async Task<UmControllerStatus> OpenFirstAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        IProgress<UmControllerIdentity>? identityProgress = null,
        IProgress<UmControllerStatus>? controlReadyProgress = null)
    {
        await CloseAsync();
        var ports = FindPorts();
        if (ports.Count == 0)
            throw new IOException("No CP2102 microscope controller found; connect it or set UMVIEWER_SERIAL_PORT.");

        string? lastError = null;
        foreach (var name in ports)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report($"CP2102: opening {name}...");
            UmControllerStatus status;
            try
            {
                _port = new SerialPort(name, BaudRate) { ReadTimeout = 1000, WriteTimeout = 1000, NewLine = "\n" };
                _port.Open();
                _portName = name;
                _linkLost = false;
                status = await ReadFullStatusAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                await CloseAsync();
                if (ex is OperationCanceledException)
                    throw;
                lastError = $"{name}: {ex.Message}";
                continue;
            }

            ControllerSerialNumber = status.SerialNumber;
            var identity = new UmControllerIdentity(
                status.PortName, status.SerialNumber, status.Model, status.LedLevel, status.LedMaximum,
                status.LedMode, status.LensCode, status.Magnification, status.AutofocusArea,
                status.FirmwareMain, status.FirmwareSub, status.FirmwareSpecial);
            VerifiedIdentity = status.SerialNumber.StartsWith("UM", StringComparison.OrdinalIgnoreCase) ? identity : null;
            identityProgress?.Report(identity);

            progress?.Report($"CP2102 {status.SerialNumber}: waiting for motor initialization...");
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
            try
            {
                while (!status.InitializationComplete)
                {
                    if (DateTime.UtcNow > deadline)
                        throw new TimeoutException($"Motor initialization of {status.SerialNumber} did not complete within 30 seconds.");
                    await Task.Delay(100, cancellationToken);
                    status = await ReadFullStatusAsync(cancellationToken);
                }
            }
            catch
            {
                await CloseAsync();
                throw;
            }

            _session = new CancellationTokenSource();
            _ = SuperviseAsync(controlReadyProgress, _session.Token);
            return status;
        }

        throw new IOException("No microscope controller answered: " + lastError);
    }

    /// <summary>
    /// Confirms Remote Mode, then reads the status whenever the link has been quiet for 500 ms, so
    /// that a dropped link turns IsConnected false.
    /// </summary>
    private async Task SuperviseAsync(IProgress<UmControllerStatus>? controlReadyProgress, CancellationToken cancellationToken)
    {
        try
        {
            await SendAsync("REMOTE", cancellationToken);
            for (var attempt = 0; attempt < 100 && !_remoteConfirmed; attempt++)
            {
                var status = await ReadFullStatusAsync(cancellationToken);
                if (status.RemoteControlEnabled)
                {
                    _remoteConfirmed = true;
                    controlReadyProgress?.Report(status);
                }
                else
                {
                    await Task.Delay(150, cancellationToken);
                }
            }

            while (IsConnected)
            {
                await Task.Delay(500, cancellationToken);
                if (Environment.TickCount64 - _lastExchange >= 500)
                    await SendAsync("STATUS", cancellationToken);
            }
        }
        catch
        {
            // A failed exchange has already marked the link lost; a cancelled one ends the session.
        }
    }

    /// <summary>Stops the motor if possible, then releases the port.</summary>
    public async Task CloseAsync()
    {
        _session?.Cancel();
        _session = null;
        if (IsConnected)
        {
            try { await SendAsync("STOP", CancellationToken.None); }
            catch { }
        }

        await _gate.WaitAsync();
        try
        {
            _port?.Dispose();
            _port = null;
            _remoteConfirmed = false;
            ControllerSerialNumber = null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<UmControllerStatus> ReadFullStatusAsync(CancellationToken cancellationToken = default)
    {
        var fields = await SendAsync("STATUS", cancellationToken);
        var serial = fields.GetValueOrDefault("sn", string.Empty);
        var fw = fields.GetValueOrDefault("fw", "0.0.0").Split('.');
        return new UmControllerStatus(
            _portName ?? string.Empty, serial, UmControllerStatus.ResolveModel(serial),
            Int(fields, "st") ?? 0, Int(fields, "motor") ?? 0, Int(fields, "af") ?? 0, Int(fields, "pos") ?? 0,
            Int(fields, "led") ?? 0, Int(fields, "ledmax") ?? 0, Int(fields, "ledmode"), Int(fields, "lens"), Int(fields, "mag"),
            Int(fields, "afarea") ?? 0, Hex(fw, 0), Hex(fw, 1), Hex(fw, 2));
    }

    public async Task<int> ReadFocusPositionAsync(CancellationToken cancellationToken = default) =>
        (await ReadFullStatusAsync(cancellationToken)).FocusPosition;

    /// <summary>Status bits, the motor state byte and the focus position of one read.</summary>
    public async Task<(int Status, int MainStatus, int FocusPosition)> ReadFocusActivityAsync(CancellationToken cancellationToken = default)
    {
        var status = await ReadFullStatusAsync(cancellationToken);
        return (status.Status, status.MotorState, status.FocusPosition);
    }

    public async Task<int> ReadFocusTravelMaximumAsync(CancellationToken cancellationToken = default) =>
        Int(await SendAsync("STATUS", cancellationToken), "max") ?? 65535;

    public Task AssignFocusPositionAsync(int target, CancellationToken cancellationToken = default) =>
        SendAsync($"GOTO {Math.Clamp(target, 0, 65535)}", cancellationToken);

    public Task StartZPlusAsync(CancellationToken cancellationToken = default) => SendAsync("ZPLUS 1", cancellationToken);

    public Task ReleaseZPlusAsync(CancellationToken cancellationToken = default) => SendAsync("ZPLUS 0", cancellationToken);

    public Task StartZMinusAsync(CancellationToken cancellationToken = default) => SendAsync("ZMINUS 1", cancellationToken);

    public Task ReleaseZMinusAsync(CancellationToken cancellationToken = default) => SendAsync("ZMINUS 0", cancellationToken);

    public Task StepZPlusAsync(CancellationToken cancellationToken = default) => SendAsync("ZPLUS STEP", cancellationToken);

    public Task StepZMinusAsync(CancellationToken cancellationToken = default) => SendAsync("ZMINUS STEP", cancellationToken);

    public Task StartAutofocusAsync() => SendAsync("AF", CancellationToken.None);

    public Task StopAllAsync(CancellationToken cancellationToken = default) => SendAsync("STOP", cancellationToken);

    public Task StartLedPlusAsync() => SendAsync("LEDUP 1", CancellationToken.None);

    public Task ReleaseLedPlusAsync() => SendAsync("LEDUP 0", CancellationToken.None);

    public Task StartLedMinusAsync() => SendAsync("LEDDOWN 1", CancellationToken.None);

    public Task ReleaseLedMinusAsync() => SendAsync("LEDDOWN 0", CancellationToken.None);

    /// <summary>The receipt's command timestamp is taken beside the serial write (Stopwatch ticks).</summary>
    public async Task<LedCommandReceipt> SetLedLevelAsync(int level, CancellationToken cancellationToken = default)
    {
        long written = 0;
        await SendAsync($"LED {Math.Clamp(level, 0, 255)}", cancellationToken, () => written = Stopwatch.GetTimestamp());
        return new LedCommandReceipt(written, Stopwatch.GetTimestamp());
    }

    public Task SetLedModeAsync(int mode, CancellationToken cancellationToken = default) =>
        SendAsync($"LEDMODE {mode}", cancellationToken);

    public async Task<UmLedState> ReadLedStateAsync()
    {
        var status = await ReadFullStatusAsync();
        return new UmLedState(status.LedLevel, status.LedMaximum, status.LedMode);
    }

    /// <summary>
    /// Releases the port and toggles the CP2102's USB device off and on (sysfs authorized, which
    /// needs root or a udev rule), then waits for its node to return; the caller reconnects. A port
    /// without a USB parent (a pseudo-terminal) is only released. Blocks.
    /// </summary>
    public void ResetUsb()
    {
        var name = _portName ?? FindPorts().FirstOrDefault();
        CloseAsync().GetAwaiter().GetResult();
        if (name is null || !File.Exists(name))
            return;

        var tty = Path.GetFileName(RealPath(name) ?? name);
        var device = RealPath($"/sys/class/tty/{tty}/device");
        var dir = device is null ? null : new DirectoryInfo(device);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "idVendor")))
            dir = dir.Parent;
        if (dir is null)
            return;

        var authorized = Path.Combine(dir.FullName, "authorized");
        File.WriteAllText(authorized, "0");
        Thread.Sleep(500);
        File.WriteAllText(authorized, "1");
        for (var i = 0; i < 50 && !File.Exists(name); i++)
            Thread.Sleep(100);
    }

    private static IReadOnlyList<string> FindPorts()
    {
        var configured = Environment.GetEnvironmentVariable("UMVIEWER_SERIAL_PORT");
        if (!string.IsNullOrWhiteSpace(configured))
            return [configured];
        const string byId = "/dev/serial/by-id";
        var cp2102 = Directory.Exists(byId) ? Directory.GetFiles(byId, "*CP210*").Order().ToList() : [];
        return cp2102.Count > 0 ? cp2102 : Directory.GetFiles("/dev", "ttyUSB*").Order().ToList();
    }

    /// <summary>Sends one command and returns the fields of its OK reply; throws IOException on ERR or a lost link.</summary>
    private async Task<Dictionary<string, string>> SendAsync(string command, CancellationToken cancellationToken, Action? onWrite = null)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var port = _port;
            if (port is null || !IsConnected)
                throw new IOException("The microscope controller is not connected.");
            string reply;
            try
            {
                reply = await Task.Run(() =>
                {
                    port.DiscardInBuffer();
                    port.WriteLine(command);
                    onWrite?.Invoke();
                    return port.ReadLine().Trim();
                }, CancellationToken.None);
                _lastExchange = Environment.TickCount64;
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException or UnauthorizedAccessException)
            {
                _linkLost = true;
                throw new IOException($"Controller link lost on {command.Split(' ')[0]}: {ex.Message}", ex);
            }

            if (reply.StartsWith("ERR", StringComparison.Ordinal))
                throw new IOException($"Controller refused {command}: {reply[3..].Trim()}");
            if (!reply.StartsWith("OK", StringComparison.Ordinal))
                throw new IOException($"Unexpected controller reply to {command}: {reply}");
            return reply.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Skip(1)
                .Select(field => field.Split('=', 2))
                .Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0], pair => pair[1]);
        }
        finally
        {
            _gate.Release();
        }
    }

    [DllImport("libc")]
    private static extern IntPtr realpath(string path, IntPtr resolved);

    [DllImport("libc")]
    private static extern void free(IntPtr pointer);

    private static string? RealPath(string path)
    {
        var resolved = realpath(path, IntPtr.Zero);
        if (resolved == IntPtr.Zero)
            return null;
        try { return Marshal.PtrToStringUTF8(resolved); }
        finally { free(resolved); }
    }

    private static int? Int(Dictionary<string, string> fields, string key) =>
        fields.TryGetValue(key, out var text) && int.TryParse(text, CultureInfo.InvariantCulture, out var value) ? value : null;

    private static int Hex(string[] parts, int index) =>
        index < parts.Length && int.TryParse(parts[index], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value) ? value : 0;
}
