/*
 * Exercises folder watching, manual patient linking, the recent uploads list, sharing, a share
 * error and the capture window against the API server TestSupport starts. Upload writes a small
 * PNG into a new temp folder and uploads it through the API client under the profile name Room 1,
 * returning the server's response. Each image gets its own colour, size or random blue value, so
 * only the copies a test repeats on purpose share a hash.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using ClinicAgent.App;
using ClinicAgent.Core.ApiClient;
using ClinicAgent.Core.FolderWatcher;
using ClinicAgent.Models;
using SkiaSharp;
using Xunit;
using static ClinicAgent.Tests.TestSupport;

namespace ClinicAgent.Tests;

/// <summary>Folder watching, linking to a patient, recent uploads and sharing.</summary>
public class UploadJobsTests
{
    private static async Task<UploadResponse> Upload(AppConfig config, string name, SKColor color)
    {
        var path = WritePng(Directory.CreateTempSubdirectory().FullName, name, 8, 8, color);
        return await new LansaZaApiClient(config).UploadXrayAsync(path, config.Profiles, "Room 1");
    }

    [Fact]
    public async Task Watched_folder_uploads_a_new_file_and_skips_a_copy()
    {
        var config = await LoggedInConfig();
        var folder = Directory.CreateTempSubdirectory().FullName;
        config.Profiles.Add(new RvgProfile { Name = "Room 1", WatchFolder = folder });
        using var watcher = new RvgFolderWatcher(config, new LansaZaApiClient(config), new UploadedHashStore());
        var uploads = new List<(string File, bool Matched)>();
        var unmatched = new List<string>();
        watcher.FileUploaded += (file, matched, _) => { lock (uploads) uploads.Add((file, matched)); };
        watcher.UnmatchedFileNeedsLinking += (_, file) => unmatched.Add(file);
        watcher.Start();
        // True means the watch folder is being watched. The missing-folder test below shows false
        // for a folder that does not exist and null for an unknown profile name.
        Assert.True(watcher.GetProfileStatus("Room 1"));

        // Files arrive whole by a rename: on Linux a copy's own file lock races the watcher's check.
        void Drop(string source, string name)
        {
            // The .staged copy sits beside the source, outside the watched folder. Overwrite is on
            // so the same source can be dropped more than once.
            File.Copy(source, source + ".staged", true);
            File.Move(source + ".staged", Path.Combine(folder, name));
        }
        // A random blue value gives this image content not seen before, so the hash store cannot
        // skip it.
        var source = WritePng(Directory.CreateTempSubdirectory().FullName, "p1001_bitewing.png", 16, 16, new SKColor(1, 2, (byte)Random.Shared.Next(256)));
        Drop(source, "p1001_bitewing.png");
        await WaitUntil(() => uploads.Count == 1, "upload");
        Assert.Equal(("p1001_bitewing.png", true), uploads[0]);

        // copy.png has the first file's bytes and must be skipped. scan.png is new content,
        // written in a sibling folder and then dropped in.
        Drop(source, "copy.png");
        Drop(WritePng(folder + "-other", "scan.png", 9, 9, SKColors.Gray), "scan.png");
        await WaitUntil(() => uploads.Count == 2, "second upload");
        // The extra second gives a late upload of copy.png time to appear, so the count of two
        // shows it was skipped, not merely slow.
        await Task.Delay(1000);
        Assert.Equal(("scan.png", false), uploads[1]);
        Assert.Equal(["scan.png"], unmatched);
        Assert.Equal(2, uploads.Count);

        // A file whose upload failed is taken again when it arrives again.
        var token = config.AuthToken;
        config.AuthToken = "expired";
        var failing = WritePng(folder + "-other", "p1002_pano.png", 12, 12, new SKColor(3, 4, (byte)Random.Shared.Next(256)));
        Drop(failing, "p1002_pano.png");
        // The pause lets the failing attempt finish before the token is restored, so it cannot
        // succeed late and count as the third upload.
        await Task.Delay(1000);
        config.AuthToken = token;
        // The same bytes under a new name must now upload, so the failed attempt cannot have
        // recorded the hash.
        Drop(failing, "p1002_again.png");
        await WaitUntil(() => uploads.Count == 3, "the upload after a failure");
        Assert.Equal(("p1002_again.png", true), uploads[2]);
    }

    [Fact]
    public void Missing_watch_folder_is_reported_as_waiting()
    {
        var config = NewConfig();
        // This folder under DataHome is never created, so Start cannot watch it and the profile
        // reports false instead of Start throwing.
        config.Profiles.Add(new RvgProfile { Name = "Late", WatchFolder = Path.Combine(DataHome, "not-yet") });
        using var watcher = new RvgFolderWatcher(config, new LansaZaApiClient(config), new UploadedHashStore());
        watcher.Start();
        Assert.False(watcher.GetProfileStatus("Late"));
        Assert.Null(watcher.GetProfileStatus("Unknown"));
    }

    [AvaloniaFact]
    public async Task Patient_search_links_the_document_on_the_server()
    {
        var config = await LoggedInConfig();
        var api = new LansaZaApiClient(config);
        // The upload comes back unmatched, which is what makes it a case for manual linking.
        var upload = await Upload(config, "unnamed.png", SKColors.Red);
        Assert.False(upload.Matched);

        var window = new PatientMatchWindow(api, upload.DocumentId, "unnamed.png");
        var completed = (bool?)null;
        window.Completed += linked => completed = linked;
        window.Show();
        window.FindControl<TextBox>("SearchBox")!.Text = "Bergman";
        var results = window.FindControl<ListBox>("ResultsList")!;
        // Only the text is set, with no button click, so the search starts from the text change;
        // the list shows once results arrive.
        await WaitUntil(() => results.IsVisible, "search results");

        var patient = Assert.Single(results.ItemsSource!.Cast<PatientSearchResult>());
        Assert.Equal("1003", patient.PatientNumber);
        results.SelectedItem = patient;
        Click(window.FindControl<Button>("LinkButton")!);
        await WaitUntil(() => completed == true, "link");

        // The server records the link as a manual match carrying the chosen patient's name.
        var item = (await api.GetRecentUploadsAsync()).Items.Single(i => i.Id == upload.DocumentId);
        Assert.Equal("manual", item.MatchStatus);
        Assert.Equal("Maria Bergman", item.PatientName);
    }

    [AvaloniaFact]
    public async Task Recent_uploads_lists_the_servers_uploads_and_share_changes_access()
    {
        // This logs in to the other clinic, which no other test uploads to, so the list holds
        // exactly the two uploads below.
        var config = await LoggedInConfig("multi@northwind.test", "multi-pass", "c-hill");
        var api = new LansaZaApiClient(config);
        await Upload(config, "first.png", SKColors.Blue);
        var second = await Upload(config, "2002_second.png", SKColors.Green);

        var window = new RecentUploadsWindow(api);
        window.Show();
        var list = window.FindControl<StackPanel>("UploadsList")!;
        await WaitUntil(() => list.Children.Count == 2, "upload rows");
        Assert.Equal("2 upload(s) from this agent", window.FindControl<TextBlock>("SubtitleLabel")!.Text);
        var texts = list.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("2002_second.png", texts);
        Assert.Contains("Patient: Sara Vik", texts);

        var upload = (await api.GetRecentUploadsAsync()).Items.Single(i => i.Id == second.DocumentId);
        var providers = await api.GetProvidersAsync();
        var share = new ShareWindow(api, providers, upload);
        List<string>? shared = null;
        share.ShareCompleted += ids => shared = ids;
        share.Show();
        // The window shows one checkbox per provider, and this clinic has exactly one. Ticking it
        // and saving reports that provider's ID.
        share.FindControl<StackPanel>("ProvidersList")!.Children.OfType<CheckBox>().Single().IsChecked = true;
        Click(share.FindControl<Button>("SaveButton")!);
        await WaitUntil(() => shared != null, "share");

        Assert.Equal(["d-3"], shared);
        var after = (await api.GetRecentUploadsAsync()).Items.Single(i => i.Id == second.DocumentId);
        Assert.Equal("Dr. Ida Falk", Assert.Single(after.SharedWith).Name);
    }

    [AvaloniaFact]
    public async Task Share_failure_shows_the_servers_error_and_keeps_the_window_open()
    {
        var config = await LoggedInConfig();
        // A document ID the server does not have makes the share call fail, and the error shown
        // must be the server's own message.
        var upload = new RecentUploadItem { Id = "no-such-document", Name = "gone.png" };
        var share = new ShareWindow(new LansaZaApiClient(config), [new ProviderInfo { Id = "d-1", Name = "Dr. Lena Holm" }], upload);
        var completed = false;
        share.ShareCompleted += _ => completed = true;
        share.Show();
        Click(share.FindControl<Button>("SaveButton")!);
        var error = share.FindControl<TextBlock>("ErrorText")!;
        await WaitUntil(() => error.IsVisible, "error");

        Assert.Equal("Document not found", error.Text);
        Assert.True(share.IsVisible);
        Assert.False(completed);
    }

    [AvaloniaFact]
    public void Capture_window_says_twain_is_windows_only_and_disables_capture()
    {
        var config = NewConfig();
        // This test expects a host other than Windows: the window shows the Windows-only message
        // and disables the capture button.
        var window = new CaptureWindow(config, new LansaZaApiClient(config));
        window.Show();

        Assert.Contains("only available on Windows", window.FindControl<TextBlock>("ErrorText")!.Text);
        Assert.False(window.FindControl<Button>("CaptureButton")!.IsEnabled);
    }
}
