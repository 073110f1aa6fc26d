namespace UMViewer.Patterns
{
    /// <summary>
    /// Immutable calibration artwork produced in memory; callers decide
    /// when and where the text documents are written.
    /// </summary>
    internal sealed record CalibrationPatternDocuments(
        string Svg,
        string Gerber,
        int MarkerCount,
        int OperationCount);
}
