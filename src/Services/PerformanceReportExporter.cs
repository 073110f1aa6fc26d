/*
 * Turns a PerformanceAnalyzerReport into either indented camelCase JSON or a flat CSV with one
 * metric per row, and writes the result to disk. Both export methods go through ExportAsync, which
 * checks the path, creates the folder, serializes on the thread pool, writes UTF-8 (with a byte
 * order mark only for CSV) and turns any exception into a failed result instead of throwing. CSV
 * serialization first collects CsvRow records in a fixed section order: metadata, live snapshots,
 * system samples, LED lag tests, benchmarks, then burn-in sessions. It then escapes and joins them
 * under the CsvColumns header. Every row is built by CreateRow, and values pass through
 * FormatValue so numbers and timestamps are culture-invariant.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelveNex.Models;

namespace PelveNex.Services;

/// <summary>
/// Keeps no per-instance state, and all CSV work is done by static helpers.
/// </summary>
public sealed class PerformanceReportExporter
{
    /// <summary>
    /// Shared options: null properties are left out and enums are written by name rather than
    /// number. Reusing one instance lets the serializer keep its cached type metadata between
    /// calls.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The header order must match both the Append chain in SerializeCsv and the positional order
    /// of CsvRow. Adding a column means changing all three, and usually CreateRow too.
    /// </summary>
    private static readonly string[] CsvColumns =
    [
        "record_type",
        "timestamp_utc",
        "session_id",
        "test_id",
        "sequence",
        "cycle",
        "direction",
        "camera_interface",
        "capture_resolution",
        "preview_resolution",
        "pixel_format",
        "requested_fps",
        "metric",
        "value",
        "unit",
        "availability",
        "detail"
    ];

    /// <summary>
    /// Serializes on a worker thread before writing the file at <paramref name="path"/>.
    /// </summary>
    public async Task<PerformanceReportExportResult> ExportJsonAsync(
        PerformanceAnalyzerReport report,
        string path,
        CancellationToken cancellationToken = default)
    {
        // Uses the same serializer and options as SerializeJson, so both paths produce the same
        // text. ConfigureAwait(false) keeps the continuation off any captured UI context.
        return await ExportAsync(
                report,
                path,
                value => JsonSerializer.Serialize(value, JsonOptions),
                emitUtf8Bom: false,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Writes normalized rows.
    /// </summary>
    public async Task<PerformanceReportExportResult> ExportCsvAsync(
        PerformanceAnalyzerReport report,
        string path,
        CancellationToken cancellationToken = default)
    {
        // Unlike the JSON export, the CSV is written with a UTF-8 byte order mark.
        return await ExportAsync(
                report,
                path,
                SerializeCsv,
                emitUtf8Bom: true,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Synchronous counterpart of ExportJsonAsync that returns text only. Here a null report throws
    /// instead of coming back as a failed result.
    /// </summary>
    public string SerializeJson(PerformanceAnalyzerReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        return JsonSerializer.Serialize(report, JsonOptions);
    }

    /// <summary>
    /// Public and static, so the CSV text can be built without writing a file. The whole document
    /// is held in memory until it is returned.
    /// </summary>
    public static string SerializeCsv(PerformanceAnalyzerReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        var rows = new List<CsvRow>();
        // Metadata rows always come first. report.Metadata is read here and in every later section
        // without a null check, so it must be set.
        AppendMetadata(rows, report.Metadata);

        foreach (PerformanceAnalyzerSnapshot snapshot in report.LiveSnapshots)
        {
            // The report-level camera is passed in as the fallback for snapshots that carry no
            // metadata camera of their own.
            AppendLiveSnapshot(rows, snapshot, report.Metadata.Camera);
        }

        foreach (SystemMetricsSnapshot system in report.SystemMetrics)
        {
            // System samples belong to no session or test, so those two columns are empty. The
            // camera falls back to the report's camera the same way as in live snapshots.
            AppendSystem(
                rows,
                "live_system",
                FormatTimestamp(system.SampledAtUtc),
                string.Empty,
                string.Empty,
                system.Camera ?? report.Metadata.Camera,
                system);
        }

        foreach (LedLagTestResult lagTest in report.LedLagTests)
        {
            AppendLedTest(rows, lagTest, report.Metadata.Camera);
        }

        foreach (ResolutionBenchmarkSessionResult benchmark in report.Benchmarks)
        {
            // Benchmarks get no fallback camera: each result's own Camera fills the camera
            // columns, or leaves them empty.
            AppendBenchmark(rows, benchmark);
        }

        foreach (BurnInSessionResult burnIn in report.BurnInSessions)
        {
            AppendBurnIn(rows, burnIn, report.Metadata.Camera);
        }

        // The capacity is only a size hint: at least 4096 characters, otherwise about 128 per row.
        // For example, 1000 rows reserve 128,000 characters. The builder still grows if rows are
        // longer.
        var builder = new StringBuilder(Math.Max(4096, rows.Count * 128));
        // Header names go through the same escaping as the data, so the quoting rules apply
        // consistently.
        builder.AppendLine(string.Join(',', CsvColumns.Select(EscapeCsv)));
        foreach (CsvRow row in rows)
        {
            // Field order must follow CsvColumns. AppendLine ends each record with the platform
            // newline, while line breaks inside a value stay inside its quotes.
            builder.Append(EscapeCsv(row.RecordType)).Append(',')
                .Append(EscapeCsv(row.TimestampUtc)).Append(',')
                .Append(EscapeCsv(row.SessionId)).Append(',')
                .Append(EscapeCsv(row.TestId)).Append(',')
                .Append(EscapeCsv(row.Sequence)).Append(',')
                .Append(EscapeCsv(row.Cycle)).Append(',')
                .Append(EscapeCsv(row.Direction)).Append(',')
                .Append(EscapeCsv(row.CameraInterface)).Append(',')
                .Append(EscapeCsv(row.CaptureResolution)).Append(',')
                .Append(EscapeCsv(row.PreviewResolution)).Append(',')
                .Append(EscapeCsv(row.PixelFormat)).Append(',')
                .Append(EscapeCsv(row.RequestedFps)).Append(',')
                .Append(EscapeCsv(row.Metric)).Append(',')
                .Append(EscapeCsv(row.Value)).Append(',')
                .Append(EscapeCsv(row.Unit)).Append(',')
                .Append(EscapeCsv(row.Availability)).Append(',')
                .Append(EscapeCsv(row.Detail))
                .AppendLine();
        }

        return builder.ToString();
    }

    /// <summary>
    /// Validation sits inside the try, so a null report or blank path also returns a failed result
    /// rather than throwing. A cancellation exception is caught the same way and reported as a
    /// failure.
    /// </summary>
    private static async Task<PerformanceReportExportResult> ExportAsync(
        PerformanceAnalyzerReport report,
        string path,
        Func<PerformanceAnalyzerReport, string> serialize,
        bool emitUtf8Bom,
        CancellationToken cancellationToken)
    {
        try
        {
            ArgumentNullException.ThrowIfNull(report);
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("An export path is required.", nameof(path));
            }

            // The path is trimmed before resolving, so leading or trailing spaces do not become
            // part of the file name. A relative path resolves against the process's current
            // directory.
            string fullPath = Path.GetFullPath(path.Trim());
            string? directory = Path.GetDirectoryName(fullPath);
            // GetDirectoryName returns null for a root path, which skips folder creation.
            // CreateDirectory does nothing when the folder already exists.
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Serialization runs on the thread pool to keep the caller's thread free. The token
            // only stops the task from starting. Once serialize is running it finishes even if
            // cancellation is requested.
            string content = await Task.Run(() => serialize(report), cancellationToken)
                .ConfigureAwait(false);
            // The constructor flag decides whether the encoder writes the UTF-8 preamble at the
            // start of the file.
            var encoding = new UTF8Encoding(emitUtf8Bom);

            // Any existing file at the path is replaced.
            await File.WriteAllTextAsync(fullPath, content, encoding, cancellationToken)
                .ConfigureAwait(false);
            // On success the result carries the absolute path and no error message.
            return new PerformanceReportExportResult(true, fullPath, null);
        }
        catch (Exception exception)
        {
            // The raw input path is echoed back because fullPath may never have been computed. The
            // message is collapsed to one line for display.
            return new PerformanceReportExportResult(false, path ?? string.Empty, OneLine(exception.Message));
        }
    }

    /// <summary>
    /// Emits one "metadata" row per report field, all sharing the export timestamp and camera
    /// columns. A null field becomes an empty value but keeps CreateRow's default "Available"
    /// availability.
    /// </summary>
    private static void AppendMetadata(
        ICollection<CsvRow> rows,
        PerformanceReportMetadata metadata)
    {
        string timestamp = FormatTimestamp(metadata.ExportedAtUtc);
        CameraPipelineDescriptor? camera = metadata.Camera;

        AddMetadata("specification", metadata.Specification);
        AddMetadata("specification_version", metadata.SpecificationVersion);
        AddMetadata("schema_version", metadata.SchemaVersion);
        AddMetadata("application_version", metadata.ApplicationVersion);
        AddMetadata("operating_system", metadata.OperatingSystem);
        AddMetadata("platform", metadata.Platform);
        AddMetadata("processor", metadata.Processor);
        AddMetadata("installed_ram", metadata.InstalledRamBytes, "bytes");
        AddMetadata("camera_model", camera?.DeviceName);
        AddMetadata("camera_interface", camera?.Interface);
        AddMetadata("capture_resolution", camera?.CaptureResolution);
        AddMetadata("preview_resolution", camera?.PreviewResolution);
        AddMetadata("pixel_format", camera?.PixelFormat);
        AddMetadata("requested_fps", camera?.RequestedFps, "fps");
        AddMetadata("pipeline_requested_fps", camera?.PipelineRequestedFps, "fps");
        AddMetadata("notes", metadata.Notes);

        // Local helper that captures rows, timestamp and camera, so each metadata line only names
        // the field, its value and its unit.
        void AddMetadata(string name, object? value, string unit = "", string detail = "")
        {
            rows.Add(CreateRow(
                "metadata",
                timestamp,
                camera,
                metric: name,
                value: FormatValue(value),
                unit: unit,
                detail: detail));
        }
    }

    /// <summary>
    /// Emits one "live" row per scalar metric, then timing rows, then per-frame rows, all stamped
    /// with the snapshot's sample time.
    /// </summary>
    private static void AppendLiveSnapshot(
        ICollection<CsvRow> rows,
        PerformanceAnalyzerSnapshot snapshot,
        CameraPipelineDescriptor? fallbackCamera)
    {
        string timestamp = FormatTimestamp(snapshot.SampledAtUtc);
        // Without snapshot metadata, the session id falls back to the generation number written
        // invariantly; for example, generation 3 becomes "3".
        string sessionId = snapshot.Metadata?.SessionId ??
            snapshot.SessionGeneration.ToString(CultureInfo.InvariantCulture);
        // A camera in the snapshot's own metadata wins over the report-level camera.
        CameraPipelineDescriptor? camera = snapshot.Metadata?.Camera ?? fallbackCamera;

        AddMetric("elapsed", snapshot.Elapsed.TotalSeconds, "s");
        AddMetric("input_fps_current", snapshot.InputFps.CurrentFps, "fps");
        AddMetric("input_fps_average", snapshot.InputFps.AverageFps, "fps");
        AddMetric("input_fps_minimum", snapshot.InputFps.MinimumFps, "fps");
        AddMetric("input_fps_maximum", snapshot.InputFps.MaximumFps, "fps");
        AddMetric("input_fps_1s", snapshot.InputFps.Rolling.OneSecond, "fps");
        AddMetric("input_fps_5s", snapshot.InputFps.Rolling.FiveSeconds, "fps");
        AddMetric("input_fps_10s", snapshot.InputFps.Rolling.TenSeconds, "fps");
        // The detail records that display FPS counts scene submissions, not frames actually shown
        // on screen.
        AddMetric("display_fps_current", snapshot.DisplayFps.CurrentFps, "fps",
            detail: "Avalonia scene submission, not compositor present or monitor scan-out.");
        AddMetric("display_fps_average", snapshot.DisplayFps.AverageFps, "fps");
        AddMetric("display_fps_minimum", snapshot.DisplayFps.MinimumFps, "fps");
        AddMetric("display_fps_maximum", snapshot.DisplayFps.MaximumFps, "fps");
        AddMetric("display_fps_1s", snapshot.DisplayFps.Rolling.OneSecond, "fps");
        AddMetric("display_fps_5s", snapshot.DisplayFps.Rolling.FiveSeconds, "fps");
        AddMetric("display_fps_10s", snapshot.DisplayFps.Rolling.TenSeconds, "fps");
        AddMetric("total_input_frames", snapshot.InputFps.TotalFrames, "frames");
        AddMetric("total_display_frames", snapshot.DisplayFps.TotalFrames, "frames");
        AddMetric("dropped_pending_replaced", snapshot.Drops.PendingReplaced, "frames");
        AddMetric("dropped_frozen_skipped", snapshot.Drops.FrozenSkipped, "frames");
        AddMetric("dropped_ui_rejected", snapshot.Drops.UiRejected, "frames");
        // External drops are a MetricValue, so they go through AppendMetric. That row takes its
        // availability and detail from the value itself rather than always being marked
        // "Available".
        AppendMetric(rows, "live", timestamp, sessionId, camera,
            "dropped_external", snapshot.Drops.External, "frames");
        AddMetric("queue_depth", snapshot.Queue.PendingDepth, "frames");
        AddMetric("brightness_roi", snapshot.LatestBrightnessLuma, "luma_0_255");
        AddMetric("error_count", snapshot.ErrorCount, "errors");
        // Timing rows reuse the "live" record type and session id, with an empty test id.
        AppendTiming(rows, "live", timestamp, sessionId, camera, snapshot.Timing);

        // Each recent frame yields up to four "frame" rows that share one detail string. A frame
        // whose render time is null, for example, gets only the other three rows.
        foreach (FrameTelemetrySample frame in snapshot.RecentFrames)
        {
            // Semicolon-separated key=value pairs keep the frame context in a single column. A
            // missing drop reason leaves "drop=" empty.
            string detail =
                $"outcome={frame.Outcome};drop={frame.DropReason?.ToString() ?? ""};" +
                $"size={frame.Width}x{frame.Height};luma={FormatValue(frame.BrightnessLuma)}";
            AddFrameMetric(rows, timestamp, sessionId, camera, frame,
                "frame_queue", frame.QueueWaitMilliseconds, "ms", detail);
            AddFrameMetric(rows, timestamp, sessionId, camera, frame,
                "frame_processing", frame.ProcessingMilliseconds, "ms", detail);
            AddFrameMetric(rows, timestamp, sessionId, camera, frame,
                "frame_render", frame.RenderMilliseconds, "ms", detail);
            AddFrameMetric(rows, timestamp, sessionId, camera, frame,
                "frame_internal_total", frame.InternalTotalMilliseconds, "ms", detail);
        }

        // Every row from this helper is marked "Available", even when a null value leaves the
        // value column empty.
        void AddMetric(
            string metric,
            object? value,
            string unit = "",
            string detail = "") =>
            rows.Add(CreateRow(
                "live",
                timestamp,
                camera,
                sessionId: sessionId,
                metric: metric,
                value: FormatValue(value),
                unit: unit,
                detail: detail));
    }

    /// <summary>
    /// Writes one "led_lag_sample" row per sample, then a fixed block of "led_lag_summary" rows.
    /// All of them are stamped with the test's completion time, not the time of each sample.
    /// </summary>
    private static void AppendLedTest(
        ICollection<CsvRow> rows,
        LedLagTestResult test,
        CameraPipelineDescriptor fallbackCamera)
    {
        string timestamp = FormatTimestamp(test.CompletedAtUtc);
        CameraPipelineDescriptor? camera = test.Camera ?? fallbackCamera;

        foreach (LedLagSample sample in test.Samples)
        {
            // Packs the raw measurements behind each lag value into the detail column. A missing
            // InvalidReason leaves "reason=" empty.
            string detail =
                $"valid={sample.Valid};baseline={FormatValue(sample.BaselineBrightness)};" +
                $"detected={FormatValue(sample.DetectedBrightness)};" +
                $"threshold={FormatValue(sample.Threshold)};noise={FormatValue(sample.BaselineNoise)};" +
                $"t0={sample.CommandTimestamp};t1={FormatValue(sample.BrightnessDetectedTimestamp)};" +
                $"confirm_frames={sample.ConfirmingFrames};timestamp_source={sample.TimestampSource};" +
                $"reason={sample.InvalidReason ?? string.Empty}";

            // Availability follows the sample's Valid flag, so an invalid sample is still exported
            // with its lag value and diagnostics. Sequence and cycle are written as invariant
            // integers.
            rows.Add(CreateRow(
                "led_lag_sample",
                timestamp,
                camera,
                sequence: sample.Sequence.ToString(CultureInfo.InvariantCulture),
                cycle: sample.Cycle.ToString(CultureInfo.InvariantCulture),
                direction: sample.Direction.ToString(),
                testId: test.TestId,
                metric: "lag",
                value: FormatValue(sample.LagMilliseconds),
                unit: "ms",
                availability: sample.Valid ? "Available" : "Unavailable",
                detail: detail));
        }

        // Summary availability depends only on whether the statistic is null. The test's error
        // text is repeated on every summary row so each row can be read on its own.
        void AddSummary(string metric, object? value, string unit = "")
        {
            rows.Add(CreateRow(
                "led_lag_summary",
                timestamp,
                camera,
                testId: test.TestId,
                metric: metric,
                value: FormatValue(value),
                unit: unit,
                availability: value is null ? "Unavailable" : "Available",
                detail: test.Error ?? string.Empty));
        }

        // Twelve summary rows are always written, so every test has the same summary metrics
        // whether or not any sample was valid.
        LedLagStatistics statistics = test.Statistics;
        AddSummary("requested_samples", statistics.RequestedSamples, "samples");
        AddSummary("valid_samples", statistics.ValidSamples, "samples");
        AddSummary("invalid_samples", statistics.InvalidSamples, "samples");
        AddSummary("average_lag", statistics.AverageMilliseconds, "ms");
        AddSummary("minimum_lag", statistics.MinimumMilliseconds, "ms");
        AddSummary("maximum_lag", statistics.MaximumMilliseconds, "ms");
        AddSummary("median_lag", statistics.MedianMilliseconds, "ms");
        AddSummary("standard_deviation", statistics.StandardDeviationMilliseconds, "ms");
        AddSummary("p95_lag", statistics.P95Milliseconds, "ms");
        AddSummary("p99_lag", statistics.P99Milliseconds, "ms");
        AddSummary("off_to_on_average", statistics.OffToOnAverageMilliseconds, "ms");
        AddSummary("on_to_off_average", statistics.OnToOffAverageMilliseconds, "ms");
    }

    /// <summary>
    /// Writes rows for each resolution case in a session. The session id goes in the session column
    /// and the case id in the test column, so all rows of one case can be grouped.
    /// </summary>
    private static void AppendBenchmark(
        ICollection<CsvRow> rows,
        ResolutionBenchmarkSessionResult session)
    {
        foreach (ResolutionBenchmarkResult result in session.Results)
        {
            string timestamp = FormatTimestamp(result.CompletedAtUtc);
            CameraPipelineDescriptor? camera = result.Camera;

            AddMetric("succeeded", result.Succeeded);
            AddMetric("input_fps", result.InputFps.AverageFps, "fps");
            AddMetric("display_fps", result.DisplayFps.AverageFps, "fps");
            AddMetric("dropped_frames", result.Drops.ApplicationTotal, "frames");
            // LED lag rows appear only for cases that ran the end-to-end lag measurement; the
            // pattern binds lag only when it is not null.
            if (result.EndToEndLedLag is { } lag)
            {
                AddMetric("led_lag_average", lag.AverageMilliseconds, "ms");
                AddMetric("led_lag_minimum", lag.MinimumMilliseconds, "ms");
                AddMetric("led_lag_maximum", lag.MaximumMilliseconds, "ms");
                AddMetric("led_lag_p95", lag.P95Milliseconds, "ms");
            }

            // Timing and system rows are built by the shared helpers, so the case's Supported flag
            // does not change their availability.
            AppendTiming(rows, "benchmark", timestamp, session.SessionId, camera,
                result.Timing, result.CaseId);
            // Average and peak system samples are optional, and each gets its own record type so
            // the two can be told apart after export.
            if (result.AverageSystem is not null)
            {
                AppendSystem(rows, "benchmark_system_average", timestamp,
                    session.SessionId, result.CaseId, camera, result.AverageSystem);
            }

            if (result.PeakSystem is not null)
            {
                AppendSystem(rows, "benchmark_system_peak", timestamp,
                    session.SessionId, result.CaseId, camera, result.PeakSystem);
            }

            // Availability checks Supported first. An unsupported case marks every metric
            // "NotSupported", including "succeeded". A supported case with a null value gives
            // "Unavailable", otherwise "Available".
            void AddMetric(
                string metric,
                object? value,
                string unit = "",
                string detail = "") =>
                rows.Add(CreateRow(
                    "benchmark",
                    timestamp,
                    camera,
                    sessionId: session.SessionId,
                    testId: result.CaseId,
                    metric: metric,
                    value: FormatValue(value),
                    unit: unit,
                    availability: result.Supported
                        ? value is null ? "Unavailable" : "Available"
                        : "NotSupported",
                    detail: string.IsNullOrEmpty(detail) ? result.Error ?? string.Empty : detail));
        }
    }

    /// <summary>
    /// For each burn-in sample, writes five metric rows and then that sample's system rows. Warning
    /// rows are appended after all samples, not next to the sample they occurred in.
    /// </summary>
    private static void AppendBurnIn(
        ICollection<CsvRow> rows,
        BurnInSessionResult session,
        CameraPipelineDescriptor fallbackCamera)
    {
        CameraPipelineDescriptor? sessionCamera = session.Camera ?? fallbackCamera;

        foreach (BurnInSample sample in session.Samples)
        {
            string timestamp = FormatTimestamp(sample.SampledAtUtc);
            // Elapsed seconds keep at most three decimals: 12.34567 becomes "12.346" and 5.0
            // becomes "5".
            string detail = $"elapsed_s={sample.Elapsed.TotalSeconds:0.###}";

            AddMetric("input_fps", sample.InputFps, "fps");
            AddMetric("display_fps", sample.DisplayFps, "fps");
            AddMetric("dropped_frames", sample.ApplicationDroppedFrames, "frames");
            AddMetric("internal_latency", sample.InternalLatencyMilliseconds, "ms");
            AddMetric("error_count", sample.ErrorCount, "errors");
            AppendSystem(rows, "burn_in_system", timestamp, session.SessionId,
                string.Empty, sessionCamera, sample.System);

            void AddMetric(string metric, object? value, string unit)
            {
                rows.Add(CreateRow(
                    "burn_in",
                    timestamp,
                    sessionCamera,
                    sessionId: session.SessionId,
                    metric: metric,
                    value: FormatValue(value),
                    unit: unit,
                    availability: value is null ? "Unavailable" : "Available",
                    detail: detail));
            }
        }

        // A warning's time is rebuilt as session start plus its elapsed offset. Each warning
        // counts as one, and the metric name is its kind.
        foreach (BurnInWarning warning in session.Warnings)
        {
            rows.Add(CreateRow(
                "burn_in_warning",
                FormatTimestamp(session.StartedAtUtc + warning.Elapsed),
                sessionCamera,
                sessionId: session.SessionId,
                metric: warning.Kind.ToString(),
                value: "1",
                unit: "warning",
                detail: warning.Message));
        }
    }

    /// <summary>
    /// Covers six pipeline stages. Only capture and decode are reported as "NotSupported" when
    /// missing; the other stages show "NotYetAvailable". internal_total uses its scope text as
    /// detail.
    /// </summary>
    private static void AppendTiming(
        ICollection<CsvRow> rows,
        string recordType,
        string timestamp,
        string sessionId,
        CameraPipelineDescriptor? camera,
        PipelineTimingSnapshot timing,
        string testId = "")
    {
        AppendDuration(rows, recordType, timestamp, sessionId, testId, camera,
            "capture", timing.Capture, timing.CaptureAvailabilityDetail, true);
        AppendDuration(rows, recordType, timestamp, sessionId, testId, camera,
            "decode", timing.Decode, timing.DecodeAvailabilityDetail, true);
        AppendDuration(rows, recordType, timestamp, sessionId, testId, camera,
            "queue_wait", timing.QueueWait);
        AppendDuration(rows, recordType, timestamp, sessionId, testId, camera,
            "processing", timing.Processing);
        AppendDuration(rows, recordType, timestamp, sessionId, testId, camera,
            "render", timing.Render);
        AppendDuration(rows, recordType, timestamp, sessionId, testId, camera,
            "internal_total", timing.InternalTotal, timing.InternalTotalScope);
    }

    /// <summary>
    /// A present duration expands into eight rows named prefix_suffix. A missing one produces a
    /// single "prefix_average" placeholder row, so each stage still appears in the export.
    /// </summary>
    private static void AppendDuration(
        ICollection<CsvRow> rows,
        string recordType,
        string timestamp,
        string sessionId,
        string testId,
        CameraPipelineDescriptor? camera,
        string prefix,
        DurationStatistics? duration,
        string detail = "",
        bool notSupportedWhenMissing = false)
    {
        // The unit is "samples" only for the count row; every other suffix is in milliseconds. For
        // example, "decode_p95" gets "ms".
        void AddDuration(string suffix, object? value)
        {
            rows.Add(CreateRow(
                recordType,
                timestamp,
                camera,
                sessionId: sessionId,
                testId: testId,
                metric: prefix + "_" + suffix,
                value: FormatValue(value),
                unit: suffix == "samples" ? "samples" : "ms",
                availability: value is null ? "Unavailable" : "Available",
                detail: detail));
        }

        // The placeholder's availability says whether the stage can never be measured or just has
        // no data yet.
        if (duration is null)
        {
            rows.Add(CreateRow(
                recordType,
                timestamp,
                camera,
                sessionId: sessionId,
                testId: testId,
                metric: prefix + "_average",
                value: string.Empty,
                unit: "ms",
                availability: notSupportedWhenMissing ? "NotSupported" : "NotYetAvailable",
                detail: detail));
            return;
        }

        AddDuration("samples", duration.SampleCount);
        AddDuration("latest", duration.LatestMilliseconds);
        AddDuration("average", duration.AverageMilliseconds);
        AddDuration("minimum", duration.MinimumMilliseconds);
        AddDuration("maximum", duration.MaximumMilliseconds);
        AddDuration("p50", duration.P50Milliseconds);
        AddDuration("p95", duration.P95Milliseconds);
        AddDuration("p99", duration.P99Milliseconds);
    }

    /// <summary>
    /// Writes eleven system rows, each taking its value, availability and detail from its own
    /// MetricValue. The metric names and units are fixed here.
    /// </summary>
    private static void AppendSystem(
        ICollection<CsvRow> rows,
        string recordType,
        string timestamp,
        string sessionId,
        string testId,
        CameraPipelineDescriptor? camera,
        SystemMetricsSnapshot system)
    {
        AppendMetric(rows, recordType, timestamp, sessionId, camera,
            "system_cpu", system.SystemCpuPercent, "%", testId);
        AppendMetric(rows, recordType, timestamp, sessionId, camera,
            "process_cpu", system.ProcessCpuPercent, "%", testId);
        AppendMetric(rows, recordType, timestamp, sessionId, camera,
            "ram_used", system.RamUsedBytes, "bytes", testId);
        AppendMetric(rows, recordType, timestamp, sessionId, camera,
            "ram_total", system.RamTotalBytes, "bytes", testId);
        AppendMetric(rows, recordType, timestamp, sessionId, camera,
            "process_working_set", system.ProcessWorkingSetBytes, "bytes", testId);
        AppendMetric(rows, recordType, timestamp, sessionId, camera,
            "process_private", system.ProcessPrivateBytes, "bytes", testId);
        AppendMetric(rows, recordType, timestamp, sessionId, camera,
            "cpu_temperature", system.CpuTemperatureCelsius, "C", testId);
        AppendMetric(rows, recordType, timestamp, sessionId, camera,
            "cpu_frequency", system.CpuFrequencyMegahertz, "MHz", testId);
        AppendMetric(rows, recordType, timestamp, sessionId, camera,
            "gpu_usage", system.GpuUsagePercent, "%", testId);
        AppendMetric(rows, recordType, timestamp, sessionId, camera,
            "gpu_temperature", system.GpuTemperatureCelsius, "C", testId);
        AppendMetric(rows, recordType, timestamp, sessionId, camera,
            "throttling", system.ThrottlingStatus, "", testId);
    }

    /// <summary>
    /// The value is written only when the metric reports itself available, so an unavailable
    /// metric's payload never reaches the file. Availability is the enum member name.
    /// </summary>
    private static void AppendMetric<T>(
        ICollection<CsvRow> rows,
        string recordType,
        string timestamp,
        string sessionId,
        CameraPipelineDescriptor? camera,
        string metric,
        MetricValue<T> value,
        string unit,
        string testId = "")
    {
        rows.Add(CreateRow(
            recordType,
            timestamp,
            camera,
            sessionId: sessionId,
            testId: testId,
            metric: metric,
            value: value.IsAvailable ? FormatValue(value.Value) : string.Empty,
            unit: unit,
            availability: value.Availability.ToString(),
            detail: value.Detail ?? string.Empty));
    }

    /// <summary>
    /// Frame metrics with no measurement are left out entirely rather than written as empty rows.
    /// </summary>
    private static void AddFrameMetric(
        ICollection<CsvRow> rows,
        string timestamp,
        string sessionId,
        CameraPipelineDescriptor? camera,
        FrameTelemetrySample frame,
        string metric,
        double? value,
        string unit,
        string detail)
    {
        if (!value.HasValue)
        {
            return;
        }

        rows.Add(CreateRow(
            "frame",
            timestamp,
            camera,
            sessionId: sessionId,
            sequence: frame.FrameId.ToString(CultureInfo.InvariantCulture),
            metric: metric,
            value: FormatValue(value),
            unit: unit,
            detail: detail));
    }

    /// <summary>
    /// CsvRow is only ever constructed here. The camera columns come from the descriptor, or stay
    /// empty without one, and requested FPS goes through FormatValue. Availability defaults to
    /// "Available" unless the caller says otherwise.
    /// </summary>
    private static CsvRow CreateRow(
        string recordType,
        string timestamp,
        CameraPipelineDescriptor? camera,
        string sessionId = "",
        string testId = "",
        string sequence = "",
        string cycle = "",
        string direction = "",
        string metric = "",
        string value = "",
        string unit = "",
        string availability = "Available",
        string detail = "")
    {
        return new CsvRow(
            recordType,
            timestamp,
            sessionId,
            testId,
            sequence,
            cycle,
            direction,
            camera?.Interface ?? string.Empty,
            camera?.CaptureResolution ?? string.Empty,
            camera?.PreviewResolution ?? string.Empty,
            camera?.PixelFormat ?? string.Empty,
            FormatValue(camera?.RequestedFps),
            metric,
            value,
            unit,
            availability,
            detail);
    }

    /// <summary>
    /// A default DateTimeOffset means "not set" and exports as empty. Other values become UTC
    /// round-trip "O" strings with a +00:00 offset.
    /// </summary>
    private static string FormatTimestamp(DateTimeOffset value)
    {
        return value == default
            ? string.Empty
            : value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Case order matters. DateTimeOffset and the non-finite checks must come before IFormattable,
    /// or timestamps would lose the UTC round-trip format and NaN or Infinity would be written as
    /// text. Numbers are culture-invariant, so 29.97 stays "29.97" under any locale.
    /// </summary>
    private static string FormatValue(object? value)
    {
        return value switch
        {
            null => string.Empty,
            DateTimeOffset timestamp => FormatTimestamp(timestamp),
            bool flag => flag ? "true" : "false",
            double number when !double.IsFinite(number) => string.Empty,
            float number when !float.IsFinite(number) => string.Empty,
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture) ?? string.Empty,
            _ => value.ToString() ?? string.Empty
        };
    }

    /// <summary>
    /// Values are quoted only when they contain a comma, quote, CR or LF, and embedded quotes are
    /// doubled. For example, say "hi" becomes "say ""hi""".
    /// </summary>
    private static string EscapeCsv(string value)
    {
        value ??= string.Empty;
        bool mustQuote = value.Contains(',') || value.Contains('"') ||
            value.Contains('\r') || value.Contains('\n');
        if (value.Contains('"'))
        {
            value = value.Replace("\"", "\"\"", StringComparison.Ordinal);
        }

        return mustQuote ? "\"" + value + "\"" : value;
    }

    /// <summary>
    /// Blank messages get a generic text, and line breaks become spaces, so a failure message fits
    /// on one line.
    /// </summary>
    private static string OneLine(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? "Unknown export error."
            : value.Replace('\r', ' ').Replace('\n', ' ').Trim();
    }

    /// <summary>
    /// The positional order matches CsvColumns and the Append chain in SerializeCsv. All fields are
    /// already formatted strings, so escaping is the only step left when writing.
    /// </summary>
    private sealed record CsvRow(
        string RecordType,
        string TimestampUtc,
        string SessionId,
        string TestId,
        string Sequence,
        string Cycle,
        string Direction,
        string CameraInterface,
        string CaptureResolution,
        string PreviewResolution,
        string PixelFormat,
        string RequestedFps,
        string Metric,
        string Value,
        string Unit,
        string Availability,
        string Detail);
}
