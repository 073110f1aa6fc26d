using System;
using System.Globalization;
using Avalonia.Controls;
using PelveNex.Models;

namespace PelveNex.Views;

public partial class EngineeringModeWindow : Window
{
    /// <summary>
    /// The live readouts refresh ten times a second, while system figures such as CPU and memory
    /// refresh once a second.
    /// </summary>
    private static readonly TimeSpan UiRefreshInterval = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan SystemRefreshInterval = TimeSpan.FromSeconds(1);

    private static string FormatFps(double fps) => fps.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only 1 and 10 are matched, so any other window length, including 0 or a negative value,
    /// shows the five-second average.
    /// </summary>
    private static double SelectRollingFps(FpsStatistics statistics, int windowSeconds) => windowSeconds switch
    {
        1 => statistics.Rolling.OneSecond,
        10 => statistics.Rolling.TenSeconds,
        _ => statistics.Rolling.FiveSeconds
    };

    /// <summary>
    /// A null value shows "N/A". Three decimals are kept, so 4.2 becomes "4.000 ms" style output
    /// such as "4.200 ms".
    /// </summary>
    private static string FormatMilliseconds(double? milliseconds) =>
        milliseconds is double value ? value.ToString("0.000", CultureInfo.InvariantCulture) + " ms" : "N/A";

    private static string FormatDurationValue(DurationStatistics? duration) =>
        duration?.AverageMilliseconds is double average ? average.ToString("0.00", CultureInfo.InvariantCulture) : "N/A";

    /// <summary>Average and P95 of one pipeline stage, e.g. "4.20 ms avg · 6.10 ms P95".</summary>
    private static string FormatDuration(DurationStatistics? duration) =>
        duration?.AverageMilliseconds is null
            ? "N/A"
            : FormatDurationValue(duration) + " ms avg · " +
              (duration.P95Milliseconds?.ToString("0.00", CultureInfo.InvariantCulture) ?? "N/A") + " ms P95";

    /// <summary>
    /// Hours are not wrapped at 24 and the cast truncates, so 26 h 5 min 3 s shows as "26:05:03".
    /// </summary>
    private static string FormatClock(TimeSpan time) =>
        ((int)time.TotalHours).ToString("00", CultureInfo.InvariantCulture) + time.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture);

    private static string FormatPercent(MetricValue<double> metric) =>
        FormatMetric(metric, "0.0", " %");

    private static string FormatMetric(MetricValue<double> metric, string format, string suffix) =>
        metric.IsAvailable ? metric.Value.ToString(format, CultureInfo.InvariantCulture) + suffix : "N/A";

    /// <summary>
    /// Bytes are converted to MiB and rounded to a whole number, so 3,145,728 bytes shows as "3
    /// MiB" and anything under 0.5 MiB shows as "0 MiB".
    /// </summary>
    private static string FormatBytes(MetricValue<long> metric) =>
        metric.IsAvailable
            ? (metric.Value / (1024.0 * 1024.0)).ToString("0", CultureInfo.InvariantCulture) + " MiB"
            : "N/A";

    /// <summary>
    /// Descriptors with the same fields give the same key. A null camera gives the empty key.
    /// </summary>
    private static string GetCameraDescriptorKey(CameraPipelineDescriptor? camera) =>
        camera is null
            ? string.Empty
            : string.Join("|", camera.Backend, camera.DevicePath, camera.DeviceName, camera.CaptureResolution,
                camera.RequestedFps.ToString(CultureInfo.InvariantCulture), camera.PixelFormat);

    /// <summary>
    /// The backend prefix keeps two options with the same display name on different backends apart.
    /// </summary>
    private static string GetResolutionKey(CameraResolutionOption option) =>
        option.Backend + ":" + option.DisplayName;

    private static string GetOptionalResolutionKey(CameraResolutionOption? option) =>
        option is null ? string.Empty : GetResolutionKey(option);

    /// <summary>
    /// Reads the leading number of the selected item's text ("10 s" gives 10); the fallback when
    /// nothing is selected or the text does not start with a number.
    /// </summary>
    private static int GetSelectedInt(ComboBox selector, int fallback)
    {
        var text = (selector.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? selector.SelectedItem?.ToString();
        // Empty or blank text gives an empty token, which fails to parse and returns the fallback.
        var token = text?.Trim().Split(' ')[0];
        return int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;
    }

    private static double ParseRequiredDouble(string? text, string label, double minimum, double maximum)
    {
        // Invariant parsing accepts "NaN" and "Infinity", so they are refused separately. Both
        // bounds are inclusive.
        if (!double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || !double.IsFinite(value) || value < minimum || value > maximum)
        {
            throw new InvalidOperationException(
                $"Enter a {label} between {minimum.ToString(CultureInfo.InvariantCulture)} and {maximum.ToString(CultureInfo.InvariantCulture)}.");
        }

        return value;
    }
}
