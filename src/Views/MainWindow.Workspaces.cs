/*
 * Switches the main window's tool workspaces and handles the shared actions around them. Every
 * main-button handler reads whether its panel is showing, then calls CloseAllWorkspacePanels, and
 * only then reopens the panel. At most one workspace panel is visible and highlighted at a time,
 * and pressing the same button again closes it. LEAVE handlers only hide the panels, while CLOSE
 * handlers also discard that workspace's working state. The file also builds icon-plus-text
 * content for action buttons from label keywords, drives the digital zoom buttons, and keeps a
 * single inspection window in step with the measurement data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sends the still capture to the USB UVC service or the Raspberry Pi camera service, chosen by
    /// the source backend, and passes the cancellation token through. If neither branch has a
    /// complete device and mode pair, it throws InvalidOperationException, so callers must be ready
    /// for that when the selection has no native mode.
    /// </summary>
    private async Task<(byte[] Pixels, int Width, int Height)> CaptureSelectedStillFrameAsync(
        CameraSourceOption source,
        CameraResolutionOption resolution,
        CancellationToken cancellationToken)
    {
        // The backend, the device and the resolution's mode must all match. A UVC source paired
        // with a resolution option that carries only an RPi mode falls through to the throw.
        if (source.Backend == CameraBackend.UsbUvc &&
            source.UvcDevice is not null &&
            resolution.UvcMode is not null)
        {
            return await _camera.CaptureStillFrameAsync(
                source.UvcDevice,
                resolution.UvcMode,
                cancellationToken);
        }

        if (source.Backend == CameraBackend.RaspberryPi &&
            source.RpiDevice is not null &&
            resolution.RpiMode is not null)
        {
            return await _rpiCamera.CaptureStillFrameAsync(
                source.RpiDevice,
                resolution.RpiMode,
                cancellationToken);
        }

        throw new InvalidOperationException("The selected camera mode cannot provide a native still frame.");
    }

    /// <summary>
    /// Prefers the selected option's UVC mode size, then its RPi mode size, without looking at the
    /// backend. If no option is selected, or it carries neither mode, the size of the last rendered
    /// frame is used instead.
    /// </summary>
    private (int Width, int Height) GetSelectedNativeCaptureSize()
    {
        UvcCameraMode? uvcMode = _selectedResolutionOption?.UvcMode;
        if (uvcMode is not null)
        {
            return (uvcMode.Width, uvcMode.Height);
        }

        RpiCameraMode? rpiMode = _selectedResolutionOption?.RpiMode;
        return rpiMode is not null
            ? (rpiMode.Width, rpiMode.Height)
            : (_lastRenderedFrameWidth, _lastRenderedFrameHeight);
    }

    /// <summary>
    /// Busy takes precedence over frozen: the button is disabled and reads WAIT whatever the frozen
    /// flag says. Otherwise the label names the action a click will take. For example, frozen=true,
    /// busy=false gives an enabled green LIVE button, and frozen=false gives an enabled FRZ button.
    /// </summary>
    private void SetFreezeButtonState(bool frozen, bool busy)
    {
        FreezeButton.IsEnabled = !busy;
        FreezeButton.Content = busy ? "WAIT" : frozen ? "LIVE" : "FRZ";
        FreezeButton.Background = Brush.Parse(busy ? "#9A6A28" : frozen ? "#2E7D32" : "#C84B3A");
    }

    /// <summary>
    /// CAM has no extra home-reset step, so it uses the shared toggle.
    /// </summary>
    private void OnCameraMainClick(object? sender, RoutedEventArgs e)
    {
        ToggleMainWorkspace(
            CameraToolsPanel,
            CameraMainButton,
            "CAM: source, resolution and camera diagnostics");
    }

    private void OnAipMainClick(object? sender, RoutedEventArgs e)
    {
        // The visibility must be read before CloseAllWorkspacePanels hides every panel. Read
        // afterwards it would always be false, so the button could never close its own panel.
        bool opening = !AipToolsPanel.IsVisible;
        CloseAllWorkspacePanels();
        // Clears any active measurement tool, so image clicks stop feeding a measurement while
        // another workspace is open.
        SetMeasurementTool(MeasurementTool.None);

        if (!opening)
        {
            StatusMessageText.Text = "AIP controls closed.";
            return;
        }

        // Opens AIP at its home level rather than in the last sub-function used.
        ResetAipWorkspaceToHome();
        AipToolsPanel.IsVisible = true;
        SetMainPanelButtonState(AipMainButton, true);
        StatusMessageText.Text = "AIP: STABILIZE, DENOISE and HDR function tree";
    }

    private void OnImageMainClick(object? sender, RoutedEventArgs e)
    {
        // The visibility is captured before the close-all for the same toggle reason as the other
        // workspaces.
        bool opening = !ImageToolsPanel.IsVisible;
        CloseAllWorkspacePanels();
        SetMeasurementTool(MeasurementTool.None);

        if (!opening)
        {
            // Closing IMAGE hides only the controls. The processing mode and its effect stay
            // applied to the view.
            StatusMessageText.Text = "IMAGE controls closed; the current image effect remains active.";
            return;
        }

        ImageToolsPanel.IsVisible = true;
        SetMainPanelButtonState(ImageMainButton, true);
        // Unlike AIP, MULTI and AUTO, IMAGE reopens in the category it last showed, held in
        // _imageMenuCategory.
        ShowRestoredImageCategory(_imageMenuCategory);
        StatusMessageText.Text = "IMAGE: display modes and the Windows two-level function tree";
    }

    private void OnMultiMainClick(object? sender, RoutedEventArgs e)
    {
        bool opening = !MultiToolsPanel.IsVisible;
        CloseAllWorkspacePanels();
        SetMeasurementTool(MeasurementTool.None);

        if (!opening)
        {
            StatusMessageText.Text = "MULTI controls closed.";
            return;
        }

        // MULTI always reopens at its home level.
        ResetMultiWorkspaceToHome();
        MultiToolsPanel.IsVisible = true;
        SetMainPanelButtonState(MultiMainButton, true);
        StatusMessageText.Text = "MULTI: COMPARE and EDOF function tree";
    }

    private void OnAutoMainClick(object? sender, RoutedEventArgs e)
    {
        bool opening = !AutoToolsPanel.IsVisible;
        CloseAllWorkspacePanels();
        SetMeasurementTool(MeasurementTool.None);

        if (!opening)
        {
            StatusMessageText.Text = "AUTO controls closed.";
            return;
        }

        // AUTO reopens at its home list. An existing recognition result is only suspended by the
        // reset, not cleared.
        ResetAutoWorkspaceToHome();
        AutoToolsPanel.IsVisible = true;
        SetMainPanelButtonState(AutoMainButton, true);
        StatusMessageText.Text = "AUTO: Windows automatic-recognition function tree";
    }

    private void OnMeasureMainClick(object? sender, RoutedEventArgs e)
    {
        // MEAS departs from the common pattern. The measurement tool is cleared only when the
        // panel closes, so opening MEAS does not itself reset the tool.
        bool opening = !MeasurementToolsPanel.IsVisible;
        CloseAllWorkspacePanels();

        if (!opening)
        {
            SetMeasurementTool(MeasurementTool.None);
            StatusMessageText.Text = "MEAS controls closed; completed measurements are preserved.";
            return;
        }

        MeasurementToolsPanel.IsVisible = true;
        SetMainPanelButtonState(MeasureMainButton, true);
        // The status line appends the current unit summary so the user sees which units the
        // measurements will use.
        StatusMessageText.Text = "MEAS: calibration and ten Major measurement tools · Units: " +
            GetMeasurementUnitSummary();
    }

    private void OnCaptureMainClick(object? sender, RoutedEventArgs e)
    {
        ToggleMainWorkspace(CaptureToolsPanel, CaptureMainButton, "FILE: RAW, PHOTO, SCREEN, SAVE ALL, REC, LOAD and A4 CAL PATTERN");
    }

    private void OnControlMainClick(object? sender, RoutedEventArgs e)
    {
        ToggleMainWorkspace(ControlToolsPanel, ControlMainButton, "CTRL: focus, controller status and future LED controls");
    }

    private void OnVixMainClick(object? sender, RoutedEventArgs e)
    {
        // The return workspace is worked out only when opening, and before CloseAllWorkspacePanels
        // hides panels and resets buttons, so it sees the state as it was when VIX was pressed.
        // Closing VIX keeps the earlier value.
        bool opening = !VixToolsPanel.IsVisible;
        if (opening)
        {
            _vixReturnWorkspace = DetermineVixSourceWorkspace();
        }
        // This handler does not call SetMeasurementTool, so an active measurement tool survives
        // opening or closing VIX.
        CloseAllWorkspacePanels();
        if (!opening)
        {
            StatusMessageText.Text = "VIX controls closed.";
            return;
        }

        VixToolsPanel.IsVisible = true;
        SetMainPanelButtonState(VixMainButton, true);
        VixStatusText.Text = "SAVE creates one VIX ZIP workspace  •  LOAD restores its image and settings";
        // Refreshes the VIX buttons each time the panel opens, so their state matches the current
        // image and settings.
        UpdateVixControls();
        StatusMessageText.Text = "VIX: SAVE or LOAD a complete, versioned workspace package";
    }

    private void OnHelpMainClick(object? sender, RoutedEventArgs e)
    {
        ToggleMainWorkspace(HelpToolsPanel, HelpMainButton, "HELP: multilingual operating guide");
    }

    /// <summary>
    /// The common toggle: record whether the panel is opening, close everything, drop the
    /// measurement tool, then either report closed or show this panel with its highlighted button
    /// and status text.
    /// </summary>
    private void ToggleMainWorkspace(
        Border panel,
        Button mainButton,
        string openingStatus)
    {
        bool opening = !panel.IsVisible;
        CloseAllWorkspacePanels();
        SetMeasurementTool(MeasurementTool.None);

        if (!opening)
        {
            StatusMessageText.Text = "Controls closed.";
            return;
        }

        panel.IsVisible = true;
        SetMainPanelButtonState(mainButton, true);
        StatusMessageText.Text = openingStatus;
    }

    /// <summary>
    /// Resets the camera workspace, hides all ten tool panels, returns AIP, MULTI and AUTO to their
    /// home levels, and un-highlights all ten main buttons. It does not change the measurement
    /// tool, the annotation input mode or the IMAGE category, so each caller handles those itself.
    /// </summary>
    private void CloseAllWorkspacePanels()
    {
        ResetCameraWorkspaceToHome();
        CameraToolsPanel.IsVisible = false;
        AipToolsPanel.IsVisible = false;
        ImageToolsPanel.IsVisible = false;
        MultiToolsPanel.IsVisible = false;
        AutoToolsPanel.IsVisible = false;
        MeasurementToolsPanel.IsVisible = false;
        CaptureToolsPanel.IsVisible = false;
        ControlToolsPanel.IsVisible = false;
        VixToolsPanel.IsVisible = false;
        HelpToolsPanel.IsVisible = false;
        // Resetting AUTO to home also suspends the AUTO geometry presentation, so any panel switch
        // hides that overlay.
        ResetAipWorkspaceToHome();
        ResetMultiWorkspaceToHome();
        ResetAutoWorkspaceToHome();
        SetMainPanelButtonState(CameraMainButton, false);
        SetMainPanelButtonState(AipMainButton, false);
        SetMainPanelButtonState(ImageMainButton, false);
        SetMainPanelButtonState(MultiMainButton, false);
        SetMainPanelButtonState(AutoMainButton, false);
        SetMainPanelButtonState(MeasureMainButton, false);
        SetMainPanelButtonState(CaptureMainButton, false);
        SetMainPanelButtonState(ControlMainButton, false);
        SetMainPanelButtonState(VixMainButton, false);
        SetMainPanelButtonState(HelpMainButton, false);
    }

    private void OnWorkspaceBackClick(object? sender, RoutedEventArgs e)
    {
        // The generic back action also ends any annotation input before closing, unlike the plain
        // main-button toggles.
        SetAnnotationInputMode(AnnotationInputMode.None);
        CloseAllWorkspacePanels();
        SetMeasurementTool(MeasurementTool.None);
        StatusMessageText.Text = "Controls closed.";
    }

    /// <summary>
    /// LEAVE keeps the current image processing. Compare OnImageCloseClick, which clears it.
    /// </summary>
    private void OnImageLeaveClick(object? sender, RoutedEventArgs e)
    {
        CloseAllWorkspacePanels();
        StatusMessageText.Text = "IMAGE closed; the current image effect remains active.";
    }

    private void OnImageCloseClick(object? sender, RoutedEventArgs e)
    {
        // Feature state is cleared before the mode returns to Color, and the panels are closed
        // only after both are done.
        ResetImageFeatureState();
        SetImageProcessingMode(ImageProcessingMode.Color);
        CloseAllWorkspacePanels();
        StatusMessageText.Text = "IMAGE processing cleared and controls closed.";
    }

    /// <summary>
    /// Annotation input and the measurement tool are stopped, but completed measurements and
    /// calibration stay in place.
    /// </summary>
    private void OnMeasureLeaveClick(object? sender, RoutedEventArgs e)
    {
        SetAnnotationInputMode(AnnotationInputMode.None);
        SetMeasurementTool(MeasurementTool.None);
        CloseAllWorkspacePanels();
        StatusMessageText.Text = "MEAS closed; completed measurements are preserved.";
    }

    private void OnMeasureCloseClick(object? sender, RoutedEventArgs e)
    {
        // Any pending auto-calibration review is cancelled first, resuming LIVE, and only then are
        // the measurements cleared. Calibration itself is left in place.
        CancelAutoCalibrationReview(resumeLive: true);
        ClearMeasurements(false);
        SetAnnotationInputMode(AnnotationInputMode.None);
        SetMeasurementTool(MeasurementTool.None);
        CloseAllWorkspacePanels();
        StatusMessageText.Text = "Measurements cleared and MEAS controls closed; calibration preserved.";
    }

    private void OnAutoLeaveClick(object? sender, RoutedEventArgs e)
    {
        // Only the presentation is suspended, so the frozen source and the recognition result
        // remain for a later ACCEPT.
        SuspendAutoGeometryPresentation();
        CloseAllWorkspacePanels();
        StatusMessageText.Text = "AUTO controls closed; the frozen source and recognition result are preserved.";
    }

    private void OnAutoCloseClick(object? sender, RoutedEventArgs e)
    {
        // Discards the AUTO session completely and asks for LIVE to resume, which is what
        // separates CLOSE from LEAVE here.
        ClearAutoGeometrySession(restoreLive: true);
        CloseAllWorkspacePanels();
        StatusMessageText.Text = "AUTO recognition cleared and controls closed; LIVE resumed when applicable.";
    }

    private void OnCaptureLeaveClick(object? sender, RoutedEventArgs e)
    {
        CloseAllWorkspacePanels();
        StatusMessageText.Text = "FILE controls closed.";
    }

    private void OnCaptureCloseClick(object? sender, RoutedEventArgs e)
    {
        // Performs the same panel reset as LEAVE for FILE; only the status text differs.
        CloseAllWorkspacePanels();
        StatusMessageText.Text = "FILE closed; live camera remains active.";
    }

    private void OnVixLeaveClick(object? sender, RoutedEventArgs e)
    {
        CloseAllWorkspacePanels();
        StatusMessageText.Text = "VIX controls closed.";
    }

    private void OnHelpLeaveClick(object? sender, RoutedEventArgs e)
    {
        CloseAllWorkspacePanels();
        StatusMessageText.Text = "HELP closed.";
    }

    private void OnAutoFeatureClick(object? sender, RoutedEventArgs e)
    {
        // Only Button senders are handled, because the button itself is needed for highlighting
        // and for opening the feature.
        if (sender is not Button featureButton)
        {
            return;
        }

        // The feature name comes from the button's content as text. Null content falls back to
        // "AUTO".
        string featureName = featureButton.Content?.ToString() ?? "AUTO";
        // Switches from the AUTO home list to the single-feature panel before the feature opens.
        AutoHomePanel.IsVisible = false;
        AutoFeaturePanel.IsVisible = true;
        AutoFeatureTitleText.Text = "AUTO " + featureName;
        SetAutoFeatureButtonState(featureButton);
        OpenAutoGeometryFeature(featureButton, featureName);
    }

    private void OnAutoFeatureBackClick(object? sender, RoutedEventArgs e)
    {
        // The result is suspended rather than cleared, so reopening the same function can still
        // ACCEPT it.
        SuspendAutoGeometryPresentation();
        ResetAutoWorkspaceToHome();
        StatusMessageText.Text = "AUTO: result retained; reopen the same function to ACCEPT, or choose another function.";
    }

    /// <summary>
    /// CloseAllWorkspacePanels also calls this, so every workspace switch returns AUTO to its home
    /// list with no feature button highlighted.
    /// </summary>
    private void ResetAutoWorkspaceToHome()
    {
        AutoHomePanel.IsVisible = true;
        AutoFeaturePanel.IsVisible = false;
        SuspendAutoGeometryPresentation();
        SetAutoFeatureButtonState(null);
    }

    /// <summary>
    /// Highlights the selected button among the six AUTO feature buttons. Passing null clears all
    /// six.
    /// </summary>
    private void SetAutoFeatureButtonState(Button? selectedButton)
    {
        foreach (Button button in new[]
        {
            AutoLineButton,
            AutoTwoEdgeButton,
            AutoCircleButton,
            AutoTwoCircleButton,
            AutoRectangleButton,
            AutoShapeButton
        })
        {
            SetToolButtonState(button, button == selectedButton);
        }
    }

    /// <summary>
    /// Matches labels to buttons by index. Every button is disabled. Buttons past the end of the
    /// label list are hidden and their content removed, and extra labels are ignored. For example,
    /// six buttons with four labels gives buttons 0 to 3 visible with icon content and buttons 4
    /// and 5 hidden.
    /// </summary>
    private void ConfigureReservedButtons(
        IReadOnlyList<Button> buttons,
        IReadOnlyList<string> labels)
    {
        for (int index = 0; index < buttons.Count; index++)
        {
            bool visible = index < labels.Count;
            buttons[index].IsVisible = visible;
            buttons[index].IsEnabled = false;
            if (visible)
            {
                SetActionButtonContent(buttons[index], labels[index]);
            }
            else
            {
                buttons[index].Content = null;
            }
        }
    }

    /// <summary>
    /// Replaces the button's content with a two-row grid: a 28-pixel row holding a 26×26 icon
    /// chosen from the label, and an auto-sized row with the centred label, trimmed with an
    /// ellipsis when it is too wide.
    /// </summary>
    private void SetActionButtonContent(Button button, string label)
    {
        string iconFileName = GetActionIconFileName(label);
        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("28,Auto")
        };
        content.Children.Add(new Image
        {
            Source = GetActionIcon(iconFileName),
            Width = 26,
            Height = 26,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
        });
        var text = new TextBlock
        {
            Text = label,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Places the text in the second row, under the icon, instead of overlapping it in row 0.
        Grid.SetRow(text, 1);
        content.Children.Add(text);
        button.Content = content;
    }

    /// <summary>
    /// Walks the window's current visual tree and converts only buttons with the "action" class
    /// whose content is a non-blank string. Converted buttons then hold a Grid, so a second pass
    /// skips them.
    /// </summary>
    private void AddIconsToTextOnlyActionButtons()
    {
        foreach (Button button in this.GetVisualDescendants().OfType<Button>())
        {
            if (button.Classes.Contains("action") && button.Content is string label &&
                !string.IsNullOrWhiteSpace(label))
            {
                SetActionButtonContent(button, label);
            }
        }
    }

    /// <summary>
    /// Icons are cached by file name, so buttons that share an icon reuse one decoded Bitmap. The
    /// icon is loaded from the PelveNex Assets/Icons resources, with the file name URI-escaped.
    /// </summary>
    private Bitmap GetActionIcon(string iconFileName)
    {
        if (_actionIconCache.TryGetValue(iconFileName, out Bitmap? icon))
        {
            return icon;
        }
        using Stream stream = AssetLoader.Open(new Uri(
            $"avares://PelveNex/Assets/Icons/{Uri.EscapeDataString(iconFileName)}"));
        // The bitmap is decoded from the stream before the using declaration disposes the stream
        // at the end of the method. It is cached only after a successful load.
        Bitmap loaded = new(stream);
        _actionIconCache.Add(iconFileName, loaded);
        return loaded;
    }

    /// <summary>
    /// Maps a label to an icon file by testing the trimmed, upper-cased label against keywords in a
    /// fixed order, and the first match wins. For example, " Auto Align " becomes "AUTO ALIGN",
    /// which passes every earlier test and returns autodefine.png before the general AUTO prefix is
    /// reached. "CLOSE AUTO" returns close.png. A label that matches nothing gets Information.png.
    /// </summary>
    private static string GetActionIconFileName(string label)
    {
        string text = label.Trim().ToUpperInvariant();
        // LEAVE and BACK are matched anywhere in the label, not only at its start, and they are
        // checked first.
        if (text.Contains("LEAVE", StringComparison.Ordinal) ||
            text.Contains("BACK", StringComparison.Ordinal) || text == "←")
        {
            return "return.png";
        }
        if (text.StartsWith("CLOSE", StringComparison.Ordinal) ||
            text.StartsWith("EXIT", StringComparison.Ordinal))
        {
            return "close.png";
        }
        if (text.StartsWith("PREVIOUS", StringComparison.Ordinal))
        {
            return "Previous.png";
        }
        if (text.StartsWith("NEXT", StringComparison.Ordinal))
        {
            return "Next.png";
        }
        if (text.StartsWith("HIST", StringComparison.Ordinal))
        {
            return "List.png";
        }
        if (text.StartsWith("FOCUS", StringComparison.Ordinal))
        {
            return "Focus0.png";
        }
        // Labels that contain a multiplication sign, such as grid sizes, share the mesh icon with
        // FIELD.
        if (text.StartsWith("FIELD", StringComparison.Ordinal) || text.Contains("×", StringComparison.Ordinal))
        {
            return "Mesh_Square.png";
        }
        if (text == "FULL")
        {
            return "image_editing_off.png";
        }
        if (text.StartsWith("COLOR", StringComparison.Ordinal) ||
            text.StartsWith("JET", StringComparison.Ordinal) ||
            text.StartsWith("HOT", StringComparison.Ordinal) ||
            text.StartsWith("TURBO", StringComparison.Ordinal))
        {
            return "color.png";
        }
        // Only the exact labels 200, 400 and 800 match here. A label like "2000" falls through to
        // later tests.
        if (text.StartsWith("ROI", StringComparison.Ordinal) ||
            text == "200" || text == "400" || text == "800")
        {
            return "image_editing_off.png";
        }
        if (text.StartsWith("CYCLE", StringComparison.Ordinal) ||
            text.StartsWith("OVERLAY", StringComparison.Ordinal))
        {
            return "crossline.png";
        }
        if (text.StartsWith("DRAW BOX", StringComparison.Ordinal))
        {
            return "rectangle.png";
        }
        if (text.StartsWith("READ", StringComparison.Ordinal) ||
            text.StartsWith("STATUS", StringComparison.Ordinal) ||
            text.StartsWith("DIAG", StringComparison.Ordinal))
        {
            return "Information.png";
        }
        if (text.StartsWith("APPLY", StringComparison.Ordinal) ||
            text.StartsWith("ACCEPT", StringComparison.Ordinal))
        {
            return "ok.png";
        }
        if (text.StartsWith("REFRESH", StringComparison.Ordinal))
        {
            return "sourceoption.png";
        }
        if (text.StartsWith("LOCK", StringComparison.Ordinal))
        {
            return "lock.png";
        }
        if (text.StartsWith("PAUSE", StringComparison.Ordinal))
        {
            return "capturestop.png";
        }
        if (text.StartsWith("CONNECT", StringComparison.Ordinal))
        {
            return "Connect.png";
        }
        if (text.StartsWith("OFF", StringComparison.Ordinal))
        {
            return "cancel.png";
        }
        if (text.StartsWith("STAB", StringComparison.Ordinal))
        {
            return "Advanced_menu.png";
        }
        if (text.StartsWith("DENOISE", StringComparison.Ordinal))
        {
            return "image_editing_off.png";
        }
        if (text.StartsWith("HDR", StringComparison.Ordinal))
        {
            return "AUTO.png";
        }
        if (text.StartsWith("GAIN", StringComparison.Ordinal) ||
            text.StartsWith("RANGE", StringComparison.Ordinal) ||
            text.StartsWith("RESP", StringComparison.Ordinal) ||
            text.StartsWith("HISTORY", StringComparison.Ordinal))
        {
            return "setting35.png";
        }
        if (text.StartsWith("GUARD", StringComparison.Ordinal))
        {
            return "lock.png";
        }
        if (text.StartsWith("SET DARK", StringComparison.Ordinal))
        {
            return "Moon.png";
        }
        if (text.StartsWith("SET NORMAL", StringComparison.Ordinal) ||
            text.StartsWith("SET BRIGHT", StringComparison.Ordinal))
        {
            return "color.png";
        }
        if (text.StartsWith("CAPTURE", StringComparison.Ordinal))
        {
            return "capture.png";
        }
        if (text.StartsWith("LOAD", StringComparison.Ordinal))
        {
            return "Open_folder.png";
        }
        // Must stay ahead of the general AUTO prefix test, or AUTO ALIGN would get the AUTO icon.
        if (text.StartsWith("AUTO ALIGN", StringComparison.Ordinal))
        {
            return "autodefine.png";
        }
        if (text.StartsWith("RESET", StringComparison.Ordinal) ||
            text.StartsWith("CLEAR", StringComparison.Ordinal))
        {
            return "clean.png";
        }
        if (text.StartsWith("MANUAL", StringComparison.Ordinal))
        {
            return "Mouse.png";
        }
        if (text.StartsWith("AUTO", StringComparison.Ordinal))
        {
            return "AUTO.png";
        }
        if (text.StartsWith("START", StringComparison.Ordinal) ||
            text.StartsWith("RUN", StringComparison.Ordinal))
        {
            return "Start.png";
        }
        if (text.StartsWith("STOP", StringComparison.Ordinal))
        {
            return "STOP.png";
        }
        if (text.StartsWith("ADD", StringComparison.Ordinal) ||
            text.StartsWith("OP+", StringComparison.Ordinal) ||
            text.StartsWith("FR+", StringComparison.Ordinal))
        {
            return "plus.png";
        }
        if (text.StartsWith("OP-", StringComparison.Ordinal) ||
            text.StartsWith("FR-", StringComparison.Ordinal))
        {
            return "minus.png";
        }
        // Only the exact prefixes SET A and SET B reach this test. SET DARK, SET NORMAL and SET
        // BRIGHT are taken by the earlier tests.
        if (text.StartsWith("SET A", StringComparison.Ordinal) ||
            text.StartsWith("SET B", StringComparison.Ordinal))
        {
            return "Take_node.png";
        }
        if (text.StartsWith("GO", StringComparison.Ordinal) ||
            text.StartsWith("FUSE", StringComparison.Ordinal))
        {
            return "EDOF.png";
        }
        if (text.StartsWith("A:", StringComparison.Ordinal))
        {
            return "freeze_before.png";
        }
        if (text.StartsWith("B:", StringComparison.Ordinal))
        {
            return "freeze_after.png";
        }
        if (text.StartsWith("SPLIT", StringComparison.Ordinal) ||
            text.StartsWith("LIVE", StringComparison.Ordinal))
        {
            return "compareLR.png";
        }
        if (text.StartsWith("MIX", StringComparison.Ordinal))
        {
            return "compare.png";
        }
        if (text.StartsWith("BLINK", StringComparison.Ordinal))
        {
            return "Loop.png";
        }
        if (text == "←" || text == "↑")
        {
            return "Previous.png";
        }
        if (text == "→" || text == "↓")
        {
            return "Next.png";
        }
        if (text.StartsWith("SOFT", StringComparison.Ordinal) ||
            text.StartsWith("STD", StringComparison.Ordinal) ||
            text.StartsWith("STRONG", StringComparison.Ordinal) ||
            text.StartsWith("LIGHT", StringComparison.Ordinal))
        {
            return "setting35.png";
        }
        return "Information.png";
    }

    /// <summary>
    /// First cancels AF ROI setup, auto-calibration review and the AUTO session, with the latter
    /// two asked to resume LIVE. Then it clears image features, returns to Color and fits the zoom.
    /// Measurements, calibration and open panels are left unchanged.
    /// </summary>
    private void OnResetImageClick(object? sender, RoutedEventArgs e)
    {
        CancelFullRangeAfRoiSetupForReset();
        CancelAutoCalibrationReview(resumeLive: true);
        ClearAutoGeometrySession(restoreLive: true);
        ResetImageFeatureState();
        SetImageProcessingMode(ImageProcessingMode.Color);
        FitImageToViewport();
        StatusMessageText.Text = "Image processing reset to COLOR and Digital Zoom reset to FIT.";
    }

    /// <summary>
    /// Does the IMAGE reset, then also resets calibration and clears measurements. It closes every
    /// panel and fits the zoom. The measurement status and the inspection window are refreshed
    /// last, so they reflect the cleared state.
    /// </summary>
    private void OnResetAllClick(object? sender, RoutedEventArgs e)
    {
        CancelFullRangeAfRoiSetupForReset();
        CancelAutoCalibrationReview(resumeLive: true);
        ClearAutoGeometrySession(restoreLive: true);

        ResetImageFeatureState();
        SetImageProcessingMode(ImageProcessingMode.Color);

        ResetCalibrationForSourceChange(true);
        ClearMeasurements(false);
        SetMeasurementTool(MeasurementTool.None);
        CloseAllWorkspacePanels();
        FitImageToViewport();
        UpdateMeasurementStatus();
        SynchronizeInspectionWindow();
        StatusMessageText.Text = "IMAGE, QR/TEXT boxes, Digital Zoom, MEAS and Calibration reset.";
    }

    private void OnZoomInClick(object? sender, RoutedEventArgs e)
    {
        // Multiplies the current zoom by DigitalZoomStep, keeping the viewport centre fixed.
        ChangeDigitalZoom(_digitalZoom * DigitalZoomStep, GetImageViewportCenter());
    }

    private void OnZoomOutClick(object? sender, RoutedEventArgs e)
    {
        // Dividing by the same step undoes one zoom-in, again about the viewport centre.
        ChangeDigitalZoom(_digitalZoom / DigitalZoomStep, GetImageViewportCenter());
    }

    private void OnFitImageClick(object? sender, RoutedEventArgs e)
    {
        FitImageToViewport();
        // The status is reported only when there is an image to zoom.
        if (HasZoomableImage)
        {
            StatusMessageText.Text = "Digital Zoom: FIT 1.00×.";
        }
    }

    private void OnActualPixelsClick(object? sender, RoutedEventArgs e)
    {
        if (!HasZoomableImage)
        {
            return;
        }

        // The fit scale is the number of display pixels per image pixel at FIT. Zoom is relative
        // to FIT, so a zoom of 1/fitScale shows one image pixel per display pixel.
        double fitScale = GetImageFitScale();
        // Stops on NaN, infinity, zero or a negative scale, before the division.
        if (!double.IsFinite(fitScale) || fitScale <= 0.0)
        {
            return;
        }

        // Example: a 4000-pixel-wide image fitted into 1000 pixels has fitScale 0.25, giving zoom
        // 4.0. A small image enlarged at FIT (fitScale 2.0) gives 0.5, which the clamp raises to
        // MinimumDigitalZoom.
        double zoomForOnePhysicalPixel = Math.Clamp(1.0 / fitScale, MinimumDigitalZoom, MaximumDigitalZoom);
        ChangeDigitalZoom(zoomForOnePhysicalPixel, GetImageViewportCenter());
        // Checks the resulting _imageScale with a 0.001 tolerance to tell the user whether 1:1 was
        // reached or was blocked by the lower zoom limit.
        StatusMessageText.Text = Math.Abs(_imageScale - 1.0) <= 0.001
            ? "Digital Zoom: 1:1 actual pixels."
            : "Digital Zoom: FIT is already larger than 1:1; the image cannot shrink below FIT.";
    }

    private void OnInspectionClick(object? sender, RoutedEventArgs e)
    {
        // Only one inspection window exists at a time. A second click brings the open one forward.
        if (_inspectionWindow is not null)
        {
            _inspectionWindow.Activate();
            return;
        }

        var inspectionWindow = new InspectionWindow();
        // Subscribes to Closed so the field is reset when the user closes the window.
        inspectionWindow.Closed += OnInspectionWindowClosed;
        _inspectionWindow = inspectionWindow;
        // The field is set before synchronising, because SynchronizeInspectionWindow does nothing
        // while _inspectionWindow is null. The window therefore shows current data before it
        // appears as a child of the main window.
        SynchronizeInspectionWindow();
        inspectionWindow.Show(this);
        StatusMessageText.Text = "Inspection opened: measurement results and important microscope parameters.";
    }

    private void OnInspectionWindowClosed(object? sender, EventArgs e)
    {
        // Removes the handler so the closed window keeps no link back to this one. The field is
        // then cleared, so the next click creates a fresh window.
        if (sender is InspectionWindow inspectionWindow)
        {
            inspectionWindow.Closed -= OnInspectionWindowClosed;
        }

        _inspectionWindow = null;
        StatusMessageText.Text = "Inspection closed; camera and measurement work continue normally.";
    }

    /// <summary>
    /// Does nothing when no inspection window is open. Otherwise it pushes a freshly built
    /// snapshot, with the optional state override passed into BuildInspectionSnapshot.
    /// </summary>
    private void SynchronizeInspectionWindow(string? stateOverride = null)
    {
        // Copies the field to a local first, so the null check and the SetSnapshot call use the
        // same instance.
        InspectionWindow? inspectionWindow = _inspectionWindow;
        if (inspectionWindow is null)
        {
            return;
        }

        inspectionWindow.SetSnapshot(BuildInspectionSnapshot(stateOverride));
    }
}
