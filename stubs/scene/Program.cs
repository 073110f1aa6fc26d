// Stand-in picture source for development and tests (not part of the program).
// scene W H FPS [FRAMES]: writes raw rgb24 frames to stdout. The scene (grid, rulers, a star
// target, text-like marks, coloured cells) is rendered once; each frame is blurred by
// |focus - sharp| and scaled in brightness by led/ledmax, read from the controller stand-in's
// state file (UMVIEWER_STUB_STATE, default /tmp/pelvenex-stub/controller.state).
using System.Diagnostics;

if (args.Length < 3 || !int.TryParse(args[0], out var w) || !int.TryParse(args[1], out var h)
    || !double.TryParse(args[2], System.Globalization.CultureInfo.InvariantCulture, out var fps) || w < 1 || h < 1 || fps <= 0)
{
    Console.Error.WriteLine("usage: scene W H FPS [FRAMES]");
    return 2;
}
long frames = args.Length > 3 && long.TryParse(args[3], out var n) ? n : long.MaxValue;
var statePath = Environment.GetEnvironmentVariable("UMVIEWER_STUB_STATE") is { Length: > 0 } p ? p : "/tmp/pelvenex-stub/controller.state";
var sharp = int.TryParse(Environment.GetEnvironmentVariable("UMVIEWER_STUB_SHARP_FOCUS"), out var s) ? s : 30000;

var scene = Render(w, h);
var tmp = new byte[scene.Length];
var frame = new byte[scene.Length];
var lut = new byte[256];
// Not Console.OpenStandardOutput: that stream ignores a closed pipe, and the scene must end with its reader.
using var stdout = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(1, false), FileAccess.Write, 1);
var clock = Stopwatch.StartNew();
try
{
    for (long i = 0; i < frames; i++)
    {
        var (focus, led, ledMax) = ReadState(statePath, sharp);
        var gain = ledMax > 0 ? 0.1 + 1.4 * Math.Clamp(led / ledMax, 0, 1) : 1.0;
        for (var v = 0; v < 256; v++) lut[v] = (byte)Math.Clamp((int)(v * gain + 0.5), 0, 255);
        var radius = Math.Min(12.0, Math.Abs(focus - sharp) / 1000.0);
        Blur(scene, tmp, frame, w, h, radius);
        for (var k = 0; k < frame.Length; k++) frame[k] = lut[frame[k]];
        stdout.Write(frame);
        stdout.Flush();
        var wait = (i + 1) * 1000.0 / fps - clock.Elapsed.TotalMilliseconds;
        if (wait > 1) Thread.Sleep((int)wait);
    }
}
catch (IOException) { } // reader went away
return 0;

static (double Focus, double Led, double LedMax) ReadState(string path, int sharp)
{
    double focus = sharp, led = 128, ledMax = 255;
    try
    {
        foreach (var line in File.ReadAllLines(path))
        {
            var eq = line.IndexOf('=');
            if (eq < 0 || !double.TryParse(line[(eq + 1)..], System.Globalization.CultureInfo.InvariantCulture, out var v)) continue;
            switch (line[..eq].Trim())
            {
                case "focus": focus = v; break;
                case "led": led = v; break;
                case "ledmax": ledMax = v; break;
            }
        }
    }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
    return (focus, led, ledMax);
}

// Separable box blur with a fractional radius: the two pixels just outside the integer window get
// the fractional weight, so sharpness changes smoothly with focus.
static void Blur(byte[] src, byte[] tmp, byte[] dst, int w, int h, double radius)
{
    var r = (int)radius;
    var f = (int)((radius - r) * 256);
    if (r == 0 && f == 0) { Buffer.BlockCopy(src, 0, dst, 0, src.Length); return; }
    var div = 256 * (2 * r + 1) + 2 * f;
    Parallel.For(0, h, y => Pass(src, tmp, y * w * 3, 3, w, r, f, div));
    Parallel.For(0, w, x => Pass(tmp, dst, x * 3, w * 3, h, r, f, div));
}

