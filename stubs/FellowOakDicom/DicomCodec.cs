// Stand-in for fo-dicom (not served here): reads and writes data sets in the three native
// transfer syntaxes (Implicit VR Little Endian, Explicit VR Little and Big Endian).
using System.Buffers.Binary;

namespace FellowOakDicom;

internal static class DicomCodec
{
    private const uint UndefinedLength = 0xFFFFFFFF;
    private static readonly DicomTag Item = new(0xFFFE, 0xE000);
    private static readonly DicomTag ItemDelimitation = new(0xFFFE, 0xE00D);
    private static readonly DicomTag SequenceDelimitation = new(0xFFFE, 0xE0DD);

    /// <summary>VRs whose explicit encoding has 2 reserved bytes and a 4-byte length.</summary>
    private static readonly HashSet<string> LongVRs = ["OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV"];

    /// <summary>Byte size of one value of a binary VR, for swapping big-endian data.</summary>
    private static int SwapSize(string vr) => vr switch
    {
        "US" or "SS" or "OW" or "AT" => 2,
        "UL" or "SL" or "FL" or "OF" or "OL" => 4,
        "FD" or "OD" or "SV" or "UV" or "OV" => 8,
        _ => 1,
    };

    public static DicomDataset Read(ReadOnlySpan<byte> data, DicomTransferSyntax syntax)
    {
        var position = 0;
        var dataset = ReadDataset(data, ref position, data.Length, syntax, stopAtGroup: null);
        dataset.InternalTransferSyntax = syntax;
        return dataset;
    }

    /// <summary>Reads elements until end, an item delimiter, or (stopAtGroup) a tag of another group.</summary>
    public static DicomDataset ReadDataset(ReadOnlySpan<byte> data, ref int position, int end,
        DicomTransferSyntax syntax, ushort? stopAtGroup)
    {
        var dataset = new DicomDataset();
        while (position + 8 <= end)
        {
            var (group, element) = ReadTag(data, position, syntax.IsBigEndian);
            if (stopAtGroup.HasValue && group != stopAtGroup) break;
            position += 4;
            if (group == 0xFFFE)
            {
                position += 4; // item delimiter and its zero length
                break;
            }

            var tag = DicomTag.Lookup(group, element);
            string vr;
            uint length;
            if (syntax.IsExplicitVR)
            {
                vr = System.Text.Encoding.ASCII.GetString(data.Slice(position, 2));
                position += 2;
                if (LongVRs.Contains(vr))
                {
                    length = ReadUInt32(data, position + 2, syntax.IsBigEndian);
                    position += 6;
                }
                else
                {
                    length = ReadUInt16(data, position, syntax.IsBigEndian);
                    position += 2;
                }
            }
            else
            {
                vr = tag.VR;
                length = ReadUInt32(data, position, false);
                position += 4;
            }

            if (vr == "SQ" || (length == UndefinedLength && vr == "UN"))
            {
                var items = new List<DicomDataset>();
                var sequenceEnd = length == UndefinedLength ? end : position + (int)length;
                // Undefined-length UN content is Implicit VR Little Endian by definition.
                var itemSyntax = vr == "UN" ? DicomTransferSyntax.ImplicitVRLittleEndian : syntax;
                while (position + 8 <= sequenceEnd)
                {
                    var (itemGroup, itemElement) = ReadTag(data, position, syntax.IsBigEndian);
                    var itemLength = ReadUInt32(data, position + 4, syntax.IsBigEndian);
                    position += 8;
                    if (itemGroup == 0xFFFE && itemElement == 0xE0DD) break;
                    var itemEnd = itemLength == UndefinedLength ? sequenceEnd : position + (int)itemLength;
                    items.Add(ReadDataset(data, ref position, itemEnd, itemSyntax, null));
                    if (itemLength != UndefinedLength) position = itemEnd;
                }
                dataset.Set(new DicomElement(tag, "SQ", [], new DicomSequence(tag, items)));
            }
            else if (length == UndefinedLength)
            {
                // Encapsulated pixel data: a basic offset table and fragments, as items.
                var fragments = new List<byte[]>();
                while (position + 8 <= end)
                {
                    var (itemGroup, itemElement) = ReadTag(data, position, false);
                    var itemLength = (int)ReadUInt32(data, position + 4, false);
                    position += 8;
                    if (itemGroup == 0xFFFE && itemElement == 0xE0DD) break;
                    fragments.Add(data.Slice(position, itemLength).ToArray());
                    position += itemLength;
                }
                dataset.Set(new DicomElement(tag, vr, [], Fragments: fragments));
            }
            else
            {
                if (position + (int)length > end)
                    throw new DicomDataException($"Element {tag} runs past the end of the data");
                var value = data.Slice(position, (int)length).ToArray();
                position += (int)length;
                if (syntax.IsBigEndian) Swap(value, SwapSize(vr));
                dataset.Set(new DicomElement(tag, vr, value));
            }
        }
        return dataset;
    }

