/*
 * Picks the Linux metrics collector on Linux and an unsupported-platform collector everywhere
 * else.
 */
namespace PelveNex.Services;

public static class SystemMetricsCollector
{
    public static ISystemMetricsCollector CreateDefault(TimeProvider? timeProvider = null)
        => OperatingSystem.IsLinux()
            ? new LinuxSystemMetricsCollector(timeProvider)
            : new UnsupportedSystemMetricsCollector();
}
