/*
 * Annotations share an abstract base with two kinds: a freehand stroke through image points (width
 * 2.5 by default), or text at an anchor.
 */
using System.Collections.Generic;

namespace PelveNex.Models;

public abstract record ScreenAnnotation;

public sealed record DrawScreenAnnotation(
    IReadOnlyList<ImageCoordinate> Points,
    double StrokeWidth = 2.5) : ScreenAnnotation;

public sealed record TextScreenAnnotation(
    ImageCoordinate Anchor,
    string Text,
    double FontSize) : ScreenAnnotation;
