/*
 * Lets the user read, edit and apply a camera's hardware image-quality (IQ) controls, and saves a
 * pair of matching calibration-pattern files. Reading or applying picks the USB UVC or Raspberry
 * Pi backend from the selected source. The result goes into `_cameraIqProfile`, which the panel is
 * rebuilt from. Panel edits are folded back into that profile as they happen and only marked
 * pending through `_cameraIqDirty` until APPLY sends them. `_cameraIqBusy` blocks overlapping
 * reads, applies and edits. `_updatingCameraIqUi` keeps the change handlers from reacting while
 * the panel is being filled in from code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using UMViewer.Patterns;
using PelveNex.Models;

namespace PelveNex.Views;

public partial class MainWindow
{
    /// <summary>
    /// Loads the live profile from hardware, replacing any edits in the panel. It does nothing when
    /// no source is selected or another IQ operation is running.
    /// </summary>
    private async Task ReadSelectedCameraIqAsync()
    {
        // The busy check also stops a second READ click from starting while the first is still
        // awaiting the device.
        if (_selectedCameraSource is not { } source || _cameraIqBusy) return;

        SetCameraIqBusy(true);
        CameraIqSourceText.Text = source.DisplayName;
        CameraIqStatusText.Text = "Reading hardware IQ controls...";
        try
        {
            CameraIqProfile profile;
            if (source.Backend == PelveNex.Models.CameraBackend.UsbUvc && source.UvcDevice is not null)
            {
                profile = await _camera.ReadIqProfileAsync(source.UvcDevice, _windowLifetimeCancellation.Token);
            }
            else if (source.Backend == PelveNex.Models.CameraBackend.RaspberryPi && source.RpiDevice is not null)
            {
                profile = _rpiCamera.ReadIqProfile(source.RpiDevice);
            }
            else
            {
                throw new InvalidOperationException("The selected camera does not have a complete IQ backend.");
            }
            // A fresh read counts as the baseline, so the pending flag and the close reminder are
            // both reset here.
            _cameraIqProfile = profile;
            _cameraIqDirty = false;
            _cameraIqCloseReminderShown = false;
            PopulateCameraIqPanel(profile);
            int supported = profile.Controls.Count;
            // The denominator is the number of values in the control enum, not a number from the
            // device. With 9 supported controls and 13 enum values, the status reads "9/13
            // controls supported".
            int total = Enum.GetValues<CameraIqControlId>().Length;
            string profileKind = profile.Backend == CameraBackend.UsbUvc
                ? "UVC / V4L2"
                : source.RpiDevice?.IsImx415 == true
                    ? "Sony IMX415 / MIPI CSI / rpicam"
                    : "MIPI CSI / rpicam";
            CameraIqStatusText.Text = profile.Backend == CameraBackend.UsbUvc
                ? $"{profileKind}: {supported}/{total} controls supported · hardware values read."
                : $"{profileKind}: {supported}/{total} controls supported · active rpicam profile loaded.";
            StatusMessageText.Text = "CAM IQ ready: " + source.DisplayName;
        }
        catch (OperationCanceledException) when (_windowLifetimeCancellation.IsCancellationRequested)
        {
            // The application is already shutting down. Do not surface a
            // redundant camera-control failure while the window is draining.
            return;
        }
        catch (Exception ex)
        {
            // Any other failure, including a cancellation not caused by window shutdown, ends up
            // here. The previous `_cameraIqProfile` and panel are left as they were.
            CameraIqStatusText.Text = "IQ READ failed: " + ex.Message;
            StatusMessageText.Text = "CAM IQ error: " + ex.Message;
            _camera.RecordDiagnostic("IQ READ failed: " + ex.Message);
        }
        finally
        {
            // Runs on every path, including the shutdown return, so the panel never stays locked.
            SetCameraIqBusy(false);
        }
    }

    /// <summary>
    /// Sends the panel's pending values to the hardware. It runs only when a profile is loaded,
    /// nothing else is busy and there are unapplied edits.
    /// </summary>
    private async Task ApplyCameraIqAsync()
    {
        if (_selectedCameraSource is not { } source ||
            _cameraIqProfile is not { } original ||
            _cameraIqBusy || !_cameraIqDirty) return;

        // Numeric steppers already write their values straight into `_cameraIqProfile`, so
        // `original` carries them. This call adds the toggle and menu selections read from the
        // panel.
        CameraIqProfile requested = original.WithValues(ReadCameraIqPanelValues(original));
        SetCameraIqBusy(true);
        CameraIqStatusText.Text = source.Backend == PelveNex.Models.CameraBackend.RaspberryPi
            ? source.RpiDevice?.IsImx415 == true
                ? "Applying Sony IMX415 IQ and restarting its MIPI CSI pipeline..."
                : "Applying MIPI IQ and restarting the live camera pipeline..."
            : "Applying UVC hardware IQ controls...";
        try
        {
            if (source.Backend == PelveNex.Models.CameraBackend.UsbUvc && source.UvcDevice is not null)
            {
                _cameraIqProfile = await _camera.ApplyIqProfileAsync(source.UvcDevice, requested, _windowLifetimeCancellation.Token);
            }
            else if (source.Backend == PelveNex.Models.CameraBackend.RaspberryPi && source.RpiDevice is not null)
            {
                // The profile active before the change is read first, so it can be put back if the
                // pipeline will not start with the new values.
                CameraIqProfile previous = _rpiCamera.ReadIqProfile(source.RpiDevice);
                // Whether to restart is decided before applying. The preview is restarted only if
                // it was running and loaded media is not being shown.
                bool restartLivePreview = _rpiCamera.IsRunning && !_loadedMediaActive;
                _cameraIqProfile = _rpiCamera.ApplyIqProfile(source.RpiDevice, requested);
                if (restartLivePreview)
                {
                    bool previousOperationState = _cameraOperationInProgress;
                    // Marks a camera operation as running during the restart, then restores
                    // whatever value it had before. Nested or outer operations keep their own
                    // state this way.
                    _cameraOperationInProgress = true;
                    try
                    {
                        bool restarted = await StartCameraSourceAsync(
                            source,
                            _selectedResolutionOption,
                            _windowLifetimeCancellation.Token);
                        // If the new values fail, the old profile is re-applied and the preview
                        // restarted once more. The IOException is thrown either way, so the catch
                        // below reports the apply as failed. `_cameraIqDirty` stays true, and
                        // `_cameraIqProfile` holds the restored profile.
                        if (!restarted)
                        {
                            // Do not leave the user with an unrevertible
                            // pipeline failure. Restore the last verified
                            // profile; fail the apply only if that also fails.
                            _cameraIqProfile = _rpiCamera.ApplyIqProfile(source.RpiDevice, previous);
                            bool recovered = await StartCameraSourceAsync(
                                source,
                                _selectedResolutionOption,
                                _windowLifetimeCancellation.Token);
                            throw new IOException(recovered
                                ? "The new MIPI IQ values failed; the previous profile was restored."
                                : "The MIPI preview failed with both the new and previous IQ profiles.");
                        }
                    }
                    finally
                    {
                        _cameraOperationInProgress = previousOperationState;
                    }
                }
            }
            else
            {
                throw new InvalidOperationException("The selected camera does not have a complete IQ backend.");
            }
            // Reached only on success. The panel is rebuilt from the profile the backend returned
            // rather than the requested one.
            _cameraIqDirty = false;
            _cameraIqCloseReminderShown = false;
            PopulateCameraIqPanel(_cameraIqProfile);
            CameraIqStatusText.Text = source.Backend == PelveNex.Models.CameraBackend.RaspberryPi
                ? source.RpiDevice?.IsImx415 == true
                    ? "Sony IMX415 IQ applied; MIPI CSI preview restarted successfully."
                    : "MIPI IQ applied; live preview restarted successfully."
                : "UVC IQ applied and read back successfully.";
            StatusMessageText.Text = CameraIqStatusText.Text;
        }
        catch (OperationCanceledException) when (_windowLifetimeCancellation.IsCancellationRequested)
        {
            // The application is closing; avoid reporting shutdown as a
            // hardware-control failure.
            return;
        }
        catch (Exception ex)
        {
            CameraIqStatusText.Text = "IQ APPLY failed: " + ex.Message;
            StatusMessageText.Text = "CAM IQ error: " + ex.Message;
            _camera.RecordDiagnostic("IQ APPLY failed: " + ex.Message);
        }
        finally
        {
            // The busy flag is cleared before the general camera controls are refreshed.
            SetCameraIqBusy(false);
            SetCameraControls(false, IsAnyCameraRunning);
        }
    }

    /// <summary>
    /// Rebuilds every IQ widget from `profile`. `_updatingCameraIqUi` is raised so that setting
    /// checkboxes and combo selections in code is not taken as a user edit.
    /// </summary>
    private void PopulateCameraIqPanel(CameraIqProfile profile)
    {
        _updatingCameraIqUi = true;
        try
        {
            CameraIqSourceText.Text = profile.SourceName;
            ConfigureIqStepper(profile, CameraIqControlId.Brightness, CameraIqBrightnessDecreaseButton, CameraIqBrightnessIncreaseButton, CameraIqBrightnessValue);
            ConfigureIqStepper(profile, CameraIqControlId.Contrast, CameraIqContrastDecreaseButton, CameraIqContrastIncreaseButton, CameraIqContrastValue);
            ConfigureIqStepper(profile, CameraIqControlId.Sharpness, CameraIqSharpnessDecreaseButton, CameraIqSharpnessIncreaseButton, CameraIqSharpnessValue);
            ConfigureIqStepper(profile, CameraIqControlId.Saturation, CameraIqSaturationDecreaseButton, CameraIqSaturationIncreaseButton, CameraIqSaturationValue);
            ConfigureIqStepper(profile, CameraIqControlId.Hue, CameraIqHueDecreaseButton, CameraIqHueIncreaseButton, CameraIqHueValue);
            ConfigureIqStepper(profile, CameraIqControlId.Gamma, CameraIqGammaDecreaseButton, CameraIqGammaIncreaseButton, CameraIqGammaValue);
            ConfigureIqStepper(profile, CameraIqControlId.Exposure, CameraIqExposureDecreaseButton, CameraIqExposureIncreaseButton, CameraIqExposureValue);
            ConfigureIqStepper(profile, CameraIqControlId.Gain, CameraIqGainDecreaseButton, CameraIqGainIncreaseButton, CameraIqGainValue);
            ConfigureWhiteBalance(profile);
            ConfigureIqToggle(profile, CameraIqControlId.AutoExposure, CameraIqAutoExposureCheckBox);
            ConfigureIqToggle(profile, CameraIqControlId.AutoWhiteBalance, CameraIqAutoWhiteBalanceCheckBox);
            ConfigureIqToggle(profile, CameraIqControlId.BacklightCompensation, CameraIqBacklightCheckBox);
            ConfigureIqMenu(profile, CameraIqControlId.PowerLineFrequency, CameraIqPowerLineCombo);
        }
        finally
        {
            // Cleared in finally so an exception while configuring cannot leave the panel ignoring
            // all later user input.
            _updatingCameraIqUi = false;
        }
        // Runs after the flag is cleared and after the auto checkboxes have been set, so the
        // exposure, gain and white-balance locks use the newly loaded states.
        UpdateCameraIqDependencies();
    }

    /// <summary>
    /// A control that is missing or not numeric shows "N/A" with both buttons off. Otherwise each
    /// button is enabled only if the clamped value has room to move that way. For example, with
    /// range 0–255 and a value of 255, only decrease is enabled.
    /// </summary>
    private void ConfigureIqStepper(CameraIqProfile profile, CameraIqControlId id, Button decreaseButton, Button increaseButton, TextBlock valueText)
    {
        if (!profile.TryGet(id, out CameraIqControlInfo control) || control.Kind != CameraIqControlKind.Number)
        {
            decreaseButton.IsEnabled = false;
            increaseButton.IsEnabled = false;
            valueText.Text = "N/A";
            return;
        }
        double value = control.Clamp(control.CurrentValue);
        decreaseButton.IsEnabled = !_cameraIqBusy && value > control.Minimum;
        increaseButton.IsEnabled = !_cameraIqBusy && value < control.Maximum;
        valueText.Text = FormatIqValue(control, value);
    }

    /// <summary>
    /// White balance has three layouts. When the control is absent, a disabled stepper shows "N/A".
    /// A Menu kind shows the combo and hides the stepper. Any other kind uses the stepper, which
    /// still shows "N/A" unless the kind is Number.
    /// </summary>
    private void ConfigureWhiteBalance(CameraIqProfile profile)
    {
        if (!profile.TryGet(CameraIqControlId.WhiteBalance, out CameraIqControlInfo control))
        {
            CameraIqWhiteBalanceDecreaseButton.IsVisible = true;
            CameraIqWhiteBalanceIncreaseButton.IsVisible = true;
            CameraIqWhiteBalanceDecreaseButton.IsEnabled = false;
            CameraIqWhiteBalanceIncreaseButton.IsEnabled = false;
            CameraIqWhiteBalanceValue.IsVisible = true;
            CameraIqWhiteBalanceValue.Text = "N/A";
            CameraIqWhiteBalanceCombo.IsVisible = false;
            CameraIqWhiteBalanceCombo.IsEnabled = false;
            return;
        }
        if (control.Kind == CameraIqControlKind.Menu)
        {
            CameraIqWhiteBalanceDecreaseButton.IsVisible = false;
            CameraIqWhiteBalanceIncreaseButton.IsVisible = false;
            CameraIqWhiteBalanceValue.IsVisible = false;
            CameraIqWhiteBalanceCombo.IsVisible = true;
            CameraIqWhiteBalanceCombo.IsEnabled = true;
            CameraIqWhiteBalanceCombo.ItemsSource = control.Menu ?? Array.Empty<CameraIqMenuOption>();
            CameraIqWhiteBalanceCombo.SelectedItem = FindMenuOption(control);
            // The hidden value text is kept in step with the combo's label, with "--" when no
            // option matches.
            CameraIqWhiteBalanceValue.Text = (CameraIqWhiteBalanceCombo.SelectedItem as CameraIqMenuOption)?.Label ?? "--";
            return;
        }
        CameraIqWhiteBalanceCombo.IsVisible = false;
        CameraIqWhiteBalanceCombo.IsEnabled = false;
        CameraIqWhiteBalanceDecreaseButton.IsVisible = true;
        CameraIqWhiteBalanceIncreaseButton.IsVisible = true;
        CameraIqWhiteBalanceValue.IsVisible = true;
        ConfigureIqStepper(profile, CameraIqControlId.WhiteBalance, CameraIqWhiteBalanceDecreaseButton, CameraIqWhiteBalanceIncreaseButton, CameraIqWhiteBalanceValue);
    }

    private static void ConfigureIqToggle(CameraIqProfile profile, CameraIqControlId id, CheckBox checkBox)
    {
        if (!profile.TryGet(id, out CameraIqControlInfo control) || control.Kind != CameraIqControlKind.Boolean)
        {
            checkBox.IsChecked = false;
            checkBox.IsEnabled = false;
            return;
        }
        // Any current value of 0.5 or more counts as on, so a device value of 1 checks the box and
        // 0 clears it.
        checkBox.IsChecked = control.CurrentValue >= 0.5;
        checkBox.IsEnabled = true;
    }

    private static void ConfigureIqMenu(CameraIqProfile profile, CameraIqControlId id, ComboBox comboBox)
    {
        if (!profile.TryGet(id, out CameraIqControlInfo control) || control.Kind != CameraIqControlKind.Menu)
        {
            // An absent or non-menu control is given an empty list rather than keeping options
            // from a previous profile.
            comboBox.ItemsSource = Array.Empty<CameraIqMenuOption>();
            comboBox.SelectedItem = null;
            comboBox.IsEnabled = false;
            return;
        }
        comboBox.ItemsSource = control.Menu ?? Array.Empty<CameraIqMenuOption>();
        comboBox.SelectedItem = FindMenuOption(control);
        comboBox.IsEnabled = true;
    }

    /// <summary>
    /// Picks the menu option whose value is closest to the current value. With options 0, 1 and 2
    /// and a current value of 1.4, it picks 1. On a tie, `OrderBy` keeps menu order, so the earlier
    /// option wins. A null or empty menu gives null.
    /// </summary>
    private static CameraIqMenuOption? FindMenuOption(CameraIqControlInfo control)
    {
        if (control.Menu is null) return null;
        return control.Menu
            .OrderBy(option => Math.Abs(option.Value - control.CurrentValue))
            .FirstOrDefault();
    }

    /// <summary>
    /// Collects only the values the panel holds outside the profile: white balance, the three
    /// toggles and power-line frequency. Controls the profile lacks are left out of the dictionary.
    /// </summary>
    private IReadOnlyDictionary<CameraIqControlId, double> ReadCameraIqPanelValues(CameraIqProfile profile)
    {
        var values = new Dictionary<CameraIqControlId, double>();
        void AddToggle(CameraIqControlId id, CheckBox checkBox)
        {
            if (profile.TryGet(id, out CameraIqControlInfo control) && control.Kind == CameraIqControlKind.Boolean)
                values[id] = checkBox.IsChecked == true ? 1 : 0;
        }
        // A numeric white balance is edited through the stepper, which already updated the
        // profile, so its current value is passed through unchanged. A menu with nothing selected
        // also falls back to the current value.
        if (profile.TryGet(CameraIqControlId.WhiteBalance, out CameraIqControlInfo whiteBalance))
            values[CameraIqControlId.WhiteBalance] = whiteBalance.Kind == CameraIqControlKind.Menu
                ? (CameraIqWhiteBalanceCombo.SelectedItem as CameraIqMenuOption)?.Value ?? whiteBalance.CurrentValue
                : whiteBalance.CurrentValue;
        AddToggle(CameraIqControlId.AutoExposure, CameraIqAutoExposureCheckBox);
        AddToggle(CameraIqControlId.AutoWhiteBalance, CameraIqAutoWhiteBalanceCheckBox);
        AddToggle(CameraIqControlId.BacklightCompensation, CameraIqBacklightCheckBox);
        // Unlike the toggles, this checks only that the control exists, not its kind. A missing
        // combo selection keeps the profile's value.
        if (profile.TryGet(CameraIqControlId.PowerLineFrequency, out CameraIqControlInfo powerLine))
            values[CameraIqControlId.PowerLineFrequency] = (CameraIqPowerLineCombo.SelectedItem as CameraIqMenuOption)?.Value ?? powerLine.CurrentValue;
        return values;
    }

    /// <summary>
    /// The button's Tag holds "ControlId:direction", for example "Brightness:-1". A tag that does
    /// not parse, names an unknown control or points at a non-numeric control is ignored.
    /// </summary>
    private void OnCameraIqStepClick(object? sender, RoutedEventArgs e)
    {
        if (_updatingCameraIqUi || _cameraIqBusy || _cameraIqProfile is null ||
            sender is not Button { Tag: string tag }) return;
        string[] parts = tag.Split(':', 2);
        if (parts.Length != 2 ||
            !Enum.TryParse(parts[0], out CameraIqControlId id) ||
            !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double direction) ||
            !_cameraIqProfile.TryGet(id, out CameraIqControlInfo control) ||
            control.Kind != CameraIqControlKind.Number) return;
        // A control with no positive step moves by 1. With current 10, step 2 and direction -1,
        // the new value is 8, and clamping keeps it inside the range.
        double increment = control.Step > 0 ? control.Step : 1;
        double value = control.Clamp(control.CurrentValue + direction * increment);
        // At a limit, clamping returns the same value. The click then changes nothing and does not
        // mark the panel pending.
        if (Math.Abs(value - control.CurrentValue) < double.Epsilon) return;
        // Preserve unrelated pending edits while changing one numeric value.
        _cameraIqProfile = _cameraIqProfile
            .WithValues(ReadCameraIqPanelValues(_cameraIqProfile))
            .WithValue(id, value);
        PopulateCameraIqPanel(_cameraIqProfile);
        MarkCameraIqPending($"{id} changed to {FormatIqValue(control, value)}");
    }

    private void OnCameraIqToggleChanged(object? sender, RoutedEventArgs e)
    {
        if (_updatingCameraIqUi || _cameraIqBusy) return;
        // The locks are updated first, so turning on auto exposure immediately disables the
        // exposure and gain steppers.
        UpdateCameraIqDependencies();
        if (_cameraIqProfile is not null)
            _cameraIqProfile = _cameraIqProfile.WithValues(ReadCameraIqPanelValues(_cameraIqProfile));
        // This is marked pending even when no profile is loaded.
        MarkCameraIqPending("Automatic control changed");
    }

    private void OnCameraIqMenuSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_updatingCameraIqUi || _cameraIqBusy) return;
        // The white-balance label is updated by hand, because the populate code that normally sets
        // it does not run for user selections.
        if (ReferenceEquals(sender, CameraIqWhiteBalanceCombo))
            CameraIqWhiteBalanceValue.Text = (CameraIqWhiteBalanceCombo.SelectedItem as CameraIqMenuOption)?.Label ?? "--";
        if (_cameraIqProfile is not null)
            _cameraIqProfile = _cameraIqProfile.WithValues(ReadCameraIqPanelValues(_cameraIqProfile));
        MarkCameraIqPending("IQ mode changed");
    }

    /// <summary>
    /// Clearing `_cameraIqCloseReminderShown` makes the new pending edits count as not yet reminded
    /// about.
    /// </summary>
    private void MarkCameraIqPending(string changeDescription)
    {
        _cameraIqDirty = true;
        _cameraIqCloseReminderShown = false;
        CameraIqStatusText.Text = changeDescription + ". Press APPLY for the new values to take effect.";
        StatusMessageText.Text = "CAM IQ values pending - press APPLY.";
        RefreshCameraIqCommandButtons();
    }

    /// <summary>
    /// Locks controls that an automatic mode governs. Auto exposure disables exposure and gain, and
    /// auto white balance disables both the white-balance stepper and its combo. The locks use the
    /// checkbox states in the panel, not the profile's values.
    /// </summary>
    private void UpdateCameraIqDependencies()
    {
        CameraIqProfile? profile = _cameraIqProfile;
        if (profile is null) return;
        bool autoExposure = CameraIqAutoExposureCheckBox.IsChecked == true;
        bool autoWhiteBalance = CameraIqAutoWhiteBalanceCheckBox.IsChecked == true;
        SetIqStepperAvailability(profile, CameraIqControlId.Brightness, CameraIqBrightnessDecreaseButton, CameraIqBrightnessIncreaseButton, true);
        SetIqStepperAvailability(profile, CameraIqControlId.Contrast, CameraIqContrastDecreaseButton, CameraIqContrastIncreaseButton, true);
        SetIqStepperAvailability(profile, CameraIqControlId.Sharpness, CameraIqSharpnessDecreaseButton, CameraIqSharpnessIncreaseButton, true);
        SetIqStepperAvailability(profile, CameraIqControlId.Saturation, CameraIqSaturationDecreaseButton, CameraIqSaturationIncreaseButton, true);
        SetIqStepperAvailability(profile, CameraIqControlId.Hue, CameraIqHueDecreaseButton, CameraIqHueIncreaseButton, true);
        SetIqStepperAvailability(profile, CameraIqControlId.Gamma, CameraIqGammaDecreaseButton, CameraIqGammaIncreaseButton, true);
        SetIqStepperAvailability(profile, CameraIqControlId.Exposure, CameraIqExposureDecreaseButton, CameraIqExposureIncreaseButton, !autoExposure);
        SetIqStepperAvailability(profile, CameraIqControlId.Gain, CameraIqGainDecreaseButton, CameraIqGainIncreaseButton, !autoExposure);
        SetIqStepperAvailability(profile, CameraIqControlId.WhiteBalance, CameraIqWhiteBalanceDecreaseButton, CameraIqWhiteBalanceIncreaseButton, !autoWhiteBalance);
        CameraIqAutoExposureCheckBox.IsEnabled = !_cameraIqBusy && HasIqControl(profile, CameraIqControlId.AutoExposure, CameraIqControlKind.Boolean);
        CameraIqAutoWhiteBalanceCheckBox.IsEnabled = !_cameraIqBusy && HasIqControl(profile, CameraIqControlId.AutoWhiteBalance, CameraIqControlKind.Boolean);
        CameraIqBacklightCheckBox.IsEnabled = !_cameraIqBusy && HasIqControl(profile, CameraIqControlId.BacklightCompensation, CameraIqControlKind.Boolean);
        bool wbMenu = profile.TryGet(CameraIqControlId.WhiteBalance, out CameraIqControlInfo wb) && wb.Kind == CameraIqControlKind.Menu;
        CameraIqWhiteBalanceCombo.IsEnabled = !_cameraIqBusy && wbMenu && !autoWhiteBalance;
        CameraIqPowerLineCombo.IsEnabled = !_cameraIqBusy && HasIqControl(profile, CameraIqControlId.PowerLineFrequency, CameraIqControlKind.Menu);
    }

    private void SetIqStepperAvailability(CameraIqProfile profile, CameraIqControlId id, Button decreaseButton, Button increaseButton, bool dependencyEnabled)
    {
        // When the control is missing, `control` is a default value. `enabled` is then false, so
        // the Minimum and Maximum comparisons never affect the result.
        bool exists = profile.TryGet(id, out CameraIqControlInfo control) && control.Kind == CameraIqControlKind.Number;
        double value = exists ? control.Clamp(control.CurrentValue) : 0;
        bool enabled = exists && dependencyEnabled && !_cameraIqBusy;
        decreaseButton.IsEnabled = enabled && value > control.Minimum;
        increaseButton.IsEnabled = enabled && value < control.Maximum;
    }

    private static bool HasIqControl(CameraIqProfile profile, CameraIqControlId id, CameraIqControlKind kind) =>
        profile.TryGet(id, out CameraIqControlInfo control) && control.Kind == kind;

    /// <summary>
    /// The command buttons and control locks are refreshed straight away, so every input is
    /// disabled for the whole read or apply.
    /// </summary>
    private void SetCameraIqBusy(bool busy)
    {
        _cameraIqBusy = busy;
        RefreshCameraIqCommandButtons();
        UpdateCameraIqDependencies();
    }

    private void RefreshCameraIqCommandButtons()
    {
        // A null profile makes the lifted comparison false, and so does an empty one. Both leave
        // APPLY and RESET disabled.
        bool hasProfile = _cameraIqProfile?.Controls.Count > 0;
        // READ is disabled while edits are pending, so a re-read cannot silently discard them.
        CameraIqReadButton.IsEnabled = !_cameraIqBusy && !_cameraIqDirty;
        CameraIqApplyButton.IsEnabled = !_cameraIqBusy && hasProfile && _cameraIqDirty;
        CameraIqResetButton.IsEnabled = !_cameraIqBusy && hasProfile;
    }

    /// <summary>
    /// Fractional steps show up to two decimals in the current culture, so a step of 0.1 with value
    /// 1.5 gives "1.5". Whole steps round to an integer, so 12.6 gives "13". A non-blank unit is
    /// appended after a space.
    /// </summary>
    private static string FormatIqValue(CameraIqControlInfo control, double value)
    {
        string formatted = control.Step < 1
            ? value.ToString("0.##")
            : Math.Round(value).ToString("0");
        return string.IsNullOrWhiteSpace(control.Unit) ? formatted : formatted + " " + control.Unit;
    }

    /// <summary>
    /// These handlers are async void because they are UI event handlers. Each one only forwards to
    /// the shared capture routine with its image kind.
    /// </summary>
    private async void OnCaptureRawClick(
        object? sender,
        RoutedEventArgs e)
        => await SaveSingleCaptureAsync(CaptureImageKind.Raw);

    private async void OnCapturePhotoClick(
        object? sender,
        RoutedEventArgs e)
        => await SaveSingleCaptureAsync(CaptureImageKind.Photo);

    private async void OnCaptureScreenClick(
        object? sender,
        RoutedEventArgs e)
        => await SaveSingleCaptureAsync(CaptureImageKind.Screen);

    // Generates a matching A4 single-up vector calibration pattern as an
    // SVG (UTF-8 without BOM) and a Gerber file (ASCII). Both files share a
    // timestamped stem and are saved below the user's Downloads folder.
    private async void OnCalibrationPatternClick(
        object? sender,
        RoutedEventArgs e)
    {
        // Ignored while any capture save is in progress. `SetCaptureSavingState` below holds that
        // state for the whole generation.
        if (_captureSaveInProgress) return;

        string? svgTemporary = null;
        string? gerberTemporary = null;
        string? svgFinal = null;
        string? gerberFinal = null;

        try
        {
            SetCaptureSavingState(true);
            SetCaptureStatus("Generating the A4 vector calibration pattern...");

            // Generation runs on the thread pool to keep the UI responsive. The token only stops
            // it from starting if the window is already closing.
            CalibrationPatternDocuments documents =
                await Task.Run(
                    CalibrationPatternGenerator.Generate,
                    _windowLifetimeCancellation.Token);

            // This is the user profile folder. The "Downloads" segment is added below it when the
            // directory path is built.
            string downloads = Environment.GetFolderPath(
                Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrWhiteSpace(downloads))
                throw new InvalidOperationException(
                    "The user Downloads folder is unavailable.");

            string directory = Path.Combine(
                downloads,
                "Downloads",
                "UM Viewer",
                "Calibration Pattern");
            Directory.CreateDirectory(directory);

            // The timestamp includes milliseconds, so two quick clicks normally get different file
            // names.
            string stem = DateTimeOffset.Now.ToString(
                "yyyyMMdd_HHmmss_fff");
            string name = "UMViewer_Calibration_Pattern_A4_1up_20level_"
                + "30mm_to_0p05mm_" + stem;
            svgFinal = Path.Combine(directory, name + ".svg");
            gerberFinal = Path.Combine(directory, name + ".gbr");
            // The temporary files are hidden by a leading dot. A random suffix keeps them from
            // clashing with other temporary files in the same folder.
            string uniqueSuffix = Guid.NewGuid().ToString("N");
            svgTemporary = Path.Combine(
                directory,
                "." + name + "." + uniqueSuffix + ".svg.tmp");
            gerberTemporary = Path.Combine(
                directory,
                "." + name + "." + uniqueSuffix + ".gbr.tmp");

            UTF8Encoding utf8WithoutBom = new(encoderShouldEmitUTF8Identifier: false);
            await File.WriteAllTextAsync(
                svgTemporary,
                documents.Svg,
                utf8WithoutBom,
                _windowLifetimeCancellation.Token);
            await File.WriteAllTextAsync(
                gerberTemporary,
                documents.Gerber,
                Encoding.ASCII,
                _windowLifetimeCancellation.Token);

            // Give the files their final names only after both are fully written.
            File.Move(svgTemporary, svgFinal);
            // Each temporary path is cleared once it has been renamed, so the finally block only
            // deletes files that were never moved.
            svgTemporary = null;
            File.Move(gerberTemporary, gerberFinal);
            gerberTemporary = null;

            SetCaptureStatus(
                $"CAL PATTERN saved · A4 single-up · {documents.MarkerCount} " +
                "markers · SVG + GBR · " + directory);
            StatusMessageText.Text =
                "FILE CAL PATTERN: matching vector SVG and Gerber files saved.";
        }
        catch (OperationCanceledException)
            when (_windowLifetimeCancellation.IsCancellationRequested)
        {
            // Cleanup still happens in finally, so a shutdown during the writes leaves no
            // temporary files behind.
            SetCaptureStatus(
                "CAL PATTERN generation stopped because the application is " +
                "closing.");
        }
        catch (Exception ex)
        {
            // Do not leave a lone SVG behind if the Gerber file could not be
            // given its final name.
            if (svgFinal is not null && gerberFinal is not null &&
                File.Exists(svgFinal) && !File.Exists(gerberFinal))
                TryDeleteCalibrationPatternFile(svgFinal);
            // FILE stays open after a failure, and any temporary files are still removed in
            // finally.
            SetCaptureStatus("CAL PATTERN failed: " + ex.Message);
            StatusMessageText.Text =
                "FILE CAL PATTERN failed; FILE remains open.";
        }
        finally
        {
            // Deletes leftover temporary files. After a fully successful save, both paths are null
            // here.
            TryDeleteCalibrationPatternFile(svgTemporary);
            TryDeleteCalibrationPatternFile(gerberTemporary);
            SetCaptureSavingState(false);
        }
    }
}
