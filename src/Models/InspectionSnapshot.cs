namespace PelveNex.Models;

/// <summary>
/// Immutable copy of the interactive microscope UI state.
/// </summary>
public sealed record InspectionSnapshot(
    string CalibrationState,
    string CalibrationDetail,
    string Source,
    string Resolution,
    string CameraState,
    string CameraStateColor,
    string ImageState,
    string ImageStateColor,
    string ImageMode,
    string DigitalZoom,
    string Fov,
    string Scale,
    string FocusPosition,
    string ScreenMagnification,
    string Led,
    string Controller,
    int MeasurementCount,
    string MeasurementState,
    string MeasurementResults,
    string Status);
