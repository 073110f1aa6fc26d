/*
 * Records camera frames to an AVI file by piping raw BGRA pixels into the standard input of an
 * external FFmpeg process. Start launches FFmpeg and a background writer task. TrySubmitFrame is
 * called per camera frame: it rate-limits, copies the frame into a pooled array, draws measurement
 * overlays onto the copy with integer line drawing, and posts it to a one-slot channel where a
 * newer frame displaces the queued one. The writer sends the newest frame on a fixed schedule,
 * repeating the previous image when none arrived. StopAsync detaches all state under the shared
 * lock, closes the channel, cancels the writer, waits for FFmpeg to finish the file and turns
 * timeouts, write failures or a nonzero exit into exceptions.
 */
using System.Buffers;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using PelveNex.Models;

namespace PelveNex.Services;

/// <summary>
/// Manages an audio-less AVI recording through one long-lived FFmpeg process.
/// Frames are copied into a bounded queue by the UI thread so camera-buffer
/// ownership never crosses the asynchronous boundary.
/// </summary>
public sealed class VideoRecordingService : IAsyncDisposable
{
    /// <summary>
    /// Guards every mutable field below; Start, TrySubmitFrame, StopAsync and both properties read
    /// or write that state only while holding it.
    /// </summary>
    private readonly object _sync = new();
    private Process? _process;
    /// <summary>
    /// Cancelled by StopAsync to break the writer out of its delay or a pending write; disposed
    /// once FFmpeg has been waited for.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// One-slot queue between camera callbacks and the writer task; null whenever no recording is
    /// active.
    /// </summary>
    private Channel<RecordingFrame>? _frames;
    private Task? _writerTask;
    /// <summary>
    /// Collects everything FFmpeg writes to stderr so it can become the exception message on a
    /// nonzero exit.
    /// </summary>
    private Task<string>? _stderrTask;
    /// <summary>
    /// Started when recording begins and stopped at the start of StopAsync; its elapsed time is
    /// reported as the recording duration.
    /// </summary>
    private Stopwatch? _clock;
    private string? _filePath;
    private int _width;
    private int _height;
    private int _frameRate;
    /// <summary>
    /// Timestamp of the last frame accepted by TrySubmitFrame; 0 means none yet, so the first frame
    /// always passes the rate check.
    /// </summary>
    private long _lastAcceptedFrameAt;
    /// <summary>
    /// Minimum Stopwatch tick gap between accepted frames, e.g. with a 10,000,000 Hz Stopwatch at
    /// 15 fps it is 666,666 ticks, about 66.7 ms.
    /// </summary>
    private long _acceptIntervalTicks;
    private bool _isRecording;

    public bool IsRecording
    {
        get { lock (_sync) return _isRecording; }
    }

    /// <summary>
    /// Zero when not recording, because StopAsync clears the clock.
    /// </summary>
    public TimeSpan Elapsed
    {
        get { lock (_sync) return _clock?.Elapsed ?? TimeSpan.Zero; }
    }

