// Stand-in for the microscope controller, for development and tests (not part of the program).
// Opens a pseudo-terminal, links its slave at UMVIEWER_SERIAL_PORT (default /tmp/pelvenex-stub/ttyUM0),
// prints that path on its first line and answers the line protocol written at the top of
// src/Services/UmSerialService.cs: focus 0..65535 driven at 4000 counts/s (Z- raises it), 10-count
// steps, assigned targets, a hardware autofocus that ends at UMVIEWER_STUB_SHARP_FOCUS (default 30000),
// LED level, ramps and mode, motor initialization and then Remote Mode. Focus and LED go to the state
// file UMVIEWER_STUB_STATE (default /tmp/pelvenex-stub/controller.state) for the camera stand-ins.
// Its serial number names the UM22 model, the one with LED modes, but does not start with "UM",
// so the program treats it as an unverified microscope.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

var link = Setting("UMVIEWER_SERIAL_PORT", "/tmp/pelvenex-stub/ttyUM0");
var statePath = Setting("UMVIEWER_STUB_STATE", "/tmp/pelvenex-stub/controller.state");
var sharp = int.TryParse(Environment.GetEnvironmentVariable("UMVIEWER_STUB_SHARP_FOCUS"), out var s) ? Math.Clamp(s, 0, 65535) : 30000;

int master = Native.posix_openpt(Native.O_RDWR | Native.O_NOCTTY);
if (master < 0 || Native.grantpt(master) != 0 || Native.unlockpt(master) != 0)
{
    Console.Error.WriteLine($"controller stand-in: no pseudo-terminal (errno {Marshal.GetLastPInvokeError()})");
    return 1;
}
var slavePath = Marshal.PtrToStringUTF8(Native.ptsname(master))!;
// Holding the slave open keeps the master readable while no host has the port open; raw mode
// turns off echo and line editing.
int slave = Native.open(slavePath, Native.O_RDWR | Native.O_NOCTTY);
var termios = new byte[256];
if (slave < 0 || Native.tcgetattr(slave, termios) != 0)
{
    Console.Error.WriteLine($"controller stand-in: cannot open {slavePath} (errno {Marshal.GetLastPInvokeError()})");
    return 1;
}
Native.cfmakeraw(termios);
Native.tcsetattr(slave, 0, termios);

Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(link))!);
Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(statePath))!);
File.Delete(link);
File.CreateSymbolicLink(link, slavePath);
void RemoveLink()
{
    if (new FileInfo(link).LinkTarget == slavePath)
        File.Delete(link);
}
using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => RemoveLink());
using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, _ => RemoveLink());
Console.WriteLine(link);

var device = new Device(sharp, statePath);
using var ticker = new Timer(_ => device.Tick(), null, 0, 20);
var buffer = new byte[256];
var line = new StringBuilder();
while (true)
{
    var count = (int)Native.read(master, buffer, buffer.Length);
    if (count < 0 && Marshal.GetLastPInvokeError() == 4)
        continue;
    if (count <= 0)
        break;
    for (var i = 0; i < count; i++)
    {
        if (buffer[i] != '\n')
        {
            if (buffer[i] != '\r')
                line.Append((char)buffer[i]);
            continue;
        }
        var reply = Encoding.ASCII.GetBytes(device.Handle(line.ToString()) + "\n");
        line.Clear();
        Native.write(master, reply, reply.Length);
    }
}
RemoveLink();
return 0;

static string Setting(string name, string fallback) =>
    Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;

/// <summary>The controller's state, advanced by elapsed time on every tick and command.</summary>
sealed class Device(int sharp, string statePath)
{
    private const double Speed = 4000, AutofocusSpeed = 12000, LedSpeed = 120, InitSeconds = 0.8, RemoteDelay = 0.3;
    private const int Max = 65535, Step = 10;
    private readonly object _lock = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _last, _position = 20000, _led = 128;
    private double? _target, _remoteAt;
    private int _drive, _ledRamp, _mode;
    private bool _initialized, _remote, _autofocus;
    private string? _written;

    public void Tick()
    {
        lock (_lock)
        {
            Advance();
            WriteState();
        }
    }

