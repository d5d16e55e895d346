// Stand-in for fo-dicom (not served here): associations and the DIMSE messages the agent handles.
using Microsoft.Extensions.Logging;

namespace FellowOakDicom.Network;

public enum DicomAbortSource { ServiceUser = 0, Unknown = 1, ServiceProvider = 2 }

public enum DicomAbortReason { NotSpecified = 0, UnrecognizedPDU = 1, UnexpectedPDU = 2, UnrecognizedPDUParameter = 4, UnexpectedPDUParameter = 5, InvalidPDUParameter = 6 }

public class DicomServiceDependencies(ILoggerFactory loggerFactory)
{
    public ILoggerFactory LoggerFactory { get; } = loggerFactory;
}

public class DicomPresentationContext
{
    public byte ID { get; }
    public DicomUID AbstractSyntax { get; }
    public IReadOnlyList<DicomTransferSyntax> ProposedTransferSyntaxes { get; }
    /// <summary>The syntax accepted for this context, or null while it is not accepted.</summary>
    public DicomTransferSyntax? AcceptedTransferSyntax { get; private set; }

    internal DicomPresentationContext(byte id, DicomUID abstractSyntax, IReadOnlyList<DicomTransferSyntax> proposed)
    {
        ID = id;
        AbstractSyntax = abstractSyntax;
        ProposedTransferSyntaxes = proposed;
    }

    /// <summary>Accepts the first of the given syntaxes that the caller proposed.</summary>
    public bool AcceptTransferSyntaxes(params DicomTransferSyntax[] acceptedSyntaxes)
    {
        // When none of the given syntaxes was proposed, this stub only leaves
        // AcceptedTransferSyntax null, while fo-dicom also marks the context rejected because its
        // transfer syntaxes are not supported.
        AcceptedTransferSyntax = acceptedSyntaxes.FirstOrDefault(ProposedTransferSyntaxes.Contains);
        return AcceptedTransferSyntax is not null;
    }
}

public class DicomAssociation
{
    public string CallingAE { get; internal set; } = "";
    public string CalledAE { get; internal set; } = "";
    /// <summary>The largest PDU the caller takes; 0 means no limit.</summary>
    public uint MaximumPDULength { get; internal set; }
    public List<DicomPresentationContext> PresentationContexts { get; } = [];
}

public abstract class DicomRequest
{
    internal DicomDataset Command { get; }
    internal DicomPresentationContext PresentationContext { get; }
    public DicomDataset Dataset { get; }
    public ushort MessageID => Command.GetSingleValueOrDefault<ushort>(DicomTag.MessageID, 0);
    public DicomUID SOPClassUID => new(Command.GetSingleValueOrDefault(DicomTag.AffectedSOPClassUID, ""));

    internal DicomRequest(DicomDataset command, DicomDataset? dataset, DicomPresentationContext context)
    {
        Command = command;
        Dataset = dataset ?? new DicomDataset();
        PresentationContext = context;
    }
}

public abstract class DicomResponse(DicomRequest request, DicomStatus status)
{
    internal DicomRequest Request { get; } = request;
    public DicomStatus Status { get; } = status;
    public DicomDataset? Dataset { get; set; }
}

public class DicomCStoreRequest : DicomRequest
{
    internal DicomCStoreRequest(DicomDataset command, DicomDataset dataset, DicomPresentationContext context)
        : base(command, dataset, context)
    {
        var meta = new DicomDataset()
            .Add(DicomTag.MediaStorageSOPClassUID, SOPClassUID.UID)
            .Add(DicomTag.MediaStorageSOPInstanceUID, SOPInstanceUID.UID)
            .Add(DicomTag.TransferSyntaxUID, context.AcceptedTransferSyntax!.UID.UID);
        File = new DicomFile(meta, Dataset);
    }

    public DicomUID SOPInstanceUID => new(Command.GetSingleValueOrDefault(DicomTag.AffectedSOPInstanceUID, ""));
    public DicomFile File { get; }
}

public class DicomCStoreResponse(DicomCStoreRequest request, DicomStatus status) : DicomResponse(request, status);

public class DicomCFindRequest : DicomRequest
{
    internal DicomCFindRequest(DicomDataset command, DicomDataset? dataset, DicomPresentationContext context)
        : base(command, dataset, context) { }
}

public class DicomCFindResponse(DicomCFindRequest request, DicomStatus status) : DicomResponse(request, status);

public interface INetworkStream : IDisposable
{
    Stream AsStream();
}

public interface IDicomServiceProvider
{
    Task OnReceiveAssociationRequestAsync(DicomAssociation association);
    Task OnReceiveAssociationReleaseRequestAsync();
    void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason);
    void OnConnectionClosed(Exception? exception);
}

public interface IDicomCStoreProvider
{
    Task<DicomCStoreResponse> OnCStoreRequestAsync(DicomCStoreRequest request);
    Task OnCStoreRequestExceptionAsync(string tempFileName, Exception e);
}

public interface IDicomCFindProvider
{
    IAsyncEnumerable<DicomCFindResponse> OnCFindRequestAsync(DicomCFindRequest request);
}

public interface IDicomServer : IDisposable;
