/*
 * Tests for loading stills and video, calibration metadata inside saved PNGs, frame alignment, and
 * code reading limited to a region. Inputs are made on the spot: PNGs come from TestImages, other
 * formats and a test-pattern clip come from the ffmpeg command, and synthetic BGRA buffers come
 * from the Bgra helper. The video test counts frames delivered to a callback and polls with Until
 * to follow playback through pause, resume and stop.
 */
using System.Diagnostics;
using PelveNex.Services;
using SkiaSharp;
using ZXing;
using ZXing.QrCode;

namespace PelveNex.Tests;

public class MediaServicesTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test writes into its own temp
    /// folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("media-test-").FullName;

    [Fact]
    public async Task PngJpegAndTiffDecodeToTheirSizeAsBgra()
    {
        var png = Path.Combine(_folder, "still.png");
        await File.WriteAllBytesAsync(png, TestImages.SolidPng(37, 23), TestContext.Current.CancellationToken);
        foreach (var extension in new[] { ".png", ".jpg", ".tif" })
        {
            // The JPEG and TIFF copies are converted by ffmpeg from the same 37 x 23 PNG, so every
            // format must decode to that size at 4 bytes per pixel.
            var path = Path.ChangeExtension(png, extension);
            if (extension != ".png")
                TestImages.Ffmpeg("-i", png, path);
            Assert.True(LoadedMediaService.IsSupportedImage(path));
            var frame = await LoadedMediaService.DecodeStillAsync(path, TestContext.Current.CancellationToken);
            Assert.Equal((37, 23, 37 * 23 * 4), (frame.Width, frame.Height, frame.Pixels.Length));
            // Only the PNG's first pixel is compared. The default SteelBlue is RGB 70, 130, 180,
            // which in BGRA order with full alpha reads 180, 130, 70, 255.
            if (extension == ".png")
                Assert.Equal(new byte[] { 180, 130, 70, 255 }, frame.Pixels[..4]);
        }
        // An .mp4 name must be refused as a still image.
        Assert.False(LoadedMediaService.IsSupportedImage(Path.Combine(_folder, "clip.mp4")));
    }

    [Fact]
    public async Task VideoLoopsAtItsRateAndPausesResumesAndStops()
    {
        var path = Path.Combine(_folder, "clip.mp4");
        // A 1 s test pattern at 20 fps, so one pass through the clip is 20 frames.
        TestImages.Ffmpeg("-f", "lavfi", "-i", "testsrc=size=64x48:rate=20", "-t", "1", "-pix_fmt", "yuv420p", path);
        Assert.True(LoadedMediaService.IsSupportedVideo(path));
        var first = await LoadedMediaService.DecodeVideoPreviewFrameAsync(path, TestContext.Current.CancellationToken);
        Assert.Equal((64, 48), (first.Width, first.Height));

        var service = new LoadedMediaService();
        int frames = 0;
        string? failure = null;
        var clock = Stopwatch.StartNew();
        // The frame callback checks that each frame is 64 x 48 BGRA and counts it with
        // Interlocked, since it may run on a thread other than the test's. The second callback
        // keeps any failure message.
        var info = await service.StartVideoAsync(path, (pixels, width, height, position) =>
        {
            Assert.Equal(64 * 48 * 4, pixels.Length);
            Interlocked.Increment(ref frames);
            return Task.Delay(1);
        }, message => { failure = message; return Task.CompletedTask; }, TestContext.Current.CancellationToken);
        Assert.Equal((64, 48, 20.0), (info.SourceWidth, info.SourceHeight, info.FrameRate));

        // 25 frames of a 1 s clip at 20 fps: it looped, and not faster than its own rate.
        await Until(() => Volatile.Read(ref frames) >= 25);
        // Reaching 25 frames at 20 fps means 1.25 s of clip time. Requiring at least 1.1 s of wall
        // time shows the frames were paced rather than decoded as fast as possible.
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(1.1), clock.Elapsed.ToString());
        Assert.True(service.IsPlaying);

        // Pause reports whether it changed anything: true the first time, false when playback is
        // already paused.
        Assert.True(service.Pause());
        Assert.False(service.Pause());
        Assert.False(service.IsPlaying);
        // The 150 ms wait lets any frame already in flight arrive before the count is taken. The
        // following 400 ms must then add none.
        await Task.Delay(150, TestContext.Current.CancellationToken);
        int paused = Volatile.Read(ref frames);
        await Task.Delay(400, TestContext.Current.CancellationToken);
        Assert.Equal(paused, Volatile.Read(ref frames));

        Assert.True(service.Resume());
        // More than three new frames prove that playback resumed.
        await Until(() => Volatile.Read(ref frames) > paused + 3);
        await service.StopAsync();
        Assert.False(service.IsPlaying);
        // After stop, resume has nothing to continue, and the frame count must stay fixed for 200
        // ms.
        Assert.False(service.Resume());
        int stopped = Volatile.Read(ref frames);
        await Task.Delay(200, TestContext.Current.CancellationToken);
        Assert.Equal(stopped, Volatile.Read(ref frames));
        // A second stop must be harmless, and no failure may have been reported at any point.
        await service.StopAsync();
        Assert.Null(failure);
    }

    [Fact]
    public void CalibrationEmbeddedInAPngReadsBackOnlyForItsSize()
    {
        var path = Path.Combine(_folder, "calibrated.png");
        var metadata = new CaptureCalibrationMetadata
        {
            CaptureKind = "Live", PixelWidth = 40, PixelHeight = 30, MillimetresPerPixel = 0.0125,
            CalibrationMarker = "MANUAL", SavedAt = DateTimeOffset.UnixEpoch
        };
        // The metadata is embedded in a 40 x 30 PNG. Reading asks for the expected size, so 40 x
        // 30 returns an equal record while 30 x 40 returns null.
        File.WriteAllBytes(path, CaptureCalibrationMetadataService.Embed(TestImages.SolidPng(40, 30), metadata));

        Assert.Equal(metadata, CaptureCalibrationMetadataService.TryRead(path, 40, 30));
        Assert.Null(CaptureCalibrationMetadataService.TryRead(path, 30, 40));
        // The embedded data must leave the PNG decodable by an ordinary decoder at its own size.
        using var decoded = SKBitmap.Decode(path);
        Assert.Equal(40, decoded.Width);

        // A screen capture drawn at 2 saved pixels per source pixel halves the mm per pixel.
        Assert.Equal(0.005, CaptureCalibrationMetadataService.CalculateSavedMillimetresPerPixel(0.01, 2.0));
        Assert.Null(CaptureCalibrationMetadataService.CalculateSavedMillimetresPerPixel(null, 1.0));
    }

    [Fact]
    public void AKnownShiftIsFoundAndTheShiftedReferenceCoversLive()
    {
        // A known shift of 9 right and 6 up, well inside the search range of 32 passed below.
        const int width = 200, height = 150, dx = 9, dy = -6;
        // Random grey in 5 x 5 blocks: 200 / 5 * (150 / 5) = 40 * 30 = 1200 blocks. Outside the
        // image, Grey returns 0.
        var blocks = new byte[width / 5 * (height / 5)];
        new Random(7).NextBytes(blocks);
        byte Grey(int x, int y) => x >= 0 && x < width && y >= 0 && y < height ? blocks[y / 5 * (width / 5) + x / 5] : (byte)0;
        var reference = Bgra(width, height, Grey);
        // Live pixel (x, y) takes the reference value at (x - 9, y + 6), so the content moves by
        // (dx, dy) and the border it uncovers is black.
        var live = Bgra(width, height, (x, y) => Grey(x - dx, y - dy));

        var result = CompareFrameService.EstimateTranslation(reference, live, width, height, 32, TestContext.Current.CancellationToken);
        Assert.Equal((dx, dy), (result.OffsetX, result.OffsetY));
        Assert.True(result.Confidence > 0.9);

        // Composing the reference shifted by the found offset must reproduce the live frame byte
        // for byte.
        var shown = CompareFrameService.Compose(reference, live, width, height, ComparePresentationMode.Reference,
            1.0, dx, dy, true, false, new byte[live.Length]);
        Assert.Equal(live, shown);
        // An already cancelled token must make the estimate throw instead of returning a result.
        Assert.Throws<OperationCanceledException>(() => CompareFrameService.EstimateTranslation(
            reference, live, width, height, 32, new CancellationToken(true)));
    }

    [Fact]
    public async Task ACodeIsReadInsideTheRegionOnly()
    {
        var writer = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new QrCodeEncodingOptions { Width = 120, Height = 120, Margin = 2 }
        };
        var qr = writer.Write("PelveNex region");
        const int width = 360, height = 160, left = 220, top = 20;
        // The canvas is white, 360 x 160. The 120 px QR is copied row by row because its rows are
        // 120 * 4 bytes long while the canvas rows are 360 * 4.
        var canvas = Bgra(width, height, (_, _) => 255);
        for (var row = 0; row < qr.Height; row++)
            Buffer.BlockCopy(qr.Pixels, row * qr.Width * 4, canvas, ((top + row) * width + left) * 4, qr.Width * 4);
        var png = TestImages.PngFromBgra(canvas, width, height);
        var options = new BarcodeRecognitionOptions { RegionMode = BarcodeRecognitionRegionMode.SolidView, RegionSize = 200 };

        // The region callback receives the image size and returns its right half, x 180 to 360,
        // which contains the code at x 220 to 340.
        var inside = await RecognitionImageBuilder.RecognizeBarcodesAsync(png,
            (w, h) => new ImageProcessingRegion(w / 2, 0, w / 2, h), "DRAWN BOX", options, TestContext.Current.CancellationToken);
        var detection = Assert.Single(inside.Detections);
        Assert.Equal("PelveNex region", detection.Value);
        // Corner points must lie within 210..350, that is, in whole-image coordinates. Measured
        // from the region they would be near 40..160.
        Assert.All(detection.Points, point => Assert.InRange(point.X, left - 10, left + qr.Width + 10));
        // The reported width is that of the whole image, not of the region, and the area label
        // passes through unchanged.
        Assert.Equal((width, "DRAWN BOX"), (inside.Width, inside.AreaLabel));

        var outside = await RecognitionImageBuilder.RecognizeBarcodesAsync(png,
            (w, h) => new ImageProcessingRegion(0, 0, w / 2, h), "DRAWN BOX", options, TestContext.Current.CancellationToken);
        // The left half, x 0 to 180, contains no code.
        Assert.Empty(outside.Detections);
    }

    /// <summary>
    /// Builds an opaque grey BGRA buffer: the same value in B, G and R, with alpha 255.
    /// </summary>
    private static byte[] Bgra(int width, int height, Func<int, int, byte> grey)
    {
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var i = (y * width + x) * 4;
                pixels[i] = pixels[i + 1] = pixels[i + 2] = grey(x, y);
                pixels[i + 3] = 255;
            }
        return pixels;
    }

    /// <summary>
    /// Checks the condition every 20 ms and fails the test once 15 s pass without it holding.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20, TestContext.Current.CancellationToken);
        }
    }
}
