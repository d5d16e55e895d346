// Stand-in for fo-dicom (not served here): DICOM Part 10 files.
using SkiaSharp;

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
        var syntax = SyntaxOf(meta);
        var dataset = DicomCodec.ReadDataset(data, ref position, data.Length, syntax, null);
        dataset.InternalTransferSyntax = syntax;
        return new DicomFile(meta, dataset);
    }

    /// <summary>
    /// A copy in the given native syntax. Of the compressed syntaxes only JPEG Baseline has a
    /// decoder here (SkiaSharp's), for one frame: 8-bit grey, or colour as interleaved RGB.
    /// </summary>
    public DicomFile Clone(DicomTransferSyntax syntax)
    {
        static DicomDataset Copy(DicomDataset source)
        {
            var copy = new DicomDataset();
            foreach (var element in source.Elements) copy.Set(element);
            return copy;
        }
        var meta = Copy(FileMetaInfo).Add(DicomTag.TransferSyntaxUID, syntax.UID.UID);
        var dataset = Copy(Dataset);
        dataset.InternalTransferSyntax = syntax;

        if (Dataset.Find(DicomTag.PixelData)?.Fragments is { } fragments)
        {
            if (Dataset.InternalTransferSyntax.UID.UID != "1.2.840.10008.1.2.4.50")
                throw new NotSupportedException($"No codec for transfer syntax {Dataset.InternalTransferSyntax}");
            var color = Dataset.GetSingleValueOrDefault(DicomTag.SamplesPerPixel, 1) > 1;
            var info = new SKImageInfo(Dataset.GetSingleValue<int>(DicomTag.Columns), Dataset.GetSingleValue<int>(DicomTag.Rows),
                color ? SKColorType.Rgba8888 : SKColorType.Gray8);
            // The first item is the basic offset table; the frame's fragments follow it.
            using var bitmap = SKBitmap.Decode(fragments.Skip(1).SelectMany(f => f).ToArray(), info)
                ?? throw new DicomDataException("The JPEG pixel data could not be decoded");
            var pixels = bitmap.GetPixelSpan().ToArray();
            if (color) pixels = pixels.Where((_, i) => i % 4 != 3).ToArray();
            dataset.Set(new DicomElement(DicomTag.PixelData, "OB", pixels));
            if (color) dataset.Add(DicomTag.PhotometricInterpretation, "RGB");
        }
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
