using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ClinicAgent.Core.ApiClient;
using ClinicAgent.Core.Dicom;
using ClinicAgent.Core.FolderWatcher;
using ClinicAgent.Core.Updater;
using ClinicAgent.Models;
using Serilog;

namespace ClinicAgent.App;

/// <summary>
/// The agent's main window: the clinic, each profile's watch status, the last upload and the
/// actions.
/// </summary>
public partial class MainWindow : Window
{
    private readonly AppConfig _config = null!;
    private readonly LansaZaApiClient _apiClient = null!;
    private readonly RvgFolderWatcher _watcher = null!;
    private readonly DicomServerManager _dicom = null!;
    private readonly AutoUpdater _updater = null!;

    /// <summary>Raised after Log Out has cleared the saved login, before the window closes.</summary>
    public event Action? LoggedOut;

    public MainWindow()
    {
        InitializeComponent();
    }

    public MainWindow(AppConfig config, LansaZaApiClient apiClient, RvgFolderWatcher watcher,
        DicomServerManager dicom, AutoUpdater updater)
    {
        InitializeComponent();
        _config = config;
        _apiClient = apiClient;
        _watcher = watcher;
        _dicom = dicom;
        _updater = updater;

        ClinicNameText.Text = config.ClinicName ?? "Clinic";
        RefreshProfiles();
        if (config.Profiles.Count > 0) ProfilesList.SelectedIndex = 0;

        _watcher.ProfileWatchStatusChanged += OnWatchStatusChanged;
        _watcher.FileUploaded += OnFileUploaded;
        _dicom.FileUploaded += OnFileUploaded;
        Closed += (_, _) =>
        {
            _watcher.ProfileWatchStatusChanged -= OnWatchStatusChanged;
            _watcher.FileUploaded -= OnFileUploaded;
            _dicom.FileUploaded -= OnFileUploaded;
        };
    }

    private RvgProfile? SelectedProfile =>
        ProfilesList.SelectedIndex >= 0 && ProfilesList.SelectedIndex < _config.Profiles.Count
            ? _config.Profiles[ProfilesList.SelectedIndex]
            : null;

    private void OnWatchStatusChanged(string profileName, bool watching) => Dispatcher.UIThread.Post(RefreshProfiles);

    private void OnFileUploaded(string fileName, bool matched, string? documentId) =>
        Dispatcher.UIThread.Post(() => LastUploadText.Text =
            $"Last upload: {fileName} — {(matched ? "matched to a patient" : "not matched")}");

    private void RefreshProfiles()
    {
        var selected = ProfilesList.SelectedIndex;
        ProfilesList.ItemsSource = _config.Profiles.Select(p =>
        {
            var status = !p.IsEnabled ? "Disabled"
                : _watcher.GetProfileStatus(p.Name) switch
                {
                    true => "Watching " + p.WatchFolder,
                    false => "Waiting for folder " + p.WatchFolder,
                    null => "Not started"
                };
            if (p.IsEnabled && p.DicomEnabled) status += $"  |  DICOM port {p.DicomPort}";
            if (p.IsEnabled && p.DicomWorklistEnabled) status += $"  |  Worklist port {p.DicomWorklistPort}";
            return $"{p.Name}\n{status}";
        }).ToList();
        ProfilesList.SelectedIndex = selected;
        NoProfilesText.IsVisible = _config.Profiles.Count == 0;
    }

    private void OnCapture(object? sender, RoutedEventArgs e) => new CaptureWindow(_config, _apiClient).Show();

    private async void OnOpenXray(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open X-Ray",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("X-ray Images")
                {
                    Patterns = ["*.jpg", "*.jpeg", "*.png", "*.bmp", "*.dcm"]
                }
            ]
        });
        if (files.Count == 0) return;
        new XrayViewerWindow(files[0].Path.LocalPath, _config, _apiClient, SelectedProfile?.MmPerPixel ?? 0).Show();
    }

    private void OnRecentUploads(object? sender, RoutedEventArgs e) => new RecentUploadsWindow(_apiClient).Show();

    private async void OnCalibrate(object? sender, RoutedEventArgs e)
    {
        if (SelectedProfile is not { } profile)
        {
            StatusText.Text = "Select a profile to calibrate.";
            return;
        }
        var result = await new BlockCalibrationWindow(profile.SensorWidthMm, profile.SensorHeightMm)
            .ShowDialog<float?>(this);
        if (result is > 0)
        {
            profile.MmPerPixel = result.Value;
            _config.Save();
            StatusText.Text = $"{profile.Name} calibrated: {result.Value:F4} mm/px";
        }
    }

    private async void OnPinSetup(object? sender, RoutedEventArgs e) =>
        await new PinSetupWindow(_config).ShowDialog<bool>(this);

    private async void OnCheckUpdates(object? sender, RoutedEventArgs e) => await CheckForUpdatesAsync(automatic: false);

    /// <summary>
    /// Asks the platform for an update. With AutoUpdate on, an automatic check applies it at once;
    /// otherwise UpdateWindow offers it.
    /// </summary>
    public async Task CheckForUpdatesAsync(bool automatic)
    {
        StatusText.Text = "Checking for updates...";
        var update = await _updater.CheckForUpdateAsync();
        if (update == null)
        {
            StatusText.Text = automatic ? "" : $"You have the latest version ({AutoUpdater.CurrentVersion.ToString(3)}).";
            return;
        }

        StatusText.Text = $"Version {update.Version} is available.";
        if (automatic && _config.AutoUpdate)
        {
            if (await _updater.DownloadAndApplyAsync(update, new Progress<int>()))
                ExitForUpdate();
            return;
        }
        new UpdateWindow(_config, _updater, update, ExitForUpdate).Show();
    }

    private static void ExitForUpdate() =>
        (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();

    private async void OnLogOut(object? sender, RoutedEventArgs e)
    {
        try
        {
            await _apiClient.LogoutAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Log out failed");
        }
        _watcher.Stop();
        _dicom.Stop();
        Log.Information("Logged out");
        LoggedOut?.Invoke();
        Close();
    }
}
