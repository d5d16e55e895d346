// Stand-in for fo-dicom (not served here): the DICOM upper layer of one association (PDUs,
// presentation contexts, DIMSE commands and data sets) for the service classes the agent provides.
using System.Buffers.Binary;
using System.Text;
using Microsoft.Extensions.Logging;

namespace FellowOakDicom.Network;

public abstract class DicomService
{
    private const byte AssociateRequest = 0x01, AssociateAccept = 0x02, DataTransfer = 0x04,
        ReleaseRequest = 0x05, ReleaseResponse = 0x06, Abort = 0x07;
    private const ushort CStoreRequest = 0x0001, CFindRequest = 0x0020, NoDataSet = 0x0101, DataSetPresent = 0x0102;
    private const string ApplicationContext = "1.2.840.10008.3.1.1.1";
    private const uint OwnMaximumPDULength = 131072;

    private readonly INetworkStream _networkStream;
    private readonly Stream _stream;
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private DicomAssociation? _association;
    private readonly MemoryStream _commandBuffer = new(), _dataBuffer = new();
    private DicomDataset? _pendingCommand;

    protected DicomService(INetworkStream stream, Encoding fallbackEncoding, ILogger log, DicomServiceDependencies dependencies)
    {
        // The fallback encoding and the dependencies are ignored here, while fo-dicom decodes text
        // that has no Specific Character Set with the fallback encoding.
        _networkStream = stream;
        _stream = stream.AsStream();
        Logger = log;
    }

    public object? UserState { get; set; }
    protected ILogger Logger { get; }

    private IDicomServiceProvider Provider => (IDicomServiceProvider)this;

