namespace PelveNex.Models;

/// <summary>
/// FPS values over fixed rolling windows.
/// </summary>
/// <param name="OneSecond">FPS over the last second.</param>
/// <param name="FiveSeconds">FPS over the last five seconds.</param>
/// <param name="TenSeconds">FPS over the last ten seconds.</param>
public sealed record FpsRollingWindows(
    double OneSecond,
    double FiveSeconds,
    double TenSeconds);
