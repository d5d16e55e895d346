/*
 * Gates the app behind a PIN by comparing the SHA-256 hex digest of the typed PIN with the hash
 * stored in the config. A match sets Unlocked and closes the window, so the caller reads Unlocked
 * after the window closes. The forgot-PIN path asks the API client for a reset and swaps to the
 * reset panel. A verified code then clears the stored hash, saves the config and unlocks.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using ClinicAgent.Core.ApiClient;
using ClinicAgent.Models;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Serilog;

namespace ClinicAgent.App
{
    public partial class PinLockWindow : Window
    {
        /// <summary>
        /// Both dependencies are set only by the two-argument constructor and stay null after the
        /// parameterless one.
        /// </summary>
        private readonly AppConfig _config;
        private readonly LansaZaApiClient _apiClient;
        /// <summary>
        /// Counts wrong PINs for this window instance; it only changes the error text and never
        /// blocks further tries.
        /// </summary>
        private int _attempts;

        /// <summary>
        /// Stays false unless a correct PIN or a verified reset code closes the window.
        /// </summary>
        public bool Unlocked { get; private set; }

        public PinLockWindow()
        {
            // The parameterless constructor leaves _config and _apiClient null, so unlocking or
            // resetting would fail.
            InitializeComponent();
        }

        public PinLockWindow(AppConfig config, LansaZaApiClient apiClient)
        {
            InitializeComponent();
            _config = config;
            _apiClient = apiClient;
        }

        // ── PIN unlock ──────────────────────────────────────────

        private void OnPinKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) TryUnlock();
        }

        private void OnUnlock(object? sender, RoutedEventArgs e) => TryUnlock();

        private void TryUnlock()
        {
            // Leading and trailing spaces are dropped, and blank input returns without counting an
            // attempt.
            var pin = PinBox.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(pin)) return;

            // PinHash must hold lowercase hex in the form HashPin produces; a null PinHash never
            // matches.
            if (HashPin(pin) == _config.PinHash)
            {
                Unlocked = true;
                Close();
            }
            else
            {
                _attempts++;
                // The first two misses show plain text; the third shows "Incorrect PIN (3
                // attempts)".
                ErrorText.Text = _attempts >= 3
                    ? $"Incorrect PIN ({_attempts} attempts)"
                    : "Incorrect PIN";
                ErrorText.IsVisible = true;
                PinBox.Text = "";
                PinBox.Focus();
            }
        }

        // ── Forgot PIN ─────────────────────────────────────────

        private async void OnForgotPin(object? sender, RoutedEventArgs e)
        {
            // Stays disabled after a successful request until OnBackToPin re-enables it, which
            // stops duplicate requests.
            ForgotButton.IsEnabled = false;
            ForgotButton.Content = "Sending...";

            try
            {
                await _apiClient.RequestPinResetAsync();
                PinPanel.IsVisible = false;
                ResetPanel.IsVisible = true;
                SubtitleText.Text = "Check your notifications for the reset code";
                ResetCodeBox.Focus();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to request PIN reset");
                ErrorText.Text = "Failed to send reset code. Check connection.";
                ErrorText.IsVisible = true;
                ForgotButton.IsEnabled = true;
                ForgotButton.Content = "Forgot PIN?";
            }
        }

        private void OnResetCodeKeyDown(object? sender, KeyEventArgs e)
        {
            // The task is discarded because VerifyResetCode catches its own exceptions.
            if (e.Key == Key.Enter) _ = VerifyResetCode();
        }

        private void OnVerifyCode(object? sender, RoutedEventArgs e)
        {
            _ = VerifyResetCode();
        }

        private async System.Threading.Tasks.Task VerifyResetCode()
        {
            var code = ResetCodeBox.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(code)) return;

            VerifyButton.IsEnabled = false;
            VerifyButton.Content = "Verifying...";

            try
            {
                // On success the hash is cleared and saved before Close. An ApiException shows its
                // message and clears the code, while other failures keep the typed code.
                await _apiClient.VerifyPinResetAsync(code);
                _config.PinHash = null;
                _config.Save();
                Log.Information("PIN reset via notification code");
                Unlocked = true;
                Close();
            }
            catch (ApiException ex)
            {
                ResetErrorText.Text = ex.Message;
                ResetErrorText.IsVisible = true;
                VerifyButton.IsEnabled = true;
                VerifyButton.Content = "Verify Code";
                ResetCodeBox.Text = "";
                ResetCodeBox.Focus();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "PIN reset verification failed");
                ResetErrorText.Text = "Verification failed. Check connection.";
                ResetErrorText.IsVisible = true;
                VerifyButton.IsEnabled = true;
                VerifyButton.Content = "Verify Code";
            }
        }

        private void OnBackToPin(object? sender, RoutedEventArgs e)
        {
            ResetPanel.IsVisible = false;
            PinPanel.IsVisible = true;
            SubtitleText.Text = "Enter your PIN to unlock";
            ForgotButton.IsEnabled = true;
            ForgotButton.Content = "Forgot PIN?";
            PinBox.Focus();
        }

        // ── Hashing ────────────────────────────────────────────

        public static string HashPin(string pin)
        {
            // UTF-8 bytes are hashed to 32 bytes, giving 64 lowercase hex characters.
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(pin));
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }
    }
}
