// Stand-in for the clinic platform's HTTP API (the "api/agent/..." routes LansaZaApiClient and
// AutoUpdater call), which can't be had here. Answers are computed from seed.json and what is
// sent; uploads, links, shares and tokens live in memory, uploaded files in the data folder.
// Start: dotnet run --project stubs/ApiServer -- http://127.0.0.1:5080 /tmp/clinic-api
// An update is offered once <data folder>/updates/<version>.zip exists.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ClinicAgent.Models;

namespace ApiServer;

public record SeedAccount(string Email, string Password, string UserId, List<string> ClinicIds);
public record SeedPatient(string Id, string PatientNumber, string FirstName, string LastName, string DateOfBirth, string Sex);
public record SeedClinic(string Id, string Name, string OrganizationId, List<SeedPatient> Patients, List<ProviderInfo> Providers);
public record Seed(List<SeedAccount> Accounts, List<SeedClinic> Clinics);
public record Session(string UserId, SeedClinic Clinic);

public class Document
{
    public required string Id { get; init; }
    public required Session Owner { get; init; }
    public required string Name { get; init; }
    public required long Size { get; init; }
    public required string Profile { get; init; }
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
    public SeedPatient? Patient { get; set; }
    public string MatchStatus { get; set; } = "unmatched";
    public List<string> SharedWith { get; set; } = [];
}

