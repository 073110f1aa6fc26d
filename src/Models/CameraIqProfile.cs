/*
 * Holds the image-quality controls that one camera backend exposes, keyed by control id, and
 * produces updated profiles instead of changing one in place. Each update copies the dictionary,
 * replaces entries through each control's own clamping and returns a new record, so earlier
 * profiles keep their old values.
 */
using System.Collections.Generic;
using System.Linq;

namespace PelveNex.Models;

/// <summary>
/// Runtime description of a backend-specific camera IQ surface.
/// </summary>
public sealed record CameraIqProfile(
    CameraBackend Backend,
    string SourceName,
    IReadOnlyDictionary<CameraIqControlId, CameraIqControlInfo> Controls)
{
    public bool TryGet(CameraIqControlId id, out CameraIqControlInfo control) => Controls.TryGetValue(id, out control!);

    public CameraIqProfile WithValue(CameraIqControlId id, double value)
    {
        if (!Controls.TryGetValue(id, out var control)) return this;
        var copy = new Dictionary<CameraIqControlId, CameraIqControlInfo>(Controls)
        {
            [id] = control.WithCurrentValue(value)
        };
        return this with { Controls = copy };
    }

    public CameraIqProfile WithValues(IReadOnlyDictionary<CameraIqControlId, double> values)
    {
        var copy = new Dictionary<CameraIqControlId, CameraIqControlInfo>(Controls);
        foreach (var (id, value) in values)
            if (copy.TryGetValue(id, out var control)) copy[id] = control.WithCurrentValue(value);
        return this with { Controls = copy };
    }

    public CameraIqProfile WithDefaults()
    {
        var copy = Controls.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.WithCurrentValue(pair.Value.DefaultValue));
        return this with { Controls = copy };
    }
}
