/*
 * Checks that AppConfig round-trips through its saved file and that ClearAuth removes only the
 * login from that file. It also checks that UploadedHashStore tells files apart by content, not
 * name, across instances.
 */
using ClinicAgent.Core.ApiClient;
using ClinicAgent.Models;
using Xunit;

namespace ClinicAgent.Tests;

public class ConfigAndHashStoreTests
{
    [Fact]
    public void Config_round_trips_and_ClearAuth_forgets_only_the_login()
    {
        var config = new AppConfig
        {
            ServerUrl = "http://127.0.0.1:1", AuthToken = "t", UserId = "u", ClinicId = "c", ClinicName = "Harbor",
            OrganizationId = "o", PinHash = "h", PinLockTimeoutMinutes = 15, AutoUpdate = true,
            Profiles = [new RvgProfile { Name = "Room 1", WatchFolder = "/x", DicomEnabled = true, MmPerPixel = 0.02f }],
        };
        config.Save();

        var loaded = AppConfig.Load();
        Assert.Equal("Harbor", loaded.ClinicName);
        Assert.True(loaded.HasPin);
        Assert.Equal(15, loaded.PinLockTimeoutMinutes);
        Assert.Equal(0.02f, Assert.Single(loaded.Profiles).MmPerPixel);

        // ClearAuth runs on the loaded copy but the check reloads from disk, so it must also save;
        // the PIN hash, server URL and profiles survive.
        loaded.ClearAuth();
        var cleared = AppConfig.Load();
        Assert.Null(cleared.AuthToken);
        Assert.Null(cleared.ClinicId);
        Assert.Equal("h", cleared.PinHash);
        Assert.Equal("http://127.0.0.1:1", cleared.ServerUrl);
        Assert.Single(cleared.Profiles);
    }

    [Fact]
    public async Task Hash_store_skips_a_second_copy_even_after_a_restart()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var first = Path.Combine(folder, "a.png");
        // Random bytes make this content new, so no hash marked by an earlier test can make the
        // first check return null.
        File.WriteAllBytes(first, Guid.NewGuid().ToByteArray());
        var copy = Path.Combine(folder, "copy-of-a.png");
        File.Copy(first, copy);
        var other = Path.Combine(folder, "b.png");
        File.WriteAllBytes(other, Guid.NewGuid().ToByteArray());

        var store = new UploadedHashStore();
        Assert.NotNull(await store.CheckAndMarkAsync(first));
        Assert.Null(await store.CheckAndMarkAsync(copy));

        // A fresh instance still knows the first file's hash, so marks outlive one object, while
        // unseen content is still accepted.
        var restarted = new UploadedHashStore();
        Assert.Null(await restarted.CheckAndMarkAsync(first));
        Assert.NotNull(await restarted.CheckAndMarkAsync(other));
    }
}
