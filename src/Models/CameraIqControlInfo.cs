/*
 * Describes one camera image-quality control and snaps requested values onto its range and step
 * before they are stored or converted for the device.
 */
using System;
using System.Collections.Generic;

namespace PelveNex.Models;

public sealed record CameraIqControlInfo(
    CameraIqControlId Id,
    string DeviceControlName,
    CameraIqControlKind Kind,
    double Minimum,
    double Maximum,
    double Step,
    double DefaultValue,
    double CurrentValue,
    string Unit = "",
    IReadOnlyList<CameraIqMenuOption>? Menu = null,
    double? DeviceOnValue = null,
    double? DeviceOffValue = null)
{
    public double Clamp(double value)
    {
        var clamped = Math.Clamp(value, Minimum, Maximum);
        if (Step <= 0) return clamped;
        // Rounds to the nearest step counted from Minimum, then clamps again because rounding up
        // can pass Maximum: range 0 to 7, step 4, value 7 gives 8, then 7.
        return Math.Clamp(Minimum + Math.Round((clamped - Minimum) / Step) * Step, Minimum, Maximum);
    }

    public CameraIqControlInfo WithCurrentValue(double value) => this with { CurrentValue = Clamp(value) };

    public double ToDeviceValue(double value)
    {
        var clamped = Clamp(value);
        if (Kind != CameraIqControlKind.Boolean) return clamped;
        return clamped >= 0.5 ? DeviceOnValue ?? 1 : DeviceOffValue ?? 0;
    }
}
