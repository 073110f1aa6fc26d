/*
 * Exercises the controller panel and full-range autofocus from the main window. Each test opens a
 * StandInWindow and waits for the controller badge to read CTRL READY. It then holds or clicks
 * buttons and polls the shown focus position, LED level and status texts. A move is detected as a
 * position change of more than 500 steps, and a stop is confirmed by Standing, which needs two
 * READ STATUS results 300 ms apart to agree. The device's state is read from the file named by
 * UMVIEWER_STUB_STATE, and its sharpest focus can be set through UMVIEWER_STUB_SHARP_FOCUS.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;

namespace PelveNex.Tests;

/// <summary>J24 (the CTRL panel) and J25 (F-AF) with the controller and UVC camera stand-ins.</summary>
public class ControllerJobsTests
{
    [AvaloniaFact]
    public async Task CtrlPanelDrivesFocusLedAutofocusStopResetAndStatus()
    {
        await using var s = await StandInWindow.OpenAsync();
        await s.WaitUntilAsync(() => s.Text("ControllerBadgeText") == "CTRL READY", "control ready");
        s.Click("ControlMainButton");
        // A fresh READ STATUS gives the baseline position for the 500-step movement check.
        int start = await ReadStatus(s);

        // Z+ held lowers the position and stops on release.
        Hold(s, "TopZPlusButton");
        // Passing 500 steps below the start shows the motor kept running while the button was
        // held, not that it made a single step.
        await s.WaitUntilAsync(() => Focus(s) < start - 500, "Z+ moving");
        Up(s, "TopZPlusButton");
        int stopped = await Standing(s);

        // Z− held raises it until the window loses focus.
        Hold(s, "TopZMinusButton");
        await s.WaitUntilAsync(() => Focus(s) > stopped + 500, "Z− moving");
        // Hiding the window deactivates it, which must stop the move even though the mouse button
        // is still down.
        s.Window.Hide();
        await s.WaitUntilAsync(() => s.Text("StatusMessageText") == "Motor stopped because the window lost focus", "stop on deactivation");
        s.Window.Show();
        stopped = await Standing(s);
        // Released only after the stop is confirmed, so the release cannot be what stopped the
        // motor.
        Up(s, "TopZMinusButton");

        // STOP ends a held move.
        Hold(s, "PanelZMinusButton");
        await s.WaitUntilAsync(() => Focus(s) > stopped + 500, "Z− moving");
        s.Click("StopButton");
        await Standing(s);
        Up(s, "PanelZMinusButton");

        // AF ends at the stand-in's sharpest position.
        s.Click("PanelAfButton");
        // Waits for exactly 30000.
        await s.WaitUntilAsync(() => Focus(s) == 30000, "hardware AF");
        Assert.Contains("POSITION 30000", s.Text("ControllerHeaderFocusText"));

        // LED+ and LED− ramp the level; LED MODE steps the mode.
        int led = Led(s);
        Hold(s, "PanelLedPlusButton");
        await s.WaitUntilAsync(() => Led(s) > led, "LED+ ramp");
        Up(s, "PanelLedPlusButton");
        led = Led(s);
        Hold(s, "PanelLedMinusButton");
        await s.WaitUntilAsync(() => Led(s) < led, "LED− ramp");
        Up(s, "PanelLedMinusButton");
        Assert.True(s.Control<Button>("PanelLedModeButton").IsEnabled);
        s.Click("PanelLedModeButton");
        await s.WaitUntilAsync(() => s.Text("PanelLedModeText") == "MOD M1", "LED mode");
        // The mode change reaches the device, whose state file records ledmode=1.
        Assert.Contains("ledmode=1", File.ReadAllText(Environment.GetEnvironmentVariable("UMVIEWER_STUB_STATE")!));

        // DISCONNECT and CONNECT.
        s.Click("ConnectButton");
        await s.WaitUntilAsync(() => s.Text("ControllerBadgeText") == "CTRL Disconnected", "disconnect");
        // While disconnected, the position reads "--" and the jog buttons are disabled.
        Assert.Equal("--", s.Text("FocusPositionText"));
        Assert.False(s.Control<Button>("TopZPlusButton").IsEnabled);
        s.Click("ConnectButton");
        await s.WaitUntilAsync(() => s.Text("ControllerBadgeText") == "CTRL READY" && s.Text("FocusPositionText") == "30000" &&
            s.Control<Button>("ConnectButton").IsEnabled, "reconnect");

        // USB RESET releases both devices and brings them back.
        // The details are rewritten with the full status only once control is ready again.
        s.Control<TextBlock>("ControllerDetailsText").Text = "";
        s.Click("UsbResetButton");
        // The camera badge leaving CAM Live proves the reset released the camera before both
        // devices return.
        await s.WaitUntilAsync(() => s.Text("CameraBadgeText") != "CAM Live", "camera released");
        await s.WaitUntilAsync(() => s.Text("ControllerDetailsText")!.Contains("REMOTE ON") &&
            s.Text("ControllerBadgeText") == "CTRL READY" && s.Text("CameraBadgeText") == "CAM Live", "reconnect after reset");
        Assert.True(s.Control<Button>("TopZPlusButton").IsEnabled);
    }

    [AvaloniaFact]
    public async Task ConnectWithNoControllerReportsTheFailureAndTheWindowStaysUsable()
    {
        await using var s = await StandInWindow.OpenAsync(camera: null, controller: false, waitForLive: false);
        var connect = s.Control<Button>("ConnectButton");
        // Waits out the startup scan: CONNECT enabled and the badge at CTRL Disconnected.
        await s.WaitUntilAsync(() => connect.IsEnabled && s.Text("ControllerBadgeText") == "CTRL Disconnected", "startup scan");
        // Cleared so the wait below can only match a message from this CONNECT.
        s.Control<TextBlock>("StatusMessageText").Text = "";
        s.Click("ConnectButton");
        await s.WaitUntilAsync(() => s.Text("StatusMessageText")!.StartsWith("No microscope controller answered: "), "the failure");
        Assert.True(connect.IsEnabled);
        Assert.Equal("CONNECT", connect.Content);
        s.Click("ControlMainButton");
        // The tools panel still opens, so a failed connect leaves the window usable.
        Assert.True(s.Control<Control>("ControlToolsPanel").IsVisible);
    }

    [AvaloniaFact]
    public async Task FullRangeAfEndsAtTheSharpestPositionAndCancelStopsIt()
    {
        // Set before the window opens and cleared in finally, so only this test's device takes
        // 41230 as its sharpest position.
        Environment.SetEnvironmentVariable("UMVIEWER_STUB_SHARP_FOCUS", "41230");
        try
        {
            await using var s = await StandInWindow.OpenAsync();
            await s.WaitUntilAsync(() => s.Text("ControllerBadgeText") == "CTRL READY", "control ready");
            s.Click("TopFullRangeAfButton");
            Assert.StartsWith("ROI SETUP", s.Text("TopFullRangeAfStageText"));
            s.Click("TopFullRangeAfStartButton");
            // Cancel is pressed during stage 2 of 5, the coarse sweep, while the motor is moving.
            await s.WaitUntilAsync(() => s.Text("TopFullRangeAfStageText")!.StartsWith("2/5"), "coarse sweep");
            s.Click("TopFullRangeAfCancelButton");
            await s.WaitUntilAsync(() => s.Text("TopFullRangeAfStageText")!.StartsWith("CANCELLED"), "cancel");
            await Standing(s);
            Assert.True(s.Control<Button>("TopFullRangeAfButton").IsVisible);

            s.Click("TopFullRangeAfButton");
            s.Click("TopFullRangeAfStartButton");
            // Allows 300 s for the full sweep. The end position must then lie within ±20 steps of
            // 41230.
            await s.WaitUntilAsync(() => s.Text("StatusMessageText")!.StartsWith("FULL RANGE AF complete"), "the sweep", 300);
            Assert.InRange(Focus(s), 41230 - 20, 41230 + 20);
        }
        finally
        {
            Environment.SetEnvironmentVariable("UMVIEWER_STUB_SHARP_FOCUS", null);
        }
    }

    /// <summary>
    /// Returns -1 when the text is not an integer, such as "--" while disconnected, so comparisons
    /// fail and polling continues.
    /// </summary>
    private static int Focus(StandInWindow s) => int.TryParse(s.Text("FocusPositionText"), out int value) ? value : -1;

    private static int Led(StandInWindow s) =>
        Regex.Match(s.Text("ControllerDetailsText") ?? "", @"LED\s+(\d+)/") is { Success: true } m ? int.Parse(m.Groups[1].Value) : -1;

    private static async Task<int> ReadStatus(StandInWindow s)
    {
        // Cleared so the wait below matches this read's result and not an older one.
        s.Control<TextBlock>("ControllerDetailsText").Text = "";
        s.Click("ReadStatusButton");
        await s.WaitUntilAsync(() => s.Text("ControllerDetailsText")!.Contains("REMOTE ON"), "READ STATUS");
        return Focus(s);
    }

    /// <summary>The focus position once two status reads 300 ms apart agree: the motor stands.</summary>
    private static async Task<int> Standing(StandInWindow s)
    {
        // The 300 ms gaps let a motor that is still coasting show a different position on the
        // second read, which fails the assertion.
        await Task.Delay(300);
        int first = await ReadStatus(s);
        await Task.Delay(300);
        Assert.Equal(first, await ReadStatus(s));
        return first;
    }

    private static Point Centre(StandInWindow s, string name)
    {
        var button = s.Control<Button>(name);
        // Headless MouseDown and MouseUp take window points, so the button's centre is translated
        // into window coordinates.
        return button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), s.Window)!.Value;
    }

    /// <summary>
    /// A real pointer press keeps press-and-hold handlers running until Up, which a raised Click
    /// event would not do.
    /// </summary>
    private static void Hold(StandInWindow s, string name) => s.Window.MouseDown(Centre(s, name), MouseButton.Left);

    private static void Up(StandInWindow s, string name) => s.Window.MouseUp(Centre(s, name), MouseButton.Left);
}
