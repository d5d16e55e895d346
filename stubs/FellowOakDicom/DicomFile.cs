// Stand-in for fo-dicom (not served here): DICOM Part 10 files.
namespace FellowOakDicom;

public class DicomFile
{
    /// <summary>Our own implementation class UID, written into each file's meta header.</summary>
    internal const string ImplementationClassUID = "2.25.203498173645871025719482231874516650921";

    public DicomDataset FileMetaInfo { get; }
    public DicomDataset Dataset { get; }

    public DicomFile(DicomDataset dataset) : this(new DicomDataset(), dataset) { }

    internal DicomFile(DicomDataset fileMetaInfo, DicomDataset dataset)
    {
        FileMetaInfo = fileMetaInfo;
        Dataset = dataset;
    }

    /// <summary>The syntax the data set was read in; compressed ones keep their fragments.</summary>
    internal DicomTransferSyntax TransferSyntax => SyntaxOf(FileMetaInfo);

    private static DicomTransferSyntax SyntaxOf(DicomDataset meta) =>
        DicomTransferSyntax.Parse(meta.GetSingleValueOrDefault(DicomTag.TransferSyntaxUID,
            DicomTransferSyntax.ExplicitVRLittleEndian.UID.UID));

    /// <summary>
    /// Reads a Part 10 file: 128-byte preamble, "DICM", the group 0002 meta header in Explicit VR
    /// Little Endian, then the data set in the header's transfer syntax. Data without the
    /// preamble is read as a bare Little Endian data set.
    /// </summary>
    public static DicomFile Open(Stream stream)
    {
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        var data = buffer.GetBuffer().AsSpan(0, (int)buffer.Length);

        if (data.Length < 132 || !data.Slice(128, 4).SequenceEqual("DICM"u8))
        {
            // A bare data set: explicit VR when a VR's two capitals follow the first tag.
            var explicitVR = data.Length > 6 && char.IsAsciiLetterUpper((char)data[4]) && char.IsAsciiLetterUpper((char)data[5]);
            return new DicomFile(DicomCodec.Read(data, explicitVR
                ? DicomTransferSyntax.ExplicitVRLittleEndian
                : DicomTransferSyntax.ImplicitVRLittleEndian));
        }

        var position = 132;
        var meta = DicomCodec.ReadDataset(data, ref position, data.Length,
            DicomTransferSyntax.ExplicitVRLittleEndian, stopAtGroup: 0x0002);
        var dataset = DicomCodec.ReadDataset(data, ref position, data.Length, SyntaxOf(meta), null);
        return new DicomFile(meta, dataset);
    }

    /// <summary>
    /// Writes a Part 10 file. Native data is written as Explicit VR Little Endian; compressed
    /// pixel data keeps its transfer syntax.
    /// </summary>
    public async Task SaveAsync(string path)
    {
        var syntax = TransferSyntax.IsNative ? DicomTransferSyntax.ExplicitVRLittleEndian : TransferSyntax;
        var meta = new DicomDataset();
        meta.Set(new DicomElement(DicomTag.FileMetaInformationVersion, "OB", [0, 1]));
        meta.Add(DicomTag.MediaStorageSOPClassUID, FileMetaInfo.GetSingleValueOrDefault(DicomTag.MediaStorageSOPClassUID,
            Dataset.GetSingleValueOrDefault(DicomTag.SOPClassUID, "")));
        meta.Add(DicomTag.MediaStorageSOPInstanceUID, FileMetaInfo.GetSingleValueOrDefault(DicomTag.MediaStorageSOPInstanceUID,
            Dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, "")));
        meta.Add(DicomTag.TransferSyntaxUID, syntax.UID.UID);
        meta.Add(DicomTag.ImplementationClassUID, ImplementationClassUID);
        var metaBytes = DicomCodec.Encode(meta, DicomTransferSyntax.ExplicitVRLittleEndian);

        var groupLength = new DicomDataset();
        groupLength.Set(new DicomElement(DicomTag.FileMetaInformationGroupLength, "UL",
            BitConverter.GetBytes((uint)metaBytes.Length)));

        await using var output = File.Create(path);
        output.Write(new byte[128]);
        output.Write("DICM"u8);
        DicomCodec.Write(output, groupLength, explicitVR: true);
        output.Write(metaBytes);
        DicomCodec.Write(output, Dataset, explicitVR: true);
    }
}
