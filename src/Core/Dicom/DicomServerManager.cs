/*
 * Runs DICOM listeners for each enabled profile: a C-STORE receiver when the profile enables
 * DICOM, and a worklist server when it enables the worklist. Start tears down any running servers
 * first. It then creates each listener with a per-profile context passed as user state, so that
 * listener's handlers see that profile's settings. Upload and linking notifications from C-STORE
 * handlers are relayed through this manager's events. Initialize registers fo-dicom services
 * through its setup builder, which the server factory relies on.
 */
using ClinicAgent.Core.ApiClient;
using ClinicAgent.Models;
using FellowOakDicom;
using FellowOakDicom.Network;
using Serilog;

namespace ClinicAgent.Core.Dicom;

/// <summary>
/// Starts a C-STORE SCP server per profile based on DICOM_ENABLED config.
/// Provider factory pattern: each server gets its own CStoreContext via UserState.
/// </summary>
public class DicomServerManager : IDisposable
{
    private readonly AppConfig _config;
    private readonly LansaZaApiClient _apiClient;
    private readonly List<IDicomServer> _servers = [];
    private readonly UploadedHashStore _hashStore;

    public event Action<string, bool, string?>? FileUploaded;
    public event Action<string, string>? UnmatchedFileNeedsLinking;

    public DicomServerManager(AppConfig config, LansaZaApiClient apiClient, UploadedHashStore hashStore)
    {
        _config = config;
        _apiClient = apiClient;
        _hashStore = hashStore;
    }

    public static void Initialize()
    {
        new DicomSetupBuilder()
            .RegisterServices(s => s.AddFellowOakDicom())
            .Build();
        Log.Information("fo-dicom initialized");
    }

    public void Start()
    {
        // Stopping first lets Start be called again after a config change without old listeners
        // still holding their ports.
        Stop();

        foreach (var profile in _config.Profiles.Where(p => p.IsEnabled))
        {
            if (profile.DicomEnabled)
                StartCStoreServer(profile);

            if (profile.DicomWorklistEnabled)
                StartWorklistServer(profile);
        }
    }

    public void Stop()
    {
        foreach (var server in _servers)
            server.Dispose();
        // Clearing after disposal keeps a repeated Stop or Dispose from disposing the same servers
        // twice.
        _servers.Clear();
    }

    private void StartCStoreServer(RvgProfile profile)
    {
        try
        {
            // The lambdas read the manager's events when they fire, so handlers subscribed after
            // Start still get notified.
            var ctx = new CStoreContext
            {
                ApiClient = _apiClient,
                Config = _config,
                Profile = profile,
                HashStore = _hashStore,
                FileUploaded = (f, m, d) => FileUploaded?.Invoke(f, m, d),
                UnmatchedFileNeedsLinking = (d, f) => UnmatchedFileNeedsLinking?.Invoke(d, f),
            };

            var server = DicomServerFactory.Create<CStoreServiceProvider>(
                "0.0.0.0", profile.DicomPort, userState: ctx);

            _servers.Add(server);
            Log.Information("DICOM C-STORE SCP listening on port {Port} as '{AE}' (profile: {Profile})",
                profile.DicomPort, profile.DicomAeTitle, profile.Name);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to start DICOM C-STORE SCP on port {Port} (profile: {Profile}). Note: port 104 requires administrator privileges.",
                profile.DicomPort, profile.Name);
        }
    }

    private void StartWorklistServer(RvgProfile profile)
    {
        try
        {
            // Unlike the C-STORE context, this one carries no config, hash store or callbacks.
            var ctx = new WorklistContext
            {
                ApiClient = _apiClient,
                Profile = profile,
            };

            var server = DicomServerFactory.Create<WorklistServiceProvider>(
                "0.0.0.0", profile.DicomWorklistPort, userState: ctx);

            _servers.Add(server);
            Log.Information("DICOM Worklist SCP listening on port {Port} as '{AE}' (profile: {Profile})",
                profile.DicomWorklistPort, profile.DicomWorklistAeTitle, profile.Name);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to start DICOM Worklist SCP on port {Port} (profile: {Profile})",
                profile.DicomWorklistPort, profile.Name);
        }
    }

    public void Dispose() => Stop();
}
