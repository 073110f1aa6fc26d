/*
 * Enumerates availability states of a metric; Available is first, so it is the default.
 */
namespace PelveNex.Models;

public enum MetricAvailability
{
    Available,
    NotYetAvailable,
    NotSupported,
    Unavailable,
    Error,
}
