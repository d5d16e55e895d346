// Stand-in for fo-dicom (not served here): UIDs, transfer syntaxes and DIMSE statuses.
using System.Numerics;

namespace FellowOakDicom
{
    public sealed class DicomUID : IEquatable<DicomUID>
    {
        public string UID { get; }

        /// <summary>
        /// fo-dicom builds a DicomUID from a UID, a name and a UID type; this stub keeps only the
        /// string.
        /// </summary>
        public DicomUID(string uid) => UID = uid;

        public static readonly DicomUID ModalityWorklistInformationModelFind = new("1.2.840.10008.5.1.4.31");

        /// <summary>A new UID under the 2.25 root, from a random UUID.</summary>
        public static DicomUID Generate() =>
            new("2.25." + new BigInteger(Guid.NewGuid().ToByteArray(), isUnsigned: true, isBigEndian: true));

        public bool Equals(DicomUID? other) => other is not null && UID == other.UID;
        public override bool Equals(object? obj) => Equals(obj as DicomUID);
        public override int GetHashCode() => UID.GetHashCode();
        public static bool operator ==(DicomUID? a, DicomUID? b) => a?.Equals(b) ?? b is null;
        public static bool operator !=(DicomUID? a, DicomUID? b) => !(a == b);
        public override string ToString() => UID;
    }

    public sealed class DicomTransferSyntax : IEquatable<DicomTransferSyntax>
    {
        public DicomUID UID { get; }
        public bool IsExplicitVR { get; }
        public bool IsBigEndian { get; }

        private DicomTransferSyntax(string uid, bool isExplicitVR, bool isBigEndian)
        {
            UID = new DicomUID(uid);
            IsExplicitVR = isExplicitVR;
            IsBigEndian = isBigEndian;
        }

        /// <summary>
        /// Only these three syntaxes are declared, and Parse reads any other UID as Explicit VR
        /// Little Endian that IsEncapsulated calls compressed, deflated Explicit VR Little Endian
        /// included, which fo-dicom treats as not encapsulated.
        /// </summary>
        public static readonly DicomTransferSyntax ImplicitVRLittleEndian = new("1.2.840.10008.1.2", false, false);
        public static readonly DicomTransferSyntax ExplicitVRLittleEndian = new("1.2.840.10008.1.2.1", true, false);
        public static readonly DicomTransferSyntax ExplicitVRBigEndian = new("1.2.840.10008.1.2.2", true, true);

        /// <summary>Whether pixel data is stored uncompressed (native) in this syntax.</summary>
        internal bool IsNative => this == ImplicitVRLittleEndian || this == ExplicitVRLittleEndian || this == ExplicitVRBigEndian;

        /// <summary>Whether pixel data is stored compressed, as fragments, in this syntax.</summary>
        public bool IsEncapsulated => !IsNative;

        /// <summary>A known syntax, or (compressed syntaxes) one read as Explicit VR Little Endian.</summary>
        internal static DicomTransferSyntax Parse(string uid) =>
            new[] { ImplicitVRLittleEndian, ExplicitVRLittleEndian, ExplicitVRBigEndian }
                .FirstOrDefault(ts => ts.UID.UID == uid) ?? new DicomTransferSyntax(uid, true, false);

        public bool Equals(DicomTransferSyntax? other) => other is not null && UID == other.UID;
        public override bool Equals(object? obj) => Equals(obj as DicomTransferSyntax);
        public override int GetHashCode() => UID.GetHashCode();
        public static bool operator ==(DicomTransferSyntax? a, DicomTransferSyntax? b) => a?.Equals(b) ?? b is null;
        public static bool operator !=(DicomTransferSyntax? a, DicomTransferSyntax? b) => !(a == b);
        public override string ToString() => UID.UID;
    }
}

namespace FellowOakDicom.Network
{
    public sealed class DicomStatus
    {
        public ushort Code { get; }
        public string Name { get; }

        private DicomStatus(ushort code, string name)
        {
            Code = code;
            Name = name;
        }

        public static readonly DicomStatus Success = new(0x0000, "Success");
        public static readonly DicomStatus Pending = new(0xFF00, "Pending");
        public static readonly DicomStatus ProcessingFailure = new(0x0110, "Processing Failure");

        public override string ToString() => Name;
    }
}
