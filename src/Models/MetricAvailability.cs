using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelveNex.Models;

/// <summary>
/// Availability label for every analysis value across the UI and saved sessions. Values
/// are separate from metadata so a disconnected camera cannot masquerade as a zero-FPS
/// sample, and an unmeasured calibration cannot be confused with a scientific mistake.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<MetricAvailability>))]
public enum MetricAvailability
{
    /// <summary>A real (possibly unchanged) value exists.</summary>
    Available,
    /// <summary>A future metric deliberately has no value in the current build.</summary>
    NotYetAvailable,
    /// <summary>The active camera/control port does not provide the metric.</summary>
    NotSupported,
    /// <summary>Temporarily unavailable, for example when no device is open.</summary>
    Unavailable,
    /// <summary>The producer failed; callers may include a redacted explanation.</summary>
    Error
}

/// <summary>
/// Envelope for one nullable metric. Domain unit systems remain authoritative; this
/// envelope only attaches an availability state and exposes the raw value to serializers.
/// </summary>
public sealed record MetricValue<T>
{
    /// <summary>
    /// Detail is kept for any state, including Available, since the constructor does not check it
    /// against Availability.
    /// </summary>
    public MetricValue(MetricAvailability Availability, T Value, string? Detail = null)
    {
        this.Availability = Availability;
        this.Value = Value;
        this.Detail = Detail;
    }

    public MetricAvailability Availability { get; init; }

    /// <summary>Raw unit value. Serializers must use <see cref="SerializableValue"/>.</summary>
    [JsonIgnore]
    public T Value { get; init; }

    /// <summary>Optional short, non-secret context for an Unavailable or Error value.</summary>
    public string? Detail { get; init; }

    /// <summary>
    /// Only Available counts; NotYetAvailable, NotSupported, Unavailable and Error all report false
    /// here and serialize a null value.
    /// </summary>
    public bool IsAvailable => Availability == MetricAvailability.Available;

    /// <summary>
    /// Explicit JSON view used by generic debug reflection. Non-Available values always
    /// serialize “value: null”, preventing sentinel 0/0.0 values from leaking through.
    /// </summary>
    [JsonPropertyName("value")]
    public object? SerializableValue => IsAvailable ? Value : null;

    public static MetricValue<T> Available(T value) =>
        new(MetricAvailability.Available, value);

    /// <summary>
    /// Non-Available factories store default(T), which is 0 for numeric T; that value is
    /// meaningless and only SerializableValue keeps it out of JSON.
    /// </summary>
    public static MetricValue<T> NotYetAvailable(string? detail = null) =>
        new(MetricAvailability.NotYetAvailable, default!, detail);

    public static MetricValue<T> NotSupported(string? detail = null) =>
        new(MetricAvailability.NotSupported, default!, detail);

    public static MetricValue<T> Unavailable(string? detail = null) =>
        new(MetricAvailability.Unavailable, default!, detail);

    public static MetricValue<T> Error(string? detail = null) =>
        new(MetricAvailability.Error, default!, detail);

    /// <summary>
    /// Deconstruct returns the raw Value even when not Available, so callers must check
    /// Availability first.
    /// </summary>
    public void Deconstruct(out MetricAvailability Availability, out T Value, out string? Detail)
    {
        Availability = this.Availability;
        Value = this.Value;
        Detail = this.Detail;
    }
}
