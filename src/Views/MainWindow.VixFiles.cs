/*
 * Converts measurements between the in-app `MeasurementItem` form and the saved
 * `VixMeasurement`/`VixPoint` form, and restores workspace and microscope hardware state when a
 * saved case is loaded. Saved tool names are normalized before matching, points with non-finite
 * coordinates are dropped, and restored geometry must pass validation before an item is built. The
 * current workspace is identified by which tool panel is visible, and on load a saved workspace
 * code reopens the matching panel. Hardware restore runs only when the saved model and mode match
 * the current setup and the controller is ready; it applies focus, then LED level, then LED mode,
 * and finally rereads full status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PelveNex.Models;

namespace PelveNex.Views;

public partial class MainWindow
{
    /// <summary>
    /// Existing pending points for the tool take precedence: legacy points are copied only when the
    /// tool's pending list is still empty and points is not null, with non-finite points skipped.
    /// </summary>
    private void AddLegacyDraftPoints(MeasurementTool tool, IReadOnlyList<VixPoint>? points)
    {
        var target = _pendingMeasurementPoints[tool];
        if (target.Count > 0 || points is null) return;
        target.AddRange(points.Where(IsFiniteVixPoint).Select(FromVixPoint));
    }

    /// <summary>
    /// Drops null entries and keeps the order of the rest, so (a, null, c) yields [a, c].
    /// </summary>
    private static IReadOnlyList<VixPoint> CompactVixPoints(params VixPoint?[] points)
        => points.Where(point => point is not null).Select(point => point!).ToArray();

    /// <summary>
    /// Writes the full Points list and also mirrors the first three points into Start, End and
    /// Third. With no points, Start gets a default VixPoint; with two points, End is points[1] and
    /// Third stays null.
    /// </summary>
    private static VixMeasurement ToVixMeasurement(MeasurementItem item)
    {
        var points = item.Points.Select(ToVixPoint).ToArray();
        return new VixMeasurement
        {
            Kind = item.Tool.ToString(),
            Start = points.FirstOrDefault() ?? new VixPoint(),
            End = points.Length > 1 ? points[1] : null,
            Third = points.Length > 2 ? points[2] : null,
            Points = points,
            ResultText = item.ResultText
        };
    }

    /// <summary>
    /// Returns false for an unknown kind, for ManualCalibration (which is not turned into an item),
    /// or when the recovered geometry fails IsEditableGeometryValid. In those cases item stays
    /// null.
    /// </summary>
    private bool TryFromVixMeasurement(VixMeasurement saved, out MeasurementItem? item)
    {
        item = null;
        var tool = ParseVixMeasurementTool(saved.Kind);
        if (tool is MeasurementTool.None or MeasurementTool.ManualCalibration)
            return false;

        // A non-empty Points list wins; otherwise Start, End and Third are used. The
        // null-forgiving operators only silence warnings, because the Where clause removes null
        // and non-finite entries before conversion.
        ImageCoordinate[] points = saved.Points is { Count: > 0 }
            ? saved.Points.Where(IsFiniteVixPoint).Select(FromVixPoint).ToArray()
            : new List<VixPoint>
            {
                saved.Start,
                saved.End!,
                saved.Third!
            }.Where(point => point is not null && IsFiniteVixPoint(point!)).Select(point => FromVixPoint(point!)).ToArray();
        if (!IsEditableGeometryValid(tool, points)) return false;
        item = CreateMeasurementItem(tool, points);
        return true;
    }

    /// <summary>
    /// Spaces, hyphens and underscores are removed and the rest is uppercased before matching. For
    /// example "3-p circ" becomes "3PCIRC" and maps to ThreePointCircle. Null, blank or
    /// unrecognized text maps to None.
    /// </summary>
    private static MeasurementTool ParseVixMeasurementTool(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .ToUpperInvariant();
        return normalized switch
        {
            "MANCAL" or "MANUALCALIBRATION" => MeasurementTool.ManualCalibration,
            "POINT" => MeasurementTool.Point,
            "DIST" or "DISTANCE" => MeasurementTool.Distance,
            "ANGLE" => MeasurementTool.Angle,
            "CIRCLE" or "CIRC" => MeasurementTool.Circle,
            "SQUARE" or "RECT" or "RECTANGLE" => MeasurementTool.Square,
            "3PCIRC" or "3PCIRCLE" or "THREEPOINTCIRCLE" => MeasurementTool.ThreePointCircle,
            "ARC" => MeasurementTool.Arc,
            "POLY" or "POLYGON" => MeasurementTool.Polygon,
            "POLYLINE" => MeasurementTool.Polyline,
            "CURVE" => MeasurementTool.Curve,
            _ => MeasurementTool.None
        };
    }
    private static VixPoint ToVixPoint(ImageCoordinate point) => new() { X = point.X, Y = point.Y };
    private static ImageCoordinate FromVixPoint(VixPoint point) => new(point.X, point.Y);
    /// <summary>
    /// `double.IsFinite` rejects both NaN and infinities, so one bad coordinate discards the whole
    /// point.
    /// </summary>
    private static bool IsFiniteVixPoint(VixPoint point) => double.IsFinite(point.X) && double.IsFinite(point.Y);

    /// <summary>
    /// Throws `InvalidDataException` when the encoder writes nothing, so callers never receive an
    /// empty byte array.
    /// </summary>
    private static byte[] EncodePng(Bitmap bitmap)
    {
        using var stream = new MemoryStream();
        bitmap.Save(stream, PngBitmapEncoderOptions.Default);
        if (stream.Length == 0) throw new InvalidDataException("A VIX PNG image could not be encoded.");
        return stream.ToArray();
    }

    /// <summary>
    /// The first visible panel in this order wins, and "HOME" is returned when none is visible. The
    /// codes match the cases handled by OpenVixRestoredWorkspace.
    /// </summary>
    private string DetermineVixSourceWorkspace()
    {
        if (ImageToolsPanel.IsVisible) return "IMAGE";
        if (AipToolsPanel.IsVisible) return "AIP";
        if (MultiToolsPanel.IsVisible) return "MULTI";
        if (AutoToolsPanel.IsVisible) return "AUTO";
        if (MeasurementToolsPanel.IsVisible) return "MEAS";
        if (CaptureToolsPanel.IsVisible) return "CAPTURE";
        if (CameraToolsPanel.IsVisible) return "CAM";
        if (ControlToolsPanel.IsVisible) return "CTRL";
        return "HOME";
    }

    /// <summary>
    /// From schema version 2 onward, WorkspaceState.ActiveWorkspace is preferred when it is
    /// non-blank; otherwise the older Workspace field is used. For example, a schema-1 state with
    /// Workspace " meas " gives "MEAS", and a blank result gives "HOME".
    /// </summary>
    private static string GetSavedVixWorkspace(VixCaseState state)
    {
        var activeWorkspace = state.SchemaVersion >= 2 ? state.WorkspaceState?.ActiveWorkspace : null;
        var workspace = !string.IsNullOrWhiteSpace(activeWorkspace) ? activeWorkspace : state.Workspace;
        return string.IsNullOrWhiteSpace(workspace) ? "HOME" : workspace.Trim().ToUpperInvariant();
    }

    private void OpenVixRestoredWorkspace(string workspace)
    {
        // Closing every panel first leaves at most one panel open after the switch. An unmatched
        // code, "HOME" included, leaves every panel closed.
        CloseAllWorkspacePanels();
        switch (workspace.Trim().ToUpperInvariant())
        {
            case "CAM":
            // "IQ" is accepted as another code for the camera panel.
            case "IQ":
                CameraToolsPanel.IsVisible = true;
                SetMainPanelButtonState(CameraMainButton, true);
                break;
            case "AIP":
                AipToolsPanel.IsVisible = true;
                SetMainPanelButtonState(AipMainButton, true);
                break;
            case "IMAGE":
                ImageToolsPanel.IsVisible = true;
                SetMainPanelButtonState(ImageMainButton, true);
                // The image panel also reshows the category held in _imageMenuCategory, so its
                // submenu state is restored along with it.
                ShowRestoredImageCategory(_imageMenuCategory);
                break;
            case "MULTI":
                MultiToolsPanel.IsVisible = true;
                SetMainPanelButtonState(MultiMainButton, true);
                break;
            case "AUTO":
                AutoToolsPanel.IsVisible = true;
                SetMainPanelButtonState(AutoMainButton, true);
                break;
            case "MEAS":
                MeasurementToolsPanel.IsVisible = true;
                SetMainPanelButtonState(MeasureMainButton, true);
                break;
            case "CAPTURE":
                CaptureToolsPanel.IsVisible = true;
                SetMainPanelButtonState(CaptureMainButton, true);
                break;
            case "CTRL":
                ControlToolsPanel.IsVisible = true;
                SetMainPanelButtonState(ControlMainButton, true);
                break;
        }
    }

    /// <summary>
    /// The model matches when the saved model is non-blank and equals, ignoring case, either the
    /// controller model or the camera name. Otherwise the serial numbers are compared, but only
    /// when both are non-blank. The mode matches by display name, or failing that by pixel size
    /// when the saved width and height are positive. Both checks must pass.
    /// </summary>
    private bool IsVixMicroscopeAndModeCompatible(VixHardwareState saved)
    {
        var currentCamera = _selectedCameraSource?.Backend switch
        {
            CameraBackend.UsbUvc => _selectedCameraSource.UvcDevice?.DisplayName,
            CameraBackend.RaspberryPi => _selectedCameraSource.RpiDevice?.Model,
            _ => null
        };
        var currentSerial = _lastControllerStatus?.SerialNumber ?? _serial.ControllerSerialNumber;
        var currentModel = _lastControllerStatus?.Model;
        var modelMatches = (!string.IsNullOrWhiteSpace(saved.MicroscopeModel))
            && (string.Equals(saved.MicroscopeModel, currentModel, StringComparison.OrdinalIgnoreCase)
                || string.Equals(saved.MicroscopeModel, currentCamera, StringComparison.OrdinalIgnoreCase));
        if (!modelMatches && !string.IsNullOrWhiteSpace(saved.MicroscopeSerial) && !string.IsNullOrWhiteSpace(currentSerial))
            modelMatches = string.Equals(saved.MicroscopeSerial, currentSerial, StringComparison.OrdinalIgnoreCase);

        var currentMode = _selectedResolutionOption?.DisplayName ?? CameraModeText.Text;
        var modeMatches = !string.IsNullOrWhiteSpace(saved.CameraMode)
            && !string.IsNullOrWhiteSpace(currentMode)
            && string.Equals(saved.CameraMode, currentMode, StringComparison.OrdinalIgnoreCase);
        if (!modeMatches && saved.PixelWidth > 0 && saved.PixelHeight > 0)
            modeMatches = saved.PixelWidth == _imageSourceWidth && saved.PixelHeight == _imageSourceHeight;
        return modelMatches && modeMatches;
    }

    /// <summary>
    /// Each hardware step has its own catch, so one failure does not stop the later steps. The
    /// result is a status text rather than an exception. Control buttons stay disabled for the
    /// whole sequence, and the finally block re-enables them according to IsConnected.
    /// </summary>
    private async Task<string> RestoreVixHardwareProfileAsync(VixHardwareState saved, bool compatible)
    {
        if (!compatible) return "microscope restore skipped: model/mode mismatch";
        // Also requires a controller status already received, because the LED mode step reads
        // _lastControllerStatus.Model.
        if (!_serial.IsControlReady || _lastControllerStatus is null) return "microscope restore skipped: CP2102 is not connected";

        var restored = new List<string>();
        var failed = new List<string>();
        SetControlButtonsEnabled(false);
        try
        {
            if (saved.FocusPosition is int focus)
            {
                try
                {
                    StatusMessageText.Text = $"VIX: restoring Focus Position to {focus}...";
                    await _serial.AssignFocusPositionAsync(focus, _windowLifetimeCancellation.Token);
                    // Waiting until the motion settles means the LED steps and the status read
                    // happen after focusing ends. A timeout or cancellation goes to the catch,
                    // which records the focus step as failed and invalidates calibration.
                    await WaitForAssignedFocusAsync(focus, _windowLifetimeCancellation.Token);
                    restored.Add("Focus");
                }
                catch
                {
                    failed.Add("Focus");
                    InvalidateCalibration("VIX focus restore failed");
                }
            }
            if (saved.LedLevel is int ledLevel)
            {
                try
                {
                    // Out-of-range saved levels are clamped rather than rejected, so 300 is sent
                    // as 255 and -5 as 0.
                    await _serial.SetLedLevelAsync(Math.Clamp(ledLevel, 0, 255), _windowLifetimeCancellation.Token);
                    restored.Add("LED level");
                }
                catch
                {
                    failed.Add("LED level");
                }
            }
            // The LED mode is applied only when it parses and the controller reports exactly this
            // model string.
            if (TryParseSavedLedMode(saved.LedMode, out var ledMode) && _lastControllerStatus.Model == "UM22")
            {
                try
                {
                    await _serial.SetLedModeAsync(ledMode, _windowLifetimeCancellation.Token);
                    _activeLedMode = ledMode;
                    // The next mode wraps within 0 to 6, so an active mode of 6 gives a next mode
                    // of 0.
                    _nextLedMode = (_activeLedMode + 1) % 7;
                    UpdateLedModeButtonVisual();
                    restored.Add("LED mode");
                }
                catch
                {
                    failed.Add("LED mode");
                }
            }
            try
            {
                // Status read failures are ignored, so the returned summary reflects only the
                // focus and LED steps.
                ApplyStatus(await _serial.ReadFullStatusAsync(_windowLifetimeCancellation.Token));
            }
            catch
            {
            }
        }
        finally
        {
            SetControlButtonsEnabled(_serial.IsConnected);
        }

        // For example, a restored focus and a failed LED level give "restored Focus; failed LED
        // level".
        var status = restored.Count == 0 ? "no saved compatible hardware value" : "restored " + string.Join(", ", restored);
        return failed.Count == 0 ? status : status + "; failed " + string.Join(", ", failed);
    }

    /// <summary>
    /// Polls every 150 ms for up to 20 seconds and updates the focus text, controller badge and
    /// inspection window on each pass. A poll counts as stopped when motorState is 0, the status
    /// bit with value 4 is clear, and focus is within 1 of target. Two stopped polls in a row are
    /// required, and any other poll resets the count. Throws `TimeoutException` when the deadline
    /// passes.
    /// </summary>
    private async Task WaitForAssignedFocusAsync(int target, System.Threading.CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(20);
        var stableStops = 0;
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (status, motorState, focus) = await _serial.ReadFocusActivityAsync(cancellationToken);
            FocusPositionText.Text = focus.ToString();
            if (_lastControllerStatus is not null)
            {
                _lastControllerStatus = _lastControllerStatus with { FocusPosition = focus, MotorState = motorState, Status = status };
                UpdateControllerBadge();
            }
            SynchronizeInspectionWindow(null);
            var motionComplete = motorState == 0 && (status & 4) == 0 && Math.Abs(focus - target) <= 1;
            stableStops = motionComplete ? stableStops + 1 : 0;
            if (stableStops >= 2) return;
            await Task.Delay(150, cancellationToken);
        }
        throw new TimeoutException($"Focus Position did not reach {target} within 20 seconds.");
    }

    /// <summary>
    /// "AUTO" maps to 6. An optional leading M is stripped, so "m3" gives 3. Values outside 0 to 6,
    /// or text that is not numeric, return false.
    /// </summary>
    private static bool TryParseSavedLedMode(string? value, out int mode)
    {
        var normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
        if (normalized == "AUTO")
        {
            mode = 6;
            return true;
        }
        if (normalized.StartsWith('M')) normalized = normalized[1..];
        return int.TryParse(normalized, out mode) && mode is >= 0 and <= 6;
    }

    private static string FormatSavedVixMicroscope(VixHardwareState saved)
    {
        // Blank parts are skipped, so a saved model and mode with no serial give "model / mode".
        // When no part is present, "Not available" is returned.
        var text = string.Join(" / ", new[] { saved.MicroscopeModel ?? string.Empty, saved.MicroscopeSerial ?? string.Empty, saved.CameraMode ?? string.Empty }
            .Where(value => !string.IsNullOrWhiteSpace(value)));
        return string.IsNullOrWhiteSpace(text) ? "Not available" : text;
    }

    private string FormatCurrentVixMicroscope()
    {
        var cameraModel = _selectedCameraSource?.Backend switch
        {
            CameraBackend.UsbUvc => _selectedCameraSource.UvcDevice?.DisplayName,
            CameraBackend.RaspberryPi => _selectedCameraSource.RpiDevice?.Model,
            _ => null
        };
        var serial = _lastControllerStatus?.SerialNumber ?? _serial.ControllerSerialNumber;
        var mode = _selectedResolutionOption?.DisplayName ?? CameraModeText.Text;
        // The controller model is preferred over the camera name here, whereas the compatibility
        // check accepts a match with either.
        var text = string.Join(" / ", new[] { _lastControllerStatus?.Model ?? cameraModel ?? string.Empty, serial ?? string.Empty, mode ?? string.Empty }
            .Where(value => !string.IsNullOrWhiteSpace(value)));
        return string.IsNullOrWhiteSpace(text) ? "Not available" : text;
    }

    private void SetVixBusy(bool busy)
    {
        _vixOperationInProgress = busy;
        UpdateVixControls();
    }

    private void UpdateVixControls()
    {
        // Returns early if either button reference is not set yet.
        if (VixSaveButton is null || VixLoadButton is null) return;
        // Saving needs a zoomable image and no VIX operation in progress; loading only needs no
        // operation in progress.
        VixSaveButton.IsEnabled = !_vixOperationInProgress && HasZoomableImage;
        VixLoadButton.IsEnabled = !_vixOperationInProgress;
    }

    /// <summary>
    /// OS, framework, machine name and time zone come from the running process, and Platform is
    /// fixed to "Linux".
    /// </summary>
    private static VixSystemInfo BuildLinuxVixSystemInfo() => new()
    {
        Application = LinuxVixSoftwareName,
        OperatingSystem = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
        Framework = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
        MachineName = Environment.MachineName,
        TimeZone = TimeZoneInfo.Local.Id,
        Platform = "Linux"
    };

    private static string LinuxVixSoftwareName => "SolveMex USB Microscope for Linux V0.65";

    /// <summary>
    /// A non-blank value is returned unchanged, not trimmed.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
