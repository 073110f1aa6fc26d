/*
 * Unit tests that each drive one service with data built on the spot: a measurement is written to
 * CSV and DXF and read back, a circle is found in a drawn image, Linux proc text is parsed, a
 * short clip is recorded through ffmpeg, and a QR code and rendered text are read from raw pixels.
 * The tests share no state. Images come from SkiaSharp drawing or a ZXing writer, so no image
 * files have to exist beforehand.
 */
using System.Windows.Media.Imaging;
using PelveNex.Models;
using PelveNex.Services;
using SkiaSharp;
using UMViewer.Windows.Imaging;
using ZXing;
using ZXing.Common;

namespace PelveNex.Tests;

public class CoreServicesTests
{
    [Fact]
    public void MeasurementsRoundTripThroughCsvAndDxfWithTheirScale()
    {
        // Each run gets a fresh temp folder, and the loop writes both formats into it and checks
        // each one on its own.
        string folder = Directory.CreateTempSubdirectory("meas-test-").FullName;
        // Points are given as 0..1 fractions of the image, and the same 800 x 600 size goes to
        // writer and reader, so the read-back X of 0.75 and Y of 0.5 must survive unchanged.
        var distance = new MeasurementItem(MeasurementTool.Distance,
            [new ImageCoordinate(0.25, 0.5), new ImageCoordinate(0.75, 0.5)], "");
        foreach (string path in new[] { Path.Combine(folder, "m.csv"), Path.Combine(folder, "m.dxf") })
        {
            bool csv = path.EndsWith(".csv");
            if (csv) MeasurementPersistenceService.WriteCsv(path, [distance], 0.01, 800, 600);
            else MeasurementPersistenceService.WriteDxf(path, [distance], 0.01, 800, 600);

            var read = csv ? MeasurementPersistenceService.ReadCsv(path, 800, 600)
                           : MeasurementPersistenceService.ReadDxf(path, 800, 600);
            // The reader is given no scale, so the 0.01 mm per pixel has to travel inside the file
            // itself.
            Assert.Equal(0.01, read.MillimetresPerPixel!.Value, 6);
            var item = Assert.Single(read.Measurements);
            Assert.Equal(MeasurementTool.Distance, item.Tool);
            Assert.Equal(0.75, item.Points[1].X, 3);
            Assert.Equal(0.5, item.Points[1].Y, 3);
        }
    }

    [Fact]
    public void AutoCircleFindsADrawnCircle()
    {
        using var bitmap = new SKBitmap(new SKImageInfo(200, 160, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawCircle(100, 80, 40, new SKPaint { Color = SKColors.Black, IsAntialias = true });
        }

        // The point (140, 80) lies on the rim of the circle drawn at (100, 80) with radius 40. The
        // 1.5 px centre tolerance and the 38..42 radius range leave room for antialiasing.
        var result = AutoCircleEngine.Detect(new BitmapSource(bitmap.Bytes, 200, 160), new System.Windows.Point(140, 80));

        Assert.True(result.Circle is not null, result.Message);
        var circle = result.Circle!;
        Assert.True(Math.Abs(circle.Centre.X - 100) < 1.5 && Math.Abs(circle.Centre.Y - 80) < 1.5, $"{circle.Centre.X},{circle.Centre.Y}");
        Assert.InRange(circle.Radius, 38, 42);
    }

    [Fact]
    public void ProcStatAndMemInfoAreParsed()
    {
        // The ten counters on the cpu line sum to 1000, and 850 of them are expected to count as
        // idle. A text with no cpu line must be rejected.
        Assert.True(LinuxSystemMetricsCollector.TryParseProcStat("cpu  100 0 50 750 100 0 0 0 0 0\ncpu0 1 2 3 4\n", out long total, out long idle));
        Assert.Equal(1000, total);
        Assert.Equal(850, idle);
        Assert.False(LinuxSystemMetricsCollector.TryParseProcStat("intr 1 2 3", out _, out _));
        // kB values are scaled by 1024: 1000 kB gives 1024000 bytes, and used is total less
        // available, (1000 - 250) * 1024 = 768000.
        Assert.True(LinuxSystemMetricsCollector.TryParseMemInfo("MemTotal: 1000 kB\nMemAvailable: 250 kB\n", out long totalBytes, out long usedBytes));
        Assert.Equal(1024000, totalBytes);
        Assert.Equal(768000, usedBytes);
    }

    [Fact]
    public async Task RecordingWritesAnAviThroughFfmpeg()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("rec-test-").FullName, "clip.avi");
        var recorder = new VideoRecordingService();
        // 64 x 48 at 15 fps. Each submitted frame is 4 bytes per pixel, which matches the 64 * 48
        // * 4 buffer below.
        recorder.Start(path, 64, 48, 15);
        var frame = new byte[64 * 48 * 4];
        // Ten frames are sent 80 ms apart, each a uniform grey stepping from 0 up to 180, so about
        // 0.8 s of input reaches the recorder.
        for (int i = 0; i < 10; i++)
        {
            Array.Fill(frame, (byte)(i * 20));
            recorder.TrySubmitFrame(frame, 64, 48, RecordingOverlaySnapshot.Empty);
            await Task.Delay(80);
        }

        var result = await recorder.StopAsync();

        Assert.NotNull(result);
        Assert.Equal((64, 48), (result!.Width, result.Height));
        // An AVI file is a RIFF container, so its first four bytes must read RIFF.
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 4));
    }

    [Fact]
    public async Task CodesAndTextAreReadFromAFrame()
    {
        var writer = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new EncodingOptions { Width = 240, Height = 240, Margin = 2 }
        };
        var qr = writer.Write("https://example.com/pelvenex");
        // The writer's pixels go straight into the scanner, so exactly one code must be found and
        // its value must equal the encoded text.
        var codes = ViewRecognitionService.ScanCodes(qr.Pixels, qr.Width, qr.Height);
        Assert.Equal("https://example.com/pelvenex", Assert.Single(codes.Detections).Value);

        using var bitmap = new SKBitmap(new SKImageInfo(480, 120, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        using (var font = new SKFont(SKTypeface.FromFamilyName("DejaVu Sans"), 48))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawText("MICROSCOPE 42", 20, 80, font, new SKPaint { Color = SKColors.Black, IsAntialias = true });
        }

        // Black text at 48 px is drawn on a white 480 x 120 canvas. The recognised text only has
        // to contain the string, not equal it.
        var text = await ViewRecognitionService.ReadTextAsync(bitmap.Bytes, 480, 120, CancellationToken.None);
        Assert.Contains("MICROSCOPE 42", text.Text);
    }
}