public static class Server
{
    public static void Main(string[] args) =>
        Start(args.Length > 0 ? args[0] : "http://127.0.0.1:5080",
            args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "clinic-api")).WaitForShutdown();

    /// <summary>Starts the server on the given loopback URL (port 0 picks a free one).</summary>
    public static WebApplication Start(string url, string dataDir)
    {
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        var sessions = new Dictionary<string, Session>();
        var documents = new List<Document>();
        var resetCodes = new Dictionary<string, string>();
        var gate = new object();
        Directory.CreateDirectory(Path.Combine(dataDir, "uploads"));
        var updatesDir = Directory.CreateDirectory(Path.Combine(dataDir, "updates")).FullName;

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        IResult Error(int status, string message) => Results.Json(new ErrorResponse { Error = message }, statusCode: status);
        string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        SeedAccount? Account(string? email, string? passwordHash) => seed.Accounts.FirstOrDefault(a =>
            string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase) && Sha256(a.Password) == passwordHash);
        Session? Authorized(HttpContext ctx)
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            lock (gate) return header.StartsWith("Bearer ") && sessions.TryGetValue(header[7..], out var s) ? s : null;
        }
        Document? Find(Session session, string? id)
        {
            lock (gate) return documents.FirstOrDefault(d => d.Id == id && d.Owner.Clinic == session.Clinic);
        }
        RecentUploadItem Item(Document d, SeedClinic clinic) => new()
        {
            Id = d.Id, Name = d.Name, MatchStatus = d.MatchStatus, FileSize = d.Size, CreatedAt = d.CreatedAt,
            PatientName = d.Patient is null ? null : $"{d.Patient.FirstName} {d.Patient.LastName}", RvgProfile = d.Profile,
            SharedWithUserIds = d.SharedWith.ToList(),
            SharedWith = clinic.Providers.Where(p => d.SharedWith.Contains(p.Id))
                .Select(p => new SharedUserInfo { Id = p.Id, Name = p.Name }).ToList(),
        };

        app.MapPost("/api/agent/clinics", (JsonObject body) =>
            Account((string?)body["email"], (string?)body["password"]) is { } account
                ? Results.Json(new ClinicsResponse
                {
                    Clinics = seed.Clinics.Where(c => account.ClinicIds.Contains(c.Id))
                        .Select(c => new ClinicInfo { Id = c.Id, Name = c.Name }).ToList()
                })
                : Error(401, "Invalid email or password"));

        app.MapPost("/api/agent/login", (JsonObject body) =>
        {
            var account = Account((string?)body["email"], (string?)body["password"]);
            if (account is null) return Error(401, "Invalid email or password");
            var clinic = seed.Clinics.FirstOrDefault(c => c.Id == (string?)body["clinicId"] && account.ClinicIds.Contains(c.Id));
            if (clinic is null) return Error(403, "This account has no access to that clinic");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            lock (gate) sessions[token] = new Session(account.UserId, clinic);
            Console.WriteLine($"Login: {account.Email} at {clinic.Name}");
            return Results.Json(new LoginResponse
            {
                Token = token, UserId = account.UserId, ClinicId = clinic.Id, ClinicName = clinic.Name,
                OrganizationId = clinic.OrganizationId
            });
        });

        var agent = app.MapGroup("/api/agent").AddEndpointFilter(async (ctx, next) =>
        {
            var path = ctx.HttpContext.Request.Path.Value ?? "";
            if (path.EndsWith("/clinics") || path.EndsWith("/login") || path.Contains("/update/")) return await next(ctx);
            return Authorized(ctx.HttpContext) is null ? Error(401, "Not logged in") : await next(ctx);
        });

        agent.MapPost("/logout", (HttpContext ctx) =>
        {
            lock (gate) sessions.Remove(ctx.Request.Headers.Authorization.ToString()[7..]);
            return Results.Ok();
        });

        agent.MapPost("/upload", async (HttpContext ctx) =>
        {
            var session = Authorized(ctx)!;
            var headers = ctx.Request.Headers;
            var name = headers["X-File-Name"].ToString();
            if (string.IsNullOrEmpty(name)) return Error(400, "X-File-Name is required");
            var id = Guid.NewGuid().ToString("N");
            var path = Path.Combine(dataDir, "uploads", id + Path.GetExtension(Path.GetFileName(name)));
            await using (var file = File.Create(path)) await ctx.Request.Body.CopyToAsync(file);
            var dicomId = headers["X-DICOM-PatientID"].ToString();
            var numbersInName = Regex.Matches(name, @"\d+").Select(m => m.Value).ToHashSet();
            var patient = session.Clinic.Patients.FirstOrDefault(p => dicomId.Length > 0
                ? p.PatientNumber == dicomId
                : numbersInName.Contains(p.PatientNumber));
            var document = new Document
            {
                Id = id, Owner = session, Name = name, Size = new FileInfo(path).Length,
                Profile = headers["X-RVG-Profile"].ToString(), Patient = patient,
                MatchStatus = patient is null ? "unmatched" : "auto",
            };
            lock (gate) documents.Add(document);
            Console.WriteLine($"Upload: {name} ({document.Size} bytes) -> {document.MatchStatus}");
            return Results.Json(new UploadResponse { Matched = patient is not null, DocumentId = id });
        });

        agent.MapGet("/patients/search", (HttpContext ctx, string? q) =>
        {
            var query = q ?? "";
            var found = Authorized(ctx)!.Clinic.Patients.Where(p =>
                    p.PatientNumber.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    $"{p.FirstName} {p.LastName}".Contains(query, StringComparison.OrdinalIgnoreCase))
                .Select(p => new PatientSearchResult
                    { Id = p.Id, FirstName = p.FirstName, LastName = p.LastName, PatientNumber = p.PatientNumber });
            return Results.Json(new PatientSearchResponse { Patients = found.ToList() });
        });

        agent.MapPost("/match", (HttpContext ctx, JsonObject body) =>
        {
            var session = Authorized(ctx)!;
            var document = Find(session, (string?)body["documentId"]);
            var patient = session.Clinic.Patients.FirstOrDefault(p => p.Id == (string?)body["personId"]);
            if (document is null || patient is null) return Error(404, "Document or patient not found");
            document.Patient = patient;
            document.MatchStatus = "manual";
            return Results.Json(new { success = true });
        });

        agent.MapGet("/recent-uploads", (HttpContext ctx, int? limit, int? skip) =>
        {
            var session = Authorized(ctx)!;
            List<Document> mine;
            lock (gate) mine = documents.Where(d => d.Owner.Clinic == session.Clinic && d.Owner.UserId == session.UserId)
                .OrderByDescending(d => d.CreatedAt).ToList();
            return Results.Json(new RecentUploadsResponse
            {
                Total = mine.Count,
                Items = mine.Skip(skip ?? 0).Take(limit ?? 50).Select(d => Item(d, session.Clinic)).ToList()
            });
        });

        agent.MapGet("/providers", (HttpContext ctx) =>
            Results.Json(new ProvidersResponse { Providers = Authorized(ctx)!.Clinic.Providers }));

        agent.MapPost("/share", (HttpContext ctx, JsonObject body) =>
        {
            var session = Authorized(ctx)!;
            var document = Find(session, (string?)body["documentId"]);
            if (document is null) return Error(404, "Document not found");
            var userIds = body["userIds"]?.AsArray().Select(n => (string?)n).ToList() ?? [];
            if (userIds.Any(u => session.Clinic.Providers.All(p => p.Id != u))) return Error(400, "Unknown provider");
            document.SharedWith = userIds!;
            return Results.Json(new { success = true });
        });

        agent.MapGet("/worklist", (HttpContext ctx) => Results.Json(new WorklistResponse
        {
            Patients = Authorized(ctx)!.Clinic.Patients.Select(p => new WorklistPatient
            {
                DicomPatientName = $"{p.LastName}^{p.FirstName}", PatientNumber = p.PatientNumber,
                DateOfBirth = p.DateOfBirth.Replace("-", ""), Sex = p.Sex
            }).ToList()
        }));

        agent.MapPost("/pin-reset/request", (HttpContext ctx) =>
        {
            var user = Authorized(ctx)!.UserId;
            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            lock (gate) resetCodes[user] = code;
            Console.WriteLine($"PIN reset code for {user}: {code}");
            return Results.Ok();
        });

        agent.MapPost("/pin-reset/verify", (HttpContext ctx, JsonObject body) =>
        {
            var user = Authorized(ctx)!.UserId;
            lock (gate)
            {
                if (!resetCodes.TryGetValue(user, out var code) || code != (string?)body["code"])
                    return Error(400, "Invalid or expired code");
                resetCodes.Remove(user);
            }
            return Results.Ok();
        });

        Version? ZipVersion(string path) => Version.TryParse(Path.GetFileNameWithoutExtension(path), out var v) ? v : null;

        agent.MapGet("/update/check", (string? version) =>
        {
            var current = Version.TryParse(version, out var v) ? v : new Version(0, 0);
            var newest = Directory.GetFiles(updatesDir, "*.zip")
                .Select(ZipVersion).Where(z => z is not null && z > current).Max();
            if (newest is null) return Results.NoContent();
            var notes = Path.Combine(updatesDir, $"{newest}.txt");
            return Results.Json(new UpdateCheckResponse
            {
                Version = newest.ToString(), Mandatory = false, DownloadUrl = $"api/agent/update/download/{newest}",
                ReleaseNotes = File.Exists(notes) ? File.ReadAllText(notes) : null,
            });
        });

        agent.MapGet("/update/download/{version}", (string version) =>
        {
            // Only a version names a file, so no other path can be asked for.
            var zip = Path.Combine(updatesDir, $"{version}.zip");
            return Version.TryParse(version, out _) && File.Exists(zip)
                ? Results.File(zip, "application/zip")
                : Error(404, "No such update");
        });

        app.Start();
        return app;
    }
}
