/*
 * Drives the login window and the main window's Log Out button against the API server TestSupport
 * starts, then checks the saved config. OpenLogin fills both boxes and clicks Login, returning a
 * check that the tests poll because login completes asynchronously. Logging out must clear the
 * saved token and also make the server refuse it.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Headless.XUnit;
using ClinicAgent.App;
using ClinicAgent.Core.ApiClient;
using ClinicAgent.Core.Dicom;
using ClinicAgent.Core.FolderWatcher;
using ClinicAgent.Core.Updater;
using ClinicAgent.Models;
using Xunit;
using static ClinicAgent.Tests.TestSupport;

namespace ClinicAgent.Tests;

public class LoginAndLogoutTests
{
    private static (LoginWindow Window, Func<bool> Succeeded) OpenLogin(AppConfig config, string email, string password)
    {
        var window = new LoginWindow(config, new LansaZaApiClient(config));
        var succeeded = false;
        window.LoginSucceeded += () => succeeded = true;
        window.Show();
        window.FindControl<TextBox>("EmailBox")!.Text = email;
        window.FindControl<TextBox>("PasswordBox")!.Text = password;
        Click(window.FindControl<Button>("LoginButton")!);
        return (window, () => succeeded);
    }

    [AvaloniaFact]
    public async Task One_clinic_account_logs_in_and_saves_token_and_clinic()
    {
        var (_, succeeded) = OpenLogin(NewConfig(), "solo@northwind.test", "solo-pass");
        await WaitUntil(succeeded, "login");

        var saved = AppConfig.Load();
        Assert.False(string.IsNullOrEmpty(saved.AuthToken));
        Assert.Equal("c-harbor", saved.ClinicId);
        Assert.Equal("Harbor Dental", saved.ClinicName);
    }

    [AvaloniaFact]
    public async Task Two_clinic_account_picks_a_clinic_before_logging_in()
    {
        var (window, succeeded) = OpenLogin(NewConfig(), "multi@northwind.test", "multi-pass");
        var picker = window.FindControl<ComboBox>("ClinicCombo")!;
        // With two clinics the first click only shows the clinic picker, and success is not
        // reported until a clinic is chosen and Login is clicked again.
        await WaitUntil(() => window.FindControl<StackPanel>("ClinicPanel")!.IsVisible, "clinic picker");
        Assert.False(succeeded());

        // Index 1 selects the second clinic, whose name the saved config must then hold.
        picker.SelectedIndex = 1;
        Click(window.FindControl<Button>("LoginButton")!);
        await WaitUntil(succeeded, "login");
        Assert.Equal("Hillside Clinic", AppConfig.Load().ClinicName);
    }

    [AvaloniaFact]
    public async Task Wrong_password_and_empty_fields_show_errors()
    {
        var (window, succeeded) = OpenLogin(NewConfig(), "solo@northwind.test", "wrong");
        var error = window.FindControl<TextBlock>("ErrorText")!;
        await WaitUntil(() => error.IsVisible, "error");
        Assert.Equal("Invalid email or password", error.Text);

        window.FindControl<TextBox>("PasswordBox")!.Text = "";
        Click(window.FindControl<Button>("LoginButton")!);
        // This is asserted straight after the click with no wait, so the empty-field error must be
        // set before the click handler's first await.
        Assert.Equal("Please fill in all fields.", error.Text);
        Assert.False(succeeded());
        // A failed login leaves no token in the saved config.
        Assert.Null(AppConfig.Load().AuthToken);
    }

    [AvaloniaFact]
    public async Task Log_out_clears_the_saved_login_and_ends_the_token()
    {
        var config = await LoggedInConfig();
        var token = config.AuthToken;
        var api = new LansaZaApiClient(config);
        var store = new UploadedHashStore();
        var window = new MainWindow(config, api, new RvgFolderWatcher(config, api, store),
            new DicomServerManager(config, api, store), new AutoUpdater(config));
        var loggedOut = false;
        window.LoggedOut += () => loggedOut = true;
        window.Show();

        Click(window.GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == "Log Out"));
        await WaitUntil(() => loggedOut, "log out");

        Assert.Null(AppConfig.Load().AuthToken);
        // A new client holding the old token must be refused, so logging out ended the token on
        // the server as well as on disk.
        var stale = new AppConfig { ServerUrl = ServerUrl, AuthToken = token };
        await Assert.ThrowsAsync<ApiException>(() => new LansaZaApiClient(stale).GetProvidersAsync());
    }
}
