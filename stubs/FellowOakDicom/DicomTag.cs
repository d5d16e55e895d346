// Stand-in for fo-dicom (not served here): DICOM tags, each with its value representation.
using System.Reflection;

namespace FellowOakDicom;

public sealed class DicomTag : IEquatable<DicomTag>, IComparable<DicomTag>
{
    public ushort Group { get; }
    public ushort Element { get; }
    /// <summary>The value representation the data dictionary gives; UN for unknown tags.</summary>
    public string VR { get; }

    /// <summary>
    /// fo-dicom's DicomTag has no VR property, and its three-argument constructor takes a private
    /// creator rather than a VR; there the VR comes from the tag's dictionary entry.
    /// </summary>
    public DicomTag(ushort group, ushort element, string vr = "UN")
    {
        Group = group;
        Element = element;
        VR = vr;
    }

    internal uint Key => ((uint)Group << 16) | Element;

    public static readonly DicomTag CommandGroupLength = new(0x0000, 0x0000, "UL");
    public static readonly DicomTag AffectedSOPClassUID = new(0x0000, 0x0002, "UI");
    public static readonly DicomTag CommandField = new(0x0000, 0x0100, "US");
    public static readonly DicomTag MessageID = new(0x0000, 0x0110, "US");
    public static readonly DicomTag MessageIDBeingRespondedTo = new(0x0000, 0x0120, "US");
    public static readonly DicomTag CommandDataSetType = new(0x0000, 0x0800, "US");
    public static readonly DicomTag Status = new(0x0000, 0x0900, "US");
    public static readonly DicomTag AffectedSOPInstanceUID = new(0x0000, 0x1000, "UI");

    public static readonly DicomTag FileMetaInformationGroupLength = new(0x0002, 0x0000, "UL");
    public static readonly DicomTag FileMetaInformationVersion = new(0x0002, 0x0001, "OB");
    public static readonly DicomTag MediaStorageSOPClassUID = new(0x0002, 0x0002, "UI");
    public static readonly DicomTag MediaStorageSOPInstanceUID = new(0x0002, 0x0003, "UI");
    public static readonly DicomTag TransferSyntaxUID = new(0x0002, 0x0010, "UI");
    public static readonly DicomTag ImplementationClassUID = new(0x0002, 0x0012, "UI");

    public static readonly DicomTag SpecificCharacterSet = new(0x0008, 0x0005, "CS");
    public static readonly DicomTag SOPClassUID = new(0x0008, 0x0016, "UI");
    public static readonly DicomTag SOPInstanceUID = new(0x0008, 0x0018, "UI");
    public static readonly DicomTag AccessionNumber = new(0x0008, 0x0050, "SH");
    public static readonly DicomTag Modality = new(0x0008, 0x0060, "CS");
    public static readonly DicomTag PatientName = new(0x0010, 0x0010, "PN");
    public static readonly DicomTag PatientID = new(0x0010, 0x0020, "LO");
    public static readonly DicomTag PatientBirthDate = new(0x0010, 0x0030, "DA");
    public static readonly DicomTag PatientSex = new(0x0010, 0x0040, "CS");
    public static readonly DicomTag StudyInstanceUID = new(0x0020, 0x000D, "UI");
    public static readonly DicomTag SamplesPerPixel = new(0x0028, 0x0002, "US");
    public static readonly DicomTag PhotometricInterpretation = new(0x0028, 0x0004, "CS");
    public static readonly DicomTag Rows = new(0x0028, 0x0010, "US");
    public static readonly DicomTag Columns = new(0x0028, 0x0011, "US");
    public static readonly DicomTag BitsAllocated = new(0x0028, 0x0100, "US");
    public static readonly DicomTag BitsStored = new(0x0028, 0x0101, "US");
    public static readonly DicomTag PixelRepresentation = new(0x0028, 0x0103, "US");
    public static readonly DicomTag WindowCenter = new(0x0028, 0x1050, "DS");
    public static readonly DicomTag WindowWidth = new(0x0028, 0x1051, "DS");
    public static readonly DicomTag RescaleIntercept = new(0x0028, 0x1052, "DS");
    public static readonly DicomTag RescaleSlope = new(0x0028, 0x1053, "DS");
    public static readonly DicomTag RequestedProcedureDescription = new(0x0032, 0x1060, "LO");
    public static readonly DicomTag ScheduledStationAETitle = new(0x0040, 0x0001, "AE");
    public static readonly DicomTag ScheduledProcedureStepStartDate = new(0x0040, 0x0002, "DA");
    public static readonly DicomTag ScheduledProcedureStepStartTime = new(0x0040, 0x0003, "TM");
    public static readonly DicomTag ScheduledPerformingPhysicianName = new(0x0040, 0x0006, "PN");
    public static readonly DicomTag ScheduledProcedureStepDescription = new(0x0040, 0x0007, "LO");
    public static readonly DicomTag ScheduledProcedureStepID = new(0x0040, 0x0009, "SH");
    public static readonly DicomTag ScheduledProcedureStepSequence = new(0x0040, 0x0100, "SQ");
    public static readonly DicomTag RequestedProcedureID = new(0x0040, 0x1001, "SH");
    public static readonly DicomTag PixelData = new(0x7FE0, 0x0010, "OW");

    /// <summary>
    /// Only the tags declared in this class are known here, so Lookup gives UN for any other
    /// standard tag, which fo-dicom's full data dictionary would describe.
    /// </summary>
    private static readonly Dictionary<uint, DicomTag> Dictionary = typeof(DicomTag)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Select(f => (DicomTag)f.GetValue(null)!)
        .ToDictionary(t => t.Key);

    /// <summary>The tag with its dictionary VR; group lengths are UL, anything else unknown is UN.</summary>
    internal static DicomTag Lookup(ushort group, ushort element) =>
        Dictionary.TryGetValue(((uint)group << 16) | element, out var tag)
            ? tag
            : new DicomTag(group, element, element == 0 ? "UL" : "UN");

    public bool Equals(DicomTag? other) => other is not null && Key == other.Key;
    public override bool Equals(object? obj) => Equals(obj as DicomTag);
    public override int GetHashCode() => (int)Key;
    public int CompareTo(DicomTag? other) => Key.CompareTo(other?.Key ?? 0);
    public override string ToString() => $"({Group:X4},{Element:X4})";
}
