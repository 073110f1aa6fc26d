using Avalonia.Controls;
using Avalonia.Media;
using PelveNex.Models;

namespace PelveNex.Views;

/// <summary>
/// A second window that shows measurement results and the important microscope parameters; the
/// main window fills it through SetSnapshot whenever its state changes.
/// </summary>
public partial class InspectionWindow : Window
{
    public InspectionWindow()
    {
        InitializeComponent();
    }

    public void SetSnapshot(InspectionSnapshot snapshot)
    {
        CalibrationStateText.Text = snapshot.CalibrationState;
        CalibrationDetailText.Text = snapshot.CalibrationDetail;
        SourceText.Text = snapshot.Source;
        ResolutionText.Text = snapshot.Resolution;
        CameraStateText.Text = snapshot.CameraState;
        SetColor(CameraStateText, snapshot.CameraStateColor);
        ImageStateText.Text = snapshot.ImageState;
        SetColor(ImageStateText, snapshot.ImageStateColor);
        ImageModeText.Text = snapshot.ImageMode;
        DigitalZoomText.Text = snapshot.DigitalZoom;
        FovText.Text = snapshot.Fov;
        ScaleText.Text = snapshot.Scale;
        FocusPositionText.Text = snapshot.FocusPosition;
        ScreenMagnificationText.Text = snapshot.ScreenMagnification;
        LedText.Text = snapshot.Led;
        ControllerText.Text = snapshot.Controller;
        MeasurementCountText.Text = snapshot.MeasurementCount.ToString();
        MeasurementStateText.Text = snapshot.MeasurementState;
        MeasurementResultsText.Text = snapshot.MeasurementResults;
        StatusText.Text = snapshot.Status;
    }

    /// <summary>A colour the snapshot gives as "#RRGGBB"; an unreadable one leaves the theme's colour.</summary>
    private static void SetColor(TextBlock text, string? color)
    {
        if (Color.TryParse(color, out var parsed))
        {
            text.Foreground = new SolidColorBrush(parsed);
        }
        else
        {
            text.ClearValue(TextBlock.ForegroundProperty);
        }
    }
}
