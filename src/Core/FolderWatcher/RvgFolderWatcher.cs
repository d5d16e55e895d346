/*
 * Watches the folders of enabled profiles, including subfolders, for created or renamed files
 * matching each profile's patterns. Each file is waited on until it can be opened exclusively,
 * deduplicated by content hash, uploaded, and the result raised as events. Profiles whose folder
 * is missing at Start are marked not watching, and a 30-second timer starts them once the folder
 * appears. One lock guards the in-flight path set and the profile status map. Start calls Stop
 * first, so it can be called again to re-register after configuration changes.
 */
using ClinicAgent.Core.ApiClient;
using ClinicAgent.Models;
using Serilog;

namespace ClinicAgent.Core.FolderWatcher;

public class RvgFolderWatcher : IDisposable
{
    private readonly AppConfig _config;
    private readonly LansaZaApiClient _apiClient;
    /// <summary>
    /// Holds one watcher per file pattern of each watched profile; Stop disables and disposes them
    /// all.
    /// </summary>
    private readonly List<FileSystemWatcher> _watchers = [];
    /// <summary>
    /// Full paths currently being handled, so that repeated Created or Renamed events for the same
    /// path are ignored while one handler runs. A path is removed when handling ends, so later
    /// activity on it triggers again.
    /// </summary>
    private readonly HashSet<string> _processingFiles = [];
    private readonly object _lock = new();
    private readonly UploadedHashStore _hashStore;
    private System.Threading.Timer? _retryTimer;
    /// <summary>
    /// Maps a profile name to true when watched, or false when its folder was missing and retries
    /// are pending. Disabled profiles never get an entry.
    /// </summary>
    private readonly Dictionary<string, bool> _profileWatchStatus = new();

    /// <summary>Per-profile watching 상태 변경 이벤트</summary>
    public event Action<string, bool>? ProfileWatchStatusChanged;

    /// <summary>profileName으로 현재 watching 여부 조회. 알 수 없는 profile은 null 반환.</summary>
    public bool? GetProfileStatus(string profileName)
    {
        // Returns null for names never registered, including disabled profiles and every profile
        // after Stop.
        lock (_lock)
            return _profileWatchStatus.TryGetValue(profileName, out var v) ? v : null;
    }

    /// <summary>Fired after successful upload: fileName, matched, documentId</summary>
    public event Action<string, bool, string?>? FileUploaded;
    /// <summary>Fired when file is unmatched: documentId, fileName</summary>
    public event Action<string, string>? UnmatchedFileNeedsLinking;

    public RvgFolderWatcher(AppConfig config, LansaZaApiClient apiClient, UploadedHashStore hashStore)
    {
        _config = config;
        _apiClient = apiClient;
        _hashStore = hashStore;
    }