    public string Handle(string line)
    {
        lock (_lock)
        {
            Advance();
            var reply = Execute(line.Trim().ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
            WriteState();
            return reply;
        }
    }

    private string Execute(string[] words)
    {
        if (words.Length == 0)
            return "ERR empty command";
        var arg = words.Length > 1 ? words[1] : string.Empty;
        if (words[0] == "STATUS")
            return Status();
        if (words[0] == "REMOTE")
        {
            if (!_initialized)
                return "ERR motor initialization not complete";
            _remoteAt ??= _clock.Elapsed.TotalSeconds + RemoteDelay;
            return "OK";
        }
        if (!_remote)
            return "ERR remote mode off";

        switch (words[0])
        {
            case "ZPLUS" or "ZMINUS":
                var direction = words[0] == "ZPLUS" ? -1 : 1;
                if (arg == "1") { Halt(); _drive = direction; }
                else if (arg == "0") { if (_drive == direction) Halt(); }
                else if (arg == "STEP") { Halt(); _target = Math.Clamp(_position + (direction * Step), 0, Max); }
                else return "ERR bad argument";
                return "OK";
            case "GOTO" when int.TryParse(arg, out var target) && target is >= 0 and <= Max:
                Halt();
                _target = target;
                return "OK";
            case "AF":
                Halt();
                _target = sharp;
                _autofocus = true;
                return "OK";
            case "STOP":
                Halt();
                _ledRamp = 0;
                _led = Math.Round(_led);
                return "OK";
            case "LEDUP" or "LEDDOWN" when arg is "1" or "0":
                var ramp = words[0] == "LEDUP" ? 1 : -1;
                if (arg == "1") _ledRamp = ramp;
                else if (_ledRamp == ramp) { _ledRamp = 0; _led = Math.Round(_led); }
                return "OK";
            case "LED" when int.TryParse(arg, out var level) && level is >= 0 and <= 255:
                _ledRamp = 0;
                _led = level;
                return "OK";
            case "LEDMODE" when int.TryParse(arg, out var mode) && mode is >= 0 and <= 6:
                _mode = mode;
                return "OK";
            default:
                return $"ERR bad command {string.Join(' ', words)}";
        }
    }

    private void Halt()
    {
        _drive = 0;
        _target = null;
        _autofocus = false;
        _position = Math.Round(_position);
    }

    private void Advance()
    {
        var now = _clock.Elapsed.TotalSeconds;
        var elapsed = now - _last;
        _last = now;
        _initialized |= now >= InitSeconds;
        _remote |= _remoteAt is { } at && now >= at;
        if (_target is { } target)
        {
            var distance = (_autofocus ? AutofocusSpeed : Speed) * elapsed;
            if (Math.Abs(target - _position) <= distance)
            {
                _position = target;
                _target = null;
                _autofocus = false;
            }
            else
            {
                _position += Math.Sign(target - _position) * distance;
            }
        }
        else if (_drive != 0)
        {
            _position = Math.Clamp(_position + (_drive * Speed * elapsed), 0, Max);
        }
        if (_ledRamp != 0)
            _led = Math.Clamp(_led + (_ledRamp * LedSpeed * elapsed), 0, 255);
    }

    private string Status()
    {
        int position = (int)Math.Round(_position), led = (int)Math.Round(_led);
        var atEnd = (_drive < 0 && position == 0) || (_drive > 0 && position == Max);
        var motor = !_initialized ? 1 : _autofocus ? 3 : _target is not null ? 2 : _drive != 0 && !atEnd ? 1 : 0;
        var bits = (_initialized ? 0x01 : 0) | (led == 0 ? 0x02 : 0) | (_autofocus ? 0x04 : 0) | (_remote ? 0x08 : 0);
        return $"OK sn=PX-UM22-STUB-0001 st={bits} motor={motor} af={(_autofocus ? 1 : 0)} pos={position} max={Max} " +
               $"led={led} ledmax=255 ledmode={_mode} lens=1 mag=10 afarea=3 fw=01.02.0A";
    }

    private void WriteState()
    {
        var text = $"focus={(int)Math.Round(_position)}\nled={(int)Math.Round(_led)}\nledmax=255\nledmode={_mode}\n";
        if (text == _written)
            return;
        var temp = statePath + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, statePath, overwrite: true);
        _written = text;
    }
}

static class Native
{
    public const int O_RDWR = 2, O_NOCTTY = 0x100;

    [DllImport("libc", SetLastError = true)] public static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] public static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] public static extern int unlockpt(int fd);
    [DllImport("libc")] public static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] public static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] public static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] public static extern void cfmakeraw(byte[] termios);
    [DllImport("libc", SetLastError = true)] public static extern int tcsetattr(int fd, int action, byte[] termios);
    [DllImport("libc", SetLastError = true)] public static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] public static extern nint write(int fd, byte[] buffer, nint count);
}
