/*
 * Carries an LED brightness level, its maximum, and an optional mode number.
 */
namespace PelveNex.Models;

public sealed record UmLedState(
    int Level,
    int Maximum,
    int? Mode);
