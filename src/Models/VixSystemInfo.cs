namespace PelveNex.Models;

/// <summary>
/// The machine a VIX workspace was saved on, stored as 04_System.json.
/// </summary>
public sealed record VixSystemInfo
{
    public string Application { get; init; } = string.Empty;
    public string OperatingSystem { get; init; } = string.Empty;
    public string Framework { get; init; } = string.Empty;
    public string MachineName { get; init; } = string.Empty;
    public string TimeZone { get; init; } = string.Empty;
    public string Platform { get; init; } = string.Empty;
}

/// <summary>
/// The names a VIX file stores for the image, analysis, picture-in-picture and measurement states;
/// only the defaults are named here.
/// </summary>
public enum VixImageMode { Color }

public enum VixAnalysisCategory { Color }

public enum VixAnalysisKind { None }

public enum VixPictureInPictureMode { SmallToLarge }

public enum VixMeasurementTool { None }
