using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text.Json;
using ClinicAgent.Models;
using Serilog;

namespace ClinicAgent.Core.Updater;

/// <summary>
/// Asks the platform for a newer version, downloads its zip, stages it and hands over to a small
/// step that copies it over the app's folder once the agent has exited, then starts the agent again.
/// </summary>
public class AutoUpdater
{
    private readonly AppConfig _config;
    private readonly string _appDirectory;

    /// <summary>The running app's version, set in the App's project file.</summary>
    public static Version CurrentVersion =>
        Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0);

    public AutoUpdater(AppConfig config, string? appDirectory = null)
    {
        _config = config;
        _appDirectory = appDirectory ?? AppContext.BaseDirectory;
    }

    private Uri ServerUri => new((_config.ServerUrl ?? "").TrimEnd('/') + "/");

    /// <summary>The offered update, or null when there is none (204) or the check fails.</summary>
    public async Task<UpdateCheckResponse?> CheckForUpdateAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var response = await http.GetAsync(new Uri(ServerUri,
                $"api/agent/update/check?version={CurrentVersion.ToString(3)}"));
            if (response.StatusCode == HttpStatusCode.NoContent || !response.IsSuccessStatusCode) return null;
            return JsonSerializer.Deserialize<UpdateCheckResponse>(await response.Content.ReadAsStringAsync());
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Update check failed");
            return null;
        }
    }

    /// <summary>
    /// Downloads the update reporting 0 to 100, extracts it into a staging folder and starts the
    /// step that applies it after the agent exits. Returns false, after logging, on any failure.
    /// </summary>
    public async Task<bool> DownloadAndApplyAsync(UpdateCheckResponse update, IProgress<int> progress)
    {
        try
        {
            var updateDir = Path.Combine(AppConfig.DataFolder, "update");
            var zipPath = Path.Combine(updateDir, $"{update.Version}.zip");
            var stagingDir = Path.Combine(updateDir, "staging");
            if (Directory.Exists(updateDir)) Directory.Delete(updateDir, recursive: true);
            Directory.CreateDirectory(stagingDir);

            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            using (var response = await http.GetAsync(new Uri(ServerUri, update.DownloadUrl), HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength ?? 0;
                await using var input = await response.Content.ReadAsStreamAsync();
                await using var output = File.Create(zipPath);
                var buffer = new byte[81920];
                long received = 0;
                int read;
                progress.Report(0);
                while ((read = await input.ReadAsync(buffer)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    received += read;
                    if (total > 0) progress.Report((int)Math.Min(99, received * 100 / total));
                }
            }
            progress.Report(100);

            ZipFile.ExtractToDirectory(zipPath, stagingDir);
            StartApplyStep(stagingDir);
            Log.Information("Update {Version} staged; it is applied when the agent exits", update.Version);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Update {Version} failed", update.Version);
            return false;
        }
    }

    /// <summary>Waits for this process to exit, copies the staged files over the app and restarts it.</summary>
    private void StartApplyStep(string stagingDir)
    {
        var pid = Environment.ProcessId;
        var processPath = Environment.ProcessPath ?? "";
        // Run through the dotnet host, the app is its entry assembly; otherwise it is its own executable.
        var viaHost = Path.GetFileNameWithoutExtension(processPath) == "dotnet";
        var restartFile = viaHost ? processPath : Path.Combine(_appDirectory, Path.GetFileName(processPath));
        var restartArgs = viaHost ? Path.Combine(_appDirectory, Path.GetFileName(Assembly.GetEntryAssembly()!.Location)) : "";

        var step = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("powershell.exe", ["-NoProfile", "-Command",
                $"Wait-Process -Id {pid} -ErrorAction SilentlyContinue; " +
                $"Copy-Item -Path '{stagingDir}\\*' -Destination '{_appDirectory}' -Recurse -Force; " +
                $"Start-Process -FilePath '{restartFile}'" + (viaHost ? $" -ArgumentList '\"{restartArgs}\"'" : "")])
            : new ProcessStartInfo("/bin/sh", ["-c",
                $"while kill -0 {pid} 2>/dev/null; do sleep 1; done; " +
                $"cp -rf '{stagingDir}/.' '{_appDirectory}' && exec '{restartFile}'" + (viaHost ? $" '{restartArgs}'" : "")]);
        step.UseShellExecute = false;
        step.CreateNoWindow = true;
        Process.Start(step);
    }
}
