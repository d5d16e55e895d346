/*
 * Runs X-ray capture through TWAIN and uploads each result. Opening the window starts a TWAIN
 * session, and closing it disposes that session. Available sources are listed by name, and a
 * capture from the chosen source is uploaded through the API client, after which the temporary
 * file is deleted. An upload that was not auto-matched opens a PatientMatchWindow so the user can
 * link it. A set of panels shows the current state: idle, capturing, success or error.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ClinicAgent.Core.ApiClient;
using ClinicAgent.Core.Twain;
using ClinicAgent.Models;
using Serilog;

namespace ClinicAgent.App;

/// <summary>
/// TWAIN Direct capture window — captures from X-ray sensors.
/// </summary>
public partial class CaptureWindow : Window
{
    /// <summary>
    /// Its Profiles value is sent with every upload, and only the two-argument constructor sets it.
    /// </summary>
    private readonly AppConfig _config;
    private readonly LansaZaApiClient _apiClient;
    /// <summary>
    /// Stays null until the window opens. RefreshSources and OnCapture return at once while it is
    /// null.
    /// </summary>
    private TwainBridge? _twain;

    // Parameterless constructor required for Avalonia XAML compiler
    public CaptureWindow() { InitializeComponent(); }

    public CaptureWindow(AppConfig config, LansaZaApiClient apiClient)
    {
        InitializeComponent();
        _config = config;
        _apiClient = apiClient;
        // Because these handlers are attached here, the TWAIN session lasts exactly as long as the
        // window is open.
        Opened += OnWindowOpened;
        Closed += OnWindowClosed;
    }

    private void OnWindowOpened(object? sender, EventArgs e)
    {
        try
        {
            _twain = new TwainBridge();
            _twain.OpenSession(this);
            RefreshSources();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to initialize TWAIN");
            ShowError($"TWAIN initialization failed: {ex.Message}\n\nTWAIN is only available on Windows with sensor drivers installed.");
            // Capture stays disabled after a failed setup, even though _twain may already have
            // been created.
            CaptureButton.IsEnabled = false;
        }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        _twain?.Dispose();
    }

    private void RefreshSources()
    {
        if (_twain == null) return;

        var sources = _twain.ListSources();
        // The combo holds only source names, so SelectedItem is the string that OnCapture passes
        // to CaptureAsync.
        SourceCombo.ItemsSource = sources.Select(s => s.Name).ToList();

        if (sources.Count > 0)
        {
            // Selecting the first source means a capture can start without the user picking one.
            SourceCombo.SelectedIndex = 0;
            NoSourcesText.IsVisible = false;
            CaptureButton.IsEnabled = true;
        }
        else
        {
            NoSourcesText.IsVisible = true;
            CaptureButton.IsEnabled = false;
        }
    }

    private void OnRefreshSources(object? sender, RoutedEventArgs e)
    {
        RefreshSources();
    }

    private async void OnCapture(object? sender, RoutedEventArgs e)
    {
        if (_twain == null) return;

        var sourceName = SourceCombo.SelectedItem as string;

        // The capturing panel is shown before the await, so it stays visible for the whole capture
        // and upload.
        SetState("capturing");
        CaptureButton.IsEnabled = false;

        try
        {
            var result = await _twain.CaptureAsync(sourceName);

            if (result.Success && result.FilePath != null)
            {
                // Update UI for upload phase
                CapturingText.Text = "Uploading to JalraLia...";

                // Upload captured image to JalraLia
                var uploadResult = await _apiClient.UploadXrayAsync(
                    result.FilePath, _config.Profiles, "TWAIN Direct Capture");

                Log.Information("TWAIN capture uploaded: matched={Matched}, docId={DocId}",
                    uploadResult.Matched, uploadResult.DocumentId);

                // Clean up temp file
                try { File.Delete(result.FilePath); } catch { }

                if (uploadResult.Matched)
                {
                    ShowSuccess("Captured and uploaded!\nAuto-matched to patient's X-Rays folder.");
                }
                else
                {
                    // Show patient linker after upload
                    ShowSuccess("Captured and uploaded!\nOpening patient linker...");
                    // The linker gets the document id returned by the upload. The title falls back
                    // to "TWAIN capture" when there is no file name.
                    var linkWindow = new PatientMatchWindow(_apiClient, uploadResult.DocumentId, result.FileName ?? "TWAIN capture");
                    // When the linker finishes, its result replaces the earlier success message.
                    linkWindow.Completed += (wasMatched) =>
                    {
                        ShowSuccess(wasMatched
                            ? "Captured, uploaded, and linked to patient!"
                            : "Captured and uploaded.\nYou can link it later from the web.");
                    };
                    linkWindow.Show();
                }
            }
            else
            {
                // Cancellation is recognised by an exact string match. It returns the window to
                // idle instead of showing an error.
                if (result.Error == "Cancelled by user")
                {
                    SetState("idle");
                }
                else
                {
                    ShowError(result.Error ?? "Capture failed");
                }
            }
        }
        catch (ApiException ex)
        {
            // Upload errors from the API client are shown with their own prefix and are not logged
            // here.
            ShowError($"Upload failed: {ex.Message}");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Capture/upload error");
            ShowError($"Error: {ex.Message}");
        }
        finally
        {
            // The button is enabled again after every outcome, including cancellation and errors.
            CaptureButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Each of the four known names shows exactly one panel. Any other string hides all of them.
    /// </summary>
    private void SetState(string state)
    {
        IdlePanel.IsVisible = state == "idle";
        CapturingPanel.IsVisible = state == "capturing";
        SuccessPanel.IsVisible = state == "success";
        ErrorPanel.IsVisible = state == "error";
    }

    private void ShowSuccess(string msg)
    {
        SetState("success");
        SuccessText.Text = msg;
    }

    private void ShowError(string msg)
    {
        SetState("error");
        ErrorText.Text = msg;
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
