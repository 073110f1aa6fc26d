/*
 * Holds one snapshot of a UM controller's readings and turns it into display text. Flag properties
 * test single bits of Status, and HeaderBadge and Summary build header and detail lines. Static
 * helpers map serial numbers, lens codes and LED mode numbers to labels.
 */
namespace PelveNex.Models;

public sealed record UmControllerStatus(
    string PortName,
    string SerialNumber,
    string Model,
    int Status,
    int MotorState,
    int AutofocusState,
    int FocusPosition,
    int LedLevel,
    int LedMaximum,
    int? LedMode,
    int? LensCode,
    int? Magnification,
    int AutofocusArea,
    int FirmwareMain,
    int FirmwareSub,
    int FirmwareSpecial)
{
    /// <summary>
    /// Start of the LED mode cycle before any status is read, the same as after a disconnect:
    /// the shown mode and the first mode a click selects are both 0.
    /// </summary>
    public const int LedModeOff = 0;

    public const int LedMode800 = 0;

    /// <summary>
    /// Status is a bit field in which bits 0x01 to 0x08 each drive one flag, so a Status of 0x05
    /// means initialization is complete and autofocus is running.
    /// </summary>
    public bool InitializationComplete => (Status & 0x01) != 0;

    public bool LedIsOff => (Status & 0x02) != 0;

    public bool AutofocusRunning => (Status & 0x04) != 0;

    public bool RemoteControlEnabled => (Status & 0x08) != 0;

    public string HeaderBadge
    {
        get
        {
            // Lens and magnification parts are left out when null; for model UM08, lens code 1, no
            // magnification and focus 250 the badge reads "UM08  L:10X  F:250".
            var parts = new List<string> { Model };

            if (LensCode is not null)
            {
                parts.Add($"L:{LensText(LensCode.Value)}");
            }

            if (Magnification is not null)
            {
                parts.Add($"M:{Magnification.Value}x");
            }

            parts.Add($"F:{FocusPosition}");

            return string.Join("  ", parts);
        }
    }

    /// <summary>
    /// X2 writes at least two uppercase hex digits, so firmware parts 1, 10 and 0 show as FW
    /// 01.0A.00.
    /// </summary>
    public string Summary =>
        $"{Model}  {SerialNumber}  Focus {FocusPosition}  Motor 0x{MotorState:X2}  " +
        $"AF 0x{AutofocusState:X2}  LED {LedLevel}/{LedMaximum}  " +
        $"FW {FirmwareMain:X2}.{FirmwareSub:X2}.{FirmwareSpecial:X2}";

    public static string ResolveModel(string serial)
    {
        // Null becomes empty and every non-alphanumeric character is dropped, so "um-08a/123"
        // normalizes to "UM08A123".
        string normalized = new(
            (serial ?? string.Empty)
            .ToUpperInvariant()
            .Where(char.IsLetterOrDigit)
            .ToArray());

        // Matching is by substring and the first arm wins, so UM08A must come before UM08, which
        // would also match it; an unlisted serial starting with UM gives "UM series", and anything
        // else, including empty, gives "Unknown UM".
        return normalized switch
        {
            var value when value.Contains("UM08A", StringComparison.Ordinal) => "UM08A",
            var value when value.Contains("UM08", StringComparison.Ordinal) => "UM08",
            var value when value.Contains("UM18", StringComparison.Ordinal) => "UM18",
            var value when value.Contains("UM10A", StringComparison.Ordinal) => "UM10A",
            var value when value.Contains("UM20", StringComparison.Ordinal) => "UM20",
            var value when value.Contains("UM22", StringComparison.Ordinal) => "UM22",
            var value when value.Contains("UM30", StringComparison.Ordinal) => "UM30",
            var value when value.StartsWith("UM", StringComparison.Ordinal) =>
                "UM series",
            _ => "Unknown UM",
        };
    }

    public static string LensText(int value)
    {
        // Codes outside 0 to 4 are shown in hex, so 7 gives "0x07".
        return value switch
        {
            0 => "4X",
            1 => "10X",
            2 => "FL",
            3 => "FLC",
            4 => "TL",
            _ => $"0x{value:X2}",
        };
    }

    public static string LedModeText(int value)
    {
        return value switch
        {
            0 => "M0 • ALL ON",
            6 => "AUTO",
            >= 1 and <= 5 => $"M{value}",
            _ => $"M{value}",
        };
    }
}
