// Stand-in for fo-dicom (not served here): data sets, their elements and sequences.
using System.Buffers.Binary;
using System.Collections;
using System.Globalization;
using System.Text;

namespace FellowOakDicom;

public class DicomDataException(string message) : Exception(message);

/// <summary>
/// One element. Binary values are kept little-endian whatever syntax they were read in;
/// Sequence holds an SQ element's items, Fragments an encapsulated (compressed) pixel data's items.
/// </summary>
internal sealed record DicomElement(DicomTag Tag, string VR, byte[] Data, DicomSequence? Sequence = null,
    List<byte[]>? Fragments = null);

public class DicomSequence
{
    public DicomTag Tag { get; }
    public List<DicomDataset> Items { get; }

    public DicomSequence(DicomTag tag, params DicomDataset[] items) : this(tag, (IEnumerable<DicomDataset>)items) { }

    public DicomSequence(DicomTag tag, IEnumerable<DicomDataset> items)
    {
        Tag = tag;
        Items = items.ToList();
    }
}

public class DicomDataset : IEnumerable<DicomTag>
{
    internal static readonly HashSet<string> StringVRs =
        ["AE", "AS", "CS", "DA", "DS", "DT", "IS", "LO", "LT", "PN", "SH", "ST", "TM", "UC", "UI", "UR", "UT"];

    private readonly SortedDictionary<DicomTag, DicomElement> _elements = new();

    /// <summary>The transfer syntax the data set was read in.</summary>
    public DicomTransferSyntax InternalTransferSyntax { get; internal set; } = DicomTransferSyntax.ExplicitVRLittleEndian;

    internal IEnumerable<DicomElement> Elements => _elements.Values;

    internal void Set(DicomElement element) => _elements[element.Tag] = element;

    internal DicomElement? Find(DicomTag tag) => _elements.GetValueOrDefault(tag);

    /// <summary>Adds or replaces a value given as text; multiple values are separated by '\'.</summary>
    public DicomDataset Add(DicomTag tag, string value)
    {
        Set(new DicomElement(tag, tag.VR, EncodeText(tag.VR, value)));
        return this;
    }

    public DicomDataset Add(DicomSequence sequence)
    {
        Set(new DicomElement(sequence.Tag, "SQ", [], sequence));
        return this;
    }

    public T GetSingleValue<T>(DicomTag tag) =>
        TryGetSingleValue<T>(tag, out var value)
            ? value
            : throw new DicomDataException($"Tag {tag} has no value to read as {typeof(T).Name}");

    public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue) =>
        TryGetSingleValue<T>(tag, out var value) ? value : defaultValue;

    public bool TryGetSingleValue<T>(DicomTag tag, out T value)
    {
        value = default!;
        if (Find(tag) is not { Sequence: null, Fragments: null } element) return false;

        // Only US, SS, UL, SL and the text VRs give a value here, so FL, FD and other binary VRs
        // yield false, whereas fo-dicom also reads float and double values.
        object? first = element.VR switch
        {
            "US" when element.Data.Length >= 2 => BinaryPrimitives.ReadUInt16LittleEndian(element.Data),
            "SS" when element.Data.Length >= 2 => BinaryPrimitives.ReadInt16LittleEndian(element.Data),
            "UL" when element.Data.Length >= 4 => BinaryPrimitives.ReadUInt32LittleEndian(element.Data),
            "SL" when element.Data.Length >= 4 => BinaryPrimitives.ReadInt32LittleEndian(element.Data),
            _ when StringVRs.Contains(element.VR) => DecodeText(element.Data).Split('\\')[0],
            _ => null,
        };
        if (first is string text && typeof(T) != typeof(string))
        {
            text = text.Trim();
            if (text.Length == 0) return false;
            first = double.Parse(text, CultureInfo.InvariantCulture);
        }
        if (first is null) return false;

        try
        {
            value = (T)Convert.ChangeType(first, typeof(T), CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception ex) when (ex is InvalidCastException or OverflowException)
        {
            return false;
        }
    }

    internal static byte[] EncodeText(string vr, string value)
    {
        if (!StringVRs.Contains(vr))
        {
            // Numbers given as text for a binary VR, e.g. "512" for Rows.
            var numbers = value.Split('\\', StringSplitOptions.RemoveEmptyEntries)
                .Select(v => long.Parse(v.Trim(), CultureInfo.InvariantCulture));
            var size = vr is "US" or "SS" ? 2 : 4;
            return numbers.SelectMany(n => BitConverter.GetBytes(n).Take(size)).ToArray();
        }
        // Text is always encoded as UTF-8 here, whereas fo-dicom encodes it by the data set's
        // Specific Character Set.
        var bytes = Encoding.UTF8.GetBytes(value);
        if (bytes.Length % 2 == 0) return bytes;
        return [.. bytes, vr == "UI" ? (byte)0 : (byte)' '];
    }

    internal static string DecodeText(byte[] data) =>
        Encoding.UTF8.GetString(data).TrimEnd('\0', ' ');

    /// <summary>
    /// Enumerating yields the tags in this stub, whereas fo-dicom's DicomDataset enumerates its
    /// DicomItem objects.
    /// </summary>
    public IEnumerator<DicomTag> GetEnumerator() => _elements.Keys.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
