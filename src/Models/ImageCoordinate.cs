namespace PelveNex.Models;

/// <summary>
/// A point in image-pixel coordinates.
/// </summary>
public readonly record struct ImageCoordinate(double X, double Y);