    /// <summary>Reads PDUs until the peer closes the connection.</summary>
    internal async Task RunAsync()
    {
        Exception? error = null;
        try
        {
            while (await ReadPduAsync() is var (type, body))
            {
                switch (type)
                {
                    case AssociateRequest:
                        _association = ParseAssociationRequest(body);
                        await Provider.OnReceiveAssociationRequestAsync(_association);
                        break;
                    case DataTransfer:
                        await OnDataTransferAsync(body);
                        break;
                    case ReleaseRequest:
                        await Provider.OnReceiveAssociationReleaseRequestAsync();
                        break;
                    case Abort:
                        Provider.OnReceiveAbort((DicomAbortSource)body[2], (DicomAbortReason)body[3]);
                        return;
                    default:
                        await SendAbortAsync(DicomAbortReason.UnrecognizedPDU);
                        return;
                }
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }
        finally
        {
            Provider.OnConnectionClosed(error);
            _networkStream.Dispose();
        }
    }

    /// <summary>A-ASSOCIATE-AC: accepts the contexts given a transfer syntax, refuses the others.</summary>
    protected Task SendAssociationAcceptAsync(DicomAssociation association)
    {
        var body = new MemoryStream();
        body.Write([0, 1, 0, 0]);
        body.Write(AeTitle(association.CalledAE));
        body.Write(AeTitle(association.CallingAE));
        body.Write(new byte[32]);
        WriteItem(body, 0x10, Encoding.ASCII.GetBytes(ApplicationContext));
        foreach (var pc in association.PresentationContexts)
        {
            var syntax = pc.AcceptedTransferSyntax ?? pc.ProposedTransferSyntaxes.FirstOrDefault()
                ?? DicomTransferSyntax.ImplicitVRLittleEndian;
            var item = new MemoryStream();
            // Result 0 is acceptance, 3 refuses the abstract syntax.
            item.Write([pc.ID, 0, pc.AcceptedTransferSyntax is null ? (byte)3 : (byte)0, 0]);
            WriteItem(item, 0x40, Encoding.ASCII.GetBytes(syntax.UID.UID));
            WriteItem(body, 0x21, item.ToArray());
        }
        var userInfo = new MemoryStream();
        var maxLength = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(maxLength, OwnMaximumPDULength);
        WriteItem(userInfo, 0x51, maxLength);
        WriteItem(userInfo, 0x52, Encoding.ASCII.GetBytes(DicomFile.ImplementationClassUID));
        WriteItem(body, 0x50, userInfo.ToArray());
        return SendPduAsync(AssociateAccept, body.ToArray());
    }

    protected Task SendAssociationReleaseResponseAsync() => SendPduAsync(ReleaseResponse, new byte[4]);

    private Task SendAbortAsync(DicomAbortReason reason) =>
        SendPduAsync(Abort, [0, 0, (byte)DicomAbortSource.ServiceProvider, (byte)reason]);

    private static DicomAssociation ParseAssociationRequest(byte[] body)
    {
        var association = new DicomAssociation
        {
            CalledAE = Encoding.ASCII.GetString(body, 4, 16).Trim(),
            CallingAE = Encoding.ASCII.GetString(body, 20, 16).Trim(),
        };
        foreach (var (type, content) in ReadItems(body, 68))
        {
            if (type == 0x20)
            {
                DicomUID? abstractSyntax = null;
                var proposed = new List<DicomTransferSyntax>();
                foreach (var (subType, value) in ReadItems(content, 4))
                {
                    if (subType == 0x30) abstractSyntax = new DicomUID(Uid(value));
                    else if (subType == 0x40) proposed.Add(DicomTransferSyntax.Parse(Uid(value)));
                }
                if (abstractSyntax is not null)
                    association.PresentationContexts.Add(new DicomPresentationContext(content[0], abstractSyntax, proposed));
            }
            else if (type == 0x50)
            {
                foreach (var (subType, value) in ReadItems(content, 0))
                    if (subType == 0x51 && value.Length >= 4)
                        association.MaximumPDULength = BinaryPrimitives.ReadUInt32BigEndian(value);
            }
        }
        return association;
    }

    /// <summary>P-DATA-TF: joins fragments into a command and its data set, then handles them.</summary>
    private async Task OnDataTransferAsync(byte[] body)
    {
        var position = 0;
        while (position + 6 <= body.Length)
        {
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(position));
            var contextId = body[position + 4];
            var control = body[position + 5];
            var isCommand = (control & 1) != 0;
            var isLast = (control & 2) != 0;
            (isCommand ? _commandBuffer : _dataBuffer).Write(body, position + 6, length - 2);
            position += 4 + length;
            if (!isLast) continue;

            if (isCommand)
            {
                _pendingCommand = DicomCodec.Read(_commandBuffer.ToArray(), DicomTransferSyntax.ImplicitVRLittleEndian);
                _commandBuffer.SetLength(0);
                if (_pendingCommand.GetSingleValueOrDefault<ushort>(DicomTag.CommandDataSetType, NoDataSet) != NoDataSet)
                    continue;
            }

            var context = _association?.PresentationContexts.FirstOrDefault(pc => pc.ID == contextId && pc.AcceptedTransferSyntax is not null);
            if (_pendingCommand is null || context is null)
            {
                await SendAbortAsync(DicomAbortReason.UnexpectedPDU);
                return;
            }
            var dataset = isCommand ? null : DicomCodec.Read(_dataBuffer.ToArray(), context.AcceptedTransferSyntax!);
            _dataBuffer.SetLength(0);
            var command = _pendingCommand;
            _pendingCommand = null;
            await DispatchAsync(command, dataset, context);
        }
    }

    private async Task DispatchAsync(DicomDataset command, DicomDataset? dataset, DicomPresentationContext context)
    {
        var commandField = command.GetSingleValueOrDefault<ushort>(DicomTag.CommandField, 0);
        if (commandField == CStoreRequest && this is IDicomCStoreProvider store && dataset is not null)
        {
            var request = new DicomCStoreRequest(command, dataset, context);
            DicomCStoreResponse response;
            try
            {
                response = await store.OnCStoreRequestAsync(request);
            }
            catch (Exception ex)
            {
                // fo-dicom passes the path of the temporary file the data set was written to; this
                // stub passes the SOP instance UID in that argument, and no such file exists.
                await store.OnCStoreRequestExceptionAsync(request.SOPInstanceUID.UID, ex);
                response = new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
            }
            await SendResponseAsync(response, request.SOPInstanceUID);
        }
        else if (commandField == CFindRequest && this is IDicomCFindProvider find)
        {
            var request = new DicomCFindRequest(command, dataset, context);
            await foreach (var response in find.OnCFindRequestAsync(request))
                await SendResponseAsync(response, null);
        }
        else
        {
            // Only C-STORE with a data set and C-FIND reach a provider in this stub; any other
            // command, C-ECHO included, aborts the association, whereas fo-dicom hands C-ECHO to a
            // service that implements IDicomCEchoProvider.
            Logger.LogWarning("DIMSE command 0x{Command:X4} is not provided here", commandField);
            await SendAbortAsync(DicomAbortReason.NotSpecified);
        }
    }