static void Pass(byte[] src, byte[] dst, int start, int stride, int len, int r, int f, int div)
{
    for (var c = 0; c < 3; c++)
    {
        var o = start + c;
        int At(int i) => src[o + Math.Clamp(i, 0, len - 1) * stride];
        var sum = 0;
        for (var i = -r; i <= r; i++) sum += At(i);
        for (var i = 0; i < len; i++)
        {
            var edge = At(i - r - 1) + At(i + r + 1);
            dst[o + i * stride] = (byte)((sum * 256 + edge * f + div / 2) / div);
            sum += At(i + r + 1) - At(i - r);
        }
    }
}

static byte[] Render(int w, int h)
{
    var img = new byte[w * h * 3];
    var rnd = new Random(7);
    void Put(int x, int y, int r, int g, int b)
    {
        if ((uint)x >= (uint)w || (uint)y >= (uint)h) return;
        var i = (y * w + x) * 3;
        img[i] = (byte)r; img[i + 1] = (byte)g; img[i + 2] = (byte)b;
    }
    // Paper-like background with a soft vignette.
    for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
        {
            double dx = (x - w / 2.0) / w, dy = (y - h / 2.0) / h;
            var v = 1.0 - 0.5 * (dx * dx + dy * dy);
            Put(x, y, (int)(200 * v), (int)(190 * v), (int)(165 * v));
        }
    // Coloured cells.
    for (var k = 0; k < 40; k++)
    {
        int cx = rnd.Next(w), cy = rnd.Next(h), rad = 6 + rnd.Next(Math.Max(2, Math.Min(w, h) / 14));
        int cr = 90 + rnd.Next(120), cg = 60 + rnd.Next(120), cb = 80 + rnd.Next(120);
        for (var y = cy - rad; y <= cy + rad; y++)
            for (var x = cx - rad; x <= cx + rad; x++)
            {
                var d2 = (x - cx) * (x - cx) + (y - cy) * (y - cy);
                if (d2 <= rad * rad) Put(x, y, d2 >= (rad - 2) * (rad - 2) ? cr / 3 : cr, d2 >= (rad - 2) * (rad - 2) ? cg / 3 : cg, cb);
            }
    }
    // Fine grid: a 1 px line every 8 px, a darker one every 40 px.
    for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
            if (x % 40 == 0 || y % 40 == 0) Put(x, y, 40, 40, 50);
            else if ((x % 8 == 0 || y % 8 == 0) && x > w / 2) Put(x, y, 140, 135, 120);
    // Ruler ticks along the top and left edges.
    for (var x = 0; x < w; x += 4) for (var y = 0; y < (x % 20 == 0 ? 14 : 6); y++) Put(x, y, 0, 0, 0);
    for (var y = 0; y < h; y += 4) for (var x = 0; x < (y % 20 == 0 ? 14 : 6); x++) Put(x, y, 0, 0, 0);
    // Star target in the centre.
    int sx = w / 2, sy = h / 2, sr = Math.Min(w, h) / 5;
    for (var y = sy - sr; y <= sy + sr; y++)
        for (var x = sx - sr; x <= sx + sr; x++)
        {
            double dx = x - sx, dy = y - sy;
            if (dx * dx + dy * dy > (double)sr * sr) continue;
            var white = ((int)Math.Floor((Math.Atan2(dy, dx) + Math.PI) / Math.PI * 18) & 1) == 0;
            Put(x, y, white ? 245 : 15, white ? 245 : 15, white ? 240 : 20);
        }
    // Text-like marks: rows of random 5x7 glyphs in the lower left.
    var glyphs = new bool[48][];
    for (var g = 0; g < glyphs.Length; g++) glyphs[g] = Enumerable.Range(0, 35).Select(_ => rnd.Next(100) < 45).ToArray();
    for (var row = h * 2 / 3; row + 8 < h - 4; row += 11)
        for (var x0 = 20; x0 + 6 < w / 2; x0 += 6)
        {
            if (rnd.Next(7) == 0) { x0 += 3; continue; }
            var glyph = glyphs[rnd.Next(glyphs.Length)];
            for (var i = 0; i < 35; i++) if (glyph[i]) Put(x0 + i % 5, row + i / 5, 20, 20, 30);
        }
    return img;
}
