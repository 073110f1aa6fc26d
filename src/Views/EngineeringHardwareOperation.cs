/*
 * Internal enumeration of three hardware test operations: LED lag, resolution benchmark and
 * burn-in.
 */
namespace PelveNex.Views;

internal enum EngineeringHardwareOperation
{
    LedLag,
    ResolutionBenchmark,
    BurnIn,
}
