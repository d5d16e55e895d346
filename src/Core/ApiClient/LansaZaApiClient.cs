/*
 * Wraps the agent's HTTP API. A caller first fetches a user's clinics, then logs in to one; the
 * returned token and clinic data are written into the shared AppConfig and saved, and later calls
 * send that token as a Bearer header. One HttpClient is kept for the object's lifetime, so its
 * default Authorization header is shared by every call. Each method builds an absolute URL from
 * the configured server, sends the request and reads the body as text. On a non-success status it
 * throws ApiException with the server's error text or a fixed fallback.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ClinicAgent.Models;

namespace ClinicAgent.Core.ApiClient;

public class LansaZaApiClient : IDisposable
{
    /// <summary>
    /// Reused for every request. SetAuthHeader changes its default headers, so the auth state lives
    /// here as well as in the config.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Shared with whoever passed it in. LoginAsync writes the auth fields into it and LogoutAsync
    /// clears them, so other holders of the same AppConfig see those changes.
    /// </summary>
    private readonly AppConfig _config;

    public LansaZaApiClient(AppConfig config)
    {
        _config = config;
        // The five-minute limit covers every call, including whole-file uploads. A request that
        // runs past it ends in TaskCanceledException.
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
    }

    /// <summary>
    /// Trailing slashes are trimmed so exactly one slash joins the parts: "host/" and "host" both
    /// give "host/api/agent/login". A null ServerUrl yields "/api/agent/login", a relative URI that
    /// this client, having no BaseAddress, cannot send.
    /// </summary>
    private string BuildUrl(string path) =>
        $"{(_config.ServerUrl ?? "").TrimEnd('/')}/{path}";

    /// <summary>
    /// Reads the token from config at call time. It only sets the header when the token is
    /// non-empty and never removes it, so a header set earlier stays on the client.
    /// </summary>
    private void SetAuthHeader()
    {
        if (!string.IsNullOrEmpty(_config.AuthToken))
        {
            _http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", _config.AuthToken);
        }
    }

    /// <summary>
    /// Runs before login, so SetAuthHeader is not called and the user is identified only by email
    /// and hashed password. It returns an empty list when the body deserializes to null or has no
    /// clinics.
    /// </summary>
    public async Task<List<ClinicInfo>> GetClinicsAsync(string email, string password)
    {
        var hashedPassword = HashPassword(password);
        // Sent in the body, as LoginAsync does, so the credentials stay out of URLs and logs.
        var body = new { email, password = hashedPassword };
        var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var response = await _http.PostAsync(BuildUrl("api/agent/clinics"), content);
        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // A JSON error body without an error field falls back to the fixed message. A body
            // that is not JSON, or is empty, makes Deserialize throw JsonException, which escapes
            // instead of ApiException. The same holds for every method below.
            var error = JsonSerializer.Deserialize<ErrorResponse>(json);
            throw new ApiException(error?.Error ?? "Failed to fetch clinics");
        }

        var data = JsonSerializer.Deserialize<ClinicsResponse>(json);
        return data?.Clinics ?? new List<ClinicInfo>();
    }

    public async Task<LoginResponse> LoginAsync(string email, string password, string clinicId)
    {
        var hashedPassword = HashPassword(password);
        var body = new { email, password = hashedPassword, clinicId };
        var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        var response = await _http.PostAsync(BuildUrl("api/agent/login"), content);
        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var error = JsonSerializer.Deserialize<ErrorResponse>(json);
            throw new ApiException(error?.Error ?? "Login failed");
        }

        // A literal "null" body deserializes to null, hence the explicit throw. In that case
        // config is left untouched.
        var result = JsonSerializer.Deserialize<LoginResponse>(json)
            ?? throw new ApiException("Invalid response from server");

        // Store auth data in config
        _config.AuthToken = result.Token;
        _config.UserId = result.UserId;
        _config.ClinicId = result.ClinicId;
        _config.ClinicName = result.ClinicName;
        _config.OrganizationId = result.OrganizationId;
        // Persists the new session before the header is set. SetAuthHeader reads
        // _config.AuthToken, so it must follow the assignments above. An empty Token leaves the
        // header unset.
        _config.Save();

        SetAuthHeader();
        return result;
    }

    public async Task<UploadResponse> UploadXrayAsync(string filePath, List<RvgProfile> profiles, string? rvgProfileName = null, string? dicomPatientId = null)
    {
        // Each authenticated call refreshes the header first, so a token placed in config by other
        // code is picked up before sending.
        SetAuthHeader();

        var fileName = Path.GetFileName(filePath);
        var mimeType = GetMimeType(filePath);
        // The whole file is held in memory. X-File-Size is this array's byte count, not the size
        // on disk.
        var fileBytes = await File.ReadAllBytesAsync(filePath);

        var request = new HttpRequestMessage(HttpMethod.Post, BuildUrl("api/agent/upload"));
        request.Content = new ByteArrayContent(fileBytes);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
        // File metadata travels in custom headers while the raw bytes form the body, with no
        // multipart wrapping.
        request.Headers.Add("X-File-Name", fileName);
        request.Headers.Add("X-Mime-Type", mimeType);
        request.Headers.Add("X-File-Size", fileBytes.Length.ToString());

        if (!string.IsNullOrEmpty(rvgProfileName))
        {
            request.Headers.Add("X-RVG-Profile", rvgProfileName);
        }

        // profiles must not be null, because Count on null throws. An empty list omits the header;
        // otherwise the whole list goes as one JSON string in a single header value.
        if (profiles.Count > 0)
        {
            var profilesJson = JsonSerializer.Serialize(profiles);
            request.Headers.Add("X-Profiles", profilesJson);
        }

        if (!string.IsNullOrEmpty(dicomPatientId))
        {
            request.Headers.Add("X-DICOM-PatientID", dicomPatientId);
        }

        var response = await _http.SendAsync(request);
        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var error = JsonSerializer.Deserialize<ErrorResponse>(json);
            throw new ApiException(error?.Error ?? "Upload failed");
        }

        return JsonSerializer.Deserialize<UploadResponse>(json)
            ?? throw new ApiException("Invalid upload response");
    }

    /// <summary>
    /// In-memory variant: the caller supplies the name and MIME type, and no RVG, profile or
    /// patient headers are sent.
    /// </summary>
    public async Task<UploadResponse> UploadXrayAsync(byte[] fileBytes, string fileName, string mimeType)
    {
        SetAuthHeader();

        var request = new HttpRequestMessage(HttpMethod.Post, BuildUrl("api/agent/upload"));
        request.Content = new ByteArrayContent(fileBytes);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
        request.Headers.Add("X-File-Name", fileName);
        request.Headers.Add("X-Mime-Type", mimeType);
        request.Headers.Add("X-File-Size", fileBytes.Length.ToString());

        var response = await _http.SendAsync(request);
        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var error = JsonSerializer.Deserialize<ErrorResponse>(json);
            throw new ApiException(error?.Error ?? "Upload failed");
        }

        return JsonSerializer.Deserialize<UploadResponse>(json)
            ?? throw new ApiException("Invalid upload response");
    }

    public async Task<List<PatientSearchResult>> SearchPatientsAsync(string query)
    {
        SetAuthHeader();
        // Escaping keeps the query a single parameter: "Ann Lee" becomes "Ann%20Lee", and an "&"
        // in the text cannot start a new parameter.
        var url = BuildUrl($"api/agent/patients/search?q={Uri.EscapeDataString(query)}");
        var response = await _http.GetAsync(url);
        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var error = JsonSerializer.Deserialize<ErrorResponse>(json);
            throw new ApiException(error?.Error ?? "Patient search failed");
        }

        var data = JsonSerializer.Deserialize<PatientSearchResponse>(json);
        return data?.Patients ?? new List<PatientSearchResult>();
    }

    public async Task<MatchResponse> MatchDocumentAsync(string documentId, string patientId)
    {
        SetAuthHeader();
        // The patient id is sent under the field name personId.
        var body = new { documentId = documentId, personId = patientId };
        var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        var response = await _http.PostAsync(BuildUrl("api/agent/match"), content);
        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var error = JsonSerializer.Deserialize<ErrorResponse>(json);
            throw new ApiException(error?.Error ?? "Match failed");
        }

        return JsonSerializer.Deserialize<MatchResponse>(json)
            ?? throw new ApiException("Invalid match response");
    }

    public async Task<RecentUploadsResponse> GetRecentUploadsAsync(int limit = 50, int skip = 0)
    {
        SetAuthHeader();
        // limit and skip are passed through unchecked. The defaults ask for the first 50 uploads.
        var url = BuildUrl($"api/agent/recent-uploads?limit={limit}&skip={skip}");
        var response = await _http.GetAsync(url);
        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var error = JsonSerializer.Deserialize<ErrorResponse>(json);
            throw new ApiException(error?.Error ?? "Failed to fetch recent uploads");
        }

        return JsonSerializer.Deserialize<RecentUploadsResponse>(json)
            ?? throw new ApiException("Invalid response from server");
    }

    public async Task<List<ProviderInfo>> GetProvidersAsync()
    {
        SetAuthHeader();
        var response = await _http.GetAsync(BuildUrl("api/agent/providers"));
        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var error = JsonSerializer.Deserialize<ErrorResponse>(json);
            throw new ApiException(error?.Error ?? "Failed to fetch providers");
        }

        var data = JsonSerializer.Deserialize<ProvidersResponse>(json);
        return data?.Providers ?? new List<ProviderInfo>();
    }

    public async Task<ShareResponse> ShareDocumentAsync(string documentId, List<string> userIds)
    {
        SetAuthHeader();
        var body = new { documentId, userIds };
        var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        var response = await _http.PostAsync(BuildUrl("api/agent/share"), content);
        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var error = JsonSerializer.Deserialize<ErrorResponse>(json);
            throw new ApiException(error?.Error ?? "Share failed");
        }

        return JsonSerializer.Deserialize<ShareResponse>(json)
            ?? throw new ApiException("Invalid share response");
    }

    public async Task<List<WorklistPatient>> GetWorklistPatientsAsync()
    {
        SetAuthHeader();
        var response = await _http.GetAsync(BuildUrl("api/agent/worklist"));
        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var error = JsonSerializer.Deserialize<ErrorResponse>(json);
            throw new ApiException(error?.Error ?? "Failed to fetch worklist");
        }

        // Returns an empty list, never null, when the body deserializes to null or has no
        // patients.
        var data = JsonSerializer.Deserialize<WorklistResponse>(json);
        return data?.Patients ?? new List<WorklistPatient>();
    }

    public async Task RequestPinResetAsync()
    {
        SetAuthHeader();
        // Null content posts a request with no body.
        var response = await _http.PostAsync(BuildUrl("api/agent/pin-reset/request"), null);
        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var error = JsonSerializer.Deserialize<ErrorResponse>(json);
            throw new ApiException(error?.Error ?? "Failed to send reset code");
        }
    }

    public async Task<bool> VerifyPinResetAsync(string code)
    {
        SetAuthHeader();
        var body = new { code };
        var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        var response = await _http.PostAsync(BuildUrl("api/agent/pin-reset/verify"), content);
        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var error = JsonSerializer.Deserialize<ErrorResponse>(json);
            throw new ApiException(error?.Error ?? "Verification failed");
        }

        // Only ever returns true, because every failure surfaces as ApiException instead.
        return true;
    }

    public async Task LogoutAsync()
    {
        SetAuthHeader();
        // Any exception from the request is logged and swallowed, and the response status is not
        // checked. ClearAuth therefore always runs, so local sign-out happens even when the server
        // is unreachable.
        try
        {
            await _http.PostAsync(BuildUrl("api/agent/logout"), null);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Logout request failed (token may already be invalid)");
        }

        _config.ClearAuth();
    }

    /// <summary>
    /// SHA-256 over the UTF-8 bytes, rendered as 64 lowercase hex characters. For example, bytes AB
    /// 01 become "AB-01", then "ab01". Both login calls use it, so the server sees the same value
    /// each time.
    /// </summary>
    private static string HashPassword(string password)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(password));
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// The extension is lowercased first, so "SCAN.JPG" maps to image/jpeg. A missing or unlisted
    /// extension maps to application/octet-stream.
    /// </summary>
    private static string GetMimeType(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".bmp" => "image/bmp",
            ".gif" => "image/gif",
            ".tif" or ".tiff" => "image/tiff",
            ".webp" => "image/webp",
            ".dcm" => "application/dicom",
            ".pdf" => "application/pdf",
            _ => "application/octet-stream"
        };
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}

/// <summary>
/// Its message is the server's error text when one was parsed, otherwise the calling method's
/// fallback.
/// </summary>
public class ApiException : Exception
{
    public ApiException(string message) : base(message) { }
}
