namespace PelveNex.Models;

public sealed partial record UmControllerIdentity
{
    /// <summary>
    /// True once the controller reported its LED, lens, magnification, autofocus-area and firmware
    /// parameters; the LED mode is left out because only some models report one.
    /// </summary>
    public bool ParametersComplete =>
        LedLevel is not null
        && LedMaximum is not null
        && LensCode is not null
        && Magnification is not null
        && AutofocusArea is not null
        && FirmwareMain is not null
        && FirmwareSub is not null
        && FirmwareSpecial is not null;
}
