/*
 * Runs a two-step sign-in. The first click fetches the clinics for the entered credentials: none
 * shows an error, one logs in straight away, and several fill a picker. When there are several,
 * _clinicsLoaded is set, so the next click logs in with the chosen clinic instead. SetLoading
 * reads the same flag to pick the button label. A successful login raises LoginSucceeded and
 * closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ClinicAgent.Core.ApiClient;
using ClinicAgent.Models;

namespace ClinicAgent.App;

public partial class LoginWindow : Window
{
    private readonly AppConfig _config;
    private readonly LansaZaApiClient _apiClient;
    /// <summary>
    /// Combo entries are built from this list in the same order, so SelectedIndex indexes it
    /// directly.
    /// </summary>
    private List<ClinicInfo>? _clinics;
    private bool _clinicsLoaded;

    public event Action? LoginSucceeded;

    public LoginWindow()
    {
        InitializeComponent();
        // Required for Avalonia preview
    }

    public LoginWindow(AppConfig config, LansaZaApiClient apiClient)
    {
        InitializeComponent();
        _config = config;
        _apiClient = apiClient;

        // Set default server URL
        if (string.IsNullOrEmpty(_config.ServerUrl))
        {
            _config.ServerUrl = "https://app.northwind-clinic.example";
            _config.Save();
        }

        // Wire show/hide password toggle
        ShowPassToggle.IsCheckedChanged += (_, _) =>
        {
            // IsChecked is nullable, so only an explicit true reveals the password.
            var show = ShowPassToggle.IsChecked == true;
            PasswordBox.RevealPassword = show;
            ShowPassToggle.Content = show ? "Hide" : "Show";
        };
    }

    /// <summary>
    /// This is an async void handler, so every exception must be caught here; none can reach a
    /// caller.
    /// </summary>
    private async void OnLoginClick(object? sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text?.Trim() ?? "";
        // Both fields are read again on every click, so edits made after the clinic picker appears
        // are used for the login.
        var password = PasswordBox.Text ?? "";

        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            ShowError("Please fill in all fields.");
            return;
        }

        SetLoading(true);
        ClearError();

        try
        {
            if (!_clinicsLoaded)
            {
                // Step 1: Fetch clinics
                StatusText.Text = "Fetching clinics...";
                _clinics = await _apiClient.GetClinicsAsync(email, password);

                if (_clinics.Count == 0)
                {
                    ShowError("No clinics found for this account.");
                    // Controls are re-enabled on each early exit, since SetLoading(true) disabled
                    // them above.
                    SetLoading(false);
                    return;
                }

                if (_clinics.Count == 1)
                {
                    // Auto-select single clinic, proceed to login
                    await DoLogin(email, password, _clinics[0].Id);
                    return;
                }

                // Show clinic picker
                ClinicCombo.ItemsSource = _clinics.Select(c => c.Name).ToList();
                ClinicCombo.SelectedIndex = 0;
                ClinicPanel.IsVisible = true;
                LoginButton.Content = "Login";
                // This is set before SetLoading(false) so the button label resolves to "Login"
                // rather than "Connect".
                _clinicsLoaded = true;
                SetLoading(false);
            }
            else
            {
                // Step 2: Login with selected clinic
                var idx = ClinicCombo.SelectedIndex;
                // A negative index means nothing is selected in the combo.
                if (idx < 0 || _clinics == null)
                {
                    ShowError("Please select a clinic.");
                    SetLoading(false);
                    return;
                }

                await DoLogin(email, password, _clinics[idx].Id);
            }
        }
        catch (ApiException ex)
        {
            ShowError(ex.Message);
            SetLoading(false);
        }
        catch (Exception ex)
        {
            // Unexpected failures are logged with detail, but the user sees only a generic
            // message.
            Serilog.Log.Error(ex, "Login failed");
            ShowError("Connection failed. Check your server URL and try again.");
            SetLoading(false);
        }
    }

    private async Task DoLogin(string email, string password, string clinicId)
    {
        StatusText.Text = "Logging in...";
        // If this throws, the caller's handlers restore the controls. On success the window
        // closes, so they are not re-enabled.
        await _apiClient.LoginAsync(email, password, clinicId);

        Serilog.Log.Information("Login successful: clinic={ClinicName}", _config.ClinicName);
        LoginSucceeded?.Invoke();
        Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }

    private void ClearError()
    {
        ErrorText.IsVisible = false;
    }

    private void SetLoading(bool loading)
    {
        LoginButton.IsEnabled = !loading;
        EmailBox.IsEnabled = !loading;
        PasswordBox.IsEnabled = !loading;
        // The label has three states: "Connecting..." while busy, "Connect" before clinics load,
        // and "Login" after.
        LoginButton.Content = loading ? "Connecting..." : (_clinicsLoaded ? "Login" : "Connect");

        if (!loading) StatusText.Text = "";
    }
}
