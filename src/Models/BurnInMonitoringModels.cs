/*
 * Enumerations for burn-in runs: preset run lengths, including a Custom option, and the kinds of
 * warning a run can raise.
 */
namespace PelveNex.Models;

public enum BurnInDurationPreset
{
    TenMinutes,
    ThirtyMinutes,
    OneHour,
    FourHours,
    Custom,
}

public enum BurnInWarningKind
{
    Thermal,
    Throttling,
    FpsDegradation,
    LatencyIncrease,
    MemoryGrowth,
    FrameDropAccumulation,
    ErrorCountIncrease,
}
