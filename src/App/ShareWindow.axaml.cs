using Avalonia.Controls;
using Avalonia.Interactivity;
using ClinicAgent.Core.ApiClient;
using ClinicAgent.Models;
using Serilog;

namespace ClinicAgent.App;

/// <summary>
/// Assigns doctors (providers) to an upload: one check box per provider.
/// </summary>
public partial class ShareWindow : Window
{
    private readonly LansaZaApiClient _apiClient = null!;
    private readonly RecentUploadItem _upload = null!;

    /// <summary>Raised with the ticked provider ids once the server has saved them.</summary>
    public event Action<List<string>>? ShareCompleted;

    public ShareWindow()
    {
        InitializeComponent();
    }

    public ShareWindow(LansaZaApiClient apiClient, List<ProviderInfo> providers, RecentUploadItem upload)
    {
        InitializeComponent();
        _apiClient = apiClient;
        _upload = upload;

        FileNameText.Text = upload.Name;
        foreach (var provider in providers)
        {
            ProvidersList.Children.Add(new CheckBox
            {
                Content = provider.Name,
                Tag = provider.Id,
                IsChecked = upload.SharedWithUserIds.Contains(provider.Id)
            });
        }
    }

    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        var userIds = ProvidersList.Children.OfType<CheckBox>()
            .Where(c => c.IsChecked == true)
            .Select(c => (string)c.Tag!)
            .ToList();

        SaveButton.IsEnabled = false;
        ErrorText.IsVisible = false;
        try
        {
            await _apiClient.ShareDocumentAsync(_upload.Id, userIds);
            ShareCompleted?.Invoke(userIds);
            Close();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to share document {DocId}", _upload.Id);
            ErrorText.Text = ex.Message;
            ErrorText.IsVisible = true;
            SaveButton.IsEnabled = true;
        }
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
