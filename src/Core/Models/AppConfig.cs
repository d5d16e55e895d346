using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClinicAgent.Models;

/// <summary>
/// The agent's settings, saved as JSON at LocalApplicationData/ClinicAgent/config.json.
/// </summary>
public class AppConfig
{
    public static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClinicAgent");

    public static string ConfigPath => Path.Combine(DataFolder, "config.json");

    private static readonly JsonSerializerOptions FileOptions = new() { WriteIndented = true };

    public string? ServerUrl { get; set; }
    public string? AuthToken { get; set; }
    public string? UserId { get; set; }
    public string? ClinicId { get; set; }
    public string? ClinicName { get; set; }
    public string? OrganizationId { get; set; }
    public List<RvgProfile> Profiles { get; set; } = [];
    public string? PinHash { get; set; }
    public int PinLockTimeoutMinutes { get; set; } = 5;
    public bool AutoUpdate { get; set; }

    [JsonIgnore]
    public bool HasPin => !string.IsNullOrEmpty(PinHash);

    public static AppConfig Load()
    {
        if (!File.Exists(ConfigPath)) return new AppConfig();
        return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath)) ?? new AppConfig();
    }

    public void Save()
    {
        Directory.CreateDirectory(DataFolder);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, FileOptions));
    }

    public void ClearAuth()
    {
        AuthToken = null;
        UserId = null;
        ClinicId = null;
        ClinicName = null;
        OrganizationId = null;
        Save();
    }
}
