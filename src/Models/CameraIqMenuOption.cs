/*
 * Pairs a numeric camera setting with the label that ToString returns for display.
 */
namespace PelveNex.Models;

public sealed record CameraIqMenuOption(double Value, string Label)
{
    public override string ToString() => Label;
}
