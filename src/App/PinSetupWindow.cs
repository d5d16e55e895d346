/*
 * A dialog for setting, changing or removing the app PIN, which is kept in AppConfig only as a
 * hash, along with the lock timeout. When a PIN exists, the constructor shows the current-PIN
 * field and the remove button. It also preselects the stored timeout. Save and remove both check
 * the hashed current PIN against the stored hash, call Save, and close with true. Cancel closes
 * with false.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ClinicAgent.Models;
using System.Linq;

namespace ClinicAgent.App;

/// <summary>
/// Dialog to set or change the app PIN.
/// </summary>
public partial class PinSetupWindow : Window
{
    private readonly AppConfig _config;

    public PinSetupWindow()
    {
        InitializeComponent();
    }

    public PinSetupWindow(AppConfig config)
    {
        InitializeComponent();
        _config = config;

        // If PIN already set, show current PIN field and remove button
        if (_config.HasPin)
        {
            CurrentPinPanel.IsVisible = true;
            RemoveButton.IsVisible = true;
        }

        // Set timeout selection
        var timeout = _config.PinLockTimeoutMinutes;
        // Picks the item whose Tag text equals the stored minutes, so a timeout of 5 selects the
        // item tagged "5". If no Tag matches, the selection is left unchanged.
        for (var i = 0; i < TimeoutBox.Items.Count; i++)
        {
            var item = TimeoutBox.Items[i] as ComboBoxItem;
            if (item?.Tag?.ToString() == timeout.ToString())
            {
                TimeoutBox.SelectedIndex = i;
                break;
            }
        }
    }

    private void OnSave(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // If changing PIN, verify current first
        if (_config.HasPin)
        {
            // The entry is trimmed before hashing, just as the new PIN is, so both hashes are
            // built from the same form of input.
            var currentHash = PinLockWindow.HashPin(CurrentPinBox.Text?.Trim() ?? "");
            if (currentHash != _config.PinHash)
            {
                ShowError("Current PIN is incorrect.");
                return;
            }
        }

        var newPin    = NewPinBox.Text?.Trim() ?? "";
        var confirmPin = ConfirmPinBox.Text?.Trim() ?? "";

        if (newPin.Length < 4 || newPin.Length > 6)
        {
            ShowError("PIN must be 4-6 digits.");
            return;
        }
        // The length check runs first, so "12a4" passes it and is then rejected here.
        if (!newPin.All(char.IsDigit))
        {
            ShowError("PIN must contain only digits.");
            return;
        }
        if (newPin != confirmPin)
        {
            ShowError("PINs do not match.");
            return;
        }

        _config.PinHash = PinLockWindow.HashPin(newPin);

        // Save timeout
        if (TimeoutBox.SelectedItem is ComboBoxItem timeoutItem &&
            int.TryParse(timeoutItem.Tag?.ToString(), out var mins))
            _config.PinLockTimeoutMinutes = mins;

        // The timeout changes only when the selected Tag parses as an int. Otherwise the previous
        // value is saved.
        _config.Save();
        Close(true);
    }

    private void OnRemovePin(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The remove button is shown only when a PIN exists, so this check always compares against
        // a real stored hash.
        var currentHash = PinLockWindow.HashPin(CurrentPinBox.Text?.Trim() ?? "");
        if (currentHash != _config.PinHash)
        {
            ShowError("Enter your current PIN to remove it.");
            return;
        }
        _config.PinHash = null;
        _config.Save();
        Close(true);
    }

    private void OnCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close(false);

    private void ShowError(string msg)
    {
        ErrorText.Text = msg;
        ErrorText.IsVisible = true;
    }
}
