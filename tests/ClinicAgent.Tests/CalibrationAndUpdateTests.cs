/*
 * Two end-to-end checks. The first opens the main window headlessly, clicks Calibrate Sensor and
 * then Load Image in the dialog, and checks that the computed mm per pixel is shown and then saved
 * to the profile on disk. The second puts an update zip and its notes file in the server's update
 * folder and checks that the updater offers, downloads and stages it. It also checks that the
 * updater returns false for a version the server lacks.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using ClinicAgent.App;
using ClinicAgent.Core.ApiClient;
using ClinicAgent.Core.Dicom;
using ClinicAgent.Core.FolderWatcher;
using ClinicAgent.Core.Updater;
using ClinicAgent.Models;
using SkiaSharp;
using Xunit;
using static ClinicAgent.Tests.TestSupport;

namespace ClinicAgent.Tests;

public class CalibrationAndUpdateTests
{
    [AvaloniaFact]
    public async Task Sensor_calibration_divides_the_active_area_by_the_image_size_and_is_saved_to_the_profile()
    {
        var image = WritePng(Directory.CreateTempSubdirectory().FullName, "sensor.png", 300, 500, SKColors.Gray);
        // This must come before MainWindow is built, since only windows made after Install get the
        // picker that returns this image.
        await PickOneFile.Install(image);

        var config = await LoggedInConfig();
        config.Profiles.Add(new RvgProfile { Name = "Room 1", WatchFolder = "/none", SensorWidthMm = 30, SensorHeightMm = 40 });
        var api = new LansaZaApiClient(config);
        var store = new UploadedHashStore();
        var main = new MainWindow(config, api, new RvgFolderWatcher(config, api, store),
            new DicomServerManager(config, api, store), new AutoUpdater(config));
        main.Show();
        Click(main.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == "Calibrate Sensor"));
        await WaitUntil(() => main.OwnedWindows.Count == 1, "calibration dialog");

        var dialog = Assert.IsType<BlockCalibrationWindow>(main.OwnedWindows[0]);
        Click(dialog.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == "Load Image"));
        var apply = dialog.FindControl<Button>("ApplyBtn")!;
        // Apply is enabled once the value is computed, so ResultText is read only after that
        // point.
        await WaitUntil(() => apply.IsEnabled, "computed calibration");
        // (30 mm / 300 px + 40 mm / 500 px) / 2
        Assert.StartsWith("mm/pixel = 0.0900", dialog.FindControl<TextBlock>("ResultText")!.Text);

        Click(apply);
        // Saving happens after the click and is not awaited here, so the file on disk is polled
        // until the value appears.
        await WaitUntil(() => AppConfig.Load().Profiles.Single().MmPerPixel > 0, "saved calibration");
        Assert.Equal(0.09f, AppConfig.Load().Profiles.Single().MmPerPixel, 4);
    }

    [Fact]
    public async Task Update_put_on_the_server_is_offered_downloaded_and_staged()
    {
        var config = NewConfig();
        var updater = new AutoUpdater(config, Directory.CreateTempSubdirectory().FullName);
        // This is null while no 99.0.0.zip exists in the server's folder, which the finally block
        // keeps true by deleting the zip afterwards.
        Assert.Null(await updater.CheckForUpdateAsync());

        var zip = Path.Combine(ServerData, "updates", "99.0.0.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("ClinicAgent.version").Open()))
            writer.Write("99.0.0");
        File.WriteAllText(Path.ChangeExtension(zip, ".txt"), "Faster uploads");
        try
        {
            var update = await updater.CheckForUpdateAsync();
            Assert.NotNull(update);
            Assert.Equal(("99.0.0", "Faster uploads"), (update.Version, update.ReleaseNotes));

            var reports = new ConcurrentQueue<int>();
            // Progress<int> posts its reports asynchronously, so the 100 report is waited for
            // instead of checked right away.
            Assert.True(await updater.DownloadAndApplyAsync(update, new Progress<int>(reports.Enqueue)));
            await WaitUntil(() => reports.Contains(100), "progress 100");
            Assert.Equal("99.0.0", File.ReadAllText(Path.Combine(AppConfig.DataFolder, "update", "staging", "ClinicAgent.version")));

            // A version with no zip on the server makes the download return false rather than
            // throw.
            var missing = new UpdateCheckResponse { Version = "98.0.0", DownloadUrl = "api/agent/update/download/98.0.0" };
            Assert.False(await updater.DownloadAndApplyAsync(missing, new Progress<int>()));
        }
        finally
        {
            File.Delete(zip);
        }
    }
}
