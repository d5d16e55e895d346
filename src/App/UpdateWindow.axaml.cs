/*
 * Shows an offered update and lets the user install it now or postpone. Both buttons first save
 * the auto-update checkbox. Update Now passes the update to the updater and shows percentage
 * progress. On success it marks the window accepted and calls the exit callback; on failure it
 * re-enables the buttons.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ClinicAgent.Core.Updater;
using ClinicAgent.Models;

namespace ClinicAgent.App;

public partial class UpdateWindow : Window
{
    private readonly AppConfig _config;
    private readonly AutoUpdater _updater;
    private readonly UpdateCheckResponse _update;
    private readonly Action _onExitForUpdate;

    /// <summary>
    /// Set true only after a successful download-and-apply, just before the exit callback runs.
    /// </summary>
    public bool UpdateAccepted { get; private set; }

    /// <summary>Parameterless constructor for Avalonia AOT/XAML loader requirement.</summary>
    public UpdateWindow()
    {
        InitializeComponent();
        // The fields stay null here, so the handlers must not run on a window built this way.
        _config = null!;
        _updater = null!;
        _update = null!;
        _onExitForUpdate = null!;
    }

    public UpdateWindow(AppConfig config, AutoUpdater updater, UpdateCheckResponse update, Action onExitForUpdate)
    {
        InitializeComponent();
        _config = config;
        _updater = updater;
        _update = update;
        _onExitForUpdate = onExitForUpdate;

        // ToString(3) keeps major.minor.build, e.g. 1.4.2.
        var currentVersion = AutoUpdater.CurrentVersion.ToString(3);
        VersionLabel.Text = $"v{currentVersion}  →  v{update.Version}";
        ReleaseNotesText.Text = string.IsNullOrWhiteSpace(update.ReleaseNotes)
            ? $"A new version of ZALVOZO Doctor Agent is available."
            : update.ReleaseNotes;
        AutoUpdateCheck.IsChecked = config.AutoUpdate;

        // A mandatory update hides Later, so Update Now is the only button left.
        if (update.Mandatory)
            LaterButton.IsVisible = false;
    }

    private async void OnUpdateNow(object? sender, RoutedEventArgs e)
    {
        _config.AutoUpdate = AutoUpdateCheck.IsChecked ?? false;
        _config.Save();

        // Disabling both buttons stops a second click from starting another download mid-run.
        UpdateButton.IsEnabled = false;
        LaterButton.IsEnabled = false;
        ProgressPanel.IsVisible = true;

        // Progress created on the UI thread posts its reports there; 100 or more switches the
        // label to extraction.
        var progress = new Progress<int>(pct =>
        {
            DownloadProgress.Value = pct;
            ProgressLabel.Text = pct >= 100 ? "Extracting update..." : $"Downloading... {pct}%";
        });

        var success = await _updater.DownloadAndApplyAsync(_update, progress);

        if (success)
        {
            ProgressLabel.Text = "Update ready — restarting...";
            UpdateAccepted = true;
            _onExitForUpdate();
        }
        else
        {
            ProgressLabel.Text = "Update failed. Please try again later.";
            // Re-enabled so the user can retry or postpone.
            UpdateButton.IsEnabled = true;
            LaterButton.IsEnabled = true;
        }
    }

    private void OnLater(object? sender, RoutedEventArgs e)
    {
        // The checkbox is saved here too, so the choice is kept even when the update is postponed.
        _config.AutoUpdate = AutoUpdateCheck.IsChecked ?? false;
        _config.Save();
        Close();
    }
}