    /// <summary>
    /// Launches FFmpeg and the writer task for one recording; throws if a recording is already
    /// active, the size is not positive and even, the frame rate is outside 1 to 60, or the path
    /// has no folder.
    /// </summary>
    public void Start(string filePath, int width, int height, int frameRate = 15)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), "Recording requires a valid camera frame size.");
        // MPEG-4 Part 2 macroblocks and yuv420p both use even dimensions. Reject unsupported
        // dimensions before starting FFmpeg instead of silently discarding the right/bottom row.
        if ((width & 1) != 0 || (height & 1) != 0)
            throw new InvalidOperationException("The AVI encoder requires an even image width and height.");
        if (frameRate is < 1 or > 60)
            throw new ArgumentOutOfRangeException(nameof(frameRate));

        lock (_sync)
        {
            if (_isRecording)
                throw new InvalidOperationException("A recording is already active.");

            // A bare file name yields an empty folder here and is rejected, so the output always
            // lands in an explicit directory, created on demand.
            var folder = Path.GetDirectoryName(filePath);
            if (string.IsNullOrWhiteSpace(folder))
                throw new InvalidOperationException("The recording folder is unavailable.");
            Directory.CreateDirectory(folder);

            // Raw frames are delivered as complete BGRA pixels; passing each argument separately
            // keeps the encoder command injection-free while the shared overlay has already been burned in.
            var startInfo = new ProcessStartInfo
            {
                FileName = "ffmpeg",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardError = true
            };
            // FFmpeg reads raw BGRA frames of exactly width x height from stdin at the given rate,
            // drops audio, encodes with the mpeg4 codec after converting to yuv420p, and writes an
            // AVI, overwriting any existing file because of -y.
            startInfo.ArgumentList.Add("-hide_banner");
            startInfo.ArgumentList.Add("-loglevel");
            startInfo.ArgumentList.Add("error");
            startInfo.ArgumentList.Add("-y");
            startInfo.ArgumentList.Add("-f");
            startInfo.ArgumentList.Add("rawvideo");
            startInfo.ArgumentList.Add("-pixel_format");
            startInfo.ArgumentList.Add("bgra");
            startInfo.ArgumentList.Add("-video_size");
            startInfo.ArgumentList.Add($"{width}x{height}");
            startInfo.ArgumentList.Add("-framerate");
            // Invariant culture keeps locale-specific formatting out of the numeric argument.
            startInfo.ArgumentList.Add(frameRate.ToString(System.Globalization.CultureInfo.InvariantCulture));
            startInfo.ArgumentList.Add("-i");
            startInfo.ArgumentList.Add("pipe:0");
            startInfo.ArgumentList.Add("-an");
            startInfo.ArgumentList.Add("-c:v");
            startInfo.ArgumentList.Add("mpeg4");
            startInfo.ArgumentList.Add("-threads");
            startInfo.ArgumentList.Add(CpuWorkloadPolicy.RecordingEncoderThreads
                .ToString(System.Globalization.CultureInfo.InvariantCulture));
            startInfo.ArgumentList.Add("-q:v");
            startInfo.ArgumentList.Add("5");
            startInfo.ArgumentList.Add("-pix_fmt");
            startInfo.ArgumentList.Add("yuv420p");
            startInfo.ArgumentList.Add("-f");
            startInfo.ArgumentList.Add("avi");
            startInfo.ArgumentList.Add(filePath);

            var process = new Process { StartInfo = startInfo };
            // A false return leaves no running process, so the unused Process object is disposed
            // before failing.
            if (!process.Start())
            {
                process.Dispose();
                throw new InvalidOperationException("FFmpeg could not be started.");
            }

            // The token lets StopAsync interrupt the writer; the channel created next holds a
            // single frame, and when a new frame evicts the queued one, the drop callback hands
            // the evicted array back to the pool.
            var cancellation = new CancellationTokenSource();
            // Keep a deliberately small reusable-frame set. DropOldest preserves the newest camera
            // state, while returning evicted arrays prevents a large full-resolution queue from
            // forcing the crossing camera delivery path to allocate during normal recording.
            var frames = Channel.CreateBounded<RecordingFrame>(new BoundedChannelOptions(1)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.DropOldest,
                AllowSynchronousContinuations = false
            }, frame => ReturnRecordingFrame(frame));

            // Install all readers before publishing recording state. Recording checks take the
            // same lock, so no caller can observe a partially started capture implementation.
            _process = process;
            _cancellation = cancellation;
            _frames = frames;
            // Reading stderr from the start keeps FFmpeg from stalling if its error output fills
            // the pipe buffer.
            _stderrTask = process.StandardError.ReadToEndAsync();
            _filePath = filePath;
            _width = width;
            _height = height;
            _frameRate = frameRate;
            _lastAcceptedFrameAt = 0;
            // Clamped to at least one tick; this value gates TrySubmitFrame only, while the writer
            // derives its output timing separately.
            _acceptIntervalTicks = Math.Max(1, Stopwatch.Frequency / frameRate);
            _clock = Stopwatch.StartNew();
            _isRecording = true;
            // The writer runs on the thread pool and owns FFmpeg's stdin from here on; it receives
            // its own copies of the geometry, so it never reads the fields StopAsync clears.
            _writerTask = Task.Run(() => WriteFramesAsync(process.StandardInput.BaseStream, frames,
                width, height, frameRate, cancellation.Token));
        }
    }

    /// <summary>
    /// Copies and overlays one completed camera frame. The caller owns the shared buffer until
    /// this method returns, so no use-after-return is possible.
    /// </summary>
    public bool TrySubmitFrame(byte[] bgraFrame, int width, int height,
        RecordingOverlaySnapshot overlay)
    {
        // Returns true only when the frame was queued; false means it was skipped because
        // recording is off, the writer has finished, the size differs from the recording, the rate
        // budget is not yet spent, the buffer is too short, or the channel is closed.
        ArgumentNullException.ThrowIfNull(bgraFrame);

        Channel<RecordingFrame> frames;
        int length;
        var now = Stopwatch.GetTimestamp();
        lock (_sync)
        {
            // A completed writer task means writing has ended, so further frames would never be
            // consumed.
            if (!_isRecording || _frames is null ||
                _writerTask?.IsCompleted == true ||
                width != _width || height != _height)
                return false;

            // Bound CPU use by frame rate. Frames that exceed the delivery budget are dropped
            // before the expensive full-frame copy and overlay rasterisation below.
            if (_lastAcceptedFrameAt != 0 && now - _lastAcceptedFrameAt < _acceptIntervalTicks)
                return false;
            // Four bytes per BGRA pixel, e.g. 640 x 480 gives 1,228,800 bytes; checked turns an
            // overflowing size into an OverflowException instead of a wrapped length.
            length = checked(width * height * 4);
            // Defensively reject a provider that delivers fewer bytes than its advertised
            // height/width/stride geometry. This avoids copying or overlaying beyond the shared
            // camera buffer if a future fixture or vendor runtime misreports its buffer.
            if (bgraFrame.Length < length)
                return false;
            // Updated before the copy so a concurrent caller is rate-limited against this frame
            // while it is still being copied.
            _lastAcceptedFrameAt = now;
            // Captured under the lock so the copy and overlay below run without holding it.
            frames = _frames;
        }

        // The pool may hand back a larger array, so the frame carries the real byte count for the
        // writer.
        var pixels = ArrayPool<byte>.Shared.Rent(length);
        var recordingFrame = new RecordingFrame(pixels, length);
        try
        {
            Buffer.BlockCopy(bgraFrame, 0, pixels, 0, length);
            // Measurements are drawn only on the private copy, leaving the caller's camera buffer
            // untouched.
            DrawMeasurements(pixels, width, height, overlay);
        }
        catch
        {
            // The array was not published to the queue. Return it to the pool immediately,
            // otherwise repeated overlay errors could churn the GC.
            ReturnRecordingFrame(recordingFrame);
            throw;
        }

        // With DropOldest, TryWrite fails only once the channel is completed, by StopAsync or by
        // the writer's shutdown; any frame it displaces is returned through the drop callback.
        if (frames.Writer.TryWrite(recordingFrame))
            return true;

        // The rejected frame never reached the queue, so its array is returned here.
        ReturnRecordingFrame(recordingFrame);
        return false;
    }

    /// <summary>
    /// Returns null when no recording is active, so a second call is a no-op; otherwise returns the
    /// path, duration and format once FFmpeg has exited successfully.
    /// </summary>
    public async Task<VideoRecordingResult?> StopAsync()
    {
        Process? process;
        CancellationTokenSource? cancellation;
        Task<string>? stderrTask;
        Stopwatch? clock;
        string? filePath;
        int width;
        int height;
        int frameRate;

        Channel<RecordingFrame>? frames;
        Task? writerTask;
        lock (_sync)
        {
            if (!_isRecording)
                return null;
            // Clearing state first makes later TrySubmitFrame calls return false at once, and a
            // new Start may run while this call is still finishing the old process.
            _isRecording = false;
            process = _process;
            cancellation = _cancellation;
            frames = _frames;
            writerTask = _writerTask;
            stderrTask = _stderrTask;
            clock = _clock;
            filePath = _filePath;
            width = _width;
            height = _height;
            frameRate = _frameRate;
            _process = null;
            _cancellation = null;
            _frames = null;
            _writerTask = null;
            _stderrTask = null;
            _clock = null;
            _filePath = null;
        }

        // The clock stops before the waits below, so the reported duration excludes FFmpeg
        // finalisation.
        clock?.Stop();
        // Completing the channel rejects further frames; cancelling then breaks the writer out of
        // its delay or pending write, and its finally block closes stdin.
        frames?.Writer.TryComplete();
        cancellation?.Cancel();

        // A 12-second FFmpeg timeout covers the finalisation of the large single-pass AVI
        // index without normally increasing latency.
        Exception? writerError = null;
        try
        {
            if (writerTask is not null)
                await writerTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Stop cancelled a pending camera frame so FFmpeg could finalise without it.
        }
        catch (Exception ex)
        {
            // Recorded rather than thrown so FFmpeg is still waited for and disposed before the
            // error surfaces.
            writerError = ex;
        }

        string stderr = string.Empty;
        int exitCode = 0;
        bool finalizationTimedOut = false;
        if (process is not null)
        {
            try
            {
                // The stdin writer has completed and disposed its stream. FFmpeg therefore
                // receives EOF and can finalise the AVI instead of observing aborted input.
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(12)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // After a timeout the process tree is killed and given two more seconds to exit; a
                // failure of that wait is ignored because the timeout is reported below anyway.
                finalizationTimedOut = true;
                TryKill(process);
                try
                {
                    await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                }
                catch
                {
                }
            }

            // Awaited only after the exit wait, so the text holds FFmpeg's complete error output.
            stderr = stderrTask is null ? string.Empty : await stderrTask.ConfigureAwait(false);
            // ExitCode is read only after exit; a process still running after the kill leaves
            // exitCode at 0.
            if (process.HasExited)
                exitCode = process.ExitCode;
            process.Dispose();
            cancellation?.Dispose();
        }
        else
        {
            cancellation?.Dispose();
        }

        // Errors surface in order of precedence: finalisation timeout, then writer failure, then a
        // nonzero FFmpeg exit, whose trimmed stderr becomes the message when there is any.
        if (finalizationTimedOut)
            throw new TimeoutException("FFmpeg did not finish the AVI file within 12 seconds.");

        if (writerError is not null)
            throw new InvalidOperationException("Video frame writing failed: " + writerError.Message, writerError);
        if (exitCode != 0)
        {
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(stderr)
                    ? $"FFmpeg stopped with exit code {exitCode}."
                    : stderr.Trim());
        }

        // Duration comes from the stopped clock, i.e. time from Start to the beginning of
        // StopAsync.
        return filePath is null
            ? null
            : new VideoRecordingResult(filePath, clock?.Elapsed ?? TimeSpan.Zero,
                  width, height, frameRate);
    }

    /// <summary>
    /// Disposal stops an active recording and can therefore throw the same exceptions as StopAsync;
    /// with nothing recording it does nothing.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    /// <summary>
    /// Pumps frames into FFmpeg's stdin at a constant rate. It waits for a first frame, then on
    /// each tick swaps in the newest queued frame if one arrived and writes the current one, so a
    /// missed camera frame is filled by repeating the previous image. Cancellation and a closed
    /// channel count as normal only when a stop was requested; other exceptions propagate to
    /// StopAsync. However it ends, it completes the channel, returns held and queued arrays, then
    /// flushes and closes stdin so FFmpeg sees end of input.
    /// </summary>
    private static async Task WriteFramesAsync(
        Stream target,
        Channel<RecordingFrame> frameChannel,
        int width,
        int height,
        int frameRate,
        CancellationToken cancellationToken)
    {
        var frames = frameChannel.Reader;
        RecordingFrame? current = null;
        try
        {
            var expectedLength = checked(width * height * 4);
            // Nothing is written until a first frame exists; if the channel completes first, the
            // resulting ChannelClosedException is swallowed when a stop was requested.
            current = await frames.ReadAsync(cancellationToken).ConfigureAwait(false);
            var interval = TimeSpan.FromSeconds(1.0 / frameRate);
            var nextFrameAt = Stopwatch.GetTimestamp();

            while (!cancellationToken.IsCancellationRequested)
            {
                // Write the pending frame at its scheduled time, then waiting for the following
                // frame. The queue may contain many frames after a transient back-pressure period.
                // Constant-rate encoders therefore receive the freshest available frame instead of
                // a historical backlog, avoiding another N full-resolution memory copies.
                while (frames.TryRead(out var replacement))
                {
                    if (replacement is null)
                        continue;
                    // Only the newest frame is kept; each superseded array goes straight back to
                    // the pool.
                    ReturnRecordingFrame(current);
                    current = replacement;
                }

                // FFmpeg parses the raw stream by its fixed -video_size, so a frame of another
                // length would misalign every later frame.
                if (current.Length != expectedLength)
                    throw new InvalidDataException("A recording frame has an unexpected byte length.");
                // Only the first Length bytes are sent because the pooled array may be longer.
                await target.WriteAsync(current.Pixels.AsMemory(0, current.Length), cancellationToken).ConfigureAwait(false);

                // The next due instant accumulates across writes. A frame that is late because the
                // camera or UI briefly stalled is pulled up immediately, so the declared FPS stays
                // accurate rather than shifting the whole recording by that stall.
                nextFrameAt += Math.Max(1, Stopwatch.Frequency / frameRate);
                // wait is the time until the next due instant; at 15 fps (66.7 ms), a write ending
                // 20 ms after the previous due time leaves about 46.7 ms to sleep. Sleeps are
                // capped at one interval; up to one interval behind, the loop writes again at once
                // to catch up, and beyond that the schedule restarts from now instead of bursting
                // frames.
                var wait = Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), nextFrameAt);
                if (wait > TimeSpan.Zero)
                    await Task.Delay(wait < interval ? wait : interval, cancellationToken).ConfigureAwait(false);
                else if (wait < -interval)
                    nextFrameAt = Stopwatch.GetTimestamp();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A requested stop is the normal shutdown path.
        }
        catch (ChannelClosedException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            // No producer can write after the service detaches this channel. If writing fails
            // first, complete it so a camera callback cannot block on a full one-frame queue.
            frameChannel.Writer.TryComplete();
            // current is null only when the first read never delivered a frame.
            if (current is not null)
                ReturnRecordingFrame(current);
            // Drains whatever remained in the channel after completion, at most one frame given
            // its capacity.
            while (frames.TryRead(out var pending))
            {
                if (pending is not null)
                    ReturnRecordingFrame(pending);
            }
            // Closing stdin is required even when FFmpeg exits with an error. Dispose can block
            // on a process parked while reading a broken pipe, so close the handle directly too.
            try
            {
                // Flush and close errors are swallowed so neither replaces the original writer
                // exception nor prevents the close that follows.
                await target.FlushAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
            }

            try
            {
                target.Close();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Pairs a pooled array with the count of meaningful bytes in it, which can be fewer than the
    /// array length.
    /// </summary>
    private sealed record RecordingFrame(byte[] Pixels, int Length);

    private static void ReturnRecordingFrame(RecordingFrame frame) =>
        ArrayPool<byte>.Shared.Return(frame.Pixels);

    /// <summary>
    /// Draws each measurement into the BGRA copy: points are scaled from the overlay's coordinate
    /// space to the frame and clamped inside it, the tool's shape is drawn if it has enough points,
    /// and every point then gets a cross. A measurement whose tool has no shape branch, or too few
    /// points for it, shows crosses only.
    /// </summary>
    private static void DrawMeasurements(
        byte[] pixels,
        int width,
        int height,
        RecordingOverlaySnapshot overlay)
    {
        // No measurements or a non-positive coordinate space leaves the frame unchanged; the size
        // check also keeps the scaling below from dividing by zero.
        if (overlay.Measurements.Length == 0 || overlay.CoordinateWidth <= 0 ||
            overlay.CoordinateHeight <= 0)
            return;

        foreach (var measurement in overlay.Measurements)
        {
            var (blue, green, red) = GetMeasurementColor(measurement.Tool);
            // Example: with a 1280-wide overlay space and a 640-wide frame, X = 1000 maps to 500;
            // points outside the space are clamped to the nearest edge pixel.
            var points = measurement.Points
                .Select(point => (
                    X: Math.Clamp((int)Math.Round(point.X * width / overlay.CoordinateWidth), 0, width - 1),
                    Y: Math.Clamp((int)Math.Round(point.Y * height / overlay.CoordinateHeight), 0, height - 1)))
                .ToArray();

            // Distance: a perpendicular bar at each endpoint, then the segment between them.
            if (measurement.Tool == MeasurementTool.Distance && points.Length >= 2)
            {
                DrawDistanceEndpointPerpendiculars(pixels, width, height,
                    points[0], points[1], (blue, green, red));
                DrawOutlinedLine(pixels, width, height, points[0], points[1],
                    (blue, green, red));
            }
            else if (measurement.Tool == MeasurementTool.Angle)
            {
                // Angle: two arms meet at the second point, the vertex; with only two points just
                // the first arm is drawn.
                if (points.Length >= 2)
                    DrawOutlinedLine(pixels, width, height, points[0], points[1],
                        (blue, green, red));
                if (points.Length >= 3)
                    DrawOutlinedLine(pixels, width, height, points[1], points[2],
                        (blue, green, red));
            }
            else if (measurement.Tool == MeasurementTool.Circle && points.Length >= 2)
            {
                // Circle: the first point is the centre and the second lies on the rim, so the
                // line between them shows the radius.
                var radius = PointDistance(points[0], points[1]);
                DrawCircleOutline(pixels, width, height, points[0], radius,
                    (blue, green, red));
                DrawOutlinedLine(pixels, width, height, points[0], points[1],
                    (blue, green, red));
            }
            else if (measurement.Tool == MeasurementTool.Square && points.Length >= 2)
            {
                // Square: the two points are opposite corners of an axis-aligned rectangle, which
                // need not be square.
                var topLeft = (Math.Min(points[0].X, points[1].X), Math.Min(points[0].Y, points[1].Y));
                var topRight = (Math.Max(points[0].X, points[1].X), Math.Min(points[0].Y, points[1].Y));
                var bottomRight = (Math.Max(points[0].X, points[1].X), Math.Max(points[0].Y, points[1].Y));
                var bottomLeft = (Math.Min(points[0].X, points[1].X), Math.Max(points[0].Y, points[1].Y));
                DrawOutlinedLine(pixels, width, height, topLeft, topRight,
                    (blue, green, red));
                DrawOutlinedLine(pixels, width, height, topRight, bottomRight,
                    (blue, green, red));
                DrawOutlinedLine(pixels, width, height, bottomRight, bottomLeft,
                    (blue, green, red));
                DrawOutlinedLine(pixels, width, height, bottomLeft, topLeft,
                    (blue, green, red));
            }
            else if (measurement.Tool == MeasurementTool.ThreePointCircle &&
                     points.Length >= 3 &&
                     TryCircleThroughThreePoints(points[0], points[1], points[2],
                         out var centreX, out var centreY, out var radius))
            {
                // Three-point circle: drawn through all three points; collinear or coincident
                // points yield no circle, leaving only the crosses.
                DrawCircleOutline(pixels, width, height,
                    ((int)Math.Round(centreX), (int)Math.Round(centreY)), radius,
                    (blue, green, red));
            }
            else if (measurement.Tool == MeasurementTool.Arc && points.Length >= 3)
            {
                // Arc: from the first to the third point, passing through the second.
                DrawArcOutline(pixels, width, height, points[0], points[1], points[2],
                    (blue, green, red));
            }
            else if (measurement.Tool is MeasurementTool.Polygon or MeasurementTool.Polyline &&
                     points.Length >= 2)
            {
                // Polygon and polyline join consecutive points; a polygon with three or more
                // points is also closed back to its first point.
                for (var index = 1; index < points.Length; index++)
                    DrawOutlinedLine(pixels, width, height, points[index - 1], points[index],
                        (blue, green, red));
                if (measurement.Tool == MeasurementTool.Polygon && points.Length >= 3)
                    DrawOutlinedLine(pixels, width, height, points[^1], points[0],
                        (blue, green, red));
            }
            else if (measurement.Tool == MeasurementTool.Curve && points.Length >= 2)
            {
                // Curve: a smooth line through every point.
                DrawSmoothCurveOutline(pixels, width, height, points, (blue, green, red));
            }

            // Crosses go last so they sit above every shape line.
            foreach (var point in points)
                DrawCross(pixels, width, height, point, (blue, green, red));
        }
    }

    /// <summary>
    /// Triples are in blue, green, red order to match the BGRA buffer; tools not listed fall back
    /// to the last entry.
    /// </summary>
    private static (byte Blue, byte Green, byte Red) GetMeasurementColor(MeasurementTool tool) => tool switch
    {
        MeasurementTool.ManualCalibration => (0, 69, 255),
        MeasurementTool.Point => (255, 191, 0),
        MeasurementTool.Distance => (0, 215, 255),
        MeasurementTool.Angle => (250, 206, 135),
        MeasurementTool.Circle => (208, 224, 64),
        MeasurementTool.Square => (113, 179, 60),
        MeasurementTool.ThreePointCircle => (50, 205, 50),
        MeasurementTool.Arc => (0, 140, 255),
        MeasurementTool.Polygon => (214, 112, 218),
        MeasurementTool.Polyline => (219, 112, 147),
        MeasurementTool.Curve => (180, 105, 255),
        _ => (54, 90, 255)
    };

    private static double PointDistance((int X, int Y) first, (int X, int Y) second)
    {
        var dx = (double)(second.X - first.X);
        var dy = (double)(second.Y - first.Y);
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Approximates the circle by a closed polygon starting right of the centre at angle zero; the
    /// final vertex at 2π meets the start. Segment count is ceil(0.8 × radius) clamped to 36..180,
    /// e.g. radius 100 gives 80 segments and radius 20 gives the minimum 36.
    /// </summary>
    private static void DrawCircleOutline(
        byte[] pixels,
        int width,
        int height,
        (int X, int Y) centre,
        double radius,
        (byte Blue, byte Green, byte Red) color)
    {
        if (!double.IsFinite(radius) || radius <= 0)
            return;

        var segmentCount = Math.Clamp((int)Math.Ceiling(radius * 0.8), 36, 180);
        var previous = (centre.X + (int)Math.Round(radius), centre.Y);
        for (var index = 1; index <= segmentCount; index++)
        {
            var angle = Math.PI * 2 * index / segmentCount;
            var next = (
                centre.X + (int)Math.Round(radius * Math.Cos(angle)),
                centre.Y + (int)Math.Round(radius * Math.Sin(angle)));
            DrawOutlinedLine(pixels, width, height, previous, next, color);
            previous = next;
        }
    }

    /// <summary>
    /// Returns the circle through three points, or false when they are collinear or coincident, or
    /// give a non-finite or near-zero radius.
    /// </summary>
    private static bool TryCircleThroughThreePoints(
        (int X, int Y) first,
        (int X, int Y) second,
        (int X, int Y) third,
        out double centreX,
        out double centreY,
        out double radius)
    {
        // Four times the signed triangle area; below 1e-6 the points are treated as collinear.
        var denominator = 2.0 * (first.X * (second.Y - third.Y) +
                                 second.X * (third.Y - first.Y) +
                                 third.X * (first.Y - second.Y));
        if (!double.IsFinite(denominator) || Math.Abs(denominator) < 1e-6)
        {
            centreX = centreY = radius = 0;
            return false;
        }

        var firstSquared = (double)first.X * first.X + (double)first.Y * first.Y;
        var secondSquared = (double)second.X * second.X + (double)second.Y * second.Y;
        var thirdSquared = (double)third.X * third.X + (double)third.Y * third.Y;
        // Example: (0,0), (2,0), (0,2) give denominator 8, centre (8/8, 8/8) = (1, 1) and radius
        // √2 ≈ 1.414.
        centreX = (firstSquared * (second.Y - third.Y) +
                   secondSquared * (third.Y - first.Y) +
                   thirdSquared * (first.Y - second.Y)) / denominator;
        centreY = (firstSquared * (third.X - second.X) +
                   secondSquared * (first.X - third.X) +
                   thirdSquared * (second.X - first.X)) / denominator;
        var dx = (double)first.X - centreX;
        var dy = (double)first.Y - centreY;
        radius = Math.Sqrt(dx * dx + dy * dy);
        return double.IsFinite(centreX) && double.IsFinite(centreY) &&
               double.IsFinite(radius) && radius > 1e-6;
    }

    /// <summary>
    /// Draws the arc of the circle through the three points that starts at start, passes middle and
    /// ends at end, as a chain of straight segments; collinear points draw nothing.
    /// </summary>
    private static void DrawArcOutline(
        byte[] pixels,
        int width,
        int height,
        (int X, int Y) start,
        (int X, int Y) middle,
        (int X, int Y) end,
        (byte Blue, byte Green, byte Red) color)
    {
        if (!TryCircleThroughThreePoints(start, middle, end, out var centreX, out var centreY,
                out var radius))
            return;

        var startAngle = Math.Atan2(start.Y - centreY, start.X - centreX);
        var middleAngle = Math.Atan2(middle.Y - centreY, middle.X - centreX);
        // Both sweeps are measured from start in the direction of increasing atan2 angle and
        // normalised into [0, 2π).
        var rawSweep = NormalizePositiveRadians(Math.Atan2(end.Y - centreY, end.X - centreX) - startAngle);
        var middleSweep = NormalizePositiveRadians(middleAngle - startAngle);
        // If middle lies within the forward sweep the arc goes forward, otherwise the other way
        // round. Example: start at 0, end at π/2 and middle at π/4 gives +π/2; middle at π gives
        // π/2 − 2π = −3π/2.
        var sweep = middleSweep <= rawSweep + 1e-6 ? rawSweep : rawSweep - Math.PI * 2;
        // About 18 segments per radian, clamped to 12..120, e.g. a sweep of π gives ceil(56.5) =
        // 57.
        var segmentCount = Math.Clamp((int)Math.Ceiling(Math.Abs(sweep) * 18), 12, 120);
        var previous = start;
        for (var index = 1; index <= segmentCount; index++)
        {
            var angle = startAngle + sweep * index / segmentCount;
            var next = (
                (int)Math.Round(centreX + radius * Math.Cos(angle)),
                (int)Math.Round(centreY + radius * Math.Sin(angle)));
            DrawOutlinedLine(pixels, width, height, previous, next, color);
            previous = next;
        }
    }

    /// <summary>
    /// C#'s % keeps the dividend's sign, so a negative remainder gets 2π added: −π/2 becomes 3π/2;
    /// results lie in [0, 2π).
    /// </summary>
    private static double NormalizePositiveRadians(double radians)
    {
        const double twoPi = Math.PI * 2;
        var normalized = radians % twoPi;
        return normalized < 0 ? normalized + twoPi : normalized;
    }

    /// <summary>
    /// Draws a plus sign 19 pixels across centred on the point: a 5-pixel-wide black stroke first,
    /// then a 3-pixel coloured stroke over it.
    /// </summary>
    private static void DrawCross(
        byte[] pixels,
        int width,
        int height,
        (int X, int Y) point,
        (byte Blue, byte Green, byte Red) color)
    {
        // Match the normal preview: a larger dark backing makes the selected colour distinct on
        // both bright and dark microscope frames.
        DrawLine(pixels, width, height, (point.X - 9, point.Y), (point.X + 9, point.Y), 4, 0, 0, 0);
        DrawLine(pixels, width, height, (point.X, point.Y - 9), (point.X, point.Y + 9), 4, 0, 0, 0);
        DrawLine(pixels, width, height, (point.X - 9, point.Y), (point.X + 9, point.Y), 2,
            color.Blue, color.Green, color.Red);
        DrawLine(pixels, width, height, (point.X, point.Y - 9), (point.X, point.Y + 9), 2,
            color.Blue, color.Green, color.Red);
    }

    /// <summary>
    /// Every shape line uses this: a 5-pixel black stroke under a 3-pixel coloured one, leaving a
    /// 1-pixel dark border on each side.
    /// </summary>
    private static void DrawOutlinedLine(
        byte[] pixels,
        int width,
        int height,
        (int X, int Y) start,
        (int X, int Y) end,
        (byte Blue, byte Green, byte Red) color)
    {
        DrawLine(pixels, width, height, start, end, 4, 0, 0, 0);
        DrawLine(pixels, width, height, start, end, 2, color.Blue, color.Green, color.Red);
    }

    /// <summary>
    /// Draws a bar through each endpoint at right angles to the segment, reaching one eighth of the
    /// smaller frame dimension to each side, e.g. 60 pixels each way on a 640 x 480 frame.
    /// </summary>
    private static void DrawDistanceEndpointPerpendiculars(
        byte[] pixels,
        int width,
        int height,
        (int X, int Y) start,
        (int X, int Y) end,
        (byte Blue, byte Green, byte Red) color)
    {
        var dx = (double)(end.X - start.X);
        var dy = (double)(end.Y - start.Y);
        var length = Math.Sqrt(dx * dx + dy * dy);
        // Integer endpoints make length either 0 or at least 1, so this only catches coincident
        // points.
        if (length <= 0.5)
            return;

        var halfLength = Math.Min(width, height) * 0.125;
        // (−dy, dx) is the direction rotated by 90 degrees; dividing by length and scaling gives a
        // vector exactly halfLength long.
        var normalX = -dy / length * halfLength;
        var normalY = dx / length * halfLength;

        // The dark backing is the same outlined-line primitive as the measurement body. Each
        // stored endpoint gets exactly one perpendicular segment and no cap or tick geometry.
        foreach (var endpoint in new[] { start, end })
        {
            var a = ((int)Math.Round(endpoint.X - normalX),
                     (int)Math.Round(endpoint.Y - normalY));
            var b = ((int)Math.Round(endpoint.X + normalX),
                     (int)Math.Round(endpoint.Y + normalY));
            DrawOutlinedLine(pixels, width, height, a, b, color);
        }
    }

    /// <summary>
    /// Draws a uniform Catmull-Rom spline through every control point using 18 straight steps per
    /// span, repeating the first and last points as phantom neighbours at the ends. At t = 1 the
    /// formula reduces to the span's end point, so consecutive spans join exactly.
    /// </summary>
    private static void DrawSmoothCurveOutline(
        byte[] pixels,
        int width,
        int height,
        IReadOnlyList<(int X, int Y)> controlPoints,
        (byte Blue, byte Green, byte Red) color)
    {
        // Two points have no neighbours to bend around, so a straight line is drawn.
        if (controlPoints.Count == 2)
        {
            DrawOutlinedLine(pixels, width, height, controlPoints[0], controlPoints[1], color);
            return;
        }

        var previous = controlPoints[0];
        for (var segment = 0; segment < controlPoints.Count - 1; segment++)
        {
            var beforePrevious = segment == 0 ? controlPoints[0] : controlPoints[segment - 1];
            var start = controlPoints[segment];
            var end = controlPoints[segment + 1];
            var afterEnd = segment + 2 < controlPoints.Count ? controlPoints[segment + 2] : end;
            for (var step = 1; step <= 18; step++)
            {
                var t = step / 18.0;
                var t2 = t * t;
                var t3 = t2 * t;
                var next = (
                    (int)Math.Round(0.5 * (2 * start.X +
                        (-beforePrevious.X + end.X) * t +
                        (2 * beforePrevious.X - 5 * start.X + 4 * end.X - afterEnd.X) * t2 +
                        (-beforePrevious.X + 3 * start.X - 3 * end.X + afterEnd.X) * t3)),
                    (int)Math.Round(0.5 * (2 * start.Y +
                        (-beforePrevious.Y + end.Y) * t +
                        (2 * beforePrevious.Y - 5 * start.Y + 4 * end.Y - afterEnd.Y) * t2 +
                        (-beforePrevious.Y + 3 * start.Y - 3 * end.Y + afterEnd.Y) * t3)));
                DrawOutlinedLine(pixels, width, height, previous, next, color);
                previous = next;
            }
        }
    }

    /// <summary>
    /// Bresenham's integer line walk in any direction, stamping a filled square at each step:
    /// thickness 4 gives radius 2, a 5 x 5 stamp; thickness 2 gives 3 x 3; thickness 1 a single
    /// pixel. SetPixel drops off-frame pixels, so a partly visible line is clipped pixel by pixel.
    /// </summary>
    private static void DrawLine(
        byte[] pixels,
        int width,
        int height,
        (int X, int Y) start,
        (int X, int Y) end,
        int thickness,
        byte blue,
        byte green,
        byte red)
    {
        var x0 = start.X;
        var y0 = start.Y;
        var x1 = end.X;
        var y1 = end.Y;
        var dx = Math.Abs(x1 - x0);
        var sx = x0 < x1 ? 1 : -1;
        var dy = -Math.Abs(y1 - y0);
        var sy = y0 < y1 ? 1 : -1;
        // With dy kept negative, err is the error term; each step moves in x, y or both depending
        // on which side of the ideal line twice err falls.
        var err = dx + dy;
        var radius = Math.Max(0, thickness / 2);

        while (true)
        {
            for (var ox = -radius; ox <= radius; ox++)
                for (var oy = -radius; oy <= radius; oy++)
                    SetPixel(pixels, width, height, x0 + oy, y0 + ox, blue, green, red);

            if (x0 == x1 && y0 == y1)
                break;

            var e2 = err * 2;
            if (e2 >= dy)
            {
                err += dy;
                x0 += sx;
            }
            if (e2 <= dx)
            {
                err += dx;
                y0 += sy;
            }
        }
    }

    /// <summary>
    /// Writes one opaque BGRA pixel; the unsigned casts reject negative and too-large coordinates
    /// in one comparison each. Example: x 3, y 2 in a 640-wide frame starts at (2 × 640 + 3) × 4 =
    /// 5132.
    /// </summary>
    private static void SetPixel(
        byte[] pixels,
        int width,
        int height,
        int x,
        int y,
        byte blue,
        byte green,
        byte red)
    {
        if ((uint)x >= (uint)width || (uint)y >= (uint)height)
            return;
        var offset = checked((y * width + x) * 4);
        pixels[offset] = blue;
        pixels[offset + 1] = green;
        pixels[offset + 2] = red;
        pixels[offset + 3] = 255;
    }

    /// <summary>
    /// Kills FFmpeg and any child processes; any exception from the check or the kill is ignored.
    /// </summary>
    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch
        {
        }
    }
}
