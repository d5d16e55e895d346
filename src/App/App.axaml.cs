using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ClinicAgent.Core.ApiClient;
using ClinicAgent.Core.Dicom;
using ClinicAgent.Core.FolderWatcher;
using ClinicAgent.Core.Updater;
using ClinicAgent.Models;

namespace ClinicAgent.App;

/// <summary>
/// The start: creates the agent's parts once, then shows the login, the PIN lock or the main
/// window, and locks the app after the idle time-out.
/// </summary>
public partial class App : Application
{
    private IClassicDesktopStyleApplicationLifetime _desktop = null!;
    private AppConfig _config = null!;
    private LansaZaApiClient _apiClient = null!;
    private RvgFolderWatcher _watcher = null!;
    private DicomServerManager _dicom = null!;
    private AutoUpdater _updater = null!;
    private DateTime _lastInput = DateTime.UtcNow;
    private bool _locked;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _desktop = desktop;
            _config = AppConfig.Load();
            _apiClient = new LansaZaApiClient(_config);
            var hashStore = new UploadedHashStore();
            _watcher = new RvgFolderWatcher(_config, _apiClient, hashStore);
            _dicom = new DicomServerManager(_config, _apiClient, hashStore);
            _updater = new AutoUpdater(_config);
            DicomServerManager.Initialize();

            _watcher.UnmatchedFileNeedsLinking += ShowLinker;
            _dicom.UnmatchedFileNeedsLinking += ShowLinker;
            desktop.Exit += (_, _) =>
            {
                _watcher.Dispose();
                _dicom.Dispose();
            };

            // Any pointer or key input in any window counts as activity for the idle lock.
            InputElement.PointerMovedEvent.AddClassHandler<Window>((_, _) => _lastInput = DateTime.UtcNow, handledEventsToo: true);
            InputElement.PointerPressedEvent.AddClassHandler<Window>((_, _) => _lastInput = DateTime.UtcNow, handledEventsToo: true);
            InputElement.KeyDownEvent.AddClassHandler<Window>((_, _) => _lastInput = DateTime.UtcNow, handledEventsToo: true);
            DispatcherTimer.Run(() => { CheckIdle(); return true; }, TimeSpan.FromSeconds(5));

            if (string.IsNullOrEmpty(_config.AuthToken))
                ShowLogin();
            else if (_config.HasPin)
                ShowLock(OpenAgent);
            else
                OpenAgent();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void ShowLogin()
    {
        var loggedIn = false;
        var login = new LoginWindow(_config, _apiClient);
        login.LoginSucceeded += () =>
        {
            loggedIn = true;
            OpenAgent();
        };
        login.Closed += (_, _) =>
        {
            if (!loggedIn) _desktop.Shutdown();
        };
        _desktop.MainWindow = login;
        login.Show();
    }

    /// <summary>Shows the PIN lock; closing it still locked exits the app.</summary>
    private void ShowLock(Action onUnlocked)
    {
        _locked = true;
        var lockWindow = new PinLockWindow(_config, _apiClient);
        lockWindow.Closed += (_, _) =>
        {
            _locked = false;
            _lastInput = DateTime.UtcNow;
            if (lockWindow.Unlocked) onUnlocked();
            else _desktop.Shutdown();
        };
        lockWindow.Show();
    }

    private void OpenAgent()
    {
        _watcher.Start();
        _dicom.Start();

        var loggedOut = false;
        var main = new MainWindow(_config, _apiClient, _watcher, _dicom, _updater);
        main.LoggedOut += () =>
        {
            loggedOut = true;
            ShowLogin();
        };
        main.Closed += (_, _) =>
        {
            if (!loggedOut) _desktop.Shutdown();
        };
        _desktop.MainWindow = main;
        main.Show();
        _ = main.CheckForUpdatesAsync(automatic: true);
    }

    private void ShowLinker(string documentId, string fileName) =>
        Dispatcher.UIThread.Post(() => new PatientMatchWindow(_apiClient, documentId, fileName).Show());

    /// <summary>With a PIN set, hides the app's windows behind the PIN lock after the idle time-out.</summary>
    private void CheckIdle()
    {
        if (_locked || !_config.HasPin || string.IsNullOrEmpty(_config.AuthToken)) return;
        if (DateTime.UtcNow - _lastInput < TimeSpan.FromMinutes(_config.PinLockTimeoutMinutes)) return;

        // Hiding a dialog ends its ShowDialog and it could only come back modeless, so the lock
        // closes open dialogs as their Cancel would and hides the other windows.
        var open = _desktop.Windows.Where(w => w.IsVisible).ToList();
        var hidden = open.Where(w => !w.IsDialog).ToList();
        foreach (var dialog in open.Except(hidden)) dialog.Close();
        foreach (var window in hidden) window.Hide();
        ShowLock(() =>
        {
            foreach (var window in hidden) window.Show();
        });
    }
}
