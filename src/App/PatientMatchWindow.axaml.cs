using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ClinicAgent.Core.ApiClient;
using ClinicAgent.Models;
using Serilog;

namespace ClinicAgent.App;

public partial class PatientMatchWindow : Window
{
    private readonly LansaZaApiClient _apiClient;
    private readonly string _documentId = "";
    private readonly string _fileName = "";
    private System.Threading.Timer? _debounceTimer;
    private bool _linking;

    public event Action<bool>? Completed;

    // Parameterless constructor required for Avalonia XAML
    public PatientMatchWindow()
    {
        InitializeComponent();
    }

    public PatientMatchWindow(LansaZaApiClient apiClient, string documentId, string fileName)
    {
        InitializeComponent();
        _apiClient = apiClient;
        _documentId = documentId;
        _fileName = fileName;

        FileNameText.Text = $"File: {fileName}";

        ResultsList.SelectionChanged += (_, _) =>
        {
            // Re-evaluated on every selection change, including when ItemsSource is replaced and
            // the selection clears, so Link is enabled only while a patient is selected and no
            // link is being sent.
            LinkButton.IsEnabled = ResultsList.SelectedItem != null && !_linking;
        };
    }

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        var query = SearchBox.Text?.Trim() ?? "";

        // Disable link button and hide results on text change
        LinkButton.IsEnabled = false;
        ResultsList.IsVisible = false;
        NoResultsText.IsVisible = false;
        LoadingText.IsVisible = false;

        // Whitespace-only input trims to empty and shows the prompt without starting a timer; a
        // timer already pending from earlier text is disposed, so no search follows.
        if (string.IsNullOrEmpty(query))
        {
            _debounceTimer?.Dispose();
            PromptText.IsVisible = true;
            return;
        }

        PromptText.IsVisible = false;
        LoadingText.IsVisible = true;

        // Debounce 400ms
        _debounceTimer?.Dispose();
        // System.Threading.Timer fires on a thread-pool thread, so SearchPatients must marshal
        // every UI change through Dispatcher.UIThread; disposing the previous timer first means
        // only the last keystroke within 400 ms triggers a search.
        _debounceTimer = new System.Threading.Timer(async _ =>
        {
            // The query is captured at keystroke time, so a slow reply to an earlier timer can
            // still overwrite the list after newer text was typed.
            await SearchPatients(query);
        }, null, 400, System.Threading.Timeout.Infinite);
    }

    private async Task SearchPatients(string query)
    {
        try
        {
            var results = await _apiClient.SearchPatientsAsync(query);

            Dispatcher.UIThread.Post(() =>
            {
                LoadingText.IsVisible = false;

                if (results.Count > 0)
                {
                    ResultsList.ItemsSource = results;
                    ResultsList.IsVisible = true;
                    NoResultsText.IsVisible = false;
                }
                else
                {
                    ResultsList.IsVisible = false;
                    NoResultsText.Text = "No patients found";
                    NoResultsText.IsVisible = true;
                }
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Patient search failed");
            Dispatcher.UIThread.Post(() =>
            {
                LoadingText.IsVisible = false;
                NoResultsText.Text = "Search failed — check connection";
                NoResultsText.IsVisible = true;
            });
        }
    }

    private void OnPatientDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (ResultsList.SelectedItem is PatientSearchResult patient)
            _ = DoMatch(patient);
    }

    private void OnLink(object? sender, RoutedEventArgs e)
    {
        if (ResultsList.SelectedItem is PatientSearchResult patient)
            _ = DoMatch(patient);
    }

    private async Task DoMatch(PatientSearchResult patient)
    {
        // Marked before the await so a second click or double-tap cannot send a second match for
        // the same document.
        if (_linking) return;
        _linking = true;
        LinkButton.IsEnabled = false;
        LinkButton.Content = "Linking...";

        try
        {
            await _apiClient.MatchDocumentAsync(_documentId, patient.Id);
            Log.Information("Matched {File} to patient {Patient} ({Name})",
                _fileName, patient.PatientNumber, $"{patient.FirstName} {patient.LastName}");
            // Completed(true) is raised only after the server accepted the match; Skip raises
            // Completed(false).
            Completed?.Invoke(true);
            Close();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to match document");
            // On failure the window stays open and the button is restored so staff can retry or
            // skip.
            _linking = false;
            LinkButton.IsEnabled = true;
            LinkButton.Content = "Link to Patient";
        }
    }

    private void OnSkip(object? sender, RoutedEventArgs e)
    {
        Completed?.Invoke(false);
        Close();
    }
}