    public void Start()
    {
        // Clear both watchers and profile-status dict before re-registering —
        // otherwise profile names that disappear from a re-Start leave stale
        // entries that the UI iterates forever.
        Stop();

        foreach (var profile in _config.Profiles.Where(p => p.IsEnabled))
        {
            if (!Directory.Exists(profile.WatchFolder))
            {
                Log.Warning("Watch folder does not exist: {Folder} (profile: {Profile}), will retry",
                    profile.WatchFolder, profile.Name);
                // A false entry is exactly what RetryMissingFolders later looks for.
                SetProfileStatus(profile.Name, false);
                continue;
            }

            StartWatchingProfile(profile);
        }

        // The first check runs 30 seconds after Start and then every 30 seconds, on a thread-pool
        // thread.
        _retryTimer = new System.Threading.Timer(_ => RetryMissingFolders(null), null,
            TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    public void Stop()
    {
        // Disposing the timer first stops further retry ticks from being scheduled while the
        // watchers are torn down.
        _retryTimer?.Dispose();
        _retryTimer = null;

        foreach (var w in _watchers)
        {
            w.EnableRaisingEvents = false;
            w.Dispose();
        }
        _watchers.Clear();
        // Entries are cleared without raising ProfileWatchStatusChanged, so listeners learn of
        // removals only by querying.
        lock (_lock) _profileWatchStatus.Clear();
    }

    private void StartWatchingProfile(RvgProfile profile)
    {
        // A profile with no patterns gets no watcher but is still reported as watching.
        foreach (var pattern in profile.FilePatterns)
        {
            var watcher = new FileSystemWatcher(profile.WatchFolder, pattern)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                EnableRaisingEvents = true,
                IncludeSubdirectories = true // Some RVGs write to sub-dirs (e.g. per-patient)
            };

            // Both events lead to OnNewFile, so a file written under one name and renamed into a
            // matching name is still caught. Overlapping events for one path are absorbed by
            // _processingFiles.
            watcher.Created += (s, e) => OnNewFile(e.FullPath, profile);
            watcher.Renamed += (s, e) => OnNewFile(e.FullPath, profile); // Rename-on-complete pattern

            watcher.Error += (s, e) =>
                Log.Error(e.GetException(), "FileSystemWatcher error for {Profile}", profile.Name);

            _watchers.Add(watcher);
        }
        // The status becomes true only after every pattern's watcher is registered. On a retry,
        // this drops the profile from the next waiting list, so its watchers start only once.
        SetProfileStatus(profile.Name, true);
        Log.Information("Watching folder: {Folder} (profile: {Profile})", profile.WatchFolder, profile.Name);
    }

    private void RetryMissingFolders(object? state)
    {
        try
        {
            // Snapshot under lock so StartWatchingProfile-added-to-list race can't
            // throw "Collection was modified" or miss a freshly-cleared status entry.
            List<RvgProfile> waiting;
            lock (_lock)
            {
                // Names are matched here ignoring case, while the dictionary lookups use its
                // default case-sensitive comparer.
                var waitingNames = _profileWatchStatus
                    .Where(kv => !kv.Value)
                    .Select(kv => kv.Key)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                waiting = _config.Profiles
                    .Where(p => p.IsEnabled && waitingNames.Contains(p.Name))
                    .ToList();
            }

            foreach (var profile in waiting)
            {
                // Folders that are still missing keep their false status and are checked again on
                // the next tick.
                if (Directory.Exists(profile.WatchFolder))
                {
                    Log.Information("Watch folder appeared: {Folder} (profile: {Profile}), starting watcher",
                        profile.WatchFolder, profile.Name);
                    StartWatchingProfile(profile);
                }
            }
        }
        catch (Exception ex)
        {
            // Catching everything keeps an exception out of the timer callback, where an unhandled
            // one would end the process.
            Log.Warning(ex, "Error during folder retry check");
        }
    }

    private void SetProfileStatus(string profileName, bool isWatching)
    {
        lock (_lock) _profileWatchStatus[profileName] = isWatching;
        // The event is raised outside the lock, on whichever thread set the status, which may be
        // the timer thread.
        ProfileWatchStatusChanged?.Invoke(profileName, isWatching);
    }

    /// <summary>
    /// This is async void, so nothing awaits it; the body catches its own failures and always
    /// releases the path in finally.
    /// </summary>
    private async void OnNewFile(string filePath, RvgProfile profile)
    {
        // Debounce: ignore duplicate events for the same file
        lock (_lock)
        {
            if (_processingFiles.Contains(filePath)) return;
            _processingFiles.Add(filePath);
        }

        string? hash = null;
        try
        {
            // Wait for file to be fully written (RVG may still be writing)
            await WaitForFileReady(filePath, maxWaitMs: 30000);

            // A file deleted or moved during the wait is dropped without an event.
            if (!File.Exists(filePath)) return;

            // Hash dedupe: skip if this exact file was uploaded recently
            hash = await _hashStore.CheckAndMarkAsync(filePath);
            if (hash == null)
            {
                Log.Information("Skipping duplicate file: {File} (hash already uploaded)",
                    Path.GetFileName(filePath));
                return;
            }

            var fileName = Path.GetFileName(filePath);
            Log.Information("New X-ray detected: {File} (profile: {Profile})", fileName, profile.Name);

            // Unlike the DICOM path, no patient id is passed here.
            var response = await _apiClient.UploadXrayAsync(filePath, _config.Profiles, profile.Name);

            Log.Information("Uploaded {File}: matched={Matched}, docId={DocId}",
                fileName, response.Matched, response.DocumentId);

            FileUploaded?.Invoke(fileName, response.Matched, response.DocumentId);

            // If unmatched, signal UI to show patient search
            if (!response.Matched)
                UnmatchedFileNeedsLinking?.Invoke(response.DocumentId, fileName);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to upload {File}", filePath);
            // Not uploaded after all, so the same file arriving again is not skipped as a duplicate.
            if (hash != null) await _hashStore.ForgetAsync(hash);
        }
        finally
        {
            lock (_lock) _processingFiles.Remove(filePath);
        }
    }

    /// <summary>
    /// Waits until the file is not locked by the writing process (RVG keeps files open while writing).
    /// Times out and uploads anyway after maxWaitMs.
    /// </summary>
    private static async Task WaitForFileReady(string filePath, int maxWaitMs = 30000)
    {
        // Only delay time is counted, so 30000 ms at 500 ms steps allows about 60 attempts. A
        // missing file also raises an IOException here, so it is retried until the time runs out.
        var elapsed = 0;
        const int interval = 500;

        while (elapsed < maxWaitMs)
        {
            try
            {
                // Opening with FileShare.None succeeds only if no other process holds the file
                // open. The stream is closed again immediately.
                using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None);
                break; // File is readable — no exclusive lock from writer
            }
            catch (IOException)
            {
                await Task.Delay(interval);
                elapsed += interval;
            }
        }
    }

    public void Dispose() => Stop();
}
