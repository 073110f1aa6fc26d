/*
 * Drives the microscope controller from the main window. It handles press-and-hold LED brightness
 * with a 450 ms safety release, LED mode cycling on UM22, autofocus with focus polling, stop and
 * USB reset sequences, status display, button enabling and manual calibration letter selection.
 * `_lastControllerStatus` is a record that is cached and updated by `with` copies, so partial
 * reads replace only their own fields. Hold flags and cancellation sources are shared between
 * press, release, timer and stop paths. Clearing a flag makes every later release call a no-op.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;
using System;
using System.Buffers;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using ZXing;
using ZXing.QrCode;
using PelveNex.Imaging;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class MainWindow
{
    private async void OnLedMinusPressed(
        object? sender,
        PointerPressedEventArgs e)
    {
        // Presses are ignored while control is not ready, a decrease is already held, a USB reset
        // is running or an engineering operation is active.
        if (!_serial.IsControlReady
            || _ledMinusActive
            || _usbResetInProgress
            || IsEngineeringHardwareOperationInProgress)
        {
            return;
        }

        e.Handled = true;
        // Capturing the pointer routes the release or capture-lost event back to this button, even
        // if the pointer leaves it.
        e.Pointer.Capture(sender as IInputElement);

        // Any held increase is released first without a readback, so the two directions are not
        // driven together.
        await ReleaseLedPlusAsync(readBack: false);

        // The flag is set before the start command because the release handlers return early when
        // it is false. On failure it is cleared again so a later press can start.
        _ledMinusActive = true;

        try
        {
            await _serial.StartLedMinusAsync();

            StatusMessageText.Text =
                "LED brightness decreasing...";
            // This timer releases the decrease after 450 ms if no release event arrives first.
            ArmLedSafetyRelease(increase: false);
        }
        catch (Exception exception)
        {
            _ledMinusActive = false;
            ShowControllerError(exception);
        }
    }

    private async void OnLedPlusReleased(
        object? sender,
        PointerReleasedEventArgs e)
    {
        // Capture is cleared before releasing so no capture-lost event follows for this press.
        // Even if one did, the cleared flag would make it a no-op.
        e.Handled = true;
        e.Pointer.Capture(null);

        await ReleaseLedPlusAsync(readBack: true);
    }

    private async void OnLedMinusReleased(
        object? sender,
        PointerReleasedEventArgs e)
    {
        e.Handled = true;
        e.Pointer.Capture(null);

        await ReleaseLedMinusAsync(readBack: true);
    }

    private async void OnLedPlusCaptureLost(
        object? sender,
        PointerCaptureLostEventArgs e)
    {
        // Losing capture counts as a release, so brightness does not keep changing without a held
        // pointer.
        await ReleaseLedPlusAsync(readBack: true);
    }

    private async void OnLedMinusCaptureLost(
        object? sender,
        PointerCaptureLostEventArgs e)
    {
        await ReleaseLedMinusAsync(readBack: true);
    }
    /// <summary>
    /// Arming again for the same direction cancels and disposes the previous source first. This
    /// restarts the 450 ms window instead of stacking timers.
    /// </summary>
    private void ArmLedSafetyRelease(bool increase)
    {
        var existingSource =
            increase
                ? _ledPlusSafetyCancellation
                : _ledMinusSafetyCancellation;
        existingSource?.Cancel();
        existingSource?.Dispose();

        var source =
            new CancellationTokenSource();

        if (increase)
        {
            _ledPlusSafetyCancellation = source;
        }
        else
        {
            _ledMinusSafetyCancellation = source;
        }

        // The release runs fire-and-forget and handles its own cancellation.
        _ = ReleaseLedAfterSafetyLimitAsync(
            increase,
            source.Token);
    }

    private async Task ReleaseLedAfterSafetyLimitAsync(
        bool increase,
        CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation comes from a normal release or from re-arming. It is swallowed below,
            // so only an uncancelled timer reaches the release call.
            await Task.Delay(
                450,
                cancellationToken);

            if (increase)
            {
                await ReleaseLedPlusAsync(readBack: true);
            }
            else
            {
                await ReleaseLedMinusAsync(readBack: true);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task ReleaseLedPlusAsync(bool readBack = true)
    {
        // The flag gate makes release idempotent. Release, capture loss and the timer can all fire
        // for one press, but only the first does work.
        if (!_ledPlusActive)
        {
            return;
        }

        // The flag is cleared before any await, so a concurrent release call returns immediately.
        _ledPlusActive = false;
        // The timer source is cancelled here and disposed on the next arm for this direction.
        _ledPlusSafetyCancellation?.Cancel();

        try
        {
            // The release command is skipped when control has dropped. The readback below then
            // returns early for the same reason.
            if (_serial.IsControlReady)
            {
                await _serial.ReleaseLedPlusAsync();
            }

            if (readBack)
            {
                await RefreshLedStateAsync();
            }
        }
        catch (Exception exception)
        {
            ShowControllerError(exception);
        }
    }

    private async Task ReleaseLedMinusAsync(bool readBack = true)
    {
        // This mirrors the increase release using the decrease flag and timer.
        if (!_ledMinusActive)
        {
            return;
        }

        _ledMinusActive = false;
        _ledMinusSafetyCancellation?.Cancel();

        try
        {
            if (_serial.IsControlReady)
            {
                await _serial.ReleaseLedMinusAsync();
            }

            if (readBack)
            {
                await RefreshLedStateAsync();
            }
        }
        catch (Exception exception)
        {
            ShowControllerError(exception);
        }
    }
    private async void OnLedModeClick(
        object? sender,
        RoutedEventArgs e)
    {
        // Mode cycling is offered only for the UM22 model, matching the enable rule for the mode
        // button.
        if (!_serial.IsControlReady
            || _lastControllerStatus?.Model != "UM22"
            || IsEngineeringHardwareOperationInProgress)
        {
            return;
        }

        // The next mode is copied to a local so the status text names the mode actually sent.
        int selectedMode = _nextLedMode;
        try
        {
            await _serial.SetLedModeAsync(selectedMode);
            _activeLedMode = selectedMode;
            // Modes run 0 to 6 and wrap. For example, sending 6 makes 6 active and sets next to
            // (6+1)%7 = 0.
            _nextLedMode = (selectedMode + 1) % 7;
            UpdateLedModeButtonVisual();
            StatusMessageText.Text =
                $"LED {UmControllerStatus.LedModeText(selectedMode)}";

            // The readback can replace the active and next modes with what the controller reports.
            await RefreshLedStateAsync();
        }
        catch (Exception exception)
        {
            ShowControllerError(exception);
        }
    }
    /// <summary>
    /// This reads the LED level, maximum and mode, merges them into the cached status and reports
    /// them. It is used after every release and mode change.
    /// </summary>
    private async Task RefreshLedStateAsync()
    {
        if (!_serial.IsControlReady)
        {
            return;
        }

        // Each readback waits 80 ms before reading, so every release with readback takes at least
        // that long.
        await Task.Delay(
            80);

        UmLedState ledState =
            await _serial.ReadLedStateAsync();

        string modeText =
            ledState.Mode is { } modeName
                ? UmControllerStatus.LedModeText(modeName)
                : "--";

        if (_lastControllerStatus is not null)
        {
            // Only the LED fields of the cached record are replaced. With no cached status, only
            // the status text is updated.
            _lastControllerStatus =
                _lastControllerStatus with
                {
                    LedLevel = ledState.Level,
                    LedMaximum = ledState.Maximum,
                    LedMode = ledState.Mode
                };

            // Only a reported mode from 0 to 6 resynchronises the cycle. A null or out-of-range
            // mode keeps the current one.
            if (ledState.Mode is { } physicalMode
                && physicalMode is >= 0 and <= 6)
            {
                _activeLedMode = physicalMode;
                _nextLedMode = (physicalMode + 1) % 7;
                UpdateLedModeButtonVisual();
            }

            ApplyStatus(_lastControllerStatus);
        }

        StatusMessageText.Text =
            $"LED {ledState.Level}/{ledState.Maximum}  •  {modeText}";
    }

    private void UpdateLedModeButtonVisual()
    {
        // Mode 6 is shown as AUTO and the others by number, for example 3 becomes "MOD M3".
        PanelLedModeText.Text =
            _activeLedMode == 6
                ? "MOD AUTO"
                : $"MOD M{_activeLedMode}";

        PanelLedModeImage.Source =
            GetActionIcon(
                GetLedModeIconFileName(_activeLedMode));
    }

    private static string GetLedModeIconFileName(int mode)
    {
        // Modes 1 to 5 have their own icon. Mode 0, mode 6 and any other value share the All icon.
        return mode switch
        {
            >= 1 and <= 5 =>
                $"UM_Led_Mode_{mode}.png",

            _ =>
                "UM_Led_Mode_All.png"
        };
    }

    private async void OnAfClick(object? sender, RoutedEventArgs e)
    {
        if (!_serial.IsControlReady)
        {
            return;
        }

        // Calibration is invalidated before the autofocus command is sent, even if that command
        // then fails.
        InvalidateCalibration("AF");

        try
        {
            // Any running poll loop is cancelled first so only one loop polls. A new source is
            // created only after the start command succeeds.
            _focusPollingCancellation?.Cancel();
            await _serial.StartAutofocusAsync();
            StatusMessageText.Text = "Auto Focus running...";
            _focusPollingCancellation = new CancellationTokenSource();
            _ = PollFocusWhileMovingAsync(
                _focusPollingCancellation.Token,
                autofocus: true);
        }
        catch (Exception exception)
        {
            ShowControllerError(exception);
        }
    }

    private async void OnStopClick(object? sender, RoutedEventArgs e)
    {
        if (!_serial.IsControlReady)
        {
            return;
        }

        // Full-range autofocus is cancelled before the stop sequence so it cannot issue further
        // moves.
        CancelFullRangeAutofocus();
        await StopAllControlAsync("Emergency stop sequence sent");
    }

    private async void OnUsbResetClick(
        object? sender,
        RoutedEventArgs e)
    {
        // A pre-reset stop is attempted when control is ready. It clears the same flags as
        // StopAllControlAsync, but a failure only updates the status text and the reset continues.
        if (_serial.IsControlReady)
        {
            try
            {
                CancelFullRangeAutofocus();
                _focusPollingCancellation?.Cancel();
                _ledPlusSafetyCancellation?.Cancel();
                _ledMinusSafetyCancellation?.Cancel();
                _zPlusActive = false;
                _zMinusActive = false;
                _ledPlusActive = false;
                _ledMinusActive = false;
                await _serial.StopAllAsync();
            }
            catch (Exception exception)
            {
                StatusMessageText.Text =
                    "Pre-reset stop failed: " + exception.Message;
            }
        }

        // While this flag is set, SetControlButtonsEnabled computes active as false and LED
        // presses are refused.
        _usbResetInProgress = true;

        try
        {
            // Because the reset flag is already set, this disables the controller buttons and the
            // USB reset button. Only the image reset buttons follow the full-range AF state.
            SetControlButtonsEnabled(
                _serial.IsConnected
                || _selectedCameraSource is not null);

            ControllerDetailsText.Text =
                "Resetting the selected camera and CP2102 USB connection...\n" +
                "The microscope can be disconnected during this process.";

            // ResetUsb runs on the thread pool so the UI thread is not blocked during the reset.
            await Task.Run(_serial.ResetUsb);

            ControllerDetailsText.Text =
                "USB reset completed.\n" +
                "Preparing full startup initialization...";

            // Startup initialization is queued at Background priority and not awaited. The finally
            // block therefore clears the reset flag as soon as initialization has started, not
            // when it ends.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                SetControlButtonsEnabled(false);
                _ = InitializeOnStartupAsync();
            }, DispatcherPriority.Background);
        }
        catch (Exception exception)
        {
            StatusMessageText.Text =
                "USB reset error: " + exception.Message;
            ControllerDetailsText.Text = exception.ToString();
            SetControlButtonsEnabled(false);
        }
        finally
        {
            _usbResetInProgress = false;
            UpdateCameraControls();
        }
    }

    /// <summary>
    /// This is the shared stop sequence. Loops and timers are cancelled and hold flags cleared
    /// before the stop command, so pending release handlers and safety timers return without
    /// sending anything.
    /// </summary>
    private async Task StopAllControlAsync(string statusMessage)
    {
        if (!_serial.IsControlReady)
        {
            return;
        }

        CancelFullRangeAutofocus();
        _focusPollingCancellation?.Cancel();
        _ledPlusSafetyCancellation?.Cancel();
        _ledMinusSafetyCancellation?.Cancel();
        _zPlusActive = false;
        _zMinusActive = false;
        _ledPlusActive = false;
        _ledMinusActive = false;

        try
        {
            await _serial.StopAllAsync();
            // Focus is read back after the stop. A failure here is caught and shown like a failed
            // stop.
            await RefreshFocusAsync();
            StatusMessageText.Text = statusMessage;
        }
        catch (Exception exception)
        {
            ShowControllerError(exception);
        }
    }

    private async void OnReadStatusClick(
        object? sender,
        RoutedEventArgs e)
    {
        if (!_serial.IsControlReady)
        {
            return;
        }

        try
        {
            StatusMessageText.Text =
                "Reading complete microscope status...";

            // The full status replaces the cached record entirely through ApplyStatus.
            UmControllerStatus status =
                await _serial.ReadFullStatusAsync();

            ApplyStatus(status);
            StatusMessageText.Text =
                "Complete microscope status updated";
        }
        catch (Exception exception)
        {
            ShowControllerError(exception);
        }
    }

    /// <summary>
    /// The loop polls focus activity every 500 ms until cancelled or until control drops. Only in
    /// autofocus mode does it end by itself.
    /// </summary>
    async Task PollFocusWhileMovingAsync(
        CancellationToken cancellationToken,
        bool autofocus)
    {
        DateTime startedUtc = DateTime.UtcNow;
        bool sawMovement = false;
        int consecutiveStops = 0;

        try
        {
            while (!cancellationToken.IsCancellationRequested
                && _serial.IsControlReady)
            {
                (int status, int motorState, int focus) activity =
                    await _serial.ReadFocusActivityAsync(
                        cancellationToken);

                // UI changes go through the dispatcher so they run on the UI thread on whichever
                // thread the loop resumes.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    FocusPositionText.Text = activity.focus.ToString();

                    if (_lastControllerStatus is not null)
                    {
                        _lastControllerStatus =
                            _lastControllerStatus with
                            {
                                FocusPosition = activity.focus,
                                MotorState = activity.motorState,
                                Status = activity.status
                            };
                    }

                    UpdateControllerBadge();
                    SynchronizeInspectionWindow();
                });

                // The motor counts as moving when the motor state is nonzero or status bit 0x04 is
                // set.
                bool moving =
                    activity.motorState != 0
                    || (activity.status & 0x04) != 0;

                if (moving)
                {
                    sawMovement = true;
                    consecutiveStops = 0;
                }
                else
                {
                    consecutiveStops++;
                }

                // Autofocus ends after two consecutive still reads, once movement was seen or 500
                // ms have passed. For example, still at the first read and still again after the
                // 500 ms delay gives two stops with at least 500 ms elapsed, so it finishes.
                if (autofocus
                    && consecutiveStops >= 2
                    && (sawMovement
                        || DateTime.UtcNow - startedUtc
                            >= TimeSpan.FromMilliseconds(500)))
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                        StatusMessageText.Text = "Auto Focus finished");
                    break;
                }

                await Task.Delay(500, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Other errors end the loop and are shown on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
                ShowControllerError(exception));
        }
    }

    async Task RefreshFocusAsync()
    {
        // There is no catch here, so read errors propagate to the caller. StopAllControlAsync
        // catches them.
        int focus = await _serial.ReadFocusPositionAsync();
        FocusPositionText.Text = focus.ToString();

        if (_lastControllerStatus is not null)
        {
            _lastControllerStatus =
                _lastControllerStatus with
                {
                    FocusPosition = focus
                };
        }

        UpdateControllerBadge();
        SynchronizeInspectionWindow();
    }

    /// <summary>
    /// This replaces the cached status, resynchronises the LED mode cycle and renders every field
    /// into the details text.
    /// </summary>
    private void ApplyStatus(UmControllerStatus status)
    {
        _lastControllerStatus = status;
        FocusPositionText.Text = status.FocusPosition.ToString();

        if (status.LedMode is { } physicalMode
            && physicalMode is >= 0 and <= 6)
        {
            _activeLedMode = physicalMode;
            _nextLedMode = (physicalMode + 1) % 7;
        }

        // The mode button is redrawn even when the reported mode is out of range, in which case it
        // keeps the previous active mode.
        UpdateLedModeButtonVisual();

        string lens =
            status.LensCode is { } lensCode
                ? UmControllerStatus.LensText(lensCode)
                : "--";

        string mag =
            status.Magnification is { } magnification
                ? $"{magnification}x"
                : "--";

        string ledMode =
            status.LedMode is { } mode
                ? UmControllerStatus.LedModeText(mode)
                : "--";

        // Status bytes and firmware parts are formatted as two-digit hex, for example status 4
        // prints as "0x04" and firmware 1.2.0 as "01.02.00".
        ControllerDetailsText.Text =
            $"PORT   {status.PortName}\n" +
            $"MODEL  {status.Model}  LENS {lens}  MAG {mag}\n" +
            $"SERIAL {status.SerialNumber}\n" +
            $"FOCUS  {status.FocusPosition}\n" +
            $"STATUS 0x{status.Status:X2}  REMOTE {(status.RemoteControlEnabled ? "ON" : "OFF")}\n" +
            $"MOTOR  0x{status.MotorState:X2}\n" +
            $"AF     0x{status.AutofocusState:X2}  AREA 0x{status.AutofocusArea:X2}\n" +
            $"LED    {status.LedLevel}/{status.LedMaximum}  MODE {ledMode}\n" +
            $"FW     {status.FirmwareMain:X2}.{status.FirmwareSub:X2}.{status.FirmwareSpecial:X2}";

        UpdateControllerBadge();
        SynchronizeInspectionWindow();
    }

    void ApplyControlReadyStatus(UmControllerStatus status)
    {
        // A status is dropped when control is not ready or its serial differs from the connected
        // controller's serial, compared case-insensitively. This stops a stale background result
        // from enabling controls.
        if (!_serial.IsControlReady
            || !string.Equals(
                status.SerialNumber,
                _serial.ControllerSerialNumber,
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        ApplyStatus(status);
        SetControlButtonsEnabled(true);
        ConnectButton.Content = "DISCONNECT";
        StatusMessageText.Text =
            "CP2102 control ready: " + status.SerialNumber
            + " on " + status.PortName;

        SetStartupInitializationStage(
            "Microscope control ready",
            "Remote Mode was confirmed in the background; Z, AF and LED controls are enabled.");
    }

    /// <summary>
    /// This shows the identity read during startup, before focus is known. Any missing value is
    /// shown as "--".
    /// </summary>
    void ApplyStartupIdentity(UmControllerIdentity identity)
    {
        string lens =
            identity.LensCode is { } lensCode
                ? UmControllerStatus.LensText(lensCode)
                : "--";

        string magnification =
            identity.Magnification is { } magnificationValue
                ? $"{magnificationValue}x"
                : "--";

        string led =
            identity.LedLevel is { } ledLevel
            && identity.LedMaximum is { } ledMaximum
                ? $"{ledLevel}/{ledMaximum}"
                : "--";

        string ledMode =
            identity.LedMode is { } observedLedMode
                ? UmControllerStatus.LedModeText(observedLedMode)
                : "--";

        // Firmware is shown only when all three parts are present.
        string firmware =
            identity.FirmwareMain is { } main
            && identity.FirmwareSub is { } sub
            && identity.FirmwareSpecial is { } special
                ? $"{main:X2}.{sub:X2}.{special:X2}"
                : "--";

        string autofocusArea =
            identity.AutofocusArea is { } observedArea
                ? $"0x{observedArea:X2}"
                : "--";

        ControllerIdentityText.Text =
            $"{identity.Model}  LENS {lens}  MAG {magnification}";
        ControllerHeaderFocusText.Text = "POSITION INITIALIZING";
        // The badge text depends on whether all parameters were read. Both texts use the same
        // ready colour.
        ControllerBadgeText.Text =
            identity.ParametersComplete
                ? "UM PARAMETERS READY"
                : "UM IDENTIFIED";
        ControllerBadgeText.Foreground =
            Brush.Parse("#315C24");

        ControllerDetailsText.Text =
            $"PORT   {identity.PortName}\n" +
            $"MODEL  {identity.Model}  LENS {lens}  MAG {magnification}\n" +
            $"SERIAL {identity.SerialNumber}\n" +
            $"FOCUS  INITIALIZING\n" +
            $"AF AREA {autofocusArea}\n" +
            $"LED    {led}  MODE {ledMode}\n" +
            $"FW     {firmware}\n" +
            "MOTOR  initialization confirmed stable";

        SetStartupInitializationStage(
            identity.ParametersComplete
                ? "UM model and parameters ready"
                : "UM microscope identified",
            identity.ParametersComplete
                ? $"{identity.Model} parameters are displayed after motor initialization completed."
                : $"{identity.Model} initialization completed; reading parameters before UVC startup.");

        SynchronizeInspectionWindow("INITIALIZING");
    }
    void UpdateControllerBadge()
    {
        // The badge is left untouched without a cached status or ready control, so text set by
        // SetControllerState stays.
        if (_lastControllerStatus is null || !_serial.IsControlReady)
        {
            return;
        }

        UmControllerStatus status = _lastControllerStatus;
        string lens =
            status.LensCode is { } lensCode
                ? UmControllerStatus.LensText(lensCode)
                : "--";

        string magnification =
            status.Magnification is { } magnificationValue
                ? $"{magnificationValue}x"
                : "--";

        ControllerIdentityText.Text =
            $"{status.Model}  LENS {lens}  MAG {magnification}";
        ControllerHeaderFocusText.Text =
            $"POSITION {status.FocusPosition}";
        ControllerBadgeText.Text = "CTRL READY";
        ControllerBadgeText.Foreground =
            Brush.Parse("#315C24");
    }

    /// <summary>
    /// This is the single place where controller button enablement is decided from the current
    /// flags, so callers re-run it after any flag change.
    /// </summary>
    private void SetControlButtonsEnabled(bool enabled)
    {
        // For example, with control ready and full-range AF running, the Z, AF, LED and status
        // buttons turn off. Stop and the full-range cancel buttons stay enabled.
        bool active =
            enabled
            && _serial.IsControlReady
            && !_usbResetInProgress
            && !IsEngineeringHardwareOperationInProgress;

        bool controllerButtonsEnabled =
            active && !_fullRangeAfInProgress;

        TopAfButton.IsEnabled = controllerButtonsEnabled;
        TopZMinusButton.IsEnabled =
            controllerButtonsEnabled;
        TopZPlusButton.IsEnabled =
            controllerButtonsEnabled;
        PanelAfButton.IsEnabled =
            controllerButtonsEnabled;
        PanelZMinusButton.IsEnabled =
            controllerButtonsEnabled;
        PanelZPlusButton.IsEnabled =
            controllerButtonsEnabled;
        // During ROI setup, the full-range entry buttons are disabled and the start buttons
        // enabled. Outside setup it is the reverse.
        TopFullRangeAfButton.IsEnabled =
            active && !_fullRangeAfRoiSetup
            && !_fullRangeAfInProgress;

        PanelFullRangeAfButton.IsEnabled =
            active && !_fullRangeAfRoiSetup
            && !_fullRangeAfInProgress;

        TopFullRangeAfStartButton.IsEnabled =
            active
            && _fullRangeAfRoiSetup
            && !_fullRangeAfInProgress;

        PanelFullRangeAfStartButton.IsEnabled =
            active
            && _fullRangeAfRoiSetup
            && !_fullRangeAfInProgress;

        TopFullRangeAfCancelButton.IsEnabled =
            active
            && (_fullRangeAfRoiSetup
                || _fullRangeAfInProgress);

        PanelFullRangeAfCancelButton.IsEnabled =
            active
            && (_fullRangeAfRoiSetup
                || _fullRangeAfInProgress);

        // The image reset buttons depend only on full-range AF, not on controller readiness.
        TopResetImageButton.IsEnabled =
            !_fullRangeAfInProgress;

        TopResetAllButton.IsEnabled =
            !_fullRangeAfInProgress;
        StopButton.IsEnabled = active;
        ReadStatusButton.IsEnabled = controllerButtonsEnabled;
        PanelLedPlusButton.IsEnabled =
            controllerButtonsEnabled;
        PanelLedMinusButton.IsEnabled =
            controllerButtonsEnabled;
        // The LED mode button requires a UM22 status, matching the check in OnLedModeClick.
        PanelLedModeButton.IsEnabled =
            controllerButtonsEnabled
            && _lastControllerStatus?.Model == "UM22";
        // USB reset stays available without control readiness, as long as a port is connected or a
        // camera is selected.
        UsbResetButton.IsEnabled =
            !_usbResetInProgress
            && !_fullRangeAfInProgress
            && (_serial.IsConnected
                || _selectedCameraSource is not null);

        UpdateFullRangeAfButtonVisual();
        UpdateEdfControls();
    }

    private void SetDisconnectedUi(string message)
    {
        // Clearing the hold flags makes any pending safety timer return without sending a release.
        CancelFullRangeAutofocus();
        _zPlusActive = false;
        _zMinusActive = false;
        _ledPlusActive = false;
        _ledMinusActive = false;
        SetControlButtonsEnabled(false);

        ConnectButton.Content = "CONNECT";
        _lastControllerStatus = null;
        // Resetting to mode 0 shows "MOD M0" with the All icon until a new status arrives.
        _activeLedMode = 0;
        _nextLedMode = 0;
        UpdateLedModeButtonVisual();
        FocusPositionText.Text = "--";
        ControllerIdentityText.Text = "MODEL --  LENS --  MAG --";
        ControllerHeaderFocusText.Text = "POSITION --";
        ControllerDetailsText.Text = message;
        SetControllerState("CTRL Disconnected", "#FFCC66");
        StatusMessageText.Text = message;
    }

    private void SetControllerState(string text, string color)
    {
        ControllerBadgeText.Text = text;
        ControllerBadgeText.Foreground = Brush.Parse(color);
        SynchronizeInspectionWindow();
    }

    private void ShowControllerError(Exception error)
    {
        // The status line gets only the message, while the details text gets the full exception
        // text including the stack trace.
        StatusMessageText.Text = "CTRL error: " + error.Message;
        ControllerDetailsText.Text = error.ToString();
    }

    private void UpdateManualLetterControlsV065()
    {
        // The letter button shows only with a source frame and a scan the policy allows. Hiding it
        // also closes the letter list, but showing it does not open the list.
        bool visible = _autoCalibrationSourceFrame is not null
            && CalibrationPolicyV065.CanSelectLetter(_autoCalibrationScan);
        AutoCalibrationLetterButton.IsVisible = visible;
        if (!visible) AutoCalibrationLetterScroll.IsVisible = false;
    }

    private void OnAutoCalibrationLettersClick(object? sender, RoutedEventArgs e)
    {
        if (_autoCalibrationBusy || !CalibrationPolicyV065.CanSelectLetter(_autoCalibrationScan)) return;
        // The 26 letter buttons, A to Z, are built once on first use. Later clicks only toggle the
        // list.
        if (AutoCalibrationLetterChoices.Children.Count == 0)
        {
            for (char letterCharacter = 'A'; letterCharacter <= 'Z'; letterCharacter++)
            {
                string letter = letterCharacter.ToString();
                // Letters without a reference diameter still get a button, but it is disabled.
                bool hasReference = AutoCalibrationEngine.MarkerDiametersMm.ContainsKey(letter);
                var button = new Button
                {
                    Content = letter,
                    Width = 44d,
                    Height = 42d,
                    Margin = new Thickness(3d),
                    IsEnabled = hasReference
                };
                // The lambda captures the per-iteration local, so each button selects its own
                // letter.
                button.Click += (_, _) => SelectManualCalibrationLetterV065(letter);
                AutoCalibrationLetterChoices.Children.Add(button);
            }
        }
        AutoCalibrationLetterScroll.IsVisible = !AutoCalibrationLetterScroll.IsVisible;
    }

    private void SelectManualCalibrationLetterV065(string letter)
    {
        if (_autoCalibrationBusy || _autoCalibrationSourceFrame is null) return;
        var (width, height) = GetMeasurementCoordinateSize();
        double? scale = CalibrationPolicyV065.ManualScale(
            _autoCalibrationScan, letter, width, height);
        // A null scale from the policy leaves the current proposal unchanged.
        if (scale is not { } value) return;
        double diameter = AutoCalibrationEngine.MarkerDiametersMm[letter];
        // Diameter divided by scale gives the expected circle diameter in pixels. For example, 2
        // mm at 0.01 mm/px gives 200 px.
        SetAutoCalibrationProposal(letter, diameter, diameter / value, "MANUAL LETTER");
        // Any glyph candidate is cleared so that only the manual letter is offered for acceptance.
        _autoCalibrationGlyphCandidateMarker = null;
        _autoCalibrationGlyphCandidateReferenceDiameterMm = null;
        AutoCalibrationGlyphCandidateButton.IsVisible = false;
        AutoCalibrationReviewResultText.Foreground = Brush.Parse("#236A32");
        AutoCalibrationReviewResultText.Text = "Selected marker: " + letter
            + " · MANUAL LETTER";
        AutoCalibrationReviewDetailText.Text =
            $"20-circle pattern · Reference Ø {diameter:0.######} mm\n"
            + $"Detected circle Ø {_autoCalibrationScan!.SelectedCircle.Radius * 2d:0.0} image px\n"
            + $"Proposed scale: {value:0.########} mm/px\n"
            + "Check the printed letter and circle, then ACCEPT or CANCEL.";
        // A circle outside the safe box shows a warning and relabels the button to ACCEPT ANYWAY.
        // Accept remains enabled either way.
        bool safe = IsAutoCalibrationCircleInsideSafeBox(_autoCalibrationScan.SelectedCircle, _autoCalibrationScan);
        AutoCalibrationReviewWarningText.IsVisible = !safe;
        AutoCalibrationReviewWarningText.Text =
            "The circle is outside the green safe box. Check its full edge before accepting.";
        AutoCalibrationAcceptButton.Content = safe ? "ACCEPT " + letter : "ACCEPT " + letter + " ANYWAY";
        AutoCalibrationAcceptButton.IsEnabled = true;
        AutoCalibrationLetterScroll.IsVisible = false;
        StatusMessageText.Text = "Manual letter selected; calibration changes only after ACCEPT. "
            + "CANCEL preserves the previous calibration.";
        RedrawCalibrationOverlay();
    }

    private void CompleteCalibrationResolutionSwitchV065(double? previousScale, double previousWidth, long revision)
    {
        // A mismatched revision means another calibration change happened since this switch began,
        // so the stale conversion is dropped.
        if (revision != _calibrationChangeRevisionV065) return;
        // The previous scale is converted from the previous width to the new measurement width. A
        // null result leaves no calibration.
        _millimetresPerPixel = CalibrationPolicyV065.ConvertResolution(
            previousScale, previousWidth, GetMeasurementCoordinateSize().Width);
        RecalculateMeasurementResults();
        UpdateCalibrationControls();
        RedrawCalibrationOverlay();
        UpdateMeasurementStatus();
        SynchronizeInspectionWindow();
        // The note is appended to the existing status text only when a calibration survived the
        // conversion.
        if (_millimetresPerPixel is not null)
            StatusMessageText.Text += " Calibration retained by resolution conversion (same optics and horizontal FOV).";
    }
}
