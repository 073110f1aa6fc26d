/*
 * Builds, entirely in code and without bindings, a modal window for choosing how a VIX workspace
 * is restored. The constructor takes display text plus two flags: one enables or disables the
 * state-only image option, the other the hardware restore checkbox, and each flag also picks the
 * matching tooltip and hint. The caller shows the window and takes its boolean result, which is
 * true from RESTORE and false from CANCEL. It then reads LoadSavedImageAndLock and
 * RestoreMicroscopeSettings, which return the controls' check state at the moment they are read.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace PelveNex.Views;

public sealed class VixLoadOptionsDialog : Window
{
    private readonly RadioButton _loadAndLock;
    private readonly RadioButton _stateOnly;
    private readonly CheckBox _restoreMicroscope;

    /// <summary>
    /// When false, the state-only option was chosen, because both radio buttons share group
    /// VixImageMode and this one starts checked.
    /// </summary>
    public bool LoadSavedImageAndLock => _loadAndLock.IsChecked == true;
    /// <summary>
    /// A null (indeterminate) state counts as false, and the box cannot be ticked while disabled
    /// because it starts unchecked.
    /// </summary>
    public bool RestoreMicroscopeSettings => _restoreMicroscope.IsChecked == true;

    public VixLoadOptionsDialog(string fileName,
                                string savedMicroscope,
                                string currentMicroscope,
                                bool sameMicroscopeAndMode,
                                bool hasCurrentImage)
    {
        Title = "VIX LOAD options";
        Width = 560;
        // The width is fixed while the height fits the content, so wrapped long names or hints
        // make the window taller rather than wider.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Brushes.White;

        var root = new StackPanel { Margin = new Thickness(20), Spacing = 10 };
        root.Children.Add(new TextBlock
        {
            Text = fileName,
            FontWeight = FontWeight.Bold,
            FontSize = 16,
            TextWrapping = TextWrapping.Wrap
        });
        root.Children.Add(new TextBlock
        {
            Text = "Choose how this VIX workspace should be restored.",
            Foreground = Brush.Parse("#555555")
        });

        // Checked by default so a valid image mode is already selected even when the state-only
        // option is disabled.
        _loadAndLock = new RadioButton
        {
            Content = "LOAD SAVED IMAGE & LOCK",
            GroupName = "VixImageMode",
            IsChecked = true,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 2, 0, 4)
        };
        ToolTip.SetTip(_loadAndLock,
            "Use the VIX original image as a frozen working image and restore its workspace.");

        // Disabled when hasCurrentImage is false, which leaves load-and-lock as the only
        // selectable mode.
        _stateOnly = new RadioButton
        {
            Content = "RESTORE STATE ONLY — keep current Live / image",
            GroupName = "VixImageMode",
            IsEnabled = hasCurrentImage,
            Margin = new Thickness(0, 2, 0, 2)
        };
        ToolTip.SetTip(_stateOnly, hasCurrentImage
            ? "Restore compatible software state without replacing the current image."
            : "Unavailable because there is no current Live or opened image.");

        var imageChoice = new StackPanel { Spacing = 4 };
        imageChoice.Children.Add(_loadAndLock);
        imageChoice.Children.Add(_stateOnly);
        root.Children.Add(new GroupBox
        {
            Header = "Image and software state",
            Padding = new Thickness(10),
            Content = imageChoice
        });

        var microscopePanel = new StackPanel { Spacing = 4 };
        microscopePanel.Children.Add(new TextBlock
        {
            Text = "VIX: " + savedMicroscope,
            TextWrapping = TextWrapping.Wrap
        });
        microscopePanel.Children.Add(new TextBlock
        {
            Text = "Current: " + currentMicroscope,
            TextWrapping = TextWrapping.Wrap
        });

        // Off by default even when enabled, so hardware is only touched when the user explicitly
        // ticks it and sameMicroscopeAndMode was true.
        _restoreMicroscope = new CheckBox
        {
            Content = "RESTORE saved Focus and LED settings",
            IsChecked = false,
            IsEnabled = sameMicroscopeAndMode,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 5, 0, 0)
        };
        ToolTip.SetTip(_restoreMicroscope, sameMicroscopeAndMode
            ? "Optional and OFF by default. Selecting this can move Z to the saved Focus Position and change LED settings."
            : "Unavailable because the saved and current microscope model/mode do not match.");
        microscopePanel.Children.Add(_restoreMicroscope);
        // The hint and its colour follow the same flag as the checkbox: green text explains the
        // enabled option, red text explains why it is disabled.
        microscopePanel.Children.Add(new TextBlock
        {
            Text = sameMicroscopeAndMode
                ? "Model and mode match. Check the option above when the microscope should return to the saved Focus Position. AF is never started."
                : "Hardware restore is disabled because model/mode differ or no verified microscope is connected.",
            Margin = new Thickness(20, 2, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush.Parse(sameMicroscopeAndMode ? "#4C7034" : "#A84C3C")
        });
        root.Children.Add(new GroupBox
        {
            Header = "Microscope",
            Padding = new Thickness(10),
            Content = microscopePanel
        });

        var cancel = new Button { Content = "CANCEL", MinWidth = 90, Height = 34 };
        var restore = new Button
        {
            Content = "RESTORE",
            MinWidth = 100,
            Height = 34,
            Background = Brush.Parse("#D8B36E"),
            FontWeight = FontWeight.SemiBold
        };
        // The bool passed to Close becomes the dialog result the caller receives, so only RESTORE
        // yields true.
        cancel.Click += (_, _) => Close(false);
        restore.Click += (_, _) => Close(true);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 4, 0, 0)
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(restore);
        root.Children.Add(buttons);

        Content = root;
    }
}
