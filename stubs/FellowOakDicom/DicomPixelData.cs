// Stand-in for fo-dicom (not served here): frames of uncompressed pixel data.
using FellowOakDicom.Imaging.Render;

namespace FellowOakDicom.Imaging
{
    public class DicomPixelData
    {
        private readonly byte[] _data;
        private readonly int _frameSize;

        private DicomPixelData(byte[] data, int frameSize)
        {
            _data = data;
            _frameSize = frameSize;
        }

        public static DicomPixelData Create(DicomDataset dataset)
        {
            var element = dataset.Find(DicomTag.PixelData)
                ?? throw new DicomDataException("The data set holds no pixel data");
            // Encapsulated pixel data throws here, whereas fo-dicom's Create accepts it and its
            // frames give the compressed bytes.
            if (element.Fragments is not null)
                throw new NotSupportedException("Compressed pixel data is not supported; decompress the file first");

            int width = dataset.GetSingleValue<int>(DicomTag.Columns);
            int height = dataset.GetSingleValue<int>(DicomTag.Rows);
            int bitsAllocated = dataset.GetSingleValueOrDefault(DicomTag.BitsAllocated, 16);
            int samples = dataset.GetSingleValueOrDefault(DicomTag.SamplesPerPixel, 1);
            var frameSize = (int)((long)width * height * samples * bitsAllocated / 8);
            return new DicomPixelData(element.Data, frameSize);
        }

        public PixelFrame GetFrame(int frame)
        {
            var start = (long)frame * _frameSize;
            if (frame < 0 || start >= _data.Length)
                throw new IndexOutOfRangeException($"No frame {frame} in the pixel data");
            var length = (int)Math.Min(_frameSize, _data.Length - start);
            return new PixelFrame(_data.AsSpan((int)start, length).ToArray());
        }
    }
}

namespace FellowOakDicom.Imaging.Render
{
    /// <summary>One frame's uncompressed pixel bytes, little-endian.</summary>
    public class PixelFrame(byte[] data)
    {
        public byte[] Data { get; } = data;
    }
}