    /// <summary>Writes a data set in Implicit or Explicit VR Little Endian.</summary>
    public static void Write(Stream output, DicomDataset dataset, bool explicitVR)
    {
        var writer = new BinaryWriter(output);
        foreach (var element in dataset.Elements)
        {
            WriteTag(writer, element.Tag);
            var length = element.Sequence is null && element.Fragments is null ? (uint)element.Data.Length : UndefinedLength;
            if (explicitVR)
            {
                writer.Write(System.Text.Encoding.ASCII.GetBytes(element.VR));
                if (LongVRs.Contains(element.VR))
                {
                    writer.Write((ushort)0);
                    writer.Write(length);
                }
                else
                {
                    writer.Write((ushort)length);
                }
            }
            else
            {
                writer.Write(length);
            }

            if (element.Sequence is { } sequence)
            {
                foreach (var item in sequence.Items)
                {
                    WriteTag(writer, Item);
                    writer.Write(UndefinedLength);
                    writer.Flush();
                    Write(output, item, explicitVR);
                    WriteTag(writer, ItemDelimitation);
                    writer.Write(0u);
                }
                WriteTag(writer, SequenceDelimitation);
                writer.Write(0u);
            }
            else if (element.Fragments is { } fragments)
            {
                foreach (var fragment in fragments)
                {
                    WriteTag(writer, Item);
                    writer.Write((uint)fragment.Length);
                    writer.Write(fragment);
                }
                WriteTag(writer, SequenceDelimitation);
                writer.Write(0u);
            }
            else
            {
                writer.Write(element.Data);
            }
        }
        writer.Flush();
    }

    public static byte[] Encode(DicomDataset dataset, DicomTransferSyntax syntax)
    {
        // Explicit VR Big Endian cannot be encoded in this stub, which throws, whereas fo-dicom
        // can write data sets in that syntax.
        if (syntax.IsBigEndian)
            throw new NotSupportedException("Writing Explicit VR Big Endian is not supported");
        using var stream = new MemoryStream();
        Write(stream, dataset, syntax.IsExplicitVR);
        return stream.ToArray();
    }

    private static void WriteTag(BinaryWriter writer, DicomTag tag)
    {
        writer.Write(tag.Group);
        writer.Write(tag.Element);
    }

    private static (ushort, ushort) ReadTag(ReadOnlySpan<byte> data, int position, bool bigEndian) =>
        (ReadUInt16(data, position, bigEndian), ReadUInt16(data, position + 2, bigEndian));

    private static ushort ReadUInt16(ReadOnlySpan<byte> data, int position, bool bigEndian) => bigEndian
        ? BinaryPrimitives.ReadUInt16BigEndian(data[position..])
        : BinaryPrimitives.ReadUInt16LittleEndian(data[position..]);

    private static uint ReadUInt32(ReadOnlySpan<byte> data, int position, bool bigEndian) => bigEndian
        ? BinaryPrimitives.ReadUInt32BigEndian(data[position..])
        : BinaryPrimitives.ReadUInt32LittleEndian(data[position..]);

    private static void Swap(byte[] value, int size)
    {
        if (size < 2) return;
        for (var i = 0; i + size <= value.Length; i += size)
            Array.Reverse(value, i, size);
    }
}
