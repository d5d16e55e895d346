using System.Security.Cryptography;
using System.Text.Json;
using ClinicAgent.Models;

namespace ClinicAgent.Core.ApiClient;

/// <summary>
/// Remembers the SHA-256 of every file uploaded in the last 30 days, in uploaded-hashes.json
/// beside the config, so the same content is not uploaded twice.
/// </summary>
public class UploadedHashStore
{
    private static readonly TimeSpan KeepFor = TimeSpan.FromDays(30);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _path = Path.Combine(AppConfig.DataFolder, "uploaded-hashes.json");
    private Dictionary<string, DateTime>? _hashes;

    /// <summary>
    /// Returns the file's hash after remembering it, or null when the same content was already
    /// uploaded recently.
    /// </summary>
    public async Task<string?> CheckAndMarkAsync(string filePath)
    {
        string hash;
        await using (var stream = File.OpenRead(filePath))
            hash = Convert.ToHexString(await SHA256.HashDataAsync(stream)).ToLowerInvariant();

        await _gate.WaitAsync();
        try
        {
            _hashes ??= File.Exists(_path)
                ? JsonSerializer.Deserialize<Dictionary<string, DateTime>>(await File.ReadAllTextAsync(_path)) ?? []
                : [];

            var now = DateTime.UtcNow;
            foreach (var old in _hashes.Where(kv => now - kv.Value > KeepFor).Select(kv => kv.Key).ToList())
                _hashes.Remove(old);

            if (_hashes.ContainsKey(hash)) return null;

            _hashes[hash] = now;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(_hashes));
            return hash;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Forgets a hash that CheckAndMarkAsync remembered, when that upload failed, so the same
    /// content is taken again.
    /// </summary>
    public async Task ForgetAsync(string hash)
    {
        await _gate.WaitAsync();
        try
        {
            if (_hashes?.Remove(hash) == true)
                await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(_hashes));
        }
        finally
        {
            _gate.Release();
        }
    }
}
