namespace PelveNex.Models;

public sealed partial record UmControllerIdentity(
    string PortName,
    string SerialNumber,
    string Model,
    int? LedLevel,
    int? LedMaximum,
    int? LedMode,
    int? LensCode,
    int? Magnification,
    int? AutofocusArea,
    int? FirmwareMain,
    int? FirmwareSub,
    int? FirmwareSpecial);
