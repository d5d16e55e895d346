/*
 * Receives DICOM C-STORE requests and writes each instance to a per-user temp folder, using its
 * SOP Instance UID as the file name. It skips content already marked in the hash store, uploads
 * the rest through the API client and replies Success. The association's UserState must be a
 * CStoreContext, which supplies the client, config, profile, hash store and callbacks. A UID that
 * is not usable as a file name, or any failure, yields ProcessingFailure, and a hash marked during
 * that request is forgotten so a resend is processed.
 */
using System.Text;
using ClinicAgent.Core.ApiClient;
using ClinicAgent.Models;
using FellowOakDicom;
using FellowOakDicom.Network;
using Serilog;

namespace ClinicAgent.Core.Dicom;

/// <summary>
/// Handles incoming DICOM C-STORE requests from devices like X-ray machines.
/// Receives DICOM images, saves to temp path, uploads via API, and returns Success.
/// </summary>
public class CStoreServiceProvider : DicomService, IDicomServiceProvider, IDicomCStoreProvider
{
    public CStoreServiceProvider(INetworkStream stream, Encoding fallbackEncoding, Microsoft.Extensions.Logging.ILogger log, DicomServiceDependencies dependencies)
        : base(stream, fallbackEncoding, log, dependencies) { }

    /// <summary>
    /// Every proposed presentation context is offered the same transfer syntaxes, and no SOP class
    /// is filtered here, so any storage class a device proposes can be stored.
    /// </summary>
    public Task OnReceiveAssociationRequestAsync(DicomAssociation association)
    {
        // Accept all presentation contexts for common transfer syntaxes
        Log.Information("DICOM C-STORE: association from {CallingAE} → {CalledAE}",
            association.CallingAE, association.CalledAE);

        foreach (var pc in association.PresentationContexts)
        {
            // Accept all common transfer syntaxes
            pc.AcceptTransferSyntaxes(AcceptedTransferSyntaxes);
        }

        return SendAssociationAcceptAsync(association);
    }

    public Task OnReceiveAssociationReleaseRequestAsync()
        => SendAssociationReleaseResponseAsync();

    public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason)
        => Log.Warning("DICOM C-STORE abort: {Source} {Reason}", source, reason);

    public void OnConnectionClosed(Exception? exception)
    {
        if (exception is not null)
            Log.Error(exception, "DICOM C-STORE connection closed with error");
    }

    public Task OnCStoreRequestExceptionAsync(string tempFileName, Exception e)
    {
        Log.Error(e, "DICOM C-STORE exception for temp file {File}", tempFileName);
        return Task.CompletedTask;
    }

    public async Task<DicomCStoreResponse> OnCStoreRequestAsync(DicomCStoreRequest request)
    {
        // UserState has to be set to a CStoreContext before requests arrive; this cast runs
        // outside the try, so a wrong state escapes instead of producing a failure response.
        var ctx = (CStoreContext)UserState!;

        // Save received DICOM file to a temp folder
        var tempDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ClinicAgent", "dicom-recv");
        Directory.CreateDirectory(tempDir);

        // GetFullPath normalizes the UID-based name. For a UID such as 1.2.3, the result is
        // dicom-recv/1.2.3.dcm, whose parent equals tempDir. A UID carrying path separators would
        // resolve elsewhere and is rejected below.
        var tempFile = Path.GetFullPath(Path.Combine(tempDir, $"{request.SOPInstanceUID.UID}.dcm"));
        if (!string.Equals(Path.GetDirectoryName(tempFile), Path.GetFullPath(tempDir), StringComparison.Ordinal))
        {
            Log.Warning("DICOM C-STORE rejected SOP Instance UID not usable as a file name: {SopUid}",
                request.SOPInstanceUID.UID);
            return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
        }

        // The hash stays null until CheckAndMarkAsync returns it, so the catch forgets only a hash
        // that this request marked.
        string? hash = null;
        try
        {
            await request.File.SaveAsync(tempFile);

            // Hash dedupe: skip if this exact file was uploaded recently
            hash = await ctx.HashStore.CheckAndMarkAsync(tempFile);
            // A null hash means the content is already marked. The device still gets Success so it
            // does not resend, but no upload or callback happens.
            if (hash == null)
            {
                Log.Information("DICOM C-STORE skipping duplicate: {SopUid}", request.SOPInstanceUID.UID);
                return new DicomCStoreResponse(request, DicomStatus.Success);
            }

            // Extract PatientID from DICOM dataset (most RIS/PACS devices set this)
            var patientId = request.Dataset
                .GetSingleValueOrDefault(DicomTag.PatientID, "");
            // A blank or whitespace PatientID is passed to the upload as no patient id at all.
            if (string.IsNullOrWhiteSpace(patientId)) patientId = null;

            Log.Information("DICOM C-STORE received: {SopUid}, PatientID={PatientId}",
                request.SOPInstanceUID.UID, patientId ?? "(none)");

            // Upload via API
            var response = await ctx.ApiClient.UploadXrayAsync(tempFile, ctx.Config.Profiles, ctx.Profile.Name, patientId);

            var fileName = Path.GetFileName(tempFile);
            Log.Information("Uploaded DICOM {File}: matched={Matched}, docId={DocId}",
                fileName, response.Matched, response.DocumentId);

            // FileUploaded fires for every upload. UnmatchedFileNeedsLinking fires additionally,
            // with the document id first, only when the server found no match.
            ctx.FileUploaded?.Invoke(fileName, response.Matched, response.DocumentId);
            if (!response.Matched)
                ctx.UnmatchedFileNeedsLinking?.Invoke(response.DocumentId, fileName);

            return new DicomCStoreResponse(request, DicomStatus.Success);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to process DICOM C-STORE for {SopUid}", request.SOPInstanceUID.UID);
            // Not uploaded, so the device's retry of the same image is taken, not skipped.
            if (hash != null) await ctx.HashStore.ForgetAsync(hash);
            return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
        }
    }

    /// <summary>
    /// Only these three uncompressed syntaxes are offered; compressed encodings are not among them.
    /// </summary>
    private static readonly DicomTransferSyntax[] AcceptedTransferSyntaxes =
    [
        DicomTransferSyntax.ExplicitVRLittleEndian,
        DicomTransferSyntax.ExplicitVRBigEndian,
        DicomTransferSyntax.ImplicitVRLittleEndian,
    ];
}

/// <summary>
/// Per-association dependencies read by OnCStoreRequestAsync. The required members must be set at
/// creation, and the callbacks may stay null.
/// </summary>
internal class CStoreContext
{
    public required LansaZaApiClient ApiClient { get; init; }
    public required AppConfig Config { get; init; }
    public required RvgProfile Profile { get; init; }
    public required UploadedHashStore HashStore { get; init; }
    public Action<string, bool, string?>? FileUploaded { get; set; }
    public Action<string, string>? UnmatchedFileNeedsLinking { get; set; }
}
