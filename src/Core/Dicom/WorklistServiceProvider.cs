/*
 * Serves a DICOM Modality Worklist to imaging software. Associations are accepted only for the
 * worklist find service, and each C-FIND answer is built from the agent API's worklist rather than
 * any local store. The API client and scanner profile come from UserState, which must hold a
 * WorklistContext before a C-FIND arrives. The request's query keys are not read, so every C-FIND
 * returns the full list: one Pending response per patient, then a final Success.
 */
using ClinicAgent.Core.ApiClient;
using ClinicAgent.Models;
using FellowOakDicom;
using FellowOakDicom.Network;
using Serilog;
using System.Collections.Generic;
using System.Text;

namespace ClinicAgent.Core.Dicom;

/// <summary>
/// DICOM MWL SCP (Service Class Provider) implementation.
/// Handles C-FIND requests from imaging software and returns worklist patients
/// fetched from the ZALVOZO Doctor API.
/// </summary>
public class WorklistServiceProvider : DicomService, IDicomServiceProvider, IDicomCFindProvider
{
    /// <summary>
    /// Only these two little-endian syntaxes are offered for acceptance. A worklist context that
    /// proposes neither stays unaccepted.
    /// </summary>
    private static readonly DicomTransferSyntax[] AcceptedTransferSyntaxes =
    {
        DicomTransferSyntax.ExplicitVRLittleEndian,
        DicomTransferSyntax.ImplicitVRLittleEndian
    };

    public WorklistServiceProvider(INetworkStream stream, Encoding fallbackEncoding,
        Microsoft.Extensions.Logging.ILogger log, DicomServiceDependencies dependencies)
        : base(stream, fallbackEncoding, log, dependencies)
    {
    }

    public Task OnReceiveAssociationRequestAsync(DicomAssociation association)
    {
        Log.Information("DICOM MWL: association from {CallingAE} → {CalledAE}",
            association.CallingAE, association.CalledAE);

        foreach (var pc in association.PresentationContexts)
        {
            // Contexts for any other abstract syntax are not accepted here, so the worklist find
            // service is the only one usable on this association.
            if (pc.AbstractSyntax == DicomUID.ModalityWorklistInformationModelFind)
            {
                pc.AcceptTransferSyntaxes(AcceptedTransferSyntaxes);
            }
        }

        return SendAssociationAcceptAsync(association);
    }

    public Task OnReceiveAssociationReleaseRequestAsync()
    {
        return SendAssociationReleaseResponseAsync();
    }

    /// <summary>
    /// Only logged, since the service holds no per-association state to clean up.
    /// </summary>
    public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason)
    {
        Log.Warning("DICOM MWL abort: {Source} {Reason}", source, reason);
    }

    public void OnConnectionClosed(Exception? exception)
    {
        // A normal close passes null and is not logged.
        if (exception != null)
        {
            Log.Error(exception, "DICOM MWL connection closed with error");
        }
    }

    public async IAsyncEnumerable<DicomCFindResponse> OnCFindRequestAsync(DicomCFindRequest request)
    {
        // A UserState that is not a WorklistContext throws InvalidCastException here. A null
        // UserState fails at ctx.ApiClient.
        var ctx = (WorklistContext)UserState;
        List<WorklistPatient>? patients = null;

        // The fetch happens before any yield because C# forbids yield return inside a try block
        // that has a catch clause. A failure leaves patients null.
        try
        {
            patients = await ctx.ApiClient.GetWorklistPatientsAsync();
            Log.Information("DICOM MWL: serving {Count} patients", patients.Count);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "DICOM MWL: failed to fetch patient list from ZALVOZO Doctor");
        }

        // patients is null only when the fetch threw. That case sends one ProcessingFailure and no
        // Success, while an empty list falls through to a bare Success with no matches.
        if (patients == null)
        {
            yield return new DicomCFindResponse(request, DicomStatus.ProcessingFailure);
            yield break;
        }

        foreach (var p in patients)
        {
            var ds = new DicomDataset();
            ds.Add(DicomTag.SpecificCharacterSet, "ISO_IR 192"); // UTF-8
            ds.Add(DicomTag.PatientName, p.DicomPatientName);
            ds.Add(DicomTag.PatientID, p.PatientNumber);
            // A null birth date or sex is sent as an empty value, meaning present but unknown.
            ds.Add(DicomTag.PatientBirthDate, p.DateOfBirth ?? "");
            ds.Add(DicomTag.PatientSex, p.Sex ?? "");

            // One scheduled step per patient, dated today's local date as yyyyMMdd. Its station AE
            // title comes from the profile, and PatientNumber doubles as the step ID and, below,
            // the requested procedure ID.
            var sps = new DicomSequence(DicomTag.ScheduledProcedureStepSequence,
                new DicomDataset[]
                {
                    new DicomDataset
                    {
                        { DicomTag.Modality, "IO" },
                        { DicomTag.ScheduledProcedureStepStartDate, DateTime.Today.ToString("yyyyMMdd") },
                        { DicomTag.ScheduledProcedureStepStartTime, "" },
                        { DicomTag.ScheduledProcedureStepDescription, "Dental X-Ray" },
                        { DicomTag.ScheduledStationAETitle, ctx.Profile.DicomAeTitle },
                        { DicomTag.ScheduledPerformingPhysicianName, "" },
                        { DicomTag.ScheduledProcedureStepID, p.PatientNumber },
                    }
                });
            ds.Add(sps);

            ds.Add(DicomTag.RequestedProcedureID, p.PatientNumber);
            ds.Add(DicomTag.RequestedProcedureDescription, "Dental X-Ray");
            ds.Add(DicomTag.AccessionNumber, "");
            // A fresh UID is generated on every query, so the same patient gets a different Study
            // Instance UID each time the worklist is read.
            ds.Add(DicomTag.StudyInstanceUID, DicomUID.Generate().UID);

            yield return new DicomCFindResponse(request, DicomStatus.Pending) { Dataset = ds };
        }

        // Closes the response stream after all Pending matches.
        yield return new DicomCFindResponse(request, DicomStatus.Success);
    }
}
