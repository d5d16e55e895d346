/*
 * Runs the agent's DICOM storage and worklist servers on free loopback ports and plays the device
 * side with dcmtk's command-line tools. MakeDicom writes a text dump and converts it with
 * dump2dcm. StartServers logs in and starts one profile with both servers enabled. Each test then
 * sends or queries and checks what the servers reported.
 */
using ClinicAgent.Core.ApiClient;
using ClinicAgent.Core.Dicom;
using ClinicAgent.Models;
using Xunit;
using static ClinicAgent.Tests.TestSupport;

namespace ClinicAgent.Tests;

/// <summary>The DICOM servers, with dcmtk's storescu and findscu as the modality.</summary>
public class DicomJobsTests
{
    private static string MakeDicom(string folder, string sopInstance, string patientId)
    {
        var dump = Path.Combine(folder, sopInstance + ".dump");
        // The pixel data is sized to match the dump: 16 columns by 8 rows of 16-bit samples is 16
        // × 8 × 2 = 256 bytes.
        File.WriteAllBytes(Path.Combine(folder, "pixels.raw"), new byte[16 * 8 * 2]);
        File.WriteAllText(dump, $"""
            (0008,0016) UI =SecondaryCaptureImageStorage
            (0008,0018) UI [{sopInstance}]
            (0010,0010) PN [Test^Patient]
            (0010,0020) LO [{patientId}]
            (0028,0002) US 1
            (0028,0004) CS [MONOCHROME2]
            (0028,0010) US 8
            (0028,0011) US 16
            (0028,0100) US 16
            (0028,0101) US 16
            (0028,0102) US 15
            (0028,0103) US 0
            (7fe0,0010) OW ={Path.Combine(folder, "pixels.raw")}
            """);
        var file = Path.Combine(folder, sopInstance + ".dcm");
        Dcmtk("dump2dcm", "-q", "+te", dump, file);
        return file;
    }

    private static async Task<(DicomServerManager Manager, RvgProfile Profile, AppConfig Config)> StartServers()
    {
        var config = await LoggedInConfig();
        var profile = new RvgProfile
        {
            Name = "Modality", WatchFolder = "/none", DicomEnabled = true, DicomPort = FreePort(),
            DicomWorklistEnabled = true, DicomWorklistPort = FreePort(), DicomAeTitle = "ROOM1",
        };
        config.Profiles.Add(profile);
        DicomServerManager.Initialize();
        var manager = new DicomServerManager(config, new LansaZaApiClient(config), new UploadedHashStore());
        manager.Start();
        return (manager, profile, config);
    }

    [Fact]
    public async Task Received_images_are_saved_uploaded_with_their_patient_id_and_deduplicated()
    {
        var (manager, profile, config) = await StartServers();
        using var _ = manager;
        var uploads = new List<(string File, bool Matched)>();
        var unmatched = new List<string>();
        // Uploads can be reported off the test's thread, hence the lock around the add.
        manager.FileUploaded += (file, matched, _) => { lock (uploads) uploads.Add((file, matched)); };
        manager.UnmatchedFileNeedsLinking += (_, file) => unmatched.Add(file);
        var folder = Directory.CreateTempSubdirectory().FullName;
        var known = MakeDicom(folder, $"1.2.826.0.1.3680043.9.{Random.Shared.Next()}", "1002");
        var unknown = MakeDicom(folder, $"1.2.826.0.1.3680043.9.{Random.Shared.Next()}", "7777");

        // Only the first send is verbose, so its Success reply can be checked. The second send
        // repeats the same file and must not upload again, which the wait for exactly two uploads
        // relies on.
        Assert.Contains("Success", Dcmtk("storescu", "-v", "127.0.0.1", profile.DicomPort.ToString(), known));
        Dcmtk("storescu", "127.0.0.1", profile.DicomPort.ToString(), known);
        Dcmtk("storescu", "127.0.0.1", profile.DicomPort.ToString(), unknown);
        await WaitUntil(() => uploads.Count == 2, "two uploads");

        // Patient 1002 is known to the server, so that image is matched; 7777 is not, so it is
        // offered for linking.
        Assert.Equal((Path.GetFileName(known), true), uploads[0]);
        Assert.Equal((Path.GetFileName(unknown), false), uploads[1]);
        Assert.Equal([Path.GetFileName(unknown)], unmatched);
        // The received file is kept in dicom-recv under the same file name, its SOP instance UID
        // plus .dcm, and dcmdump shows the patient ID survived.
        var saved = Path.Combine(AppConfig.DataFolder, "dicom-recv", Path.GetFileName(known));
        Assert.Contains("[1002]", Dcmtk("dcmdump", saved));

        // An image whose upload failed is taken again when the device retries it.
        var token = config.AuthToken;
        config.AuthToken = "expired";
        var retried = MakeDicom(folder, $"1.2.826.0.1.3680043.9.{Random.Shared.Next()}", "1003");
        // Dcmtk turns storescu's non-zero exit into a failed assertion whose message carries the
        // tool's error output, and the status code is looked for there.
        var refused = Assert.ThrowsAny<Exception>(() => Dcmtk("storescu", "-v", "127.0.0.1", profile.DicomPort.ToString(), retried));
        Assert.Contains("0x110", refused.Message);
        config.AuthToken = token;
        // Once the token is restored, the resent image must upload, so the failed attempt cannot
        // have marked its hash as seen.
        Dcmtk("storescu", "127.0.0.1", profile.DicomPort.ToString(), retried);
        await WaitUntil(() => uploads.Count == 3, "the retried upload");
        Assert.Equal((Path.GetFileName(retried), true), uploads[2]);
    }

    [Fact]
    public async Task Worklist_answers_one_data_set_per_worklist_patient()
    {
        var (manager, profile, _) = await StartServers();
        using var __ = manager;

        var output = Dcmtk("findscu", "-v", "-W", "-k", "PatientName", "-k", "PatientID",
            "-k", "ScheduledProcedureStepSequence[0].Modality", "-k", "ScheduledProcedureStepSequence[0].ScheduledStationAETitle",
            "127.0.0.1", profile.DicomWorklistPort.ToString());

        // findscu prints one Pending response per matching data set, so splitting on that word and
        // counting the pieces minus one gives the number of worklist patients, here three.
        Assert.Equal(3, output.Split("(Pending)").Length - 1);
        foreach (var (name, number) in new[] { ("Berg^Anna", "1001"), ("Lund^Jonas", "1002"), ("Bergman^Maria", "1003") })
        {
            Assert.Contains($"[{name}", output);
            Assert.Contains($"[{number}]", output);
        }
        // The profile's AE title and the modality IO must appear in the answers.
        Assert.Contains("[ROOM1", output);
        Assert.Contains("[IO]", output);
    }
}