    private async Task SendResponseAsync(DicomResponse response, DicomUID? sopInstance)
    {
        var request = response.Request;
        // Only Pending responses carry their data set here, so a Dataset set on any other response
        // is dropped, whereas fo-dicom sends whatever response data set is present.
        var dataset = response.Status == DicomStatus.Pending ? response.Dataset : null;
        var command = new DicomDataset()
            .Add(DicomTag.AffectedSOPClassUID, request.SOPClassUID.UID)
            .Add(DicomTag.CommandField, (request.Command.GetSingleValue<ushort>(DicomTag.CommandField) | 0x8000).ToString())
            .Add(DicomTag.MessageIDBeingRespondedTo, request.MessageID.ToString())
            .Add(DicomTag.CommandDataSetType, (dataset is null ? NoDataSet : DataSetPresent).ToString())
            .Add(DicomTag.Status, response.Status.Code.ToString());
        if (sopInstance is not null) command.Add(DicomTag.AffectedSOPInstanceUID, sopInstance.UID);
        var commandLength = DicomCodec.Encode(command, DicomTransferSyntax.ImplicitVRLittleEndian).Length;
        command.Add(DicomTag.CommandGroupLength, commandLength.ToString());

        var contextId = request.PresentationContext.ID;
        await SendDataAsync(contextId, DicomCodec.Encode(command, DicomTransferSyntax.ImplicitVRLittleEndian), isCommand: true);
        if (dataset is not null)
            await SendDataAsync(contextId, DicomCodec.Encode(dataset, request.PresentationContext.AcceptedTransferSyntax!), isCommand: false);
    }

    /// <summary>Sends a command or data set as P-DATA-TF PDUs within the peer's maximum length.</summary>
    private async Task SendDataAsync(byte contextId, byte[] data, bool isCommand)
    {
        var peerMaximum = _association?.MaximumPDULength ?? 0;
        var chunkSize = (int)(peerMaximum is 0 or > OwnMaximumPDULength ? OwnMaximumPDULength : peerMaximum) - 6;
        var offset = 0;
        do
        {
            var count = Math.Min(chunkSize, data.Length - offset);
            var last = offset + count >= data.Length;
            var body = new byte[6 + count];
            BinaryPrimitives.WriteUInt32BigEndian(body, (uint)(count + 2));
            body[4] = contextId;
            body[5] = (byte)((isCommand ? 1 : 0) | (last ? 2 : 0));
            Array.Copy(data, offset, body, 6, count);
            await SendPduAsync(DataTransfer, body);
            offset += count;
        } while (offset < data.Length);
    }

    private async Task<(byte Type, byte[] Body)?> ReadPduAsync()
    {
        var header = new byte[6];
        if (await _stream.ReadAtLeastAsync(header, 6, throwOnEndOfStream: false) < 6) return null;
        var body = new byte[BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(2))];
        await _stream.ReadExactlyAsync(body);
        return (header[0], body);
    }

    private async Task SendPduAsync(byte type, byte[] body)
    {
        var header = new byte[6];
        header[0] = type;
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(2), (uint)body.Length);
        await _writeGate.WaitAsync();
        try
        {
            await _stream.WriteAsync(header);
            await _stream.WriteAsync(body);
            await _stream.FlushAsync();
        }
        finally
        {
            _writeGate.Release();
        }
    }

    private static IEnumerable<(byte Type, byte[] Content)> ReadItems(byte[] data, int position)
    {
        while (position + 4 <= data.Length)
        {
            var length = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(position + 2));
            yield return (data[position], data.AsSpan(position + 4, length).ToArray());
            position += 4 + length;
        }
    }

    private static void WriteItem(Stream output, byte type, byte[] content)
    {
        output.Write([type, 0, (byte)(content.Length >> 8), (byte)content.Length]);
        output.Write(content);
    }

    private static byte[] AeTitle(string title) => Encoding.ASCII.GetBytes(title.PadRight(16)[..16]);

    private static string Uid(byte[] value) => Encoding.ASCII.GetString(value).TrimEnd('\0', ' ');
}
