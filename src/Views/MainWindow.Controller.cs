/*
 * Runs a staged USB reset of the microscope hardware from the UI thread. It cancels background
 * focus and LED work, stops the motor and LEDs, stops every camera backend and closes the serial
 * port. After a half-second pause it reopens the controller and, if a live camera was running,
 * restores it. The step messages are written into the status line as it goes. Guard flags block
 * re-entry and any reset once safe shutdown has begun, and the finally block rebuilds button state
 * from the hardware state actually reached.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class MainWindow
{
    private async void UsbResetAsync()
    {
        // Returns at once when a reset is already running or shutdown has started, so a second
        // click cannot interleave with the awaits below.
        if (_usbResetInProgress || _safeShutdownStarted || _closingAfterSafeShutdown)
            return;

        // A full-range focus search owns the camera thread while it runs;
        // cancel it before the reset.
        CancelFullRangeAutofocus();

        // A loaded file on screen does not count as a running camera; only a live camera is
        // remembered for restoration after the controller comes back.
        var cameraWasRunning = IsAnyCameraRunning && !_loadedMediaActive;
        if (cameraWasRunning)
            RememberCameraForControllerReconnect();

        // Set before the first await so the guard above sees it on any re-entrant call.
        _usbResetInProgress = true;
        UsbResetButtonText.Text = "RESETTING";
        ConnectButton.IsEnabled = false;
        SetControlButtonsEnabled(false);
        SetCameraControls(true, false);
        SetControllerState("USB RESET", "#D17725");
        StatusMessageText.Text = "USB RESET 1/4 — stopping motor, LED keys, UVC and CP2102...";

        var reconnectedController = false;
        // Starts true when no camera needs restoring, so the final message then depends on the
        // controller alone; for example, with no camera and a successful reopen it reads "CP2102
        // and camera are ready".
        var cameraReconnected = !cameraWasRunning;
        try
        {
            _focusPollingCancellation?.Cancel();
            _ledPlusSafetyCancellation?.Cancel();
            _ledMinusSafetyCancellation?.Cancel();
            // Clearing the jog and LED latches keeps a held key from resuming motion after the
            // port reopens.
            _zPlusActive = false;
            _zMinusActive = false;
            _ledPlusActive = false;
            _ledMinusActive = false;

            // Stop motor and LED before the serial port is released for reset.
            if (_serial.IsControlReady)
            {
                // A failed stop command is ignored so the camera and port are still released.
                try { await _serial.StopAllAsync(); }
                catch { }
            }

            // clearImage false keeps the last frame on screen during the reset.
            await StopAllCameraBackendsAsync(clearImage: false);
            await _serial.CloseAsync();
            SetDisconnectedUi(
                "USB devices released for reinitialization.");

            StatusMessageText.Text = "USB RESET 2/4 — allowing the USB interfaces to settle...";
            await Task.Delay(500);

            StatusMessageText.Text = "USB RESET 3/4 — reconnecting the microscope controller...";
            try
            {
                var progress = new Progress<string>(message => Dispatcher.UIThread.Post(
                    () => StatusMessageText.Text = message));
                var identityProgress = new Progress<UmControllerIdentity>(
                    ApplyStartupIdentity);
                var controlReady = new Progress<UmControllerStatus>(
                    ApplyControlReadyStatus);
                var status = await _serial.OpenFirstAsync(
                    progress,
                    _windowLifetimeCancellation.Token,
                    identityProgress,
                    controlReady);
                var identity = _serial.VerifiedIdentity;
                if (identity is not null)
                    ApplyStartupIdentity(identity);
                reconnectedController = true;
                _lastVerifiedUmMicroscopeConnected = true;
                ConnectButton.Content = "DISCONNECT";
                if (_serial.IsControlReady)
                    UpdateControllerBadge();
                else
                {
                    SetControllerState("UM READY · CTRL WAIT", "#315C24");
                    StatusMessageText.Text = "CP2102 initialized: " + status.SerialNumber + "; "
                        + "Remote Mode confirmation continues in the background.";
                }
            }
            catch (Exception ex)
            {
                // Controller failure is caught here so the camera restore and calibration reset
                // below still run.
                SetDisconnectedUi("Controller reconnect failed: " + ex.Message);
            }

            StatusMessageText.Text = cameraWasRunning
                ? "USB RESET 4/4 — refreshing and restoring the camera..."
                : "USB RESET 4/4 — controller reinitialization complete.";
            if (cameraWasRunning)
            {
                cameraReconnected = await RecoverCameraAfterControllerReconnectAsync(
                    "USB RESET",
                    _windowLifetimeCancellation.Token);
            }

            // Calibration is dropped whatever the reconnect outcome, because the devices were
            // reinitialized.
            InvalidateCalibration("USB camera/controller reset");
            // Combines both outcomes. For example, controller reopened but camera restore returned
            // false gives "camera reconnect needs attention".
            StatusMessageText.Text = reconnectedController && cameraReconnected
                ? "USB RESET complete — CP2102 and camera are ready."
                : reconnectedController
                    ? "USB RESET complete — CP2102 is ready; camera reconnect needs attention."
                    : cameraReconnected
                        ? "USB RESET complete — camera is ready; CP2102 reconnect needs attention."
                        : "USB RESET ended safely, but hardware reconnect did not complete.";
        }
        catch (Exception ex)
        {
            StatusMessageText.Text = "USB RESET failed safely: " + ex.Message;
            ControllerDetailsText.Text = ex.ToString();
        }
        finally
        {
            // Cleared unconditionally, since the camera recovery path may have left it set when it
            // threw.
            _cameraOperationInProgress = false;
            _usbResetInProgress = false;
            UsbResetButtonText.Text = "USB RESET";
            // Stays disabled if safe shutdown began while the reset was awaiting.
            ConnectButton.IsEnabled = !_safeShutdownStarted;
            SetControlButtonsEnabled(_serial.IsControlReady);
            SetCameraControls(false, IsAnyCameraRunning);
            if (_serial.IsControlReady)
                UpdateControllerBadge();
        }
    }

}
