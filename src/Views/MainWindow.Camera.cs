/*
 * Manages the camera image-quality panel inside the main window by swapping it with the camera
 * home panel and routing read, apply and reset requests to shared helpers. Closing is a two-step
 * confirmation whenever values are still unapplied. `_cameraIqDirty` and
 * `_cameraIqCloseReminderShown` carry that state between clicks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Buffers;
using System.Net.Http;
using PelveNex.Imaging;
using PelveNex.Models;
using PelveNex.Services;
using ZXing;
using ZXing.QrCode;

namespace PelveNex.Views;

public partial class MainWindow
{
    private void ResetCameraWorkspaceToHome()
    {
        CameraIqPanel.IsVisible = false;
        CameraHomePanel.IsVisible = true;
    }

    private async void OnCameraIqClick(
        object? sender,
        RoutedEventArgs e)
    {
        // Opening is ignored with no selected source or while another camera operation runs, so
        // the panel is shown only when there is something to read from.
        if (_selectedCameraSource is null
            || _cameraOperationInProgress)
        {
            return;
        }

        // Each opening starts with the reminder cleared, so the first close of this session is the
        // one that warns.
        _cameraIqCloseReminderShown = false;
        CameraHomePanel.IsVisible = false;
        CameraIqPanel.IsVisible = true;
        await ReadSelectedCameraIqAsync();
    }

    private void OnCameraIqCloseClick(
        object? sender,
        RoutedEventArgs e)
    {
        // The first close with unapplied values only warns and sets the reminder flag. The second
        // close reaches the discard branch below.
        if (_cameraIqDirty
            && !_cameraIqCloseReminderShown)
        {
            _cameraIqCloseReminderShown = true;
            CameraIqStatusText.Text =
                "Values have not been applied. Press APPLY to use them, or press BACK/CLOSE again to discard them.";
            StatusMessageText.Text =
                "CAM IQ: Press APPLY before leaving, or leave again to discard.";
            return;
        }

        if (_cameraIqDirty)
        {
            _cameraIqDirty = false;
            StatusMessageText.Text =
                "CAM IQ: Unapplied values discarded.";
        }
        else
        {
            StatusMessageText.Text =
                "CAM: Image Quality panel closed.";
        }

        // The reminder flag is cleared on every real close so a later session warns again.
        _cameraIqCloseReminderShown = false;
        CameraIqPanel.IsVisible = false;
        CameraHomePanel.IsVisible = true;
    }

    private async void OnCameraIqReadClick(
        object? sender,
        RoutedEventArgs e)
    {
        await ReadSelectedCameraIqAsync();
    }

    private async void OnCameraIqApplyClick(
        object? sender,
        RoutedEventArgs e)
    {
        await ApplyCameraIqAsync();
    }

    private void OnCameraIqResetClick(
        object? sender,
        RoutedEventArgs e)
    {
        // Without a loaded profile there is nothing to default, and during a busy read or apply
        // the panel must not be overwritten.
        if (_cameraIqProfile is null
            || _cameraIqBusy)
        {
            return;
        }

        // This method only refills the panel from the defaulted profile and marks it pending. No
        // value is applied to the camera here.
        _cameraIqProfile = _cameraIqProfile.WithDefaults();
        PopulateCameraIqPanel(_cameraIqProfile);
        MarkCameraIqPending(
            "Factory/default values loaded");
    }
}
