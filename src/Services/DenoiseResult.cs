/*
 * Reports whether a frame only seeded the history, and what fraction of its pixels were blended.
 */
namespace PelveNex.Services;

public readonly record struct DenoiseResult(bool IsReferenceFrame, double SmoothedFraction);
