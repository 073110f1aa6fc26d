/*
 * Connects and disconnects the microscope controller over the serial link from the main window,
 * keeping buttons, status text and camera controls in step. Connect refuses to overlap another
 * attempt, opens the first controller and reports progress to the UI thread. It enables motion
 * controls only once control is ready, then reapplies camera policy and may retry camera recovery.
 * Disconnect cancels autofocus, polling and LED safety work before closing the port, and reapplies
 * camera policy whether or not closing throws.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class MainWindow
{
    private async Task ConnectButton_ClickAsync(CancellationToken cancellationToken)
    {
        // Returns silently while a connect or USB reset is running or the port is already open, so
        // repeated clicks cannot start a second open.
        if (_connectInProgress || _usbResetInProgress || _serial.IsConnected)
        {
            return;
        }

        // A token that can never be cancelled, such as the default one, is swapped for the window
        // lifetime token so closing the window still aborts the open.
        if (!cancellationToken.CanBeCanceled)
        {
            cancellationToken = _windowLifetimeCancellation.Token;
        }

        // Captured before any await; the finally block uses this snapshot to decide whether camera
        // controls were locked and need restoring.
        var wasCameraRunning = _cameraRecoveryPendingAfterControllerReconnect;
        _connectInProgress = true;
        ConnectButton.IsEnabled = false;
        SetControlButtonsEnabled(false);
        if (wasCameraRunning)
        {
            SetCameraControls(true, false);
        }
        SetControllerState("CTRL Connecting", "#FFCC66");

        try
        {
            // Progress messages may be raised off the UI thread, so the text updates are posted to
            // the dispatcher.
            var progress = new Progress<string>(message => Dispatcher.UIThread.Post(() =>
            {
                StatusMessageText.Text = message;
                SetStartupInitializationStage("Connecting microscope controller", message);
            }));
            var verificationProgress = new Progress<UmControllerIdentity>(ApplyStartupIdentity);
            var controlReadyProgress = new Progress<UmControllerStatus>(ApplyControlReadyStatus);
            var status = await _serial.OpenFirstAsync(
                progress,
                cancellationToken,
                verificationProgress,
                controlReadyProgress);
            // Identity is applied again after the open returns, in case the progress callback has
            // not yet run.
            if (_serial.VerifiedIdentity is { } verified)
            {
                ApplyStartupIdentity(verified);
            }
            // Motion buttons stay disabled until Remote Mode is confirmed; until then the badge
            // shows the waiting state.
            SetControlButtonsEnabled(_serial.IsControlReady);
            ConnectButton.Content = "DISCONNECT";
            if (_serial.IsControlReady)
            {
                UpdateControllerBadge();
                StatusMessageText.Text = $"CP2102 initialized and control ready: {status.SerialNumber} on {status.PortName}";
                SetStartupInitializationStage("Microscope control ready", "Motor initialization is complete and Remote Mode is confirmed.");
            }
            else
            {
                SetControllerState("UM READY · CTRL WAIT", "#315C24");
                StatusMessageText.Text = $"CP2102 initialized: {status.SerialNumber} on {status.PortName}; Remote Mode is being confirmed in the background.";
                SetStartupInitializationStage("Motor initialization complete", $"CP2102 initialized on {status.PortName}; Remote Mode confirmation continues in the background.");
            }
            _lastVerifiedUmMicroscopeConnected = true;
            await ApplyCameraPolicyAfterControllerChangeAsync();
            if (_cameraRecoveryPendingAfterControllerReconnect)
            {
                var recovered = await RecoverCameraAfterControllerReconnectAsync(
                    "CONTROL CONNECT",
                    cancellationToken,
                    false);
                if (!recovered)
                {
                    StatusMessageText.Text = "CP2102 reconnected, but automatic Camera Refresh did not restore video; press Camera Refresh to retry.";
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation, puts the window back in the disconnected state
            // with the exception text.
            SetDisconnectedUi(ex.Message);
        }
        finally
        {
            _connectInProgress = false;
            ConnectButton.IsEnabled = true;
            // Camera controls are unlocked only if this method locked them and safe shutdown has
            // not begun.
            if (wasCameraRunning && !_safeShutdownStarted)
            {
                SetCameraControls(false, IsAnyCameraRunning);
            }
        }
    }

    private async Task DisconnectButton_ClickAsync()
    {
        RememberCameraForControllerReconnect();
        // Background focus, polling and LED safety tasks are cancelled and the LED flags cleared
        // before the port closes.
        CancelFullRangeAutofocus();
        _focusPollingCancellation?.Cancel();
        _ledPlusSafetyCancellation?.Cancel();
        _ledMinusSafetyCancellation?.Cancel();
        _ledPlusActive = false;
        _ledMinusActive = false;
        SetControlButtonsEnabled(false);
        ConnectButton.IsEnabled = false;
        StatusMessageText.Text = "Stopping motor and disconnecting CP2102...";

        try
        {
            await _serial.CloseAsync();
            SetDisconnectedUi("CP2102 disconnected safely.");
            _lastVerifiedUmMicroscopeConnected = false;
            await ApplyCameraPolicyAfterControllerChangeAsync();
        }
        catch (Exception ex)
        {
            // A failed close still leaves the UI disconnected and reapplies camera policy, showing
            // the error as a warning.
            SetDisconnectedUi($"Disconnect warning: {ex.Message}");
            _lastVerifiedUmMicroscopeConnected = false;
            await ApplyCameraPolicyAfterControllerChangeAsync();
        }
        finally
        {
            // Re-enabled in finally so the connect button is never left disabled after either
            // outcome.
            ConnectButton.IsEnabled = true;
        }
    }
}
