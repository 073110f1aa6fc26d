namespace PelveNex.Models;

/// <summary>
/// A completed screen measurement. Points are normalized image-buffer coordinates.
/// </summary>
public sealed record MeasurementItem
{
    /// <summary>
    /// The list is stored as given, not copied; record equality compares it by reference, so two
    /// items with equal points but separate lists are unequal.
    /// </summary>
    public MeasurementItem(MeasurementTool Tool, IReadOnlyList<ImageCoordinate> Points, string ResultText)
    {
        this.Tool = Tool;
        this.Points = Points;
        this.ResultText = ResultText;
    }

    public MeasurementTool Tool { get; init; }

    /// <summary>Ordered image-space coordinates.</summary>
    public IReadOnlyList<ImageCoordinate> Points { get; init; }

    /// <summary>Display string shown in the session notebook.</summary>
    public string ResultText { get; init; }

    public void Deconstruct(out MeasurementTool Tool, out IReadOnlyList<ImageCoordinate> Points, out string ResultText)
    {
        Tool = this.Tool;
        Points = this.Points;
        ResultText = this.ResultText;
    }
}
