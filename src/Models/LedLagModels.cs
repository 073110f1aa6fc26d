/*
 * Types for LED lag tests: the test's states, its threshold and direction settings, frame drop
 * reasons and outcomes, and two delegates for setting an LED level and restoring afterwards.
 */
namespace PelveNex.Models;

public enum LedLagTestState
{
    Idle,
    Preparing,
    CollectingBaseline,
    AwaitingTransition,
    Completed,
    Cancelled,
    Failed,
}

public enum LedLagThresholdMode
{
    Fixed,
    PercentageFromBaseline,
    AutomaticNoiseBased,
}

public enum LedLagDirectionMode
{
    OffToOnOnly,
    OnToOffOnly,
    BothDirections,
}

/// <summary>
/// Names one transition, whereas the direction mode above can also select both.
/// </summary>
public enum LedLagDirection
{
    OffToOn,
    OnToOff,
}

public enum FrameDropReason
{
    PendingReplaced,
    FrozenSkipped,
    UiRejected,
}

public enum FrameOutcome
{
    Displayed,
    Dropped,
}

/// <summary>
/// Asynchronously sets the LED to an integer level and returns a receipt; the token can cancel the
/// command.
/// </summary>
public delegate ValueTask<LedCommandReceipt> LedLevelCommandDelegate(
    int level,
    CancellationToken cancellationToken);

/// <summary>
/// Takes only a cancellation token and returns no value.
/// </summary>
public delegate ValueTask LedTestRestoreDelegate(CancellationToken cancellationToken);
