/*
 * Shows a window listing the agent's most recent uploaded documents, each with its match status,
 * size, date and the providers it is shared with. When the window opens, it fetches the uploads
 * and the provider list together and builds one row per upload in code. Each row's button carries
 * the upload Id, which the click handler uses to find the upload and open a sharing dialog. When
 * that dialog reports new user ids, the upload is updated in place and the list is redrawn from
 * memory without calling the API again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ClinicAgent.Core.ApiClient;
using ClinicAgent.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ClinicAgent.App;

public partial class RecentUploadsWindow : Window
{
    /// <summary>
    /// Holds the page of uploads last loaded, and is searched by Id when a row button is clicked;
    /// the share callback changes its items in place.
    /// </summary>
    private List<RecentUploadItem> _uploads = new();
    private List<ProviderInfo> _providers = new();
    /// <summary>
    /// Stays null when the parameterless constructor is used, because only the other constructor
    /// sets it and hooks up loading.
    /// </summary>
    private readonly LansaZaApiClient _apiClient;

    public RecentUploadsWindow()
    {
        InitializeComponent();
    }

    public RecentUploadsWindow(LansaZaApiClient apiClient) : this()
    {
        _apiClient = apiClient;
        // Loading starts from the Opened event, so the named controls exist by the time they are
        // touched.
        Opened += async (_, _) => await LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        LoadingPanel.IsVisible = true;
        EmptyPanel.IsVisible = false;
        UploadsList.Children.Clear();

        try
        {
            // Both requests start before either is awaited, so they run at the same time; if
            // either fails, WhenAll rethrows and the catch below handles it.
            var uploadsTask = _apiClient.GetRecentUploadsAsync(50, 0);
            var providersTask = _apiClient.GetProvidersAsync();

            await Task.WhenAll(uploadsTask, providersTask);

            // Reading Result is non-blocking here because WhenAll has already completed both
            // tasks.
            _uploads = uploadsTask.Result.Items;
            _providers = providersTask.Result;

            LoadingPanel.IsVisible = false;

            if (_uploads.Count == 0)
            {
                EmptyPanel.IsVisible = true;
                SubtitleLabel.Text = "No uploads found";
                return;
            }

            // Total comes from the server and can be larger than the rows shown, since only the
            // first 50 items (offset 0) are requested.
            SubtitleLabel.Text = $"{uploadsTask.Result.Total} upload(s) from this agent";
            RenderUploadList();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to load recent uploads");
            // The list was cleared at the start, so after a failure the window shows only the
            // error text, with neither the list nor the empty panel visible.
            LoadingPanel.IsVisible = false;
            SubtitleLabel.Text = "Error: " + ex.Message;
        }
    }

    private void RenderUploadList()
    {
        UploadsList.Children.Clear();

        foreach (var upload in _uploads)
        {
            var row = CreateUploadRow(upload);
            UploadsList.Children.Add(row);
        }
    }

    private Control CreateUploadRow(RecentUploadItem upload)
    {
        // Any status other than the three known values gets a neutral grey, and its raw text is
        // shown as the label.
        var statusColor = upload.MatchStatus switch
        {
            "auto" => "#22C55E",
            "manual" => "#3B82F6",
            "unmatched" => "#F59E0B",
            _ => "#94A3B8"
        };

        var statusText = upload.MatchStatus switch
        {
            "auto" => "Auto-matched",
            "manual" => "Manually linked",
            "unmatched" => "Unmatched",
            _ => upload.MatchStatus
        };

        // Picks the largest unit that fits, with one decimal: 1536 bytes gives "1.5 KB", 2621440
        // gives "2.5 MB", and 900 gives "900 B".
        var sizeStr = upload.FileSize >= 1048576
            ? $"{upload.FileSize / 1048576.0:F1} MB"
            : upload.FileSize >= 1024
                ? $"{upload.FileSize / 1024.0:F1} KB"
                : $"{upload.FileSize} B";

        var sharedStr = upload.SharedWith.Count > 0
            ? string.Join(", ", upload.SharedWith.Select(s => s.Name))
            : "None";

        var row = new Border
        {
            BorderBrush = Avalonia.Media.SolidColorBrush.Parse("#F1F5F9"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 12)
        };

        var grid = new Grid
        {
            ColumnDefinitions = Avalonia.Controls.ColumnDefinitions.Parse("*,Auto")
        };

        // Left side: info
        var infoPanel = new StackPanel { Spacing = 4 };

        var nameRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        nameRow.Children.Add(new TextBlock
        {
            Text = upload.Name,
            FontSize = 13,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Foreground = Avalonia.Media.SolidColorBrush.Parse("#1E293B"),
            MaxWidth = 360,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        });
        nameRow.Children.Add(new Border
        {
            Background = Avalonia.Media.SolidColorBrush.Parse("#20" + statusColor.TrimStart('#')),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2),
            Child = new TextBlock
            {
                Text = statusText,
                FontSize = 11,
                Foreground = Avalonia.Media.SolidColorBrush.Parse(statusColor)
            }
        });
        infoPanel.Children.Add(nameRow);

        if (!string.IsNullOrEmpty(upload.PatientName))
        {
            infoPanel.Children.Add(new TextBlock
            {
                Text = $"Patient: {upload.PatientName}",
                FontSize = 12,
                Foreground = Avalonia.Media.SolidColorBrush.Parse("#64748B")
            });
        }

        // CreatedAt is converted to the machine's local time before it is formatted for display.
        var dateStr = upload.CreatedAt.ToLocalTime().ToString("MMM dd, HH:mm");
        var detailStr = $"{sizeStr}  |  {dateStr}";
        if (!string.IsNullOrEmpty(upload.RvgProfile))
            detailStr += $"  |  {upload.RvgProfile}";

        infoPanel.Children.Add(new TextBlock
        {
            Text = detailStr,
            FontSize = 11,
            Foreground = Avalonia.Media.SolidColorBrush.Parse("#94A3B8")
        });

        // Shared with
        var sharedRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4 };
        sharedRow.Children.Add(new TextBlock
        {
            Text = "Shared with:",
            FontSize = 11,
            Foreground = Avalonia.Media.SolidColorBrush.Parse("#94A3B8"),
            VerticalAlignment = VerticalAlignment.Center
        });
        sharedRow.Children.Add(new TextBlock
        {
            Text = sharedStr,
            FontSize = 11,
            Foreground = Avalonia.Media.SolidColorBrush.Parse(upload.SharedWith.Count > 0 ? "#2563EB" : "#CBD5E1"),
            VerticalAlignment = VerticalAlignment.Center
        });
        infoPanel.Children.Add(sharedRow);

        Grid.SetColumn(infoPanel, 0);
        grid.Children.Add(infoPanel);

        // Right side: action button
        var actionBtn = new Button
        {
            Content = upload.SharedWith.Count > 0 ? "Edit Access" : "Assign Doctor",
            Classes = { "share-btn" },
            VerticalAlignment = VerticalAlignment.Center,
            Tag = upload.Id
        };
        actionBtn.Click += OnShareClick;
        Grid.SetColumn(actionBtn, 1);
        grid.Children.Add(actionBtn);

        row.Child = grid;
        return row;
    }

    private void OnShareClick(object? sender, RoutedEventArgs e)
    {
        // Ignores clicks that do not come from a Button whose Tag is a string Id.
        if (sender is not Button btn || btn.Tag is not string documentId) return;

        var upload = _uploads.FirstOrDefault(u => u.Id == documentId);
        if (upload == null) return;

        var shareWindow = new ShareWindow(_apiClient, _providers, upload);
        shareWindow.ShareCompleted += updatedUserIds =>
        {
            // Ids without a matching entry in _providers stay in SharedWithUserIds but get no name
            // in SharedWith.
            upload.SharedWithUserIds = updatedUserIds;
            upload.SharedWith = _providers
                .Where(p => updatedUserIds.Contains(p.Id))
                .Select(p => new SharedUserInfo { Id = p.Id, Name = p.Name })
                .ToList();
            // Rebuilds every row from the updated in-memory list, so the button label changes
            // between "Assign Doctor" and "Edit Access".
            RenderUploadList();
        };
        shareWindow.ShowDialog(this);
    }

    /// <summary>
    /// Runs the full load again, fetching both the uploads and the providers.
    /// </summary>
    private async void OnRefresh(object? sender, RoutedEventArgs e) => await LoadDataAsync();
    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
